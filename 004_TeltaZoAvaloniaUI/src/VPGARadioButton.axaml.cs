/*
 * A RadioButton whose click handler sets IsChecked to true.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Interactivity;

namespace Teltazo.AvaloniaUI
{
    public partial class VPGARadioButton : RadioButton
    {
        /// <summary>
        /// Forwards to ToggleButton_Click with the same sender and event arguments.
        /// </summary>
        private void AvaloniaEvent1(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            ToggleButton_Click(sender, e);
        }

        public VPGARadioButton()
        {
            InitializeComponent();
        }

        #region ToggleButton_Click
        public void ToggleButton_Click(object sender, RoutedEventArgs e)
        {
            // Only ever sets the button to checked; nothing here clears it.
            this.IsChecked = true;
        }
        #endregion
    }
}
