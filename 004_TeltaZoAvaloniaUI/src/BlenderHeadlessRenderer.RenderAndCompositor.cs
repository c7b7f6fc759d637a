using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SkiaSharp;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI;

internal static partial class BlenderHeadlessRenderer
{
    /// <summary>
    /// Renders the open scene once with Blender: the visible geometry is exported as glTF, the job
    /// file is written beside it, and the persistent Blender session renders it. The returned
    /// image keeps its post-process manifest beside it, so the result window can adjust it.
    /// </summary>
    public static async Task<BlenderRenderResult> RenderAsync(
        BlenderRenderSettings settings,
        Action<int, string>? reportProgress,
        Action<string, int>? reportPreview,
        CancellationToken cancellationToken,
        Action<BlenderRenderProgress>? reportDetailedProgress = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        cancellationToken.ThrowIfCancellationRequested();
        BlenderRenderSettings snapshotSettings = settings.ResolvedCopy();
        RenderLicensePolicy.CaptureTrialWatermark(snapshotSettings);
        string directory = Path.Combine(
            Path.GetTempPath(),
            "PowerSurfacingRender",
            $"Blender_{DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture)}_{Guid.NewGuid().ToString("N")[..8]}");
        Directory.CreateDirectory(directory);
        void Report(int percent, string detail) => reportProgress?.Invoke(percent, detail);

        Report(1, "Exporting the scene for Blender...");
        BlenderPreparedRender prepared = await Task.Run(
            () => PrepareRender(snapshotSettings, Report, cancellationToken, directory), cancellationToken);
        BlenderRenderJob job = prepared.Job;
        WriteCrLfText(prepared.JobFilePath, JsonSerializer.Serialize(job,
            new JsonSerializerOptions { WriteIndented = true }) + "\n");
        await RenderWithPersistentSessionAsync(
            prepared.BlenderFilePath,
            prepared.JobFilePath,
            reportProgress,
            reportPreview,
            cancellationToken,
            "render",
            reportDetailedProgress);

        string imagePath = job.ImageFilePath!;
        // A zero-length file counts as a failed render as well as a missing one.
        if (!File.Exists(imagePath) || new FileInfo(imagePath).Length == 0)
            throw new IOException("Blender did not produce a rendered image.");
        cancellationToken.ThrowIfCancellationRequested();
        // The manifest sits beside the image ("Render.png" gives "Render.postprocess.json"), which
        // is where the result window looks for editable layers.
        string manifestPath = Path.ChangeExtension(imagePath, ".postprocess.json");
        bool applyPostProcess = !string.IsNullOrWhiteSpace(prepared.Settings.PostProcessSettingsJson) &&
                                File.Exists(manifestPath);
        if (applyPostProcess)
        {
            // The post-process step marks the composited image itself when the cache is a trial
            // one, so the PNG is not marked a second time here.
            Report(99, "Applying the selected post-process preset...");
            BlenderPostProcessSettings defaults = BlenderPostProcessSettings.FromRenderSettings(prepared.Settings);
            string composited = await RenderPostProcessor.PostProcessAsync(
                manifestPath, defaults, null, false, cancellationToken, null, true);
            File.Copy(composited, imagePath, true);
        }
        else
        {
            // Background compositing applies only when post-processing is off. Otherwise the
            // post-process step produces the final image.
            if (prepared.Settings.AmbientOcclusionOnly ||
                (!prepared.Settings.GroundPlaneEnabled &&
                 prepared.Settings.BackgroundMode != BlenderBackgroundMode.Hdri))
            {
                ApplyBackground(imagePath, prepared.Settings);
            }
            TrialRenderOutput.MarkPng(imagePath, RenderLicensePolicy.CaptureTrialWatermark(snapshotSettings));
        }
        Report(100, "Render complete");
        return new BlenderRenderResult
        {
            ImageFilePath = imagePath,
            BlendFilePath = job.BlendFilePath!,
            RenderDirectory = prepared.RenderDirectory
        };
    }

    /// <summary>
    /// Runs the Blender-side compositor for a cached render and returns the preview path. The
    /// request carries the names postprocess_job reads.
    /// </summary>
    public static async Task<string> PostProcessAsync(
        string manifestPath,
        BlenderPostProcessSettings settings,
        string? exportPath,
        bool exportBackground,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(manifestPath);
        ArgumentNullException.ThrowIfNull(settings);
        cancellationToken.ThrowIfCancellationRequested();
        manifestPath = Path.GetFullPath(manifestPath);
        string blender = FindBlenderExecutable()
            ?? throw new FileNotFoundException("Blender was not found. Install Blender or set BLENDER_EXECUTABLE to its executable path.");
        // Each request gets its own folder under Adjustments, so concurrent adjustments of one
        // render never overwrite each other's previews.
        string jobDirectory = Path.Combine(
            Path.GetDirectoryName(manifestPath)!, "Adjustments", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(jobDirectory);
        string previewPath = Path.Combine(jobDirectory, "Preview.png");
        string requestPath = Path.Combine(jobDirectory, "postprocess.json");
        BlenderPostProcessJob request = new()
        {
            ManifestPath = manifestPath,
            Settings = settings,
            ImageFilePath = previewPath,
            ExportPath = exportPath,
            ExportBackgroundPath = exportBackground && !string.IsNullOrEmpty(exportPath)
                ? Path.Combine(
                    Path.GetDirectoryName(exportPath)!,
                    Path.GetFileNameWithoutExtension(exportPath) + "_background.exr")
                : null,
            WatermarkScript = FindTrialWatermarkScript()
        };
        WriteCrLfText(requestPath, JsonSerializer.Serialize(request,
            new JsonSerializerOptions { WriteIndented = true }) + "\n");
        await RenderWithPersistentSessionAsync(
            blender, requestPath, null, null, cancellationToken, "postprocess");
        if (!File.Exists(previewPath))
            throw new InvalidOperationException("Blender post-processing did not produce an image.");
        return previewPath;
    }

    /// <summary>
    /// Builds the Blender job for one still or turntable render into renderDirectory: the scene
    /// glTF, the camera, the HDRI and every output path the script writes to.
    /// </summary>
    private static BlenderPreparedRender PrepareRender(
        BlenderRenderSettings settings,
        Action<int, string> reportProgress,
        CancellationToken cancellationToken,
        string renderDirectory)
    {
        string blender = FindBlenderExecutable()
            ?? throw new FileNotFoundException("Blender was not found. Install Blender or set BLENDER_EXECUTABLE to its executable path.");
        PlatformContext context = Global.OpenContext
            ?? throw new InvalidOperationException("Rendering requires an open document.");
        Camera camera = Global.RenderCamera
            ?? throw new InvalidOperationException("No render or active viewport camera.");
        cancellationToken.ThrowIfCancellationRequested();
        Directory.CreateDirectory(renderDirectory);

        BlenderRenderSettings resolved = RenderSceneSettings.Resolve(settings, text => reportProgress(5, text));
        string scenePath = Path.Combine(renderDirectory, "Scene.glb");
        reportProgress(8, "Exporting visible geometry...");
        GlbExporter.ExportVisibleGeometryForRender(scenePath, resolved);
        cancellationToken.ThrowIfCancellationRequested();

        bool transparent = resolved.BackgroundMode != BlenderBackgroundMode.Hdri;
        string? hdriPath = context.HDRIImage?.HDRIFIleName;
        if (!transparent && (string.IsNullOrWhiteSpace(hdriPath) || !File.Exists(hdriPath)))
            throw new FileNotFoundException("The current scene HDRI image is unavailable.", hdriPath);

        string runtime = RenderPostProcessor.FindStandaloneRuntime();
        string postProcessDirectory = Path.GetDirectoryName(RenderPostProcessor.FindStandaloneScript(runtime))!;
        (double[] matrix, double orthographicWidth) = CameraMatrix(camera, resolved.Width, resolved.Height);
        IwVector3d up = RenderCoordinateSystem.ToZUp(WorldUpVector());
        BlenderRenderJob job = new()
        {
            TrialWatermark = RenderLicensePolicy.CaptureTrialWatermark(resolved),
            CapturePreset = resolved.CapturePreset.ToString(),
            CapturePython = RenderPostProcessor.FindPythonExecutable(runtime),
            CaptureScript = Path.Combine(postProcessDirectory, "blender_capture.py"),
            RenderEngineId = resolved.RenderEngineId,
            SceneFilePath = scenePath,
            HdriFilePath = transparent ? null : Path.GetFullPath(hdriPath!),
            SourceHdriFilePath = transparent ? null : Path.GetFullPath(hdriPath!),
            NormalizedDiffuseHdriFilePath = transparent ? null : Path.Combine(renderDirectory, "Diffuse.exr"),
            ImageFilePath = Path.Combine(renderDirectory, "Render.png"),
            CachePostProcess = true,
            CacheProductionPasses = resolved.CapturePreset == RenderCapturePreset.Production,
            TurntableAngleDegrees = resolved.TurntableAngleDegrees,
            PostProcessDefaults = BlenderPostProcessSettings.FromRenderSettings(resolved),
            BlendFilePath = Path.Combine(renderDirectory, "Scene.blend"),
            Width = resolved.Width,
            Height = resolved.Height,
            Samples = resolved.AmbientOcclusionOnly ? Math.Max(1, resolved.AmbientOcclusionSamples) : resolved.Samples,
            CyclesDiffuseBounces = resolved.CyclesDiffuseBounces,
            ContactOcclusionEnabled = resolved.ContactOcclusionEnabled,
            AmbientOcclusionOnly = resolved.AmbientOcclusionOnly,
            ContactOcclusionStrength = resolved.ContactOcclusionStrength,
            ContactOcclusionDistancePercent = resolved.ContactOcclusionDistancePercent,
            UseDenoising = true,
            ExposurePercent = resolved.ExposurePercent,
            ViewTransform = resolved.ViewTransform.ToString(),
            AgxLook = resolved.AgxLook.ToString(),
            TransparentBackground = transparent,
            HdriGroundProjection = resolved.HdriGroundAnchor is { } anchor
                ? [anchor.CenterX, anchor.CenterY, anchor.GroundZ, anchor.CaptureHeight,
                   resolved.ViewportHdriGround.FloorBoundaryDegrees]
                : null,
            HdriRotationDegrees = context.HDRIImage?.MapRotation ?? 0.0,
            HdriTiltDegrees = context.HDRIImage?.MapTilt ?? 0.0,
            HdriStrength = Math.Max(0.0, context.HDRIImage?.DiffuseStrength ?? 1.0),
            HdriDiffusePercentile = resolved.HdriDiffusePercentile,
            CameraIsPerspective = camera.IsPerspectiveProjection,
            CameraHorizontalFieldOfViewDegrees = RenderCoordinateSystem.HorizontalFieldOfViewDegrees(camera),
            CameraOrthographicWidth = orthographicWidth,
            CameraMatrix = matrix,
            GroundPlaneEnabled = resolved.GroundPlaneEnabled,
            GroundWorldXY = false,
            GroundOffsetPercent = resolved.ViewportHdriGround.FloorOffsetPercent,
            GroundNormal = [up.x, up.y, up.z],
            BackgroundImagePath = transparent ? WriteBackgroundPlate(resolved, renderDirectory) : null,
            GroundReflectivity = resolved.GroundReflectivity,
            TurntableAxis = resolved.TurntableAxis,
            HdriBackgroundZoomPercent = resolved.HdriBackgroundZoomPercent
        };
        return new BlenderPreparedRender(blender, resolved, job, Path.Combine(renderDirectory, "Job.json"), renderDirectory);
    }

    /// <summary>
    /// The camera's world matrix in renderer space (Z up): columns right, up, back and the eye
    /// point, written row by row as Blender's Matrix reads them. Orthographic cameras also give
    /// the visible view width.
    /// </summary>
    private static (double[] Matrix, double OrthographicWidth) CameraMatrix(Camera camera, int width, int height)
    {
        IwVector3d right = RenderCoordinateSystem.ToZUp(camera.RightVector);
        IwVector3d up = RenderCoordinateSystem.ToZUp(camera.UpVector);
        IwVector3d back = RenderCoordinateSystem.ToZUp(camera.CameraPlacement.ZAxis);
        IwVector3d eye = RenderCoordinateSystem.ToZUp(camera.EyePoint);
        // GetWidthAndHeight gives half extents. With a horizontal sensor fit the orthographic
        // scale is the full visible width; a view narrower than the image aspect widens to keep
        // its full height.
        camera.GetWidthAndHeight(out double halfWidth, out double halfHeight);
        double aspect = width / (double)Math.Max(1, height);
        double orthographicWidth = 2.0 * Math.Max(halfWidth, halfHeight * aspect);
        double[] matrix =
        [
            right.x, up.x, back.x, eye.x,
            right.y, up.y, back.y, eye.y,
            right.z, up.z, back.z, eye.z,
            0.0, 0.0, 0.0, 1.0
        ];
        return (matrix, orthographicWidth);
    }

    private static IwVector3d WorldUpVector() => Global.EffectiveUpDirection switch
    {
        WorldUpAxis.X => new IwVector3d(1, 0, 0),
        WorldUpAxis.Y => new IwVector3d(0, 1, 0),
        WorldUpAxis.NegativeX => new IwVector3d(-1, 0, 0),
        WorldUpAxis.NegativeY => new IwVector3d(0, -1, 0),
        WorldUpAxis.NegativeZ => new IwVector3d(0, 0, -1),
        _ => new IwVector3d(0, 0, 1)
    };

    /// <summary>
    /// Writes the plate a transparent render is cached over: the chosen image, a vertical
    /// gradient or a solid colour, at the render size.
    /// </summary>
    private static string WriteBackgroundPlate(BlenderRenderSettings settings, string renderDirectory)
    {
        string path = Path.Combine(renderDirectory, "Background.png");
        using SKBitmap plate = CreateBackground(settings, settings.Width, settings.Height);
        using SKData data = plate.Encode(SKEncodedImageFormat.Png, 100);
        using FileStream stream = File.Create(path);
        data.SaveTo(stream);
        return path;
    }

    private static SKBitmap CreateBackground(BlenderRenderSettings settings, int width, int height)
    {
        SKBitmap plate = new(width, height, SKColorType.Rgba8888, SKAlphaType.Premul);
        using SKCanvas canvas = new(plate);
        static SKColor Color(double red, double green, double blue) => new(
            (byte)Math.Round(Math.Clamp(red, 0, 1) * 255),
            (byte)Math.Round(Math.Clamp(green, 0, 1) * 255),
            (byte)Math.Round(Math.Clamp(blue, 0, 1) * 255));
        if (settings.BackgroundMode == BlenderBackgroundMode.Image && File.Exists(settings.BackgroundImagePath))
        {
            using SKBitmap? image = SKBitmap.Decode(settings.BackgroundImagePath);
            if (image != null)
            {
                // The image fills the frame; its centre stays in the middle when aspects differ.
                float scale = Math.Max(width / (float)image.Width, height / (float)image.Height);
                float drawWidth = image.Width * scale, drawHeight = image.Height * scale;
                canvas.DrawBitmap(image, SKRect.Create((width - drawWidth) / 2, (height - drawHeight) / 2, drawWidth, drawHeight));
                return plate;
            }
        }
        if (settings.BackgroundMode == BlenderBackgroundMode.VerticalGradient)
        {
            using SKPaint paint = new()
            {
                Shader = SKShader.CreateLinearGradient(
                    new SKPoint(0, 0), new SKPoint(0, height),
                    [Color(settings.GradientTopRed, settings.GradientTopGreen, settings.GradientTopBlue),
                     Color(settings.GradientBottomRed, settings.GradientBottomGreen, settings.GradientBottomBlue)],
                    SKShaderTileMode.Clamp)
            };
            canvas.DrawRect(0, 0, width, height, paint);
            return plate;
        }
        if (settings.BackgroundMode == BlenderBackgroundMode.Transparent && !settings.AmbientOcclusionOnly)
        {
            canvas.Clear(SKColors.Transparent);
            return plate;
        }
        // Ambient-occlusion previews are shown on white, every other mode on its solid colour.
        canvas.Clear(settings.AmbientOcclusionOnly
            ? SKColors.White
            : Color(settings.BackgroundRed, settings.BackgroundGreen, settings.BackgroundBlue));
        return plate;
    }

    /// <summary>
    /// Composites a transparent render over its background plate in place. Used when no
    /// post-process step produces the final image.
    /// </summary>
    private static void ApplyBackground(string imagePath, BlenderRenderSettings settings)
    {
        using SKBitmap? rendered = SKBitmap.Decode(imagePath)
            ?? throw new InvalidDataException($"Unable to read rendered image: {imagePath}");
        using SKBitmap plate = CreateBackground(settings, rendered.Width, rendered.Height);
        using (SKCanvas canvas = new(plate))
            canvas.DrawBitmap(rendered, 0, 0);
        using SKData data = plate.Encode(SKEncodedImageFormat.Png, 100);
        // The composite is written beside the render first, so a failed write keeps the render.
        string temporary = imagePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (FileStream stream = File.Create(temporary))
                data.SaveTo(stream);
            File.Move(temporary, imagePath, true);
        }
        finally
        {
            TryDeleteFile(temporary);
        }
    }

    /// <summary>
    /// The trial watermark module ships beside the post-process scripts; the Blender compositor
    /// imports it only for trial caches.
    /// </summary>
    private static string FindTrialWatermarkScript()
    {
        string runtime = RenderPostProcessor.FindStandaloneRuntime();
        return Path.Combine(
            Path.GetDirectoryName(RenderPostProcessor.FindStandaloneScript(runtime))!,
            "trial_watermark.py");
    }

    /// <summary>
    /// Sends one command to a persistent Blender session for this executable, starting one when
    /// none is free. A session that ended is dropped and the command is not retried, so a render
    /// that crashed Blender reports its error.
    /// </summary>
    private static async Task RenderWithPersistentSessionAsync(
        string blenderFilePath,
        string jobFilePath,
        Action<int, string>? reportProgress,
        Action<string, int>? reportPreview,
        CancellationToken cancellationToken,
        string commandName = "render",
        Action<BlenderRenderProgress>? reportDetailedProgress = null)
    {
        BlenderRenderSession? session = null;
        lock (RenderSessionsLock)
        {
            renderSessions.RemoveAll(candidate =>
            {
                if (candidate.IsRunning) return false;
                candidate.Dispose();
                return true;
            });
            session = renderSessions.FirstOrDefault(candidate =>
                string.Equals(candidate.BlenderFilePath, blenderFilePath, StringComparison.OrdinalIgnoreCase) &&
                candidate.TryAcquire());
            if (!renderSessionShutdownRegistered)
            {
                AppDomain.CurrentDomain.ProcessExit += (_, _) => ShutdownRenderSessions();
                renderSessionShutdownRegistered = true;
            }
        }

        if (session == null)
        {
            reportProgress?.Invoke(10, "Starting Blender...");
            string scriptDirectory = Path.Combine(Path.GetTempPath(), "PowerSurfacingRender", "Session");
            Directory.CreateDirectory(scriptDirectory);
            string scriptPath = Path.Combine(scriptDirectory, "render_session_" + Guid.NewGuid().ToString("N") + ".py");
            WriteCrLfText(scriptPath, BlenderPythonScript);
            session = await BlenderRenderSession.StartAsync(
                blenderFilePath,
                Path.GetDirectoryName(blenderFilePath) ?? AppContext.BaseDirectory,
                scriptPath,
                cancellationToken);
            session.TryAcquire();
            lock (RenderSessionsLock)
                renderSessions.Add(session);
        }

        try
        {
            await session.RenderAsync(jobFilePath, reportProgress, reportPreview, cancellationToken,
                commandName, reportDetailedProgress);
        }
        catch (Exception exception) when (exception is not BlenderRenderCommandException)
        {
            // A cancelled or broken session cannot be trusted with the next command: its late
            // reply could still be waiting on stdout.
            lock (RenderSessionsLock)
                renderSessions.Remove(session);
            session.Dispose();
            throw;
        }
        finally
        {
            session.Release();
        }
    }

    private static void ShutdownRenderSessions()
    {
        BlenderRenderSession[] sessions;
        lock (RenderSessionsLock)
        {
            sessions = renderSessions.ToArray();
            renderSessions.Clear();
        }
        foreach (BlenderRenderSession session in sessions)
            session.Dispose();
    }

    /// <summary>
    /// BLENDER_EXECUTABLE wins when it names a file. Otherwise the usual install folders and the
    /// PATH are searched; null when none holds Blender.
    /// </summary>
    private static string? FindBlenderExecutable()
    {
        string? configured = Environment.GetEnvironmentVariable("BLENDER_EXECUTABLE");
        if (!string.IsNullOrWhiteSpace(configured))
            return File.Exists(configured) ? Path.GetFullPath(configured) : null;

        List<string> candidates = [];
        if (OperatingSystem.IsWindows())
        {
            foreach (string root in new[]
                     {
                         Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                         Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
                     })
            {
                string foundation = Path.Combine(root, "Blender Foundation");
                if (Directory.Exists(foundation))
                    candidates.AddRange(Directory.EnumerateDirectories(foundation, "Blender*")
                        .OrderByDescending(directory => directory, StringComparer.OrdinalIgnoreCase)
                        .Select(directory => Path.Combine(directory, "blender.exe")));
            }
        }
        else if (OperatingSystem.IsMacOS())
        {
            candidates.Add("/Applications/Blender.app/Contents/MacOS/Blender");
        }
        string file = OperatingSystem.IsWindows() ? "blender.exe" : "blender";
        foreach (string directory in (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
                     .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            candidates.Add(Path.Combine(directory.Trim(), file));
        return candidates.FirstOrDefault(File.Exists);
    }

    private static Task<string> ReadProcessOutputAsync(StreamReader reader) => reader.ReadToEndAsync();

    /// <summary>
    /// Kills the process tree; a process that already exited is left alone.
    /// </summary>
    private static void RequestProcessTermination(Process process)
    {
        try
        {
            if (!process.HasExited)
                process.Kill(entireProcessTree: true);
        }
        catch (Exception exception) when (exception is InvalidOperationException or Win32Exception or NotSupportedException)
        {
        }
    }

    private static void TryKillProcess(Process process) => RequestProcessTermination(process);

    /// <summary>
    /// The last maximumLength characters, trimmed; null or blank text gives an empty string.
    /// </summary>
    private static string Tail(string? text, int maximumLength)
    {
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;
        text = text.Trim();
        return text.Length <= maximumLength ? text : text[^maximumLength..];
    }

    private static void WriteCrLfText(string path, string text)
    {
        // CRLF is first collapsed to LF and lone CR is turned into LF, then everything is expanded
        // back, so nothing is doubled.
        string normalized = (text ?? string.Empty)
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace("\r", "\n", StringComparison.Ordinal)
            .Replace("\n", "\r\n", StringComparison.Ordinal);
        File.WriteAllText(path, normalized, new UTF8Encoding(false));
    }

    /// <summary>
    /// Passes "VPGA_PREVIEW:&lt;samples&gt;:&lt;path&gt;" lines on; the path may itself hold
    /// colons, so only the first separator splits.
    /// </summary>
    private static void ReportPreviewFromLine(string line, Action<string, int>? reportPreview)
    {
        if (reportPreview == null || !line.StartsWith(PreviewPrefix, StringComparison.Ordinal))
            return;
        string rest = line[PreviewPrefix.Length..];
        int colon = rest.IndexOf(':');
        if (colon <= 0 || !int.TryParse(rest.AsSpan(0, colon), NumberStyles.Integer, CultureInfo.InvariantCulture, out int samples))
            return;
        string path = rest[(colon + 1)..].Trim();
        if (path.Length > 0 && File.Exists(path))
            reportPreview(path, samples);
    }

    /// <summary>
    /// The request postprocess_job reads from the session's "postprocess" command.
    /// </summary>
    private sealed class BlenderPostProcessJob
    {
        public string ManifestPath { get; set; } = string.Empty;

        public BlenderPostProcessSettings Settings { get; set; } = new();

        public string ImageFilePath { get; set; } = string.Empty;

        public double PreviewScale { get; set; } = 1.0;

        public string? ExportPath { get; set; }

        public string? ExportBackgroundPath { get; set; }

        public string? WatermarkScript { get; set; }
    }
}
