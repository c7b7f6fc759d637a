/*
 * Renders a turntable PNG sequence by re-rendering one exported scene in Blender at a new rotation
 * angle for each shutter sample, and defines the long-lived Blender process wrapper and the JSON
 * shapes it exchanges. RenderTurntableCoreAsync validates the settings, creates a uniquely named
 * output folder with a README, and has the injected prepareRender delegate export the scene and
 * job once. It then loops over frames and samples: it rewrites the job file, renders, optionally
 * post-processes, blends the samples, and moves each finished frame into the folder.
 * BlenderRenderSession talks to Blender over redirected stdin and stdout in JSON lines, and drains
 * stderr in the background for progress and diagnostics.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI;

internal static partial class BlenderHeadlessRenderer
{
    /// <summary>
    /// Returns the output directory once every frame is saved. On failure or cancellation it first
    /// reports a "Failed" or "Cancelled" stage and then rethrows. Frames already moved into the
    /// folder stay there. prepareRender is given the snapshot settings, a progress callback, the
    /// token and the _work directory, and must return the prepared job, the job file path and the
    /// Blender path.
    /// </summary>
    private static async Task<string> RenderTurntableCoreAsync(
        BlenderRenderSettings renderSettings,
        TurntableRenderSettings animation,
        Action<TurntableRenderProgress>? reportProgress,
        Action<string>? outputDirectoryReady,
        Action<string, int>? frameCompleted,
        CancellationToken cancellationToken,
        Func<BlenderRenderSettings, Action<int, string>, CancellationToken, string, BlenderPreparedRender> prepareRender)
    {
        ArgumentNullException.ThrowIfNull(renderSettings);

        // A null PrimitiveOptions falls back to a default instance, so the checks below always
        // have options to inspect.
        RenderPrimitiveOptions primitiveOptions =
            (renderSettings.PrimitiveOptions ?? new RenderPrimitiveOptions()).ValidatedCopy();
        // Spheres are rejected only when vertex sizes are screen-space. Tubes are rejected for
        // screen-space edge sizes, for any hidden-edge mode other than Off, or when edge layers
        // are separate. The check runs before any folder is created.
        bool activePrimitiveSpheres =
            renderSettings.RenderVerticesAsSpheres && primitiveOptions.VertexSizeSpace == RenderPrimitiveSizeSpace.Screen;
        bool activePrimitiveTubes =
            renderSettings.RenderLinesAsTubes &&
            (primitiveOptions.EdgeSizeSpace == RenderPrimitiveSizeSpace.Screen ||
             primitiveOptions.HiddenEdgeMode != RenderHiddenEdgeMode.Off ||
             primitiveOptions.SeparateEdgeLayers);
        if (activePrimitiveTubes || activePrimitiveSpheres)
        {
            throw new InvalidOperationException(
                "Screen-space sizes and edge display layers support still renders only. Use model-space sizes and turn off separate edge layers and hidden-edge overlays before rendering a turntable.");
        }

        // The parameter is reassigned, so every later read, including the README text and the
        // angle calculation, uses the validated values.
        animation = animation.ValidatedCopy();
        int temporalSamples = animation.EffectiveTemporalSamples;
        // The layers kept later are read from the manifest beside job.ImageFilePath, which holds
        // only the most recent render. With several shutter samples, those layers would belong to
        // the last sample alone, so this combination is refused.
        if (temporalSamples > 1 && animation.OutputMode == TurntableOutputMode.SeparatedLayers)
        {
            throw new InvalidOperationException(
                "Temporal motion blur currently writes final PNG frames only. Select Final PNG Only, or use one temporal sample when preserving separate layers.");
        }

        cancellationToken.ThrowIfCancellationRequested();
        // The folder name is Turntable_ plus a local yyyyMMdd_HHmmss stamp plus the first 8 hex
        // digits of a new GUID. Two runs started in the same second therefore still get different
        // folders.
        string directory = Path.Combine(
            animation.OutputParentDirectory,
            $"Turntable_{DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture)}_{Guid.NewGuid().ToString("N")[..8]}");
        Directory.CreateDirectory(directory);
        // The callback runs right after the folder exists and before any rendering, so a caller
        // learns the folder even if a later step throws.
        outputDirectoryReady?.Invoke(directory);
        string workDirectory = Path.Combine(directory, "_work");
        Directory.CreateDirectory(workDirectory);

        string readmePath = Path.Combine(directory, "README.txt");
        // The duration is FrameCount divided by fps, formatted with "0.##". For example, 120
        // frames at 30 fps prints "4" and 100 frames at 30 fps prints "3.33".
        WriteCrLfText(
            readmePath,
            "Turntable image sequence\n\n" +
            $"{animation.FrameCount} requested PNG frames at {animation.FramesPerSecond} fps " +
            $"({(animation.FrameCount / (double)animation.FramesPerSecond).ToString("0.##", CultureInfo.InvariantCulture)} seconds).\n" +
            (animation.MotionBlurEnabled
                ? $"Each output frame accumulates {temporalSamples} centred shutter samples in linear color.\n"
                : "Motion blur is disabled; each output frame uses one shutter sample.\n") +
            "Frame 000001 is the current view. The model rotates one full turn about its bounding-box center.\n" +
            "The last frame is exactly 360 degrees and matches the first frame when playback loops. Camera, HDRI and ground remain fixed.\n" +
            $"Rotation eases in over {animation.EaseInPercent.ToString("0.##", CultureInfo.InvariantCulture)}% and eases out over " +
            $"{animation.EaseOutPercent.ToString("0.##", CultureInfo.InvariantCulture)}% of the animation.\n" +
            "Framing is not auto-fitted: leave room around the model for its full rotation.\n\n" +
            "Use Make MP4 in the Turntable dialog, or the separate Make MP4 Viewing command, to preview, composite and save H.264 videos.\n" +
            "Make MP4 lets you choose each video name and create multiple compositions. Odd image sizes are padded by one pixel when needed.\n" +
            (animation.OutputMode == TurntableOutputMode.SeparatedLayers
                ? "Separated HDR/effect passes and a post-process manifest are stored for every frame under Layers. Blender Cycles also retains Basic, Product Compositing and Production pass groups for the MP4 editor.\n"
                : "Only the final PNG sequence is stored; post-process layers are not retained.\n") +
            "Cancelled runs retain a contiguous sequence of completed frames and can also be encoded.\n" +
            "Turntable.json records completion status. _work contains the exported snapshot and the latest frame's working files.\n" +
            "FFmpeg image sequence documentation: https://ffmpeg.org/ffmpeg-formats.html#image2\n");

        // completed is captured by the local functions and by the preparing lambda. It counts only
        // frames already moved into the output folder. Run percent is completed / FrameCount, so 3
        // of 120 frames gives 2.5.
        int completed = 0;
        void ReportRunProgress(string stage, string? detail)
        {
            reportProgress?.Invoke(new TurntableRenderProgress(
                completed, animation.FrameCount,
                (completed / (double)animation.FrameCount) * 100d,
                stage, detail ?? string.Empty));
        }

        // The export and every frame read this one snapshot. The trial watermark capture and the
        // HDRI ground-projection freeze are applied to it before prepareRender runs.
        BlenderRenderSettings snapshotSettings = renderSettings.ResolvedCopy();
        RenderLicensePolicy.CaptureTrialWatermark(snapshotSettings);
        snapshotSettings.FreezeHdriGroundProjection();
        try
        {
            ReportRunProgress("Preparing", null);
            // Preparation progress passes the delegate's own percent straight through under the
            // "Preparing" stage, with the frame count still at zero.
            BlenderPreparedRender prepared = prepareRender(snapshotSettings, (percent, detail) =>
                reportProgress?.Invoke(new TurntableRenderProgress(completed, animation.FrameCount, percent, "Preparing", detail)),
                cancellationToken,
                workDirectory);

            BlenderRenderJob job = prepared.Job;
            // Previews and .blend saving are switched off for the whole run, overriding the job's
            // defaults of true.
            job.ProgressivePreviews = false;
            job.SaveBlendFile = false;
            job.NormalizedDiffuseHdriFilePath = null;
            job.TurntableAxis = animation.Axis;
            // Post-processing is applied only when a non-blank preset JSON exists. The
            // post-process cache is also kept for SeparatedLayers, because SaveFrameAsync reads
            // the .postprocess.json manifest that sits beside the rendered image.
            bool applyPostProcess = !string.IsNullOrWhiteSpace(snapshotSettings.PostProcessSettingsJson);
            job.CachePostProcess = applyPostProcess || animation.OutputMode == TurntableOutputMode.SeparatedLayers;
            job.CacheProductionPasses = animation.OutputMode == TurntableOutputMode.SeparatedLayers;
            // Every sample renders to this one fixed Frame.png. It is therefore deleted before
            // each sample, and anything kept is copied elsewhere before the next render.
            job.ImageFilePath = Path.Combine(workDirectory, "Frame.png");

            ReportRunProgress("Rendering", null);
            for (int index = 0; index < animation.FrameCount; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                int currentFrame = index + 1;
                // maximumFramePercent only ever grows, so a late or lower report from any stage
                // cannot move the frame's progress backwards.
                double maximumFramePercent = 0d;
                string device = "Selecting device...";
                // A new lock is created for each frame; it serialises updates to device and
                // maximumFramePercent together with the progress callback.
                object progressLock = new();
                List<string> temporalPaths = new(temporalSamples);
                string? temporalCompositePath = null;
                void ReportFrameProgress(double overallFramePercent, string detail, string? reportedDevice)
                {
                    lock (progressLock)
                    {
                        if (reportedDevice != null)
                        {
                            device = reportedDevice;
                        }

                        maximumFramePercent = Math.Max(maximumFramePercent, Math.Clamp(overallFramePercent, 0d, 100d));
                        // For the third frame (index 2) of 10 with the frame at 50%, the run
                        // percent is (2 + 0.5) / 10 * 100 = 25.
                        double percent = ((index + maximumFramePercent / 100d) / animation.FrameCount) * 100d;
                        reportProgress?.Invoke(new TurntableRenderProgress(
                            completed, animation.FrameCount, percent, "Rendering",
                            $"Frame {currentFrame}/{animation.FrameCount} — {detail}", device));
                    }
                }

                try
                {
                    for (int sampleIndex = 0; sampleIndex < temporalSamples; sampleIndex++)
                    {
                        int currentSample = sampleIndex + 1;
                        void ReportSampleProgress(double samplePercent, string detail, string? reportedDevice)
                        {
                            // A sample's percent is scaled into its slice of the frame. With 4
                            // samples, sampleIndex 1 at 50% gives (1 + 0.5) / 4 * 100 = 37.5% of
                            // the frame.
                            ReportFrameProgress(
                                ((sampleIndex + Math.Clamp(samplePercent, 0d, 100d) / 100d) / temporalSamples) * 100d,
                                temporalSamples > 1 ? $"Shutter sample {currentSample}/{temporalSamples} — {detail}" : detail,
                                reportedDevice);
                        }

                        // The angle depends on both the frame index and the shutter sample, so
                        // samples spread the motion within one frame.
                        job.TurntableAngleDegrees = animation.AngleForTemporalSample(index, sampleIndex);
                        // Stale outputs are removed first, so the existence and length check below
                        // can only pass for an image this sample actually wrote.
                        File.Delete(job.ImageFilePath);
                        File.Delete(Path.Combine(workDirectory, "Composited.png"));

                        // The job file is rewritten before each sample because the angle has
                        // changed, and the Blender side reads the file named in each command.
                        WriteCrLfText(prepared.JobFilePath, JsonSerializer.Serialize(job,
                            new JsonSerializerOptions { WriteIndented = true }) + "\n");
                        ReportSampleProgress(0d,
                            $"Starting frame {currentFrame}/{animation.FrameCount} — {job.TurntableAngleDegrees:0.##}°", null);
                        // Detailed progress comes through the last callback as OverallPercent and
                        // "Stage: Detail". The simpler callback covers plain percent reports.
                        await RenderWithPersistentSessionAsync(
                            prepared.BlenderFilePath,
                            prepared.JobFilePath,
                            (percent, detail) => ReportSampleProgress(percent, detail, null),
                            null,
                            cancellationToken,
                            "render",
                            progress => ReportSampleProgress(progress.OverallPercent, progress.Stage + ": " + progress.Detail, null));

                        string renderedPath = job.ImageFilePath;
                        // A missing file or a zero-byte file both count as a failed sample and
                        // abort the run.
                        if (!File.Exists(renderedPath) || new FileInfo(renderedPath).Length == 0)
                        {
                            throw new IOException(
                                $"Shutter sample {currentSample} for frame {currentFrame} did not produce a rendered image.");
                        }

                        cancellationToken.ThrowIfCancellationRequested();
                        // Post-processing reads the cache manifest written beside Frame.png and
                        // applies its Defaults. It writes Composited.png, looks for the watermark
                        // script next to the capture script, and runs as the "postprocess" command
                        // in Blender.
                        if (applyPostProcess)
                        {
                            ReportSampleProgress(95d, "Applying the selected post-process preset...", null);
                            string cachePath = Path.ChangeExtension(renderedPath, ".postprocess.json");
                            BlenderPostProcessCache cache = JsonSerializer.Deserialize<BlenderPostProcessCache>(
                                File.ReadAllText(cachePath))!;
                            renderedPath = Path.Combine(workDirectory, "Composited.png");
                            string postProcessPath = Path.Combine(workDirectory, "PostProcess.json");
                            WriteCrLfText(postProcessPath, JsonSerializer.Serialize(new BlenderPostProcessJob
                            {
                                ManifestPath = cachePath,
                                Settings = cache.Defaults,
                                ImageFilePath = renderedPath,
                                WatermarkScript = Path.Combine(
                                    Path.GetDirectoryName(job.CaptureScript)!,
                                    "trial_watermark.py")
                            }) + "\n");
                            await RenderWithPersistentSessionAsync(
                                prepared.BlenderFilePath, postProcessPath, null, null, cancellationToken, "postprocess");
                        }
                        else if (prepared.Settings.AmbientOcclusionOnly ||
                                 (!prepared.Settings.GroundPlaneEnabled &&
                                  prepared.Settings.BackgroundMode != BlenderBackgroundMode.Hdri))
                        {
                            ApplyBackground(renderedPath, prepared.Settings);
                        }

                        // With one sample the rendered file is used where it lies. With more, each
                        // result is copied to a name like Temporal_000003_02.png, because
                        // Frame.png and Composited.png are overwritten by the next sample.
                        if (temporalSamples == 1)
                        {
                            temporalPaths.Add(renderedPath);
                        }
                        else
                        {
                            string prepassPath = Path.Combine(
                                workDirectory,
                                $"Temporal_{currentFrame:D6}_{currentSample:D2}.png");
                            File.Copy(renderedPath, prepassPath, overwrite: true);
                            temporalPaths.Add(prepassPath);
                        }
                    }

                    cancellationToken.ThrowIfCancellationRequested();
                    // A single sample is used as is. Two or more are blended by the accumulator
                    // into one TemporalComposite file.
                    string completedRenderPath = temporalPaths[0];
                    if (temporalPaths.Count > 1)
                    {
                        ReportFrameProgress(98d, $"Accumulating {temporalPaths.Count} linear shutter samples...", null);
                        temporalCompositePath = Path.Combine(workDirectory, $"TemporalComposite_{currentFrame:D6}.png");
                        await TurntableTemporalAccumulator.BlendPngsAsync(
                            temporalPaths, temporalCompositePath, cancellationToken);
                        completedRenderPath = temporalCompositePath;
                    }

                    string destination = Path.Combine(directory, TurntableRenderSettings.FrameFileName(index));
                    string completedPath = Path.Combine(workDirectory, "CompletedFrame.png");
                    // The frame is finished under _work and then moved, so the output folder gains
                    // only complete files. Because overwrite is false, an existing frame file
                    // makes the move throw instead of being replaced.
                    File.Copy(completedRenderPath, completedPath, overwrite: true);
                    // The PNG is marked here only on the non-post-process path; the post-process
                    // job was given the watermark script instead.
                    if (!applyPostProcess)
                    {
                        TrialRenderOutput.MarkPng(
                            completedPath,
                            RenderLicensePolicy.CaptureTrialWatermark(snapshotSettings));
                    }
                    File.Move(completedPath, destination, overwrite: false);
                    // The layers come from the manifest beside the last render of Frame.png, which
                    // is also the frame's only sample, given the check at the start.
                    if (animation.OutputMode == TurntableOutputMode.SeparatedLayers)
                    {
                        ReportFrameProgress(98d, "Preserving separated render layers...", null);
                        await TurntableLayerSequence.SaveFrameAsync(
                            Path.ChangeExtension(job.ImageFilePath, ".postprocess.json"),
                            destination, cancellationToken);
                    }
                    // completed rises only after the frame has been moved, so a cancelled run
                    // leaves frames 1..completed with no gaps.
                    completed++;
                    ReportRunProgress(completed == animation.FrameCount ? "Complete" : "Rendering", null);
                    ReportFrameProgress(100d, $"Saved frame {completed}/{animation.FrameCount}", null);
                    frameCompleted?.Invoke(destination, completed);
                }
                finally
                {
                    // Sample copies and the composite are removed. Any path equal to
                    // job.ImageFilePath is kept, so the latest Frame.png stays in _work.
                    foreach (string path in temporalPaths)
                    {
                        if (!string.Equals(path, job.ImageFilePath, StringComparison.OrdinalIgnoreCase))
                        {
                            TryDeleteFile(path);
                        }
                    }

                    // TryDeleteFile ignores null, which covers frames that were never blended.
                    TryDeleteFile(temporalCompositePath);
                }
            }

            return directory;
        }
        catch (Exception ex)
        {
            // If the progress callback throws here, that error is dropped so the bare throw below
            // rethrows the original exception with its stack.
            try
            {
                ReportRunProgress(ex is OperationCanceledException ? "Cancelled" : "Failed", ex.Message);
            }
            catch (Exception)
            {
                // Preserve the original render exception if the progress presenter is no longer available.
            }
            throw;
        }
    }

    /// <summary>
    /// A blank or null path is a no-op, and every delete failure is swallowed, so cleanup cannot
    /// turn a saved frame into an error.
    /// </summary>
    private static void TryDeleteFile(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            File.Delete(path);
        }
        catch (Exception)
        {
            // A leftover hidden work file should not discard a completed render.
        }
    }

    /// <summary>
    /// A static list of sessions and the lock object that goes with it, shared across the whole
    /// class.
    /// </summary>
    private static readonly object RenderSessionsLock = new();
    private static readonly List<BlenderRenderSession> renderSessions = new();

    /// <summary>
    /// Wraps one Blender process run in background mode with a Python script. The process takes
    /// JSON command lines on stdin, prints progress and result lines on stdout, and is drained on
    /// stderr for the lifetime of the session.
    /// </summary>
    private sealed class BlenderRenderSession : IDisposable
    {
        /// <summary>
        /// The cap on the stderr diagnostics buffer, in characters; older text is trimmed first.
        /// </summary>
        private const int MaximumDiagnosticLength = 65536;
        private readonly Process process;
        /// <summary>
        /// The three active fields are set for the duration of one RenderAsync call and cleared in
        /// its finally block. The stderr drain loop reads them from its own task.
        /// </summary>
        private Action<int, string>? activeProgressReporter;
        private Action<BlenderRenderProgress>? activeDetailedProgressReporter;
        private BlenderProgressTracker? activeProgressTracker;
        /// <summary>
        /// These are ints so they can be switched with Interlocked and Volatile: disposed becomes 1
        /// once, and inUse is a 0/1 ownership flag.
        /// </summary>
        private int disposed;
        private int inUse;
        private readonly object diagnosticLock = new();
        private readonly StringBuilder standardError = new();

        private BlenderRenderSession(Process process, string blenderFilePath)
        {
            this.process = process;
            BlenderFilePath = blenderFilePath;
            // stderr is read from construction onward, so a full pipe cannot block Blender. The
            // task is discarded and ends when the stream closes.
            _ = DrainStandardErrorAsync();
        }

        public string BlenderFilePath { get; }

        public bool IsRunning
        {
            get
            {
                try
                {
                    // HasExited throws InvalidOperationException when no process is associated,
                    // which is treated as not running.
                    return Volatile.Read(ref disposed) == 0 && !process.HasExited;
                }
                catch (InvalidOperationException)
                {
                    return false;
                }
            }
        }

        public bool TryAcquire()
        {
            // Only one caller can move inUse from 0 to 1. The others get false until Release sets
            // it back to 0.
            return IsRunning && Interlocked.CompareExchange(ref inUse, 1, 0) == 0;
        }

        public void Release()
        {
            Volatile.Write(ref inUse, 0);
        }

        public static async Task<BlenderRenderSession> StartAsync(
            string blenderFilePath,
            string workingDirectory,
            string scriptFilePath,
            CancellationToken cancellationToken)
        {
            // All three streams are redirected: stdin carries commands and stdout carries ready,
            // progress and result lines.
            ProcessStartInfo startInfo = new()
            {
                FileName = blenderFilePath,
                WorkingDirectory = workingDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            startInfo.ArgumentList.Add("--background");
            startInfo.ArgumentList.Add("--log");
            startInfo.ArgumentList.Add("render");
            startInfo.ArgumentList.Add("--log-level");
            startInfo.ArgumentList.Add("info");
            startInfo.ArgumentList.Add("--python");
            startInfo.ArgumentList.Add(scriptFilePath);

            Process process = new() { StartInfo = startInfo };
            if (!process.Start())
            {
                process.Dispose();
                throw new InvalidOperationException("Unable to start Blender.");
            }

            BlenderRenderSession session = new(process, blenderFilePath);
            try
            {
                // StartAsync returns a session only after the script prints its ready line. If
                // that wait fails or is cancelled, the session is disposed, which shuts the
                // process down.
                await session.WaitUntilReadyAsync(cancellationToken);
                return session;
            }
            catch
            {
                session.Dispose();
                throw;
            }
        }

        public async Task RenderAsync(
            string jobFilePath,
            Action<int, string>? reportProgress,
            Action<string, int>? reportPreview,
            CancellationToken cancellationToken,
            string commandName = "render",
            Action<BlenderRenderProgress>? reportDetailedProgress = null)
        {
            if (!IsRunning)
            {
                throw CreateUnavailableException();
            }

            // Each command gets a fresh request id. Result lines carrying any other id, such as
            // one left over from an earlier request, are skipped.
            string requestId = Guid.NewGuid().ToString("N");
            string command = JsonSerializer.Serialize(new BlenderSessionCommand
            {
                Command = commandName,
                RequestId = requestId,
                JobFilePath = jobFilePath
            });
            activeProgressReporter = reportProgress;
            activeDetailedProgressReporter = reportDetailedProgress;
            activeProgressTracker = new BlenderProgressTracker();
            try
            {
                using CancellationTokenRegistration cancellationRegistration =
                    cancellationToken.Register(() => RequestProcessTermination(process));
                await process.StandardInput.WriteLineAsync(command).WaitAsync(cancellationToken);
                await process.StandardInput.FlushAsync().WaitAsync(cancellationToken);

                BlenderSessionResponse? response;
                while (true)
                {
                    string? line = await ReadStandardOutputLineAsync(cancellationToken);
                    // A null line means stdout has closed. The resulting exception includes the
                    // tail of stderr.
                    if (line == null)
                    {
                        throw CreateUnavailableException();
                    }

                    // Every line is offered to the preview and progress parsers before the
                    // result-prefix check, so progress lines are never lost.
                    ReportPreviewFromLine(line, reportPreview);
                    ReportRenderProgressLine(line);
                    if (!line.StartsWith(RenderSessionResultPrefix, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    string payload = line.Substring(RenderSessionResultPrefix.Length);
                    try
                    {
                        response = JsonSerializer.Deserialize<BlenderSessionResponse>(payload);
                    }
                    catch (JsonException ex)
                    {
                        throw new InvalidOperationException("Blender returned an invalid render-session response.", ex);
                    }

                    if (response != null && string.Equals(response.RequestId, requestId, StringComparison.Ordinal))
                    {
                        break;
                    }
                }

                // The loop above exits only with a non-null response whose id matches, so response
                // is set at this point.
                if (!response.Success)
                {
                    throw new BlenderRenderCommandException(
                        string.IsNullOrWhiteSpace(response.Error)
                            ? "Blender could not render the updated scene."
                            : response.Error);
                }
            }
            finally
            {
                // Clearing the reporters stops stderr lines that arrive after the command from
                // reaching callbacks that no longer apply.
                activeProgressReporter = null;
                activeDetailedProgressReporter = null;
                activeProgressTracker = null;
            }
        }

        private async Task WaitUntilReadyAsync(CancellationToken cancellationToken)
        {
            using CancellationTokenRegistration cancellationRegistration =
                cancellationToken.Register(() => RequestProcessTermination(process));
            while (true)
            {
                // Lines printed before the ready prefix are read and ignored; end of stream means
                // Blender exited during startup.
                string? line = await ReadStandardOutputLineAsync(cancellationToken);
                if (line == null)
                {
                    throw CreateUnavailableException();
                }

                if (line.StartsWith(RenderSessionReadyPrefix, StringComparison.Ordinal))
                {
                    return;
                }
            }
        }

        private async Task<string?> ReadStandardOutputLineAsync(CancellationToken cancellationToken)
        {
            // WaitAsync ends only the wait; the underlying ReadLineAsync keeps running.
            return await process.StandardOutput.ReadLineAsync().WaitAsync(cancellationToken);
        }

        private void ReportRenderProgressLine(string line)
        {
            // Between commands the tracker is null, so lines produce no progress.
            BlenderRenderProgress? progress = activeProgressTracker?.ConsumeLine(line);
            if (progress == null)
            {
                return;
            }

            // The detailed reporter is preferred. Otherwise progress is flattened to a percent and
            // "Stage: Detail".
            Action<BlenderRenderProgress>? detailedReporter = activeDetailedProgressReporter;
            if (detailedReporter != null)
            {
                detailedReporter(progress);
                return;
            }

            activeProgressReporter?.Invoke(progress.OverallPercent, progress.Stage + ": " + progress.Detail);
        }

        private async Task DrainStandardErrorAsync()
        {
            try
            {
                string? line;
                while ((line = await process.StandardError.ReadLineAsync()) != null)
                {
                    ReportRenderProgressLine(line);
                    lock (diagnosticLock)
                    {
                        standardError.AppendLine(line);
                        if (standardError.Length > MaximumDiagnosticLength)
                        {
                            // Trimming from the front keeps the newest 65536 characters.
                            standardError.Remove(0, standardError.Length - MaximumDiagnosticLength);
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
            {
            }
        }

        private InvalidOperationException CreateUnavailableException()
        {
            string diagnostics;
            lock (diagnosticLock)
            {
                // Only the last 4000 characters of stderr are attached to the message.
                diagnostics = Tail(standardError.ToString(), 4000);
            }

            string message = "The persistent Blender render session ended unexpectedly.";
            if (!string.IsNullOrWhiteSpace(diagnostics))
            {
                message = message + " " + diagnostics;
            }

            return new InvalidOperationException(message);
        }

        public void Dispose()
        {
            // Exchange makes Dispose run at most once, even when it is called concurrently.
            if (Interlocked.Exchange(ref disposed, 1) != 0)
            {
                return;
            }

            try
            {
                if (!process.HasExited)
                {
                    // A live process first gets a shutdown command and 1.5 s to exit. After that
                    // it is killed and given another 1.5 s. Pipe or process errors also lead to a
                    // kill, and the Process object is always disposed.
                    BlenderSessionCommand shutdown = new()
                    {
                        Command = "shutdown",
                        RequestId = Guid.NewGuid().ToString("N")
                    };
                    string command = JsonSerializer.Serialize(shutdown);
                    process.StandardInput.WriteLine(command);
                    process.StandardInput.Flush();
                    if (!process.WaitForExit(1500))
                    {
                        TryKillProcess(process);
                        process.WaitForExit(1500);
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidOperationException || ex is Win32Exception)
            {
                TryKillProcess(process);
            }
            finally
            {
                process.Dispose();
            }
        }
    }

    /// <summary>
    /// Marks failures that Blender itself reported in a result line, as distinct from the session
    /// ending.
    /// </summary>
    private sealed class BlenderRenderCommandException : InvalidOperationException
    {
        public BlenderRenderCommandException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// The stdin command line. Command is "render", "postprocess" or "shutdown", RequestId ties the
    /// result back to it, and JobFilePath is omitted for shutdown.
    /// </summary>
    private sealed class BlenderSessionCommand
    {
        public string? Command { get; set; }

        public string? RequestId { get; set; }

        public string? JobFilePath { get; set; }
    }

    /// <summary>
    /// A result line's payload after the result prefix; Error is replaced by a generic message when
    /// it is blank.
    /// </summary>
    private sealed class BlenderSessionResponse
    {
        public string? RequestId { get; set; }

        public bool Success { get; set; }

        public string? Error { get; set; }
    }

    /// <summary>
    /// Serialized indented to the job file before each sample. ProgressivePreviews and
    /// SaveBlendFile default to true and TurntableAxis to "Z"; the turntable run sets all three.
    /// </summary>
    private sealed class BlenderRenderJob
    {
        public bool TrialWatermark { get; set; }

        public string? CapturePreset { get; set; }

        public string? CapturePython { get; set; }

        public string? CaptureScript { get; set; }

        public string? HiddenEdges { get; set; }

        public string? VisibleEdges { get; set; }

        public string? Silhouettes { get; set; }

        public string? CrossHatch { get; set; }

        public string? RenderEngineId { get; set; }

        public string? SceneFilePath { get; set; }

        public string? HdriFilePath { get; set; }

        public string? SourceHdriFilePath { get; set; }

        public string? NormalizedDiffuseHdriFilePath { get; set; }

        public string? ImageFilePath { get; set; }

        public string? LinearImageFilePath { get; set; }

        public bool CachePostProcess { get; set; }

        public bool CacheProductionPasses { get; set; }

        public double TurntableAngleDegrees { get; set; }

        public BlenderPostProcessSettings? PostProcessDefaults { get; set; }

        public string? BlendFilePath { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }

        public int Samples { get; set; }

        public int CyclesDiffuseBounces { get; set; }

        public bool ContactOcclusionEnabled { get; set; }

        public bool AmbientOcclusionOnly { get; set; }

        public double ContactOcclusionStrength { get; set; }

        public double ContactOcclusionDistancePercent { get; set; }

        public bool UseDenoising { get; set; }

        public double ExposurePercent { get; set; }

        public string? ViewTransform { get; set; }

        public string? AgxLook { get; set; }

        public bool TransparentBackground { get; set; }

        public double[]? HdriGroundProjection { get; set; }

        public double HdriRotationDegrees { get; set; }

        public double HdriTiltDegrees { get; set; }

        public double HdriStrength { get; set; }

        public double HdriDiffusePercentile { get; set; }

        public bool CameraIsPerspective { get; set; }

        public double CameraHorizontalFieldOfViewDegrees { get; set; }

        public double CameraOrthographicWidth { get; set; }

        public double[]? CameraMatrix { get; set; }

        public bool GroundPlaneEnabled { get; set; }

        public bool GroundWorldXY { get; set; }

        public double GroundOffsetPercent { get; set; }

        public double[]? GroundNormal { get; set; }

        public string? BackgroundImagePath { get; set; }

        public double GroundReflectivity { get; set; }

        public bool ProgressivePreviews { get; set; } = true;

        public bool SaveBlendFile { get; set; } = true;

        public string TurntableAxis { get; set; } = "Z";

        public double HdriBackgroundZoomPercent { get; set; } = 100d;
    }

    /// <summary>
    /// The payload shape for a Blender version string and its list of render engines.
    /// </summary>
    private sealed class BlenderRenderEngineDiscoveryPayload
    {
        public string? Version { get; set; }

        public List<BlenderRenderEngineInfo>? Engines { get; set; }
    }

}
