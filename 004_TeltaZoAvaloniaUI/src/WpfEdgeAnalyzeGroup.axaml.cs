/*
 * An Avalonia control derived from WpfGroup that only builds its markup content when constructed.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace Teltazo.AvaloniaUI
{
    public partial class WpfEdgeAnalyzeGroup : WpfGroup
    {
        public WpfEdgeAnalyzeGroup()
        {
            // Children declared in the paired markup exist only after this call.
            InitializeComponent();
        }
    }
}
