/*
 * Converts an animation sequence to and from a versioned JSON transfer form, and also edits the
 * editor's keyframes and mirror targets. SerializeSequence flattens the sequence tree of tracks,
 * channels, keyframes, segments and camera compositions into transfer records. Parse checks size,
 * version and counts, rebuilds the node tree, and disposes the partly built sequence if any step
 * throws. CopyForNewAnimation round-trips a source through that text, drops unwanted tracks and
 * optionally all camera data, then gives every node a fresh GUID. RestoreData moves a parsed
 * sequence's children into the editor's own Sequence node.
 */
using System.IO;
using System.Text.Json;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Animation;
using Teltazo.PelsaVia.Animation;

namespace Teltazo.Cyborg3D.Animation;

public sealed partial class AnimationEditor {
  /// <summary>
  /// Object references are refreshed only when the sequence's grandparent is a PlatformContext;
  /// otherwise they are written as they currently stand.
  /// </summary>
  private static string SerializeSequence(IwAnimationSequence sequence) {
    if (sequence.Parent?.Parent is PlatformContext doc) AnimationObjectReferences.Refresh(sequence, doc);
    SequenceTransfer data = new() {
      Version=sequence.Version, DocumentId=sequence.DocumentId,
      CameraUpLock=sequence.CameraUpLock is { } up ? new(up.UniqueGUID, up.Direction) : null,
      FramesPerSecond=sequence.FramesPerSecond, Length=sequence.Length,
      Tracks=[.. sequence.Tracks.Select(t => new TrackTransfer(Kind: t.Kind, Id: t.Id, Name: t.Name, ColorIndex: t.ColorIndex, RelativeTo: t.RelativeTo, ObjectIds: t.ObjectIds, Visible: t.IsNodeVisible, ObjectNames: new(t.ObjectNames), Enabled: t.Enabled, TransformPivot: t.HasTransformPivot ? IwCameraVector.From(t.TransformPivot) : null, TransformMode: t.TransformMode, MirrorAxes: t.MirrorAxes, MirrorOffset: t.MirrorOffset, MirrorDuration: t.HasCustomMirrorDuration ? t.MirrorDuration : null, MirrorPlayback: t.MirrorPlayback, RepeatPlayback: t.RepeatPlayback, RepeatCount: t.RepeatCount, RepeatDelay: t.RepeatDelay, RotationCycle: t.RotationCycle is { } r ? new(r.UniqueGUID, IwCameraVector.From(r.Axis), r.Degrees, r.IndividualCenters) : null, ExplodeStagger: t.ExplodeStagger, MirrorExplodeDriverId: t.MirrorExplodeDriverId, GizmoX: t.GizmoX, GizmoY: t.GizmoY, GizmoZ: t.GizmoZ, CenterSource: t.CenterSource, OrientationSource: t.OrientationSource, StringSpacing: t.StringSpacing, StringFollowing: t.StringFollowing, StringDelay: t.StringDelay, StringDistance: t.StringDistance,
        Channels: [.. t.Channels.Select(c => new ChannelTransfer(Kind: c.Kind, Id: c.Id, Name: c.Name, Visible: c.IsNodeVisible, Enabled: c.Enabled,
          Keyframes: [.. c.Keyframes.Select(Capture)],
          Segments: [.. c.Segments.Select(sg => new SegmentTransfer(sg.Id, sg.Name, sg.StartKeyframeId, sg.EndKeyframeId, sg.IsNodeVisible))]))]))],
      CameraCompositions=[.. sequence.CameraCompositions.Select(c => new CompositionTransfer(c.UniqueGUID, c.Name, [.. c.Keys.Select(Capture)],
        c.GetChildren().OfType<IwSceneCameraReference>().SingleOrDefault() is { } sc ? new(sc.UniqueGUID, sc.DocumentId, sc.CameraId) : null))]};
    // All CRLF pairs are first collapsed to LF and every LF is then expanded to CRLF, so mixed
    // endings cannot turn into "\r\r\n". One trailing CRLF is appended.
    return string.Concat(JsonSerializer.Serialize(data, JsonOptions).Replace("\r\n", "\n").Replace("\n", "\r\n"), "\r\n");
  }
  internal static IwAnimationSequence Parse(string json) {
    // The size cap of 4,194,304 characters is checked before deserializing, so oversized text is
    // never parsed.
    if (json.Length>4_194_304) throw new InvalidDataException("The animation sequence is too large.");
    SequenceTransfer data = JsonSerializer.Deserialize<SequenceTransfer>(json) ?? throw new InvalidDataException("Empty animation sequence.");
    // Only format version 6 is accepted. Null lists are rejected, and the per-list caps bound the
    // work done on hostile or corrupt input.
    if (data.Version!=6 || data.Tracks==null || data.CameraCompositions==null || data.CameraCompositions.Count>1000 || data.Tracks.Count>10000) throw new InvalidDataException("Invalid animation item list or format version.");
    IwAnimationSequence result = new() { Version=6, DocumentId=data.DocumentId, FramesPerSecond=data.FramesPerSecond, Length=data.Length };
    // Any exception from here on disposes the half-built result and rethrows it, so the caller
    // never receives a partial sequence.
    try {
      if (data.CameraUpLock is { } up) result.AddChild(new IwCameraUpConstraint { UniqueGUID=up.Id, Direction=up.Direction });
      foreach (TrackTransfer t in data.Tracks) {
        if (t==null || t.ObjectIds==null || t.Channels==null || t.Channels.Count>32) throw new InvalidDataException("Invalid animation track.");
        // MirrorAxes may use only its low three bits (values 0–7). Camera tracks must use Shared
        // mode with no mirroring, no offset and no custom duration.
        if (!Enum.IsDefined(t.Kind) || !Enum.IsDefined(t.TransformMode) || ((int)t.MirrorAxes&~7)!=0 || !double.IsFinite(t.MirrorOffset) || t.MirrorOffset<0 || (t.MirrorDuration is { } md && (!double.IsFinite(md) || md<=0)) || (t.Kind==IwAnimationTrackKind.Camera && (t.TransformMode!=IwObjectTransformMode.Shared || t.MirrorPlayback || t.MirrorOffset!=0 || t.MirrorDuration!=null)))
          throw new InvalidDataException("Invalid animation track mode.");
        // The track is created without a parent and attached right away. Whatever children it
        // holds after AddChild are then disposed, so its only channels are the ones read from the
        // data.
        IwAnimationTrack track = new(null!, t.Kind) { Id=t.Id, Name=t.Name, ColorIndex=t.ColorIndex, RelativeTo=t.RelativeTo, ObjectIds=t.ObjectIds, IsNodeVisible=t.Visible };
        result.AddChild(track);
        foreach (GraphNode child in track.GetChildren().ToArray()) child.Dispose();
        if (t.ObjectNames!=null) track.SetObjectNames(t.ObjectNames);
        track.Enabled=t.Enabled;
        // Gizmo placement, box sources and transform modes are applied only to Objects tracks. For
        // other kinds these fields are ignored.
        if (track.Kind==IwAnimationTrackKind.Objects) {
          track.SetGizmoPlacement(t.GizmoX, t.GizmoY, t.GizmoZ); track.SetBoxSources(t.CenterSource, t.OrientationSource);
          // Radial explode, mirror explode and string movement each need TransformPivot. If it is
          // missing, each mode throws with its own message.
          if (t.TransformMode==IwObjectTransformMode.RadialExplode) track.ConfigureRadialExplode(t.MirrorExplodeDriverId, new IwVector3d((t.TransformPivot ?? throw new InvalidDataException("An explosion is missing its center.")).X,(t.TransformPivot ?? throw new InvalidDataException("An explosion is missing its center.")).Y,(t.TransformPivot ?? throw new InvalidDataException("An explosion is missing its center.")).Z), t.ExplodeStagger);
          else if (t.TransformMode==IwObjectTransformMode.MirrorExplode) track.ConfigureMirrorExplode(t.MirrorExplodeDriverId, new IwVector3d((t.TransformPivot ?? throw new InvalidDataException("A Mirror Explode track is missing its selection center.")).X,(t.TransformPivot ?? throw new InvalidDataException("A Mirror Explode track is missing its selection center.")).Y,(t.TransformPivot ?? throw new InvalidDataException("A Mirror Explode track is missing its selection center.")).Z), t.MirrorAxes);
          else if (t.TransformMode==IwObjectTransformMode.StringMovement) track.ConfigureStringMovement(new IwVector3d((t.TransformPivot ?? throw new InvalidDataException("A string movement is missing its leader center.")).X,(t.TransformPivot ?? throw new InvalidDataException("A string movement is missing its leader center.")).Y,(t.TransformPivot ?? throw new InvalidDataException("A string movement is missing its leader center.")).Z), t.StringSpacing, t.StringFollowing, t.StringDelay, t.StringDistance);
          else { track.HasTransformPivot=false; if (t.TransformPivot is { } p) track.TransformPivot=new IwVector3d(p.X,p.Y,p.Z); }
        }
        foreach (ChannelTransfer c in t.Channels) {
          if (c==null || c.Keyframes==null || c.Segments==null || c.Keyframes.Count>10000 || c.Segments.Count>10000) throw new InvalidDataException("Invalid animation channel.");
          IwAnimationChannel channel = new(null!, c.Kind) { Id=c.Id, Name=c.Name, Enabled=c.Enabled, IsNodeVisible=c.Visible };
          track.AddChild(channel);
          // The flags tell Restore whether this is a camera-view key, whether the channel is
          // scalar, and whether it is a transform channel.
          foreach (KeyframeTransfer k in c.Keyframes) Restore(channel, k, c.Kind==IwAnimationChannelKind.CameraView, channel.IsScalar, c.Kind==IwAnimationChannelKind.Transform);
          foreach (SegmentTransfer sg in c.Segments) { if(sg==null) throw new InvalidDataException("Invalid animation segment."); channel.AddChild(new IwAnimationSegment { Id=sg.Id, Name=sg.Name, StartKeyframeId=sg.StartKeyframeId, EndKeyframeId=sg.EndKeyframeId, IsNodeVisible=sg.Visible }); }
        }
        // Mirror timing and playback are set only after all channels and keyframes of the track
        // exist.
        if (track.Kind==IwAnimationTrackKind.Objects) {
          track.SetMirrorTiming(t.MirrorOffset, t.MirrorDuration); track.MirrorPlayback=t.MirrorPlayback;
        }
        track.SetRepeat(t.RepeatPlayback, t.RepeatCount, t.RepeatDelay);
        if (t.RotationCycle is { } r) { IwAnimationRotationCycle cycle=new(track){UniqueGUID=r.Id}; cycle.Axis=new IwVector3d(r.Axis.X,r.Axis.Y,r.Axis.Z); cycle.Degrees=r.Degrees; cycle.IndividualCenters=r.IndividualCenters; }
      }
      foreach (CompositionTransfer c in data.CameraCompositions) {
        // The null-conditional also rejects a null composition entry. Composition keys are always
        // restored as camera-view keys.
        if (c?.Keys==null || c.Keys.Count>10000) throw new InvalidDataException("Invalid saved camera view.");
        IwCameraComposition composition = new() { UniqueGUID=c.Id, Name=c.Name }; result.AddChild(composition);
        foreach (KeyframeTransfer k in c.Keys) Restore(composition, k, true, false, false);
        if (c.SceneCamera is { } sc) composition.AddChild(new IwSceneCameraReference { UniqueGUID=sc.Id, DocumentId=sc.DocumentId, CameraId=sc.CameraId });
      }
      // The complete tree is validated before it is returned. A failure here still goes through
      // the catch and disposes the result.
      result.Validate();
      return result;
    } catch { result.Dispose(); throw; }
  }
  /// <summary>
  /// Builds one old-to-new GUID map for all descendants and rewrites track RelativeTo, segment
  /// keyframe ids and composition references through it. ToDictionary throws on duplicate ids, and
  /// a reference that points outside the descendants throws KeyNotFoundException. Each node is
  /// detached before its id changes and reattached afterwards.
  /// </summary>
  internal static void RemapImportedNodes(IwAnimationSequence source) {
    // Fresh identities prevent selection, keyframe and reference collisions.
    GraphNode[] nodes = [.. Descendants(source)];
    Dictionary<Guid, Guid> remap = nodes.ToDictionary(n => n.UniqueGUID, _ => Guid.NewGuid());
    foreach (GraphNode node in nodes) {
      GraphNode parent = node.Parent!; parent.RemoveChild(node);
      node.UniqueGUID = remap[node.UniqueGUID];
      if (node is IwAnimationTrack t && t.RelativeTo is Guid r) t.RelativeTo = remap[r];
      if (node is IwAnimationSegment sg) { sg.StartKeyframeId=remap[sg.StartKeyframeId]; sg.EndKeyframeId=remap[sg.EndKeyframeId]; }
      if (node is IwCameraCompositionReference cr) cr.CompositionId=remap[cr.CompositionId];
      parent.AddChild(node);
    }
  }
  internal static HashSet<Guid> ImportMotionIds(IwAnimationSequence source, IEnumerable<Guid> requested) {
    // ToDictionary throws if two object tracks share an Id.
    Dictionary<Guid, IwAnimationTrack> byId = source.ObjectTracks.ToDictionary(m => m.Id);
    HashSet<Guid> included = [];
    // For each requested id, the loop follows RelativeTo links and adds each one. It stops when a
    // link is null or the id is already included, which also ends cycles. It throws when a reached
    // id has no track. Example: request C, where C is relative to B, B to A, and A to nothing; the
    // result is {C, B, A}.
    foreach (Guid r in requested) for (Guid? cursor = r; cursor is Guid id && included.Add(id); cursor = byId.TryGetValue(id, out IwAnimationTrack? t) ? t.RelativeTo : throw new InvalidDataException("A selected or required track is missing. Choose the source again.")) { }
    return included;
  }
  internal static IwAnimationSequence CopyForNewAnimation(IwAnimationSequence source, bool view, IEnumerable<Guid> requested) {
    HashSet<Guid> included = ImportMotionIds(source, requested);
    // Serializing and parsing gives a deep copy, so disposing tracks below never touches the
    // source.
    IwAnimationSequence copy = Parse(new AnimationEditor(source).Serialize());
    try {
      // ToArray snapshots the list first because disposal changes the collection being walked.
      foreach (IwAnimationTrack stale in copy.ObjectTracks.Where(t => !included.Contains(t.Id)).ToArray()) stale.Dispose();
      // Without the view option, the camera track, compositions and up constraint are all removed.
      if (!view) {
        copy.CameraTrack?.Dispose();
        foreach (GraphNode n in copy.GetChildren().Where(n => n is IwCameraComposition or IwCameraUpConstraint).ToArray()) n.Dispose();
      }
      RemapImportedNodes(copy);
      copy.Validate();
      return copy;
    } catch { copy.Dispose(); throw; }
  }
  private void RestoreData(IwAnimationSequence source) {
    // Preserve the editor's node. A new animation replaces its contents rather than its unique identity.
    using (source) {
      foreach (GraphNode child in Sequence.GetChildren().ToArray()) child.Dispose();
      Sequence.Version = source.Version; Sequence.DocumentId = source.DocumentId; Sequence.FramesPerSecond = source.FramesPerSecond; Sequence.Length = source.Length;
      foreach (GraphNode child in source.GetChildren().ToArray()) { source.RemoveChild(child); Sequence.AddChild(child); }
    }
  }
  internal bool CanRemoveKeyframe(IwAnimationKeyframe key) =>
    DeleteKeyframeAnimationCmd.CanExecute(this, key);

  internal void RemoveKeyframe(IwAnimationKeyframe key) =>
    DeleteKeyframeAnimationCmd.Execute(this, key, true);

  internal void SetKeyframeNurbs(IwAnimationKeyframe key) {
    // Does nothing when editing is not allowed, the key is not owned by the selection, or its path
    // is already "3D spline".
    if (!AnimationEditCommand.CanEdit(this) || !Selection.Owns(key) || key.PathToNext=="3D spline") return;
    RequestPause();
    if (key.Track?.Kind==IwAnimationTrackKind.Camera) EnableCameraFollowingForOperation();
    ChangeTiming(key.Track, () => key.PathToNext="3D spline");
  }
  internal TrackEndStretch? BeginTrackEndStretch(IwAnimationKeyframe key) {
    // Stretching starts only from the last keyframe of the track's primary channel. The track must
    // have more than one keyframe, and the key must lie after the track start.
    if (!StretchTrack || !Selection.Owns(key) || key.Channel != key.Track.PrimaryChannel ||
        key.Track.Keyframes.Count <= 1 || key.Time <= key.Track.Start ||
        !ReferenceEquals(key, key.Track.Keyframes[^1]))
      return null;
    return new TrackEndStretch(key);
  }
  internal void MoveKeyframe(IwAnimationKeyframe key, double at) {
    if(!Selection.Owns(key)||!double.IsFinite(at)) return;
    IReadOnlyList<IwAnimationKeyframe> keys=key.Channel.Keyframes;
    int i=keys.ToList().IndexOf(key); if(i<0) return;
    double frame=1d/Sequence.FramesPerSecond;
    // Keeps the key at least one frame from each neighbour. Example: at 30 fps a frame is 1/30 s;
    // with neighbours at 1.0 and 2.0 the range is about [1.0333, 1.9667].
    double lower=i==0?0:keys[i-1].Time+frame, upper=i==keys.Count-1?AnimationEditor.MaximumTime:keys[i+1].Time-frame;
    // When neighbours are closer than two frames, upper falls below lower. Max(lower, upper) then
    // pins the key at lower instead of letting Math.Clamp throw.
    double snapped=Math.Clamp(SnapTime(at),lower,Math.Max(lower,upper));
    if (!FitsTrackPlayback(key.Track, key, snapped)) { SetStatus("That keyframe would put the mirrored return beyond the 24-hour animation limit."); return; }
    if (key.Track?.Kind == IwAnimationTrackKind.Camera) EnableCameraFollowingForOperation();
    key.Time=snapped;
    // Length only grows. It uses the track's playback end when there is a track, and the key time
    // otherwise.
    Sequence.Length=Math.Max(Sequence.Length,key.Track?.PlaybackEnd??key.Time);
    Notify();
  }
  internal IwAnimationTrack? SelectedTrackToMirror =>
    !Node.IsDisposed && Selection.SelectedNodes.Select(AnimationSelection.TrackOf).Distinct().ToArray() is { Length: 1 } nodes
    && nodes[0] is { IsDisposed: false, Kind: IwAnimationTrackKind.Objects, Parent: { } parent } && ReferenceEquals(parent, Sequence)
      ? nodes[0] : null;
  internal bool MirrorSelectedTrackAtPlayhead() =>
    MirrorTracksAtPlayhead(Selection.SelectedNodes.Select(AnimationSelection.TrackOf));
  internal bool CanMirrorTracksAtPlayhead(IEnumerable<IwAnimationTrack> tracks) {
    IwAnimationTrack[] targets=MirrorTargets(tracks);
    // The delay passed is how far the playhead is past the track end, and zero before it. Example:
    // end 5 and time 8 give 3.
    return AnimationEditCommand.CanEdit(this) && targets.Length!=0 && targets.All(t=>ValidateObjectMirror(t,true,Math.Max(Time,t.End)-t.End,out _));
  }

  /// <summary>
  /// Keeps distinct, non-disposed Objects tracks owned by Sequence. Null input gives an empty
  /// array.
  /// </summary>
  private IwAnimationTrack[] MirrorTargets(IEnumerable<IwAnimationTrack>? tracks) =>
    tracks?.Where(t=>t!=null && !t.IsDisposed && t.Kind==IwAnimationTrackKind.Objects && ReferenceEquals(t.Parent,Sequence)).Distinct().ToArray()??[];
}
