/*
 * Dialog that collects STEP import options: an up axis, a drop-to-floor flag and, if the caller
 * calls EnablePartialImport, a partial-import choice. The constructor fills in defaults and places
 * the window. Each of the three buttons ends the dialog by setting DialogResult: OK and Partial
 * import set it true, Cancel sets it false. The caller then reads UpDirection, MoveToFloor and
 * PartialImport.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI
{
    public partial class WpfImportSTEPWindow : ApplicationWindow
    {
        /// <summary>
        /// The cast assumes the combo's selected value is a WorldUpAxis.
        /// </summary>
        public WorldUpAxis UpDirection => (WorldUpAxis)UpDirectionCombo.SelectedValue;
        /// <summary>
        /// An indeterminate (null) check state reads as false.
        /// </summary>
        public bool MoveToFloor => DropToFloorCB.IsChecked.GetValueOrDefault();
        public bool PartialImport
        { get; private set; }

        /// <summary>
        /// Shows the "Partial import…" button. Off by default.
        /// </summary>
        public void EnablePartialImport()
        {
            PartialImportButton.IsVisible = true;
            Width = 440; // room for the extra button
        }

        private void PartialImport_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // Set before DialogResult so the flag is already true when the dialog closes.
            PartialImport = true;
            DialogResult = true;
        }

        public WpfImportSTEPWindow()
        : this(null)
        { }

        public WpfImportSTEPWindow(WorldUpAxis? defaultUpDirection)
        {
            InitializeComponent();

            Owner = GlobalCore.UICallback.GetMainWindow() as Avalonia.Controls.Window;
            Left = GlobalCore.UICallback.NewWindowLeft();
            Top = GlobalCore.UICallback.NewWindowTop();
            // A null argument falls back to Global.EffectiveUpDirection.
            UpDirectionCombo.SelectedValue = defaultUpDirection ?? Global.EffectiveUpDirection;
            DropToFloorCB.IsChecked = true;
        }

        private void OK_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void Cancel_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }//Class: WpfImportSTEPWindow
}
