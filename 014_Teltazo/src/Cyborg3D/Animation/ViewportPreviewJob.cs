/*
 * Describes one preview render of an animation seen through a model viewport, carrying the
 * animation and viewport ids, a captured camera pose, an even output size, a frame rate and a
 * duration. SaveSnapshot checks the scene, builds and validates the job, then writes the scene
 * document, the platform display settings as XML and the job as JSON into one directory.
 * FrameCount and FrameTime map frame indices to animation times, and WriteText writes every text
 * file with CRLF line endings.
 */
using Teltazo.VPGATopLevelObjects.Animation;
using Teltazo.Cyborg3D.Animation;
using System;
using System.IO;
using System.Runtime.InteropServices;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.Cyborg3D.Animation;

internal sealed record ViewportPreviewJob
{
    public Guid AnimationId { get; init; }
    public Guid ViewportId { get; init; }
    public IwCameraPose Camera { get; init; } = null!;
    public bool AnimateCamera { get; init; }
    public bool TrialWatermark { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public int FramesPerSecond { get; init; }
    public double Duration { get; init; }
    /// <summary>
    /// Both ends are counted: 2.5 s at 24 fps gives ceil(60) + 1 = 61 frames, indices 0 to 60;
    /// checked turns an out-of-range result into an OverflowException.
    /// </summary>
    public int FrameCount => checked((int)Math.Ceiling(Duration * FramesPerSecond) + 1);

    public double FrameTime(int index)
    {
        if (index < 0 || index >= FrameCount)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }
        // The last index can pass the end when the duration is not a whole number of frames: 2.01
        // s at 24 fps gives 50 frames, and index 49 is 2.0417 s, clamped to 2.01.
        return Math.Min(Duration, index / (double)FramesPerSecond);
    }

    internal void Validate()
    {
        // Sizes must be even and between 2 and 3840, the frame rate 1 to 120, and the duration
        // finite, positive and at most a million frame intervals; the null test on Camera comes
        // before Camera.Validate.
        if (AnimationId == Guid.Empty || ViewportId == Guid.Empty || Camera is null ||
            Width < 2 || Height < 2 || Width > 3840 || Height > 3840 ||
            Width % 2 != 0 || Height % 2 != 0 || FramesPerSecond is < 1 or > 120 ||
            !double.IsFinite(Duration) || Duration <= 0 || Duration * FramesPerSecond > 1000000)
        {
            throw new InvalidDataException("The animation duration, frame rate or viewport size is invalid.");
        }
        Camera.Validate();
    }

    internal static (int Width, int Height) PreviewSize(double width, double height)
    {
        if (!double.IsFinite(width) || !double.IsFinite(height) || width <= 0 || height <= 0)
        {
            throw new InvalidOperationException("Activate a model viewport before creating a preview.");
        }
        // The longer side is scaled down to 1280 and never up, then each side is truncated to an
        // even number of at least 2: 640x361 keeps scale 1 and becomes 640x360.
        var scale = Math.Min(1, 1280 / Math.Max(width, height));
        return (Math.Max(2, (int)(width * scale) / 2 * 2), Math.Max(2, (int)(height * scale) / 2 * 2));
    }

    internal static ViewportPreviewJob SaveSnapshot(
        string directory, PlatformContext context, IwAnimationSequence sequence, Viewport viewport,
        bool animateCamera, (int Width, int Height)? outputSize = null, int? framesPerSecond = null)
    {
        // The sequence must be a child of the context's animation container, and the viewport must
        // have a camera and be the object the context returns for its GUID.
        if (context is null || sequence?.Parent != context.AnimationContainer ||
            viewport?.Camera is null || context.GetChildByGuid(viewport.UniqueGUID) != viewport)
        {
            throw new InvalidOperationException("Select an animation in the current scene first.");
        }
        // An explicit outputSize skips PreviewSize but still has to pass Validate.
        var size = outputSize ?? PreviewSize(viewport.Width, viewport.Height);
        var job = new ViewportPreviewJob
        {
            TrialWatermark = RenderLicensePolicy.CaptureTrialWatermark(new BlenderRenderSettings()),
            AnimationId = sequence.UniqueGUID,
            ViewportId = viewport.UniqueGUID,
            Camera = IwCameraPose.Capture(viewport.Camera.CameraDefinition),
            AnimateCamera = animateCamera,
            Width = size.Width,
            Height = size.Height,
            FramesPerSecond = framesPerSecond ?? sequence.FramesPerSecond,
            Duration = sequence.Length
        };
        // Validating before creating the directory means a rejected job writes nothing.
        job.Validate();
        Directory.CreateDirectory(directory);
        new DocumentFileService().Save(Path.Combine(directory, "scene.PwrSrf"), context,
            new DocumentSaveOptions { ProductName = "Power Surfacing" });
        var displayPath = Path.Combine(directory, "display.xml");
        var settings = new System.Xml.XmlWriterSettings
        {
            Indent = true,
            NewLineChars = "\r\n",
            NewLineHandling = System.Xml.NewLineHandling.Replace
        };
        using (var output = System.Xml.XmlWriter.Create(displayPath, settings))
        {
            new System.Xml.Serialization.XmlSerializer(typeof(PlatformSettings))
                .Serialize(output, Global.PlatformSettings);
        }
        // The job is serialized with its public properties, so the computed FrameCount is stored
        // too.
        WriteText(Path.Combine(directory, "job.json"), System.Text.Json.JsonSerializer.Serialize(job));
        return job;
    }

    /// <summary>
    /// Line endings are normalized in three passes and one CRLF appended: "a\nb\r" becomes
    /// "a\nb\n", then "a\r\nb\r\n", then "a\r\nb\r\n\r\n".
    /// </summary>
    internal static void WriteText(string path, string value) =>
        File.WriteAllText(path, value.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\r\n") + "\r\n");
}
