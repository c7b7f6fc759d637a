/*
 * Edits the open document's HDRI environment settings. Each public property reads and writes
 * straight through to Global.OpenContext.HDRIImage, and the window binds to itself, so XAML
 * controls drive these setters. A setter that changes a value regenerates the HDRI texture through
 * UICallback.AddTextureFromHDRI and repaints the main window, unless NotificationOff is set.
 * PickHDRI_Click chooses a file, resets every setting to defaults with notifications off, then
 * assigns HDRIFileName last so the file is read and the texture rebuilt once. Closing the window
 * clears UICallback.HDRISettingsWindow.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Teltazo.VPGASubObjectCommands.GlobalFramework;
using Teltazo.VPGATopLevelObjects;
using System.IO;
using Microsoft.WindowsAPICodePack.Dialogs;

namespace Teltazo.WPFTopLevel
{
    /// <summary>
    /// Interaction logic for WpfHDRISettingsWindow.xaml
    /// </summary>
    public partial class WpfHDRISettingsWindow : Window
    {
       /// <summary>
       /// The getter always reports full opacity and drops the stored alpha, while the setter
       /// stores the incoming alpha unchanged. The setter has no equality check, so every
       /// assignment rebuilds the texture with both flags false and repaints when notifications are
       /// on. The ColorBorder swatch is updated even while notifications are off.
       /// </summary>
       public Color MaterialColor
        {
            get
            {
                System.Drawing.Color col = Global.OpenContext.HDRIImage.MaterialColor;
                return Color.FromArgb(255, col.R, col.G, col.B);
            }
            set
            {
                Global.OpenContext.HDRIImage.MaterialColor = System.Drawing.Color.FromArgb(value.A, value.R, value.G, value.B);

                if (!NotificationOff)
                {
                    UICallback.AddTextureFromHDRI(Global.OpenContext.HDRIImage, false, false);
                    UICallback.RepaintMainWindow();
                }

                this.ColorBorder.Background = new SolidColorBrush(value);
            }
        }

        /// <summary>
        /// When true, property setters still write to HDRIImage but skip texture regeneration and
        /// repaint. PickHDRI_Click sets it around its bulk reset so the defaults cause no
        /// intermediate rebuilds.
        /// </summary>
        bool NotificationOff { get; set; }

        public string HDRIFileName
        {
            get
            {
                return Global.OpenContext.HDRIImage.HDRIFIleName;
            }
            set
            {
                // Only a different name does anything. ReadFile loads the new file before
                // AddTextureFromHDRI(true, true) rebuilds from it, so reversing those two calls
                // would build from the old image. Setting the same name again reloads nothing.
                if (value != Global.OpenContext.HDRIImage.HDRIFIleName)
                {
                    Global.OpenContext.HDRIImage.HDRIFIleName = value;

                    if (!NotificationOff)
                    {
                        Global.OpenContext.HDRIImage.ReadFile();
                        UICallback.AddTextureFromHDRI(Global.OpenContext.HDRIImage, true, true);
                        UICallback.RepaintMainWindow();
                    }
                }
            }
        }

        /// <summary>
        /// The diffuse setters (spread, strength, gamma, roughness) share one pattern: skip if
        /// unchanged, store the value, then regenerate with flags (true, false).
        /// </summary>
        public int DiffuseSpread
        {
            get
            {
                return Global.OpenContext.HDRIImage.DiffuseSpread;
            }
            set
            {
                if (value != Global.OpenContext.HDRIImage.DiffuseSpread)
                {
                    Global.OpenContext.HDRIImage.DiffuseSpread = value;

                    if (!NotificationOff)
                    {
                        UICallback.AddTextureFromHDRI(Global.OpenContext.HDRIImage, true, false);
                        UICallback.RepaintMainWindow();
                    }
                }
            }
        }

        public double DiffuseStrength
        {
            get
            {
                return Global.OpenContext.HDRIImage.DiffuseStrength;
            }
            set
            {
                if (value != Global.OpenContext.HDRIImage.DiffuseStrength)
                {                   
                        Global.OpenContext.HDRIImage.DiffuseStrength = value;

                    if (!NotificationOff)
                    {
                        UICallback.AddTextureFromHDRI(Global.OpenContext.HDRIImage, true, false);
                        UICallback.RepaintMainWindow();
                    }
                }
            }
        }

        public double DiffuseGamma
        {
            get
            {
                return Global.OpenContext.HDRIImage.DiffuseGamma;
            }
            set
            {
                if (value != Global.OpenContext.HDRIImage.DiffuseGamma)
                {
                        Global.OpenContext.HDRIImage.DiffuseGamma = value;

                    if (!NotificationOff)
                    {
                        UICallback.AddTextureFromHDRI(Global.OpenContext.HDRIImage, true, false);
                        UICallback.RepaintMainWindow();
                    }
                }
            }
        }

        public double DiffuseRough
        {
            get
            {
                return Global.OpenContext.HDRIImage.DiffuseRough;
            }
            set
            {
                if (value != Global.OpenContext.HDRIImage.DiffuseRough)
                {
                        Global.OpenContext.HDRIImage.DiffuseRough = value;

                    if (!NotificationOff)
                    {
                        UICallback.AddTextureFromHDRI(Global.OpenContext.HDRIImage, true, false);
                        UICallback.RepaintMainWindow();
                    }
                }
            }
        }

        /// <summary>
        /// The specular setters regenerate with flags (false, true) instead of the diffuse pattern.
        /// </summary>
        public double SpecularStrength
        {
            get
            {
                return Global.OpenContext.HDRIImage.SpecularStrength;
            }
            set
            {
                if (value != Global.OpenContext.HDRIImage.SpecularStrength)
                {
                    Global.OpenContext.HDRIImage.SpecularStrength = value;
                    if (value > 3)
                        Global.OpenContext.HDRIImage.SpecularGamma = 3;
                    if (value > 1)
                        Global.OpenContext.HDRIImage.SpecularGamma = value;

                    if (!NotificationOff)
                    {
                        UICallback.AddTextureFromHDRI(Global.OpenContext.HDRIImage, false, true);
                        UICallback.RepaintMainWindow();
                    }
                }
            }
        }

        public double SpecularGamma
        {
            get
            {
                return Global.OpenContext.HDRIImage.SpecularGamma;
            }
            set
            {
                if (value != Global.OpenContext.HDRIImage.SpecularGamma)
                {
                        Global.OpenContext.HDRIImage.SpecularGamma = value;

                    if (!NotificationOff)
                    {
                        UICallback.AddTextureFromHDRI(Global.OpenContext.HDRIImage, false, true);
                        UICallback.RepaintMainWindow();
                    }
                }
            }
        }

        public double SpecularRough
        {
            get
            {
                return Global.OpenContext.HDRIImage.SpecularRough;
            }
            set
            {
                if (value != Global.OpenContext.HDRIImage.SpecularRough)
                {
                        Global.OpenContext.HDRIImage.SpecularRough = value;

                    if (!NotificationOff)
                    {
                        UICallback.AddTextureFromHDRI(Global.OpenContext.HDRIImage, false, true);
                        UICallback.RepaintMainWindow();
                    }
                }
            }
        }

        /// <summary>
        /// Map rotation, tilt and Quality only repaint; they never call AddTextureFromHDRI, so the
        /// texture is not regenerated for them.
        /// </summary>
        public double MapRotation
        {
            get
            {
                return Global.OpenContext.HDRIImage.MapRotation;
            }
            set
            {
                if (value != Global.OpenContext.HDRIImage.MapRotation)
                {
                    Global.OpenContext.HDRIImage.MapRotation = value;

                    if (!NotificationOff)
                    {
                        UICallback.RepaintMainWindow();
                    }
                }
            }
        }

        public double MapTilt
        {
            get
            {
                return Global.OpenContext.HDRIImage.MapTilt;
            }
            set
            {
                if (value != Global.OpenContext.HDRIImage.MapTilt)
                {
                    Global.OpenContext.HDRIImage.MapTilt = value;

                    if (!NotificationOff)
                    {
                        UICallback.RepaintMainWindow();
                    }
                }
            }
        }

        public int Quality
        {
            get
            {
                return Global.OpenContext.HDRIImage.Quality;
            }
            set
            {
                if (value != Global.OpenContext.HDRIImage.Quality)
                {
                    Global.OpenContext.HDRIImage.Quality = value;
                    
                    if (!NotificationOff)
                    {
                        UICallback.RepaintMainWindow();
                    }
                }
            }
        }
        public WpfHDRISettingsWindow()
        {
            // Background is parsed from a color string in the platform settings. DataContext is
            // set to the window itself before InitializeComponent so XAML bindings resolve against
            // these properties.
            Background = (Brush)new BrushConverter().ConvertFrom(Global.PlatformSettings.BackgroundColorOfDialogs);
            DataContext = this;

            InitializeComponent();

            Left = UICallback.NewWindowLeft();
            Top = UICallback.NewWindowTop();
        }

        /// <summary>
        /// Clears the shared UICallback.HDRISettingsWindow reference when the window closes; the
        /// close itself is not cancelled.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            UICallback.HDRISettingsWindow = null;
        }

        private void PickHDRI_Click(object sender, RoutedEventArgs e)
        {
            CommonOpenFileDialog dlg = new CommonOpenFileDialog();
            dlg.IsFolderPicker = false;

            // The dialog starts in the PowerSurfaceExtraFiles\HDRI folder beside the executing
            // assembly.
            string tempPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + "\\PowerSurfaceExtraFiles\\HDRI\\";

            dlg.InitialDirectory = tempPath; 
            
            // The first pass shows all files under a *.* filter; the checks below then accept the
            // file or re-prompt for an .hdr file.
            dlg.Filters.Add(new CommonFileDialogFilter("HDRI Files (*.hdr, *.HDR)", "*.*"));
            dlg.Title = "Open an HDRI Filee (*.hdr or *.HDR)";
            if (dlg.ShowDialog() != CommonFileDialogResult.Ok) return;
            string filePath = dlg.FileName;
            // Contains is case-sensitive, so a name such as sky.HDR fails this check.
            // ChangeExtension then turns it into sky.hdr, which File.Exists accepts on a
            // case-insensitive file system. A name with no existing .hdr form leads to the error
            // and a second dialog filtered to *.hdr.
            if (!filePath.Contains(".hdr"))
            {
                filePath = Path.ChangeExtension(filePath, ".hdr");
                if (!System.IO.File.Exists(filePath))
                {
                    if (!dlg.FileName.Contains(".hdr"))
                    {
                        UICallback.DisplayError("Please select file HDR file (*.hdr)");
                        dlg.Filters.Clear();

                        dlg.Filters.Add(new CommonFileDialogFilter("HDRI Files (*.hdr, *.HDR)", "*.hdr"));
                        if (dlg.ShowDialog() != CommonFileDialogResult.Ok) return;
                    }
                    // Whatever the retry returned is used as is; if it does not exist, the method
                    // returns before any setting is touched.
                    filePath = dlg.FileName;
                    if (!System.IO.File.Exists(filePath))
                        return;

                }
            }
            // Defaults are applied with notifications off, so each setter only stores its value.
            // Setting the boxes afterwards keeps the controls in step with the stored values.
            NotificationOff = true;

            SpecularStrength = 1.0;
            SpecularGamma = 1.0;
            DiffuseGamma = 2.2;
            DiffuseStrength = 1.0;
            DiffuseSpread = 3;
            DiffuseRough = 0.1;
            SpecularRough = 0.1;
            MapRotation = 0;
            MapTilt = 0;
            Quality = 2;

            SpecularStrengthBox.Value = SpecularStrength;
            DiffuseStrengthBox.Value = DiffuseStrength;
            DiffuseSpreadBox.Value = DiffuseSpread; 
            DiffuseRoughnessBox.Value = DiffuseRough;
            SpecularRoughBox.Value = SpecularRough;
            MapRotationBox.Value = MapRotation;
            MapTiltBox.Value = MapTilt;
            QualityBox.Value = Quality;

            FileNameTextBox.Text = filePath;
            // Notifications come back on before HDRIFileName is set, so that single assignment
            // reads the file and rebuilds the full texture with the defaults above. If the chosen
            // path equals the current name, the setter skips, and the defaults stay stored without
            // a rebuild.
            NotificationOff = false;

            HDRIFileName = filePath;

        }

        private void BrepColorPicker_ItemClick(object sender, ActiproSoftware.Windows.ObjectItemRoutedEventArgs e)
        {

        }
    }
}
