/*
 * Code-behind for a WpfGroup subclass paired with Avalonia markup.
 */
using Avalonia.Controls;

namespace Teltazo.AvaloniaUI
{
    public partial class WpfBrepToSubDGroup : WpfGroup
    {
        /// <summary>
        /// InitializeComponent must run first so the markup's controls exist.
        /// </summary>
        public WpfBrepToSubDGroup() { InitializeComponent(); }
    }
}
