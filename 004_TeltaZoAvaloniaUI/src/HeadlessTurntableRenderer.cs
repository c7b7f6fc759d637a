/*
 * Renders a turntable animation as a numbered PNG sequence in a new timestamped folder, calling
 * the supplied renderFrame delegate once per shutter sample and never launching the external
 * renderer itself. RenderAsync validates the options, writes a README and a Turntable.json
 * manifest, then renders the frames strictly in order. When a frame has several samples they are
 * blended into one PNG. The manifest is rewritten after every frame and again on cancellation or
 * failure, so the folder always holds a contiguous run of finished frames and a status that
 * matches it. Scratch folders from each sample are removed afterwards, but only those under the
 * temporary-path scratch root.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Teltazo.SolidsSharp.Core;
using Teltazo.Imaging;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI;

internal static class HeadlessTurntableRenderer
{
    internal static async Task<string> RenderAsync(
        BlenderRenderSettings renderSettings,
        TurntableRenderSettings animation,
        string engineLabel,
        Func<BlenderRenderSettings, Action<int, string>?, CancellationToken, Task<string>> renderFrame,
        Action<TurntableRenderProgress>? reportProgress,
        Action<string>? outputDirectoryReady,
        Action<string, int>? frameCompleted,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(renderSettings);
        ArgumentException.ThrowIfNullOrWhiteSpace(engineLabel);
        ArgumentNullException.ThrowIfNull(renderFrame);

        // Unsupported primitive options are rejected before any folder is created, so an invalid
        // request leaves nothing on disk.
        ValidateTurntableOptions(renderSettings);
        animation = animation.ValidatedCopy();
        var temporalSamples = animation.EffectiveTemporalSamples;

        // Separated layers are read from the sidecar beside the rendered sample, and a blended
        // frame has no sidecar, so the two options cannot be combined.
        if (temporalSamples > 1 && animation.OutputMode == TurntableOutputMode.SeparatedLayers)
            throw new InvalidOperationException("Temporal motion blur currently writes final PNG frames only. Select Final PNG Only, or use one temporal sample when preserving separate layers.");

        // This is the last cancellation check before anything is written to disk.
        cancellationToken.ThrowIfCancellationRequested();

        // The local timestamp plus eight hex digits of a new GUID keep two runs started in the
        // same second from sharing a folder.
        var directory = Path.Combine(
            animation.OutputParentDirectory,
            $"Turntable_{DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture)}_{Guid.NewGuid().ToString("N")[..8]}");
        Directory.CreateDirectory(directory);
        // The caller learns the folder before any frame exists, so it can open or track the folder
        // even if the run fails later.
        outputDirectoryReady?.Invoke(directory);

        WriteCrLfText(Path.Combine(directory, "README.txt"),
            "Turntable image sequence\n\n" +
            $"{animation.FrameCount} requested PNG frames at {animation.FramesPerSecond} fps " +
            $"({((double)animation.FrameCount / animation.FramesPerSecond).ToString("0.##", CultureInfo.InvariantCulture)} seconds).\n" +
            $"Each frame is rendered by {engineLabel} without launching Blender.\n" +
            (animation.MotionBlurEnabled
                ? $"Each output frame accumulates {temporalSamples} centred shutter samples in linear color.\n"
                : "Motion blur is disabled; each output frame uses one shutter sample.\n") +
            "Frame 000001 is the current view. The model rotates one full turn about its bounding-box center.\n" +
            "The last frame is exactly 360 degrees and matches the first frame when playback loops. Camera, HDRI and ground remain fixed.\n" +
            $"Rotation eases in over {animation.EaseInPercent.ToString("0.##", CultureInfo.InvariantCulture)}% and eases out over {animation.EaseOutPercent.ToString("0.##", CultureInfo.InvariantCulture)}% of the animation.\n" +
            $"Framing is not auto-fitted: leave room around the model for its full rotation.\n\n" +
            "Use Make MP4 in the Turntable dialog, or the separate Make MP4 Viewing command, to preview, composite and save H.264 videos.\n" +
            "Make MP4 lets you choose each video name and create multiple compositions. Odd image sizes are padded by one pixel when needed.\n" +
            (animation.OutputMode == TurntableOutputMode.SeparatedLayers
                ? "Separated HDR/effect passes and a post-process manifest are stored for every frame under Layers.\n"
                : "Only the final PNG sequence is stored; post-process layers are not retained.\n") +
            "Cancelled runs retain a contiguous sequence of completed frames and can also be encoded.\n" +
            "Turntable.json records completion status.\nFFmpeg image sequence documentation: https://ffmpeg.org/ffmpeg-formats.html#image2\n");

        var completed = 0;
        // Settings are resolved once, and every sample is later copied from this snapshot, so all
        // frames share one watermark and one frozen ground projection.
        var snapshotSettings = renderSettings.ResolvedCopy();
        RenderLicensePolicy.CaptureTrialWatermark(snapshotSettings);
        snapshotSettings.FreezeHdriGroundProjection();

        // Local function that captures the folder, the settings and the running completed count,
        // so each call records the frame total at that moment.
        void WriteManifest(string status, string? error = null)
        {
            var manifestPath = Path.Combine(directory, "Turntable.json");
            var temporaryManifestPath = manifestPath + ".tmp";
            var manifest = new
            {
                schemaVersion = 2,
                status,
                totalFrames = completed,
                requestedFrames = animation.FrameCount,
                frameRate = animation.FramesPerSecond,
                temporalSamples = animation.TemporalSamples,
                motionBlurEnabled = animation.MotionBlurEnabled,
                effectiveTemporalSamples = temporalSamples,
                axis = animation.Axis,
                clockwise = animation.Clockwise,
                easeInPercent = animation.EaseInPercent,
                easeOutPercent = animation.EaseOutPercent,
                outputMode = animation.OutputMode,
                angleStepDegrees = 360.0 / (animation.FrameCount - 1),
                startAngle = 0,
                endAngle = animation.Clockwise ? -360 : 360,
                renderEngine = engineLabel,
                renderEngineId = snapshotSettings.RenderEngineId,
                width = snapshotSettings.Width,
                height = snapshotSettings.Height,
                renderSamples = snapshotSettings.GetSampleCount(),
                frameNamePattern = "frame_%06d.png",
                renderSettings = snapshotSettings,
                error
            };
            // The manifest is written to a .tmp file and then moved over the old one, so it is
            // replaced in one step and never rewritten in place.
            WriteCrLfText(temporaryManifestPath,
                JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }) + "\n");
            File.Move(temporaryManifestPath, manifestPath, true);
        }

        try
        {
            WriteManifest("Rendering");

            for (var index = 0; index < animation.FrameCount; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var currentFrame = index + 1;
                // A fresh lock and maximum are created for each frame, so the progress of one
                // frame never carries over into the next.
                var progressLock = new object();
                var maximumFramePercent = 0.0;
                void ReportFrameProgress(double percent, string text)
                {
                    lock (progressLock)
                    {
                        // Keeping the running maximum makes reported progress only move forward
                        // within a frame, even if sample callbacks arrive out of order or from
                        // other threads.
                        maximumFramePercent = Math.Max(maximumFramePercent, Math.Clamp(percent, 0, 100));
                        reportProgress?.Invoke(new TurntableRenderProgress(
                            completed,
                            animation.FrameCount,
                            100.0 * (index + maximumFramePercent / 100.0) / animation.FrameCount,
                            "Rendering",
                            $"Frame {currentFrame}/{animation.FrameCount} — {text}",
                            engineLabel));
                    }
                }

                var renderedSamples = new List<string>(temporalSamples);
                try
                {
                    for (var sampleIndex = 0; sampleIndex < temporalSamples; sampleIndex++)
                    {
                        var currentSample = sampleIndex + 1;
                        // Each sample gets its own copy of the snapshot, so setting its angle and
                        // axis leaves the shared snapshot unchanged for later samples.
                        var frameSettings = snapshotSettings.ResolvedCopy();
                        frameSettings.TurntableAngleDegrees = animation.AngleForTemporalSample(index, sampleIndex);
                        frameSettings.TurntableAxis = animation.Axis;
                        void ReportSampleProgress(int percent, string text)
                        {
                            // Each sample takes an equal share of the frame: with 4 samples,
                            // sample index 1 at 50% gives (1 + 0.5) / 4 = 37.5% of the frame.
                            var effective = (sampleIndex + Math.Clamp(percent, 0, 100) / 100.0) / temporalSamples;
                            ReportFrameProgress(100.0 * effective,
                                $"Shutter sample {currentSample}/{temporalSamples} — {text}");
                        }

                        ReportSampleProgress(0, $"Starting frame {currentFrame}/{animation.FrameCount} — {frameSettings.TurntableAngleDegrees:0.##}°");
                        var renderedPath = await renderFrame(frameSettings, ReportSampleProgress, cancellationToken);

                        // A missing or zero-length file is treated as a failed render, which stops
                        // the whole run and marks the manifest Failed.
                        if (!File.Exists(renderedPath) || new FileInfo(renderedPath).Length == 0)
                            throw new IOException($"Shutter sample {currentSample} for frame {currentFrame} did not produce a rendered image.");

                        renderedSamples.Add(renderedPath);
                    }

                    cancellationToken.ThrowIfCancellationRequested();
                    // With a single sample, its own render is copied directly as the frame.
                    var finalRenderedPath = renderedSamples[0];

                    if (renderedSamples.Count > 1)
                    {
                        ReportFrameProgress(98, $"Accumulating {renderedSamples.Count} linear shutter samples...");
                        // The blended frame is written to a dot-prefixed file in the output folder
                        // and deleted once it has been copied to its final name.
                        var accumulatedPath = Path.Combine(directory, $".temporal_{(index + 1).ToString("D6", CultureInfo.InvariantCulture)}.png");
                        await TurntableTemporalAccumulator.BlendPngsAsync(renderedSamples, accumulatedPath, cancellationToken);
                        finalRenderedPath = accumulatedPath;
                    }

                    var destination = Path.Combine(directory, TurntableRenderSettings.FrameFileName(index));
                    // The copy does not overwrite, so an existing frame file throws; the folder
                    // was newly created, so its names start empty.
                    File.Copy(finalRenderedPath, destination);

                    if (animation.OutputMode == TurntableOutputMode.SeparatedLayers)
                    {
                        ReportFrameProgress(98, "Preserving separated render layers...");
                        await TurntableLayerSequence.SaveFrameAsync(
                            Path.ChangeExtension(finalRenderedPath, ".postprocess.json")!,
                            destination,
                            cancellationToken);
                    }

                    // The count goes up only after the frame, and its layers if requested, are
                    // fully saved, so the manifest never counts a partial frame.
                    completed++;
                    WriteManifest(completed == animation.FrameCount ? "Complete" : "Rendering");
                    ReportFrameProgress(100, $"Saved frame {completed}/{animation.FrameCount}");
                    frameCompleted?.Invoke(destination, completed);

                    // Only the blended file is deleted here; the sample renders themselves are
                    // cleaned up in the finally block.
                    if (!string.Equals(finalRenderedPath, renderedSamples[0], StringComparison.OrdinalIgnoreCase))
                        File.Delete(finalRenderedPath);
                }
                finally
                {
                    // Runs on success, failure and cancellation alike, so a sample's scratch
                    // folder never outlives its frame.
                    foreach (var renderedPath in renderedSamples)
                        DeleteCompletedFrameScratch(renderedPath);
                }
            }

            return directory;
        }
        catch (Exception ex)
        {
            // Any error from writing the manifest is swallowed so that the rethrow reports the
            // original exception; frames already saved stay in place.
            try { WriteManifest(ex is OperationCanceledException ? "Cancelled" : "Failed", ex.Message); }
            catch (Exception) { /* preserve the original failure */ }
            throw;
        }
    }

    internal static void ValidateTurntableOptions(BlenderRenderSettings settings)
    {
        // Missing primitive options are checked as defaults instead of being treated as an error.
        var primitives = (settings.PrimitiveOptions ?? new RenderPrimitiveOptions()).ValidatedCopy();
        if ((settings.RenderLinesAsTubes &&
                (primitives.EdgeSizeSpace == RenderPrimitiveSizeSpace.Screen ||
                 primitives.HiddenEdgeMode != RenderHiddenEdgeMode.OnTop ||
                 primitives.SeparateEdgeLayers)) ||
            (settings.RenderVerticesAsSpheres && primitives.VertexSizeSpace == RenderPrimitiveSizeSpace.Screen))
        {
            // Tubes and spheres need model-space sizes with no extra edge layers or hidden-edge
            // overlays; screen-space sizing and those edge overlays work for still images only.
            throw new InvalidOperationException("Screen-space sizes and edge display layers support still renders only. Use model-space sizes and turn off separate edge layers and hidden-edge overlays before rendering a turntable.");
        }
    }

    private static void WriteCrLfText(string filePath, string text)
    {
        // The order matters: "a\r\nb" becomes "a\nb" and then "a\r\nb"; replacing \n first would
        // turn an existing \r\n into \r\r\n.
        var normalized = (text ?? string.Empty)
            .Replace("\r\n", "\n")
            .Replace("\r", "\n")
            .Replace("\n", "\r\n");
        // The file is written as UTF-8 without a byte-order mark.
        File.WriteAllText(filePath, normalized, new UTF8Encoding(false));
    }

    private static void DeleteCompletedFrameScratch(string renderedPath)
    {
        try
        {
            // A path with no folder part makes GetFullPath throw, and the catch below ignores that
            // error.
            var directory = Path.GetFullPath(Path.GetDirectoryName(renderedPath) ?? string.Empty);
            // The trailing separator stops a sibling folder whose name merely starts with the
            // scratch root name from matching the prefix test.
            var scratchRoot = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "PowerSurfacingStudio")) + Path.DirectorySeparatorChar;
            // The whole folder holding the sample, including any sidecar files, is deleted
            // recursively.
            if (directory.StartsWith(scratchRoot, StringComparison.OrdinalIgnoreCase))
                Directory.Delete(directory, true);
        }
        catch (Exception) { /* Preserve the already completed/cancelled render. */ }
    }
}
