/*
 * Holds the animation editor's operations for deleting, snapping and resizing, reparenting,
 * undo/redo, loading JSON, 3D edit requests, keyframe transfer records and dropping scene cameras
 * as camera keys. Most edits are applied through Change, and undo/redo replays commands kept on
 * two stacks. Load parses data, rebinds it to the current document and restores it inside a single
 * Change. Capture and the static Restore convert keyframes to and from transfer records.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp;
using Teltazo.VPGATopLevelObjects.Animation;
using Teltazo.VPGATopLevelObjects;
using System.Text.Json.Serialization;
using System.Collections;
using System.Text.Json;
using Teltazo.PelsaVia.Animation;

namespace Teltazo.Cyborg3D.Animation;

public sealed partial class AnimationEditor
{
	private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

	/// <summary>
	/// Tracks and segments are deleted together through their owning tracks. A lone keyframe is
	/// removed only when CanRemoveKeyframe allows it. Any other mix of nodes leaves the sequence
	/// unchanged and only sets a status message.
	/// </summary>
	public void DeleteSelected()
	{
		var nodes = Selection.SelectedNodes;
		if (nodes.Count == 0) return;
		if (nodes.All(node => node is IwAnimationTrack or IwAnimationSegment))
		{
			DeleteTrackAnimationCmd.Execute(this, nodes.Select(AnimationSelection.TrackOf));
			return;
		}
		if (nodes.Count == 1 && nodes[0] is IwAnimationKeyframe keyframe)
		{
			if (CanRemoveKeyframe(keyframe)) RemoveKeyframe(keyframe);
			else SetStatus("Object motion requires at least two keyframes.");
			return;
		}
		SetStatus("Select tracks or segments, or one keyframe, to delete.");
	}

	/// <summary>
	/// Rounds to the nearest frame. At 30 fps, 1.02 s is 30.6 frames, which rounds to 31, giving
	/// about 1.0333 s. Math.Round's default rounds exact halves to the even frame.
	/// </summary>
	public double SnapTime(double value) => Snap ? Math.Round(value * Sequence.FramesPerSecond) / Sequence.FramesPerSecond : value;

	/// <summary>
	/// Execute and undo perform the same swap. The live state is captured for the snapshot's camera
	/// views, the stored state is restored, and the captured state is kept, so the next call swaps
	/// back.
	/// </summary>
	private sealed class SnapshotCommand(AnimationEditor editor, EditSnapshot state) : AnimationEditCommand(editor)
	{
		protected override void ExecuteInternal() => Swap();
		protected override void UndoInternal() => Swap();
		private void Swap()
		{
			// Playback is captured only when the stored snapshot carries playback, so both
			// directions treat playback the same way.
			var current = Editor.CaptureEdit(state.CameraViews.Keys) with
			{
				Playback = state.Playback is null ? null : Editor.CapturePlaybackState()
			};
			Editor.RestoreData(Parse(state.Data));
			Editor.RestoreCameraViews(state);
			if (state.Playback is not null) Editor.RestorePlaybackState(state.Playback);
			state = current;
		}
	}

	/// <summary>
	/// Non-finite times, motions not in ObjectTracks and motions with fewer than two keyframes are
	/// ignored.
	/// </summary>
	public void SetRange(IwAnimationTrack motion, double start, double end)
	{
		if (!double.IsFinite(start) || !double.IsFinite(end) || !Sequence.ObjectTracks.Contains(motion)) return;
		double frame = 1.0 / Sequence.FramesPerSecond;
		if (motion.AllKeyframes.Count < 2) return;
		// Finds the shortest gap between neighbouring keyframes in any channel. If no channel has
		// two keyframes, it falls back to Duration, which makes the scale factor 1.
		double shortestPathSegment = motion.Channels.SelectMany(c => c.Keyframes.Zip(c.Keyframes.Skip(1),
			(a, b) => b.Time - a.Time)).DefaultIfEmpty(motion.Duration).Min();
		// Scales the one-frame minimum so the shortest segment still lasts a frame. At 30 fps with
		// a 4 s duration and a 0.5 s gap, the minimum length is 1/30 × 8 ≈ 0.267 s.
		frame *= motion.Duration / shortestPathSegment;
		double latest = MaximumTime - motion.GetPlaybackEnd(0, frame);
		start = Math.Clamp(start, 0, Math.Max(0, latest));
		// Resizing controls a duration, so keyframe positions are stored exactly. Only
		// the already-defined default end may be limited by forward continuity; the shared
		// SetRange clamp would otherwise move an explicitly saved keyframe frame.
		double maximumEnd = start + MaximumForwardDuration(motion, start);
		motion.SetRange(start, Math.Clamp(end, start + frame, maximumEnd));
		// The sequence grows to cover the motion but never shrinks here.
		Sequence.Length = Math.Max(Sequence.Length, motion.PlaybackEnd);
		Notify();
	}
	/// <summary>
	/// Keeps the current duration, snaps the start and clamps it so the end fits before
	/// MaximumTime. SetRange then applies its own limits.
	/// </summary>
	public void Move(IwAnimationTrack motion, double start)
	{
		double d = motion.Duration;
		double latest = MaximumTime - motion.GetPlaybackEnd(0, d);
		start = Math.Clamp(SnapTime(start), 0, Math.Max(0, latest));
		SetRange(motion, start, start + d);
	}
	/// <summary>
	/// Walks the RelativeTo chain upward from the proposed parent. The seen set starts with the
	/// selected id, so reaching the selection or revisiting any id throws. Single throws if a
	/// parent id has no track. A null parent skips the walk and clears the link.
	/// </summary>
	public void SetParent(Guid? parent)
	{
		if (Selected is null) return;
		Guid? current = parent; HashSet<Guid> seen = [Selected.Id];
		while (current is not null)
		{
			if (!seen.Add(current.Value)) throw new ArgumentException("A motion cannot be relative to itself or its descendants.");
			current = Sequence.ObjectTracks.Single(m => m.Id == current).RelativeTo;
		}
		Change(() => Selected.RelativeTo = parent);
	}

	/// <summary>
	/// Uses the same chain walk, but an unknown parent ends the chain instead of throwing. It
	/// returns false when the chain reaches the selection or loops.
	/// </summary>
	public bool CanUseParent(IwAnimationTrack candidate)
	{
		var seen = new HashSet<Guid>();
		for (var item = candidate; item is not null; item = Sequence.ObjectTracks.FirstOrDefault(m => m.Id == item.RelativeTo))
			if (ReferenceEquals(item, Selected) || !seen.Add(item.Id)) return false;
		return true;
	}

	public void Undo() => Restore(undo, redo, true);
	public void Redo() => Restore(redo, undo, false);
	/// <summary>
	/// Does nothing when the stack is empty, a command is already running or the node is disposed.
	/// Undo is also blocked at a property edit history boundary.
	/// </summary>
	private void Restore(Stack<AnimationEditCommand> source, Stack<AnimationEditCommand> target, bool undoing)
	{
		if (source.Count == 0 || executingCommand || Node.IsDisposed) return;
		if (source == undo && propertyEditHistory?.AtUndoBoundary == true) return;
		RequestPause(); CancelEdit();
		// The command is peeked and popped only after it runs, so a command that throws stays on
		// its stack.
		var command = source.Peek();
		RunCommand(command, undoing); source.Pop(); target.Push(command); FinishCommand();
	}
	public void Load(string json, Guid documentId)
	{
		var data = Parse(json);
		// Data from another document is rejected if it has object ids but no object names. The
		// data is disposed before the throw.
		if (data.DocumentId != documentId)
		{
			if (data.ObjectTracks.Any(t => t.ObjectIds.Count > 0) && !data.ObjectTracks.Any(t => t.ObjectNames.Count > 0))
			{ data.Dispose(); throw new InvalidDataException("This older animation has no saved object names. Export it again from its original model to reuse it here."); }
			data.DocumentId = documentId;
			foreach (var composition in data.CameraCompositions)
				foreach (var reference in composition.GetChildren().OfType<IwSceneCameraReference>().ToArray())
					reference.Dispose();
		}
		if (Sequence.Parent?.Parent is PlatformContext context) AnimationObjectReferences.Refresh(data, context, true);
		if (Sequence.Parent is AnimationContainer) RemapImportedNodes(data);
		DiscardCameraDraft();
		// Restoring and resetting time to zero happen inside one Change. Activation is cleared
		// afterwards.
		Change(() => { RestoreData(data); time = 0; }); Activate(null);
	}

	public static double Progress(double t, double easeIn, double easeOut) => IwAnimationTiming.Progress(t, easeIn, easeOut);

	public event Action? EditCameraPointsRequested;
	internal event Action? RotateObjectRequested;
	internal event Action? WalkAroundRequested;

	public bool EditingCameraPoints { get; internal set; }

	public void EditCameraPointsIn3D()
	{
		EnableCameraFollowingForOperation();
		EditCameraPointsRequested?.Invoke();
	}
	internal void RequestRotateObject()
	{
		if (!AnimationEditCommand.CanEdit(this)) return;
		RequestPause();
		RotateObjectRequested?.Invoke();
	}

	internal void RequestWalkAround()
	{
		if (AnimationEditCommand.CanEdit(this)) WalkAroundRequested?.Invoke();
	}

	internal void RunWalkAroundPreview(AnimationEditCommand command, bool undoing)
	{
		RunCommand(command, undoing);
		Selection.Prune();
		Notify();
	}

	/// <summary>
	/// Fields that belong to other keyframe kinds become null. Only the first composition reference
	/// is kept, and SingleOrDefault throws if there is more than one automatic endpoint. Missing
	/// handle directions are stored as null.
	/// </summary>
	private static KeyframeTransfer Capture(IwAnimationKeyframe k) =>
		new(k.Id, k.Name, k.Time, k.EaseIn, k.EaseOut, k.PathToNext,
			(k as IwCameraKeyframe)?.StoredView, k.GetChildren().OfType<IwCameraCompositionReference>()
				.FirstOrDefault() is { } r ? new CameraLinkTransfer(r.UniqueGUID, r.CompositionId) : null,
			(k as IwAnimationScalarKeyframe)?.Value, (k as IwObjectTransformKeyframe)?.Pose,
			k.IsNodeVisible, [.. k.GetChildren().OfType<IwAnimationPathHandles>().Select(h =>
				new PathHandlesTransfer(h.UniqueGUID, h.Point, h.HasIncoming ? h.Incoming : null,
					h.HasOutgoing ? h.Outgoing : null))], k.GetChildren().OfType<IwObjectTransformAutomaticEndpoint>().SingleOrDefault()?.UniqueGUID,
			(k as IwCameraKeyframe)?.UseDefaultArrivalEasing == true,
			(k as IwCameraKeyframe)?.UseDefaultDepartureEasing == true);
	private static void Restore(GraphNode parent, KeyframeTransfer? k, bool camera,
		bool scalar = false, bool transform = false)
	{
		// Each kind needs exactly its own payload. A camera keyframe needs a View with no Value or
		// Transform. Other kinds need no View or Source, and a scalar keyframe needs Value only.
		// For example, a transform keyframe record that carries a Value throws.
		if (k is null || !(camera ? k.View is not null && k.Value is null && k.Transform is null :
			k.View is null && k.Source is null && (scalar ? k.Value is not null && k.Transform is null :
				k.Value is null && (transform ? k.Transform is not null : k.Transform is null))))
			throw new InvalidDataException("Invalid animation keyframe.");
		IwAnimationKeyframe target = camera ? new IwCameraKeyframe { View = k.View! } :
			scalar ? new IwAnimationScalarKeyframe { Value = k.Value!.Value } :
			transform ? new IwObjectTransformKeyframe { Pose = k.Transform! } : new();
		target.Id = k.Id; target.Name = k.Name; target.Time = k.Time; target.IsNodeVisible = k.Visible;
		target.EaseIn = k.EaseIn; target.EaseOut = k.EaseOut; target.PathToNext = k.PathToNext;
		if (target is IwCameraKeyframe c)
		{
			c.UseDefaultArrivalEasing = k.DefaultCameraArrival;
			c.UseDefaultDepartureEasing = k.DefaultCameraDeparture;
		}
		// The keyframe is attached before its child nodes are added.
		parent.AddChild(target);
		if (k.AutomaticEndpointId is { } endpoint)
		{
			if (target is not IwObjectTransformKeyframe)
				throw new InvalidDataException("Only an object transform keyframe can be an automatic endpoint.");
			target.AddChild(new IwObjectTransformAutomaticEndpoint { UniqueGUID = endpoint });
		}
		if (k.Handles?.Count > 2) throw new InvalidDataException("Too many path handle nodes.");
		foreach (var h in k.Handles ?? [])
		{
			if (h is null) throw new InvalidDataException("Missing path handle data.");
			target.AddChild(new IwAnimationPathHandles
			{ UniqueGUID = h.Id, Point = h.Point, HasIncoming = h.Incoming.HasValue,
				Incoming = h.Incoming.GetValueOrDefault(), HasOutgoing = h.Outgoing.HasValue,
				Outgoing = h.Outgoing.GetValueOrDefault() });
		}
		if (k.Source is not null)
			target.AddChild(new IwCameraCompositionReference { UniqueGUID = k.Source.Id, CompositionId = k.Source.CompositionId });
	}

	/// <summary>
	/// Recursive depth-first, pre-order enumeration: each child comes before its own descendants.
	/// </summary>
	internal static IEnumerable<GraphNode> Descendants(GraphNode parent) =>
		parent.GetChildren().SelectMany(c => new[] { c }.Concat(Descendants(c)));

	private bool IsPath(IwAnimationTrack? t) =>
		t?.Kind == IwAnimationTrackKind.Objects && IsPathNodeVisible(t.PrimaryChannel);

	internal IwCameraKeyframe? DropSceneCamera(SceneCamera camera, double? time = null)
	{
		// Returns null for a disposed or foreign camera, when the sequence is outside an
		// AnimationContainer, or when the sequence is disposed.
		if (camera is null || camera.IsDisposed || camera.Parent?.Parent != Sequence.Parent?.Parent ||
			Sequence.Parent is not AnimationContainer || Sequence.IsDisposed) return null;
		// Without an explicit time, the key is placed 2 s after the last camera key, or at 0 when
		// there are none.
		double at = time ?? (Sequence.CameraKeys.Count == 0 ? 0 : Sequence.CameraKeys[^1].Time + 2);
		if (!double.IsFinite(at) || at < 0 || at > MaximumTime) return null;
		at = SnapTime(at);
		IwCameraPose pose = camera.View; pose.Validate();
		EnableCameraFollowingForOperation();
		string name = camera.Name;
		// Names become "X", then "X (2)", "X (3)" and so on, until none matches an existing
		// composition, ignoring case.
		for (int n = 2; Sequence.CameraCompositions.Any(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase)); )
			name = $"{camera.Name} ({n++})";
		RequestPause(); InspectCameraPath(false);
		IwCameraComposition? source = null;
		// A key less than one frame away is reused, and its time is adopted so the drop replaces
		// it rather than crowding it.
		IwCameraKeyframe? key = Sequence.CameraKeys.FirstOrDefault(k => Math.Abs(k.Time - at) < 1.0 / Sequence.FramesPerSecond - 1e-9);
		bool replacesKey = key is not null;
		if (key is not null) at = key.Time;
		Change(() =>
		{
			source = new(Sequence) { Name = name }; source.SetView(0, pose, false); LinkSceneCamera(source, camera);
			if (key is null)
			{
				key = new() { Time = at };
				Sequence.GetOrCreateCameraTrack().AddKeyframe(key);
			}
			// Old composition links are removed so the key points only at the new composition.
			foreach (var existing in key.GetChildren().OfType<IwCameraCompositionReference>().ToArray()) existing.Dispose();
			key.View = pose;
			new IwCameraCompositionReference(key) { CompositionId = source.UniqueGUID };
			Sequence.Length = Math.Max(Sequence.Length, at);
			Sequence.Version = Math.Max(3, Sequence.Version);
		});
		SelectComposition(source); SelectCameraKey(key);
		Seek(at, true); SetStatus($"{camera.Name} {(replacesKey ? "replaced the camera key" : "added")} at {at:0.##} s. Undo restores the previous animation.");
		return key;
	}
}
