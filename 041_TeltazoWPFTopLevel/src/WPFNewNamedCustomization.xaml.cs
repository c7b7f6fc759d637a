/*
 * Shows a small window that asks for a customization name and exposes it through NewName: the
 * entered text after Create, null after Cancel or before any button.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace Teltazo.WPFTopLevel
{
    /// <summary>
    /// Interaction logic for WPFNewNamedCustomization.xaml
    /// </summary>
    public partial class CreateNewCustomizationWindow : Window
    {
        public string NewName { get; set;}

        public CreateNewCustomizationWindow()
        {
            NewName = null;
            this.InitializeComponent();
            this.Left = VPGASubObjectCommands.GlobalFramework.UICallback.NewWindowLeft();
            this.Top = VPGASubObjectCommands.GlobalFramework.UICallback.NewWindowTop();
        }

        private void Create_Click(object sender, RoutedEventArgs e)
        {
            NewName = NewCustomizationName.Text;
            Close();
        }

        /// <summary>
        /// Null is the caller's signal that no name was chosen.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            NewName = null;
            Close();
        }
    }
}
