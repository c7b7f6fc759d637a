using System.Windows;
using System.Windows.Controls;
using Teltazo.VPGASubObjectCommands.GlobalFramework;

namespace Teltazo.WPFTopLevel
{
    /// <summary>
    /// Interaction logic for WpfImportFBXWindow.xaml
    /// </summary>
    public partial class WpfImportFBXWindow : Window
    {
        /// <summary>
        /// Read by the caller after the window closes. This window has no control for ImportAsMesh,
        /// so it always stays false.
        /// </summary>
        public bool ImportAsMesh;
        public bool Cancel;
        public bool YAxisUP;
        public bool MoveToFloor;
        public bool IgnoreTextures;
 
        /// <summary>
        /// Opens the WpfImportFBXWindow
        /// </summary>
        public WpfImportFBXWindow()
        {
            InitializeComponent();
            // Owner keeps the dialog above the main window. If GetMainWindow returns something
            // that is not a Window, the cast gives null and the dialog has no owner.
            Owner = UICallback.GetMainWindow() as Window;

            Left = UICallback.NewWindowLeft();
            Top = UICallback.NewWindowTop();

            ImportAsMesh = false;
            // YAxisUP, MoveToFloor and IgnoreTextures keep their default false, which matches the
            // unchecked boxes.
            Cancel = false;
        }

        /// <summary>
        /// Y axis up toggle
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void YUP_Click(object sender, RoutedEventArgs e)
        {
            CheckBox cb = sender as CheckBox;
            // The check boxes are not three-state, so IsChecked always has a value in these
            // handlers.
            YAxisUP = cb.IsChecked.Value;
        }

        /// <summary>
        /// Move to floor toggle
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void Floor_Click(object sender, RoutedEventArgs e)
        {
            CheckBox cb = sender as CheckBox;
            MoveToFloor = cb.IsChecked.Value;
        }

        /// <summary>
        /// Ignore textures toggle
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void IgnoreTextures_Click(object sender, RoutedEventArgs e)
        {
            CheckBox cb = sender as CheckBox;
            IgnoreTextures = cb.IsChecked.Value;
        }

        /// <summary>
        /// Accepts
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void OK_Click(object sender, RoutedEventArgs e)
        {
            // Only the Cancel button sets Cancel to true.
            Cancel = false;
            Close();
        }

        /// <summary>
        /// Rejects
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
