/*
 * Code-behind for a mesh selection group control that shows a different option panel for each
 * selection mode. The constructor starts in face-area mode, showing its panel and unchecking most
 * other mode buttons. One shared click handler makes the mode buttons act as an exclusive set: it
 * shows the clicked mode's panel, hides and unchecks the others, and then calls Refresh. Two more
 * handlers show or hide the advanced expansion and brush size panels.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Markup.Xaml;


namespace Teltazo.AvaloniaUI
{
    public partial class WpfMeshSelectionGroup : WpfGroup
    {
        public WpfMeshSelectionGroup()
        {
            // The named controls come from the markup loaded here, so this call must run before
            // any of them is touched below.
            this.InitializeComponent();
            this.GroupSelectionPanel.IsVisible = true;
            this.FaceAreaSelectionButton.IsChecked = true;
            this.ExistingGroupSelectionButton.IsChecked = false;
            this.CylindricalSelectionButton.IsChecked = false;
            this.ConicalSelectionButton.IsChecked = false;
            this.PlanarSelectionButton.IsChecked = false;
            this.CylOrPlaneSelectionButton.IsChecked = false;
            this.SphericalSelectionButton.IsChecked = false;
        }

        // Add checkbox change handler
        private void OnAdvancedExpansionCheckboxChanged(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // The advanced panel's visibility simply follows the sender checkbox's checked state.
            if ((sender as CheckBox).IsChecked.Value)
            {
                this.AdvancedExpansionPanel.IsVisible = true;
            }
            else
            {
                this.AdvancedExpansionPanel.IsVisible = false;
            }
        }

        private void VPGAToggleButton_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // This reads UsePaintCheck, not the sender, so the brush size panel follows that
            // checkbox whichever control raised the click.
            if (this.UsePaintCheck.IsChecked.Value)
            {
                this.BrushSizePanel.IsVisible = true;
            }
            else
            {
                this.BrushSizePanel.IsVisible = false;
            }
        }

        private void OnSelectionChanged_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            //Ensure the panel of the triggered button is visible, the other buttons are unchecked
            VPGAButton clickedButton = (sender as VPGAButton);

            // A face-area click shows the group panel; any other click hides it and unchecks
            // face-area.
            if ((sender as VPGAButton) == this.FaceAreaSelectionButton)
            {
                this.GroupSelectionPanel.IsVisible = true;
            }
            else
            {
                this.GroupSelectionPanel.IsVisible = false;
                this.FaceAreaSelectionButton.IsChecked = false;
            }

            // The existing-group mode has no panel here, so it is only unchecked.
            if (clickedButton != this.ExistingGroupSelectionButton)
            {
                this.ExistingGroupSelectionButton.IsChecked = false;
            }

            if (clickedButton == this.CylindricalSelectionButton)
            {
                this.CylinderSelectionPanel.IsVisible = true;
            }
            else
            {
                this.CylinderSelectionPanel.IsVisible = false;
                this.CylindricalSelectionButton.IsChecked = false;
            }

            if (clickedButton == this.PlanarSelectionButton)
            {
                this.PlaneSelectionPanel.IsVisible = true;
            }
            else
            {
                this.PlaneSelectionPanel.IsVisible = false;
                this.PlanarSelectionButton.IsChecked = false;
            }

            if (clickedButton == this.CylOrPlaneSelectionButton)
            {
                this.CylPlaneSelectionPanel.IsVisible = true;
            }
            else
            {
                this.CylPlaneSelectionPanel.IsVisible = false;
                this.CylOrPlaneSelectionButton.IsChecked = false;
            }

            // A conical click hides the cylinder panel in the cylindrical step above, so this step
            // must come after it to show the panel again.
            if (clickedButton == this.ConicalSelectionButton)
            {
                this.CylinderSelectionPanel.IsVisible = true; // The conical group uses the same panel
            }
            else
            {
                this.ConicalSelectionButton.IsChecked = false;
            }

            // The spherical and mesh element modes also have no panels here and are only
            // unchecked.
            if (clickedButton != this.SphericalSelectionButton)
            {
                this.SphericalSelectionButton.IsChecked = false;
            }

            if (clickedButton != this.MeshElementSelectionButton)
            {
                this.MeshElementSelectionButton.IsChecked = false;
            }
            // Refresh runs once, after all visibility and check changes are done.
            this.Refresh();
        }

    }
}
