using System.Windows;
using System.Windows.Controls;
using Teltazo.VPGASubObjectCommands.GlobalFramework;

namespace Teltazo.WPFTopLevel
{
    /// <summary>
    /// Interaction logic for WpfExportObjWindow.xaml
    /// </summary>
    public partial class WpfExportObjWindow : Window
    {
        /// <summary>
        /// Read by the caller after the window closes. Only the Cancel button sets it to true.
        /// </summary>
        public bool Cancel;
        public bool SewFaceGroups;

        /// <summary>
        /// Export Obj Window
        /// </summary>
        public WpfExportObjWindow()
        {          
            InitializeComponent();

            Left = UICallback.NewWindowLeft();
            Top = UICallback.NewWindowTop();
            
            // Matches the sew check box, which starts unchecked.
            SewFaceGroups = false;
            Cancel = false;
        }

        /// <summary>
        /// Toggle for sew faces combiner
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void SewFaceGroups_Click(object sender, RoutedEventArgs e)
        {
            // The check box is not three-state, so IsChecked always has a value here.
            if ((sender as System.Windows.Controls.CheckBox).IsChecked.Value)
                SewFaceGroups = true; else SewFaceGroups = false;
        }

        /// <summary>
        /// Gives OK
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void OK_Click(object sender, RoutedEventArgs e)
        {
            Cancel = false;
            Close();
        }

        /// <summary>
        /// Gives Cancel
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Cancel = true;
            Close();
        }
        
    }
}
