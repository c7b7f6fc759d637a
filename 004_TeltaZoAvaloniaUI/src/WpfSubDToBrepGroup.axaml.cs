/*
 * Defines a group control whose visual content is loaded from its paired markup file.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;

namespace Teltazo.AvaloniaUI
{
    public partial class WpfSubDToBrepGroup:WpfGroup
    {
        public WpfSubDToBrepGroup():base()
        {
            // Builds the controls declared in markup; the constructor must call this before they
            // exist.
            this.InitializeComponent();
            
        }
    }
}
