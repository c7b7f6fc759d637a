/*
 * Code-behind for a sketch selection group, where a toggle click shows the brush size panel only
 * while the paint check box is checked.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Teltazo.AvaloniaUI
{
    public partial class WpfSketchSelectionGroup : WpfGroup
    {
        public WpfSketchSelectionGroup()
        {
            InitializeComponent();
        }

        private void VPGAToggleButton_Click(object sender, RoutedEventArgs e)
        {
            // Visibility follows the paint check box state, not the state of the clicked button.
            if (UsePaintCheck.IsChecked.Value)
            {
                BrushSizePanel.IsVisible = true;
            }
            else
            {
                BrushSizePanel.IsVisible = false;
            }
        }
    }
}
