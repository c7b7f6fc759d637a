/*
 * Builds an adjusted turntable frame sequence, saves it as an MP4 and runs the render-result
 * window's sizing, placement, persistence and zoom. Adjusted frames are written to per-run folders
 * under a temp "PowerSurfacingStudio/TurntableComposition" root and cached by post-process key; a
 * save reuses that cache when it matches, then encodes. Closing is held back while the composition
 * revision differs from the last saved one, and the save closes the window when it finishes.
 * Window geometry, zoom and fit state are restored on construction, applied once on load, and
 * written back through a 300 ms debounce timer. The `updatingWindowView` and
 * `viewPreferencesReady` flags keep programmatic resizes and startup layout from clearing the
 * chosen scale or queuing saves.
 */
#nullable disable
namespace Teltazo.AvaloniaUI;

using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ImageMagick;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using Controls = Avalonia.Controls;
using Media = Avalonia.Media;

public partial class WpfRenderResultWindow : ApplicationWindow
{
    /// <summary>
    /// Returns a one-element array holding the frame at `turntableDisplayIndex` from the adjusted
    /// sequence for `settings`, composing every frame first when no cached sequence exists for the
    /// settings key. While a composition for the same `revision` is already running, it awaits that
    /// task instead of starting a second one. A request that yields no key falls back to the
    /// unadjusted source frame. The continuations resume on the UI context, so the cache and task
    /// fields are only touched there.
    /// </summary>
    private async Task<string[]> ComposeTurntableSequenceAsync(
        BlenderPostProcessSettings settings,
        int revision,
        CancellationToken token)
    {
        // The request covers every source frame. Its key both names the cache entry and is
        // remembered for a later MP4 save to look up.
        BlenderPostProcessRequest request = BlenderPostProcessProtocol.CreateRequest(
            turntableSourceFrames,
            settings,
            true);
        if (!BlenderPostProcessProtocol.TryGetKey(request, out string key))
        {
            // With no key there is nothing to cache under, so the raw source frame at the same
            // index is shown.
            return new[] { turntableSourceFrames[turntableDisplayIndex] };
        }
        // Recorded before composing, so a save started during composition looks up this key and
        // uses the cached frames once they are stored.
        turntableCompositionCacheKey = key;

        if (!turntableAdjustmentFrameCache.TryGetValue(key, out string[] directory))
        {
            // A task tagged with the same revision is producing the same composition, so its
            // result array is reused rather than reading a folder.
            if (turntableCompositionTask != null && turntableCompositionTaskRevision == revision)
            {
                directory = await turntableCompositionTask.ConfigureAwait(true);
            }
            else
            {
                // Each composition gets its own GUID-named folder under the temp root that
                // `TryDeleteDirectory` is allowed to remove.
                string directoryPath = Path.Combine(
                    Path.GetTempPath(),
                    "PowerSurfacingStudio",
                    "TurntableComposition",
                    Guid.NewGuid().ToString("N"));
                // `Progress<int>` posts its callback to the context it was created on, and
                // `ReportTurntableEncodingProgress` updates the bar and text from that value.
                IProgress<int> progress = new Progress<int>(value => ReportTurntableEncodingProgress(
                    value,
                    "Rendering the adjustment on every frame... " + value.ToString(CultureInfo.CurrentCulture) + "%"));
                // The frame writing runs on the thread pool so the UI stays responsive. Passing
                // `token` to `Task.Run` as well means a token cancelled beforehand stops the work
                // from starting at all.
                Task<string[]> task = Task.Run(() => BlenderPostProcessProtocol.WriteFramesAsync(
                    turntableSourceFrames,
                    settings,
                    directoryPath,
                    progress,
                    token), token);
                // Publishing the task with its revision lets an overlapping call for the same
                // revision join it at the check above.
                turntableCompositionTask = task;
                turntableCompositionTaskRevision = revision;
                try
                {
                    await task.ConfigureAwait(true);
                    // Source frames are excluded in case any of them sit in the output folder, so
                    // the cache holds only generated files. Ordinal-ignore-case sorting keeps
                    // frame order stable by file name.
                    var exclusions = new HashSet<string>(turntableSourceFrames, StringComparer.OrdinalIgnoreCase);
                    directory = Directory.GetFiles(directoryPath)
                        .Where(path => !exclusions.Contains(path))
                        .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                        .ToArray();
                    // Keeps the cache under `MaximumTurntableAdjustmentCaches` entries. It removes
                    // whichever entry the dictionary enumerates first and deletes that sequence's
                    // folder, found from its first file's directory.
                    while (turntableAdjustmentFrameCache.Count >= MaximumTurntableAdjustmentCaches)
                    {
                        KeyValuePair<string, string[]> first = turntableAdjustmentFrameCache.First();
                        turntableAdjustmentFrameCache.Remove(first.Key);
                        TryDeleteDirectory(Path.GetDirectoryName(first.Value.FirstOrDefault()));
                    }

                    // A later call with the same key reads this array directly and skips composing
                    // again.
                    turntableAdjustmentFrameCache[key] = directory;
                }
                catch when (!token.IsCancellationRequested)
                {
                    // On a failure that is not a cancellation, the partly written folder is
                    // removed before the exception propagates to the caller.
                    TryDeleteDirectory(directoryPath);
                    throw;
                }
                finally
                {
                    // Clears the shared task only if no newer composition has replaced it in the
                    // meantime. Otherwise it would wipe another run's task and revision tag.
                    if (ReferenceEquals(turntableCompositionTask, task))
                    {
                        turntableCompositionTask = null;
                        turntableCompositionTaskRevision = -1;
                    }
                }
            }
        }
        // Throws if the cached or joined sequence has fewer frames than `turntableDisplayIndex`
        // requires.
        return new[] { directory[turntableDisplayIndex] };
    }

    /// <summary>
    /// Commits the frame-rate entry before showing the dialog so the encode uses the rate currently
    /// typed. A cancelled dialog saves nothing.
    /// </summary>
    private async Task SaveTurntableMp4AsAsync()
    {
        CommitTurntableFrameRate();

        var dialog = new SaveFileDialog()
        {
            AddExtension = true,
            DefaultExt = ".mp4",
            Filter = "MP4 Video (*.mp4)|*.mp4",
            InitialDirectory = turntableSourceDirectory,
            FileName = "turntable.mp4",
            OverwritePrompt = true,
            Title = "Save Turntable MP4"
        };
        if (dialog.ShowDialog(this) == true)
            await SaveTurntableMp4Async(dialog.FileName, false);
    }

    /// <summary>
    /// Encodes the turntable as an MP4 at `outputPath`, reusing the cached adjusted frames when
    /// they match the current composition and writing a fresh temporary set otherwise. A newer call
    /// cancels any save already running. The revision and frame array are captured at the start, so
    /// a result that finishes after the turntable has changed is reported but not marked as saved.
    /// </summary>
    private async Task SaveTurntableMp4Async(string outputPath, bool closeAfterSave)
    {
        CommitTurntableFrameRate();

        // Only one save runs at a time: the previous save is cancelled and its token source
        // disposed before this one takes the shared field.
        turntableSaveCancellation?.Cancel();
        turntableSaveCancellation?.Dispose();
        var cancellation = new CancellationTokenSource();
        turntableSaveCancellation = cancellation;
        // Snapshots used after encoding to tell whether this output still matches what is on
        // screen.
        int revision = turntableCompositionRevision;
        string[] frames = turntableSourceFrames;

        turntableProgress.Value = 0d;
        turntableProgressText.Text = "Preparing adjusted turntable frames...";
        turntableStopButton.IsEnabled = true;

        var progress = new Progress<int>(percent => ReportTurntableEncodingProgress(
            percent,
            "Encoding adjusted turntable frames... " + percent.ToString(CultureInfo.CurrentCulture) + "%"));
        try
        {
            // `Path.GetDirectoryName` returns null for a root path, in which case the project
            // folder is created instead.
            string directory = Path.GetDirectoryName(outputPath) ?? turntableSourceDirectory;
            Directory.CreateDirectory(directory);
            string temporaryDirectory = Path.Combine(
                Path.GetTempPath(),
                "PowerSurfacingStudio",
                "TurntableComposition",
                Guid.NewGuid().ToString("N"));

            try
            {
                string[] input;
                // The cached frames are used only when the remembered key still has an entry and
                // its frame count equals the current source count. Anything else recomposes into
                // `temporaryDirectory` with the current settings.
                if (turntableAdjustmentFrameCache.TryGetValue(
                        turntableCompositionCacheKey ?? string.Empty,
                        out string[] cachedFrames) &&
                    cachedFrames.Length == frames.Length)
                {
                    input = cachedFrames;
                }
                else
                {
                    input = await BlenderPostProcessProtocol.WriteFramesAsync(
                        frames,
                        GetCurrentPostProcessSettings(),
                        temporaryDirectory,
                        progress,
                        cancellation.Token).ConfigureAwait(true);
                }
                // `result` is the path the encoder reports, used for the status text and the
                // saved-file message.
                string result = await BlenderPostProcessProtocol.EncodeMp4Async(
                    input,
                    outputPath,
                    turntableFramesPerSecond,
                    progress,
                    cancellation.Token).ConfigureAwait(true);
                // Only when neither the revision nor the frame array changed during the save does
                // this save count as current, which lets the closing check pass.
                if (revision == turntableCompositionRevision && ReferenceEquals(frames, turntableSourceFrames))
                {
                    turntableSavedRevision = revision;
                    turntableProgressText.Text = "Saved " + Path.GetFileName(result);
                    StatusTextBlock.Text = result;
                    if (closeAfterSave || turntableCloseAfterSave)
                    {
                        // Setting `turntableAllowClose` first makes `HandleTurntableClosing` let
                        // this `Close()` through instead of starting another save.
                        turntableAllowClose = true;
                        Close();
                    }
                }
                else
                {
                    // When the turntable changed mid-save, the message depends on whether the file
                    // was the project's default `turntable.mp4`.
                    string currentProject = turntableSourceDirectory ?? string.Empty;
                    string currentMp4 = Path.Combine(currentProject, "turntable.mp4");
                    turntableProgressText.Text = string.Equals(result, currentMp4, StringComparison.OrdinalIgnoreCase)
                        ? "Adjusted MP4 saved. Save again after the next change."
                        : "Saved to the requested file; the turntable has changed since that request.";
                }
            }
            finally
            {
                // Deleted in every outcome. Cached frames live in other folders, so only a freshly
                // written temporary set goes here.
                TryDeleteDirectory(temporaryDirectory);
            }
        }
        catch (OperationCanceledException)
        {
            // A stopped or failed save also drops any pending close-after-save, so the window
            // stays open with unsaved changes.
            turntableProgressText.Text = "MP4 save stopped.";
            turntableCloseAfterSave = false;
        }
        catch (Exception error)
        {
            turntableProgressText.Text = "MP4 save failed.";
            StatusTextBlock.Text = error.Message;
            turntableCloseAfterSave = false;
        }
        finally
        {
            // The stop button stays available while a save or composition token source is still
            // recorded.
            turntableStopButton.IsEnabled = turntableSaveCancellation != null || turntableCompositionCancellation != null;
            // Clears the field only if no newer save has replaced this one, then disposes this
            // call's own source.
            if (ReferenceEquals(turntableSaveCancellation, cancellation))
                turntableSaveCancellation = null;
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Marshals progress onto the UI thread with `Dispatcher.Post`, so it can be called from any
    /// thread. Nothing is posted once the application is shutting down.
    /// </summary>
    private void ReportTurntableEncodingProgress(int percent, string text)
    {
        if (ApplicationLifecycle.IsShuttingDown ||
            ApplicationLifecycle.IsShuttingDown)
        {
            return;
        }

        Dispatcher.Post(() =>
        {
            turntableProgress.Value = percent;
            turntableProgressText.Text = text;
        });
    }

    /// <summary>
    /// Cancels every turntable operation that currently has a token source and drops a pending
    /// close-after-save. The stop button is disabled until work that is still running reports its
    /// end.
    /// </summary>
    private void CancelTurntableWork()
    {
        turntableCloseAfterSave = false;
        // An MP4 export stopped here is reported as cancelled by the user.
        if (turntableCancellation != null)
        {
            // Flag set before cancelling so the cancelled playback work can tell a manual stop
            // apart from other cancellation.
            turntableManuallyCancelling = true;
            turntableCancellation.Cancel();
        }
        turntableSaveCancellation?.Cancel();
        turntableCompositionCancellation?.Cancel();
        turntableStopButton.IsEnabled = false;
        turntableProgressText.Text = "Stopping...";
    }

    /// <summary>
    /// Returns true and cancels the close when a turntable project has a composition revision that
    /// was never saved. It then starts a save to the next free `turntable*.mp4` path, and that save
    /// closes the window when it finishes. When a save is already running, only
    /// `turntableCloseAfterSave` is set, and that save closes the window on success.
    /// </summary>
    private bool HandleTurntableClosing(CancelEventArgs e)
    {
        // No project, an explicit allow, or a saved revision equal to the current one all let the
        // window close normally.
        if (turntableSourceDirectory == null || turntableAllowClose || turntableSavedRevision == turntableCompositionRevision)
            return false;

        e.Cancel = true;
        turntableCloseAfterSave = true;
        if (turntableSaveCancellation == null)
        {
            string path = GetAvailableAutomaticMp4Path();
            turntableProgressText.Text = "Saving the current composition before closing...";
            // Fire-and-forget: errors are caught inside `SaveTurntableMp4Async`, which reports
            // them in the status bar.
            _ = SaveTurntableMp4Async(path, true);
        }
        return true;
    }

    /// <summary>
    /// Picks the first name that does not exist yet. For example, if `turntable.mp4` and
    /// `turntable_2.mp4` exist, it returns `turntable_3.mp4`. Numbering starts at 2, so no
    /// `turntable_1` is ever produced.
    /// </summary>
    private string GetAvailableAutomaticMp4Path()
    {
        string path = Path.Combine(turntableSourceDirectory, "turntable.mp4");
        int index = 2;
        while (File.Exists(path))
        {
            path = Path.Combine(turntableSourceDirectory, "turntable_" + index.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".mp4");
            index++;
        }
        return path;
    }

    /// <summary>
    /// Requires a non-empty `frames` array, since the folder is taken from `frames[0]`. The old
    /// folder is deleted only when it differs from the new one, so replacing a sequence in the same
    /// folder keeps its files.
    /// </summary>
    private void ReplaceTurntableTemporarySequence(string[] frames)
    {
        string previousDirectory = turntableTemporarySequenceDirectory;
        turntableDisplayFrames = frames;
        turntableTemporarySequenceDirectory = Path.GetDirectoryName(frames[0]);
        if (!string.IsNullOrWhiteSpace(previousDirectory) &&
            !string.Equals(previousDirectory, turntableTemporarySequenceDirectory, StringComparison.OrdinalIgnoreCase))
        {
            TryDeleteDirectory(previousDirectory);
        }
    }

    /// <summary>
    /// Stops playback, cancels and disposes both token sources, then removes the displayed
    /// temporary sequence folder. It is called once from `OnClosed`.
    /// </summary>
    private void CloseTurntableAnimation()
    {
        turntablePlaybackTimer?.Stop();
        turntableCompositionCancellation?.Cancel();
        turntableSaveCancellation?.Cancel();
        turntableCompositionCancellation?.Dispose();
        turntableSaveCancellation?.Dispose();
        TryDeleteDirectory(turntableTemporarySequenceDirectory);
    }

    /// <summary>
    /// Deletes the folder of a generated adjustment image, but only when that folder lies inside
    /// the "Adjustments" folder beside `manifestPath`. Every error is swallowed.
    /// </summary>
    private static void DeleteGeneratedAdjustment(string imagePath, string manifestPath)
    {
        try
        {
            string directory = Path.GetFullPath(Path.GetDirectoryName(imagePath) ?? string.Empty);
            string generatedRoot = Path.GetFullPath(Path.Combine(
                Path.GetDirectoryName(manifestPath) ?? string.Empty,
                "Adjustments")) + Path.DirectorySeparatorChar;
            // Appending the separator to both sides makes a sibling such as "Adjustments2" fail
            // the prefix test while "Adjustments" itself and its subfolders pass.
            if ((directory + Path.DirectorySeparatorChar).StartsWith(generatedRoot, StringComparison.OrdinalIgnoreCase))
                Directory.Delete(directory, true);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Recursively deletes `directory` only when it is the temp TurntableComposition root or lies
    /// inside it, so project or source folders passed by mistake are left alone. Empty input is
    /// ignored and failures are swallowed.
    /// </summary>
    private static void TryDeleteDirectory(string directory)
    {
        if (string.IsNullOrWhiteSpace(directory))
            return;
        try
        {
            string fullPath = Path.GetFullPath(directory);
            string generatedRoot = Path.GetFullPath(Path.Combine(
                Path.GetTempPath(),
                "PowerSurfacingStudio",
                "TurntableComposition")) + Path.DirectorySeparatorChar;
            // The trailing separator turns the prefix test into a whole-folder match. A path like
            // ".../TurntableCompositionX" does not match ".../TurntableComposition/".
            if ((fullPath + Path.DirectorySeparatorChar).StartsWith(generatedRoot, StringComparison.OrdinalIgnoreCase) &&
                Directory.Exists(fullPath))
            {
                Directory.Delete(fullPath, true);
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Post-processing controls keyed by setting name. The pass maps compare names ignoring case,
    /// while `postSliders` uses the default comparer.
    /// </summary>
    private readonly Dictionary<string, Controls.Slider> postSliders = new();
    private readonly Dictionary<string, RenderPassAdjustmentControls> postRenderPassAdjustments = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, BitmapSource> postRendererPassPreviewCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A single source for the window's lifetime, cancelled in `OnClosed` to stop post-processing
    /// work.
    /// </summary>
    private readonly CancellationTokenSource postProcessCancellation = new();
    /// <summary>
    /// The composition currently in flight, shared so `ComposeTurntableSequenceAsync` calls for the
    /// same revision await one task.
    /// </summary>
    private Task<string[]> turntableCompositionTask;
    /// <summary>
    /// The post-processing sidebar is the root grid's second column. Its actual width is added to
    /// the requested window width.
    /// </summary>
    private Controls.ColumnDefinition PostProcessColumn => RootGrid.ColumnDefinitions[1];
    private int turntableFramesPerSecond = 30;
    /// <summary>
    /// -1 means no revision saved yet, so a project is treated as unsaved until its first
    /// successful save.
    /// </summary>
    private int turntableSavedRevision = -1;
    private int turntableCompositionTaskRevision = -1;
    /// <summary>
    /// Current scale applied to the image's 1:1 layout size, where 1.0 is one bitmap pixel per
    /// device pixel.
    /// </summary>
    private double zoom = 1.0;
    private Media.ScaleTransform ImageScaleTransform => (Media.ScaleTransform)ImageTransformHost.LayoutTransform;
    private string comparisonSuffix = string.Empty;
    /// <summary>
    /// Debounces view-preference writes: each queued save restarts the 300 ms interval, and the
    /// tick writes the file once.
    /// </summary>
    private readonly Avalonia.Threading.DispatcherTimer windowViewSaveTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(300)
    };

    public WpfRenderResultWindow(string imageFilePath, string renderer)
        : this(imageFilePath, renderer, null)
    {
    }

    /// <summary>
    /// Validates the image before building any UI, so a bad path throws without creating a
    /// half-initialised window. Tunnel-routed handlers see key, wheel and pointer input before the
    /// scroll viewer and its children handle it. `RestoreWindowLocation` runs before `UpdateImage`
    /// so the restored zoom and fit state apply when the image is first shown.
    /// </summary>
    internal WpfRenderResultWindow(string imageFilePath, string renderer, string viewSettingsPath)
    {
        if (string.IsNullOrWhiteSpace(imageFilePath))
            throw new ArgumentException("A rendered image path is required.", nameof(imageFilePath));
        if (!File.Exists(imageFilePath))
            throw new FileNotFoundException("The rendered image was not found.", imageFilePath);

        // Assigned before anything reads preferences, so `GetWindowLocationPath` honours an
        // explicit settings file.
        windowViewSettingsPath = viewSettingsPath;
        InitializeComponent();
        Owner = Teltazo.SolidsSharp.Core.GlobalCore.UICallback?.GetMainWindow() as Window;
        AddHandler(KeyDownEvent, Window_PreviewKeyDown, RoutingStrategies.Tunnel);
        ImageScrollViewer.AddHandler(PointerWheelChangedEvent, ImageScrollViewer_PreviewMouseWheel, RoutingStrategies.Tunnel);
        ImageScrollViewer.AddHandler(PointerPressedEvent, ImageScrollViewer_PreviewMouseLeftButtonDown, RoutingStrategies.Tunnel);
        ImageScrollViewer.AddHandler(PointerReleasedEvent, ImageScrollViewer_PreviewMouseLeftButtonUp, RoutingStrategies.Tunnel);
        InitializePostProcessing();
        // Stopping inside the tick makes the timer one-shot: each queued burst produces exactly
        // one save.
        windowViewSaveTimer.Tick += (_, _) =>
        {
            windowViewSaveTimer.Stop();
            SaveWindowLocation();
        };
        RestoreWindowLocation();
        UpdateImage(imageFilePath, renderer);
    }

    /// <summary>
    /// Loads a new rendered image into the window and, once loaded, re-sizes or re-fits the view.
    /// Calls arriving after closing began are ignored. The bitmap is decoded before any field
    /// changes, so a decode failure leaves the previous image shown.
    /// </summary>
    public void UpdateImage(string imageFilePath, string renderer)
    {
        if (isClosing)
            return;

        if (string.IsNullOrWhiteSpace(imageFilePath))
            throw new ArgumentException("A rendered image path is required.", nameof(imageFilePath));
        if (!File.Exists(imageFilePath))
            throw new FileNotFoundException("The rendered image was not found.", imageFilePath);

        string fullPath = Path.GetFullPath(imageFilePath);
        BitmapSource newBitmap = LoadBitmap(fullPath);
        // Computed before `bitmap` is replaced. The first image always counts as a size change.
        bool sizeChanged = bitmap == null || bitmap.PixelWidth != newBitmap.PixelWidth ||
            bitmap.PixelHeight != newBitmap.PixelHeight;

        sourceImageFilePath = fullPath;
        rendererName = string.IsNullOrWhiteSpace(renderer) ? "Render" : renderer.Trim();
        bitmap = newBitmap;

        Title = "Power Surfacing Render Result - " + rendererName + comparisonSuffix;
        RenderImage.Source = bitmap;
        UpdateImageElementSize();
        ImageInformationTextBlock.Text = string.Format(
            CultureInfo.CurrentCulture,
            "{0} × {1} pixels",
            bitmap.PixelWidth,
            bitmap.PixelHeight);
        StatusTextBlock.Text = sourceImageFilePath;

        // Skipped while post-processing itself writes the image, so applying an adjustment does
        // not reload the cache it came from.
        if (!applyingPostProcess)
            LoadPostProcessCache(fullPath);

        if (IsLoaded)
        {
            // A new size with a fixed 1:2 or 1:4 scale resizes the window. Otherwise fit mode
            // re-fits whether or not the size changed, and a manual zoom is kept as is.
            if (sizeChanged && windowImageScale.HasValue)
                ResizeWindowPreservingZoom();
            else if (sizeChanged && fitToWindow)
                FitImageToWindow();
            else if (fitToWindow)
                FitImageToWindow();
        }
    }

    /// <summary>
    /// A non-null action shows and enables the stop button, and null hides it. Post-processing
    /// availability is recomputed because it depends on whether rendering is still running.
    /// </summary>
    public void SetStopRenderingAction(Action stopAction)
    {
        if (isClosing)
            return;

        stopRenderingAction = stopAction;
        StopRenderingButton.Content = "Stop Rendering";
        StopRenderingButton.IsEnabled = stopAction != null;
        StopRenderingButton.IsVisible = stopAction != null;
        StopRenderingSeparator.IsVisible = StopRenderingButton.IsVisible;
        UpdatePostProcessAvailability();
    }

    public void SetRenderingComplete()
    {
        SetStopRenderingAction(null);
    }

    /// <summary>
    /// The action is cleared before it is invoked, so a second click while stopping does nothing
    /// and the action runs at most once.
    /// </summary>
    private void StopRenderingButton_Click(object sender, RoutedEventArgs e)
    {
        var action = stopRenderingAction;
        if (action == null)
            return;

        stopRenderingAction = null;
        StopRenderingButton.Content = "Stopping...";
        StopRenderingButton.IsEnabled = false;
        StatusTextBlock.Text = "Stopping render; keeping the latest completed preview...";
        action();
    }

    /// <summary>
    /// `isClosing` is set first so `UpdateImage` and `SetStopRenderingAction` calls arriving during
    /// teardown return early. The pending debounced save is stopped and replaced by an immediate
    /// save of the final geometry.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        isClosing = true;
        CancelCryptomattePick();
        CloseTurntableAnimation();
        postProcessTimer?.Stop();
        postProcessCancellation?.Cancel();
        DisposePostProcessSession();
        windowViewSaveTimer.Stop();
        SaveWindowLocation();
        base.OnClosed(e);
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // May set `e.Cancel` to hold the window open while the unsaved turntable is encoded.
        HandleTurntableClosing(e);
        base.OnClosing(e);
    }

    /// <summary>
    /// Restores size, zoom, fit and maximized state only when the file holds a size, and the
    /// position only when enough of it would be on screen. `preserveInitialView` makes
    /// `Window_Loaded` apply these values instead of sizing the window to the image. Only I/O,
    /// access and not-supported errors are absorbed.
    /// </summary>
    private void RestoreWindowLocation()
    {
        try
        {
            string path = GetWindowLocationPath();
            if (!File.Exists(path))
                return;

            RenderResultViewSettings settings = RenderResultViewSettings.Parse(File.ReadAllLines(path));

            if (settings.HasSize)
            {
                Width = settings.Width;
                Height = settings.Height;
                zoom = settings.Zoom;
                fitToWindow = settings.FitToWindow;
                windowImageScale = settings.WindowScale;
                restoreMaximized = settings.Maximized;
                preserveInitialView = true;
            }

            // An off-screen saved position leaves the default startup location in place, and
            // `restoredWindowLocation` stays false so `AdjustWindowToImage` may recentre the
            // window.
            if (IsWindowLocationVisible(settings.Left, settings.Top))
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = settings.Left;
                Top = settings.Top;
                restoredWindowLocation = true;
            }
        }
        catch (Exception exception) when (
            exception is IOException ||
            exception is UnauthorizedAccessException ||
            exception is NotSupportedException)
        {
            // A missing or unreadable preference file should never block the preview window.
        }
    }

    /// <summary>
    /// Writes the current geometry and view state as UTF-8 without a byte-order mark. It writes
    /// nothing before loading finishes or while the code itself is resizing the window.
    /// </summary>
    private void SaveWindowLocation()
    {
        if (!viewPreferencesReady || updatingWindowView)
            return;

        // When maximized or minimized, `RestoreBounds` supplies the normal-state rectangle, so
        // restoring later reopens at the user's normal size.
        Rect bounds = WindowState == WindowState.Normal
            ? new Rect(Left, Top, ActualWidth, ActualHeight)
            : RestoreBounds;
        // A window without a real position yet would persist NaN or infinity, so nothing is
        // written.
        if (!double.IsFinite(bounds.Left) || !double.IsFinite(bounds.Top))
            return;

        try
        {
            string path = GetWindowLocationPath();
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(directory))
                Directory.CreateDirectory(directory);

            var settings = new RenderResultViewSettings
            {
                Left = bounds.Left,
                Top = bounds.Top,
                Width = bounds.Width,
                Height = bounds.Height,
                Zoom = zoom,
                FitToWindow = fitToWindow,
                WindowScale = windowImageScale,
                Maximized = WindowState == WindowState.Maximized ||
                    (WindowState == WindowState.Minimized && restoreMaximized)
            };
            File.WriteAllText(path, settings.Serialize(), new UTF8Encoding(false));
        }
        catch (Exception exception) when (
            exception is IOException ||
            exception is UnauthorizedAccessException ||
            exception is NotSupportedException)
        {
            // Preserve the render preview even when the preference file cannot be updated.
        }
    }

    /// <summary>
    /// Stop followed by Start restarts the 300 ms countdown. Ten location changes 50 ms apart
    /// therefore cause one save 300 ms after the last.
    /// </summary>
    private void QueueWindowViewSave()
    {
        if (!viewPreferencesReady || updatingWindowView)
            return;
        windowViewSaveTimer.Stop();
        windowViewSaveTimer.Start();
    }

    protected override void OnLocationChanged(EventArgs e)
    {
        base.OnLocationChanged(e);
        QueueWindowViewSave();
    }

    protected override void OnRenderSizeChanged(SizeChangedEventArgs sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        // A user resize in normal state drops the fixed 1:2 or 1:4 scale, so later image-size
        // changes no longer resize the window. Programmatic resizes set `updatingWindowView` and
        // keep it.
        if (viewPreferencesReady && !updatingWindowView && WindowState == WindowState.Normal)
            windowImageScale = null;
        QueueWindowViewSave();
    }

    protected override void OnStateChanged(EventArgs e)
    {
        base.OnStateChanged(e);
        // Records only maximized or normal, so minimizing and restoring keeps the earlier choice.
        if (viewPreferencesReady && WindowState != WindowState.Minimized)
            restoreMaximized = WindowState == WindowState.Maximized;
        QueueWindowViewSave();
    }

    /// <summary>
    /// The saved position counts as visible only when the window's requested rectangle overlaps the
    /// virtual screen by at least `MinimumVisibleWindowLength` on both axes. An unset (NaN) width
    /// or height falls back to the minimum size.
    /// </summary>
    private bool IsWindowLocationVisible(double left, double top)
    {
        if (!double.IsFinite(left) || !double.IsFinite(top))
            return false;

        double requestedWidth = double.IsNaN(Width) ? MinWidth : Math.Max(MinWidth, Width);
        double requestedHeight = double.IsNaN(Height) ? MinHeight : Math.Max(MinHeight, Height);
        var requested = new Rect(left, top, requestedWidth, requestedHeight);

        // WPF window and virtual-screen coordinates are DPI independent. Use
        // the existing SystemParameters calculation to bridge this persisted
        // coordinate space to the relocated Avalonia presentation window.
        var screens = new Rect(
            SystemParameters.VirtualScreenLeft,
            SystemParameters.VirtualScreenTop,
            SystemParameters.VirtualScreenWidth,
            SystemParameters.VirtualScreenHeight);
        Rect visible = requested.Intersect(screens);
        return visible.Width > 0 &&
            visible.Height > 0 &&
            visible.Width >= MinimumVisibleWindowLength &&
            visible.Height >= MinimumVisibleWindowLength;
    }

    /// <summary>
    /// An explicit settings path wins. Otherwise the file sits in the local user app-data folder
    /// under `WindowLocationFileName`.
    /// </summary>
    private string GetWindowLocationPath()
    {
        return windowViewSettingsPath ?? System.IO.Path.Combine(
            Teltazo.SolidsSharp.Core.GlobalCore.GetLocalUserAppDataPath(),
            WindowLocationFileName);
    }

    /// <summary>
    /// `BitmapCacheOption.OnLoad` decodes the whole image before the stream is disposed, so the
    /// file is not kept open. Freezing makes the frame immutable and usable from other threads.
    /// Only the first frame of a multi-frame file is used.
    /// </summary>
    private static BitmapSource LoadBitmap(string imageFilePath)
    {
        using (var imageStream = new FileStream(imageFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            BitmapFrame frame = BitmapDecoder.Create(imageStream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
            frame.Freeze();
            return frame;
        }
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // A restored or copied view is applied once, then clamped into the current monitor's work
        // area. For example, with a work area from 0 to 1920 and Width 1000, a saved Left of 1500
        // becomes 920.
        if (preserveInitialView)
        {
            preserveInitialView = false;
            if (windowImageScale.HasValue)
                ResizeWindowPreservingZoom();

            Rect workArea = GetCurrentMonitorWorkArea();
            Width = Math.Clamp(Width, MinWidth, Math.Max(MinWidth, workArea.Width - WorkAreaPadding));
            Height = Math.Clamp(Height, MinHeight, Math.Max(MinHeight, workArea.Height - WorkAreaPadding));
            Left = Math.Clamp(Left, workArea.Left, Math.Max(workArea.Left, workArea.Right - Width));
            Top = Math.Clamp(Top, workArea.Top, Math.Max(workArea.Top, workArea.Bottom - Height));
            if (restoreMaximized)
                WindowState = WindowState.Maximized;

            // Layout must be current so the viewport has its final size before fitting, zooming or
            // scrolling to the copied offsets.
            UpdateLayout();
            if (fitToWindow)
                FitImageToWindow();
            else
                ApplyZoom(zoom, null);
            ImageScrollViewer.ScrollToHorizontalOffset(initialHorizontalOffset);
            ImageScrollViewer.ScrollToVerticalOffset(initialVerticalOffset);
        }
        else
            AdjustWindowToImage();

        // Set last so the size and state changes made while loading neither clear
        // `windowImageScale` nor queue saves.
        viewPreferencesReady = true;
        ImageScrollViewer.Focus();
    }

    /// <summary>
    /// `AdjustWindowToImage` ends by changing the zoom, so the earlier zoom and fit state are
    /// captured first and reapplied afterwards.
    /// </summary>
    private void ResizeWindowPreservingZoom()
    {
        double previousZoom = zoom;
        bool wasFit = fitToWindow;
        AdjustWindowToImage(windowImageScale);
        if (wasFit)
            FitImageToWindow();
        else
            SetZoom(previousZoom, null);
    }

    /// <summary>
    /// Sizes the window to show the image at `imageScale` (or 1:1 when null) plus the sidebar,
    /// toolbar, status bar and frame chrome. The window is capped to the monitor work area and,
    /// unless its position was restored, moved so it grows or shrinks about its centre.
    /// `updatingWindowView` is held throughout so the resize events do not treat this as a user
    /// change, and one save is queued at the end.
    /// </summary>
    private void AdjustWindowToImage(double? imageScale = null)
    {
        if (bitmap == null || !IsLoaded)
            return;

        updatingWindowView = true;
        try
        {
            UpdateImageElementSize();
            ScrollBarVisibility previousHorizontalVisibility = ImageScrollViewer.HorizontalScrollBarVisibility;
            ScrollBarVisibility previousVerticalVisibility = ImageScrollViewer.VerticalScrollBarVisibility;
            if (imageScale.HasValue)
            {
                // A deliberate 1:2 or 1:4 view must grow the viewer so scroll bars cannot cover the image.
                ImageScrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
                ImageScrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
            }
            UpdateLayout();
            // Whatever space the window uses beyond the root grid is carried into the requested
            // size.
            double scrollBarWidth = Math.Max(0, ActualWidth - RootGrid.Bounds.Width);
            double scrollBarHeight = Math.Max(0, ActualHeight - RootGrid.Bounds.Height);
            // The extra 4 matches the 4-unit allowance `FitImageToWindow` subtracts from the
            // viewport, so a 1:1 request fits without scrolling.
            double imageChromeWidth = ImageFrame.Margin.Left + ImageFrame.Margin.Right +
                ImageFrame.BorderThickness.Left + ImageFrame.BorderThickness.Right + 4;
            double imageChromeHeight = ImageFrame.Margin.Top + ImageFrame.Margin.Bottom +
                ImageFrame.BorderThickness.Top + ImageFrame.BorderThickness.Bottom + 4;
            // For example, a 1600 × 900 image at scale 0.5 asks for 800 × 450 before chrome, the
            // sidebar width and the bars are added.
            double displayedWidth = RenderImage.Width * (imageScale ?? 1.0);
            double displayedHeight = RenderImage.Height * (imageScale ?? 1.0);
            double requestedWidth = Math.Max(MinWidth, displayedWidth + imageChromeWidth + scrollBarWidth + PostProcessColumn.ActualWidth);
            double requestedImageHeight = displayedHeight + imageChromeHeight;
            // The visible sidebar needs a minimum viewport height, so a short image does not
            // squash the post-processing controls.
            double requestedSidebarHeight = PostProcessScroller.IsVisible
                ? MinimumPostProcessViewportHeight + PostProcessScroller.Margin.Top + PostProcessScroller.Margin.Bottom
                : 0.0;
            double requestedHeight = Math.Max(MinHeight,
                Math.Max(requestedImageHeight, requestedSidebarHeight) +
                RenderToolBarTray.Bounds.Height + ResultStatusBar.Bounds.Height + scrollBarHeight);

            Rect workArea = GetCurrentMonitorWorkArea();
            double maximumWidth = Math.Max(MinWidth, workArea.Width - WorkAreaPadding);
            double maximumHeight = Math.Max(MinHeight, workArea.Height - WorkAreaPadding);
            double newWidth = Math.Min(requestedWidth, maximumWidth);
            double newHeight = Math.Min(requestedHeight, maximumHeight);
            double newLeft = Left;
            double newTop = Top;
            // The centring shift is half the size change times `RenderScaling`. Shrinking from
            // 1000 to 800 wide at scaling 1.5 moves Left by 200 × 1.5 × 0.5 = 150.
            if (!restoredWindowLocation && double.IsFinite(Left) && double.IsFinite(Top) && ActualWidth > 0 && ActualHeight > 0)
            {
                // Use device-independent pixels consistently: actual window
                // dimensions are DIPs, while neighbouring windows are device px.
                newLeft = Left + (ActualWidth - newWidth) * RenderScaling * 0.5;
                newTop = Top + (ActualHeight - newHeight) * RenderScaling * 0.5;
            }

            Width = newWidth;
            Height = newHeight;

            // Keeps the left and top edges inside the work area. When the window is larger than
            // the work area, the upper bound collapses to the work-area origin.
            Left = Math.Clamp(newLeft, workArea.Left, Math.Max(workArea.Left, workArea.Left + (workArea.Width - newWidth) * RenderScaling));
            Top = Math.Clamp(newTop, workArea.Top, Math.Max(workArea.Top, workArea.Top + (workArea.Height - newHeight) * RenderScaling));
            UpdateLayout();
            if (imageScale.HasValue)
            {
                // The fixed scale is applied after the layout settles at the new size, then the
                // original scroll-bar settings return and the view starts at the image's top-left
                // corner.
                SetZoom(imageScale.Value, null);
                ImageScrollViewer.HorizontalScrollBarVisibility = previousHorizontalVisibility;
                ImageScrollViewer.VerticalScrollBarVisibility = previousVerticalVisibility;
                UpdateLayout();
                ImageScrollViewer.ScrollToHorizontalOffset(0);
                ImageScrollViewer.ScrollToVerticalOffset(0);
            }
            else
            {
                // Keep a requested 1:1 window practically usable on small
                // monitors, falling back to the complete-image view only when
                // scrollbars would obscure the result.
                FitImageToWindow();
            }
        }
        finally
        {
            updatingWindowView = false;
        }

        QueueWindowViewSave();
    }

    /// <summary>
    /// Reads the scale divisor from the button's `Tag`, so a tag of "2" gives a window scale of
    /// 0.5. Non-numeric or non-positive tags are ignored. The window is returned to normal state
    /// under `updatingWindowView` so that change does not clear the scale being set.
    /// </summary>
    private void WindowScale_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && int.TryParse(button.Tag?.ToString(), out int divisor) && divisor > 0)
        {
            fitToWindow = false;
            updatingWindowView = true;
            try
            {
                WindowState = WindowState.Normal;
            }
            finally
            {
                updatingWindowView = false;
            }
            windowImageScale = 1.0 / divisor;
            AdjustWindowToImage(windowImageScale);
        }
    }

    private void UpdateImageElementSize()
    {
        if (bitmap == null)
            return;

        // The Image's layout size is expressed as a device-independent
        // Avalonia pixel.  Dividing the bitmap's device size by the render
        // scaling yields that 1:1 Avalonia layout size; subsequent
        // ScaleTransform zoom and fit operations are relative to it.
        double scaling = RenderScaling;
        // For example, a 3000-pixel-wide bitmap at scaling 1.5 gets a layout width of 2000.
        // `double.Epsilon` guards against dividing by zero.
        RenderImage.Width = bitmap.PixelWidth / Math.Max(scaling, double.Epsilon);
        RenderImage.Height = bitmap.PixelHeight / Math.Max(scaling, double.Epsilon);
    }

    /// <summary>
    /// Opens a second, independent window on the same source with the current post-processing and
    /// view copied over.
    /// </summary>
    private void Duplicate_Click(object sender, RoutedEventArgs e)
    {
        CreateComparisonWindow().Show();
    }

    private WpfRenderResultWindow CreateComparisonWindow()
    {
        // Reload the immutable source only for this explicit comparison view.
        var comparison = new WpfRenderResultWindow(sourceImageFilePath, rendererName);
        // The new window's pending post-process run is stopped before settings are copied, so it
        // does not start processing with its defaults.
        comparison.postProcessTimer.Stop();
        CopyPostProcessingTo(comparison);
        // Numbers the copies in the title from a shared counter so several open copies can be told
        // apart.
        comparison.comparisonSuffix = " — Copy " + (++comparisonWindowCount)
            .ToString(CultureInfo.InvariantCulture);
        comparison.Title = "Power Surfacing Render Result - " + rendererName + comparison.comparisonSuffix;
        comparison.Owner = Owner;
        // With `preserveInitialView` set, the copy's `Window_Loaded` applies these copied zoom,
        // fit and scroll values instead of sizing to the image. Maximized state is never copied.
        comparison.preserveInitialView = true;
        comparison.fitToWindow = fitToWindow;
        comparison.zoom = zoom;
        comparison.windowImageScale = windowImageScale;
        comparison.restoreMaximized = false;
        comparison.initialHorizontalOffset = ImageScrollViewer.Offset.X;
        comparison.initialVerticalOffset = ImageScrollViewer.Offset.Y;

        Rect workArea = GetCurrentMonitorWorkArea();
        comparison.Width = Math.Clamp(
            ActualWidth > 0 ? ActualWidth : Width,
            comparison.MinWidth,
            Math.Max(comparison.MinWidth, workArea.Width - WorkAreaPadding));
        comparison.Height = Math.Clamp(
            ActualHeight > 0 ? ActualHeight : Height,
            comparison.MinHeight,
            Math.Max(comparison.MinHeight, workArea.Height - WorkAreaPadding));

        double sourceLeft = double.IsFinite(Left) ? Left : workArea.Left;
        double sourceTop = double.IsFinite(Top) ? Top : workArea.Top;
        // Places the copy 12 units to the right when it fits, otherwise to the left, otherwise
        // offset by `WorkAreaPadding` and clamped. For example, with Left 100 and width 900 on a 0
        // to 1920 work area, the right slot at 1012 ends at 1912 and is chosen.
        double rightLeft = sourceLeft + comparison.Width + 12;
        double leftLeft = sourceLeft - comparison.Width - 12;
        comparison.WindowStartupLocation = WindowStartupLocation.Manual;
        // Marked as placed so `AdjustWindowToImage` does not recentre it away from this position.
        comparison.restoredWindowLocation = true;
        comparison.Left = rightLeft + comparison.Width <= workArea.Right
            ? rightLeft
            : leftLeft >= workArea.Left
                ? leftLeft
                : Math.Clamp(sourceLeft + WorkAreaPadding, workArea.Left, Math.Max(workArea.Left, workArea.Right - comparison.Width));
        comparison.Top = Math.Clamp(sourceTop, workArea.Top, Math.Max(workArea.Top, workArea.Bottom - comparison.Height));

        return comparison;
    }

    /// <summary>
    /// Uses the screen holding the window, then the primary screen, then the system work area.
    /// Width and height are divided by the screen scaling while X and Y are not, so a 3840 × 2160
    /// working area at scaling 2 yields 1920 × 1080.
    /// </summary>
    private Rect GetCurrentMonitorWorkArea()
    {
        Avalonia.Platform.Screen screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        if (screen == null)
            return SystemParameters.WorkArea;
        return new Rect(
            screen.WorkingArea.X,
            screen.WorkingArea.Y,
            screen.WorkingArea.Width / screen.Scaling,
            screen.WorkingArea.Height / screen.Scaling);
    }

    private void ZoomIn_Click(object sender, RoutedEventArgs e)
    {
        // Each step multiplies or divides by 1.25, so 100% becomes 125% and then about 156%.
        // `ApplyZoom` clamps the result to the allowed range.
        SetZoom(zoom * 1.25, null);
    }

    private void ZoomOut_Click(object sender, RoutedEventArgs e)
    {
        SetZoom(zoom / 1.25, null);
    }

    private void ActualSize_Click(object sender, RoutedEventArgs e)
    {
        SetZoom(1.0, null);
    }

    private void Fit_Click(object sender, RoutedEventArgs e)
    {
        FitImageToWindow();
    }

    /// <summary>
    /// Picks the largest zoom, up to 1:1, at which the whole image fits the viewport less a 4-unit
    /// margin, then scrolls to the origin. For a 1600 × 900 image in an 804 × 604 viewport, this is
    /// min(0.5, 0.667, 1.0) = 0.5. Smaller images are never enlarged. Nothing happens before the
    /// viewport has a size.
    /// </summary>
    private void FitImageToWindow()
    {
        if (bitmap == null || ImageScrollViewer.Viewport.Width <= 0 || ImageScrollViewer.Viewport.Height <= 0)
            return;

        double zoomX = Math.Max(1.0, ImageScrollViewer.Viewport.Width - 4) / RenderImage.Width;
        double zoomY = Math.Max(1.0, ImageScrollViewer.Viewport.Height - 4) / RenderImage.Height;
        fitToWindow = true;
        ApplyZoom(Math.Min(1.0, Math.Min(zoomX, zoomY)), null);
        ImageScrollViewer.ScrollToHorizontalOffset(0);
        ImageScrollViewer.ScrollToVerticalOffset(0);
    }

    /// <summary>
    /// User-chosen zooms leave fit mode. `ApplyZoom` itself keeps the flag, which lets
    /// `FitImageToWindow` and the restored view stay in fit mode.
    /// </summary>
    private void SetZoom(double value, Point? anchor = null)
    {
        fitToWindow = false;
        ApplyZoom(value, anchor);
    }

    /// <summary>
    /// Clamps the zoom and keeps the content point under `anchor` (or the viewport centre) fixed on
    /// screen. For example, with offset 100, anchor 200 and zoom 1, the content point is 300. At
    /// zoom 2 it sits at 600, so the offset becomes 400.
    /// </summary>
    private void ApplyZoom(double value, Point? anchor)
    {
        double newZoom = Math.Clamp(value, MinimumZoom, MaximumZoom);
        Point viewportAnchor = anchor ?? new Point(
            ImageScrollViewer.Viewport.Width * 0.5,
            ImageScrollViewer.Viewport.Height * 0.5);
        double contentX = (ImageScrollViewer.Offset.X + viewportAnchor.X) / zoom;
        double contentY = (ImageScrollViewer.Offset.Y + viewportAnchor.Y) / zoom;

        zoom = newZoom;
        ImageScaleTransform.ScaleX = zoom;
        ImageScaleTransform.ScaleY = zoom;
        // Layout is refreshed before scrolling so the new offset is applied against the rescaled
        // extent rather than the old one.
        ImageHost.UpdateLayout();
        ImageScrollViewer.UpdateLayout();
        ImageScrollViewer.ScrollToHorizontalOffset(contentX * zoom - viewportAnchor.X);
        ImageScrollViewer.ScrollToVerticalOffset(contentY * zoom - viewportAnchor.Y);
        ZoomTextBlock.Text = zoom.ToString("P0", CultureInfo.CurrentCulture);
        QueueWindowViewSave();
    }
}
