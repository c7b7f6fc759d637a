/*
 * Sets ease values on the keyframes at both ends of a set of animation segments as one undoable
 * edit, and can also set the path mode of scalar channels. Execute checks the segments and values,
 * then builds the command. The constructor records each distinct keyframe's ease-in, ease-out and
 * path as the "before" state and works out the "after" state. If nothing would change, the command
 * is not run. Execute and Undo write one of the two state arrays back onto keyframes looked up by
 * id.
 */
using Teltazo.VPGATopLevelObjects.Animation;
using Teltazo.PelsaVia.Animation;
namespace Teltazo.Cyborg3D.Animation;
internal sealed class SetEasingAnimationCmd : AnimationEditCommand
{
	private sealed record State(Guid Id, double In, double Out, string Path);
	private readonly State[] before, after; private readonly bool camera;
	private SetEasingAnimationCmd(AnimationEditor editor, IwAnimationSegment[] segments, double? start, double? end, bool scalarPath) : base(editor)
	{
		camera = segments.Any(s => s.Track.Kind == IwAnimationTrackKind.Camera);
		// Keyframes shared by adjacent segments appear only once because of Distinct. The order of
		// this array also sets the order of the after array.
		before = segments.SelectMany(s => new[] { s.StartKeyframe, s.EndKeyframe }).Distinct().Select(k => new State(k.Id, k.EaseIn, k.EaseOut, k.PathToNext)).ToArray();
		var states = before.ToDictionary(s => s.Id);
		foreach (var s in segments)
		{
			// Each segment's start value goes into its start keyframe's ease-out.
			var state = states[s.StartKeyframe.Id]; if (start is not null) state = state with { Out = start.Value };
			// Both values must be exactly 0 to give "Linear". For example, 0 and 0 gives Linear,
			// while 0 and 50 gives "3D spline". A null start also gives "3D spline".
			if (scalarPath && s.Channel.IsScalar) state = state with { Path = start == 0d && end == 0d ? "Linear" : "3D spline" };
			states[state.Id] = state;
			// This reads the entry already held in the dictionary, so a keyframe that ends one
			// segment and starts the next keeps both its new In and its new Out, whichever segment
			// comes first.
			if (end is not null) states[s.EndKeyframe.Id] = states[s.EndKeyframe.Id] with { In = end.Value };
		}
		after = before.Select(s => states[s.Id]).ToArray();
	}
	internal static bool CanExecute(AnimationEditor editor, IEnumerable<IwAnimationSegment> segments, bool spatialOnly = false) =>
		CanEdit(editor) && segments is not null && segments.Any() && segments.All(s => s is not null && editor.Selection.Owns(s) && s.StartKeyframe is not null && s.EndKeyframe is not null && s.PositionPath != "Constant" && (!spatialOnly || IwAnimationPathInterpolation.IsSpatial(s)));
	internal static bool Execute(AnimationEditor editor, IEnumerable<IwAnimationSegment> targets, double? start, double? end, bool scalarPath = false)
	{
		var a = (targets is null ? Array.Empty<IwAnimationSegment>() : targets.Distinct().ToArray());
		// Spatial segments are required unless scalarPath is set. Any given value must be finite
		// and between 0 and 100 inclusive.
		if (!CanExecute(editor, a, !scalarPath) || new[] { start, end }.Any(v => v is not null && (!double.IsFinite(v.Value) || v < 0 || v > 100))) return false;
		// An edit that matches the current values returns false and is never passed to the editor.
		var c = new SetEasingAnimationCmd(editor, a, start, end, scalarPath); return !c.before.SequenceEqual(c.after) && editor.ExecuteCommand(c);
	}

	protected override void ExecuteInternal() { Apply(after); if (camera) Editor.EnableCameraFollowingForOperation(); }

	protected override void UndoInternal() => Apply(before);
	private void Apply(State[] values) { var k = ResolveKeys(); foreach (var v in values) { var i = k[v.Id]; i.EaseIn = v.In; i.EaseOut = v.Out; i.PathToNext = v.Path; } }
}
