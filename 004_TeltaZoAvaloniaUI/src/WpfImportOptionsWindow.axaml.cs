/*
 * A dialog that shows a model's raw extents and previews them converted into the document's units.
 * The caller passes the raw extents in through SetDims. After that, the units drop-down and the
 * document-settings button recompute the preview from the stored xLen/yLen/zLen and originalUnits.
 * Accept leaves the chosen factor in FinalScale for the caller to read once the window closes.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using System.Text;

namespace Teltazo.AvaloniaUI
{
    public partial class WpfImportOptionsWindow : ApplicationWindow
    {
        double xLen, yLen, zLen;   //the dimensions in the import units.
        double convertedX, convertedY, convertedZ; // converted dimensions in units selected by dropdown.

        public double FinalScale = 1.0; // Final Scale for conversions.

        IwUnits originalUnits; // Storage variable since document units are changeable
        public WpfImportOptionsWindow()
        {
            InitializeComponent();
            Left = GlobalCore.UICallback.NewWindowLeft();
            Top = GlobalCore.UICallback.NewWindowTop();

            // The document units are captured here and refreshed only after the settings dialog,
            // so every preview converts into this stored value.
            originalUnits = Global.OpenContext.ModelUnits;
            StringBuilder str = new StringBuilder();
            str.AppendFormat(" Document Units: {0}", Global.UnitToString(originalUnits));
            docUnitsText.Text = str.ToString();
            // The selected index is cast straight to IwUnits elsewhere, so the drop-down items
            // must follow the enum's order.
            unitsBox.SelectedIndex = (int)originalUnits;
        }
        public void SetDims(double x, double y, double z)
        {
            // Until SetDims runs these are zero, so every converted preview would read 0.00.
            xLen = x; yLen = y; zLen = z;
            StringBuilder str = new StringBuilder();
            str.AppendFormat("\n X length: {0:0.00}\n Y Length: {1:0.00}\n Z Length: {2:0.00}\n\n", xLen, yLen, zLen);
            CoordDimensions.Text = str.ToString();

            StringBuilder str2 = new StringBuilder();
            // The selection starts at the document units, so the first preview is the raw values
            // with a scale of 1, labelled in document units.
            str2.AppendFormat("\n X length: {0:0.00} {3}\n Y Length: {1:0.00} {3}\n Z Length: {2:0.00} {3}\n\n", xLen, yLen, zLen,
                Global.UnitToString(originalUnits));
            AdjustedDimensions.Text = str2.ToString();
        }


        private void DocSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            int pickIndex = unitsBox.SelectedIndex;
            WpfDocumentSettingsWindow docWindow = new()
            {
                DataContext = Global.OpenContext,
            };
            docWindow.ShowDialog();
            Global.RepaintAllViews();
            GlobalCore.UICallback.RepaintMainWindow();
            originalUnits = Global.OpenContext.ModelUnits;
            StringBuilder str = new StringBuilder();
            str.AppendFormat(" Document Units: {0}", Global.UnitToString(originalUnits));
            docUnitsText.Text = str.ToString();
            // The picked unit is converted into the possibly changed document units, and
            // FinalScale is updated without waiting for Accept.
            FinalScale = ScaleFromUnitsToUnits((IwUnits)pickIndex, originalUnits);

            convertedX = xLen * FinalScale; convertedY = yLen * FinalScale; convertedZ = zLen * FinalScale;
            StringBuilder str2 = new StringBuilder();
            str2.AppendFormat("\n X length: {0:0.00} {3}\n Y Length: {1:0.00} {3}\n Z Length: {2:0.00} {3}\n\n", convertedX, convertedY, convertedZ,
                Global.UnitToString(originalUnits));
            AdjustedDimensions.Text = str2.ToString();
        }

        private void Accept_Click(object sender, RoutedEventArgs e)
        {
            int pickIndex = unitsBox.SelectedIndex;
            // An index below zero means nothing is selected. In that case, and for
            // NoUnitsSpecified, FinalScale keeps its previous value, which starts at 1.0.
            if (pickIndex >= 0 && pickIndex != (int)IwUnits.NoUnitsSpecified)
            {
                FinalScale = ScaleFromUnitsToUnits((IwUnits)pickIndex, originalUnits);
            }
            Close();
        }

        double ScaleFromUnitsToUnits(IwUnits start, IwUnits end)
        {
            double startInMeters = Global.GetUnitInMeters(start);
            double endInMeters = Global.GetUnitInMeters(end);
            // The result is the ratio of the two unit sizes in meters. For a 0.001 m start unit
            // and a 1 m end unit it gives 0.001, so a length of 250 becomes 0.25.
            return startInMeters / endInMeters;
        }

        private void UnitsComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int pickIndex = unitsBox.SelectedIndex;
            // NoUnitsSpecified falls back to the document units, which makes the scale 1 and shows
            // the raw lengths unchanged.
            IwUnits selectedUnits =
                pickIndex == (int)IwUnits.NoUnitsSpecified
                ? originalUnits
                : (IwUnits)pickIndex;

            IwUnits target = originalUnits;
            double scale = ScaleFromUnitsToUnits(selectedUnits, target);

            convertedX = xLen * scale;
            convertedY = yLen * scale;
            convertedZ = zLen * scale;

            StringBuilder str = new StringBuilder();
            str.AppendFormat(
                "\n X length: {0:0.00} {3}\n Y Length: {1:0.00} {3}\n Z Length: {2:0.00} {3}\n\n",
                convertedX, convertedY, convertedZ,
                Global.UnitToString(originalUnits));

            AdjustedDimensions.Text = str.ToString();
        }
    }
}
