/*
 * Code-behind for a group control; its constructor loads the paired Avalonia markup.
 */
using Avalonia.Controls;

namespace Teltazo.AvaloniaUI
{
    public partial class WpfQuadWrapGroup : WpfGroup
    {
        public WpfQuadWrapGroup() : base()
        {
            this.InitializeComponent();
        }
    }
}
