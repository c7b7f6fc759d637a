/*
 * Changes an animation sequence's total length in one of two ways. Without scaling, the new length
 * is clamped so it never cuts off playback. With scaling, every key time, mirror offset and
 * duration, and repeat delay is multiplied by the ratio of new length to old. TryPlan checks the
 * editor and the timing, then records before and after values in an immutable Plan. A derived
 * command passes that plan to the constructor. Execute and undo both replay it through Set, one in
 * each direction, resolving the stored ids against the live sequence.
 */
using Teltazo.VPGATopLevelObjects.Animation;
using Teltazo.Cyborg3D.Animation;

namespace Teltazo.PelsaVia.Animation;

/// <summary>Undoable command for changing the full playback/looping-cycle length.</summary>
internal abstract class DurationAnimationCommand : AnimationEditCommand
{
	private readonly Plan plan;

	protected DurationAnimationCommand(AnimationEditor editor, Plan plan) : base(editor) => this.plan = plan;

	protected static bool TryPlan(
		AnimationEditor editor,
		double seconds,
		bool scaleTiming,
		out Plan plan,
		out string error)
	{
		plan = null;
		error = null;
		if (editor?.Node.IsDisposed != false)
		{
			error = "Select an animation first.";
			return false;
		}

		var sequence = editor.Sequence;
		if (sequence.FramesPerSecond is < 1 or > 240)
		{
			error = "Set a valid animation frame rate first.";
			return false;
		}

		double frame = 1.0 / sequence.FramesPerSecond;
		if (!double.IsFinite(seconds) || seconds < frame - 0.000000001 || seconds > 86400)
		{
			error = $"Duration must be at least one frame ({AnimationTime.Duration(frame)}) and no more than 24 hours.";
			return false;
		}
		seconds = Math.Max(frame, seconds);

		if (editor.HasActiveEdit)
		{
			error = "Finish the current keyframe edit before changing the duration.";
			return false;
		}

		if (!double.IsFinite(sequence.Length) || sequence.Length <= 0)
		{
			error = "The current animation duration is invalid.";
			return false;
		}
		// A request equal to the current length succeeds but leaves plan null, so callers must
		// treat a successful result with a null plan as having nothing to do.
		if (Math.Abs(seconds - sequence.Length) < 1E-08)
			return true;

		var groups = sequence.Tracks
			.SelectMany(track => track.Channels)
			.Select(channel => channel.Keyframes)
			.Concat(sequence.CameraCompositions.Select(composition => composition.Keys))
			.ToArray();
		var allKeys = groups.SelectMany(group => group).ToArray();
		// finiteEnd is the latest time playback reaches. Endlessly repeating tracks (RepeatCount
		// 0) count up to their cycle end, other tracks up to their playback end, and camera
		// composition keys count too. An empty sequence gives 0.
		double finiteEnd = Math.Max(
			sequence.Tracks.Select(track => track.RepeatPlayback && track.RepeatCount == 0
				? track.CycleEnd
				: track.PlaybackEnd).DefaultIfEmpty(0d).Max(),
			sequence.CameraCompositions.SelectMany(c => c.Keys).Select(k => k.Time).DefaultIfEmpty(0d).Max());
		if (!scaleTiming && finiteEnd > seconds + 1E-08)
		{
			error = $"Cannot shorten to {AnimationTime.Duration(seconds)}: animation playback extends to {AnimationTime.Duration(finiteEnd)}. " +
				"No keys or mirrored returns were removed. Choose a longer duration or Scale animation to fit.";
			return false;
		}
		if (!scaleTiming)
			seconds = Math.Max(seconds, finiteEnd);
		if (Math.Abs(seconds - sequence.Length) < 1E-08)
			return true;

		// Shortening from 10 seconds to 5 gives a ratio of 0.5, so a key at 4 seconds moves to 2
		// seconds.
		double ratio = scaleTiming ? seconds / sequence.Length : 1;
		if (scaleTiming)
		{
			// Each group's neighbouring keys are compared in stored order, and the scaled gap
			// between them must stay at least one frame. Mirrored object tracks must also keep a
			// scaled mirror duration of at least one frame.
			bool tooDense = groups.Any(g => g.Zip(g.Skip(1), (a, b) => (b.Time - a.Time) * ratio).Any(gap => gap < frame - 0.000000001))
				|| sequence.ObjectTracks.Any(t => t.MirrorPlayback
					&& t.MirrorDuration * ratio < frame - 0.000000001);
			if (tooDense)
			{
				error = $"Scaling to {AnimationTime.Duration(seconds)} would put keyframes less than one frame apart at {sequence.FramesPerSecond} FPS. " +
					"Choose a longer duration or adjust the keyframes first.";
				return false;
			}
		}

		var keys = allKeys
			.Select(k => new KeyTime(k.Id, k.Time, scaleTiming ? Math.Min(seconds, k.Time * ratio) : k.Time))
			.ToArray();
		var mirrors = sequence.ObjectTracks.Where(t => t.MirrorPlayback).Select(t => new MirrorTime(
			t.Id, t.MirrorOffset, t.HasCustomMirrorDuration ? t.MirrorDuration : null,
			t.MirrorOffset * ratio, t.HasCustomMirrorDuration ? t.MirrorDuration * ratio : null)).ToArray();
		// Both the before and after values are validated, so undo can never restore a time outside
		// the old length.
		if (keys.Any(k => !double.IsFinite(k.Before) || k.Before < 0 || k.Before > sequence.Length
				|| !double.IsFinite(k.After) || k.After < 0 || k.After > seconds)
			|| mirrors.Any(m => !double.IsFinite(m.AfterOffset) || m.AfterOffset < 0 || m.AfterOffset > 86400
				|| (m.AfterDuration is double d && (!double.IsFinite(d) || d <= 0 || d > 86400)))
			|| !double.IsFinite(finiteEnd) || finiteEnd > sequence.Length + 1E-08)
		{
			error = "The animation contains invalid keyframe or mirror timing. Correct those before changing its duration.";
			return false;
		}
		var repeats = sequence.Tracks.Where(t => t.RepeatPlayback)
			.Select(t => new RepeatTime(t.Id, t.RepeatCount, t.RepeatDelay, t.RepeatDelay * ratio)).ToArray();
		// The playhead scales with the timeline and is clamped into the new length.
		plan = new Plan(sequence.Length, seconds, editor.Time, Math.Clamp(editor.Time * ratio, 0, seconds),
			keys, mirrors, repeats);
		return true;
	}

	protected override void ExecuteInternal() => Set(false);
	protected override void UndoInternal() => Set(true);

	/// <summary>
	/// Repeat is switched off on each repeating track before keys and mirror timing move. It is
	/// switched back on afterwards with the delay for this direction. Only after that are the
	/// length and the playhead updated.
	/// </summary>
	private void Set(bool restore)
	{
		var keys = ResolveKeys();
		var tracks = Editor.Sequence.Tracks.ToDictionary(t => t.Id);
		var assignments = plan.Keys.Select(k => (keys[k.Id], restore ? k.Before : k.After)).ToArray();
		var timing = plan.Mirrors.Select(m => (tracks[m.Id], restore ? m.BeforeOffset : m.AfterOffset,
			restore ? m.BeforeDuration : m.AfterDuration)).ToArray();
		foreach (var repeat in plan.Repeats)
			tracks[repeat.Id].SetRepeat(false, repeat.Count, restore ? repeat.BeforeDelay : repeat.AfterDelay);
		foreach (var assignment in assignments)
			assignment.Item1.Time = assignment.Item2;
		foreach (var assignment in timing)
			assignment.Item1.SetMirrorTiming(assignment.Item2, assignment.Item3);
		foreach (var repeat in plan.Repeats)
			tracks[repeat.Id].SetRepeat(true, repeat.Count, restore ? repeat.BeforeDelay : repeat.AfterDelay);
		Editor.Sequence.Length = restore ? plan.BeforeLength : plan.AfterLength;
		Editor.SetCommandTime(restore ? plan.BeforeTime : plan.AfterTime);
	}

	protected sealed record KeyTime(Guid Id, double Before, double After);
	/// <summary>
	/// A null duration means the track had, or will have, no custom mirror duration.
	/// </summary>
	protected sealed record MirrorTime(Guid Id, double BeforeOffset, double? BeforeDuration,
		double AfterOffset, double? AfterDuration);
	protected sealed record RepeatTime(Guid Id, int Count, double BeforeDelay, double AfterDelay);
	protected sealed record Plan(double BeforeLength, double AfterLength, double BeforeTime, double AfterTime,
		KeyTime[] Keys, MirrorTime[] Mirrors, RepeatTime[] Repeats);
}
