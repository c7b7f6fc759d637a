/*
 * A ribbon button with 24 by 24 small images, plus a click handler that raises the button's own
 * ribbon Click event.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using ActiproSoftware.Windows.Controls.Ribbon.Controls;

namespace Teltazo.WPFCommon
{
    /// <summary>
    /// Interaction logic for VPGAButton.xaml
    /// </summary>
    public partial class VPGAButton : ActiproSoftware.Windows.Controls.Ribbon.Controls.Button
    {
        public VPGAButton()
        {
            InitializeComponent();

            // Because this runs after InitializeComponent, it replaces any small image size set in
            // the markup.
            this.ImageSourceSmallSize = new Size(24, 24);
        }

        public void ToggleButton_Click(object sender, RoutedEventArgs e)
        {
           // The event arguments carry the default ExecuteReason value.
           base.RaiseClickEvent(new ExecuteRoutedEventArgs(default(ExecuteReason)));
        }
    }
}
