/*
 * Avalonia control derived from WpfGroup whose constructor only builds its layout from XAML.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Teltazo.AvaloniaUI
{
    public partial class WpfBrepViewingGroupCAD2Print : WpfGroup
    {

        public WpfBrepViewingGroupCAD2Print()
        {
            // Loads the paired XAML markup; without this call the control shows no content.
            InitializeComponent();
        }
    }
}
