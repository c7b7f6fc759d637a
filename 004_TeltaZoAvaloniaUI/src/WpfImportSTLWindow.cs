/*
 * Shows the STL import options in a window and keeps the user's choices in public fields for the
 * caller to read after it closes. Two check boxes form an exclusive pair: each click handler
 * updates ImportAsMesh and sets the other box to the opposite state. MoveToFloor changes only
 * through its check box handler. UpDirection reads the combo box on every access.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI
{
    public partial class WpfImportSTLWindow : ApplicationWindow
    {
        public bool ImportAsMesh;
        /// <summary>
        /// Only Accept clears this; closing from the title bar leaves it true, as the constructor
        /// sets it.
        /// </summary>
        public bool Cancel;
        public bool YAxisUP;
        public bool MoveToFloor;

        /// <summary>
        /// The cast expects SelectedValue to hold a WorldUpAxis, so something must be selected when
        /// this is read.
        /// </summary>
        public WorldUpAxis UpDirection => (WorldUpAxis)UpDirectionCombo.SelectedValue;

        public WpfImportSTLWindow()
        {
            InitializeComponent(true);
            this.Left = GlobalCore.UICallback.NewWindowLeft();
            this.Top = GlobalCore.UICallback.NewWindowTop();
            this.Owner = GlobalCore.UICallback.GetMainWindow() as Window;
            this.ImportAsMesh = true;
            this.Cancel = true;
            // These box states match ImportAsMesh being true, so the pair starts consistent.
            ImportAsSubDCB.IsChecked = false;
            ImportAsMeshCB.IsChecked = true;
            UpDirectionCombo.SelectedValue = Global.EffectiveUpDirection;
        }

        /// <summary>
        /// Unchecking the mesh box checks the SubD box, so exactly one of the two stays checked and
        /// ImportAsMesh follows the mesh box.
        /// </summary>
        public void Mesh_Click(object sender, RoutedEventArgs e)
        {
            CheckBox checkBox = sender as CheckBox;
            if (checkBox.IsChecked == true)
            {
                this.ImportAsMesh = true;
                ImportAsSubDCB.IsChecked = false;
                return;
            }
            else
            {
                this.ImportAsMesh = false;
                ImportAsSubDCB.IsChecked = true;
                return;
            }
        }

        /// <summary>
        /// Mirrors Mesh_Click: ImportAsMesh is always the opposite of the SubD box's new state.
        /// </summary>
        public void SubD_Click(object sender, RoutedEventArgs e)
        {
            CheckBox checkBox = sender as CheckBox;
            if (checkBox.IsChecked == true)
            {
                this.ImportAsMesh = false;
                ImportAsMeshCB.IsChecked = false;
                return;
            }
            else
            {
                this.ImportAsMesh = true;
                ImportAsMeshCB.IsChecked = true;
                return;
            }
        }

        public void Floor_Click(object sender, RoutedEventArgs e)
        {
            CheckBox checkBox = sender as CheckBox;
            // The cast assumes a two-state box, because a null IsChecked would fail to convert.
            this.MoveToFloor = (bool)checkBox.IsChecked;
            return;
        }

        public void OK_Click(object sender, RoutedEventArgs e)
        {
            // Cancel is cleared before Close, so the caller sees the import as accepted.
            this.Cancel = false;
            this.Close();
        }

        public void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.Cancel = true;
            this.Close();
        }
    }

}
