using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Teltazo.SolidsSharp.Brep;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGASubObjectCommands.GlobalFramework;
using ActiproSoftware.Utilities;
using ActiproSoftware.Windows.Controls.Docking;

namespace Teltazo.WPFTopLevel
{
    /// <summary>
    /// Interaction logic for WpfImportOptionsWindow.xaml
    /// </summary>
    public partial class WpfImportOptionsWindow : Window
    {
        /// <summary>
        /// The raw lengths come from SetDims and are never changed. The converted values are
        /// recomputed from them on each unit change, so changing units repeatedly never compounds
        /// the scaling.
        /// </summary>
        double xLen, yLen, zLen, convertedX, convertedY, convertedZ;
        IwUnits originalUnits;
        
        public WpfImportOptionsWindow ( )
        {
            InitializeComponent();
            Left = UICallback.NewWindowLeft();
            Top = UICallback.NewWindowTop();
            // The document's units are the target of every conversion in this window.
            originalUnits = Global.OpenContext.ModelUnits;
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.AppendFormat(" Document Units: {0}",Global.UnitToString(originalUnits));
            docUnitsText.Text = stringBuilder.ToString();

            //set the combo box to the starting units of the file
            unitsBox.SelectedIndex = (int)originalUnits;
        }
        /// <summary>
        /// Must be called after initialization comletes otherwise blank values are shown.
        /// </summary>
        public void SetDims ( double x , double y , double z )
        {
            // Until this runs, all lengths are zero and any conversion shows zeros.
            xLen = x; yLen = y; zLen = z;
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.AppendFormat
                ("\n X length: {0:0.00}\n Y Length: {1:0.00}\n Z Length: {2:0.00}\n\n",xLen, yLen, zLen);
            // The raw numbers carry no unit. The adjusted text starts as the same numbers in
            // document units, which is the same as a scale factor of 1.
            CoordDimensions.Text = stringBuilder.ToString();
            StringBuilder stringBuilder2 = new StringBuilder();
            stringBuilder2.AppendFormat
                ("\n X length: {0:0.00} {3}\n Y Length: {1:0.00} {3}\n Z Length: {2:0.00} {3}\n\n", 
                                        xLen, yLen, zLen, Global.UnitToString(originalUnits));
            AdjustedDimensions.Text = stringBuilder2.ToString();
        }
        /// <summary>
        /// opened the Document Settings Window
        /// and sets the Dimensional changed according
        /// to the previews and new Units setting
        /// </summary>
        private void DocSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            //get the dimensions index from combo box
            int dimensionsIndex = unitsBox.SelectedIndex;
            //open the document setting defaults it will be set from file
            WpfDocumentSettingsWindow Window = new WpfDocumentSettingsWindow()
            {
                DataContext = Global.OpenContext //Document Settings Window
            };
            // ShowDialog blocks until the settings window closes, so ModelUnits read below already
            // includes the user's changes.
            Window.ShowDialog();
            Global.RepaintAllViews();
            UICallback.RepaintMainWindow();
            
            originalUnits = Global.OpenContext.ModelUnits; // update after possible changes made in the Document Settings window

            // update the document properties string
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.AppendFormat(" Document Units: {0}", Global.UnitToString(originalUnits));
            docUnitsText.Text = stringBuilder.ToString();

            // update the dimensions 
            double scaleFactor = ScaleFromUnitsToUnits((IwUnits)dimensionsIndex, originalUnits);
            // The lengths are converted from the combo unit, read before the settings dialog
            // opened, to the possibly new document units.
            convertedX = xLen * scaleFactor;
            convertedY = yLen * scaleFactor;
            convertedZ = zLen * scaleFactor;

            StringBuilder stringBuilder2 = new StringBuilder();
            stringBuilder2.AppendFormat
                ("\n X length: {0:0.00} {3}\n Y Length: {1:0.00} {3}\n Z Length: {2:0.00} {3}\n\n",
                                        convertedX, convertedY, convertedZ, Global.UnitToString(originalUnits));
            AdjustedDimensions.Text = stringBuilder2.ToString();
        }
        /// <summary>
        /// Scale the Obj by the selected amount and close
        /// </summary>
        private void Accept_Click(object sender, RoutedEventArgs e)
        {
            int dimensionsIndex = unitsBox.SelectedIndex;
            // SelectedIndex -1 means nothing is selected. In that case, or with index 11, the
            // window closes without scaling anything.
            if (dimensionsIndex >= 0 && dimensionsIndex != 11 ) // send no custom units to backend
            {
                // scale on accept
                double convertFactor = ScaleFromUnitsToUnits((IwUnits)dimensionsIndex, originalUnits);
                // This scales the whole open document, not just the imported object. For example,
                // a start unit of 0.001 m and a document unit of 1 m give 0.001, so a length of
                // 250 becomes 0.25.
                Global.OpenContext.ScaleEverything(convertFactor);
                // redraw the screen with new zoom
                Global.ActiveViewport.Zoom(false, false);
                Global.RepaintAllViews();
            }
            Close();
        }
        /// <summary>
        /// Used to compare the start and endpoints, either larger or smaller. then return
        /// the scale factor.
        /// </summary>
        private double ScaleFromUnitsToUnits ( IwUnits start , IwUnits end )
        {
            // The factor is the size of the start unit in metres divided by the size of the end
            // unit. For example, 0.0254 / 0.001 = 25.4, so a length of 2 in inches becomes 50.8 in
            // millimetres. An end unit of zero metres gives an infinite or NaN factor.
            double meters = Global.GetUnitInMeters(start);
            double meters2 = Global.GetUnitInMeters(end);
            double scale = (meters/meters2);
            return scale;
        }
        /// <summary>
        /// Event handler for the Combo box selection.
        /// recalculates the Adjusted dimensions text block.
        /// </summary>
        private void UnitsComboBox_SelectionChanged ( object sender , SelectionChangedEventArgs e )
        {
            int dimensionsIndex = unitsBox.SelectedIndex;
            IwUnits departing;
            // With index 11, the start and end units are both the document units, so the factor is
            // 1 and the adjusted lengths equal the raw ones.
            if(dimensionsIndex == 11)
            {
                departing = originalUnits;
            }
            else
            {
                // The index is cast straight to IwUnits, so the combo's item order must match the
                // enum values.
                departing = (IwUnits)dimensionsIndex;
            }
            IwUnits destination = originalUnits;
            double scaleFactor = ScaleFromUnitsToUnits(departing, destination);
            convertedX = xLen*scaleFactor;
            convertedY = yLen*scaleFactor;
            convertedZ = zLen*scaleFactor;
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.AppendFormat
                ("\n X length: {0:0.00} {3}\n Y Length: {1:0.00} {3}\n Z Length: {2:0.00} {3}\n\n", 
                                        convertedX, convertedY, convertedZ, Global.UnitToString(originalUnits) );
            AdjustedDimensions.Text = stringBuilder.ToString();
        }
    }
}
