/*
 * Adds one object track that spins the scene's visible movable objects once about the document up
 * axis over four seconds, starting at the snapped playhead. Execute checks the context, members
 * and time limit. It then runs the command through the editor and focuses the new track. The
 * constructor fixes the center, axis, start and a unique name. ExecuteFirst builds the keyed track
 * and adds it to the sequence.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Animation;
using Teltazo.Cyborg3D.Animation;

namespace Teltazo.PelsaVia.Animation;

/// <summary>Adds one object track turning the scene's movable objects a full revolution around their combined center.</summary>
internal sealed class TurntableTrackAnimationCmd : TrackStructureAnimationCommand
{
    private const double DurationSeconds = 4;
    private readonly Guid[] members;
    private readonly IwVector3d center;
    private readonly IwVector3d axis;
    private readonly double start;
    private readonly string name;
    private TurntableTrackAnimationCmd(AnimationEditor editor, PlatformContext context, Guid[] members) : base(editor, null)
    {
        this.members = members;
        center = AnimationEditor.MotionObjectCenter(context, members);
        axis = WorldUpAxisUtility.GetDirectionVector(context.UpDirection);
        start = editor.SnapTime(editor.Time);
        name = AnimationEditor.CopyMotionName("Turntable",
            editor.Sequence.Tracks.Select(track => track.Name).ToHashSet(StringComparer.OrdinalIgnoreCase));
    }
    public static string GetCommandName() => "Turntable Animation";
    public static string GetToolTip() => "Add one four-second, 360-degree object track around the scene's combined center and document up axis. Adjust its duration in the timeline; authored object placements stay unchanged.";
    public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/Turntable_24.png";
    public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/Turntable_32.png";
    internal static bool CanExecute(AnimationEditor editor) => AnimationEditCommand.CanEdit(editor) &&
        editor.Sequence.Parent?.Parent is PlatformContext context && !context.IsDisposed && context == Global.OpenContext;
    internal static void Execute(AnimationEditor editor)
    {
        if (!CanExecute(editor)) return;
        var context = (PlatformContext)editor.Sequence.Parent!.Parent!;
        var objects = context.GraphicObjContainer.GetVisibleGeomObjectsInTree(true)
            .Where(item => !item.IsDisposed && item.IsMoveable).Select(item => item.UniqueGUID).Distinct().ToArray();
        if (objects.Length == 0) { editor.SetStatus("Add an object to the scene before creating a turntable animation."); return; }
        var start = editor.SnapTime(editor.Time);
        // 86400 is 24 hours in seconds. A start of 86398 would end at 86402, so it is refused.
        if (!double.IsFinite(start) || start < 0 || start + DurationSeconds > 86400)
        { editor.SetStatus("Move the playhead at least four seconds before the 24-hour animation limit."); return; }
        var command = new TurntableTrackAnimationCmd(editor, context, editor.CheckedMotionMembers(objects));
        if (!editor.ExecuteCommand(command)) return;
        // The new track exists only after a successful run, because ExecuteFirst adds it.
        editor.Activate(editor.Sequence.ObjectTracks.Single(track => track.Id == command.TrackId));
        editor.Seek(command.start);
        editor.RequestFitTimeline();
        editor.SetStatus($"Added {command.name}: all {objects.Length} objects rotate together once in four seconds. Adjust the track's duration in the timeline.");
    }
    protected override void ExecuteFirst(IwAnimationTrack track)
    {
        var turntable = new IwAnimationTrack { Id = TrackId, Name = name, ObjectIds = members.ToList(),
            TransformPivot = center, ColorIndex = Editor.Sequence.ObjectTracks.Count % 8 };
        turntable.SetRange(start, start + DurationSeconds);
        var keys = turntable.ObjectTransformKeys;
        keys[0].Pose = IwObjectTransformPose.Identity;
        // The end key is a full turn. With a half-angle of π, its w is cos π = -1. That is the
        // same orientation as the identity start, but it keeps the sign continuous after the 270°
        // key, whose w is about -0.707.
        keys[^1].Pose = new IwObjectTransformPose { Rotation = new IwCameraRotation(0, 0, 0, -1) };
        // Zero easing and linear paths on evenly spaced keys give a constant spin speed.
        foreach (var key in keys) { key.EaseIn = key.EaseOut = 0; key.PathToNext = "Linear"; }
        for (var step = 1; step < 4; step++)
        {
            // angle is the quaternion half-angle, so steps 1 to 3 give 90°, 180° and 270° at one,
            // two and three seconds. For example, step 2 has sin 1 and cos 0.
            var angle = step * Math.PI / 4;
            var sinAngle = Math.Sin(angle);
            turntable.AddKeyframe(new IwObjectTransformKeyframe { Time = start + step * DurationSeconds / 4,
                EaseIn = 0, EaseOut = 0, PathToNext = "Linear",
                Pose = new IwObjectTransformPose { Rotation = new IwCameraRotation(axis.x * sinAngle, axis.y * sinAngle, axis.z * sinAngle, Math.Cos(angle)) } });
        }
        Editor.Sequence.AddChild(turntable);
        // The sequence length only grows; a sequence already longer than the turntable keeps its
        // length.
        Editor.Sequence.Length = System.Math.Max(Editor.Sequence.Length, turntable.End);
        Editor.Sequence.Validate();
    }
}
