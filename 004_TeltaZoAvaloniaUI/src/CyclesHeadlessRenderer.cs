/*
 * Renders a scene through a separate Cycles host process and turns its raw EXR output into a
 * finished PNG. RenderAsync writes a scene snapshot into a private temp folder and starts the host
 * with a freshly named pipe. It then reads length-prefixed JSON events from that pipe: progress
 * events go straight to the callbacks, preview events pass through a one-slot channel to a
 * background task that post-processes them, and "done" ends the loop. The final Foreground.exr is
 * then validated and the host's exit code checked. ComposeRawAsync builds a post-processing
 * manifest for the image and runs the standalone compositor on it. The finally block kills the
 * host if it is still running and deletes the temp folder, so the result is first copied into a
 * folder of its own.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI;

internal static class CyclesHeadlessRenderer
{
    /// <summary>
    /// An explicit VPGA_CYCLES_HOST setting takes priority, and if it names a missing file the
    /// search stops with an error instead of falling back. Otherwise the first candidate that
    /// exists is used, checked in the order listed.
    /// </summary>
    internal static string FindHost()
    {
        var configured = Environment.GetEnvironmentVariable("VPGA_CYCLES_HOST");
        if (!string.IsNullOrWhiteSpace(configured))
        {
            if (File.Exists(configured)) return Path.GetFullPath(configured);
            throw new FileNotFoundException("VPGA_CYCLES_HOST does not point to an executable.", configured);
        }
        var file = OperatingSystem.IsWindows() ? "CyclesHeadlessHost.exe" : "CyclesHeadlessHost";
        string[] candidates =
        [
            Path.Combine(AppContext.BaseDirectory, "PowerSurfaceExtraFiles", "CyclesRuntime", file),
            Path.Combine(Path.GetDirectoryName(typeof(CyclesHeadlessRenderer).Assembly.Location)!, "PowerSurfaceExtraFiles", "CyclesRuntime", file),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Projects", "cycles", "install", file)
        ];
        foreach (var candidate in candidates)
            if (File.Exists(candidate)) return candidate;
        throw new FileNotFoundException("CyclesHeadlessHost was not found. Build the direct Cycles host or set VPGA_CYCLES_HOST.");
    }

    internal static async Task<BlenderRenderResult> RenderAsync(
        BlenderRenderSettings settings, Action<int, string?> reportProgress,
        Action<string, int> reportPreview, CancellationToken token, Action<BlenderRenderProgress>? reportDetailedProgress = null)
    {
        token.ThrowIfCancellationRequested();
        // Ambient-occlusion-only renders use the AO sample count, raised to at least 1; the same
        // count is later passed to the final composition.
        var renderingSamples = settings.AmbientOcclusionOnly ? Math.Max(settings.AmbientOcclusionSamples, 1) : settings.Samples;
        // Progress from building the snapshot is reported at a fixed 2%.
        var snapshot = CyclesSceneSnapshot.Create(settings, renderingSamples, text => reportProgress?.Invoke(2, text));
        // A random folder per render keeps concurrent renders from overwriting each other's EXR
        // files; the finally block deletes it.
        var assetDirectory = Path.Combine(Path.GetTempPath(), "PowerSurfacingRender", Path.GetRandomFileName());
        Directory.CreateDirectory(assetDirectory);
        Process? process = null;
        try
        {
            // The snapshot is written on the thread pool so the caller is not blocked by file
            // output; the token can stop it.
            await Task.Run(() => snapshot.Write(assetDirectory, token), token);
            var host = FindHost();
            // A new GUID per render keeps pipe names from colliding between renders.
            var pipeName = "VPGACycles_" + Guid.NewGuid().ToString("N");
            using var server = new Teltazo.Rendering.CyclesEventServer(pipeName);
            var startInfo = new ProcessStartInfo(host)
            { WorkingDirectory = Path.GetDirectoryName(host)!, UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true, CreateNoWindow = true };
            // The pipe name and the scene folder (scene.xml, geometry.bin, ...; the host writes
            // Foreground.exr there) go both on the command line and in the environment, so the
            // host can pick them up either way.
            startInfo.ArgumentList.Add(pipeName);
            startInfo.ArgumentList.Add(assetDirectory);
            startInfo.Environment[Teltazo.Rendering.CyclesEventServer.PipeNameEnvironmentVariable] = pipeName;
            startInfo.Environment[Teltazo.Rendering.CyclesEventServer.SceneDirectoryEnvironmentVariable] = assetDirectory;
            startInfo.Environment[Teltazo.Rendering.CyclesEventServer.PipeTransportEnvironmentVariable] = "1";
            process = new Process { StartInfo = startInfo };
            process.Start();
            // The host gets 30 seconds to connect to the pipe.
            var connectTask = server.WaitForClientAsync(30000, token);
            var exitTask = process.WaitForExitAsync(token);
            // Both redirected output streams are drained from the start, since a process writing
            // to a full, unread redirected pipe blocks.
            var stderrTask = process.StandardError.ReadToEndAsync(token);
            var stdoutTask = process.StandardOutput.ReadToEndAsync(token);
            var completed = await Task.WhenAny(connectTask, exitTask);
            // If the host exits before connecting, its stderr text becomes the error message.
            if (completed == exitTask) throw new InvalidOperationException(await stderrTask);
            var eventStream = await connectTask;

            var raw = Path.Combine(assetDirectory, "Foreground.exr");
            // With one slot and DropOldest, only the newest preview waits, so slow compositing
            // skips stale previews instead of queuing them and TryWrite does not wait.
            var previews = Channel.CreateBounded<(string Path, int Samples)>(new BoundedChannelOptions(1) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true, SingleWriter = true });
            var hiddenEdges = Path.Combine(assetDirectory, "HiddenEdges.exr");
            // Preview composition runs alongside the event loop; a preview that fails is skipped,
            // and cancellation ends the task without an error.
            var previewTask = Task.Run(async () =>
            {
                await foreach (var preview in previews.Reader.ReadAllAsync(token))
                {
                    try
                    {
                        var previewPath = await ComposeRawAsync(preview.Path, preview.Samples, true);
                        token.ThrowIfCancellationRequested();
                        reportPreview?.Invoke(previewPath, preview.Samples);
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
                    catch { }
                }
            }, token);
            // Each event must carry a string "Type", and unknown types are skipped. A "cancelled"
            // event throws when the caller's token is cancelled; otherwise it ends the loop just
            // as "done" does and leads to the same output checks.
            while (true)
            {
                var message = await ReadMessage(eventStream, token);
                var root = message.RootElement;
                token.ThrowIfCancellationRequested();
                var type = root.GetProperty("Type").GetString();
                // Progress events must contain Percent and Text; detailed events may carry a null
                // Percent and may omit Device.
                if (type == "progress") reportProgress(root.GetProperty("Percent").GetInt32(), root.GetProperty("Text").GetString());
                else if (type == "detailed-progress") reportDetailedProgress?.Invoke(new(root.GetProperty("OverallPercent").GetInt32(), root.GetProperty("Pass").GetString() ?? "", root.GetProperty("Detail").GetString() ?? "", root.GetProperty("Percent").ValueKind == JsonValueKind.Null ? null : root.GetProperty("Percent").GetDouble(), root.TryGetProperty("Device", out var device) ? device.GetString() : null));
                else if (type == "preview") previews.Writer.TryWrite((root.GetProperty("Path").GetString()!, root.GetProperty("Samples").GetInt32()));
                else if (type == "done") break;
                else if (type == "cancelled") { token.ThrowIfCancellationRequested(); break; }
            }
            // The raw foreground must pass as a complete frame before the preview channel is
            // closed and the host is awaited.
            var frame = BlenderRenderRecovery.ValidateCompleteSystemFrame(raw);
            // Completing the writer lets ReadAllAsync finish once the slot is empty; the wait
            // after it is capped at 3 seconds, and a timeout or error there is ignored.
            previews.Writer.TryComplete();
            try { await previewTask.WaitAsync(TimeSpan.FromSeconds(3)); } catch { }
            await process.WaitForExitAsync(token);
            var stderr = await stderrTask;
            var stdout = await stdoutTask;
            // A nonzero exit code fails the render with stderr as the message, even after a "done"
            // event.
            if (process.ExitCode != 0) throw new InvalidOperationException(stderr);
            reportProgress(99, "Exact Cycles post-processing");
            // The final pass is composed with denoising and, for non-production capture presets,
            // with the capture EXR.
            var output = await ComposeRawAsync(raw, renderingSamples, false);
            // The asset folder is deleted below, so the finished image is kept in a folder of its
            // own.
            var kept = Path.Combine(Path.GetTempPath(), "PowerSurfacingRender", "Cycles_" + Guid.NewGuid().ToString("N"), "Render.png");
            Directory.CreateDirectory(Path.GetDirectoryName(kept)!);
            // The folder name is a new GUID, so File.Copy without overwrite never meets an
            // existing file.
            File.Copy(output, kept);
            return new(kept, stdout, stderr);

            // Shared by previews and the final frame. It lists the pass files found in the asset
            // folder in a JSON manifest beside the raw image and runs the post-processor on that
            // manifest. The result is copied to the raw path with a .png extension, e.g.
            // Foreground.exr becomes Foreground.png.
            async Task<string> ComposeRawAsync(string raw, int samples, bool preview)
            {
                var defaults = BlenderPostProcessSettings.FromRenderSettings(settings);
                var capturePath = Path.Combine(assetDirectory, "Capture.exr");
                // Ambient-occlusion-only output keeps only the AO layer, with base render and
                // ground reflections switched off.
                if (settings.AmbientOcclusionOnly) { defaults.BaseRenderEnabled = false; defaults.AmbientOcclusionEnabled = true; defaults.GroundReflectionsEnabled = false; }
                // Only when the post-process defaults have no background (mode 0) and the scene is
                // not HDRI-lit is the scene background carried over. Image maps to 2,
                // VerticalGradient to 3 and anything else to 1, with the gradient's top color or
                // the solid color as BackgroundTop.
                if (defaults.BackgroundMode == 0 && settings.BackgroundMode != BlenderBackgroundMode.Hdri)
                {
                    defaults.BackgroundMode = settings.BackgroundMode == BlenderBackgroundMode.Image ? 2 : settings.BackgroundMode == BlenderBackgroundMode.VerticalGradient ? 3 : 1;
                    defaults.BackgroundImagePath = settings.BackgroundImagePath;
                    defaults.BackgroundTop = settings.BackgroundMode == BlenderBackgroundMode.VerticalGradient ? [settings.GradientTopRed, settings.GradientTopGreen, settings.GradientTopBlue] : [settings.BackgroundRed, settings.BackgroundGreen, settings.BackgroundBlue];
                }
                // Previews and the Production preset never use the capture file, and the file must
                // also exist on disk.
                var hasCaptureFile = !preview && settings.CapturePreset != RenderCapturePreset.Production && File.Exists(capturePath);
                var cache = new BlenderPostProcessCache
                {
                    ShadedEdges = AssetPath("ShadedEdges"), ShadedVertices = AssetPath("ShadedVertices"),
                    ShadedEdgesDepth = AssetPath("ShadedEdges_depth"), ShadedVerticesDepth = AssetPath("ShadedVertices_depth"),
                    TrialWatermark = RenderLicensePolicy.CaptureTrialWatermark(settings),
                    CapturePreset = settings.CapturePreset.ToString(),
                    CaptureEngine = "CYCLES_DIRECT"
                };
                cache.CaptureFile = hasCaptureFile ? capturePath : null;
                cache.CaptureComplete = hasCaptureFile;
                cache.Renderer = "Direct Cycles";
                cache.OutputPreset = settings.CapturePreset.ToString();
                cache.MultilayerExr = hasCaptureFile ? capturePath : null;
                cache.RenderPasses = hasCaptureFile ? RenderCapturePassCatalog.Create("CYCLES_DIRECT", settings.CapturePreset, capturePath) : new List<RenderPassInfo>();
                cache.Version = 2; cache.PostProcessBackend = "Standalone";
                // Previews skip denoising; the final frame uses it.
                cache.UseDenoising = !preview; cache.Width = settings.Width; cache.Height = settings.Height; cache.Samples = samples;
                cache.Foreground = raw; cache.LightingRaw = raw;
                // Diffuse and specular layers are looked up as the raw path's stem plus
                // "_diffuse.exr" or "_specular.exr", and are null when absent.
                cache.Diffuse = File.Exists(Path.ChangeExtension(raw, null) + "_diffuse.exr") ? Path.ChangeExtension(raw, null) + "_diffuse.exr" : null;
                cache.Specular = File.Exists(Path.ChangeExtension(raw, null) + "_specular.exr") ? Path.ChangeExtension(raw, null) + "_specular.exr" : null;
                cache.HiddenEdges = hiddenEdges; cache.VisibleEdges = RenderHiddenEdgeOverlay.LayerPath(assetDirectory, "VisibleEdges.png");
                cache.Silhouettes = RenderHiddenEdgeOverlay.LayerPath(assetDirectory, "Silhouettes.png"); cache.CrossHatch = RenderHiddenEdgeOverlay.LayerPath(assetDirectory, "CrossHatch.png");
                // Without a separate Background.exr, the raw image itself is used as the
                // background.
                cache.Background = File.Exists(Path.Combine(assetDirectory, "Background.exr")) ? Path.Combine(assetDirectory, "Background.exr") : raw;
                cache.HdriBackground = settings.BackgroundMode == BlenderBackgroundMode.Hdri;
                cache.AmbientOcclusion = AssetPath("AmbientOcclusion"); cache.Shadows = AssetPath("Shadows");
                cache.Reflections = AssetPath("Reflections"); cache.GroundMask = AssetPath("GroundMask");
                cache.ReflectionDistance = AssetPath("ReflectionDistance"); cache.ReflectionAmbientOcclusion = AssetPath("ReflectionAmbientOcclusion");
                cache.GroundLayersInScreenSpace = true;
                cache.Defaults = defaults;
                // The manifest name follows the raw file, e.g. Foreground.postprocess.json.
                var manifestPath = Path.ChangeExtension(raw, ".postprocess.json");
                var json = JsonSerializer.Serialize(cache, new JsonSerializerOptions { WriteIndented = true });
                // Each "\n" is written as "\r\n", a final "\r\n" is appended, and the UTF-8
                // encoder writes no byte-order mark.
                await File.WriteAllTextAsync(manifestPath, json.Replace("\n", "\r\n") + "\r\n", new UTF8Encoding(false), token);
                var composited = await RenderPostProcessor.PostProcessAsync(manifestPath, defaults, null, false, token, null, true);
                var composedOutput = Path.ChangeExtension(raw, ".png");
                File.Copy(composited, composedOutput, true);
                return composedOutput;
            }

            // Optional passes resolve to null when the host did not write their EXR file.
            string? AssetPath(string name)
            {
                var path = Path.Combine(assetDirectory, name + ".exr");
                return File.Exists(path) ? path : null;
            }
        }
        finally
        {
            // Runs on success, failure and cancellation alike. A host still running is killed
            // along with its child processes, and errors from killing or from deleting the folder
            // are swallowed so they do not replace the original outcome.
            if (process != null)
            {
                try { if (!process.HasExited) process.Kill(true); } catch { }
                process.Dispose();
            }
            try { Directory.Delete(assetDirectory, true); } catch { }
        }
    }

    /// <summary>
    /// Each event is a 4-byte little-endian length followed by that many bytes of UTF-8 JSON; e.g.
    /// a prefix of 1B 00 00 00 means a 27-byte payload. Lengths under 2 or over 1 MiB are rejected,
    /// and a pipe that closes mid-message makes ReadExactlyAsync throw.
    /// </summary>
    private static async Task<JsonDocument> ReadMessage(Stream pipe, CancellationToken token)
    {
        var prefix = new byte[4]; await pipe.ReadExactlyAsync(prefix, token);
        var length = BinaryPrimitives.ReadInt32LittleEndian(prefix);
        if (length < 2 || length > 1024 * 1024) throw new InvalidDataException("Invalid Cycles event length.");
        var payload = new byte[length]; await pipe.ReadExactlyAsync(payload, token);
        return JsonDocument.Parse(payload);
    }
}
