/*
 * Collects OBJ import options in a dialog: a mesh/SubD choice, an up axis, drop-to-floor and
 * texture skipping. Checkbox click handlers copy each choice into public fields as the user edits.
 * Callers read those fields and UpDirection after the window closes. Cancel stays true unless OK
 * is clicked.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.AvaloniaUI
{
    public partial class WpfImportObjWindow : ApplicationWindow
    {
        /// <summary>
        /// The mesh and SubD handlers both set this and tick the opposite box, so the two
        /// checkboxes behave as a toggle pair.
        /// </summary>
        public bool ImportAsMesh;
        /// <summary>
        /// Starts true, so closing the window by any route other than OK reads as cancelled.
        /// </summary>
        public bool Cancel;
        public bool YAxisUP;
        public bool MoveToFloor;
        public bool IgnoreTextures;

        public WorldUpAxis UpDirection
        {
            // Read live from the combo rather than stored. The constructor seeds the combo from
            // Global.EffectiveUpDirection, so without user change this returns that value.
            get => (WorldUpAxis)UpDirectionCombo.SelectedValue;
        }

        public WpfImportObjWindow()
        {
            InitializeComponent();

            Owner = GlobalCore.UICallback.GetMainWindow() as Window;
            Left = GlobalCore.UICallback.NewWindowLeft();
            Top = GlobalCore.UICallback.NewWindowTop();;

            ImportAsMesh = true;
            Cancel = true;
            YAxisUP = false;
            MoveToFloor = false;
            IgnoreTextures = false;

            ImportAsSubDCB.IsChecked = false;
            ImportAsMeshCB.IsChecked = true;
            // Seeded here because UpDirection has no backing field to default.
            UpDirectionCombo.SelectedValue = Global.EffectiveUpDirection;
            DropToFloorCB.IsChecked = MoveToFloor;
        }

        public void Mesh_Click(object sender, RoutedEventArgs e)
        {
            CheckBox cb = sender as CheckBox;
            if (cb.IsChecked.Value)
            {
                ImportAsMesh = true;
                ImportAsSubDCB.IsChecked = false;
            }
            else
            {
                ImportAsMesh = false;
                ImportAsSubDCB.IsChecked = true;
            }
        }

        public void Floor_Click(object sender, RoutedEventArgs e)
        {
            CheckBox cb = sender as CheckBox;
            MoveToFloor = cb.IsChecked.Value;
        }

        public void IgnoreTextures_Click(object sender, RoutedEventArgs e)
        {
            CheckBox cb = sender as CheckBox;
            IgnoreTextures = cb.IsChecked.Value;
        }

        public void SubD_Click(object sender, RoutedEventArgs e)
        {
            CheckBox cb = sender as CheckBox;
            if (cb.IsChecked.Value)
            {
                ImportAsMesh = false;
                ImportAsMeshCB.IsChecked = false;
            }
            else
            {
                ImportAsMesh = true;
                ImportAsMeshCB.IsChecked = true;
            }
        }

        public void OK_Click(object sender, RoutedEventArgs e)
        {
            // Cleared before Close so the caller sees the dialog as accepted.
            Cancel = false;
            Close();
        }

        public void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Cancel = true;
            Close();
        }
    }
}
