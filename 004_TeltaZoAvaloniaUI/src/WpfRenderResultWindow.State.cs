#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Threading;

namespace Teltazo.AvaloniaUI;

/// <summary>
/// State and small helpers of the render result window that its other pieces use: loading the
/// layer cache beside a rendered image, the turntable composition cache, and the live-adjustment
/// plumbing of the post-process sliders.
/// </summary>
public partial class WpfRenderResultWindow
{
    /// <summary>How many composed turntable sequences are kept before the oldest is deleted.</summary>
    private const int MaximumTurntableAdjustmentCaches = 4;

    /// <summary>
    /// Slider edits are previewed while they happen (a debounced low-resolution pass); set to false
    /// to apply only the final value.
    /// </summary>
    private const bool RealTimePostProcessingPreview = true;

    /// <summary>Composed turntable frames, keyed by BlenderPostProcessProtocol.TryGetKey.</summary>
    private readonly Dictionary<string, string[]> turntableAdjustmentFrameCache = new(StringComparer.Ordinal);

    /// <summary>The key of the latest composed sequence, so an MP4 save can reuse its frames.</summary>
    private string turntableCompositionCacheKey;

    /// <summary>The MP4 export in progress (null when none runs).</summary>
    private CancellationTokenSource turntableCancellation;

    /// <summary>True while the user stopped the MP4 export (as opposed to the window closing).</summary>
    private bool turntableManuallyCancelling;

    /// <summary>True once the compositor reported an average log intensity for the image.</summary>
    private bool rendererSupportsBrighten;

    /// <summary>True while a slider thumb is dragged: previews stay limited to the current view.</summary>
    private bool constrainPostPreviewToCurrentViewer;

    /// <summary>The value each slider has reached during the current drag, by property name.</summary>
    private readonly Dictionary<string, double> postLiveStoredValues = new(StringComparer.Ordinal);

    /// <summary>
    /// The rendered image whose layer cache is loaded; a final adjustment replaces this file
    /// (never a turntable source frame, which the composition reads).
    /// </summary>
    private string postResultImagePath;

    /// <summary>The frame on display in a turntable (the frame the composition shows first).</summary>
    private int turntableDisplayIndex => turntableFrameIndex;

    private void SetTurntableProgressText(string text)
    {
        if (turntableProgressText != null)
            turntableProgressText.Text = text;
    }

    /// <summary>Runs the action on the UI thread: at once when already there, posted otherwise.</summary>
    private static void RunOnDispatcher(Action action)
    {
        if (Dispatcher.UIThread.CheckAccess())
            action();
        else
            Dispatcher.UIThread.Post(action);
    }

    /// <summary>
    /// A copy of the settings the window shows, held to what the loaded cache can do; without
    /// settings, the cache's defaults (or the plain defaults).
    /// </summary>
    private BlenderPostProcessSettings GetCurrentPostProcessSettings()
    {
        BlenderPostProcessSettings source = postSettings ?? postCache?.Defaults ?? new BlenderPostProcessSettings();
        BlenderPostProcessSettings copy = JsonSerializer.Deserialize<BlenderPostProcessSettings>(JsonSerializer.Serialize(source));
        ConstrainPostSettingsToCache(copy);
        copy.ShowClipping = false;
        return copy;
    }

    /// <summary>
    /// Loads the layer cache written beside a rendered image ("Render.png" has
    /// "Render.postprocess.json"). Without one the post-process panel is hidden; the same,
    /// unchanged manifest is not reloaded, so the user's edits survive a repeated UpdateImage.
    /// </summary>
    private void LoadPostProcessCache(string imageFilePath)
    {
        string manifestPath = Path.ChangeExtension(imageFilePath, ".postprocess.json");
        if (!File.Exists(manifestPath))
        {
            if (postCache != null)
            {
                postProcessTimer?.Stop();
                postDirty = false;
                DisposePostProcessSession();
            }
            postCache = null;
            postSettings = null;
            postManifestPath = null;
            postResultImagePath = null;
            UpdatePostProcessPanel();
            UpdatePostProcessAvailability();
            return;
        }

        DateTime writeTime = File.GetLastWriteTimeUtc(manifestPath);
        if (postCache != null &&
            string.Equals(postManifestPath, manifestPath, StringComparison.OrdinalIgnoreCase) &&
            postManifestWriteTime == writeTime)
            return;

        BlenderPostProcessCache cache;
        try
        {
            cache = JsonSerializer.Deserialize<BlenderPostProcessCache>(File.ReadAllText(manifestPath));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            cache = null;
            PostProcessStatus.Text = "The render's layer cache could not be read: " + exception.Message;
        }

        postProcessTimer?.Stop();
        postDirty = false;
        postRendererPassPreviewCache.Clear();
        if (cache == null)
        {
            DisposePostProcessSession();
            postCache = null;
            postSettings = null;
            postManifestPath = null;
            postResultImagePath = null;
            UpdatePostProcessPanel();
            UpdatePostProcessAvailability();
            return;
        }

        postCache = cache;
        postManifestPath = manifestPath;
        postManifestWriteTime = writeTime;
        postResultImagePath = imageFilePath;
        BlenderPostProcessSettings defaults = cache.Defaults ?? (cache.FlattenedImage
            ? BlenderPostProcessSettings.FromFlattenedImage()
            : new BlenderPostProcessSettings());
        // A copy, so edits never change the cached defaults that Reset restores.
        postSettings = JsonSerializer.Deserialize<BlenderPostProcessSettings>(JsonSerializer.Serialize(defaults));
        ConstrainPostSettingsToCache(postSettings);
        ResetPostProcessSession();
        UpdatePostProcessPanel();
        LoadPostControls();
        UpdatePostProcessAvailability();
    }

    /// <summary>
    /// A slider moved with real-time preview on: a quick preview pass now, the full-resolution
    /// image once the edits pause. (The token is the caller's; the queued pass uses the window's.)
    /// </summary>
    private void QueueLiveAdjustment(bool finishAtFullResolutionOnly, CancellationToken token)
    {
        if (token.IsCancellationRequested)
            return;
        QueuePostProcessing(interactivePreview: !finishAtFullResolutionOnly, finishPreviewAtFullResolution: true);
    }

    /// <summary>
    /// Applies what was typed in a slider's number box: parsed, finite values move the slider
    /// (clamped to its range), whose change handler stores and queues it; the box then shows the
    /// value applied.
    /// </summary>
    private void ApplyPostControlValue(IWpfParsedNumberBox valueBox, Slider slider, string property)
    {
        if (valueBox.Value is double parsed && double.IsFinite(parsed))
            slider.Value = Math.Clamp(parsed, slider.Minimum, slider.Maximum);
        valueBox.Value = slider.Value;
    }

    /// <summary>The same for a render pass's strength box.</summary>
    private void ApplyRendererPassStrengthText(string key, WpfParsedPercentNumberBox valueBox, Slider slider)
    {
        if (valueBox.Value is double parsed && double.IsFinite(parsed))
            slider.Value = Math.Clamp(parsed, slider.Minimum, slider.Maximum);
        valueBox.Value = slider.Value;
    }
}
