/*
 * Code-behind for a group control derived from WpfGroup, whose constructor loads its paired AXAML
 * markup.
 */
using Avalonia.Controls;

#pragma warning disable CA1416 // Validate platform compatibility

namespace Teltazo.AvaloniaUI
{
    public partial class WpfBrepToMeshGroup : WpfGroup
    {
        public WpfBrepToMeshGroup()
        {
            // This must run before any child controls defined in the markup are used, because it
            // creates them.
            InitializeComponent();
        }
    }
}
#pragma warning restore CA1416 // Validate platform compatibility
