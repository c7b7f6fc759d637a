/*
 * Collects the user's import choices (mesh or SubD, Y axis up, drop to floor) in public fields
 * that the caller reads once the window has closed. The mesh and SubD check boxes share the
 * ImportAsMesh flag. Each of their handlers sets the flag and flips the other box to the opposite
 * state. YAxisUP and MoveToFloor keep the C# default of false until their boxes are clicked. OK
 * and Cancel close the window and differ only in Cancel.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Teltazo.VPGASubObjectCommands.GlobalFramework;
using ActiproSoftware.Utilities;
using ActiproSoftware.Windows.Controls.Docking;

namespace Teltazo.WPFTopLevel
{
    /// <summary>
    /// Interaction logic for WpfImportSTLWindow.xaml
    /// </summary>
    public partial class WpfImportSTLWindow : Window
    {
        public bool ImportAsMesh;
        public bool Cancel;
        public bool YAxisUP;
        public bool MoveToFloor;

        public WpfImportSTLWindow()
        {
            this.InitializeComponent();

            Left = UICallback.NewWindowLeft();
            Top = UICallback.NewWindowTop();

            // Owner stays null if the main window is not a WPF Window.
            this.Owner = UICallback.GetMainWindow() as Window;

            ImportAsMesh = true;
            Cancel = false;
            ImportAsSubDCB.IsChecked = new bool?(false);
            ImportAsMeshCB.IsChecked = new bool?(true);
        }

        public void Mesh_Click(object sender, RoutedEventArgs e)
        {
            var sm = sender as CheckBox;
            if (sm.IsChecked.Value == true)
            {
                ImportAsMesh = true;
                ImportAsSubDCB.IsChecked = new bool?(false);
            }
            else
            {
                ImportAsMesh = false;
                ImportAsSubDCB.IsChecked = new bool?(true);
            }
        }

        public void SubD_Click(object sender, RoutedEventArgs e)
        {
            var sm = sender as CheckBox;
            // Unchecking SubD switches back to mesh, so one of the two modes stays chosen; setting
            // IsChecked here does not raise the other box's Click.
            if (sm.IsChecked.Value == true)
            {
                ImportAsMesh = false;
                ImportAsMeshCB.IsChecked = new bool?(false);
            }
            else
            {
                ImportAsMesh = true;
                ImportAsMeshCB.IsChecked = new bool?(true);
            }
        }

        public void YUP_Click(object sender, RoutedEventArgs e)
        {
            var sm = sender as CheckBox;
            YAxisUP = sm.IsChecked.Value;
        }

        public void Floor_Click(object sender, RoutedEventArgs e)
        {
            var sm = sender as CheckBox;
            MoveToFloor = sm.IsChecked.Value;
        }

        public void OK_Click(object sender, RoutedEventArgs e)
        {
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
