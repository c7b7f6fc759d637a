/*
 * Edits object-transform animation tracks: appending keyframes to extend a track, growing a track
 * by dragging its end pose, changing duration and mirrored return, inserting keyframes, creating
 * tracks and setting position interpolation. Methods ending in DuringEdit call BeginEdit and
 * change the model directly, while TrySetObjectMirror and the interpolation setter run their
 * change through Change. After a change that can lengthen a track, Sequence.Length is raised to
 * cover track.PlaybackEnd but is not lowered. The editor also keeps a map of held object tracks,
 * frozen at a time while MoveObjects is off, and raises request events, most of them after pausing
 * playback.
 */
using System.IO;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects.Animation;
using Teltazo.PelsaVia.Animation;

namespace Teltazo.Cyborg3D.Animation;

public sealed partial class AnimationEditor
{
	/// <summary>
	/// Appends a keyframe at newEnd, which TryGetObjectExtensionTime derives from seconds, copying
	/// the easing and path of the last key and using endPose when given. The track needs at least
	/// one transform key because keys[^1] is read. If the last key lies before track.End, a copy of
	/// it is first pinned at the old end. Example: last key at 4.0 and End 5.0 give a copy at 5.0
	/// and then the new key, so the pose stays still from 4.0 to 5.0 before the new segment moves.
	/// </summary>
	internal bool TryExtendObjectTrackDuringEdit(
		IwAnimationTrack track,
		double seconds,
		out string? error,
		IwObjectTransformPose? endPose = null)
	{
		endPose?.Validate();
		if (!TryGetObjectExtensionTime(track, seconds, out double newEnd, out error)) {
			return false;
		}

		IReadOnlyList<IwObjectTransformKeyframe> keys = track.ObjectTransformKeys;
		IwObjectTransformKeyframe previous = keys[^1];
		// Builds a key that repeats the last key's pose, easing and path at a new time.
		IwObjectTransformKeyframe CopyAt(double at) =>
			new()
			{
				Time = at,
				Pose = previous.Pose,
				EaseIn = previous.EaseIn,
				EaseOut = previous.EaseOut,
				PathToNext = previous.PathToNext
			};

		double oldEnd = track.End;
		BeginEdit();
		// The 1e-9 tolerance stops a duplicate key from being added when the last key already sits
		// at the track end.
		if (oldEnd - previous.Time > 0.000000001) {
			track.AddKeyframe(CopyAt(oldEnd));
		}

		IwObjectTransformKeyframe created = CopyAt(newEnd);
		if (endPose is not null) {
			created.Pose = endPose;
		}

		track.AddKeyframe(created);
		Sequence.Length = Math.Max(Sequence.Length, track.PlaybackEnd);
		ObjectKeyframeChanged?.Invoke(created);
		Seek(newEnd, false);
		return true;
	}

	/// <summary>
	/// Records the baseline for a drag: the last pose, the track end where the dragged key starts,
	/// the sequence length before the drag, and the translation distance and duration of the first
	/// segment, which later set the drag speed. It throws when the track has fewer than two
	/// transform keys.
	/// </summary>
	internal ObjectDragExtension PrepareObjectDragExtension(IwAnimationTrack track)
	{
		RequireObjectTrack(track);
		IReadOnlyList<IwObjectTransformKeyframe> keys = track.ObjectTransformKeys;
		if (keys.Count < 2) {
			throw new InvalidDataException("The object track needs at least two transform keyframes.");
		}

		return new ObjectDragExtension
		{
			Track = track,
			StartPose = keys[^1].Pose,
			StartTime = track.End,
			OriginalLength = Sequence.Length,
			FirstDistance = Math.Sqrt((keys[1].Pose.Translation - keys[0].Pose.Translation).LengthSquared()),
			FirstDuration = keys[1].Time - keys[0].Time
		};
	}

	/// <summary>
	/// Called for each drag update with the same extension. The first update that moves away from
	/// the start pose appends a key through TryExtendObjectTrackDuringEdit and sets appended. Later
	/// updates only move that key's time and pose.
	/// </summary>
	internal bool TryUpdateObjectDragExtension(
		ObjectDragExtension extension,
		IwObjectTransformPose pose,
		out bool appended,
		out string? error)
	{
		appended = false;
		error = null;
		IwAnimationTrack track = extension.Track;
		RequireObjectTrack(track);
		pose.Validate();
		double distance = Math.Sqrt(
			(pose.Translation - extension.StartPose.Translation).LengthSquared());
		IwCameraRotation rotation = pose.Rotation;
		IwCameraRotation startRotation = extension.StartPose.Rotation;
		// Absolute dot product of the two rotation quaternions; q and -q give the same rotation,
		// so a value of 1 means the orientation did not change.
		double orientation = Math.Abs(
			rotation.X * startRotation.X +
			rotation.Y * startRotation.Y +
			rotation.Z * startRotation.Z +
			rotation.W * startRotation.W);
		// With no key appended yet and no change in translation, rotation or scale, the update
		// succeeds without touching the track.
		if (extension.Key is null &&
			distance <= 0.000000001 &&
			orientation >= 1.0 - 0.000000000001 &&
			(pose.Scale - extension.StartPose.Scale).LengthSquared() <= 0.000000000000000001) {
			return true;
		}

		// Duration scales with the first segment's speed. Example: a first segment of 10 units in
		// 2 s and a drag of 5 units give 1 s. If either distance is about zero, a fixed 2 s is
		// used.
		double rawDuration = extension.FirstDistance > 0.000000001 && distance > 0.000000001
			? distance / extension.FirstDistance * extension.FirstDuration
			: 2.0;
		// The snapped duration is kept at one frame or more, for example 1/30 s at 30 frames per
		// second.
		double duration = Math.Max(1.0 / Sequence.FramesPerSecond, SnapTime(rawDuration));
		double at = extension.StartTime + duration;
		if (!double.IsFinite(at) ||
			at > MaximumTime ||
			!FitsTrackPlayback(track, extension.Key, at)) {
			error = "That movement would extend the animation beyond the 24-hour limit.";
			return false;
		}

		// EndEdit runs before TryExtendObjectTrackDuringEdit, which calls BeginEdit itself.
		if (extension.Key is null) {
			if (!TryGetObjectExtensionTime(track, duration, out _, out error)) {
				return false;
			}

			EndEdit();
			if (!TryExtendObjectTrackDuringEdit(track, duration, out error, pose)) {
				return false;
			}
			IReadOnlyList<IwObjectTransformKeyframe> generated = track.ObjectTransformKeys;
			extension.Key = generated[^1];
			appended = true;
			return true;
		}

		BeginEdit();
		extension.Key.Time = at;
		extension.Key.Pose = pose;
		// Segments are rebuilt here because the key's time was set directly rather than through
		// AddKeyframe.
		track.PrimaryChannel.RebuildSegments();
		// Measuring from OriginalLength lets the sequence shrink back when the drag is pulled in
		// again.
		Sequence.Length = Math.Max(extension.OriginalLength, track.PlaybackEnd);
		ObjectKeyframeChanged?.Invoke(extension.Key);
		Seek(at, false);
		return true;
	}

	/// <summary>
	/// The holds map is copied, so later edits do not change the snapshot.
	/// </summary>
	internal PlaybackState CapturePlaybackState() =>
		new(MoveObjects, FollowCamera, new Dictionary<Guid, double>(heldObjectTracks));

	internal void RestorePlaybackState(PlaybackState state)
	{
		MoveObjects = state.MoveObjects;
		FollowCamera = state.FollowCamera;
		heldObjectTracks.Clear();
		foreach (KeyValuePair<Guid, double> hold in state.Holds) {
			heldObjectTracks.Add(hold.Key, hold.Value);
		}
	}

	/// <summary>
	/// When all and enabled are both true, camera following and object motion are turned on and
	/// every hold is cleared. Otherwise each camera track sets FollowCamera, and other tracks only
	/// have their hold released when enabled is true. Disabling an object track leaves its hold
	/// unchanged.
	/// </summary>
	internal void ApplyPlaybackStateForCommand(
		IEnumerable<IwAnimationTrack> tracks,
		bool enabled,
		bool all)
	{
		if (all && enabled) {
			MoveObjects = true;
			FollowCamera = true;
			heldObjectTracks.Clear();
		}
		else {
			foreach (IwAnimationTrack track in tracks) {
				if (track.Kind == IwAnimationTrackKind.Camera) {
					FollowCamera = enabled;
				}
				else if (enabled) {
					heldObjectTracks.Remove(track.Id);
				}
			}
		}

		// Camera-path inspection is left when following the camera is switched on.
		if (enabled && FollowCamera && InspectingCameraPath) {
			InspectCameraPath(false);
		}
	}

	/// <summary>
	/// Turning MoveObjects off freezes every object track at the current Time. Turning it on clears
	/// all holds.
	/// </summary>
	public void SetMoveObjects(bool enabled)
	{
		if (MoveObjects == enabled) {
			return;
		}

		MoveObjects = enabled;
		heldObjectTracks.Clear();
		if (!enabled) {
			foreach (IwAnimationTrack track in Sequence.ObjectTracks) {
				heldObjectTracks[track.Id] = Time;
			}
		}

		Notify();
	}

	/// <summary>
	/// A track counts as held only while MoveObjects is off, the track belongs to this sequence and
	/// it has an entry in the holds map.
	/// </summary>
	internal bool IsObjectTrackHeld(IwAnimationTrack track) =>
		!MoveObjects &&
		ReferenceEquals(track?.Parent, Sequence) &&
		heldObjectTracks.ContainsKey(track.Id);

	internal double ObjectPreviewTime(IwAnimationTrack track, double at) =>
		IsObjectTrackHeld(track) ? heldObjectTracks[track.Id] : at;

	internal void ReleaseObjectTrackHold(IwAnimationTrack track)
	{
		if (ReferenceEquals(track?.Parent, Sequence) &&
			heldObjectTracks.Remove(track.Id)) {
			Notify();
		}
	}
	internal event Action? EndAnimatingRequested;

	internal Func<bool>? AnimationEditingActive { get; set; }

	internal Func<bool>? CanEndAnimating { get; set; }

	/// <summary>
	/// A missing CanEndAnimating delegate counts as false.
	/// </summary>
	internal bool CanRequestEndAnimating =>
		EndAnimatingRequested is not null &&
		(CanEndAnimating?.Invoke() ?? false);

	internal void RequestEndAnimating()
	{
		if (!CanRequestEndAnimating) {
			return;
		}

		RequestPause();
		EndAnimatingRequested?.Invoke();
	}
	internal event Action? AnimationRenderRequested;

	internal event Action? AnimationPreviewRequested;

	internal bool CanRequestAnimationPreview =>
		AnimationPreviewRequested is not null &&
		AnimationEditCommand.CanEdit(this);

	internal void RequestAnimationPreview()
	{
		if (!CanRequestAnimationPreview) {
			return;
		}

		RequestPause();
		AnimationPreviewRequested?.Invoke();
	}
	internal event Action<IwAnimationTrack>? TrackEditRequested;

	/// <summary>
	/// Returns nothing when the context track is outside the selection. Selected nodes map to their
	/// tracks only when every node is a track, segment or channel. If the context track is among
	/// them, the whole set is returned; otherwise only the context track is.
	/// </summary>
	internal IwAnimationTrack[] TracksForPropertyEdit(IwAnimationTrack? contextTrack = null)
	{
		if (contextTrack is not null && !Selection.Owns(contextTrack)) {
			return [];
		}

		IReadOnlyList<GraphNode> selected = Selection.SelectedNodes;
		IwAnimationTrack[] selectedTracks = selected.All(static node =>
				node is IwAnimationTrack or IwAnimationSegment or IwAnimationChannel)
			? selected.Select(AnimationSelection.TrackOf).Distinct().ToArray()
			: [];
		return contextTrack is null || selectedTracks.Contains(contextTrack)
			? selectedTracks
			: [contextTrack];
	}

	/// <summary>
	/// Allowed for a multi-track selection, or for a single track that is an object track.
	/// </summary>
	internal bool CanRequestTrackEdit(IwAnimationTrack? track)
	{
		IwAnimationTrack[] tracks = TracksForPropertyEdit(track);
		return AnimationEditCommand.CanEdit(this) &&
			TrackEditRequested is not null &&
			(tracks.Length > 1 ||
				tracks.Length == 1 && tracks[0].Kind == IwAnimationTrackKind.Objects);
	}

	internal void RequestTrackEdit(IwAnimationTrack? track)
	{
		if (!CanRequestTrackEdit(track)) {
			return;
		}

		RequestPause();
		// Only the first resolved track is passed to the handler.
		TrackEditRequested?.Invoke(TracksForPropertyEdit(track)[0]);
	}

	internal bool CanRequestAnimationRender =>
		AnimationRenderRequested is not null;

	internal void RequestAnimationRender()
	{
		if (!AnimationEditCommand.CanEdit(this)) {
			return;
		}

		RequestPause();
		AnimationRenderRequested?.Invoke();
	}
	public event Action? ObjectAnimationRequested;

	public event Action? MirrorExplodeRequested;

	public event Action? StringObjectMovementRequested;

	public void RequestStringObjectMovement()
	{
		RequestPause();
		StringObjectMovementRequested?.Invoke();
	}

	public event Action<double>? ObjectPreviewRequested;

	public event Action<IwObjectTransformKeyframe>? ObjectKeyframeChanged;

	public void RequestObjectAnimation()
	{
		if (!ObjectAnimationCommand.CanExecute(this)) {
			return;
		}

		RequestPause();
		ObjectAnimationRequested?.Invoke();
	}

	public void RequestMirrorExplode()
	{
		if (!MirrorExplodeCommand.CanExecute(this)) {
			return;
		}

		RequestPause();
		MirrorExplodeRequested?.Invoke();
	}

	/// <summary>
	/// Non-finite input is ignored. The value is snapped, clamped to the range 0 to MaximumTime,
	/// and the sequence is lengthened to reach it.
	/// </summary>
	internal void SetObjectKeyframeTime(double value)
	{
		if (!double.IsFinite(value)) {
			return;
		}

		BeginEdit();
		time = Math.Clamp(SnapTime(value), 0.0, MaximumTime);
		Sequence.Length = Math.Max(Sequence.Length, time);
		Notify();
	}

	/// <summary>
	/// Rescales the track to the requested length. Input must be finite and lie between one frame
	/// and the forward budget, with 1e-9 slack on each side. Snapping can push the value over the
	/// budget, so it is checked again afterwards. Example: keys 0.1 s apart on a track shortened
	/// from 4 s to 1 s end up 0.025 s apart, which is below a 1/30 s frame, so the change is
	/// refused.
	/// </summary>
	internal bool TrySetObjectDurationDuringEdit(
		IwAnimationTrack track,
		double seconds,
		out string? error)
	{
		RequireObjectTrack(track);
		double frame = 1.0 / Sequence.FramesPerSecond;
		error = "Choose a duration of at least one frame that fits within the animation time limit.";
		double maximum = MaximumForwardDuration(track, track.Start);
		if (!double.IsFinite(seconds) || seconds < frame - 1E-09 || seconds > maximum + 1E-09) {
			return false;
		}

		seconds = Math.Max(frame, SnapTime(seconds));
		if (seconds > maximum + 1E-09) {
			return false;
		}

		// A zero track duration makes scale infinite, and the IsFinite test rejects it.
		double scale = seconds / track.Duration;
		if (track.Start + seconds > MaximumTime || !double.IsFinite(scale) || scale <= 0.0) {
			return false;
		}

		foreach (IwAnimationChannel channel in track.Channels) {
			IwAnimationKeyframe[] keys = channel.Keyframes.OrderBy(static key => key.Time).ToArray();
			for (int index = 1; index < keys.Length; index++) {
				if ((keys[index].Time - keys[index - 1].Time) * scale < frame - 1E-09) {
					error = "That duration would put existing keyframes less than one frame apart.";
					return false;
				}
			}
		}

		BeginEdit();
		track.SetRange(track.Start, track.Start + seconds);
		Sequence.Length = Math.Max(Sequence.Length, track.PlaybackEnd);
		// The playhead moves to the new track end.
		time = track.End;
		error = null;
		Notify();
		return true;
	}

	internal bool TrySetObjectMirrorDuringEdit(
		IwAnimationTrack track,
		bool enabled,
		double offset,
		out string? error)
	{
		RequireObjectTrack(track);
		if (!ValidateObjectMirror(track, enabled, offset, out error)) {
			return false;
		}

		BeginEdit();
		ApplyObjectMirror(track, enabled, offset);
		error = null;
		Notify();
		return true;
	}

	internal bool TrySetObjectMirror(
		IwAnimationTrack track,
		bool enabled,
		double offset,
		out string? error)
	{
		RequireObjectTrack(track);
		if (!ValidateObjectMirror(track, enabled, offset, out error)) {
			return false;
		}

		RequestPause();
		Change(() => ApplyObjectMirror(track, enabled, offset));
		SetStatus(enabled
			? $"Mirrored return starts {AnimationTime.Duration(offset)} after the track ends and finishes at {AnimationTime.Duration(track.PlaybackEnd)}."
			: "Mirrored return disabled. The forward keyframes are unchanged.");
		error = null;
		return true;
	}

	/// <summary>
	/// Works out the full playback end: the forward end, plus the offset and mirror duration when
	/// mirroring, plus the string tail; each repeat then adds the cycle length and the delay.
	/// Example: Start 0, End 10, offset 2, mirror duration 10, tail 0 gives 22; with 2 repeats and
	/// a delay of 1 the end is 22 + 2 × 23 = 68.
	/// </summary>
	private static bool ValidateObjectMirror(
		IwAnimationTrack track,
		bool enabled,
		double offset,
		out string? error)
	{
		error = "Mirror Delay must be nonnegative and the complete mirrored return must fit within 24 hours.";
		double mirroredEnd = (enabled ? track.End + offset + track.MirrorDuration : track.End) +
			track.StringPlaybackTail;
		double playbackEnd = track.RepeatPlayback && track.RepeatCount > 0
			? mirroredEnd + track.RepeatCount * (mirroredEnd - track.Start + track.RepeatDelay)
			: mirroredEnd;
		return double.IsFinite(offset) &&
			offset >= 0.0 &&
			offset <= MaximumTime &&
			playbackEnd <= MaximumTime + 1E-9;
	}

	/// <summary>
	/// Works the same playback formula backwards to get the longest forward span that still fits.
	/// Repeat delays are subtracted from the remaining time, the rest is split across repeats + 1
	/// cycles, and the string tail is removed from each cycle. A mirror without a custom duration
	/// takes as long as the forward part, which is why the remainder after the offset is halved.
	/// </summary>
	private static double MaximumForwardDuration(IwAnimationTrack track, double start)
	{
		int repeats = track.RepeatPlayback ? track.RepeatCount : 0;
		double playbackBudget = MaximumTime - start -
			repeats * track.RepeatDelay;
		double cycleBudget = playbackBudget / (repeats + 1) - track.StringPlaybackTail;
		return track.MirrorPlayback
			? (track.HasCustomMirrorDuration
				? cycleBudget - track.MirrorOffset - track.MirrorDuration
				: (cycleBudget - track.MirrorOffset) / 2.0)
			: cycleBudget;
	}

	private void ApplyObjectMirror(IwAnimationTrack track, bool enabled, double offset)
	{
		if (!enabled) {
			track.MirrorPlayback = false;
		}

		// The offset is stored even when mirroring is turned off.
		track.MirrorOffset = offset;
		if (enabled) {
			track.MirrorPlayback = true;
		}

		Sequence.Length = Math.Max(Sequence.Length, track.PlaybackEnd);
	}

	/// <summary>
	/// Keys the pose evaluated at the snapped current time, or the identity pose when evaluation
	/// returns null.
	/// </summary>
	internal IwObjectTransformKeyframe InsertObjectKeyframeDuringEdit(IwAnimationTrack track)
	{
		RequireObjectTrack(track);
		double at = Math.Clamp(SnapTime(Time), 0.0, MaximumTime);
		IwObjectTransformPose pose = EvaluateObjectTransform(track, at) ??
			IwObjectTransformPose.Identity;
		IwObjectTransformKeyframe keyframe = SetObjectKeyframeDuringEdit(track, pose, at);
		Seek(keyframe.Time, false);
		return keyframe;
	}

	public IwAnimationTrack AddDuringEdit(
		IEnumerable<Guid> ids,
		IwVector3d? pivot = null)
	{
		BeginEdit();
		IwAnimationTrack track = CreateObjectTrack(
			ids,
			pivot,
			IwObjectTransformMode.Shared,
			Guid.Empty,
			IwMirrorExplodeAxes.All);
		Activate(track);
		return track;
	}

	public IwAnimationTrack AddMirrorExplodeDuringEdit(
		IEnumerable<Guid> ids,
		Guid driverId,
		IwVector3d center,
		IwMirrorExplodeAxes axes = IwMirrorExplodeAxes.All)
	{
		BeginEdit();
		IwAnimationTrack track = CreateObjectTrack(
			ids,
			center,
			IwObjectTransformMode.MirrorExplode,
			driverId,
			axes);
		Activate(track);
		return track;
	}

	/// <summary>
	/// Uses the current Time when no time is given.
	/// </summary>
	public IwObjectTransformPose? EvaluateObjectTransform(
		IwAnimationTrack track,
		double? at = null)
	{
		RequireObjectTrack(track);
		double when = at ?? Time;
		return ObjectTransformAnimation.Evaluate(
			track.ObjectTransformKeys,
			when,
			true,
			true);
	}

	/// <summary>
	/// Empty and repeated ids are dropped, and at least two distinct objects must remain. The name
	/// number counts existing string-movement tracks plus one.
	/// </summary>
	public IwAnimationTrack AddStringMovementDuringEdit(
		IEnumerable<Guid> ids,
		IwVector3d leaderCenter)
	{
		Guid[] numberedIds = ids.Where(static id => id != Guid.Empty).Distinct().ToArray();
		if (numberedIds.Length < 2) {
			throw new InvalidDataException("Select at least two objects in movement order.");
		}
		BeginEdit();
		IwAnimationTrack track = CreateObjectTrack(
			numberedIds,
			leaderCenter,
			IwObjectTransformMode.Shared,
			Guid.Empty,
			IwMirrorExplodeAxes.All);
		track.Name = "String Movement " +
			(Sequence.ObjectTracks.Count(static candidate =>
				candidate.TransformMode == IwObjectTransformMode.StringMovement) + 1);
		track.ConfigureStringMovement(
			leaderCenter,
			IwStringSpacingMode.TimeDelay,
			IwStringFollowMode.FollowString,
			Math.Min(0.2, (MaximumTime - track.End) / (numberedIds.Length - 1)),
			5.0);
		Sequence.Length = Math.Max(Sequence.Length, track.PlaybackEnd);
		Activate(track);
		return track;
	}

	internal bool CanSetSelectedObjectPositionInterpolation =>
		SelectedAnimationNode is IwAnimationTrack { Kind: IwAnimationTrackKind.Objects } ||
		SelectedAnimationNode is IwObjectTransformKeyframe;

	/// <summary>
	/// Maps the stored path names to the Linear and NURBS labels. A mixed selection or an unknown
	/// name yields null.
	/// </summary>
	internal string? SelectedObjectPositionInterpolation
	{
		get {
			string[] paths = SelectedObjectPositionSegmentStarts()
				.Select(static key => key.PathToNext)
				.Distinct()
				.ToArray();
			return paths.Length == 1 ? paths[0] switch {
				"Linear" => "Linear",
				"3D spline" => "NURBS",
				_ => null
			} : null;
		}
	}

	/// <summary>
	/// Labels other than Linear and NURBS throw. For a whole-track selection, the last key's
	/// PathToNext is also set, although no segment starts at that key.
	/// </summary>
	internal void SetSelectedObjectPositionInterpolation(string interpolation)
	{
		string path = interpolation switch {
			"Linear" => "Linear",
			"NURBS" => "3D spline",
			_ => throw new ArgumentException(
				"Choose Linear or NURBS position interpolation.",
				nameof(interpolation))
		};
		IwObjectTransformKeyframe[] starts = SelectedObjectPositionSegmentStarts();
		if (starts.Length == 0) {
			return;
		}

		bool wholeTrack = SelectedAnimationNode is IwAnimationTrack;
		Change(() => {
			foreach (IwObjectTransformKeyframe start in starts) {
				start.PathToNext = path;
			}

			if (wholeTrack &&
				Selected is IwAnimationTrack track) {
				IReadOnlyList<IwObjectTransformKeyframe> keys = track.ObjectTransformKeys;
				keys[^1].PathToNext = path;
			}

			Status = wholeTrack
				? interpolation + " position interpolation applied to the whole track."
				: interpolation + " position interpolation applied to the segment(s) adjacent to the selected keyframe.";
		});
	}

	/// <summary>
	/// For an object track, this returns every key except the last, since each of those starts a
	/// segment. For a keyframe of an object track in this sequence, it returns the start keys of
	/// its incoming and outgoing segments, with nulls and duplicates removed.
	/// </summary>
	private IwObjectTransformKeyframe[] SelectedObjectPositionSegmentStarts()
	{
		if (SelectedAnimationNode is IwAnimationTrack { Kind: IwAnimationTrackKind.Objects } track) {
			return track.ObjectTransformKeys.Take(
				Math.Max(0, track.ObjectTransformKeys.Count - 1)).ToArray();
		}

		if (SelectedAnimationNode is not IwObjectTransformKeyframe keyframe ||
			keyframe.Track?.Kind != IwAnimationTrackKind.Objects ||
			!ReferenceEquals(keyframe.Track.Parent, Sequence)) {
			return [];
		}

		return new[] {
			keyframe.IncomingSegment?.StartKeyframe as IwObjectTransformKeyframe,
			keyframe.OutgoingSegment?.StartKeyframe as IwObjectTransformKeyframe
		}.Where(static item => item is not null).Distinct().ToArray()!;
	}
}
