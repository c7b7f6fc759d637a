/*
 * Keeps track of which animation node is selected or being edited, and works out from that which
 * paths, tracks and scene objects the editor shows, edits and mirrors. The selection-derived
 * properties are recomputed on every read from Selection and Sequence. Editing state lives in
 * editingKeyframeId and editingSegmentId: EditKeyframe and EditSegment set them, and
 * AnimationSelectionChanged and FinishPropertyEditing clear them. Path-blend and visibility
 * changes run inside Change, handle drags use BeginEdit followed by Notify, and several actions
 * hand off to command classes. Edits that touch camera tracks first call
 * EnableCameraFollowingForOperation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Animation;
using Teltazo.PelsaVia.Animation;

namespace Teltazo.Cyborg3D.Animation;

public sealed partial class AnimationEditor
{
	/// <summary>
	/// Non-null only when exactly one node is selected and that node is a segment reported as
	/// spatial by IsSpatial.
	/// </summary>
	internal IwAnimationSegment SelectedPathSegment => Selection.Count == 1 && SelectedAnimationNode is IwAnimationSegment s && IwAnimationPathInterpolation.IsSpatial(s) ? s : null;

	internal IwAnimationTrack SelectedPathTrack => Selection.Count == 1 && SelectedAnimationNode is IwAnimationTrack t && t.PrimaryChannel?.Kind is IwAnimationChannelKind.Transform or IwAnimationChannelKind.CameraView ? t : null;

	internal IReadOnlyList<IwAnimationTrack> SelectedPathTracks =>
		Selection.SelectedNodes.OfType<IwAnimationTrack>()
		.Where(t => t.PrimaryChannel?.Kind is IwAnimationChannelKind.Transform or IwAnimationChannelKind.CameraView)
		.ToArray();

	/// <summary>
	/// Merges directly selected spatial segments with all segments of each selected path track.
	/// Segments from tracks are not passed through IsSpatial, and Distinct makes a segment selected
	/// both ways appear once.
	/// </summary>
	internal IReadOnlyList<IwAnimationSegment> SelectedPathSegments =>
		Selection.SelectedNodes
		.SelectMany(node => node is IwAnimationSegment s && IwAnimationPathInterpolation.IsSpatial(s)
			? new[] { s }
			: node is IwAnimationTrack t && SelectedPathTracks.Contains(t)
				? t.PrimaryChannel.Segments
                : Array.Empty<IwAnimationSegment>())
		.Distinct()
		.ToArray();

	internal void MakeSelectedTracksNurbs() => MakeNurbsAnimationCmd.Execute(this);

	internal void MakeSelectedTracksBezier() => MakeBezierAnimationCmd.Execute(this);

	internal void SetSegmentPathBlend(string blend)
	{
		// Converts the UI label to the stored path name. "Tangent" and "Bézier" both map to
		// "Tangent", and any other label throws before anything is changed.
		var path = blend switch
		{
			"Linear" => "Linear",
			"Tangent" or "Bézier" => "Tangent",
			"NURBS" => "3D spline",
			"Step" => "Constant",
			_ => throw new ArgumentException("Choose Linear, NURBS, Bézier, or Step.")
		};
		var segments = SelectedPathSegments;
		var tracks = SelectedPathTracks;
		// Returns early when no segments are selected. It also returns when every segment and the
		// last keyframe of every selected track already use the path. For example, choosing
		// "Linear" for a track whose segments and last key are already "Linear" does nothing.
		if (segments.Count == 0 || segments.All(s => s.PositionPath == path) && tracks.All(track =>
		{
			var keys = track.PrimaryChannel.Keyframes;
			// The last keyframe's PathToNext is compared as well, so a track counts as unchanged
			// only when that value matches too.
			return keys[^1].PathToNext == path;
		})) return;
		if (segments.Any(s => s.Track.Kind == IwAnimationTrackKind.Camera)) EnableCameraFollowingForOperation();
		RequestPause();
		// Segment updates and last-keyframe updates happen inside one Change call, so they are
		// applied together as one edit.
		Change(() =>
		{
			foreach (var s in segments) s.PositionPath = path;
			foreach (var track in tracks)
			{
				var keys = track.PrimaryChannel.Keyframes;
				keys[^1].PathToNext = path;
			}
		});
	}

	internal void ResetSegmentPathHandles() => ResetHandlesAnimationCmd.Execute(this);

	/// <summary>
	/// Keys the selection does not own are ignored. eye picks the Position handle over the
	/// CameraTarget handle, and outgoing picks which side of the key is moved.
	/// </summary>
	internal void MovePathHandle(IwAnimationKeyframe key, bool eye, bool outgoing, IwCameraVector offset)
	{
		if (!Selection.Owns(key)) return;
		if (key.Track?.Kind == IwAnimationTrackKind.Camera) EnableCameraFollowingForOperation();
		BeginEdit();
		IwAnimationPathHandles.Set(key, eye ? IwAnimationPathPoint.Position : IwAnimationPathPoint.CameraTarget, outgoing, offset);
		Notify();
	}

	public AnimationSelection Selection { get; }

	public GraphNode SelectedAnimationNode => Selection.ActiveNode;

	/// <summary>
	/// Resolves only while the single selected keyframe is alive and matches the id stored by
	/// EditKeyframe. Selecting something else makes this null even though the id itself is cleared
	/// elsewhere.
	/// </summary>
	internal IwAnimationKeyframe EditingKeyframe =>
		Selection.Count == 1 && SelectedAnimationNode is IwAnimationKeyframe key && !key.IsDisposed &&
		key.Id == editingKeyframeId ? key : null;

	internal IwAnimationSegment EditingSegment =>
		Selection.Count == 1 && SelectedAnimationNode is IwAnimationSegment segment &&
		!segment.IsDisposed && segment.UniqueGUID == editingSegmentId ? segment : null;

	/// <summary>
	/// The keyframe takes precedence, but EditKeyframe and EditSegment clear each other's id, so at
	/// most one of them resolves.
	/// </summary>
	internal GraphNode EditingPropertyNode => EditingKeyframe as GraphNode ?? EditingSegment;

	internal void EditKeyframe(IwAnimationKeyframe key)
	{
		// Does nothing when editing is not allowed or the key is not owned by the selection.
		// Otherwise it pauses, replaces the selection with this key, and seeks to its time.
		if (!AnimationEditCommand.CanEdit(this) || !Selection.Owns(key)) return;
		RequestPause();
		Selection.Select(key, SelectAction.ClearSelectionListFirst, false);
		editingSegmentId = null;
		editingKeyframeId = key.Id;
		Seek(key.Time, false);
	}

	internal void EditSegment(IwAnimationSegment segment)
	{
		if (!AnimationEditCommand.CanEdit(this) || !Selection.Owns(segment)) return;
		RequestPause();
		Selection.Select(segment, SelectAction.ClearSelectionListFirst, false);
		editingKeyframeId = null;
		editingSegmentId = segment.UniqueGUID;
		Seek(segment.Start, false);
	}

	/// <summary>
	/// Clears whichever editing id matches. An id that matches neither leaves both ids unchanged,
	/// but Notify still runs.
	/// </summary>
	internal void FinishPropertyEditing(Guid id)
	{
		if (editingKeyframeId == id) editingKeyframeId = null;
		if (editingSegmentId == id) editingSegmentId = null;
		Notify();
	}

	internal bool CameraTrackSelected
	{
		get
		{
			var track = AnimationSelection.TrackOf(SelectedAnimationNode);
			return track?.Kind == IwAnimationTrackKind.Camera && AnimationSelection.IsVisible(track);
		}
	}

	/// <summary>
	/// Empty whenever a visible camera track is selected. Otherwise it holds the distinct visible
	/// object tracks that own any selected node.
	/// </summary>
	internal IwAnimationTrack[] SelectedObjectTracks => CameraTrackSelected ? [] :
		Selection.SelectedNodes.Select(AnimationSelection.TrackOf).Where(
			t => t?.Kind == IwAnimationTrackKind.Objects && AnimationSelection.IsVisible(t.PrimaryChannel))
		.Distinct().ToArray();

	/// <summary>
	/// Whether trajectories are drawn for all enabled tracks. The default keeps the
	/// historical behavior: selecting a camera track or an object node's track
	/// reveals the corresponding path without a separate display mode.
	/// </summary>
	public bool ShowAllAnimationPaths { get; private set; }
	public void SetShowAllAnimationPaths(bool show)
	{
		// Turning all paths on also turns ShowCameraPoints on. Turning them off leaves
		// ShowCameraPoints as it was.
		ShowAllAnimationPaths = show;
		if (show) ShowCameraPoints = true;
		Notify();
	}

	/// <summary>
	/// The track must be a live, enabled camera track with an enabled, visible primary channel. A
	/// camera track whose parent is Sequence itself is shown only while FollowCamera is on.
	/// </summary>
	internal bool CanDisplayCameraTrack(IwAnimationTrack track) => track is
	{
		Kind: IwAnimationTrackKind.Camera,
		IsDisposed: false,
		Enabled: true
	} && !((track.Parent == Sequence && !FollowCamera)) && track.PrimaryChannel is { Enabled: true } a &&
		AnimationSelection.IsVisible(a);

	internal bool DisplayCameraGraphics => !IsPlaying && CanDisplayCameraTrack(Sequence.CameraTrack);

	internal bool DisplayCameraPath => DisplayCameraGraphics &&
		(ShowAllAnimationPaths || CameraTrackSelected);

	/// <summary>
	/// Camera nodes follow the camera display rules. Any other track must be hovered, own a
	/// selected node, or be active with an enabled primary channel. After that, each ancestor up to
	/// the sequence must be visible, except that a hidden track still passes when it is hovered or
	/// selected.
	/// </summary>
	internal bool IsPathNodeVisible(GraphNode node)
	{
		var track = AnimationSelection.TrackOf(node);
		if (track is null || track.IsDisposed || node.IsDisposed) return false;
		if (track.Kind == IwAnimationTrackKind.Camera)
			return !IsPlaying && CanDisplayCameraTrack(track) && AnimationSelection.IsVisible(node);
		var visibleForEdit = track == HoveredTrack ||
			Selection.SelectedNodes.Any(n => AnimationSelection.TrackOf(n) == track);
		if (!visibleForEdit && !(IsTrackActive(track) && track.PrimaryChannel?.Enabled == true))
			return false;
		for (GraphNode n = node; n is not null; n = n.Parent)
		{
			if (!n.IsNodeVisible && !(n == track && visibleForEdit)) return false;
			// The walk stops at the first sequence, so nodes above it never hide a path.
			if (n is IwAnimationSequence) break;
		}
		return true;
	}

	/// <summary>
	/// Selected objects are editable by default, matching the earlier single-track
	/// path behavior. With <see cref="ShowAllAnimationPaths"/> enabled, every visible
	/// object path is editable.
	/// </summary>
	internal IwAnimationTrack[] EditableObjectPathTracks => ShowAllAnimationPaths ?
		[.. Sequence.ObjectTracks.Where(t => IsPathNodeVisible(t.PrimaryChannel))] : SelectedObjectTracks;

	internal IwAnimationTrack[] DisplayedObjectTracks
	{
		get
		{
			var editable = EditableObjectPathTracks;
			var hovered = HoveredTrack;
			// A visible hovered object track is appended to the list, and Distinct drops it if it
			// is already editable.
			return editable.Concat(hovered?.Kind == IwAnimationTrackKind.Objects &&
				IsPathNodeVisible(hovered.PrimaryChannel) ? [hovered] : [])
				.Distinct().ToArray();
		}
	}

	internal void SetTrackVisibility(IwAnimationTrack track, bool visible)
	{
		if (visible) ShowTrackAnimationCmd.Execute(this, track);
		else HideTrackAnimationCmd.Execute(this, track);
	}

	internal void SetAllTracksVisible(bool visible)
	{
		var changed = visible ? ShowAllTracksAnimationCmd.Execute(this) : HideAllTracksAnimationCmd.Execute(this);
		// The status message is set only when the command reports that something changed.
		if (changed) SetStatus(visible ? "All tracks unhidden. Playback settings are unchanged." : "All tracks hidden. Playback settings are unchanged.");
	}

	internal void DeleteTrack(IwAnimationTrack track) => DeleteTrackAnimationCmd.Execute(this, [track]);

	/// <summary>
	/// Scene objects bound to a root-object track or to object tracks that are,
	/// directly or indirectly, relative to it.
	/// </summary>
	internal static GraphNode[] AffectedObjects(IwAnimationTrack track, PlatformContext context)
	{
		// Returns an empty array for a null or non-object track, a track not parented directly to
		// a sequence, or a null context.
		if (track?.Parent is not IwAnimationSequence sequence || context is null ||
			track.Kind != IwAnimationTrackKind.Objects) return [];
		// Repeats passes until a pass adds no id. For example, with B relative to A and C relative
		// to B, starting from A the loop collects {A, B, C}, whatever order the tracks are in.
		var affected = new HashSet<Guid> { track.Id };
		bool changed;
		do
		{
			changed = false;
			foreach (var related in sequence.ObjectTracks)
				if (related.RelativeTo is Guid parent && affected.Contains(parent))
					changed |= affected.Add(related.Id);
		} while (changed);
		// The objects bound to all collected tracks are resolved through the context, and only
		// live AbsGeometricObject nodes are kept.
		return sequence.ObjectTracks.Where(t => affected.Contains(t.Id))
			.SelectMany(t => t.ObjectIds).Distinct().Select(context.GetChildByGuid)
			.Where(n => n is AbsGeometricObject && !n.IsDisposed).ToArray();
	}

	/// <summary>
	/// Selects a keyframe, path, or track.
	/// </summary>
	public bool SelectAnimationNode(GraphNode node, SelectAction action = SelectAction.ClearSelectionListFirst) => Selection.Select(node, action, true);

	private void AnimationSelectionChanged()
	{
		// Editing ids that no longer match the new selection are dropped here, so a stale id
		// cannot resolve again later.
		if (EditingKeyframe is null) editingKeyframeId = null;
		if (EditingSegment is null) editingSegmentId = null;
		// FollowCamera is saved and restored in finally, so whatever the code below does to it,
		// including throwing, leaves the previous value in place.
		var follow = FollowCamera;
		try
		{
			var node = Selection.ActiveNode;
			var track = AnimationSelection.TrackOf(node);
			// selectedId is set only for object tracks; any other selection clears it.
			selectedId = track?.Kind == IwAnimationTrackKind.Objects ? track.Id : null;
			// A selected keyframe opens that keyframe's composition; a selected camera track opens
			// its first keyframe's composition.
			var key = node as IwCameraKeyframe ?? (node as IwAnimationSegment)?.EndKeyframe as IwCameraKeyframe ??
				(track?.Kind == IwAnimationTrackKind.Camera ? track.Keyframes.OfType<IwCameraKeyframe>().FirstOrDefault() : null);
			selectedCameraId = key?.Id;
			// selectedCompositionId is only overwritten when the key has a composition, so
			// otherwise the previous id is kept.
			if (key?.Composition is { } composition) selectedCompositionId = composition.UniqueGUID;
			MotionSelected?.Invoke(Selected);
		}
		finally { FollowCamera = follow; }
		Notify();
	}

	public void HideAnimationSelection()
	{
		var nodes = Selection.SelectedNodes;
		if (nodes.Count == 0) return;
		// The nodes are captured before the selection is cleared and are hidden inside one Change
		// call.
		Change(() => { foreach (var node in nodes) node.IsNodeVisible = false; });
		Selection.Clear();
	}

	/// <summary>
	/// Un-hides every node in Selection.Nodes, not only the selected ones.
	/// </summary>
	public void ShowAllAnimationNodes() => Change(() => { foreach (var node in Selection.Nodes) node.IsNodeVisible = true; });

	internal event Action SpatialMirrorRequested;

	internal void RequestSpatialMirror()
	{
		// The method only pauses and raises the event; the mirroring itself is left to the event's
		// listeners.
		if (!CanSpatialMirror) return;
		RequestPause();
		SpatialMirrorRequested?.Invoke();
	}

	internal bool CanSpatialMirror => AnimationEditCommand.CanEdit(this) && SpatialMirrorTracks.Length != 0;

	/// <summary>
	/// Collects the distinct tracks behind selected tracks or segments, keeping only live object
	/// tracks whose parent is the current Sequence.
	/// </summary>
	internal IwAnimationTrack[] SpatialMirrorTracks =>
		Selection.SelectedNodes.Where(node => node is IwAnimationTrack or IwAnimationSegment)
		.Select(AnimationSelection.TrackOf)
		.Where(t => t is not null && !t.IsDisposed && t.Kind == IwAnimationTrackKind.Objects && t.Parent == Sequence)
		.Distinct().ToArray();
}
