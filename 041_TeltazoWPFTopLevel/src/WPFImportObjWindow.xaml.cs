/*
 * Collects the user's choices for a model import and stores them in public fields that the caller
 * reads after the window closes. The constructor sets the defaults and the matching check box
 * states. Each click handler copies its check box into a field. The mesh and SubD boxes share the
 * single ImportAsMesh flag, and each handler sets the other box to the opposite state. OK and
 * Cancel both close the window and differ only in the Cancel flag.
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
    /// Interaction logic for WpfImportObjWindow.xaml
    /// </summary>
    public partial class WpfImportObjWindow : Window
    {
        /// <summary>
        /// True imports as a mesh and false as SubD; both check boxes mirror this one flag.
        /// </summary>
        public bool ImportAsMesh;
        public bool Cancel;
        public bool YAxisUP;
        public bool MoveToFloor;
        public bool IgnoreTextures;

        public WpfImportObjWindow()
        {
            this.InitializeComponent();

            // The as cast leaves Owner null when the main window is not a WPF Window; with an
            // owner set, the dialog stays above it.
            this.Owner = UICallback.GetMainWindow() as Window;

            Left = UICallback.NewWindowLeft();
            Top = UICallback.NewWindowTop();

            ImportAsMesh   = true;
            Cancel         = false;
            YAxisUP        = false;
            MoveToFloor    = false;
            IgnoreTextures = false;
            ImportAsSubDCB.IsChecked = new bool?(false);
            ImportAsMeshCB.IsChecked = new bool?(true);
            MakeYAxisUpCB.IsChecked = new bool?(YAxisUP);
            DropToFloorCB.IsChecked = new bool?(MoveToFloor);
        }

        public void Mesh_Click(object sender, RoutedEventArgs e)
        {
            var sm = sender as CheckBox;
            // Setting the other box's IsChecked in code does not raise its Click event, so
            // Mesh_Click and SubD_Click never call each other. IsChecked.Value throws if a box is
            // in its null (indeterminate) state.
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

        public void IgnoreTextures_Click(object sender, RoutedEventArgs e)
        {
            var sm = sender as CheckBox;
            IgnoreTextures = sm.IsChecked.Value;
        }

        public void SubD_Click(object sender, RoutedEventArgs e)
        {
            var sm = sender as CheckBox;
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

        public void OK_Click(object sender, RoutedEventArgs e)
        {
            // The caller tells OK from Cancel only by this flag, since both paths simply close the
            // window.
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
