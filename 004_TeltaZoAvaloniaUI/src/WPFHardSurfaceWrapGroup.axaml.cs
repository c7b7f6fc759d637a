/*
 * A WpfGroup subclass whose constructor only loads its paired AXAML markup.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml;
using System.Diagnostics.CodeAnalysis;

namespace Teltazo.AvaloniaUI
{
    public partial class WpfHardSurfaceWrapGroup : WpfGroup
    {
      
        public WpfHardSurfaceWrapGroup()
        {
            // Builds the controls declared in the paired .axaml file; without it the control has
            // no content.
            this.InitializeComponent();

        }

    }
}
