/*
 * Creates a WpfGroup-derived control that builds its visual content from its companion markup when
 * constructed.
 */
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using VPGAButton = Avalonia.Controls.Button;
using Keys = Avalonia.Input.Key;

namespace Teltazo.AvaloniaUI
{
    /// <summary>
    /// Interaction logic for WpfInteractiveCreation.axaml
    /// </summary>
    public partial class WpfInteractiveCreationGroup : WpfGroup
    {
        public WpfInteractiveCreationGroup()
        {
            // Must run first, because it creates the markup-defined elements that later code would
            // use.
            InitializeComponent();
        }
    }

}
