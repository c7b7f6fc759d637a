/*
 * Binds this settings window to two stores: the ground-projection, background-zoom and
 * viewport-background values live in BlenderRenderSettingsStore and are loaded and saved on every
 * access, while the diffuse, specular, rotation, tilt and quality values are read from and written
 * to the open document's HDRI image. Setters push changes to the main window through
 * GlobalCore.UICallback, rebuilding the HDRI texture only where that value needs it.
 * NotificationOff is raised while controls are refreshed from code so that bound setters do not
 * write back or repaint. TryApplyEnvironmentFile loads a new .hdr or .exr file from the picker,
 * drag and drop or the setter, restoring the previous image values if the read fails.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Teltazo.Imaging;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;




using System.Reflection;



namespace Teltazo.AvaloniaUI
{
    /// <summary>
    /// Interaction logic for WpfHDRISettingsWindow.axaml
    /// </summary>
    public partial class WpfHDRISettingsWindow : ApplicationWindow
    {
        /// <summary>
        /// Semicolon-separated glob list passed to the open-file dialog filter; it matches the
        /// extensions IsSupportedEnvironmentFile accepts.
        /// </summary>
        private const string EnvironmentFilePattern = "*.hdr;*.HDR;*.exr;*.EXR";
        /// <summary>
        /// Lists, with semicolons, the same extensions that IsPreviewBitmapFile accepts.
        /// </summary>
        private const string PreviewBitmapPattern =
            "*.bmp;*.dib;*.gif;*.jpg;*.jpeg;*.jpe;*.jfif;*.png;*.tif;*.tiff;*.webp";

		public bool GroundProjectionEnabled
		{
			get
			{
				return BlenderRenderSettingsStore.Load().ViewportHdriGround.Enabled;
			}
			set
			{
				UpdateGroundProjection(ground =>
				{
					ground.Enabled = value;

					// Turning projection on without an anchor places the floor from the scene
					// first, so an enabled projection has an anchor whenever ResetToScene can find
					// one.
					if (value && ground.Anchor == null)
						ground.ResetToScene();
				});

				// Runs even when UpdateGroundProjection returned early, and pushes the stored
				// values, including any ResetToScene changed, back into the number boxes with
				// notifications off.
				RefreshGroundProjectionControls();
			}
		}

		public double EnvironmentSizePercent
		{
			get
			{
				return BlenderRenderSettingsStore.Load().ViewportHdriGround.EnvironmentSizePercent;
			}
			set
			{
				UpdateGroundProjection(ground => ground.EnvironmentSizePercent = value);
			}
		}

		public double CaptureHeightPercent
		{
			get
			{
				return BlenderRenderSettingsStore.Load().ViewportHdriGround.CaptureHeightPercent;
			}
			set
			{
				UpdateGroundProjection(ground => ground.CaptureHeightPercent = value);
			}
		}

		public double FloorBoundaryDegrees
		{
			get
			{
				return BlenderRenderSettingsStore.Load().ViewportHdriGround.FloorBoundaryDegrees;
			}
			set
			{
				UpdateGroundProjection(ground => ground.FloorBoundaryDegrees = value);
			}
		}

		/// <summary>
		/// Estimates where the floor starts in the loaded HDRI, stores it as the floor boundary and
		/// reports the outcome in the FloorEstimateStatus text block, which may be absent.
		/// </summary>
		private void EstimateFloorBoundary_Click(object sender, RoutedEventArgs e)
		{
			var image = Global.OpenContext?.HDRIImage;
			var status = this.FindControl<TextBlock>("FloorEstimateStatus");

			// A missing document, image or pixel data and a failed estimate all lead to the same
			// manual-adjustment message, and nothing is saved.
			if (image?.ImageData == null ||
				!HdriGroundProjection.TryEstimateFloorBoundary(
					image.WidthOfScanLine,
					image.NumberOfScanlines,
					image.GetFullColorPixel,
					image.MapTilt,
					image.MapRotation,
					out double boundary))
			{
				if (status != null)
					status.Text = "No clear floor boundary found. Adjust Floor boundary and Capture height manually.";

				return;
			}

			UpdateGroundProjection(ground => ground.FloorBoundaryDegrees = boundary);
			// Refreshing with notifications off moves the boxes to the new boundary without their
			// bindings saving it a second time.
			RefreshGroundProjectionControls();

			if (status != null)
			{
				// The "0" format rounds to whole degrees, so a boundary of 12.6 shows as 13°.
				status.Text = $"Estimated floor boundary: {boundary:0}° below the horizon. Check the preview; Capture height sets the photographed eye height.";
			}
		}

		public double GroundOffsetXPercent
		{
			get
			{
				return BlenderRenderSettingsStore.Load().ViewportHdriGround.OffsetXPercent;
			}
			set
			{
				UpdateGroundProjection(ground => ground.OffsetXPercent = value);
			}
		}

		public double GroundOffsetYPercent
		{
			get
			{
				return BlenderRenderSettingsStore.Load().ViewportHdriGround.OffsetYPercent;
			}
			set
			{
				UpdateGroundProjection(ground => ground.OffsetYPercent = value);
			}
		}

		public double GroundFloorOffsetPercent
		{
			get
			{
				return BlenderRenderSettingsStore.Load().ViewportHdriGround.FloorOffsetPercent;
			}
			set
			{
				UpdateGroundProjection(ground => ground.FloorOffsetPercent = value);
			}
		}

		/// <summary>
		/// Single write path for the ground settings: loads the stored settings, lets the caller
		/// edit the ground part, saves the whole object and repaints. While NotificationOff is set
		/// it does nothing, which stops control refreshes from echoing values back into the store.
		/// </summary>
		private void UpdateGroundProjection(Action<ViewportHdriGroundSettings> edit)
		{
			if (this.NotificationOff)
				return;

			var settings = BlenderRenderSettingsStore.Load();
			edit(settings.ViewportHdriGround);
			BlenderRenderSettingsStore.Save(settings);
			GlobalCore.UICallback.RepaintMainWindow();
		}

		/// <summary>
		/// Re-anchors the floor to the visible model; when ResetToScene reports false, an
		/// information box is shown and the stored settings are left unsaved.
		/// </summary>
		private void ResetGroundProjection_Click(object sender, RoutedEventArgs e)
		{
			var settings = BlenderRenderSettingsStore.Load();

			if (!settings.ViewportHdriGround.ResetToScene())
			{
				MessageBox.Show(this, "No visible model is available to place the HDRI floor.",
					"HDRI ground projection", MessageBoxButton.OK, MessageBoxImage.Information);
				return;
			}

			BlenderRenderSettingsStore.Save(settings);
			RefreshGroundProjectionControls();
			GlobalCore.UICallback.RepaintMainWindow();
		}

		/// <summary>
		/// Writes every stored ground value into its number box; the earlier NotificationOff value
		/// is restored in finally, so a nested call or an exception cannot leave it set or clear it
		/// too early.
		/// </summary>
		private void RefreshGroundProjectionControls()
		{
			bool previous = this.NotificationOff;
			this.NotificationOff = true;

			try
			{
				var ground = BlenderRenderSettingsStore.Load().ViewportHdriGround;
				this.SetNumber("EnvironmentSizeBox", ground.EnvironmentSizePercent);
				this.SetNumber("CaptureHeightBox", ground.CaptureHeightPercent);
				this.SetNumber("FloorBoundaryBox", ground.FloorBoundaryDegrees);
				this.SetNumber("GroundOffsetXBox", ground.OffsetXPercent);
				this.SetNumber("GroundOffsetYBox", ground.OffsetYPercent);
				this.SetNumber("GroundFloorOffsetBox", ground.FloorOffsetPercent);
			}
			finally
			{
				this.NotificationOff = previous;
			}
		}

		/// <summary>
		/// A name with no matching NumericUpDown is skipped; SetCurrentValue changes the value
		/// while leaving any binding in place. The cast to decimal throws OverflowException for
		/// NaN, infinity or values out of decimal range.
		/// </summary>
		private void SetNumber(string name, double value)
		{
			this.FindControl<NumericUpDown>(name)?.SetCurrentValue(
				NumericUpDown.ValueProperty, (decimal)value);
		}

		/// <summary>
		/// True while code, not the user, is updating controls; setters check it to skip saving,
		/// texture rebuilds or repaints.
		/// </summary>
		bool NotificationOff { get; set; }

		public double BackgroundZoomPercent
		{
			get
			{
				return BlenderRenderSettingsStore.Load().HdriBackgroundZoomPercent;
			}
			// Saves and repaints on every assignment, with no NotificationOff check and no
			// comparison with the stored value.
			set
			{
				BlenderRenderSettings settings = BlenderRenderSettingsStore.Load();
				settings.HdriBackgroundZoomPercent = value;
				BlenderRenderSettingsStore.Save(settings);
				GlobalCore.UICallback.RepaintMainWindow();
			}
		}

		public bool ViewportHdriBackground
		{
			get
			{
				return BlenderRenderSettingsStore.Load().ViewportHdriBackground;
			}
			set
			{
				BlenderRenderSettings settings = BlenderRenderSettingsStore.Load();
				settings.ViewportHdriBackground = value;
				BlenderRenderSettingsStore.Save(settings);
				GlobalCore.UICallback.RepaintMainWindow();
			}
		}

		public string HDRIFileName
		{
			get
			{
				// Returns an empty string when no document or image is open, so bindings and the
				// equality check below never see null.
				return Global.OpenContext?.HDRIImage?.HDRIFIleName ?? string.Empty;
			}
			set
			{
				// Ignored during a refresh, so RefreshEnvironmentControls filling the file-name
				// box cannot reload the file.
				if (this.NotificationOff)
					return;

				// Assigning the current name again does not reload it; the comparison is ordinal
				// and case-sensitive.
				if (string.Equals(value, this.HDRIFileName, StringComparison.Ordinal))
					return;

				// The bool result is discarded; with the default reportErrors, failures are shown
				// through UICallback.DisplayError.
				TryApplyEnvironmentFile(value);
			}
		}

        public int DiffuseSpread
        {
            get
            {
                return Teltazo.VPGATopLevelObjects.Global.OpenContext.HDRIImage.DiffuseSpread;
            }
            set
            {
                // Each image setter below compares before writing, so an unchanged value triggers
                // no texture rebuild or repaint. While NotificationOff is set the value is still
                // stored; only the callbacks are skipped.
                if (value != Teltazo.VPGATopLevelObjects.Global.OpenContext.HDRIImage.DiffuseSpread)
                {
                    Teltazo.VPGATopLevelObjects.Global.OpenContext.HDRIImage.DiffuseSpread = value;
                    if (!NotificationOff)
                    {
                        // Diffuse changes rebuild the texture with the first flag set and the
                        // second clear; SpecularGamma below passes them the other way round.
                        Teltazo.SolidsSharp.Core.GlobalCore.UICallback.AddTextureFromHDRI(Teltazo.VPGATopLevelObjects.Global.OpenContext.HDRIImage, true, false);
                        Teltazo.SolidsSharp.Core.GlobalCore.UICallback.RepaintMainWindow();
                    }
                }
            }
        }

        public double DiffuseStrength
        {
            get
            {
                return Teltazo.VPGATopLevelObjects.Global.OpenContext.HDRIImage.DiffuseStrength;
            }
            set
            {
                if (value != Teltazo.VPGATopLevelObjects.Global.OpenContext.HDRIImage.DiffuseStrength)
                {
                    Teltazo.VPGATopLevelObjects.Global.OpenContext.HDRIImage.DiffuseStrength = value;
                    if (!NotificationOff)
                    {
                        Teltazo.SolidsSharp.Core.GlobalCore.UICallback.RepaintMainWindow();
                    }
                }
            }
        }

        public double DiffuseGamma
        {
            get
            {
                return Teltazo.VPGATopLevelObjects.Global.OpenContext.HDRIImage.DiffuseGamma;
            }
            set
            {
                if (value != Teltazo.VPGATopLevelObjects.Global.OpenContext.HDRIImage.DiffuseGamma)
                {
                    Teltazo.VPGATopLevelObjects.Global.OpenContext.HDRIImage.DiffuseGamma = value;
                    if (!NotificationOff)
                    {
                        Teltazo.SolidsSharp.Core.GlobalCore.UICallback.AddTextureFromHDRI(Teltazo.VPGATopLevelObjects.Global.OpenContext.HDRIImage, true, false);
                        Teltazo.SolidsSharp.Core.GlobalCore.UICallback.RepaintMainWindow();
                    }
                }
            }
        }

        public double SpecularExposure
        {
            get
            {
                return Teltazo.VPGATopLevelObjects.Global.OpenContext.HDRIImage.SpecularExposure;
            }
            set
            {
                if (value != Teltazo.VPGATopLevelObjects.Global.OpenContext.HDRIImage.SpecularExposure)
                {
                    Teltazo.VPGATopLevelObjects.Global.OpenContext.HDRIImage.SpecularExposure = value;
                    // Exposure also steers specular gamma: above 3 it is capped at 3.0, between 1
                    // and 3 it follows the exposure, and at 1 or below it is left alone. For
                    // example, 2.5 sets gamma to 2.5 and 4.0 sets it to 3.0. Gamma is written on
                    // the image directly, so the SpecularGamma setter's texture rebuild does not
                    // run here.
                    if (value > 3.0)
                    {
                        Teltazo.VPGATopLevelObjects.Global.OpenContext.HDRIImage.SpecularGamma = 3.0;
                    }
                    else if (value > 1.0)
                    {
                        Teltazo.VPGATopLevelObjects.Global.OpenContext.HDRIImage.SpecularGamma= value;
                    }
                    if (!NotificationOff)
                    {
                        Teltazo.SolidsSharp.Core.GlobalCore.UICallback.RepaintMainWindow();
                    }
                }
            }
        }

        public double SpecularGamma
        {
            get
            {
                return Teltazo.VPGATopLevelObjects.Global.OpenContext.HDRIImage.SpecularGamma;
            }
            set
            {
                if (value != Teltazo.VPGATopLevelObjects.Global.OpenContext.HDRIImage.SpecularGamma)
                {
                    Teltazo.VPGATopLevelObjects.Global.OpenContext.HDRIImage.SpecularGamma = value;
                    if (!NotificationOff)
                    {
                        Teltazo.SolidsSharp.Core.GlobalCore.UICallback.AddTextureFromHDRI(Teltazo.VPGATopLevelObjects.Global.OpenContext.HDRIImage, false, true);
                        Teltazo.SolidsSharp.Core.GlobalCore.UICallback.RepaintMainWindow();
                    }
                }
            }
        }

        public double MapRotation
        {
            get
            {
                return Teltazo.VPGATopLevelObjects.Global.OpenContext.HDRIImage.MapRotation;
            }
            set
            {
                if (value != Teltazo.VPGATopLevelObjects.Global.OpenContext.HDRIImage.MapRotation)
                {
                    Teltazo.VPGATopLevelObjects.Global.OpenContext.HDRIImage.MapRotation = value;
                    if (!NotificationOff)
                    {
                        Teltazo.SolidsSharp.Core.GlobalCore.UICallback.RepaintMainWindow();
                    }
                }
            }
        }

        public double MapTilt
        {
            get
            {
                return Teltazo.VPGATopLevelObjects.Global.OpenContext.HDRIImage.MapTilt;
            }
            set
            {
                if (value != Teltazo.VPGATopLevelObjects.Global.OpenContext.HDRIImage.MapTilt)
                {
                    Teltazo.VPGATopLevelObjects.Global.OpenContext.HDRIImage.MapTilt = value;
                    if (!NotificationOff)
                    {
                        Teltazo.SolidsSharp.Core.GlobalCore.UICallback.RepaintMainWindow();
                    }
                }
            }
        }

        public int Quality
        {
            get
            {
                return Teltazo.VPGATopLevelObjects.Global.OpenContext.HDRIImage.Quality;
            }
            set
            {
                if (value != Teltazo.VPGATopLevelObjects.Global.OpenContext.HDRIImage.Quality)
                {
                    Teltazo.VPGATopLevelObjects.Global.OpenContext.HDRIImage.Quality = value;
                    if (!NotificationOff)
                    {
                        Teltazo.SolidsSharp.Core.GlobalCore.UICallback.RepaintMainWindow();
                    }
                }
            }
        }

        public WpfHDRISettingsWindow()
        {
            // Set before InitializeComponent so the bindings created from the markup resolve
            // against this window's properties.
            this.DataContext = this;
            InitializeComponent();
			DragDrop.SetAllowDrop(this, true);
			// Tunnel routing lets the window see drag events before child controls such as text
			// boxes can claim them; enter and over share one handler so the cursor effect is
			// recomputed while the drag moves.
			this.AddHandler(DragDrop.DragEnterEvent, Window_PreviewDragEnter, RoutingStrategies.Tunnel);
			this.AddHandler(DragDrop.DragOverEvent, Window_PreviewDragEnter, RoutingStrategies.Tunnel);
			this.AddHandler(DragDrop.DropEvent, Window_PreviewDrop, RoutingStrategies.Tunnel);
            this.Left = GlobalCore.UICallback.NewWindowLeft();
            this.Top = GlobalCore.UICallback.NewWindowTop();
        }

        private void Window_Closing(object sender, Avalonia.Controls.WindowClosingEventArgs e)
        {
            // Clears the window reference that TryApplyEnvironmentFile uses, so a later load does
            // not refresh controls on a closed window.
            Teltazo.SolidsSharp.Core.GlobalCore.UICallback.HDRISettingsWindow = null;
        }

        private void PickHDRI_Click(object sender, RoutedEventArgs e)
		{
			var dialog = new CommonOpenFileDialog
			{
				IsFolderPicker = false
			};

			// Starts in an HDRI folder beside the executing assembly, falling back to
			// AppContext.BaseDirectory when no directory can be taken from the assembly location.
			string InitialDirectory = Path.Combine(
				Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? AppContext.BaseDirectory,
				"PowerSurfaceExtraFiles", "HDRI");

			dialog.InitialDirectory = InitialDirectory;
			dialog.Filters.Add(new CommonFileDialogFilter(
				"Environment Files (*.hdr, *.exr)", EnvironmentFilePattern));
			dialog.Title = "Open an Environment File (*.hdr or *.exr)";

			// Cancelling the dialog leaves the current environment untouched.
			if (dialog.ShowDialog() != CommonFileDialogResult.Ok)
				return;

			TryApplyEnvironmentFile(dialog.FileName);

 		}

		private void BrowseHDRIs_Click(object sender, RoutedEventArgs e)
		{
			var initialDirectory = Global.OpenContext?.HDRIImage?.HDRIFIleName;
			// Opens the browser in the folder of the current environment file, or passes null when
			// no file is loaded.
			var browser = new WpfHDRIBrowserWindow(
				string.IsNullOrWhiteSpace(initialDirectory) ? null : Path.GetDirectoryName(initialDirectory))
			{
				Owner = this
			};
			browser.ShowDialog();
		}

		private void Window_PreviewDragEnter(object sender, DragEventArgs e)
		{
			// Shows a copy cursor only when the drag carries at least one supported local
			// environment file.
			e.DragEffects = GetDroppedEnvironmentFile(e) == null
				? DragDropEffects.None
				: DragDropEffects.Copy;
			e.Handled = true;
		}

		private void Window_PreviewDrop(object sender, DragEventArgs e)
		{
			var fileName = GetDroppedEnvironmentFile(e);
			// Short-circuits when no supported file was found; otherwise the drop reports Copy
			// only if the load succeeded.
			e.DragEffects = fileName != null && TryApplyEnvironmentFile(fileName)
				? DragDropEffects.Copy
				: DragDropEffects.None;
			e.Handled = true;
		}

		/// <summary>
		/// Returns the first dropped file, in drop order, whose extension is .hdr or .exr; entries
		/// without a local path are skipped. Dropping preview.jpg and scene.exr together returns
		/// scene.exr, and null is returned when nothing qualifies.
		/// </summary>
		private static string GetDroppedEnvironmentFile(DragEventArgs e)
		{
			IEnumerable<string> droppedFiles = e?.DataTransfer.TryGetFiles()?
				.Select(file => file.TryGetLocalPath())
				.Where(path => path != null);

			if (droppedFiles == null)
				return null;

			foreach (string droppedFile in droppedFiles)
			{
				if (IsSupportedEnvironmentFile(droppedFile))
					return droppedFile;
			}

			return null;
		}

        // Returning true is the only successful completion. A false result represents either
        // an ordinary validation failure or a recovered application error; reportErrors=false
        // lets the caller decide where the user-facing presentation should happen.
        public static bool TryApplyEnvironmentFile(string fileName, bool reportErrors = true)
		{
			// Checks the extension before existence, so a bitmap path gets the preview-specific
			// message from GetEnvironmentSelectionErrorMessage.
			if (!IsSupportedEnvironmentFile(fileName) || !File.Exists(fileName))
			{
				if (reportErrors)
					GlobalCore.UICallback?.DisplayError(GetEnvironmentSelectionErrorMessage(fileName));
				else
					throw new ArgumentException(GetEnvironmentSelectionErrorMessage(fileName));

				return false;
			}

			PlatformContext context = Global.OpenContext;
			if (context == null)
			{
				if (reportErrors)
					GlobalCore.UICallback?.DisplayError("A document must be open before an HDRI environment can be loaded.");
				else
					throw new InvalidOperationException("An open document is required.");

				return false;
			}

			// The full path is what gets stored, so relative names from a drop or the setter are
			// resolved against the current directory once.
			string fullFileName = Path.GetFullPath(fileName);
			// Reuses the document's existing image when there is one; otherwise a new one is built
			// that becomes the document's image only if loading succeeds.
			IwHDRIImage image = context.m_HDRIImage ?? new IwHDRIImage(fullFileName);
			bool hadNotifications = image.Notifications;

			// Remember the current values so a corrupt or unsupported environment
			// file leaves the previous HDRI settings as they were before the attempted load.
			string previousFileName = image.HDRIFIleName;
			double previousSpecularGamma = image.SpecularGamma;
			double previousDiffuseGamma = image.DiffuseGamma;
			double previousDiffuseStrength = image.DiffuseStrength;
			int previousDiffuseSpread = image.DiffuseSpread;
			double previousMapRotation = image.MapRotation;
			double previousMapTilt = image.MapTilt;
			int previousQuality = image.Quality;

			try
			{
				// Notifications are disabled only while staging a complete replacement.
				image.Notifications = false;
				// Every new file starts from the same defaults rather than inheriting the previous
				// file's rotation, tilt or gamma.
				image.SpecularGamma = 1.0;
				image.DiffuseGamma = 2.2;
				image.DiffuseStrength = 1.0;
				image.DiffuseSpread = 3;
				image.MapRotation = 0.0;
				image.MapTilt = 0.0;
				image.Quality = 2;
				image.HDRIFIleName = fullFileName;
				image.ReadFile();

				// The document's HDRIImage is assigned only after ReadFile and the texture upload
				// both succeed, so a failure before this point never leaves it pointing at a
				// half-loaded image.
				GlobalCore.UICallback.AddTextureFromHDRI(image, true, true);
				context.HDRIImage = image;

				// Refreshes the open settings window, if any, so its controls show the defaults
				// just applied, whether the load started there or elsewhere.
				if (GlobalCore.UICallback.HDRISettingsWindow is WpfHDRISettingsWindow settingsWindow)
					settingsWindow.RefreshEnvironmentControls();

				GlobalCore.UICallback.RepaintMainWindow();
				return true;
			}
			catch (Exception exception)
			{
				// Restore every staged value before surfacing the error.
				image.HDRIFIleName = previousFileName;
				image.SpecularGamma = previousSpecularGamma;
				image.DiffuseGamma = previousDiffuseGamma;
				image.DiffuseStrength = previousDiffuseStrength;
				image.DiffuseSpread = previousDiffuseSpread;
				image.MapRotation = previousMapRotation;
				image.MapTilt = previousMapTilt;
				image.Quality = previousQuality;

				if (reportErrors)
				{
					GlobalCore.UICallback?.DisplayError(
						"The HDRI environment could not be loaded.\n\n" + exception.Message);
					return false;
				}
				else
				{
					throw;
				}
			}
			finally
			{
				// Restores the image's notification flag to what it was on entry, on success and
				// on failure alike.
				image.Notifications = hadNotifications;
			}
		}

		/// <summary>
		/// Copies the image values into the environment controls; bound setters see NotificationOff
		/// and neither reload the file nor rebuild the texture, and the earlier flag value is
		/// restored afterwards.
		/// </summary>
		private void RefreshEnvironmentControls()
		{
			bool previousNotificationState = this.NotificationOff;
			this.NotificationOff = true;

			try
			{
				this.DiffuseStrengthBox.Value = this.DiffuseStrength;
				this.DiffuseSpreadBox.Value = this.DiffuseSpread;
				this.MapRotationBox.Value = this.MapRotation;
				this.MapTiltBox.Value = this.MapTilt;
				this.QualityBox.Value = this.Quality;
				this.FileNameTextBox.Text = this.HDRIFileName;
				// The tooltip holds the full path, which may be longer than the text box can show.
				ToolTip.SetTip(this.FileNameTextBox, this.HDRIFileName);
			}
			finally
			{
				this.NotificationOff = previousNotificationState;
			}
		}

		/// <summary>
		/// Decides by extension alone, ignoring case: "scene.HDR" passes while "scene.hdr.png" does
		/// not. A name without an extension returns false.
		/// </summary>
		public static bool IsSupportedEnvironmentFile(string fileName)
		{
			string extension = Path.GetExtension(fileName);
			return string.Equals(extension, ".hdr", StringComparison.OrdinalIgnoreCase) ||
				string.Equals(extension, ".exr", StringComparison.OrdinalIgnoreCase);
		}

		internal static bool IsPreviewBitmapFile(string fileName)
		{
			string extension = Path.GetExtension(fileName);
			return string.Equals(extension, ".bmp", StringComparison.OrdinalIgnoreCase) ||
				string.Equals(extension, ".dib", StringComparison.OrdinalIgnoreCase) ||
				string.Equals(extension, ".gif", StringComparison.OrdinalIgnoreCase) ||
				string.Equals(extension, ".jpg", StringComparison.OrdinalIgnoreCase) ||
				string.Equals(extension, ".jpeg", StringComparison.OrdinalIgnoreCase) ||
				string.Equals(extension, ".jpe", StringComparison.OrdinalIgnoreCase) ||
				string.Equals(extension, ".jfif", StringComparison.OrdinalIgnoreCase) ||
				string.Equals(extension, ".png", StringComparison.OrdinalIgnoreCase) ||
				string.Equals(extension, ".tif", StringComparison.OrdinalIgnoreCase) ||
				string.Equals(extension, ".tiff", StringComparison.OrdinalIgnoreCase) ||
				string.Equals(extension, ".webp", StringComparison.OrdinalIgnoreCase);
		}

		private static string GetEnvironmentSelectionErrorMessage(string fileName)
		{
			// A bitmap such as sky.jpg gets the preview hint; any other unsupported name gets the
			// generic request for an .hdr or .exr file.
			return IsPreviewBitmapFile(fileName)
				? "Bitmap files are shown only as previews. Select the corresponding environment file (*.hdr or *.exr)."
				: "Please select an environment file (*.hdr or *.exr).";
		}



    }
}
