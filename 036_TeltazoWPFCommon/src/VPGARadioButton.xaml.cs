/*
 * A standard radio button whose click handler checks it; it also keeps the Invoke automation
 * pattern from a peer built for itself.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using ActiproSoftware.Windows.Controls.Ribbon.Controls;

namespace Teltazo.WPFCommon
{
    /// <summary>
    /// Interaction logic for VPGARadioButton.xaml
    /// </summary>
    public partial class VPGARadioButton : System.Windows.Controls.RadioButton
    {
        IInvokeProvider m_invoker;

        public VPGARadioButton()
        {
            // This is fetched before InitializeComponent. If the peer offers no Invoke pattern,
            // the as cast leaves the field null.
            this.m_invoker = new RadioButtonAutomationPeer(this).GetPattern(PatternInterface.Invoke) as IInvokeProvider;

            InitializeComponent();
        }

        public void ToggleButton_Click(object sender, RoutedEventArgs e)
        {
            // Checking this button through IsChecked lets WPF uncheck the other buttons in its
            // group.
            this.IsChecked = true;
        }
    }
}
