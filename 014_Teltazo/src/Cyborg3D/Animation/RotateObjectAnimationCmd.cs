/*
 * Adds a timeline track that rotates the selected movable objects about a world axis.
 * RotateObjectAnimationCmd collects the selection's GUIDs and the user's choices, and checks that
 * editing is possible and that the choices parse. It then hands everything to
 * RotateTrackAnimationCommand.Create, which checks the numbers again through TryValidate, builds
 * the command and runs it through the editor. ExecuteFirst then builds the track from linear
 * keyframes holding quaternion poses, a rotation cycle record and repeat settings, and lengthens
 * the sequence to cover it. The constructor and TryValidate clip the same way when Repeats is 0,
 * so a rotation that runs to the end is checked with the numbers it is built with.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Teltazo.AvaloniaUI;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Animation;
using Teltazo.PelsaVia.Animation;

namespace Teltazo.Cyborg3D.Animation;

internal sealed class RotateObjectAnimationCmd : AddToTrackAnimationCmd
{
    private readonly PlatformContext context;
    private readonly AnimationEditor editor;

    /// <summary>
    /// Only non-null, undisposed, movable objects that are not mesh face groups are taken from the
    /// current selection; the first member that survives the filter can later set the pivot.
    /// </summary>
    internal RotateObjectAnimationCmd(PlatformContext context, AnimationEditor editor)
        : base(context, editor, context.ObjectExec.GetSelectedGeometryObjects()
            .Where(o => o != null && !o.IsDisposed && o.IsMoveable && o is not VPGAMeshFaceGroupObject)
            .Select(o => o.UniqueGUID))
    { this.context = context; this.editor = editor; TrackName = GetCommandName(); }

    public static string GetCommandName() => "Rotate Object";
    public static string GetToolTip() => "Rotate selected objects about world X, Y or Z. Choose the angle and duration per rotation, direction, center and number of rotations; zero continues until the animation ends.";
    public static string GetURI24Resource() => TurntableTrackAnimationCmd.GetURI24Resource();
    public static string GetURI32Resource() => TurntableTrackAnimationCmd.GetURI32Resource();
    public override string GetTypeName() => GetCommandName();
    public override Uri GetURI() => new(GetURI32Resource());
    public override IwTArray<string> GetSelectionListNames() => new() { "Objects to rotate (first object sets center)" };
    [Param(Title = "Axis", Default = "Z", ToolTip = "World axis through the chosen center.")]
    [ParameterChoices("AxisChoices")]
    public string Axis { get => GetValue<string>(nameof(Axis)); set => SetValue(nameof(Axis), value); }
    public IReadOnlyList<ParameterChoice> AxisChoices => [new("X", "X"), new("Y", "Y"), new("Z", "Z")];
    [Param(Title = "Rotate about", Default = nameof(RotationCenter.FirstSelected), ToolTip = "Use the first object in the selection list, the combined bounding-box center, or spin every object around its own center.")]
    [ParameterChoices("CenterChoices")]
    public string Center { get => GetValue<string>(nameof(Center)); set => SetValue(nameof(Center), value); }
    public IReadOnlyList<ParameterChoice> CenterChoices =>
    [
        new(nameof(RotationCenter.FirstSelected), "First selected object"),
        new(nameof(RotationCenter.Combined), "Combined center"),
        new(nameof(RotationCenter.EachObject), "Each object's center"),
    ];
    [Param(Title = "Angle (degrees)", Default = 180d, Min = 0.001, Max = 36000d, Inc = 15d, ToolTip = "Angle traveled in each duration. For example, 180 degrees in 1 second. Whole turns and multiple turns are supported.")]
    public double Angle { get => GetValue<double>(nameof(Angle)); set => SetValue(nameof(Angle), value); }
    [TimeParam(Title = "Duration", Default = 1d, Min = 0, Max = 86400d, Inc = 0.1, ToolTip = "Seconds per rotation. Angular speed is angle divided by duration; the speed stays constant through repeats.")]
    public Time Duration { get => GetValue<Time>(nameof(Duration)); set => SetValue(nameof(Duration), value); }
    [Param(Title = "Direction", Default = "Counterclockwise", ToolTip = "Direction as seen looking toward the center from the positive end of the chosen world axis.")]
    [ParameterChoices("DirectionChoices")]
    public string Direction { get => GetValue<string>(nameof(Direction)); set => SetValue(nameof(Direction), value); }
    public IReadOnlyList<ParameterChoice> DirectionChoices => [new("Counterclockwise", "Counterclockwise"), new("Clockwise", "Clockwise")];
    [Param(Title = "Repeats (0 = to end)", Default = 1, Min = 0, Max = 100000, Inc = 1, ToolTip = "Total number of rotations: 1 performs the angle once, 2 twice. 0 keeps rotating until the animation ends, including later duration changes.")]
    public int Repeats { get => GetValue<int>(nameof(Repeats)); set => SetValue(nameof(Repeats), value); }

    /// <summary>
    /// Checks go from editor state to the numeric rules. Editing must be allowed and this command's
    /// context must still be the open one. Every member must be selectable, and Direction and
    /// Center must be known names. Only then are the numbers passed to TryValidate, whose result
    /// and error are returned as they are; any earlier failure sets a message and returns false.
    /// </summary>
    internal override bool ValidateMembers(out string? error)
    {
        error = null;
        if (!AnimationEditCommand.CanEdit(editor) || context.IsDisposed || !ReferenceEquals(context, Global.OpenContext))
            error = "Finish the current animation edit first.";
        else if (MemberIds.Length == 0 || MemberIds.Any(id => !CanSelect(context.GetChildByGuid(id))))
            error = "Choose at least one movable top-level object.";
        else if (Direction is not "Clockwise" and not "Counterclockwise" ||
            !Enum.TryParse<RotationCenter>(Center, out var center))
            error = "Choose a rotation direction and center.";
        else return RotateTrackAnimationCommand.TryValidate(editor, Axis, Angle, Duration.Seconds, Repeats, center, out error);
        return false;
    }

    /// <summary>
    /// Validates again here so that a failure lands on the editor's status line and not in the
    /// exceptions Create throws for bad input.
    /// </summary>
    internal override bool Apply()
    {
        if (!ValidateMembers(out var error))
        {
            editor.SetStatus(error);
            return false;
        }
        // Create returns null when the editor refuses to execute the command, and that is reported
        // as a failed apply.
        return RotateTrackAnimationCommand.Create(editor, context, MemberIds, Axis, Angle, Duration.Seconds, Repeats, Direction == "Clockwise", Enum.Parse<RotationCenter>(Center)) is not null;
    }
}

/// <summary>
/// Holds the fixed rotation settings that ExecuteFirst turns into a track: the unit axis, signed
/// degrees, snapped start, the duration (possibly clipped), the pivot and a unique track name.
/// </summary>
internal sealed class RotateTrackAnimationCommand : TrackStructureAnimationCommand
{
    private readonly Guid[] members;
    private readonly IwVector3d axis, pivot;
    /// <summary>
    /// degrees is signed, negative for clockwise, and covers only the clipped duration when Repeats
    /// is 0.
    /// </summary>
    private readonly double start, duration, degrees;
    private readonly int repeats;
    private readonly RotationCenter center;
    private readonly string name;
    private RotateTrackAnimationCommand(AnimationEditor editor, PlatformContext context, Guid[] members, string axis, double angle, double duration, int repeats, bool clockwise, RotationCenter center) : base(editor, null)
    {
        this.members = members; this.repeats = repeats; this.center = center;
        // Axis strings other than X and Y fall through to Z; Create runs TryValidate first, which
        // rejects anything but X, Y or Z.
        this.axis = axis switch { "X" => new(1, 0, 0), "Y" => new(0, 1, 0), _ => new(0, 0, 1) };
        start = editor.SnapTime(editor.Time);
        // With Repeats 0 a single rotation is cut to the time left in the sequence. Otherwise the
        // full duration is kept even if it runs past the end, and ExecuteFirst later lengthens the
        // sequence.
        this.duration = repeats == 0 ? Math.Min(duration, editor.Sequence.Length - start) : duration;
        // The angle shrinks by the same ratio, so the angular speed stays the same. Example: 180
        // degrees over 2 s with 1 s left gives a duration of 1 and 90 degrees, or -90 for
        // clockwise.
        degrees = (clockwise ? -angle : angle) * this.duration / duration;
        // EachObject takes the first selected object's center as the track pivot; per-object
        // spinning is flagged on the rotation cycle instead.
        pivot = AnimationEditor.MotionObjectCenter(context, members, center == RotationCenter.Combined ? IwAnimationBoxSource.Combined : IwAnimationBoxSource.FirstSelected);
        // The name is made unique against existing track names, ignoring case.
        name = AnimationEditor.CopyMotionName("Rotate Object", editor.Sequence.Tracks.Select(t => t.Name).ToHashSet(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Throwing form of TryValidate, used by Create, so callers that skip validation get an
    /// InvalidDataException with the same message.
    /// </summary>
    internal static void Validate(AnimationEditor editor, string axis, double angle, double duration, int repeats, RotationCenter center)
    {
        if (!TryValidate(editor, axis, angle, duration, repeats, center, out var error))
            throw new InvalidDataException(error);
    }

    internal static bool TryValidate(AnimationEditor editor, string axis, double angle, double duration, int repeats, RotationCenter center, out string? error)
    {
        error = null;
        if (axis is not ("X" or "Y" or "Z") || !Enum.IsDefined(center) || !double.IsFinite(angle) || angle <= 0 || angle > 36000 || !double.IsFinite(duration) || duration <= 0 || repeats is < 0 or > 100000)
        {
            error = "Choose a valid axis, center, positive angle and duration, and 0–100000 repetitions.";
            return false;
        }
        var start = editor.SnapTime(editor.Time);
        if (repeats == 0)
        {
            var remaining = editor.Sequence.Length - start;
            // At least one frame must remain after the snapped start; the 1e-9 slack keeps a
            // remainder of exactly one frame from failing on rounding.
            if (remaining < 1d / editor.Sequence.FramesPerSecond - 1e-9)
            {
                error = "Move the playhead before the animation's end to rotate until the end.";
                return false;
            }
            // Clips the same way as the constructor, so the frame check below sees the segment
            // lengths that will really be built.
            if (remaining < duration) { angle *= remaining / duration; duration = remaining; }
        }
        // One segment per 90 degrees or part of it, matching the keyframes ExecuteFirst adds; each
        // segment must last at least one frame. Example: 360 degrees at 30 fps gives 4 segments,
        // so it needs at least 4/30 ≈ 0.133 s.
        var increments = (int)Math.Ceiling(angle / 90);
        if (duration / increments < 1d / editor.Sequence.FramesPerSecond - 1e-9)
        {
            error = $"This angle needs a duration of at least {increments / (double)editor.Sequence.FramesPerSecond:0.###} seconds at the current frame rate.";
            return false;
        }
        // Repeats 0 counts as one span here; otherwise the whole repeated run must end by 86400
        // seconds.
        if (!double.IsFinite(start) || start < 0 || start + duration * Math.Max(1, repeats) > 86400)
        {
            error = "The rotation must finish within the 24-hour animation limit.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Returns the new track, or null when the editor declines to execute the command; invalid
    /// input or a blocked edit throws instead. On success the track is found by its id and made
    /// active with the selection filter set to All, and the timeline is asked to fit.
    /// </summary>
    internal static IwAnimationTrack? Create(AnimationEditor editor, PlatformContext context, IEnumerable<Guid> members, string axis, double angle, double duration, int repeats, bool clockwise, RotationCenter center)
    {
        if (!AnimationEditCommand.CanEdit(editor))
            throw new InvalidOperationException("Finish the current animation edit first.");
        Validate(editor, axis, angle, duration, repeats, center);
        var command = new RotateTrackAnimationCommand(editor, context, editor.CheckedMotionMembers(members), axis, angle, duration, repeats, clockwise, center);
        if (!editor.ExecuteCommand(command)) return null;
        var track = editor.Sequence.ObjectTracks.Single(t => t.Id == command.TrackId);
        editor.Selection.Filter = AnimationSelectionFilter.All;
        editor.Activate(track);
        editor.RequestFitTimeline();
        return track;
    }

    protected override void ExecuteFirst(IwAnimationTrack existing)
    {
        IwObjectTransformPose Pose(double fraction)
        {
            // Half the angle in radians, as a unit quaternion (axis·sin(θ/2), cos(θ/2)) needs.
            // Example: 180 degrees at fraction 1 gives θ/2 = π/2, so the pose is (axis, 0).
            var radians = degrees * fraction * Math.PI / 360;
            var sine = Math.Sin(radians);
            return new() { Rotation = new(axis.x * sine, axis.y * sine, axis.z * sine, Math.Cos(radians)) };
        }
        // ColorIndex cycles through 8 values based on how many object tracks already exist.
        var track = new IwAnimationTrack { Id = TrackId, Name = name, ObjectIds = [.. members], TransformPivot = pivot, ColorIndex = Editor.Sequence.ObjectTracks.Count % 8 };
        Editor.Sequence.AddChild(track);
        track.SetBoxSources(center == RotationCenter.Combined ? IwAnimationBoxSource.Combined : IwAnimationBoxSource.FirstSelected, IwAnimationBoxSource.Combined);
        track.SetRange(start, start + duration);
        // The keys present after SetRange lose their generated automatic endpoints and get zero
        // easing and linear paths, so the rotation runs at constant speed.
        foreach (var key in track.ObjectTransformKeys)
        {
            foreach (var generated in key.GetChildren().OfType<IwObjectTransformAutomaticEndpoint>().ToArray()) generated.Dispose();
            key.EaseIn = key.EaseOut = 0; key.PathToNext = "Linear";
        }
        // The end key gets the full signed rotation; the first key keeps the pose SetRange gave
        // it.
        track.ObjectTransformKeys[^1].Pose = Pose(1);
        // Intermediate keys split the turn into equal parts of at most 90 degrees. A pose records
        // only an orientation: 360 degrees gives Pose(1) = (0,0,0,-1), the same orientation as no
        // rotation, so two keys alone could not show a full turn. Example: -270 degrees gives 3
        // parts, with keys at 1/3 and 2/3 of the duration holding -90 and -180 degrees.
        var quarters = (int)Math.Ceiling(Math.Abs(degrees) / 90);
        for (var quarter = 1; quarter < quarters; quarter++)
            track.AddKeyframe(new IwObjectTransformKeyframe { Time = start + duration * quarter / quarters, Pose = Pose((double)quarter / quarters), EaseIn = 0, EaseOut = 0, PathToNext = "Linear" });
        // Records the axis, the signed degrees and whether each object spins about its own center;
        // the instance is not kept here.
        _ = new IwAnimationRotationCycle(track)
        {
            Axis = axis,
            Degrees = degrees,
            IndividualCenters = center == RotationCenter.EachObject
        };
        // Repeats of 1 turns repeating off, n above 1 repeats n-1 more times, and 0 turns
        // repeating on with a count of 0, the to-the-end case.
        track.SetRepeat(repeats != 1, repeats is 0 ? 0 : repeats - 1, 0);
        // The sequence only grows to fit the track's playback end; it is never shortened here.
        Editor.Sequence.Length = Math.Max(Editor.Sequence.Length, track.PlaybackEnd);
        Editor.Sequence.Validate();
    }
}
