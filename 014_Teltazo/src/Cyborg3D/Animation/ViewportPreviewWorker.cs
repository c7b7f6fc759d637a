/*
 * Renders an animation preview off-screen into numbered PNG files. Run reads a JSON job from a
 * file, sets up Avalonia without starting it, and hands the job's directory to Capture. Capture
 * loads display settings and a saved scene from that directory, finds the viewport and animation
 * by GUID, and renders into a hidden Win32 window through Vulkan. For each frame it calls
 * ApplyFrame to pose objects and the camera, then writes one PNG. PreviewCallbacks stands in for
 * the UI callback so the render hooks can set HDRI and background state.
 */
using Teltazo.Imaging;
using Teltazo.OpenGL;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Animation;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Xml.Serialization;

namespace Teltazo.Cyborg3D.Animation;

/// <summary>Off-screen app worker used by the Viewport Animation Editor preview.</summary>
internal static class ViewportPreviewWorker
{
    internal const string Argument = "--viewport-animation-preview-worker";

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint CreateWindowEx(
        uint exStyle,
        string className,
        string title,
        uint style,
        int x,
        int y,
        int width,
        int height,
        nint parent,
        nint menu,
        nint instance,
        nint parameter);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool DestroyWindow(nint window);

    /// <summary>
    /// Returns 0 on success and 1 on any exception, including cancellation. The directory is
    /// resolved before the try so the catch can write error.txt there; an exception from resolving
    /// jobPath itself is thrown out rather than returned as 1.
    /// </summary>
    internal static int Run(string jobPath)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(jobPath))!;
        try
        {
            // Checked first because Capture depends on user32 window calls.
            if (!OperatingSystem.IsWindows())
                throw new PlatformNotSupportedException("Viewport MP4 preview currently requires Windows.");
            var job = JsonSerializer.Deserialize<ViewportPreviewJob>(File.ReadAllText(jobPath))
                ?? throw new InvalidDataException("Missing preview job.");
            job.Validate();

            Program.BuildAvaloniaApp().SetupWithoutStarting();
            Capture(directory, job);
            return 0;
        }
        catch (Exception exception)
        {
            // The first line holds the base exception's message and the rest holds the full
            // exception. The inner catch swallows write failures so the exit code is still 1.
            try { ViewportPreviewJob.WriteText(Path.Combine(directory, "error.txt"), exception.GetBaseException().Message + "\n" + exception); }
            catch { }
            return 1;
        }
    }

    /// <summary>
    /// DisplayError throws, so an error the engine reports through the callback aborts the capture
    /// and ends up in error.txt.
    /// </summary>
    private sealed class PreviewCallbacks : WPFUICallbackClass
    {
        public override object GetGraphicsWindow() => null!;
        public override void SetOpenFileName(string name) { }
        public override void DisplayError(string error) => throw new InvalidOperationException(error);
        public override void WritePlatformSettingsFile() { }

        public override void StartRender(object control, double depthRange)
        {
            var image = Global.OpenContext.HDRIImage;
            if (image is not null)
            {
                var hdri = HDRIPipeline.Instance.HdriImage;
                hdri.Quality = image.Quality;
                hdri.MapTilt = (float)image.MapTilt;
                hdri.MapRotation = (float)image.MapRotation;
                hdri.DiffuseStrength = (float)image.DiffuseStrength;
                // The first and third rows of the view matrix give the placement axes. Their
                // decomposed angles come back in degrees and are converted to radians for the HDRI
                // view rotation.
                var view = Global.ActiveViewport!.Camera.GetViewTransform();
                var rotation = new IwAxis2Placement(IwVector3d.Zero, new IwVector3d(view.M11, view.M12, view.M13), new IwVector3d(view.M31, view.M32, view.M33));
                rotation.DecomposeToAngles(out var xDegrees, out var yDegrees, out var zDegrees);
                hdri.ViewXRotRad = (float)IwMath.DegreesToRadians(xDegrees);
                hdri.ViewYRotRad = (float)IwMath.DegreesToRadians(yDegrees);
                hdri.ViewZRotRad = (float)IwMath.DegreesToRadians(zDegrees);
            }
            // Gradient colours come from the settings loaded from display.xml.
            Graphics.SetBackgroundColor((IwVector3f)Global.PlatformSettings.BackgroundColorBottom.ToVector3d(), (IwVector3f)Global.PlatformSettings.BackgroundColorTop.ToVector3d());
            MeshFactory.Instance.StartRender();
        }

        public override void EndRender(object control) => Graphics.OnRender();
    }

    internal static void Capture(string directory, ViewportPreviewJob job)
    {
        var callbacks = new PreviewCallbacks();
        // The callbacks are installed before the scene loads, so rendering during load or capture
        // goes through PreviewCallbacks.
        GlobalCore.UICallback = callbacks;
        GlobalCore.RepaintAllViewsDisabled = true;
        using (var sourceDisplay = File.OpenRead(Path.Combine(directory, "display.xml")))
            Global.PlatformSettings = (PlatformSettings)new XmlSerializer(typeof(PlatformSettings)).Deserialize(sourceDisplay)!;
        Global.PlatformSettings.DisplayViewingHelp = false;
        // The root owns both contexts and is disposed in the finally block as well as by the
        // using.
        using var root = new PlatformContextContainer("Viewport preview");
        // A placeholder context is made current so Global.OpenContext refers to a live context
        // while the scene loads. It is disposed once the loaded context replaces it.
        var imported = new PlatformContext();
        root.AddChild(imported);
        Global.OpenContext = imported;
        var context = new DocumentFileService()
            .Load(Path.Combine(directory, "scene.PwrSrf"), null!).Context;
        root.AddChild(context);
        Global.OpenContext = context;
        imported.Dispose();
        // A missing viewport or animation GUID fails the job with InvalidDataException.
        var viewport = context.GetChildByGuid(job.ViewportId) as Viewport
            ?? throw new InvalidDataException("The saved viewport is missing.");
        // The viewport's container is activated first, then the viewport within it.
        context.ViewportContainer.ActiveChild = viewport.Parent!;
        viewport.Parent!.ActiveChild = viewport;
        var animation = context.AnimationContainer.Animations.FirstOrDefault(a => a.UniqueGUID == job.AnimationId)
            ?? throw new InvalidDataException("The saved animation is missing.");
        context.ObjectExec?.ClearSelection();
        viewport.Width = job.Width;
        viewport.Height = job.Height;
        // Aspect is width over height, e.g. 1280 by 720 gives 1.777.
        viewport.Camera.CameraDefinition = job.Camera.ToCamera((double)job.Width / job.Height);
        viewport.ShowOrigin = false;
        viewport.ShowXYZAxes = false;

        // The window is sized exactly to the job and serves only as the Vulkan surface.
        var window = CreateWindowEx(0, "STATIC", "Power Surfacing viewport preview", unchecked((uint)0x80000000), 0, 0, job.Width, job.Height, 0, 0, 0, 0);
        // A zero handle means creation failed. SetLastError on the import lets the Win32 error
        // code be read here.
        if (window == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
        var provider = new Win32VulkanSurfaceProvider(window, job.Width, job.Height);
        try
        {
            Graphics.InitializeVulkan(provider);
            Graphics.Vulkan!.SetPointSpriteMode(false);
            Graphics.Vulkan.RememberUiClientSize(job.Width, job.Height);
            VulkanPipelineMaster.RecreatePipelinesForShaders();
            for (var frame = 0; frame < job.FrameCount; frame++)
            {
                // Cancellation is checked once per frame, before rendering. The exception reaches
                // Run's catch, so a cancelled job also returns 1 and writes error.txt.
                if (File.Exists(Path.Combine(directory, "cancel")))
                    throw new OperationCanceledException();
                ApplyFrame(context, animation, viewport, job, frame);
                // Each frame starts with no meshes left on any layer from the previous render.
                VulkanPipelineMaster.ClearAllMeshesOnAllLayers();
                var pixels = Graphics.Vulkan.CaptureFrame(() => viewport.Render(true, null!));
                var size = Graphics.Vulkan.GetSwapchainSize();
                // A resized swapchain would make the pixel buffer disagree with the bitmap
                // dimensions below.
                if (size.Item1 != job.Width || size.Item2 != job.Height)
                    throw new InvalidOperationException("The preview surface changed size.");
                if (job.TrialWatermark)
                {
                    // Sets every fourth byte, the BGRA alpha, to 255 before watermarking. For a 2
                    // by 1 image the 8 bytes get indices 3 and 7 set.
                    for (var i = 3; i < pixels.Length; i += 4) pixels[i] = byte.MaxValue;
                    TrialWatermark.ApplyBgra(pixels, job.Width, job.Height, true);
                }
                using var bitmap = new SkiaSharp.SKBitmap(job.Width, job.Height, SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Opaque);
                Marshal.Copy(pixels, 0, bitmap.GetPixels(), pixels.Length);
                using var png = bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
                // The frame index is zero-padded to seven digits, so frame 42 becomes
                // frame_0000042.png.
                using var output = File.Create(Path.Combine(directory, $"frame_{frame:D7}.png"));
                png.SaveTo(output);
                // Reports the one-based count of frames written so far on standard output.
                Console.WriteLine($"PREVIEW_FRAME {frame + 1}");
            }
        }
        finally
        {
            // Waits for the GPU before disposing the scene. The inner finally disposes Vulkan,
            // invalidates the surface and destroys the window even if disposal throws.
            try { Graphics.Vulkan?.WaitForGpuIdle(); root.Dispose(); }
            finally
            {
                Graphics.Vulkan?.Dispose();
                Graphics.Vulkan = null!;
                provider.Invalidate();
                DestroyWindow(window);
            }
        }
    }

    /// <summary>
    /// Sets every tracked object's preview delta and opacity, and the camera pose, for the given
    /// frame's time.
    /// </summary>
    internal static void ApplyFrame(PlatformContext context, IwAnimationSequence animation, Viewport viewport, ViewportPreviewJob job, int frame)
    {
        var time = job.FrameTime(frame);
        AnimationObjectReferences.Refresh(animation, context);
        // All tracked objects are reset first, so an object with no value at this time does not
        // keep the previous frame's value. Distinct skips repeated ids, and OfType drops ids that
        // resolve to null or to non-geometric children.
        foreach (var geometric in animation.ObjectTracks
            .SelectMany(t => t.ObjectIds)
            .Distinct()
            .Select(id => context.GetChildByGuid(id))
            .OfType<AbsGeometricObject>())
        {
            geometric.SetAnimationPreviewDelta(null);
            geometric.SetAnimationPreviewOpacity(null);
        }
        foreach (var delta in ObjectTransformAnimation.EvaluatePreviewDeltas(animation, context, time))
            if (context.GetChildByGuid(delta.Key) is AbsGeometricObject geometric)
                geometric.SetAnimationPreviewDelta(delta.Value);
        foreach (var opacity in IwObjectOpacityAnimation.Evaluate(animation, time))
            if (context.GetChildByGuid(opacity.Key) is AbsGeometricObject geometric)
                geometric.SetAnimationPreviewOpacity(opacity.Value);
        // Falls back to the job's fixed camera when camera animation is off or evaluation returns
        // null.
        var pose = job.AnimateCamera
            ? IwCameraAnimation.Evaluate(animation.CameraKeys, time, false) ?? job.Camera
            : job.Camera;
        viewport.Camera.CameraDefinition = pose.ToCamera((double)job.Width / job.Height);
    }
}
