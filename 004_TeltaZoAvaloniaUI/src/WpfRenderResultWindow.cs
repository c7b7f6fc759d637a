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
        private Avalonia.Controls.ComboBox captureExportPreset;
        private Avalonia.Controls.ComboBoxItem captureProductionExport;
        private Avalonia.Controls.ComboBoxItem captureProductExport;
        private Avalonia.Controls.Button captureExportButton;
        private Avalonia.Controls.TextBlock captureExportStatus;
        private Action<Point> cryptomattePick;
        private Avalonia.Controls.CheckBox postEdgeGlow;
        private Avalonia.Controls.StackPanel postEdgeGlowControls;
        private Avalonia.Controls.Button postEdgeGlowColor;
        private Avalonia.Controls.TextBlock postEdgeGlowStatus;
        private const double PostProcessPanelWidth = 325.5;
        private BlenderPostProcessCache postCache;
        private BlenderPostProcessSettings postSettings;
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
        private bool loadingPostControls;
        private bool applyingPostProcess;
        private bool postProcessing;
        private bool postDirty;
        private bool loadingPostPresets;
        private bool postSliderDragActive;
        private bool postInteractivePreview;
        private bool postInteractivePreviewNeedsFinal;
        private int postRevision;
        private int postProcessingRevision;
        private int postRendererPassPreviewRevision;
        /// <summary>
        /// How long interaction must pause before a full-resolution preview replaces the
        /// interactive one.
        /// </summary>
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
        /// The zoom factor stays in this range, from 2% to 3200%.
        /// </summary>
        private const double MinimumZoom = 0.02;
        private const double MaximumZoom = 32.0;
        private const double MinimumVisibleWindowLength = 48.0;
        private const double ImageViewportPadding = 4.0;
        private const double MinimumPostProcessViewportHeight = 400.0;
        private const double WorkAreaPadding = 24.0;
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
        private static int comparisonWindowCount;
        private bool preserveInitialView;
        private double initialHorizontalOffset;
        private double initialVerticalOffset;
        private double? windowImageScale;
        private bool viewPreferencesReady;
        private bool updatingWindowView;
        private bool restoreMaximized;
        private bool isClosing;
        private readonly string windowViewSettingsPath;




        /// <summary>
        /// These handlers only forward markup events to the named click methods. Five of them share
        /// WindowScale_Click, which uses the sender to tell them apart.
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



        private void InitializeCaptureExport()
        {
            var panel = new Avalonia.Controls.StackPanel { Margin = new Avalonia.Thickness(8) };
            captureExportPreset = new Avalonia.Controls.ComboBox { SelectedValueBinding = new Avalonia.Data.Binding("Tag") };
            // Items come from every RenderExportPreset value. The Production and Product items are
            // kept so UpdateCaptureExport can enable them one by one.
            foreach (RenderExportPreset kind in System.Enum.GetValues<RenderExportPreset>())
            {
                var item = new Avalonia.Controls.ComboBoxItem { Content = kind.ToString(), Tag = kind };
                captureExportPreset.Items.Add(item);
                if (kind == RenderExportPreset.Production) captureProductionExport = item;
                if (kind == RenderExportPreset.Product) captureProductExport = item;
            }
            // Product is the default. UpdateCaptureExport lowers it when the capture does not
            // support it.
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

        private void UpdateCaptureExport()
        {
            if (captureExportPreset == null) return;
            // Basic availability decides whether the preset list and the export button are usable
            // at all. Product and Production only enable their own items.
            bool available = RenderCaptureExporter.IsAvailable(postCache, RenderExportPreset.Basic);
            BlenderPostProcessCache captured = RenderCaptureExporter.CaptureCache(postCache);
            captureProductExport.IsEnabled = RenderCaptureExporter.IsAvailable(postCache, RenderExportPreset.Product);
            captureProductionExport.IsEnabled = RenderCaptureExporter.IsAvailable(postCache, RenderExportPreset.Production);
            Avalonia.Controls.ToolTip.SetTip(captureProductionExport, captureProductionExport.IsEnabled
                ? "Export the supported passes retained by Production Capture."
                : "Requires Production Capture before rendering and a supported renderer. Not available for KeyShot or EEVEE.");
            // Order matters here. First an unavailable Production choice falls back to Product.
            // Then an unavailable Product forces Basic, so the selection never rests on a disabled
            // item.
            if (!captureProductionExport.IsEnabled
                && captureExportPreset.SelectedValue is RenderExportPreset preset
                && preset == RenderExportPreset.Production)
                captureExportPreset.SelectedValue = RenderExportPreset.Product;
            if (!captureProductExport.IsEnabled)
                captureExportPreset.SelectedValue = RenderExportPreset.Basic;
            captureExportPreset.IsEnabled = available;
            captureExportButton.IsEnabled = available;
            captureExportStatus.Text = available
                ? captured.CapturePreset + " Capture — " + RenderEngineChoices.ResultLabel(captured.CaptureEngine)
                    + ". Only captured passes are exported. Unsupported passes are recorded in EXR metadata."
                : "No completed raw capture is available. Render again using Product Capture or Production Capture. Existing HDR and PSD exports remain available when supported.";
            UpdatePsdExportAvailability();
        }

        private async void ExportCapture_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // An export is refused while post-processing runs, while rendering can still be
            // stopped, with no cache, or after the shared token is canceled.
            if (postProcessing || stopRenderingAction != null || postCache == null || postProcessCancellation.IsCancellationRequested)
                return;
            RenderExportPreset preset = captureExportPreset.SelectedValue is RenderExportPreset selected
                ? selected : RenderExportPreset.Basic;
            if (!RenderCaptureExporter.IsAvailable(postCache, preset))
                return;
            // The export works on a copy of the cache made by a JSON round trip. Edits made to
            // postCache while the export awaits cannot change what gets written.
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
            if (!dialog.ShowDialog(this).GetValueOrDefault())
                return;
            // The save dialog awaits user input, so another export, a render or a shutdown may
            // have started meanwhile. The guard from the start of the method is checked again
            // here.
            if (postProcessing || stopRenderingAction != null || postProcessCancellation.IsCancellationRequested)
                return;
            postProcessing = true;
            UpdatePsdExportAvailability();
            SetPostProcessEditingEnabled(false);
            try
            {
                PostProcessStatus.Text = "Exporting " + preset + " captured layers...";
                // The shared token cancels the export on shutdown. Cancellation ends quietly
                // without a status message.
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
                postProcessing = false;
                UpdatePsdExportAvailability();
                UpdateCaptureExport();
                // Editing is re-enabled only when a cache exists and no render is in progress.
                SetPostProcessEditingEnabled(postCache != null && stopRenderingAction == null);
            }
            // Settings changed during the export were only marked dirty, so they are applied now
            // that postProcessing is false again.
            if (postDirty)
                await ApplyPostProcessingAsync();
        }

        private void CancelCryptomattePick()
        {
            cryptomattePick = null;
            if (RenderImage != null)
                RenderImage.Cursor = null;
        }

        private bool TryPickCryptomatte(Avalonia.Input.PointerEventArgs e)
        {
            if (cryptomattePick == null) return false;
            Avalonia.Point position = e.GetPosition(RenderImage);
            // Clicks outside the image, or on an image with zero size, still return true so they
            // are consumed. The pick stays armed for the next click.
            if (RenderImage.Bounds.Width <= 0.0 || RenderImage.Bounds.Height <= 0.0
                || position.X < 0.0 || position.Y < 0.0
                || position.X >= RenderImage.Bounds.Width || position.Y >= RenderImage.Bounds.Height)
                return true;
            // CancelCryptomattePick clears the field, so the callback is copied first. The pick
            // fires once; picking again needs another click on the pick button.
            Action<Point> pick = cryptomattePick;
            CancelCryptomattePick();
            e.Handled = true;
            // The position is passed as a fraction of the displayed size, from 0 up to but not
            // including 1, so it does not depend on zoom. For example, x = 300 on a 600-wide image
            // gives 0.5.
            pick(new Point(
                position.X / RenderImage.Bounds.Width,
                position.Y / RenderImage.Bounds.Height));
            return true;
        }

        private async void ViewRendererBeauty()
        {
            // Switching back to beauty also cancels any pending image pick.
            CancelCryptomattePick();
            // For a turntable, the beauty view comes from clearing the preview pass and rerunning
            // post-processing. Otherwise the source image file is loaded directly.
            if (turntableSourceDirectory != null && postSettings != null)
            {
                postSettings.PreviewRenderPass = string.Empty;
                QueuePostProcessing(true, true);
            }
            else if (File.Exists(sourceImageFilePath))
            {
                try
                {
                    string cacheKey = MakeRendererPassPreviewCacheKey(sourceImageFilePath, null);
                    await ShowRendererPassPreviewAsync(cacheKey,
                        () => LoadBitmap(sourceImageFilePath),
                        "Viewing Beauty.");
                }
                catch (Exception exception)
                {
                    PostProcessStatus.Text = "Unable to preview Beauty: " + exception.Message;
                }
            }
        }

        private void AddCryptomatteControls(IReadOnlyList<RenderPassInfo> passes)
        {
            // Sections are added only when at least one pass is a cryptomatte pass.
            if (!passes.Any(RenderCryptomatte.IsCryptomatte))
                return;
            // The cache present when these controls are built is captured. Its size is used for
            // every mask and pick made from this section.
            BlenderPostProcessCache cache = postCache;
            var section = new Avalonia.Controls.Expander
            {
                Header = "Cryptomatte selections",
                Content = new Avalonia.Controls.StackPanel { Margin = new Avalonia.Thickness(5) },
                IsExpanded = false,
                Margin = new Avalonia.Thickness(0, 4)
            };
            postRenderPassPanel.Children.Add(section);
            var panel = (Avalonia.Controls.StackPanel)section.Content;
            var status = new Avalonia.Controls.TextBlock
            {
                Text = "Open to load selectable object and material names.",
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                Margin = new Avalonia.Thickness(0, 0, 0, 5)
            };
            panel.Children.Add(status);
            var groupPicker = new Avalonia.Controls.ComboBox
            {
                Name = "CryptomatteGroupPicker",
                Margin = new Avalonia.Thickness(0, 2, 0, 4)
            };
            panel.Children.Add(groupPicker);
            var search = new Avalonia.Controls.TextBox
            {
                Name = "CryptomatteSearch",
                Margin = new Avalonia.Thickness(0, 2, 0, 4),
                [Avalonia.Controls.ToolTip.TipProperty] = "Filter object or material names. Checked names stay selected when hidden by this filter."
            };
            search.SetResourceReference(TemplatedControl.BackgroundProperty, "ApplicationAlternateSurfaceBrush");
            search.SetResourceReference(TemplatedControl.ForegroundProperty, "ApplicationForegroundBrush");
            panel.Children.Add(new Avalonia.Controls.TextBlock { Text = "Search names", Opacity = 0.75 });
            panel.Children.Add(search);
            var names = new Avalonia.Controls.StackPanel();
            var scroll = new Avalonia.Controls.ScrollViewer
            {
                Content = names,
                MaxHeight = 200.0,
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
            };
            panel.Children.Add(scroll);
            var buttons = new Avalonia.Controls.WrapPanel { Margin = new Avalonia.Thickness(0, 5, 0, 0) };
            Avalonia.Controls.Button Command(string label, string name)
            {
                var button = new Avalonia.Controls.Button { Content = label, Name = name, Margin = new Avalonia.Thickness(0, 0, 5, 4) };
                buttons.Children.Add(button);
                return button;
            }
            var view = Command("View mask", "CryptomatteViewMask");
            var pick = Command("Pick in image", "CryptomattePick");
            var clear = Command("Clear", "CryptomatteClear");
            var save = Command("Save mask PNG...", "CryptomatteSaveMask");
            var refresh = Command("Refresh names", "CryptomatteRefresh");
            panel.Children.Add(buttons);
            panel.Children.Add(new Avalonia.Controls.TextBlock
            {
                Text = "Check names to combine their masks, or pick a part in the image. White is selected; black is unselected. View Beauty restores the render. EXR export retains all original IDs.",
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                Opacity = 0.7,
                Margin = new Avalonia.Thickness(0, 5, 0, 0)
            });
            // Selections are kept per group, independent of the search filter. Checked names
            // hidden by the filter therefore stay selected.
            var selections = new Dictionary<string, System.Collections.Generic.HashSet<string>>();
            RenderCryptomatteNames sources = null;
            BitmapSource mask = null;
            int loadedFrame = -1;
            bool loading = false;
            bool busy = false;

            void UpdateControls()
            {
                string group = groupPicker.SelectedItem as string;
                bool enabled = sources != null && group != null && !busy;
                search.IsEnabled = enabled;
                view.IsEnabled = enabled;
                clear.IsEnabled = sources != null && !busy;
                save.IsEnabled = mask != null && !busy;
                refresh.IsEnabled = CanRenderCryptomatte() && !busy;
                if (busy) return;
                // Each selected group overwrites the status text, so the group enumerated last is
                // the one shown.
                foreach (System.Collections.Generic.KeyValuePair<string,System.Collections.Generic.HashSet<string>> item in selections)
                    status.Text = RenderCryptomatte.DisplayName(item.Key) + " has " + item.Value.Count + " selected names.";
                if (selections.Count == 0)
                    status.Text = sources == null
                        ? "Open to load selectable object and material names."
                        : "Check names to isolate objects, materials, or covered parts.";
            }

            void RebuildNames()
            {
                names.Children.Clear();
                string group = groupPicker.SelectedItem as string;
                if (sources == null || group == null || !sources.TryGetValue(group, out var allNames)) return;
                if (!selections.TryGetValue(group, out var selectedNames))
                    selections[group] = selectedNames = new System.Collections.Generic.HashSet<string>();
                foreach (string name in RenderCryptomatteNames.Filter(allNames, search.Text))
                {
                    var check = new Avalonia.Controls.CheckBox
                    {
                        Content = name,
                        IsChecked = selectedNames.Contains(name),
                        Margin = new Avalonia.Thickness(0, 1)
                    };
                    check.IsCheckedChanged += (_,_) =>
                    {
                        if (!selections.TryGetValue(group, out var values)) return;
                        if (check.IsChecked == true) values.Add(name);
                        else values.Remove(name);
                        // A changed selection marks the loaded frame as stale, so a later
                        // LoadAsync reads the names again.
                        loadedFrame = -1;
                        UpdateControls();
                    };
                    names.Children.Add(check);
                }
                UpdateControls();
            }

            async System.Threading.Tasks.Task LoadAsync(int? frame = null)
            {
                if (loading || turntableSourceDirectory == null)
                    return;
                int requestedFrame = frame ?? turntableFrameIndex;
                // A load is skipped only when names exist and were read for the same frame.
                // Resetting loadedFrame to -1 forces the next call to read again.
                if (sources != null && loadedFrame == requestedFrame)
                    return;
                loading = true;
                // loadedFrame is set before the await. If another request changes it meanwhile,
                // the check after the read discards these stale names.
                loadedFrame = requestedFrame;
                try
                {
                    status.Text = "Reading object and material names...";
                    string frameFile = UniformPostProcessor.SafeFileName(turntableSourceFrames[requestedFrame]) + ".exr";
                    string cryptomatteFile = TurntablePostProcessor.CryptomatteShardFileForBaseName(turntableSourceDirectory, frameFile);
                    RenderCryptomatteNames loadedNames = await RenderCryptomatte.LoadNamesAsync(cryptomatteFile, postProcessCancellation.Token);
                    if (loadedFrame != requestedFrame || postProcessCancellation.IsCancellationRequested)
                        return;
                    sources = loadedNames;
                    mask = null;
                    groupPicker.ItemsSource = new List<string>(loadedNames.Keys);
                    groupPicker.SelectedIndex = loadedNames.Count == 0 ? -1 : 0;
                    RebuildNames();
                    await RefreshFromSelectionAsync(showMask:false);
                }
                catch (OperationCanceledException)
                {
                    // A failed or canceled read resets loadedFrame so the next expand or refresh
                    // retries.
                    loadedFrame = -1;
                }
                catch (Exception exception)
                {
                    loadedFrame = -1;
                    status.Text = "Unable to read names: " + exception.Message;
                }
                finally
                {
                    loading = false;
                    UpdateControls();
                }
            }

            bool CanRenderCryptomatte()
                => turntableSourceDirectory != null && turntableSourceFrames != null;

            async System.Threading.Tasks.Task ShowMaskAsync()
            {
                busy = true;
                UpdateControls();
                try
                {
                    // The preview cache key holds the mask size plus only the non-empty groups,
                    // with groups and names sorted. The same selection reuses a cached preview
                    // whatever order the names were checked in. Example: "512|288|GroupA=a,b".
                    await ShowRendererPassPreviewAsync(mask.PixelSize.Width.ToString()
                        + "|" + mask.PixelSize.Height.ToString()
                        + "|" + string.Join(", ", selections
                            .Where(item => item.Value.Count > 0)
                            .OrderBy(item => item.Key)
                            .Select(item => item.Key + "=" + string.Join(",", item.Value.Order()))),
                        () => mask, "Viewing Cryptomatte mask.");
                }
                finally
                {
                    busy = false;
                    UpdateControls();
                }
            }

            async System.Threading.Tasks.Task RefreshFromSelectionAsync(bool showMask)
            {
                // Groups whose sets are empty are left out, so an empty selection renders an empty
                // active list.
                var active = selections
                    .Where(item => item.Value.Count > 0)
                    .Select(item => new RenderCryptomatteSelection(item.Key, item.Value))
                    .ToArray();
                // Masks are always built from frame 0.
                const int frame = 0;
                BlenderPostProcessSettings settings = RenderCryptomatte.MaskSettings();
                try
                {
                    BlenderPostProcessCache frameCache = MakeFrameCache(frame);
                    BitmapSource mattePreview = null;
                    if (active.Length > 0)
                    {
                        // The matte preview is fitted inside 512 by 288. Math.Max keeps each side
                        // at least 1 pixel so a thin render never asks for a zero-sized bitmap.
                        Avalonia.Size fitted = BlenderPostProcessView.FitPass(cache.Width, cache.Height, 512, 288);
                        mattePreview = await RendererPassPreview.RenderWithCryptomatteAsync(frameCache,
                            active, cache.Width, cache.Height,
                            Math.Max(1, (int)Math.Round(fitted.Width)),
                            Math.Max(1, (int)Math.Round(fitted.Height)),
                            postProcessCancellation.Token);
                        if (postProcessCancellation.IsCancellationRequested)
                            return;
                        // While any selection is active, the holdout pass is switched off and
                        // locked. With no selection it becomes editable again.
                        postRenderPassAdjustments[RenderCryptomatte.HoldoutName].EnabledControl.IsChecked = false;
                        postRenderPassAdjustments[RenderCryptomatte.HoldoutName].EnabledControl.IsEnabled = false;
                    }
                    else postRenderPassAdjustments[RenderCryptomatte.HoldoutName].EnabledControl.IsEnabled = true;
                    mask = await CryptomatteMaskRenderer.RenderAsync(frameCache, MakeCryptomatteFrameSettings(settings),
                            frame, cache.Width, cache.Height, active, postProcessCancellation.Token);
                    if (postProcessCancellation.IsCancellationRequested) return;
                    foreach (RenderCryptomatteSelection selection in active)
                    {
                        RenderingPassAdjustment adjustment = postSettings.RenderPasses[selection.Group];
                        // The holdout group keeps full alpha. Other selected groups are made
                        // transparent, and their level, channel and tint adjustments are reset.
                        adjustment.Alpha = string.Equals(selection.Group, RenderCryptomatte.HoldoutName, StringComparison.OrdinalIgnoreCase) ? 1.0 : 0.0;
                        adjustment.RelativeLevel = 0.0;
                        adjustment.Channels = new Dictionary<string, double>();
                        adjustment.Tint = new Dictionary<string, double>();
                        // RenderingPassAdjustment is written back to the dictionary after editing.
                        // If it is a value type, changes to the local copy would otherwise be
                        // lost.
                        postSettings.RenderPasses[selection.Group] = adjustment;
                    }
                    // An empty selection returns the preview to the beauty pass. Otherwise it
                    // shows mask 0.
                    postSettings.PreviewRenderPass = active.Length == 0 ? string.Empty : RenderCryptomatte.MaskName(0);
                    // ShowMaskAsync is not awaited; it sets busy itself and resets it when done.
                    if (showMask) _ = ShowMaskAsync();
                    else QueuePostProcessing(true, true);
                }
                catch (Exception exception) { status.Text = "Unable to render Cryptomatte mask: " + exception.Message; }
            }

            groupPicker.SelectionChanged += (_,_) => { RebuildNames(); };
            search.TextChanged += (_,_) => RebuildNames();
            // Names are read only when the section opens, or by the initial call below. Collapsing
            // it returns the view to the beauty pass.
            section.Expanded += (_,_) => _ = LoadAsync();
            section.Collapsed += (_,_) => ViewRendererBeauty();
            // Refresh clears loadedFrame so frame 0 is always read again, and it holds busy so the
            // buttons stay disabled until the read ends.
            refresh.Click += async (_,_) => { loadedFrame = -1; busy = true; try { await LoadAsync(0); } finally { busy = false; UpdateControls(); } };
            view.Click += async (_,_) =>
            {
                try
                {
                    await RefreshFromSelectionAsync(showMask:true);
                }
                finally { busy = false; UpdateControls(); }
            };
            // Clear empties every group but keeps the group keys. The mask is then rebuilt, which
            // restores the beauty preview and the holdout control.
            clear.Click += async (_,_) => { foreach (var values in selections.Values) values.Clear(); RebuildNames(); await RefreshFromSelectionAsync(showMask:true); };
            pick.Click += (_,_) =>
            {
                cryptomattePick = async normalized =>
                {
                    try
                    {
                        // The fraction is scaled to a pixel index from 0 to Width-1 and from 0 to
                        // Height-1. For example, 0.5 on a width of 1001 gives 500.
                        int pickFrame = (int)Math.Round(normalized.X * (cache.Width - 1.0));
                        int pickY = (int)Math.Round(normalized.Y * (cache.Height - 1.0));
                        string name = await RenderCryptomatte.PickNameAsync(
                            MakeCryptomatteShardPath(MakeCryptomatteFrameSettings(RenderCryptomatte.MaskSettings()), pickFrame, cache.Width, cache.Height),
                            pickFrame, pickY, postProcessCancellation.Token);
                        // A pick that finds no name changes nothing.
                        if (name == null) return;
                        // Picked names always go into the default group, which is created on first
                        // use.
                        if (!selections.TryGetValue(RenderCryptomatte.DefaultGroup, out var values))
                            selections[RenderCryptomatte.DefaultGroup] = values = new System.Collections.Generic.HashSet<string>();
                        values.Add(name);
                        loadedFrame = -1;
                        await RefreshFromSelectionAsync(showMask:true);
                    }
                    catch (Exception exception) { status.Text = "Unable to pick Cryptomatte part: " + exception.Message; }
                };
                PostProcessStatus.Text = "Select a part in the image. The pick is not saved with render settings.";
            };
            save.Click += async (_,_) => await SaveImageAsAsync(mask);
            // The initial load returns at once when no turntable source directory is set.
            _ = LoadAsync();
        }
    }
}
