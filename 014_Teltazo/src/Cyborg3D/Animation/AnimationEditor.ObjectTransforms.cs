/*
 * Creates, moves and edits object-transform keyframes and pivots, builds object tracks, routes
 * copy-motion and add-objects requests to listeners, and captures or restores scene camera views
 * around an edit. Public setters either go through command objects, or, in their "DuringEdit"
 * form, call BeginEdit, change the model directly and then call Notify. UpsertObjectKeyframe is
 * the shared insert-or-replace step, and FitsTrackPlayback keeps repeating tracks within
 * MaximumTime. The request methods set RequestedMotionSource or RequestedMembershipTracks only
 * while the event runs, so handlers must read them synchronously. Camera views are saved and
 * compared by camera GUID.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Animation;
using System;
using System.Linq;
using Teltazo.PelsaVia.Animation;

namespace Teltazo.Cyborg3D.Animation;

public sealed partial class AnimationEditor
{
   #region Animation object transforms

   /// <summary>
   /// Goes through InsertKeyframeAnimationCmd rather than UpsertObjectKeyframe directly; a null
   /// time means the current playhead Time.
   /// </summary>
   public IwObjectTransformKeyframe SetObjectKeyframe(IwAnimationTrack track, IwObjectTransformPose pose, double? at = null)
      => InsertKeyframeAnimationCmd.Execute(this, track, pose, at ?? Time);

   /// <summary>
   /// Skips the command layer: BeginEdit opens or joins the edit, the key is upserted directly, and
   /// Notify publishes the change, so nothing is committed until that edit ends.
   /// </summary>
   public IwObjectTransformKeyframe SetObjectKeyframeDuringEdit(IwAnimationTrack track, IwObjectTransformPose pose, double? at = null)
   {
      BeginEdit();
      var key = UpsertObjectKeyframe(track, pose, at);
      Notify();
      return key;
   }

   internal void SetObjectKeyframeTransparency(IwObjectTransformKeyframe key, double transparency)
   {
      // Returns silently, with no exception, when editing is blocked, the key is not owned by the
      // selection, or the value is NaN or infinite.
      if (!AnimationEditCommand.CanEdit(this) || !Selection.Owns(key) || !double.IsFinite(transparency))
         return;

      // Clamping comes before the equality test, so setting 1.4 on a key already at 1 is a no-op
      // and records no change.
      transparency = Math.Clamp(transparency, 0, 1);
      if (key.Transparency == transparency)
         return;

      RequestPause();
      Change(() => key.Transparency = transparency);
   }

   public void SetObjectTransformPivot(IwAnimationTrack track, IwVector3d pivot)
   {
      RequireObjectTrack(track);
      // Wrapped in Change, unlike the DuringEdit variant below, which assigns the pivot directly
      // inside an open edit.
      Change(() => track.TransformPivot = pivot);
   }

   /// <summary>
   /// Applies an unsaved pivot pose during an active edit.
   /// </summary>
   public void SetObjectTransformPivotDuringEdit(IwAnimationTrack track, IwVector3d pivot)
   {
      RequireObjectTrack(track);
      BeginEdit();
      track.TransformPivot = pivot;
      Notify();
   }

   internal IwObjectTransformKeyframe UpsertObjectKeyframe(IwAnimationTrack track, IwObjectTransformPose pose, double? at)
   {
      RequireObjectTrack(track);
      ArgumentNullException.ThrowIfNull(pose);
      pose.Validate();

      // The requested time is snapped first and then clamped into 0..MaximumTime, so a negative
      // time lands on 0.
      var keyTime = Math.Clamp(SnapTime(at ?? Time), 0, MaximumTime);

      // One frame is the merge distance: at 30 fps the gap is about 0.0333 s, so a key at 1.0 is
      // replaced by a request at 1.02. The 1e-9 tolerance means keys exactly one frame apart stay
      // separate.
      var minimumGap = 1d / Sequence.FramesPerSecond;

      var channel = track.PrimaryChannel;
      var keys = track.ObjectTransformKeys;
      var existing = keys.FirstOrDefault(candidate => Math.Abs(candidate.Time - keyTime) < minimumGap - 1e-9);
      // The matched key is passed as the one being replaced, so its old time is left out of the
      // span check.
      if (!FitsTrackPlayback(track, existing, keyTime))
         throw new System.IO.InvalidDataException("That keyframe would put the mirrored return beyond the 24-hour animation limit.");
      if (existing is null)
      {
         // A new key takes its path from the last earlier key in collection order, otherwise from
         // the first later key, and only falls back to "Linear" when the track has no other keys.
         var inheritedPath = keys
                                 .LastOrDefault(candidate => candidate.Time < keyTime)
                                 ?.PathToNext
                                 ?? keys.FirstOrDefault(candidate => candidate.Time > keyTime)?.PathToNext
                                 ?? "Linear";
         existing = new IwObjectTransformKeyframe
         {
            Time = keyTime,
            Pose = pose,
            PathToNext = inheritedPath
         };
         AddKeyframeWithInheritedEasing(channel, existing);
      }
      else
      {
         existing.Time = keyTime;
         existing.Pose = pose;
         // Time and pose were changed in place on an existing key, so the channel segments are
         // rebuilt explicitly.
         channel.RebuildSegments();
      }

      // Sequence length only grows here; removing or moving keys earlier never shortens it.
      Sequence.Length = Math.Max(Sequence.Length, track.PlaybackEnd);
      ObjectKeyframeChanged?.Invoke(existing);
      return existing;
   }

   /// <summary>Creates a track without changing playback time or keyframes.</summary>
   private IwAnimationTrack CreateObjectTrack(
         System.Collections.Generic.IEnumerable<Guid> ids,
         IwVector3d? pivot = null,
       IwObjectTransformMode mode = IwObjectTransformMode.Shared,
      Guid driverId = default,
      IwMirrorExplodeAxes axes = IwMirrorExplodeAxes.All)
   {
      ArgumentNullException.ThrowIfNull(ids);
      // Empty GUIDs and duplicates are dropped; an empty list is still accepted for non-mirror
      // modes.
      var targets = ids.Where(id => id != Guid.Empty).Distinct().ToList();
      // Mirror tracks are numbered among mirror tracks only, and other tracks among all object
      // tracks. The range is two seconds from Time, so Time 5 gives 5..7. Near the end, with Time
      // at MaximumTime-1, Start becomes MaximumTime-2 and End becomes MaximumTime. ColorIndex
      // cycles through 0..7.
      var track = new IwAnimationTrack
      {
         Name = mode == IwObjectTransformMode.MirrorExplode
             ? $"Mirror Explode {Sequence.ObjectTracks.Count(item => item.TransformMode == IwObjectTransformMode.MirrorExplode) + 1}"
             : $"Track {Sequence.ObjectTracks.Count + 1}",
         // Keep the intended motion visible without jumping to timeline end.
         Start = Math.Min(Time, MaximumTime - 2),
         End = Math.Min(
             Time + 2,
             MaximumTime),
         ObjectIds = targets,
         ColorIndex = Sequence.ObjectTracks.Count % 8
      };

      if (mode == IwObjectTransformMode.MirrorExplode)
      {
         // Checked after deduplication, so a pivot, two distinct targets and a driver among them
         // are all required; otherwise the pivot is optional.
         if (!pivot.HasValue || targets.Count < 2 || !targets.Contains(driverId))
            throw new ArgumentException("Mirror Explode requires at least two objects, including its driver.", nameof(ids));
         track.ConfigureMirrorExplode(driverId, pivot.Value, axes);
      }
      else if (pivot.HasValue)
         track.TransformPivot = pivot.Value;

      // The track joins the sequence only after it is fully configured, and the sequence is then
      // extended to its playback end.
      Sequence.AddChild(track);
      Sequence.Length = Math.Max(Sequence.Length, track.PlaybackEnd);

      return track;
   }

   /// <summary>
   /// A repeating track's effective end is start + length + automatic return.
   /// Reject a new base key when that move would pass 24 hours.
   /// </summary>
   internal static bool FitsTrackPlayback(IwAnimationTrack track, IwAnimationKeyframe? replacing, double time)
   {
      // Tracks with no repeat, no mirror and no tail end at their last key, which clamping already
      // bounds.
      if (!track.RepeatPlayback && !track.MirrorPlayback && track.StringPlaybackTail == 0)
         return true;

      // The key span is rebuilt from every key except the replaced one, plus the new time. For
      // example, keys at 2 and 10 plus a new time of 12 give a span of 2..12. GetPlaybackEnd then
      // adds the repeat or return time.
      var keyTimes = track.AllKeyframes
                     .Where(key => !ReferenceEquals(key, replacing))
                     .Select(key => key.Time)
                     .ToArray();
      var start = keyTimes.Append(time).Min();
      var end = keyTimes.Append(time).Max();
      return track.GetPlaybackEnd(start, end) <= MaximumTime + 1e-9;
   }

   private void RequireObjectTrack(IwAnimationTrack? track)
   {
      // The track must be non-null, of Objects kind, and present in this sequence's object tracks;
      // anything else throws ArgumentException.
      if (track is null || track.Kind != IwAnimationTrackKind.Objects || !Sequence.ObjectTracks.Contains(track))
         throw new ArgumentException("Choose an object animation track in this sequence.", nameof(track));
   }

   #endregion

   #region Animation object track creation, copy, and range mode

   /// <summary>
   /// Neither event carries arguments; handlers read RequestedMotionSource or
   /// RequestedMembershipTracks while the event is being raised.
   /// </summary>
   public event Action? CopyMotionRequested;
   public event Action? AddObjectsToTrackRequested;

   public void RequestCopyMotion()
   {
      RequestPause();
      CopyMotionRequested?.Invoke();
   }
   public void RequestAddObjectsToTrack()
   {
      RequestPause();
      AddObjectsToTrackRequested?.Invoke();
   }

   internal IwAnimationTrack? RequestedMotionSource { get; private set; }
   internal IwAnimationTrack[]? RequestedMembershipTracks { get; private set; }

   /// <summary>
   /// Starts the same object picker used for new ranges. Only the subset of
   /// selected tracks that accepts those objects receives commands.
   /// </summary>
   internal void RequestTrackMembershipEdits(System.Collections.Generic.IEnumerable<IwAnimationTrack> tracks)
   {
      // A null input or a set with no targetable tracks raises no event at all.
      var targets = tracks?
                    .Where(t => MembershipAnimationCommand.CanTarget(this, t))
                    .Distinct()
                    .ToArray() ?? Array.Empty<IwAnimationTrack>();
      if (targets.Length == 0)
         return;

      RequestedMembershipTracks = targets;
      // The finally block clears the property even if a handler throws, so a stale target cannot
      // leak into a later request.
      try
      {
         RequestAddObjectsToTrack();
      }
      finally
      {
         RequestedMembershipTracks = null;
      }
   }
   internal void RequestMotionAssignment(IwAnimationTrack source, bool copy)
   {
      // A source that is foreign, disposed or not an object track is ignored silently; copy
      // decides which event fires.
      if (!ReferenceEquals(source?.Parent, Sequence) || source!.IsDisposed || source.Kind != IwAnimationTrackKind.Objects)
         return;

      RequestedMotionSource = source;
      try
      {
         if (copy)
            RequestCopyMotion();
         else
            RequestAddObjectsToTrack();
      }
      finally
      {
         RequestedMotionSource = null;
      }
   }

   internal IwAnimationTrack CopyObjectMotion(
       IwAnimationTrack source,
       System.Collections.Generic.IEnumerable<Guid> objectIds,
       double startTime,
       string? name = null,
       bool centerOnTargets = true)
   {
      return CopyMotionAnimationCmd.Execute(this, source, objectIds, startTime, name, centerOnTargets);
   }

   internal int AddObjectsToTrack(
        IwAnimationTrack track,
       System.Collections.Generic.IEnumerable<Guid> objectIds)
   {
      // The order of checks is: no open edit, a valid track, then valid and movable members.
      RequireNoMotionEdit();
      RequireObjectTrack(track);
      var ids = CheckedMotionMembers(objectIds);

      // When every requested ID is already on the track, only a status message is set and 0 is
      // returned, without running the command.
      if (!ids.Except(track.ObjectIds).Any())
      {
         SetStatus("Those objects are already on this track.");
         return 0;
      }
      if (!AddToTrackAnimationCmd.CanExecute(this, track, ids))
         throw new System.IO.InvalidDataException("Select at least two objects for Mirror Explode. Its first selected object is the driver.");
      var added = AddToTrackAnimationCmd.Execute(this, track, ids);
      // The track is activated and reported only when the command actually added objects.
      if (added > 0)
      {
         Activate(track);
         SetStatus($"Added {added} object(s) to {track.Name}. Existing objects and keyframes are unchanged.");
      }
      return added;
   }

   private void RequireNoMotionEdit()
   {
      if (Node.IsDisposed)
         throw new System.IO.InvalidDataException("Select an animation first.");
      if (HasActiveEdit)
         throw new System.IO.InvalidDataException("Accept or cancel the current keyframe edit first.");
   }

   internal Guid[] CheckedMotionMembers(
       System.Collections.Generic.IEnumerable<Guid> objectIds,
       bool allowEmpty = false)
   {
      var ids = objectIds?.Distinct().ToArray() ?? Array.Empty<Guid>();
      // Because && binds tighter than ||, an empty list is rejected unless allowEmpty is set,
      // while Guid.Empty is rejected in every case.
      if (!allowEmpty && ids.Length == 0 || ids.Contains(Guid.Empty))
         throw new System.IO.InvalidDataException("Select at least one target object.");

      // Without a PlatformContext two levels up, existence checks are skipped and the distinct IDs
      // are returned unchecked.
      var context = Sequence.Parent?.Parent as PlatformContext;
      if (context is not null)
      {
         var missing = ids.Any(id =>
               context.GetChildByGuid(id) is not AbsGeometricObject source ||
               source.IsDisposed ||
               !source.IsMoveable);
         if (missing)
            throw new System.IO.InvalidDataException("One or more target objects are missing or cannot be moved. Select the objects again.");
      }
      return ids;
   }

   internal static string CopyMotionName(string requested, System.Collections.Generic.HashSet<string> used)
   {
      // Example: "Arm" with used = {Arm, Arm 2} yields "Arm 3". The chosen name is added to used,
      // so repeated calls with one set never collide. The suffix is appended after the
      // 480-character cap.
      var baseName = requested.Trim();
      if (baseName.Length > 480)
         baseName = baseName[..480];
      if (baseName.Length == 0)
         baseName = "Motion copy";

      var candidate = baseName;
      var suffix = 2;
      while (!used.Add(candidate))
         candidate = $"{baseName} {suffix++}";
      return candidate;
   }

   internal static IwVector3d MotionObjectCenter(
       PlatformContext? context,
       System.Collections.Generic.IEnumerable<Guid> ids,
       IwAnimationBoxSource source = IwAnimationBoxSource.Combined)
   {
      var box = new IwExtent3d(bMakeEmpty: true);
      // FirstSelected looks only at the first ID; Combined unions every resolvable object.
      foreach (var id in source == IwAnimationBoxSource.FirstSelected ? ids.Take(1) : ids)
      {
         // A null context resolves nothing, so every ID is skipped and the result is Zero.
         if (context?.GetChildByGuid(id) is not AbsGeometricObject ao || ao.IsDisposed)
            continue;

         var placement = ao.NodePlacement;
         var localBox = ao.LocalBoundingBox;
         // An object without a valid local box still contributes its placement origin as a single
         // point.
         if (!localBox.IsValid())
         {
            box.AddPoint3d(placement.Origin);
            continue;
         }

         // The local box is moved into world space using the placement origin, X and Y axes, and
         // scale.
         var worldBox = localBox.Transform(
                 new IwAxis2Placement(placement.Origin, placement.XAxis, placement.YAxis),
                 placement.Scale);
         if (worldBox.IsValid())
            box.Union(worldBox, ref box);
         else
            box.AddPoint3d(placement.Origin);
      }
      // Zero is returned when nothing valid was added, for example with no IDs or only unresolved
      // ones.
      return box.IsValid() ? box.Center() : IwVector3d.Zero;
   }
   #endregion

   #region State snapshots and camera animation

   /// <summary>
   /// Stores the serialized sequence together with the current views of the listed cameras; missing
   /// or disposed cameras are simply left out.
   /// </summary>
   private EditSnapshot CaptureEdit(System.Collections.Generic.IEnumerable<Guid>? cameraIds = null)
   {
      var cameraViews = new System.Collections.Generic.Dictionary<Guid, IwCameraPose>();
      if (Sequence.Parent?.Parent is PlatformContext context)
      {
         foreach (var id in cameraIds ?? Enumerable.Empty<Guid>())
         {
            var camera = context.CameraContainer.Cameras.FirstOrDefault(
                c => c.UniqueGUID == id && !c.IsDisposed);
            if (camera is not null)
               cameraViews[id] = camera.View;
         }
      }

      return new(Serialize(), cameraViews);
   }
   /// <summary>
   /// Only cameras whose view differs are written, and the container is notified once, and only if
   /// something changed.
   /// </summary>
   private void RestoreCameraViews(EditSnapshot state)
   {
      if (Sequence.Parent?.Parent is not PlatformContext context)
         return;

      var changed = false;
      foreach (var saved in state.CameraViews)
      {
         if (context.CameraContainer.Cameras.FirstOrDefault(
                 c => c.UniqueGUID == saved.Key && !c.IsDisposed) is { } camera &&
             camera.View != saved.Value)
         {
            camera.View = saved.Value;
            changed = true;
         }
      }
      if (changed)
         context.CameraContainer.NotifyContainerChange();
   }
   /// <summary>
   /// Cameras that have since disappeared count as unchanged.
   /// </summary>
   private bool CameraViewsChanged(EditSnapshot state)
   {
      var container = Sequence.Parent?.Parent;
      if (container is not PlatformContext context)
         return false;
      return state.CameraViews.Any(saved =>
          context.CameraContainer.Cameras.FirstOrDefault(
              c => c.UniqueGUID == saved.Key && !c.IsDisposed) is { } camera
          && camera.View != saved.Value);
   }

   /// <summary>Connects an animation camera composition to a scene camera of the same document.</summary>
   internal static void LinkSceneCamera(IwCameraComposition composition, SceneCamera camera)
   {
      // A null camera gives a null context and therefore throws. The composition must sit three
      // levels under the same document.
      var context = camera?.Parent?.Parent as PlatformContext;
      if (context is null ||
          camera!.IsDisposed ||
          !ReferenceEquals(composition.Parent?.Parent?.Parent, context))
         throw new System.IO.InvalidDataException("The source camera must belong to the animation's document.");

      // The selected camera is stored persistently, so repeated selection changes can have no cumulative effect.
      foreach (var old in composition.GetChildren().OfType<IwSceneCameraReference>().ToArray())
         old.Dispose();

      // The selected camera becomes the shared source.
      _ = new IwSceneCameraReference(composition)
      {
         DocumentId = context.UniqueGUID,
         CameraId = camera.UniqueGUID
      };
   }
   internal void SetCameraKeyView(IwCameraKeyframe key, IwCameraPose pose)
   {
      // The key must belong to this sequence and not be disposed.
      if (key?.Sequence != Sequence || key.IsDisposed)
         throw new System.IO.InvalidDataException("Select a camera keyframe in this animation.");
      pose.Validate();
      // An identical pose returns before BeginEdit, so no edit is opened.
      if (key.View == pose)
         return;

      BeginEdit();
      SceneCamera? cachedCamera = null;
      // An existing reference is used only if it points to this document. Otherwise exactly one
      // non-disposed camera with the same name (ignoring case) and the key's current view is
      // linked permanently; zero or several matches leave the camera unlinked.
      if (key.Composition is { } composition)
      {
         var ownerDocument = Sequence.Parent?.Parent as PlatformContext;
         if (ownerDocument is not null)
         {
            var source = composition.GetChildren().OfType<IwSceneCameraReference>().SingleOrDefault();
            if (source is not null)
            {
               if (source.DocumentId == ownerDocument.UniqueGUID)
                  cachedCamera = ownerDocument.CameraContainer.Cameras.FirstOrDefault(
                         c => c.UniqueGUID == source.CameraId && !c.IsDisposed);
            }
            else
            {
               var matches = ownerDocument.CameraContainer.Cameras
                             .Where(c => !c.IsDisposed &&
                                         string.Equals(c.Name, composition.Name, StringComparison.OrdinalIgnoreCase) &&
                                         c.View == key.View)
                             .ToArray();
               if (matches.Length == 1)
               {
                  cachedCamera = matches[0];
                  LinkSceneCamera(composition, cachedCamera);
               }
            }
         }
      }
      // TryAdd keeps any view already recorded for this camera in the edit snapshot, so repeated
      // changes within one edit still restore the earliest one.
      if (cachedCamera is not null)
         editStart!.CameraViews.TryAdd(cachedCamera.UniqueGUID, cachedCamera.View);
      // The key is updated first; a linked scene camera then mirrors the pose, and its container
      // is notified.
      key.View = pose;
      if (cachedCamera is not null)
      {
         cachedCamera.View = pose;
         ((CameraContainer)cachedCamera.Parent!).NotifyContainerChange();
      }
   }
   #endregion
}
