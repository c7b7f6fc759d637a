/*
 * Provides a dialog for editing the open document's build volume, the printer box given by an
 * origin corner and X/Y/Z sizes. Choosing a preset fills the sizes from a fixed table in
 * millimetres or inches or from the selection box, and locks the six input boxes; only UserDefined
 * unlocks them. Each preset change, property set and UpdateBuildVolume call writes the box and the
 * preset straight into Global.OpenContext and repaints the views, so the viewport shows the result
 * while editing. The constructor saves the previous visibility, box and preset so Cancel can
 * restore them, and a static reference keeps at most one such dialog open.
 */
using Teltazo.SolidsSharp.Core;
using Avalonia.Controls;
using Teltazo.VPGATopLevelObjects;
using System.ComponentModel;


namespace Teltazo.AvaloniaUI
{
    public partial class WpfBuildVolumeWindow : ApplicationWindow, INotifyPropertyChanged
    {
        /// <summary>
        /// Values saved by the constructor before any edit; Cancel_Click writes them back, and the
        /// closing handler restores the visibility flag.
        /// </summary>
        bool oldShowBuildVolume;
        IwExtent3d oldBuildVolume;
        PrinterPresetsType oldPrinterPresets;
        PrinterPresetsType m_printerPresets;
        /// <summary>
        /// The open instance, if any; a new dialog closes it and OnClosing clears it.
        /// </summary>
        public static WpfBuildVolumeWindow CurrentDialog = null;
        /// <summary>
        /// Origin corner and sizes in model units; they are turned into the minimum corner and
        /// diagonal of the extent in UpdateBuildVolume.
        /// </summary>
        Distance m_originX;
        Distance m_originY;
        Distance m_originZ;
        Distance m_xLength;
        Distance m_yWidth;
        Distance m_zHeight;
        bool m_xyCentered;
        /// <summary>
        /// Set by Cancel_Click before Close so OnClosing does not write the edited values back over
        /// the restored ones.
        /// </summary>
        bool m_cancelled;
        

        /// <summary>
        /// Selecting a preset recomputes the box and applies it to the context at once; this setter
        /// fires no PropertyChanged for itself.
        /// </summary>
        public PrinterPresetsType PrinterPresets
        {
            get
            {
                return m_printerPresets;
            }
            set
            {
                m_printerPresets = value;
                switch (m_printerPresets)
                {
                    // Takes the current selection's extent as the build volume, keeping its
                    // position as well as its size.
                    case PrinterPresetsType.SelectedObjects:
                        IwExtent3d bbox = default;
                        Global.OpenContext.ObjectExec.ComputeSelectionBox(out bbox);
                        SetBuildVolumeFromBox(bbox);
                        break;
                    case PrinterPresetsType.FlashForge3dPinterCreatorPro:
                        SetPresetInInches(12.00, 8.00, 12.00);
                        break;
                    case PrinterPresetsType.FlashForgeDreamerDualExtrusion:
                        SetPresetInInches(11.00, 8.00, 12.00);
                        break;
                    case PrinterPresetsType.UPmini:
                        SetPresetInMM(190, 135, 125);
                        break;
                    case PrinterPresetsType.B9Creator70MicronV12:
                        SetPresetInInches(11.2, 9.06, 10.6);
                        break;
                    case PrinterPresetsType.B9Creator100MicronV11:
                        SetPresetInInches(6.0, 6.0, 6.0);
                        break;
                    case PrinterPresetsType.B9Creator75MicronV10:
                        SetPresetInInches(6.0, 6.0, 6.0);
                        break;
                    case PrinterPresetsType.B9Creator50MicronV10:
                        SetPresetInInches(11.2, 9.06, 10.6);
                        break;
                    case PrinterPresetsType.B9Creator50MicronV12:
                        SetPresetInInches(11.2, 9.06, 10.6);
                        break;
                    case PrinterPresetsType.B9Creator30MicronV12:
                        SetPresetInMM(43, 27, 150);
                        break;
                    case PrinterPresetsType.Kossel:
                        SetPresetInInches(11.0, 10.5, 9.5);
                        break;
                    case PrinterPresetsType.Witbox:
                        SetPresetInMM(225, 145, 150);
                        break;
                    case PrinterPresetsType.LulzbotTaz4:
                        SetPresetInInches(9.1, 5.9, 5.5);
                        break;
                    case PrinterPresetsType.ZYZIXXBOTBITQUICKPLUS:
                        SetPresetInMM(125, 125, 125);
                        break;
                    case PrinterPresetsType.RostockMAX:
                        SetPresetInMM(270, 200, 170);
                        break;
                    case PrinterPresetsType.Airwolf3D:
                        SetPresetInMM(170, 170, 240);
                        break;
                    case PrinterPresetsType.XYZprintingDaVinciV10:
                        SetPresetInMM(298, 275, 250);
                        break;
                    case PrinterPresetsType.MakerBotReplicatorMini:
                        SetPresetInInches(8, 10, 8);
                        break;
                    case PrinterPresetsType.PrintrbotSimpleMetal:
                        SetPresetInMM(100, 100, 120);
                        break;
                    case PrinterPresetsType.HICTOPPrusaI3:
                        SetPresetInMM(246, 152, 155);
                        break;
                    case PrinterPresetsType.Solidoodle3:
                        SetPresetInMM(252, 199, 150);
                        break;
                    case PrinterPresetsType.ZortraxM200:
                        SetPresetInMM(300, 305, 457);
                        break;
                    case PrinterPresetsType.Airwolf3DHDR:
                        SetPresetInMM(200, 200, 200);
                        break;
                    case PrinterPresetsType.ROBO3DR1Plus:
                        SetPresetInMM(150, 150, 150);
                        break;
                    case PrinterPresetsType.CubifyProJet1200:
                        SetPresetInMM(280, 280, 375);
                        break;
                    case PrinterPresetsType.MakerBotReplicator2X:
                        SetPresetInInches(8, 9, 10);
                        break;
                    case PrinterPresetsType.CubifyCube:
                        SetPresetInInches(8, 8, 8);
                        break;
                    case PrinterPresetsType.CubeXDuo:
                        SetPresetInMM(120, 120, 120);
                        break;
                    case PrinterPresetsType.Mendel90:
                        SetPresetInMM(135, 140, 140);
                        break;
                    case PrinterPresetsType.FlashforgeCreatorDuoPlus:
                        SetPresetInMM(297, 210, 200);
                        break;
                    case PrinterPresetsType.UPPlus2:
                        SetPresetInMM(200, 200, 190);
                        break;
                    case PrinterPresetsType.Adafruit_LRD3:
                        SetPresetInMM(200, 200, 185);
                        break;
                    case PrinterPresetsType.B9CreatorV12_30Micron:
                        SetPresetInMM(57.6, 32.4, 200);
                        break;
                    case PrinterPresetsType.B9CreatorV12_50Micron:
                        SetPresetInMM(96.2, 54.4, 200);
                        break;
                    case PrinterPresetsType.B9CreatorV12_70Micron:
                        SetPresetInMM(104.8, 75.6, 200);
                        break;
                    case PrinterPresetsType.B9CreatorV11_50Micron:
                        SetPresetInMM(51.2, 38.4, 200);
                        break;
                    case PrinterPresetsType.B9CreatorV11_75Micron:
                        SetPresetInMM(76.8, 57.6, 200);
                        break;
                    case PrinterPresetsType.B9CreatorV11_100Micron:
                        SetPresetInMM(102.4, 76.8, 200);
                        break;
                    case PrinterPresetsType.MakerGearM2:
                        SetPresetInMM(230, 225, 205);
                        break;
                    case PrinterPresetsType.MakerBotReplicator:
                        SetPresetInMM(230, 150, 140);
                        break;
                    // Only unlocks the input boxes; the values from the previous preset stay as
                    // the starting point, and neither this case nor default calls
                    // UpdateBuildVolume, so the context keeps its old box and preset until
                    // something else changes.
                    case PrinterPresetsType.UserDefined:
                        EnableTypeInValues();
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Raises PropertyChanged only when a handler is attached, so the calls are harmless before
        /// DataContext binding exists.
        /// </summary>
        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Preset values are fixed, so the six typed inputs are made read-only; EnableTypeInValues
        /// below reverses it.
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
        /// Sizes in millimetres become model units, and X/Y are centred on zero with the floor at Z
        /// = 0; for 190, 135, 125 with millimetre model units, origin is (-95, -67.5, 0).
        /// </summary>
        private void SetPresetInMM(double x, double y, double z)
        {
            DisableTypeInValues();
            m_xLength = Global.OpenContext.ConvertToModelUnits(x, IwUnits.Millimeters);
            m_yWidth = Global.OpenContext.ConvertToModelUnits(y, IwUnits.Millimeters);
            m_zHeight = Global.OpenContext.ConvertToModelUnits(z, IwUnits.Millimeters);
            // Centring uses the converted length, so the origin is half of each size in whatever
            // units the model uses.
            m_originX = new Distance(-m_xLength.DistanceInUnits / 2.0);
            m_originY = new Distance(-m_yWidth.DistanceInUnits / 2.0);
            m_originZ = Global.OpenContext.ConvertToModelUnits(0.0, IwUnits.Millimeters);

            // The dimension setters do not notify, so the bound boxes are refreshed here by name
            // after the fields change directly.
            OnPropertyChanged("XLength");
            OnPropertyChanged("YWidth");
            OnPropertyChanged("ZHeight");
            OnPropertyChanged("OriginX");
            OnPropertyChanged("OriginY");
            OnPropertyChanged("OriginZ");

            // Writes the new box and preset into the context and zooms; the repaint after it makes
            // the change visible.
            UpdateBuildVolume();
            Global.RepaintAllViews();
        }
        private void SetPresetInInches(double x, double y, double z)
        {
            DisableTypeInValues();
            // The scale is metres per inch over metres per millimetre, 0.0254 / 0.001 = 25.4, so
            // 12 inches becomes 304.8 mm before the same millimetre conversion as SetPresetInMM.
            double unitInMeters = Global.GetUnitInMeters(IwUnits.Inches);
            double mm_in_meters = Global.GetUnitInMeters(IwUnits.Millimeters);
            double scale = unitInMeters / mm_in_meters;
            m_xLength = Global.OpenContext.ConvertToModelUnits(x * scale, IwUnits.Millimeters);
            m_yWidth = Global.OpenContext.ConvertToModelUnits(y * scale, IwUnits.Millimeters);
            m_zHeight = Global.OpenContext.ConvertToModelUnits(z * scale, IwUnits.Millimeters);
            m_originX = new Distance(-m_xLength.DistanceInUnits / 2.0);
            m_originY = new Distance(-m_yWidth.DistanceInUnits / 2.0);
            m_originZ = Global.OpenContext.ConvertToModelUnits(0.0, IwUnits.Millimeters);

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
        /// Uses the selection extent as is: its diagonal gives the three sizes and its Min corner
        /// the origin, both taken as raw model-unit values.
        /// </summary>
        private void SetBuildVolumeFromBox(IwExtent3d bbox)
        {
            DisableTypeInValues();
            IwVector3d diag = bbox.DiagonalVector;
            IwVector3d min = bbox.Min;
            m_xLength = new Distance(diag.x);
            m_yWidth = new Distance(diag.y);
            m_zHeight = new Distance(diag.z);
            m_originX = new Distance(min.x);
            m_originY = new Distance(min.y);
            m_originZ = new Distance(min.z);

            OnPropertyChanged("XLength");
            OnPropertyChanged("YWidth");
            OnPropertyChanged("ZHeight");
            OnPropertyChanged("OriginX");
            OnPropertyChanged("OriginY");
            OnPropertyChanged("OriginZ");
            // XYCentered is announced and the check box cleared so the selection's own X/Y
            // position is shown; UpdateBuildVolume below still reads m_xyCentered, so the origin
            // is recentred if that field is true at this point.
            OnPropertyChanged("XYCentered");
            XYCenteredCheck.IsChecked = false;
            UpdateBuildVolume();
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Each of these setters stores the value, rebuilds the context's box and repaints, but
        /// raises no PropertyChanged itself.
        /// </summary>
        public Distance OriginX
        {
            get
            {
                return m_originX;
            }
            set
            {
                m_originX = value;
                UpdateBuildVolume();
                Global.RepaintAllViews();
            }
        }
  
        public Distance OriginY
        {
            get
            {
                return m_originY;
            }
            set
            {
                m_originY = value;
                UpdateBuildVolume();
                Global.RepaintAllViews();
            }
        }

        public Distance OriginZ
        {
            get
            {
                return m_originZ;
            }
            set
            {
                m_originZ = value;
                UpdateBuildVolume();
                Global.RepaintAllViews();
            }
        }

        public Distance XLength
        {
            get
            {
                return m_xLength;
            }
            set
            {
                m_xLength = value;
                UpdateBuildVolume();
                Global.RepaintAllViews();
            }
        }
        public Distance YWidth
        {
            get
            {
                return m_yWidth;
            }
            set
            {
                m_yWidth = value;
                UpdateBuildVolume();
                Global.RepaintAllViews();
            }
        }
        public Distance ZHeight
        {
            get
            {
                return m_zHeight;
            }
            set
            {
                m_zHeight = value;
                UpdateBuildVolume();
                Global.RepaintAllViews();
            }
        }

        /// <summary>
        /// When true, UpdateBuildVolume derives the X/Y origin from the sizes and hides the X/Y
        /// origin inputs.
        /// </summary>
        public bool XYCentered
        {
            get
            {
                return m_xyCentered;
            }
            set
            {
                m_xyCentered = value;
                UpdateBuildVolume();
                Global.RepaintAllViews();
            }
        }

        /// <summary>
        /// Order matters: the earlier dialog is closed first, the controls exist after
        /// InitializeComponent before the preset setter touches them, and the old values are read
        /// before that setter overwrites the context.
        /// </summary>
        public WpfBuildVolumeWindow()
        {
            if (CurrentDialog != null)
                CurrentDialog.Close();
            CurrentDialog = this;
            InitializeComponent();
            oldShowBuildVolume = Global.ActiveViewport.ShowBuildVolume;
            oldBuildVolume = Global.OpenContext.BuildVolume;
            oldPrinterPresets = Global.OpenContext.PrinterPresetsForBuildVolume;
            // The box stays visible while the dialog is open whatever the saved setting was;
            // closing or cancelling restores it.
            Global.ActiveViewport.ShowBuildVolume=true;
            Left=GlobalCore.UICallback.NewWindowLeft();
            Top = GlobalCore.UICallback.NewWindowTop();
            // Runs the preset switch, which for a listed preset already replaces the context's
            // BuildVolume, so the lines below read that new box rather than the one saved above.
            PrinterPresets = Global.OpenContext.PrinterPresetsForBuildVolume;
            IwVector3d diag = Global.OpenContext.BuildVolume.DiagonalVector;
            IwVector3d min = Global.OpenContext.BuildVolume.Min;
            // Fields are rebuilt from the raw components of the context's box, tagged as inches,
            // replacing any values the preset setter stored.
            m_originX = new Distance(DistanceUnits.Inches, min.x);
            m_originY = new Distance(DistanceUnits.Inches, min.y);
            m_originZ = new Distance(DistanceUnits.Inches, min.z);
            m_xLength = new Distance(DistanceUnits.Inches, diag.x);
            m_yWidth = new Distance(DistanceUnits.Inches, diag.y);
            m_zHeight = new Distance(DistanceUnits.Inches, diag.z);
            Global.ActiveViewport.Zoom(false, false);
            Global.RepaintAllViews();
            // init display stuff
            DataContext = this;
            // Goes through the setter, so X/Y are recentred and the box is written to the context
            // once more, for any starting preset.
            XYCentered = true;
        }

        /// <summary>
        /// Rebuilds the context's box from the current fields: when centred, origin X/Y become
        /// minus half the length and width; then max = min + size. For origin (-95, -67.5, 0) and
        /// size (190, 135, 125) the extent is (-95, -67.5, 0) to (95, 67.5, 125).
        /// </summary>
        void UpdateBuildVolume()
        {
            if (XYCentered == true)
            {
                // Centred origins are computed, not typed, so their inputs are hidden while the
                // check is on.
                XYOriginInputs.IsVisible=false;
                m_originX = new Distance(-m_xLength.DistanceInUnits / 2.0);
                m_originY = new Distance(-m_yWidth.DistanceInUnits / 2.0);
                OnPropertyChanged("OriginX");
                OnPropertyChanged("OriginY");
            }
            else
            {
                XYOriginInputs.IsVisible=true;
            }
            IwVector3d min = new IwVector3d(OriginX.DistanceInUnits, OriginY.DistanceInUnits, OriginZ.DistanceInUnits);
            IwVector3d diag = new IwVector3d(XLength.DistanceInUnits, YWidth.DistanceInUnits, ZHeight.DistanceInUnits);
            IwVector3d max = min + diag;
            Global.OpenContext.BuildVolume = new IwExtent3d(min, max);
            // The preset is stored alongside the box so a later open of the dialog starts from the
            // same choice.
            Global.OpenContext.PrinterPresetsForBuildVolume = PrinterPresets;
            // Zooms the active view on each update so a changed box stays in sight.
            Global.ActiveViewport.Zoom(false, false);
        }

        /// <summary>
        /// Accepts the edit: restores the saved visibility, applies the values and closes;
        /// OnClosing then applies them again, with the same result.
        /// </summary>
        void SetBuildVolume_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            Global.ActiveViewport.ShowBuildVolume = oldShowBuildVolume;
            UpdateBuildVolume();
            Global.RepaintAllViews();
            Close();
        }
        /// <summary>
        /// Handles any close, including the window's own close button: the static reference is
        /// cleared and, unless Cancel ran, the edited box is kept in the context.
        /// </summary>
        void OnClosing(object sender, WindowClosingEventArgs e)
        {
            CurrentDialog = null;
            Global.ActiveViewport.ShowBuildVolume = oldShowBuildVolume;
            if (!m_cancelled)
                UpdateBuildVolume();
            Global.RepaintAllViews();
        }
        /// <summary>
        /// The three saved values are restored before Close, and m_cancelled is set first so
        /// OnClosing leaves them untouched.
        /// </summary>
        void Cancel_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            Global.ActiveViewport.ShowBuildVolume = oldShowBuildVolume;
            Global.OpenContext.BuildVolume = oldBuildVolume;
            Global.OpenContext.PrinterPresetsForBuildVolume = oldPrinterPresets;
            Global.RepaintAllViews();
            m_cancelled = true;
            Close();
        }
        /// <summary>
        /// Saves only the preset kind as the platform default, not the sizes or origin, then writes
        /// the settings file; a UserDefined box therefore is not kept by this.
        /// </summary>
        void SaveAsDefault_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            Global.PlatformSettings.PrinterPresetsForBuildVolume = Global.OpenContext.PrinterPresetsForBuildVolume;
            GlobalCore.UICallback.WritePlatformSettingsFile();
        }
    }
}
