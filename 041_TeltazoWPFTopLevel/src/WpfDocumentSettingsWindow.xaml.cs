/*
 * Converts the open model to newly picked units, scaling all geometry unless the context is set to
 * rename the units only.
 */
using Teltazo.SolidsSharp.Brep;
using Teltazo.VPGASubObjectCommands.GlobalFramework;
using Teltazo.VPGATopLevelObjects;
using System.Windows;
using System.Windows.Controls;

namespace Teltazo.WPFTopLevel
{
    /// <summary>
    /// Interaction logic for WpfDocumentSettingsWindow.xaml
    /// </summary>
    public partial class WpfDocumentSettingsWindow : Window
    {
        IwUnits originalUnits;
        IwUnits newUnits;
        public WpfDocumentSettingsWindow()
        {
            InitializeComponent();

            Left = UICallback.NewWindowLeft();
            Top = UICallback.NewWindowTop();

            originalUnits = Global.OpenContext.ModelUnits;          
        }

        private void OnUnits_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int index = unitsComboBox.SelectedIndex;
            // The combo index is cast straight to IwUnits, so the item order in the combo box must
            // match the enum order.
            newUnits = (IwUnits)index;
            if (originalUnits != newUnits)
            {
                if (!Global.OpenContext.ChangeOnlyUnitsName)
                {
                    double toMeters = Global.GetUnitInMeters(originalUnits);
                    double fromMeters = Global.GetUnitInMeters(newUnits);

                    // Ratio of old unit size to new unit size: if meters map to 1 and millimeters
                    // to 0.001, going from meters to millimeters gives 1 / 0.001 = 1000.
                    double scale = toMeters / fromMeters;

                    Global.OpenContext.ScaleEverything(scale);
                    Global.ActiveViewport.Zoom(false, true);

                    Global.RepaintAllViews();
                }
                // Updated even when only the name changes, so the next pick scales from the
                // current units.
                originalUnits = newUnits;
            }


        }


    }
}
