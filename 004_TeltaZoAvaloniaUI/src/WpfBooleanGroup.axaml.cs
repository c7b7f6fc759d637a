/*
 * Code-behind for a WpfGroup subclass whose constructor only initializes the component defined in
 * its paired markup.
 */
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Controls;

namespace Teltazo.AvaloniaUI
{
    public partial class WpfBooleanGroup : WpfGroup
    {
        public WpfBooleanGroup()
        {
            InitializeComponent(true);
        }
    }
}
