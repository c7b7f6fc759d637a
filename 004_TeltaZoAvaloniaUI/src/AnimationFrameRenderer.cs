/*
 * Renders a range of animation frames into a new timestamped folder in one of two ways. If remote
 * preferences are set, it precomputes camera, object-transform and opacity values for every frame
 * and shutter sample and passes them to a remote renderer. Otherwise it renders each frame
 * locally, one shutter sample at a time, and blends the samples into one image. RenderAsync puts
 * its own camera on the document and applies object previews per sample, then restores both in its
 * finally block. SaveStatus rewrites Animation.json in the folder after each state change, using
 * the shared completedFrames counter.
 */
using System.Globalization;
using System.Text.Json;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Animation;

namespace Teltazo.AvaloniaUI;

internal sealed class AnimationFrameRenderer
{
    private readonly IwAnimationSequence sequence;
    private readonly Request request;
    private readonly Func<double, IwCameraPose> evaluateCamera;
    private readonly Action<double> applyObjectPreview;
    private readonly Action restoreObjectPreview;
    /// <summary>
    /// Receives the 0-based frame index, the frame count, the 1-based frame number, the percent
    /// within that frame and a status text.
    /// </summary>
    private readonly Action<int, int, int, int, string>? progress;
    private readonly Action<RemoteAnimationProgress>? remoteProgress;
    /// <summary>
    /// Takes the render settings and a percent/text callback and returns an image file path.
    /// Defaults to RenderFrameAsync with the request's engine id.
    /// </summary>
    private readonly Func<BlenderRenderSettings, Action<int, string>, CancellationToken, Task<string>>
        renderFrame;
    private string outputDirectory = "";
    /// <summary>
    /// Set by the local loop, by the remote renderer's frame callback and by MarkCollected.
    /// SaveStatus writes it as FramesCompleted.
    /// </summary>
    private int completedFrames;

    internal sealed record Request(
        string EngineId,
        BlenderRenderSettings Settings,
        string OutputParentDirectory,
        RemoteRenderPreferences? RemotePreferences,
        int FramesPerSecond,
        double DurationSeconds,
        AnimationFrameRange Range,
        int TemporalSamples,
        string Source)
    {
        internal int FrameCount => Range.FrameCount;
    }

    internal string OutputDirectory => outputDirectory;
    internal int CompletedFrames => completedFrames;

    internal AnimationFrameRenderer(
        IwAnimationSequence sequence,
        Request request,
        Func<double, IwCameraPose> evaluateCamera,
        Action<double> applyObjectPreview,
        Action restoreObjectPreview,
        Action<int, int, int, int, string>? progress,
        Action<RemoteAnimationProgress>? remoteProgress,
        Func<BlenderRenderSettings, Action<int, string>, CancellationToken, Task<string>>?
            renderFrame = null)
    {
        this.sequence = sequence;
        this.request = request;
        this.evaluateCamera = evaluateCamera;
        this.applyObjectPreview = applyObjectPreview;
        this.restoreObjectPreview = restoreObjectPreview;
        this.progress = progress;
        this.remoteProgress = remoteProgress;
        this.renderFrame = renderFrame ?? ((settings, onProgress, token) =>
            RenderFrameAsync(settings, request.EngineId, onProgress, token));
    }

    internal async Task<string> RenderAsync(CancellationToken token)
    {
        var context = Global.OpenContext
            ?? throw new InvalidOperationException("No open document.");

        AnimationObjectReferences.Refresh(sequence, context, true);
        request.Settings.FreezeHdriGroundProjection();
        RenderLicensePolicy.CaptureTrialWatermark(request.Settings);
        Camera originalRenderCamera = context.RenderCamera;
        var renderCamera = new Camera();
        int frameCount = request.FrameCount;

        // A timestamp to the second plus eight hex characters of a new GUID keeps two renders
        // started in the same second from sharing a folder.
        string safeName = "Animation_" +
            DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + "_" +
            Guid.NewGuid().ToString("N")[..8];
        string directory = Path.Combine(request.OutputParentDirectory, safeName);
        Directory.CreateDirectory(directory);
        outputDirectory = directory;
        // outputDirectory has to be set first, because SaveStatus does nothing while it is blank.
        SaveStatus("Rendering");
        try
        {
            context.RenderCamera = renderCamera;
            if (request.RemotePreferences is not null)
            {
                (int width, int height) = request.Settings.GetResolvedResolution();
                var cameras = new List<IwCamera>(frameCount);
                var objectFrames = new List<IReadOnlyDictionary<Guid, IwAxis2Placement>>(frameCount);
                var opacityFrames = new List<IReadOnlyDictionary<Guid, double>>(frameCount);
                // One entry per frame per shutter sample, in frame-major order: with 3 samples,
                // cameraIndex 7 is frame index 2, sample 1. The checked product throws on overflow
                // instead of wrapping.
                for (int cameraIndex = 0; cameraIndex < checked(frameCount * request.TemporalSamples); cameraIndex++)
                {
                    token.ThrowIfCancellationRequested();
                    double totalTime = AnimationTemporalSampling.TimeAt(
                        request.Range, cameraIndex / request.TemporalSamples,
                        cameraIndex % request.TemporalSamples, request.TemporalSamples);
                    IwCameraPose cameraPose = evaluateCamera(totalTime);
                    // The aspect ratio comes from the resolved output resolution, e.g. 1920×1080
                    // gives about 1.78.
                    cameras.Add(cameraPose.ToCamera((double)width / height));
                    objectFrames.Add(ObjectTransformAnimation.EvaluatePreviewDeltas(
                        sequence, context, totalTime));
                    opacityFrames.Add(IwObjectOpacityAnimation.Evaluate(sequence, totalTime));
                }
                renderCamera.SetCameraDefinition(cameras[0]);
                BlenderRenderSettings exportSettings = RenderSceneSettings.Resolve(
                    request.Settings.ResolvedCopy(), _ => { });
                // completedFrames follows the remote renderer's frame callback, and the opacity
                // list is sent only when at least one sample has an opacity entry, otherwise null.
                string document = await RemoteAnimationRenderer.RenderAsync(
                    RemoteRenderClient.CaptureSnapshot(exportSettings),
                    exportSettings,
                    cameras,
                    objectFrames,
                    request.FramesPerSecond,
                    request.RemotePreferences,
                    directory,
                    remoteProgress,
                    frame => completedFrames = frame,
                    token,
                    opacityFrames.Any(frame => frame.Count != 0) ? opacityFrames : null,
                    request.Range,
                    request.TemporalSamples);
                SaveStatus("Remote rendering");
                return document;
            }
            for (int index = 0; index < frameCount; index++)
            {
                token.ThrowIfCancellationRequested();
                // Frames are rendered against the captured context, so switching to another
                // document stops the render instead of mixing scenes.
                if (!ReferenceEquals(context, Global.OpenContext))
                    throw new InvalidOperationException(
                        "The active document changed while rendering animation frames.");
                int frame = index + 1;
                void Relay(int percent, string text) =>
                    progress?.Invoke(
                        index,
                        frameCount,
                        frame,
                        percent,
                        text);

                var samples = new List<string>();
                string destination = Path.Combine(directory,
                    TurntableRenderSettings.FrameFileName(index));
                try
                {
                    for (int sample = 0; sample < request.TemporalSamples; sample++)
                    {
                        token.ThrowIfCancellationRequested();
                        // A for-loop variable is shared by all iterations, so the closure captures
                        // a per-iteration copy for progress reported while the render is awaited.
                        int currentSample = sample;
                        // Scales a sample's own 0–100 progress into the frame's overall percent:
                        // with 4 samples, sample 1 at 50% reports (1 + 0.5) / 4 of 100, truncated
                        // to 37.
                        void RelaySample(int percent, string text) =>
                            Relay(
                                (int)(100.0 * (currentSample + Math.Clamp(percent, 0, 100) / 100.0) /
                                    request.TemporalSamples),
                                $"Shutter sample {currentSample + 1}/{request.TemporalSamples} — {text}");
                        double time = AnimationTemporalSampling.TimeAt(
                            request.Range, index, sample, request.TemporalSamples);
                        // The object preview and the camera are set for this sample's time before
                        // renderFrame is awaited, since renderFrame receives only settings and a
                        // progress callback.
                        applyObjectPreview?.Invoke(time);
                        IwCameraPose camera = evaluateCamera(time);
                        (int width, int height) = request.Settings.GetResolvedResolution();
                        renderCamera.SetCameraDefinition(
                            camera.ToCamera((double)width / height));
                        Relay((int)(100.0 * sample / request.TemporalSamples),
                            $"Starting frame {frame}/{frameCount} at {time:0.###} s");
                        string image = await renderFrame(
                            request.Settings.ResolvedCopy(), RelaySample, token);
                        // A missing or zero-byte file counts as a failed frame.
                        if (!File.Exists(image) || new FileInfo(image).Length == 0)
                            throw new IOException($"Frame {frame} did not produce an image.");
                        if (request.TemporalSamples == 1)
                        {
                            // With overwrite false, a file already at the destination raises an
                            // IOException instead of being replaced.
                            File.Copy(image, destination, overwrite: false);
                        }
                        else
                        {
                            // Each sample is kept under a unique dot-prefixed name in the output
                            // folder until all samples exist, then they are blended into the frame
                            // file.
                            string sampleImage = Path.Combine(
                                directory, $".shutter_{Guid.NewGuid():N}.png");
                            samples.Add(sampleImage);
                            File.Copy(image, sampleImage, overwrite: false);
                        }
                    }
                    if (samples.Count > 1)
                        await TurntableTemporalAccumulator.BlendPngsAsync(samples, destination, token);
                }
                finally
                {
                    // Runs on success, failure and cancellation. Delete errors are swallowed so
                    // cleanup does not hide the original exception or stop the loop.
                    foreach (string sample in samples)
                    {
                        try
                        {
                            File.Delete(sample);
                        }
                        catch (IOException)
                        {
                        }
                        catch (UnauthorizedAccessException)
                        {
                        }
                    }
                }
                completedFrames = frame;
                // The status is rewritten after each saved frame and switches to Complete on the
                // last one.
                SaveStatus(completedFrames == frameCount ? "Complete" : "Rendering");
                Relay(100, $"Saved frame {frame}/{frameCount}");
            }
            return directory;
        }
        catch (Exception ex)
        {
            // Records the outcome in Animation.json before rethrowing and tells cancellation apart
            // from other failures.
            SaveStatus(ex is OperationCanceledException ? "Cancelled" : "Failed", ex.Message);
            throw;
        }
        finally
        {
            // Puts back the document's own camera and object previews whether rendering finished,
            // failed or was cancelled.
            context.RenderCamera = originalRenderCamera;
            restoreObjectPreview?.Invoke();
        }
    }

    private static async Task<string> RenderFrameAsync(
        BlenderRenderSettings settings,
        string engineId,
        Action<int, string>? reportProgress,
        CancellationToken token)
    {
        // Writes the engine id onto the settings it was given, then dispatches on it.
        settings.RenderEngineId = engineId;
        // Engine ids are compared case-insensitively. Ids that are neither Cycles direct nor a
        // LuxCore headless engine go to the Blender headless renderer.
        if (string.Equals(engineId, "CYCLES_DIRECT", StringComparison.OrdinalIgnoreCase))
        {
            // Stage updates are forwarded as their overall percent plus "stage — detail" text.
            var result = await CyclesHeadlessRenderer.RenderAsync(
                settings, reportProgress, null, token,
                update => reportProgress!(
                    update.OverallPercent, update.Stage + " — " + update.Detail));
            return result.ImageFilePath;
        }
        if (BlenderRenderSettings.IsLuxCoreHeadlessEngine(engineId))
        {
            var result = await LuxCoreHeadlessRenderer.RenderAsync(
                settings, reportProgress, null, token);
            return result.ImageFilePath;
        }
        var blenderResult = await BlenderHeadlessRenderer.RenderAsync(
            settings, reportProgress, null, token,
            update => reportProgress!(
                update.OverallPercent, update.Stage + " — " + update.Detail));
        return blenderResult.ImageFilePath;
    }

    internal void MarkCollected(int count)
    {
        // Overwrites the completed-frame count, which the next SaveStatus call writes out.
        completedFrames = count;
    }

    internal void SaveStatus(string state, string? error = null)
    {
        if (string.IsNullOrWhiteSpace(outputDirectory))
            return;
        // Replaced on each call with the request summary, progress counters and any error message.
        string path = Path.Combine(outputDirectory, "Animation.json");
        string text = JsonSerializer.Serialize(
            new
            {
                Version = 2,
                State = state,
                FramesCompleted = completedFrames,
                FrameCount = request.FrameCount,
                request.FramesPerSecond,
                request.DurationSeconds,
                PreservedMotionBlur = request.TemporalSamples > 1,
                request.TemporalSamples,
                RangeStartFrame = request.Range.FirstFrame,
                RangeEndFrame = request.Range.LastFrame,
                RangeStartTime = request.Range.TimeAt(0),
                RangeEndTime = request.Range.TimeAt(request.FrameCount - 1),
                SourceFormat = request.Source.ToString(),
                RenderEngineId = request.EngineId,
                request.Settings.GroundPlaneEnabled,
                ContactOcclusionEnabled = request.Settings.ContactOcclusionEnabled ||
                    request.Settings.AmbientOcclusionOnly,
                Error = error
            },
            new JsonSerializerOptions { WriteIndented = true });
        // Normalizes any mix of line endings to CRLF and adds a trailing CRLF. The file is written
        // as UTF-8 without a byte-order mark.
        text = text.Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace("\r", "\n", StringComparison.Ordinal);
        text = text.Replace("\n", "\r\n", StringComparison.Ordinal) + "\r\n";
        File.WriteAllText(path, text, new System.Text.UTF8Encoding(false));
    }
}
