/*
 * Avalonia code-behind for a group control whose constructor only loads the content declared in
 * its paired markup.
 */
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using SkiaSharp;

using Avalonia.Media;


namespace Teltazo.AvaloniaUI
{
    public partial class WpfCreateSketchTextGroup : WpfGroup
    {
        public WpfCreateSketchTextGroup()
        {
            // Builds the markup-defined children, so they exist after construction.
            InitializeComponent();
        }

    }
}
