/*
 * Code-behind for a WpfGroup whose constructor only loads its XAML layout.
 */
namespace Teltazo.AvaloniaUI;

public partial class WpfClusterFacesGroup : WpfGroup
{
    public WpfClusterFacesGroup()
    {
        InitializeComponent();
    }
}
