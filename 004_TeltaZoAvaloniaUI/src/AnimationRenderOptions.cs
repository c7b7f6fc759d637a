/*
 * Holds the settings for rendering an animation sequence to image frames or an MP4. Defaults
 * derives starting values from a sequence, and Patch returns an updated copy from a JSON object
 * that is checked against the Parameters table. Validate then checks the finished options against
 * the sequence and the render settings. It also calls Range, which turns the selected range mode
 * into an AnimationFrameRange.
 */
using System;
using System.IO;
using System.Linq;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Animation;

namespace Teltazo.AvaloniaUI
{
    public sealed record AnimationRenderOptions
    {
        /// <summary>
        /// Table of the patchable properties with their allowed bounds or choices, which Patch
        /// checks incoming JSON against; nameof keeps each entry tied to its property.
        /// </summary>
        public static readonly McpParameter[] Parameters =
        {
            McpParameter.Integer(nameof(FramesPerSecond), 1, 120),
            McpParameter.Choice(nameof(RangeMode), new[] { "All", "Frames", "Time" }),
            McpParameter.Integer(nameof(FirstFrame), 1, 1000000),
            McpParameter.Integer(nameof(LastFrame), 1, 1000000),
            McpParameter.Number(nameof(StartTime), 0, 1000000),
            McpParameter.Number(nameof(EndTime), 0, 1000000),
            McpParameter.Choice(nameof(CameraSource), 
                new[] { "AnimationKeys", "Viewport", "Composition" }),
            new(nameof(CameraCompositionId), "text"),
            McpParameter.Boolean(nameof(MotionBlur)),
            McpParameter.Integer(nameof(TemporalSamples), 1, 64),
            McpParameter.Boolean(nameof(Remote)),
            new(nameof(QueueDirectory), "path"),
            new(nameof(OutputParentDirectory), "path"),
            McpParameter.Boolean(nameof(CreateMp4)),
        };

        public int FramesPerSecond { get; set; } = 30;
        public string RangeMode { get; set; } = "All";
        public int FirstFrame { get; set; } = 1;
        public int LastFrame { get; set; } = 1;
        public double StartTime { get; set; }
        public double EndTime { get; set; }
        public string CameraSource { get; set; } = "AnimationKeys";
        public string CameraCompositionId { get; set; } = "";
        public bool MotionBlur { get; set; }
        public int TemporalSamples { get; set; } = 8;
        public bool Remote { get; set; }
        public string QueueDirectory { get; set; } = "";
        public string OutputParentDirectory { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "Power Surfacing", "Animations");
        public bool CreateMp4 { get; set; } = true;

        /// <summary>
        /// LastFrame counts both the first and the last frame: a 2.5 s sequence at 30 fps gives
        /// ceil(75) + 1 = 76, and checked throws OverflowException if the result does not fit in an
        /// int.
        /// </summary>
        public static AnimationRenderOptions Defaults(IwAnimationSequence sequence) => new()
        {
            FramesPerSecond = sequence.FramesPerSecond,
            EndTime = sequence.Length,
            LastFrame = checked((int)Math.Ceiling(sequence.Length * sequence.FramesPerSecond) + 1),
            CameraSource = sequence.CameraKeys.Count > 0 ? "AnimationKeys" : "Viewport",
            QueueDirectory = RemoteRenderPreferences.Load().QueueDirectory,
        };

        public AnimationRenderOptions Patch(System.Text.Json.JsonElement values)
        {
            // A shallow copy, so the receiving record is left unchanged while Apply sets values on
            // the copy.
            var options = this with { };
            // An empty JSON object returns the copy without running parameter validation.
            if (values.EnumerateObject().Any())
            {
                McpParameter.Apply(options, McpParameter.Validate(values, Parameters));
            }
            return options;
        }

        /// <summary>
        /// "All" ignores FirstFrame and LastFrame and uses the same last-frame formula as Defaults,
        /// but with this object's FramesPerSecond; any other unlisted mode throws.
        /// </summary>
        internal AnimationFrameRange Range(IwAnimationSequence sequence) => RangeMode switch
        {
            "All" => AnimationFrameRange.FromFrames(
                sequence.Length, FramesPerSecond, 1, checked((int)Math.Ceiling(sequence.Length * FramesPerSecond) + 1)),
            "Frames" => AnimationFrameRange.FromFrames(
                sequence.Length, FramesPerSecond, FirstFrame, LastFrame),
            "Time" => AnimationFrameRange.FromTimes(
                sequence.Length, FramesPerSecond, StartTime, EndTime),
            _ => throw new ArgumentException("Unknown RangeMode."),
        };

        public void Validate(IwAnimationSequence sequence, BlenderRenderSettings settings)
        {
            sequence.Validate();
            // The property setters do not enforce bounds, so the ranges from the Parameters table
            // are checked again here.
            if (FramesPerSecond is < 1 or > 120 || TemporalSamples is < 1 or > 64)
                throw new ArgumentException("Invalid FPS or temporal samples.");
            if (CameraSource is not ("AnimationKeys" or "Viewport" or "Composition"))
                throw new ArgumentException("Unknown CameraSource.");
            if (CreateMp4 && !OperatingSystem.IsWindows())
                throw new PlatformNotSupportedException("MP4 encoding currently requires Windows; use CreateMp4=false for image frames.");
            // Computing the range here also rejects an unknown RangeMode through the switch in
            // Range.
            var range = Range(sequence);
            // The 1L operand makes this a long multiplication. For example, 20,000 frames with
            // motion blur at 64 samples gives 1,280,000 and is rejected, while the same frames
            // without blur pass.
            if (range.FrameCount * (MotionBlur ? TemporalSamples : 1L) > 1_000_000)
                throw new ArgumentException("Render exceeds one million samples of frames.");
            if (CreateMp4 && range.FrameCount < 2)
                throw new ArgumentException("MP4 requires at least two frames; set CreateMp4=false for a single frame.");
            if (!Path.IsPathFullyQualified(OutputParentDirectory))
                throw new ArgumentException("Use an absolute output parent folder.");
            if (CameraSource == "AnimationKeys" && sequence.CameraKeys.Count == 0)
                throw new ArgumentException("This animation has no camera keys.");
            // The ID must parse as a Guid and match a composition in the sequence that has at
            // least one key.
            if (CameraSource == "Composition" &&
                (!Guid.TryParse(CameraCompositionId, out var id) ||
                 !sequence.CameraCompositions.Any(c => c.UniqueGUID == id && c.Keys.Count > 0)))
                throw new ArgumentException("Choose a camera composition ID with keyframes from get_animation.");
            // Remote rendering needs an engine that RemoteRenderClient supports and a non-blank,
            // absolute queue directory.
            if (Remote && (!RemoteRenderClient.SupportsEngine(settings.RenderEngineId) ||
                           string.IsNullOrWhiteSpace(QueueDirectory) ||
                           !Path.IsPathFullyQualified(QueueDirectory)))
                throw new ArgumentException("Remote rendering requires Cycles Direct or LuxCore and an absolute QueueDirectory.");
        }
    }
}
