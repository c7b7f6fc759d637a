/*
 * Code-behind for an Avalonia control derived from WpfGroup; its constructor loads the paired
 * markup.
 */
using Avalonia.Controls;

namespace Teltazo.AvaloniaUI
{
    public partial class WpfQuadWrapFixupGroup : WpfGroup
    {
        public WpfQuadWrapFixupGroup()
        {
            // Builds the controls declared in the matching axaml file.
            this.InitializeComponent();
        }
    }
}
