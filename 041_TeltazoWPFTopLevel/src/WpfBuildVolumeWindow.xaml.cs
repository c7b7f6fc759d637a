/*
 * Edits the open document's printing build volume in a dialog, and writes each change to the
 * document while the dialog is still open. Choosing a preset does one of three things: it fills in
 * fixed sizes given in millimetres or inches and centred at zero, it takes the sizes from the
 * current selection's bounding box, or it unlocks six text boxes for typed values. Every path ends
 * in UpdateBuildVolume. That method rebuilds the extent from the origin plus the lengths and
 * stores it, together with the preset, in the context. The constructor snapshots the previous
 * volume, preset and visibility so Cancel can restore them, and it closes any earlier dialog held
 * in the static slot.
 */
using System;
using System.Windows;
using System.ComponentModel;
using ActiproSoftware.Windows.Controls.Docking;
using Microsoft.WindowsAPICodePack.Shell;

using Teltazo.WPFCommon;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGASubObjectCommands;

namespace Teltazo.WPFTopLevel
{
	/// <summary>
	/// Interaction logic for WpfBuildVolumeWindow.xaml
	/// </summary> 
	public partial class WpfBuildVolumeWindow : Window, INotifyPropertyChanged
	{

        /// <summary>
        /// Snapshot taken in the constructor before anything is changed. Cancel and closing put the
        /// viewport's visibility back from it, and Cancel also restores the old volume and preset
        /// from these fields.
        /// </summary>
        bool oldShowBuildVolume;
        IwExtent3d oldBuildVolume;
        PrinterPresetsType oldPrinterPresets;
        /// <summary>
        /// Set only by Cancel, just before Close, so that OnClosing does not write the dialog's
        /// fields over the values Cancel has just restored.
        /// </summary>
        bool m_cancelled;
        private PrinterPresetsType m_printerPresets;
        public PrinterPresetsType PrinterPresets
        {
            get { return m_printerPresets; }
            set
            {
                // The value is stored before the switch because the helpers below end in
                // UpdateBuildVolume. That method copies PrinterPresets into the context, so it
                // must already hold the new choice.
                m_printerPresets = value;
                switch (m_printerPresets)
                {
                    case PrinterPresetsType.Selected:
                        IwExtent3d bbox = new IwExtent3d();
                        // ComputeSelectionBox fills bbox through the ref argument, and that box
                        // then supplies both the lengths and the origin.
                        Global.OpenContext.ObjectExec.ComputeSelectionBox(ref bbox);
                        SetBuildVolumeFromBox(bbox);
                        break;
                    case PrinterPresetsType.Makerbot_Replicator_2:
                        SetPresetInInches(12d, 8d, 12d);
                        break;
                    case PrinterPresetsType.Makerbot_Replicator_2X:
                        SetPresetInInches(11d, 8d, 12d);
                        break;
                    case PrinterPresetsType.Makerbot_Replicator:
                        //Makerbot Replicator
                        SetPresetInMM(190d, 135d, 125d);
                        break;
                    case PrinterPresetsType.Makerbot_Replicator_Z18:
                        SetPresetInInches(11.2, 9.06, 10.6);
                        break;
                    case PrinterPresetsType.Cubify_Cube:
                        SetPresetInInches(6, 6, 6);
                        break;
                    case PrinterPresetsType.Cubify_CubeRetail:
                        SetPresetInInches(6, 6, 6);
                        break;
                    case PrinterPresetsType.Cubify_Cubepro:
                        SetPresetInInches(11.2, 9.06, 10.6);
                        break;
                    case PrinterPresetsType.Cubify_Cubepro_Duo:
                        SetPresetInInches(11.2, 9.06, 10.6);
                        break;
                    case PrinterPresetsType.Ultimaker:
                        SetPresetInMM(43d, 27d, 150d);
                        break;
                    case PrinterPresetsType.Ultimaker_2:
                        SetPresetInInches(11, 10.5, 9.5);
                        break;
                    case PrinterPresetsType.Ultimaker_2__Go:
                        SetPresetInMM(225d, 145d, 150d);
                        break;
                    case PrinterPresetsType.Ultimaker_2__Extended:
                        SetPresetInInches(9.1, 5.9, 5.5);
                        break;
                    case PrinterPresetsType.ZBuilder_U_Series:
                        SetPresetInMM(125d, 125d, 125d);
                        break;
                    case PrinterPresetsType.ZPrinter_150:
                        SetPresetInMM(270d, 200d, 170d);
                        break;
                    case PrinterPresetsType.ZPrinter_250:
                        SetPresetInMM(170d, 170d, 240d);
                        break;
                    case PrinterPresetsType.ZPrinter_350:
                        SetPresetInMM(298d, 275d, 250d);
                        break;
                    case PrinterPresetsType.ZPrinter_450:
                        SetPresetInInches(8, 10, 8);
                        break;
                    case PrinterPresetsType.ZPrinter_450__High_Res_Single_Color:
                        SetPresetInMM(100d, 100d, 120d);
                        break;
                    case PrinterPresetsType.ZPrinter_4003d_Printer__High_Res_:
                        SetPresetInMM(246d, 152d, 155d);
                        break;
                    case PrinterPresetsType.ZPrinter_4003d_Printer__High_Speed_:
                        //ZPrinter 4003D Printer (High Speed)
                        SetPresetInMM(252d, 199d, 150d);
                        break;
                    case PrinterPresetsType.ZPrinter_6504d_Printer__High_Speed_:
                        SetPresetInMM(300d, 305d, 457d);
                        break;
                    case PrinterPresetsType.Afinia_H40:
                        SetPresetInMM(200, 200, 200);
                        break;
                    case PrinterPresetsType.Afinia_H40_Discovery:
                        SetPresetInMM(150, 150, 150);
                        break;
                    case PrinterPresetsType.Afinia_H40_Discovery_XL:
                        SetPresetInMM(280, 280, 375);
                        break;
                    case PrinterPresetsType.Afinia_H400:
                        SetPresetInInches(8, 9, 10);
                        break;
                    case PrinterPresetsType.Afinia_H400__IDEX:
                        SetPresetInInches(8, 8, 8);
                        break;
                    case PrinterPresetsType.DeltaMaker_Tabletop:
                        SetPresetInMM(120, 120, 120);
                        break;
                    case PrinterPresetsType.Deltamaker_S4:
                        SetPresetInMM(135, 140, 140);
                        break;
                    case PrinterPresetsType.Mendel_Prusa_i3:
                        SetPresetInMM(297, 210, 200);
                        break;
                    case PrinterPresetsType.RepRap_Mendel_Huxley:
                        SetPresetInMM(200, 200, 190);
                        break;
                    case PrinterPresetsType.RepRap_Prusa_Mendel_Rework:
                        SetPresetInMM(200, 200, 185);
                        break;
                    case PrinterPresetsType.Beeverycreative_1Design:
                        SetPresetInMM(57.6, 32.4, 200);
                        break;
                    case PrinterPresetsType.Beeverycreative_2Design:
                        SetPresetInMM(96.2, 54.4, 200);
                        break;
                    case PrinterPresetsType.Beeverycreative_3Design:
                        SetPresetInMM(104.8, 75.6, 200);
                        break;
                    case PrinterPresetsType.Beeverycreative_4Design:
                        SetPresetInMM(51.2, 38.4, 200);
                        break;
                    case PrinterPresetsType.Beeverycreative_5Design:
                        SetPresetInMM(76.8, 57.6, 200);
                        break;
                    case PrinterPresetsType.Beeverycreative_6Design:
                        SetPresetInMM(102.4, 76.8, 200);
                        break;
                    case PrinterPresetsType.Beeverycreative_DesignMAX:
                        SetPresetInMM(230, 225, 205);
                        break;
                    case PrinterPresetsType.MultiMagnum_Pro_Medium:
                        SetPresetInMM(230, 150, 140);
                        break;

                    // Only unlocks the six inputs. The current sizes stay as they are, and nothing
                    // is written to the context until a value is edited.
                    case PrinterPresetsType.TypeIn:
                        EnableTypeInValues();
                        break;

                    // Any other value changes nothing but the stored preset field.
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Keeps the event's delegate list out of binary serialization of this object.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The setters of the public properties do not call this themselves. Notifications come
        /// only from the preset helpers and from UpdateBuildVolume, so the bound fields refresh
        /// after a preset or a recentre.
        /// </summary>
        private void OnPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        /// <summary>
        /// Every fixed preset and the selection box call this, so the inputs stay read-only until
        /// the type-in preset is chosen.
        /// </summary>
        private void DisableTypeInValues()
        {
            XLengthBox.IsEnabled = false;
            YWidthBox.IsEnabled = false;
            ZHeightBox.IsEnabled = false;
            OriginXBox.IsEnabled = false;
            OriginYBox.IsEnabled = false;
            OriginZBox.IsEnabled = false;
        }
        private void EnableTypeInValues()
        {
            XLengthBox.IsEnabled = true;
            YWidthBox.IsEnabled = true;
            ZHeightBox.IsEnabled = true;
            OriginXBox.IsEnabled = true;
            OriginYBox.IsEnabled = true;
            OriginZBox.IsEnabled = true;
        }
        /// <summary>
        /// Takes sizes in millimetres, converts them to model units and centres the footprint on X
        /// and Y at zero height. For example, 200 by 140 gives origins of -100 and -70, so the
        /// volume spans -100 to 100 in X and -70 to 70 in Y.
        /// </summary>
        private void SetPresetInMM(double x, double y, double z)
        {
            DisableTypeInValues();
            m_xLength = Global.OpenContext.ConvertToModelUnits(x, IwUnits.Millimeters);
            m_yWidth = Global.OpenContext.ConvertToModelUnits(y, IwUnits.Millimeters);
            m_zHeight = Global.OpenContext.ConvertToModelUnits(z, IwUnits.Millimeters);
            m_originX = new Distance(-m_xLength.DistanceInUnits / 2);
            m_originY = new Distance(-m_yWidth.DistanceInUnits / 2);
            m_originZ = Global.OpenContext.ConvertToModelUnits(0, IwUnits.Millimeters);
            OnPropertyChanged("XLength");
            OnPropertyChanged("YWidth");
            OnPropertyChanged("ZHeight");
            OnPropertyChanged("OriginX");
            OnPropertyChanged("OriginY");
            OnPropertyChanged("OriginZ");
            // Commits the new extent to the context and zooms. Note that XYCentered recentres X
            // and Y here in the same way.
            UpdateBuildVolume();
            Global.RepaintAllViews();
        }
        /// <summary>
        /// Works like SetPresetInMM, except that each size is first turned from inches into
        /// millimetres and then passes through the same millimetre-to-model-unit conversion.
        /// </summary>
        private void SetPresetInInches(double x, double y, double z)
        {
            DisableTypeInValues();

            //millimeters per inch
            double inPerUnit = Global.GetUnitInMeters(IwUnits.Inches);
            double modPerUnit = Global.GetUnitInMeters(IwUnits.Millimeters);

            // The ratio of the inch's size to the millimetre's, as reported by GetUnitInMeters.
            // Multiplying an inch count by it gives the equivalent number of millimetres when both
            // values are lengths of one unit in meters.
            double conversion = inPerUnit / modPerUnit;

            m_xLength = Global.OpenContext.ConvertToModelUnits(x * conversion, IwUnits.Millimeters);
            m_yWidth = Global.OpenContext.ConvertToModelUnits(y * conversion, IwUnits.Millimeters);
            m_zHeight = Global.OpenContext.ConvertToModelUnits(z * conversion, IwUnits.Millimeters);
            // Centres on X and Y from the converted lengths, just as the millimetre path does.
            m_originX = new Distance(-m_xLength.DistanceInUnits / 2);
            m_originY = new Distance(-m_yWidth.DistanceInUnits / 2);
            m_originZ = Global.OpenContext.ConvertToModelUnits(0, IwUnits.Millimeters);
            OnPropertyChanged("XLength");
            OnPropertyChanged("YWidth");
            OnPropertyChanged("ZHeight");
            OnPropertyChanged("OriginX");
            OnPropertyChanged("OriginY");
            OnPropertyChanged("OriginZ");
            UpdateBuildVolume();
            Global.RepaintAllViews();
        }
        /// <summary>
        /// Fits the volume to the given box. The diagonal supplies the three lengths and the
        /// minimum corner supplies the origin, which matches how UpdateBuildVolume rebuilds the
        /// extent as origin to origin plus lengths.
        /// </summary>
        private void SetBuildVolumeFromBox(IwExtent3d bbox)
        {
            DisableTypeInValues();
            IwVector3d v1 = bbox.DiagonalVector;
            IwVector3d v2 = bbox.Min;

            m_xLength = new Distance(v1.x);
            m_yWidth = new Distance(v1.y);
            m_zHeight = new Distance(v1.z);

            m_originX = new Distance(v2.x);
            m_originY = new Distance(v2.y);
            m_originZ = new Distance(v2.z);

            OnPropertyChanged("XLength");
            OnPropertyChanged("YWidth");
            OnPropertyChanged("ZHeight");
            OnPropertyChanged("OriginX");
            OnPropertyChanged("OriginY");
            OnPropertyChanged("OriginZ");

            OnPropertyChanged("XYCentered");
            // The check box is cleared here. While XYCentered is true, UpdateBuildVolume would
            // replace the box's X and Y minimum with a centred origin.
            XYCenteredCheck.IsChecked = false;

            UpdateBuildVolume();
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Holds the one open dialog. A new instance closes the previous one, and OnClosing clears
        /// the slot.
        /// </summary>
        public static WpfBuildVolumeWindow CurrentDialog = null;

        Distance m_originX;
        Distance m_originY;
        Distance m_originZ;

        Distance m_xLength;
        Distance m_yWidth;
        Distance m_zHeight;

        bool m_xyCentered;

        /// <summary>
        /// Every dimension and origin setter stores its value, recommits the whole volume and
        /// repaints. While XYCentered is true, a value set here for X or Y is replaced at once by
        /// the centred origin.
        /// </summary>
        public Distance OriginX
        {
            get { return m_originX; }
            set
            {
                m_originX = value;
                UpdateBuildVolume();
                Global.RepaintAllViews();
            }
        }

        public Distance OriginY
        {
            get { return m_originY; }
            set
            {
                m_originY = value;
                UpdateBuildVolume();
                Global.RepaintAllViews();
            }
        }

        public Distance OriginZ
        {
            get { return m_originZ; }
            set
            {
                m_originZ = value;
                UpdateBuildVolume();
                Global.RepaintAllViews();
            }
        }

        /// <summary>
        /// With centring on, changing the length also moves OriginX, keeping the volume symmetric
        /// about zero.
        /// </summary>
        public Distance XLength
        {
            get { return m_xLength; }
            set
            {
                m_xLength = value;
                UpdateBuildVolume();
                Global.RepaintAllViews();
            }
        }

        public Distance YWidth
        {
            get { return m_yWidth; }
            set
            {
                m_yWidth = value;
                UpdateBuildVolume();
                Global.RepaintAllViews();
            }

        }

        public Distance ZHeight
        {
             set { m_zHeight = value;
                 UpdateBuildVolume();
                 Global.RepaintAllViews();
             }
             get { return m_zHeight; }
         }

        /// <summary>
        /// Turning this on hides the X and Y origin inputs and recentres the volume. Turning it off
        /// shows the inputs and keeps the current origin.
        /// </summary>
        public bool XYCentered
        {
            set { m_xyCentered = value;
                UpdateBuildVolume();
                Global.RepaintAllViews();
            }
            get { return m_xyCentered; }
        }

        public WpfBuildVolumeWindow()
		{
			// Closing the old dialog runs its OnClosing. That commits its values, restores the
			// viewport visibility and clears the slot, so the assignment below has to come
			// afterwards.
			if (CurrentDialog != null)
				CurrentDialog.Close();

			CurrentDialog = this;
			// The controls must exist before the preset setter runs, because its helpers disable
			// the text boxes and UpdateBuildVolume changes XYOriginInputs.
			InitializeComponent();

            // These values are captured before ShowBuildVolume is forced on and before the preset
            // setter overwrites the context's volume. Without that order, Cancel could not restore
            // the originals.
            oldShowBuildVolume = Global.ActiveViewport.ShowBuildVolume;
            oldBuildVolume = Global.OpenContext.BuildVolume;
            oldPrinterPresets = Global.OpenContext.PrinterPresetsForBuildVolume;
            Global.ActiveViewport.ShowBuildVolume = true;
            Left = GlobalFramework.UICallback.NewWindowLeft();
            Top = GlobalFramework.UICallback.NewWindowTop();

            //set the defaults for origin and dimensions
            PrinterPresetsType presetType = Global.OpenContext.PrinterPresetsForBuildVolume;
            // This can already rewrite the context's BuildVolume. With the type-in preset, or a
            // value with no case, the stored volume is left as it was.
            PrinterPresets = presetType;

            // The fields are read back from the context after the preset has been applied, so they
            // match whatever that preset produced.
            IwVector3d diag = Global.OpenContext.BuildVolume.DiagonalVector;
            IwVector3d origin = Global.OpenContext.BuildVolume.Min;
            
            m_originX = new Distance(DistanceUnits.ModelUnits, origin.x);
            m_originY = new Distance(DistanceUnits.ModelUnits, origin.y);
            m_originZ = new Distance(DistanceUnits.ModelUnits, origin.z);

            m_xLength = new Distance(DistanceUnits.ModelUnits, diag.x);
            m_yWidth = new Distance(DistanceUnits.ModelUnits, diag.y);
            m_zHeight = new Distance(DistanceUnits.ModelUnits, diag.z);
            Global.ActiveViewport.Zoom(false, false);

            Global.RepaintAllViews();

            // Bindings in the window resolve against its own properties, and this is set once the
            // fields are filled.
            this.DataContext = this;
            // Runs through the setter, so the dialog opens centred on X and Y with the origin
            // inputs hidden, and the context is updated once more.
            XYCentered = true;
        }      

        /// <summary>
        /// Rebuilds the build volume from the six fields, recentring X and Y first when XYCentered
        /// is true. For example, an origin of (-100,-70,0) with lengths of (200,140,150) gives an
        /// extent from (-100,-70,0) to (100,70,150). It then stores that extent and the preset in
        /// the context and zooms the active viewport.
        /// </summary>
        void UpdateBuildVolume()
        {
            if (XYCentered == true)
            {
                //hide the X and Y origin inputs and center the volume in X and Y
                XYOriginInputs.Visibility = Visibility.Collapsed;
                m_originX = new Distance(-m_xLength.DistanceInUnits / 2);
                m_originY = new Distance(-m_yWidth.DistanceInUnits / 2);
                OnPropertyChanged("OriginX");
                OnPropertyChanged("OriginY");
            }
            else
                XYOriginInputs.Visibility = Visibility.Visible;

            
            // These read through the properties, so the recentred origins from above are included.
            IwVector3d v1 = new IwVector3d(OriginX.DistanceInUnits, OriginY.DistanceInUnits, OriginZ.DistanceInUnits);
            IwVector3d v2 = new IwVector3d(XLength.DistanceInUnits, YWidth.DistanceInUnits, ZHeight.DistanceInUnits);
            IwVector3d v3 = v1 + v2;

            Global.OpenContext.BuildVolume = new IwExtent3d (v1,v3);
            Global.OpenContext.PrinterPresetsForBuildVolume = PrinterPresets;
            Global.ActiveViewport.Zoom(false, false);

        }
		/// <summary>
		/// Called when the Set button is clicked.
		/// </summary>
        private void SetBuildVolume_Click(object sender, RoutedEventArgs e)
		{
            // Visibility is restored before committing. OnClosing will commit the same fields once
            // more, which gives the same extent.
            Global.ActiveViewport.ShowBuildVolume = oldShowBuildVolume;
            UpdateBuildVolume();
            Global.RepaintAllViews();
            Close();
		}

        /// <summary>
        /// Clears the single-dialog slot and restores the viewport's visibility. Unless Cancel has
        /// run, it writes the current fields to the context again, so a close that does not go
        /// through Cancel keeps the edits.
        /// </summary>
        private void OnClosing(object sender, CancelEventArgs e)
        {
            CurrentDialog = null;
            Global.ActiveViewport.ShowBuildVolume = oldShowBuildVolume;
            if (!m_cancelled)
                UpdateBuildVolume();
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Puts the snapshot back into the context, and sets the flag before Close so that
        /// OnClosing skips its commit.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Global.ActiveViewport.ShowBuildVolume = oldShowBuildVolume;
            Global.OpenContext.BuildVolume = oldBuildVolume;
            Global.OpenContext.PrinterPresetsForBuildVolume = oldPrinterPresets;
            Global.RepaintAllViews();
            m_cancelled = true;
            Close();
        }

        /// <summary>
        /// Copies what is now in the context, which always holds the dialog's latest values, into
        /// the platform settings and writes the settings file. The dialog stays open.
        /// </summary>
        private void SaveAsDefault_Click(object sender, RoutedEventArgs e)
        {
            Global.PlatformSettings.PrinterPresetsForBuildVolume = Global.OpenContext.PrinterPresetsForBuildVolume;
            Global.PlatformSettings.DefaultBuildVolume = Global.OpenContext.BuildVolume;
            Teltazo.VPGASubObjectCommands.GlobalFramework.UICallback.WritePlatformSettingsFile();
        }
    }
}
