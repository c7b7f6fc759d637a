/*
 * Code-behind whose constructor only runs InitializeComponent to build the markup-defined group
 * control.
 */
using Avalonia.Markup.Xaml;
using Teltazo.AvaloniaUI;

namespace Teltazo.Platform;

public partial class WpfInterpolateMeshGroup : WpfGroup
{
    public WpfInterpolateMeshGroup()
    {
        InitializeComponent();
    }
}
