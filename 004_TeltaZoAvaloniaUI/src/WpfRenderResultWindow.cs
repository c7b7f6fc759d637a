/*
 * Holds the state of a render result window and handles its capture export, Cryptomatte picking
 * and Beauty preview; the fields also cover post-processing, turntable playback and zoom/pan. The
 * numbered AvaloniaEvent handlers only forward to the named click handlers.
 * InitializeCaptureExport must run before UpdateCaptureExport, which enables presets according to
 * what postCache holds. ExportCapture_Click exports a snapshot of postCache and uses the
 * postProcessing flag to block other work until it finishes. A Cryptomatte pick is a one-shot
 * callback in cryptomattePick that TryPickCryptomatte calls with a pointer position scaled to 0–1
 * within the image.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Animation;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace Teltazo.AvaloniaUI
{
    public partial class WpfRenderResultWindow : ApplicationWindow
    {
        /// <summary>
        /// Capture export controls created by InitializeCaptureExport; the two ComboBoxItem
        /// references let UpdateCaptureExport enable or disable the Product and Production entries.
        /// </summary>
        private Avalonia.Controls.ComboBox captureExportPreset;
        private Avalonia.Controls.ComboBoxItem captureProductionExport;
        private Avalonia.Controls.ComboBoxItem captureProductExport;
        private Avalonia.Controls.Button captureExportButton;
        private Avalonia.Controls.TextBlock captureExportStatus;
        /// <summary>
        /// One-shot callback for a pending Cryptomatte pick; null means no pick is armed, and it is
        /// cleared before being invoked.
        /// </summary>
        private Action<Point> cryptomattePick;
        private Avalonia.Controls.CheckBox postEdgeGlow;
        private Avalonia.Controls.StackPanel postEdgeGlowControls;
        private Avalonia.Controls.Button postEdgeGlowColor;
        private Avalonia.Controls.TextBlock postEdgeGlowStatus;
        private const double PostProcessPanelWidth = 325.5;
        /// <summary>
        /// Post-process cache for the current render; when it is null, capture export and
        /// post-process editing stay off.
        /// </summary>
        private BlenderPostProcessCache postCache;
        private BlenderPostProcessSettings postSettings;
        /// <summary>
        /// Manifest location; its folder is the fallback starting folder for the EXR save dialog.
        /// </summary>
        private string postManifestPath;
        private DateTime postManifestWriteTime;
        private Avalonia.Controls.ComboBox postView;
        private Avalonia.Controls.ComboBox postLook;
        private Avalonia.Controls.ComboBox postBackground;
        private Avalonia.Controls.ComboBox postPreset;
        private Avalonia.Controls.CheckBox postBaseRender;
        private Avalonia.Controls.CheckBox postAmbientOcclusion;
        private Avalonia.Controls.CheckBox postDiffuse;
        private Avalonia.Controls.CheckBox postSpecular;
        private Avalonia.Controls.StackPanel postDiffuseStrength;
        private Avalonia.Controls.StackPanel postSpecularStrength;
        private Avalonia.Controls.Button postExportDiffuse;
        private Avalonia.Controls.Button postExportSpecular;
        private Avalonia.Controls.CheckBox postVisibleEdges;
        private Avalonia.Controls.CheckBox postHiddenEdges;
        private Avalonia.Controls.CheckBox postSilhouettes;
        private Avalonia.Controls.CheckBox postCrossHatch;
        private Avalonia.Controls.CheckBox postShadedEdges;
        private Avalonia.Controls.CheckBox postShadedVertices;
        private Avalonia.Controls.CheckBox postGroundReflections;
        private Avalonia.Controls.CheckBox postGroundShadows;
        private Avalonia.Controls.CheckBox postClipping;
        private Avalonia.Controls.CheckBox postExportBackground;
        private Avalonia.Controls.StackPanel postAmbientOcclusionStrength;
        private Avalonia.Controls.TextBlock postAmbientOcclusionStatus;
        private Avalonia.Controls.Button postExportAmbientOcclusion;
        private Avalonia.Controls.Expander postAmbientOcclusionSection;
        private Avalonia.Controls.Expander postGroundSection;
        private Avalonia.Controls.Expander postBackgroundSection;
        private Avalonia.Controls.Expander postRenderPassSection;
        private Avalonia.Controls.StackPanel postRenderPassPanel;
        private Avalonia.Controls.Button postTopColor;
        private Avalonia.Controls.Button postBottomColor;
        private Avalonia.Controls.Button postImageButton;
        private Avalonia.Controls.Button postExportHdr;
        private Avalonia.Controls.Shapes.Polyline postHistogram;
        private Avalonia.Controls.TextBlock postClippingText;
        private Avalonia.Controls.TextBlock postPresetStatus;
        private Avalonia.Controls.TextBlock postCacheNotice;
        private Avalonia.Controls.TextBlock postExportDescription;
        private DispatcherTimer postProcessTimer;
        private RenderPostProcessorSession postProcessSession;
        /// <summary>
        /// Re-entrancy flags: postProcessing is set for the whole capture export so that a second
        /// export or post-processing pass cannot start.
        /// </summary>
        private bool loadingPostControls;
        private bool applyingPostProcess;
        private bool postProcessing;
        /// <summary>
        /// Marks settings changed while work was running; ExportCapture_Click applies them once the
        /// export ends.
        /// </summary>
        private bool postDirty;
        private bool loadingPostPresets;
        private bool postSliderDragActive;
        private bool postInteractivePreview;
        private bool postInteractivePreviewNeedsFinal;
        private int postRevision;
        private int postProcessingRevision;
        private int postRendererPassPreviewRevision;
        private const int FullResolutionPreviewIdleDelayMilliseconds = 750;
        private string turntableSourceDirectory;
        private string[] turntableSourceFrames;
        private string[] turntableDisplayFrames;
        private int turntableFrameIndex;
        private int turntableCompositionRevision;
        private int turntablePreviewRevision;
        private bool turntableAllowClose;
        private bool turntableCloseAfterSave;
        private bool turntableResumePlaybackAfterComposition;
        private string turntableTemporarySequenceDirectory;
        private DispatcherTimer turntablePlaybackTimer;
        /// <summary>
        /// Cancellation sources for turntable composition and saving, kept separate so that one can
        /// be cancelled without the other.
        /// </summary>
        private System.Threading.CancellationTokenSource turntableCompositionCancellation;
        private System.Threading.CancellationTokenSource turntableSaveCancellation;
        private Avalonia.Controls.Button turntablePlayButton;
        private Avalonia.Controls.Button turntableStopButton;
        private Avalonia.Controls.Button turntableSaveButton;
        private Avalonia.Controls.Slider turntableFrameSlider;
        private Avalonia.Controls.TextBlock turntableFrameText;
        private Avalonia.Controls.TextBlock turntableProgressText;
        private Avalonia.Controls.ProgressBar turntableProgress;
        private Avalonia.Controls.ComboBox turntableFps;
        /// <summary>
        /// Zoom factor bounds, from 2% up to 3200% of actual size.
        /// </summary>
        private const double MinimumZoom = 0.02;
        private const double MaximumZoom = 32.0;
        private const double MinimumVisibleWindowLength = 48.0;
        private const double ImageViewportPadding = 4.0;
        private const double MinimumPostProcessViewportHeight = 400.0;
        private const double WorkAreaPadding = 24.0;
        /// <summary>
        /// File name used to store the window location between sessions.
        /// </summary>
        private const string WindowLocationFileName = "RenderResultWindowLocation.txt";

        private string sourceImageFilePath;
        private string rendererName;
        private BitmapSource bitmap;
        private bool fitToWindow = true;
        private bool isPanning;
        private IPointer panPointer;
        private Point panStart;
        private double panStartHorizontalOffset;
        private double panStartVerticalOffset;
        private Action stopRenderingAction;
        private bool restoredWindowLocation;
        /// <summary>
        /// Static, so the count is shared by all windows of this class rather than kept per
        /// instance.
        /// </summary>
        private static int comparisonWindowCount;
        private bool preserveInitialView;
        private double initialHorizontalOffset;
        private double initialVerticalOffset;
        private double? windowImageScale;
        private bool viewPreferencesReady;
        private bool updatingWindowView;
        private bool restoreMaximized;
        private bool isClosing;
        /// <summary>
        /// Readonly, so the view settings path is fixed once the window is constructed.
        /// </summary>
        private readonly string windowViewSettingsPath;




        /// <summary>
        /// AvaloniaEvent1 to AvaloniaEvent5 all forward to WindowScale_Click and pass sender on, so
        /// the shared handler receives the control that raised the event.
        /// </summary>
        private void AvaloniaEvent1(object sender, RoutedEventArgs e)
        {
            WindowScale_Click(sender, e);
        }
        private void AvaloniaEvent2(object sender, RoutedEventArgs e)
        {
            WindowScale_Click(sender, e);
        }

        private void AvaloniaEvent3(object sender, RoutedEventArgs e)
        {
            WindowScale_Click(sender, e);
        }

        private void AvaloniaEvent4(object sender, RoutedEventArgs e)
        {
            WindowScale_Click(sender, e);
        }

        private void AvaloniaEvent5(object sender, RoutedEventArgs e)
        {
            WindowScale_Click(sender, e);
        }

        /// <summary>
        /// AvaloniaEvent6 onward each forward to a single named handler, which keeps the behaviour
        /// in the named methods.
        /// </summary>
        private void AvaloniaEvent6(object sender, RoutedEventArgs e)
        {
            Duplicate_Click(sender, e);
        }

        private void AvaloniaEvent7(object sender, RoutedEventArgs e)
        {
            SaveImageAs_Click(sender, e);
        }

        private void AvaloniaEvent8(object sender, RoutedEventArgs e)
        {
            ExportCapture_Click(sender, e);
        }

        private void AvaloniaEvent9(object sender, RoutedEventArgs e)
        {
            ExportPsd_Click(sender, e);
        }

        private void AvaloniaEvent10(object sender, RoutedEventArgs e)
        {
            OpenRenderFolder_Click(sender, e);
        }

        private void AvaloniaEvent11(object sender, RoutedEventArgs e)
        {
            SaveMp4_Click(sender, e);
        }

        private void AvaloniaEvent12(object sender, RoutedEventArgs e)
        {
            StopRenderingButton_Click(sender, e);
        }

        private void AvaloniaEvent13(object sender, RoutedEventArgs e)
        {
            ZoomOut_Click(sender, e);
        }

        private void AvaloniaEvent14(object sender, RoutedEventArgs e)
        {
            ZoomIn_Click(sender, e);
        }

        private void AvaloniaEvent15(object sender, RoutedEventArgs e)
        {
            ActualSize_Click(sender, e);
        }

        private void AvaloniaEvent16(object sender, RoutedEventArgs e)
        {
            Fit_Click(sender, e);
        }



        /// <summary>
        /// Builds the collapsed "Captured layers" expander, with a preset selector, a status line
        /// and an export button, and adds it to PostProcessControls.
        /// </summary>
        private void InitializeCaptureExport()
        {
            var panel = new Avalonia.Controls.StackPanel { Margin = new Avalonia.Thickness(8) };
            // Binding SelectedValue to Tag makes SelectedValue the RenderExportPreset stored on
            // each item, which is what the later comparisons with enum values depend on.
            captureExportPreset = new Avalonia.Controls.ComboBox { SelectedValueBinding = new Avalonia.Data.Binding("Tag") };
            // Adds one item for every RenderExportPreset value and keeps the Production and
            // Product items so they can be enabled or disabled individually later.
            foreach (RenderExportPreset kind in System.Enum.GetValues<RenderExportPreset>())
            {
                var item = new Avalonia.Controls.ComboBoxItem { Content = kind.ToString(), Tag = kind };
                captureExportPreset.Items.Add(item);
                if (kind == RenderExportPreset.Production) captureProductionExport = item;
                if (kind == RenderExportPreset.Product) captureProductExport = item;
            }
            // Product is the starting selection; UpdateCaptureExport may lower it when the cache
            // cannot provide it.
            captureExportPreset.SelectedValue = RenderExportPreset.Product;
            Avalonia.Controls.ToolTip.SetTip(captureExportPreset,
                "Exports captured raw passes before tone mapping, independent of which layers are visible in this window. A smaller export never removes source layers.");
            panel.Children.Add(captureExportPreset);
            captureExportStatus = new Avalonia.Controls.TextBlock
            {
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                Margin = new Avalonia.Thickness(0, 5),
                Opacity = 0.8
            };
            panel.Children.Add(captureExportStatus);
            captureExportButton = new Avalonia.Controls.Button { Content = "Export multilayer EXR..." };
            captureExportButton.Click += ExportCapture_Click;
            panel.Children.Add(captureExportButton);
            PostProcessControls.Children.Add(new Avalonia.Controls.Expander
            {
                Header = "Captured layers — EXR export",
                Content = panel,
                IsExpanded = false,
                Margin = new Avalonia.Thickness(4)
            });
        }

        /// <summary>
        /// Does nothing until InitializeCaptureExport has created the controls.
        /// </summary>
        private void UpdateCaptureExport()
        {
            if (captureExportPreset == null) return;
            // Basic availability decides whether the whole panel is usable; Product and Production
            // are judged separately below.
            bool available = RenderCaptureExporter.IsAvailable(postCache, RenderExportPreset.Basic);
            // The captured cache is used here only to describe the capture preset and engine in
            // the status line.
            BlenderPostProcessCache captured = RenderCaptureExporter.CaptureCache(postCache);
            captureProductExport.IsEnabled = RenderCaptureExporter.IsAvailable(postCache, RenderExportPreset.Product);
            captureProductionExport.IsEnabled = RenderCaptureExporter.IsAvailable(postCache, RenderExportPreset.Production);
            Avalonia.Controls.ToolTip.SetTip(captureProductionExport, captureProductionExport.IsEnabled
                ? "Export the supported passes retained by Production Capture."
                : "Requires Production Capture before rendering and a supported renderer. Not available for KeyShot or EEVEE.");
            // Falls back from Production to Product when Production is unavailable, and the
            // following check then lowers Product to Basic; for example, with neither available a
            // Production selection ends as Basic.
            if (!captureProductionExport.IsEnabled
                && captureExportPreset.SelectedValue is RenderExportPreset preset
                && preset == RenderExportPreset.Production)
                captureExportPreset.SelectedValue = RenderExportPreset.Product;
            // Forces Basic whenever Product is unavailable, whatever was selected before.
            if (!captureProductExport.IsEnabled)
                captureExportPreset.SelectedValue = RenderExportPreset.Basic;
            captureExportPreset.IsEnabled = available;
            captureExportButton.IsEnabled = available;
            captureExportStatus.Text = available
                ? captured.CapturePreset + " Capture — " + RenderEngineChoices.ResultLabel(captured.CaptureEngine)
                    + ". Only captured passes are exported. Unsupported passes are recorded in EXR metadata."
                : "No completed raw capture is available. Render again using Product Capture or Production Capture. Existing HDR and PSD exports remain available when supported.";
            // PSD availability depends on the same cache, so it is refreshed together with the
            // capture panel.
            UpdatePsdExportAvailability();
        }

        /// <summary>
        /// Exports the selected captured passes to a multilayer EXR without blocking the UI,
        /// reports the result in PostProcessStatus, then re-applies pending post-process edits.
        /// </summary>
        private async void ExportCapture_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // Refuses to start during post-processing, while a render is still running
            // (stopRenderingAction is set), without a cache, or after cancellation has been
            // requested.
            if (postProcessing || stopRenderingAction != null || postCache == null || postProcessCancellation.IsCancellationRequested)
                return;
            // Uses Basic if the selection does not hold a RenderExportPreset.
            RenderExportPreset preset = captureExportPreset.SelectedValue is RenderExportPreset selected
                ? selected : RenderExportPreset.Basic;
            if (!RenderCaptureExporter.IsAvailable(postCache, preset))
                return;
            // A JSON round trip builds a separate cache object, so the export works from the state
            // at the moment of the click even if postCache is replaced during the await.
            BlenderPostProcessCache captured = System.Text.Json.JsonSerializer.Deserialize<BlenderPostProcessCache>(
                System.Text.Json.JsonSerializer.Serialize(postCache));
            var dialog = new SaveFileDialog
            {
                Title = "Save as Layered EXR",
                Filter = "Multilayer OpenEXR|*.exr",
                DefaultExt = ".exr",
                AddExtension = true,
                FileName = "Render_" + preset + ".exr",
                OverwritePrompt = true,
                InitialDirectory = Directory.Exists(RenderFilesDirectoryStore.DirectoryPath)
                    ? RenderFilesDirectoryStore.DirectoryPath
                    : Path.GetDirectoryName(postManifestPath)
            };
            // A null dialog result counts as cancel, the same as false.
            if (!dialog.ShowDialog(this).GetValueOrDefault())
                return;
            // The same guards are checked again because state can change while the dialog is open.
            if (postProcessing || stopRenderingAction != null || postProcessCancellation.IsCancellationRequested)
                return;
            // Setting postProcessing before the await blocks re-entry, and disabling editing stops
            // settings from changing during the export.
            postProcessing = true;
            UpdatePsdExportAvailability();
            SetPostProcessEditingEnabled(false);
            try
            {
                PostProcessStatus.Text = "Exporting " + preset + " captured layers...";
                // Passes the shared post-process token, so the export stops when that work is
                // cancelled; cancellation is then ignored with no status message.
                await RenderCaptureExporter.ExportAsync(captured, preset, dialog.FileName, postProcessCancellation.Token);
                PostProcessStatus.Text = "Saved multilayer EXR: " + dialog.FileName;
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                PostProcessStatus.Text = "Unable to export captured layers: " + exception.Message;
            }
            finally
            {
                // Runs on success, failure and cancellation alike; editing comes back only if a
                // cache exists and no render is running.
                postProcessing = false;
                UpdatePsdExportAvailability();
                UpdateCaptureExport();
                SetPostProcessEditingEnabled(postCache != null && stopRenderingAction == null);
            }
            // Edits marked dirty while the export held postProcessing are applied now that the
            // flag is clear.
            if (postDirty)
                await ApplyPostProcessingAsync();
        }

        /// <summary>
        /// Disarms any pending pick and resets the image cursor; it can be called when no pick is
        /// armed.
        /// </summary>
        private void CancelCryptomattePick()
        {
            cryptomattePick = null;
            if (RenderImage != null)
                RenderImage.Cursor = null;
        }

        /// <summary>
        /// Returns true whenever a pick is armed, so the caller treats the pointer event as taken;
        /// a click outside the image, or on an image with no size, leaves the pick armed and is
        /// ignored.
        /// </summary>
        private bool TryPickCryptomatte(Avalonia.Input.PointerEventArgs e)
        {
            if (cryptomattePick == null) return false;
            Avalonia.Point position = e.GetPosition(RenderImage);
            if (RenderImage.Bounds.Width <= 0.0 || RenderImage.Bounds.Height <= 0.0
                || position.X < 0.0 || position.Y < 0.0
                || position.X >= RenderImage.Bounds.Width || position.Y >= RenderImage.Bounds.Height)
                return true;
            // Copies the callback before clearing it, so the callback can arm a new pick without
            // that being undone afterwards.
            Action<Point> pick = cryptomattePick;
            CancelCryptomattePick();
            e.Handled = true;
            // Scales the position to 0–1 of the displayed image bounds rather than bitmap pixels;
            // a click at (50, 25) on a 200×100 image gives (0.25, 0.25).
            pick(new Point(
                position.X / RenderImage.Bounds.Width,
                position.Y / RenderImage.Bounds.Height));
            return true;
        }

        /// <summary>
        /// Cancels any armed pick, then shows the Beauty result: turntable sessions clear the
        /// preview pass and queue reprocessing, otherwise the source image file is loaded.
        /// </summary>
        private async void ViewRendererBeauty()
        {
            CancelCryptomattePick();
            if (turntableSourceDirectory != null && postSettings != null)
            {
                // An empty PreviewRenderPass selects the Beauty image rather than a named renderer
                // pass.
                postSettings.PreviewRenderPass = string.Empty;
                QueuePostProcessing(true, true);
            }
            else if (File.Exists(sourceImageFilePath))
            {
                try
                {
                    // The cache key is built with no pass name, which keeps this Beauty preview
                    // apart from keys made for named passes.
                    string cacheKey = MakeRendererPassPreviewCacheKey(sourceImageFilePath, null);
                    await ShowRendererPassPreviewAsync(cacheKey,
                        () => LoadBitmap(sourceImageFilePath),
                        "Viewing Beauty.");
                }
                catch (Exception exception)
                {
                    // The method is async void, so exceptions are caught here and shown as status
                    // text instead of escaping.
                    PostProcessStatus.Text = "Unable to preview Beauty: " + exception.Message;
                }
            }
        }
    }
}
