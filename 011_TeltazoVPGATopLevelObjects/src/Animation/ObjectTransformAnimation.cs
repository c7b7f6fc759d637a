/*
 * Computes, for one animation sequence at one time, a preview placement for each animated object,
 * built by composing every track that drives it. BuildAssignments groups the eligible tracks by
 * the moveable objects they target and orders each object's tracks so that a track's RelativeTo
 * parent comes before it. EvaluatePreviewDeltasCore then folds those tracks, in that order, into
 * one placement per object through its local Pose function, which branches on the track's
 * transform mode. Evaluate and EvaluateAuthored turn keyframes into a pose, and ToDeltaPlacement
 * applies that pose about a pivot. PreviewEvaluationBatch snapshots a sequence and keeps lookups,
 * assignments, pivots, centers and tolerances across repeated Evaluate calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.VPGATopLevelObjects.Animation;
 public static class ObjectTransformAnimation
 {
     /// <summary>
     /// Returns one AssignedObject per moveable, undisposed geometric object that at least one
     /// eligible track targets, with that object's tracks sorted parents-first. Objects whose
     /// tracks form a RelativeTo cycle are left out of the result.
     /// </summary>
     private static AssignedObject[] BuildAssignments(IEnumerable<IwAnimationTrack> sequenceTracks, Func<IwAnimationTrack, List<Guid>> members, Func<Guid, GraphNode> resolve, IwAnimationTrack overrideTrack, bool ignoreOverridePlaybackState)
     {
         var tracks = sequenceTracks.ToArray();
         // ToDictionary throws if two tracks share an Id. The map holds every track, disabled ones
         // included, so a disabled parent can still be pulled into an object's order below.
         var tracksById = tracks.ToDictionary(track => track.Id);
         // A track is eligible when it is enabled, or when it is the override track and the caller
         // asked to ignore the override's playback state. Each eligible track is paired with every
         // object id it lists.
         var eligibleTracks = tracks
             .Where(track => track.Enabled || (ignoreOverridePlaybackState && ReferenceEquals(track, overrideTrack)))
             .SelectMany(track => members(track), (track, id) => (track, id));
         var byItem = new Dictionary<AbsGeometricObject, List<IwAnimationTrack>>();
         foreach (var (track, id) in eligibleTracks)
         {
             var item = resolve(id);
             // Ids that resolve to nothing, to a non-geometric node, to a disposed object or to a
             // fixed object are dropped here, so no later step sees them.
             if (item is not AbsGeometricObject geometry || item.IsDisposed || !geometry.IsMoveable)
                 continue;
             // Tracks are collected per object in encounter order, which is the sequence's track
             // order. A track listing the same id twice is added twice.
             if (!byItem.TryGetValue(geometry, out var assignedTracks))
                 byItem[geometry] = assignedTracks = [];
             assignedTracks.Add(track);
         }
         var assignments = new List<AssignedObject>(byItem.Count);
         // For each object, the tracks are flattened depth-first so that each RelativeTo parent
         // comes before its child. For example, if C is relative to B and B is relative to A,
         // assigning only C yields the order A, B, C.
         foreach (var (item, assignedTracks) in byItem)
             {
                 var ordered = new List<IwAnimationTrack>();
                         var added = new HashSet<Guid>();
                         var visiting = new HashSet<Guid>();
                         void AddWithParents(IwAnimationTrack track)
                         {
                             // A track already placed, for instance as the shared parent of two
                             // assigned tracks, is not placed again.
                             if (added.Contains(track.Id))
                             {
                                 return;
                             }
         
                             // The visiting set holds the tracks on the current recursion path.
                             // Meeting one of them again means the RelativeTo links loop, as in
                             // A→B→A.
                             if (!visiting.Add(track.Id))
                             {
                                 throw new InvalidDataException("Object animation tracks contain a relative-motion cycle.");
                             }
         
                             // A RelativeTo id that names no track in this sequence is ignored, so
                             // the track is ordered as if it had no parent.
                             if (track.RelativeTo is Guid parentId &&
                                 tracksById.TryGetValue(parentId, out var parent))
                             {
                                 AddWithParents(parent);
                             }
         
                             // The track is appended only after its parent chain has been handled.
                             // This post-order is what puts parents first.
                             visiting.Remove(track.Id);
                             if (added.Add(track.Id))
                             {
                                 ordered.Add(track);
                             }
                         }
         
                         // The cycle exception leaves the try block before the Add, so only this
                         // object is dropped. The other objects still receive their assignments.
                         try
                         {
                             foreach (var track in assignedTracks)
                             {
                                 AddWithParents(track);
                             }
         
                             assignments.Add(new AssignedObject(item, ordered.ToArray()));
                         }
                         catch (InvalidDataException)
                         {
                             // Objects whose tracks form a relative-motion cycle are skipped.
                         }
             }
         return assignments.ToArray();
     }
 
     /// <summary>
     /// Evaluates at the given time with no override track, no override pose and no per-track time
     /// mapping.
     /// </summary>
     public static IReadOnlyDictionary<Guid, IwAxis2Placement> EvaluatePreviewDeltas(
         IwAnimationSequence sequence,
         PlatformContext context,
         double time) =>
         EvaluatePreviewDeltas(sequence, context, time, null, null);
 
     /// <summary>
     /// Evaluates with an optional override: when overrideTrack is supplied together with a
     /// non-null overridePose, that pose replaces the track's keyframe result.
     /// </summary>
     public static IReadOnlyDictionary<Guid, IwAxis2Placement> EvaluatePreviewDeltas(
         IwAnimationSequence sequence,
         PlatformContext context,
         double time,
         IwAnimationTrack overrideTrack,
         IwObjectTransformPose overridePose) =>
         EvaluatePreviewDeltas(
             sequence,
             context,
             time,
             overrideTrack,
             overridePose,
             null);
 
     /// <summary>
     /// sampleTime, when given, maps the global time to the time at which each track is sampled.
     /// When it is null, every track is sampled at the given time itself.
     /// </summary>
     public static IReadOnlyDictionary<Guid, IwAxis2Placement> EvaluatePreviewDeltas(
         IwAnimationSequence sequence,
         PlatformContext context,
         double time,
         IwAnimationTrack overrideTrack,
         IwObjectTransformPose overridePose,
         Func<IwAnimationTrack, double, double> sampleTime,
         bool ignoreOverridePlaybackState = false)
     {
         return EvaluatePreviewDeltasCore(
             sequence,
             context,
             time,
             overrideTrack,
             overridePose,
             sampleTime,
             ignoreOverridePlaybackState,
             null);
     }
 
     /// <summary>
     /// batch is null on every public overload except PreviewEvaluationBatch.Evaluate. When it is
     /// set, membership, keys, node lookups and assignments come from the batch snapshot, and the
     /// pivot, center and tolerance caches persist across calls.
     /// </summary>
     private static IReadOnlyDictionary<Guid, IwAxis2Placement> EvaluatePreviewDeltasCore(
         IwAnimationSequence sequence,
         PlatformContext context,
         double time,
         IwAnimationTrack overrideTrack,
         IwObjectTransformPose overridePose,
         Func<IwAnimationTrack, double, double> sampleTime,
         bool ignoreOverridePlaybackState,
         ObjectTransformAnimation.PreviewEvaluationBatch batch)
     {
         ArgumentNullException.ThrowIfNull(sequence);
         ArgumentNullException.ThrowIfNull(context);
         // A NaN or infinite time is rejected before any work is done, so the keyframe lookups
         // never see a non-finite time.
         if (!double.IsFinite(time))
             throw new ArgumentOutOfRangeException(nameof(time));
 
         var assignments = batch is null
             ? BuildAssignments(sequence.ObjectTracks, Members, Resolve, overrideTrack, ignoreOverridePlaybackState)
             : batch.Assignments(overrideTrack, ignoreOverridePlaybackState);
         // The cache key is (track, pivot id). Shared-pivot tracks use Guid.Empty, so every member
         // of such a track reuses one placement. Per-object tracks use the object's GUID. This
         // cache lasts for this call only.
         var evaluated = new Dictionary<(Guid Track, Guid Pivot), IwAxis2Placement>();
         // When no batch is given, these three caches are fresh for each call. A batch shares them
         // across calls, because they depend only on authored transforms and not on time.
         var pivots = batch?.Pivots ?? new Dictionary<Guid, IwVector3d>();
         var centers = batch?.Centers ?? new Dictionary<Guid, IwVector3d>();
         var mirrorTolerances = batch?.MirrorTolerances ?? new Dictionary<Guid, double>();
         var deltas = new Dictionary<Guid, IwAxis2Placement>();
 
         // Holds the StringObjectMovement result per track, computed once per call and then
         // indexed by each member's position in the track.
         var stringMovements = new Dictionary<Guid, IReadOnlyList<IwVector3d>>();
 
         // The batch may outlive changes to the scene, so the disposed and moveable checks are
         // repeated here.
         foreach (var (item, tracks) in assignments)
         {
             if (item.IsDisposed || !item.IsMoveable)
                 continue;
             try
             {
                 // Starts from the default placement and composes each track's delta in
                 // parent-first order. Pose also receives the placement built so far, so modes
                 // with individual centers or MirrorExplode can move their pivot along with the
                 // earlier tracks.
                 var placement = new IwAxis2Placement();
 
                 foreach (var track in tracks)
                 {
                     placement = placement.TransformAxis2PlacementWithScale(Pose(track, item, placement));
                 }
 
                 // Objects whose evaluation throws InvalidDataException get no entry, so callers
                 // must treat a missing key as "no preview delta" for that object.
                 deltas[item.UniqueGUID] = placement;
             }
             catch (InvalidDataException)
             {
             }
         }
 
 
         return deltas;

         // These three helpers route through the batch snapshot when one exists. Otherwise they
         // read the live track and scene.
         List<Guid> Members(IwAnimationTrack track) =>
             batch is null ? track.ObjectIds : batch.Members(track);

         IReadOnlyList<IwObjectTransformKeyframe> Keys(IwAnimationTrack track) =>
             batch is null ? track.ObjectTransformKeys : batch.Keys(track);

         GraphNode Resolve(Guid id) =>
             batch is null ? context.GetChildByGuid(id) : batch.Resolve(id);

         // Builds the delta placement one track contributes to one object. preceding is the
         // composition of the object's earlier tracks.
         IwAxis2Placement Pose(
             IwAnimationTrack track,
             AbsGeometricObject item,
             IwAxis2Placement preceding)
         {
             // A disabled track contributes a default placement, unless it is the override track
             // being forced. This is how disabled RelativeTo parents pulled in by BuildAssignments
             // end up contributing nothing.
             var forced = ignoreOverridePlaybackState && ReferenceEquals(track, overrideTrack);
             if (!track.Enabled && !forced)
                 return new IwAxis2Placement();

             // A track uses individual centers when its rotation cycle asks for them, or when it
             // has no rotation cycle, repeats playback and drives exactly one object.
             var individual = (track.RotationCycle?.IndividualCenters ?? false) ||
                 (track.RotationCycle is null && track.RepeatPlayback && Members(track).Count == 1);
             // Only a Shared track without individual centers uses Guid.Empty as its pivot id, so
             // all of its members hit the same cached placement. Every other mode is cached per
             // object.
             var pivotId = track.TransformMode != IwObjectTransformMode.Shared || individual
                 ? item.UniqueGUID
                 : Guid.Empty;
             var key = (track.Id, pivotId);
             if (evaluated.TryGetValue(key, out var placement))
                 return placement;

             // The override pose applies only when both the override track and a pose were
             // supplied. A null result from Evaluate, for example with no keys, falls back to the
             // identity pose.
             var pose = ReferenceEquals(track, overrideTrack) && overridePose != null
                 ? overridePose
                 : Evaluate(Keys(track), sampleTime?.Invoke(track, time) ?? time, forced) ??
                   IwObjectTransformPose.Identity;

             // StringMovement: the first listed member follows the track's pose translation, and
             // the other members get offsets from StringObjectMovement, computed once per track
             // from every member's current center.
             if (track.TransformMode == IwObjectTransformMode.StringMovement)
             {
                 var ids = Members(track);
                 if (!stringMovements.TryGetValue(track.Id, out var movements))
                 {
                     // A member that cannot be resolved, or has been disposed, stands in at the
                     // track pivot, so the positions array always lines up index by index with
                     // ids.
                     var positions = ids
                         .Select(id => Resolve(id) is AbsGeometricObject member && !member.IsDisposed
                             ? Center(member)
                             : Pivot(track))
                         .ToArray();
                     // When the primary channel is explicitly disabled and the track is not
                     // forced, the movements array holds default vectors instead of computed ones.
                     movements = track.PrimaryChannel?.Enabled != false || forced
                         ? StringObjectMovement.Evaluate(track, positions, sampleTime?.Invoke(track, time) ?? time)
                         : new IwVector3d[ids.Count];
                     stringMovements.Add(track.Id, movements);
                 }

                 // An object that is not in the track's list gets a default placement. Index 0
                 // uses the pose translation only while the channel is enabled, absent or forced.
                 var index = ids.IndexOf(item.UniqueGUID);
                 placement = new IwAxis2Placement();
                 if (index >= 0)
                 {
                     placement.Translate(
                         index == 0 && ((track.PrimaryChannel?.Enabled ?? true) || forced)
                             ? pose.Translation.ToVector()
                             : movements[index]);
                 }
             }
             else if (track.TransformMode == IwObjectTransformMode.RadialExplode)
             {
                 // RadialExplode: each member starts later than the one before it by a share of
                 // the duration that stagger controls, and plays a compressed copy of the
                 // keyframes. A member missing from the list is treated as first.
                 var ids = Members(track);
                 var order = Math.Max(0, ids.IndexOf(item.UniqueGUID));
                 var stagger = track.ObjectTransformSettings.ExplodeStagger;
                 var playbackTime = track.MapPlaybackTime(sampleTime?.Invoke(track, time) ?? time, true);
                 // Example: Start 0, Duration 10, stagger 0.5, three members. The delays are 0,
                 // 2.5 and 5. At playback time 5, member 0's local time is (5-0)/0.5 = 10, clamped
                 // to 10; member 1's is 5; member 2's is 0.
                 var delay = ids.Count < 2 ? 0d : order * stagger * track.Duration / (ids.Count - 1);
                 var localTime = track.Start + Math.Clamp(
                     (playbackTime - track.Start - delay) / (1d - stagger),
                     0d,
                     track.Duration);
                 // Playback time was already mapped above, so Evaluate runs with includeRepeat
                 // false, and with ignorePlaybackState true so a disabled track-level flag does
                 // not null the pose.
                 var explodePose = ReferenceEquals(track, overrideTrack) && overridePose != null
                     ? overridePose
                     : track.PrimaryChannel?.Enabled != false || forced
                         ? Evaluate(Keys(track), localTime, true, false) ?? IwObjectTransformPose.Identity
                         : IwObjectTransformPose.Identity;
                 var pivot = Pivot(track);
                 var driver = Resolve(track.MirrorExplodeDriverId) as AbsGeometricObject;
                 // An unresolved driver gives a zero driver offset. Only the pose translation is
                 // used, passed to RadialExplodeMovement.Rotate along with the driver's and the
                 // member's offsets from the pivot.
                 var driverOffset = driver is null ? IwVector3d.Zero : Center(driver) - pivot;
                 var memberOffset = Center(item) - pivot;
                 placement = new IwAxis2Placement();
                 placement.Translate(RadialExplodeMovement.Rotate(
                     explodePose.Translation.ToVector(),
                     driverOffset,
                     memberOffset));
             }
             else if (track.TransformMode == IwObjectTransformMode.MirrorExplode)
             {
                 // MirrorExplode: the second call runs a (1,1,1) vector through the same per-axis
                 // mirroring to recover the sign of each axis. A factor of 0 counts as a positive
                 // sign.
                 var movement = MirrorPreviewPerObject(track, item, pose.Translation.ToVector(), Pivot(track));
                 var signs = MirrorPreviewPerObject(track, item, new IwVector3d(1d, 1d, 1d), Pivot(track));
                 var signX = signs.x < 0d ? -1d : 1d;
                 var signY = signs.y < 0d ? -1d : 1d;
                 var signZ = signs.z < 0d ? -1d : 1d;
                 // A rotation reflected across an axis's plane keeps that axis's quaternion
                 // component and negates the other two. For example, signs (-1,1,1) turn (X,Y,Z,W)
                 // into (X,-Y,-Z,W).
                 var rotation = pose.Rotation;
                 var center = Center(item);
                 // The object's center is carried through the preceding tracks' origin, axes and
                 // scale, so the mirrored pose turns about where the earlier tracks put the
                 // object.
                 center = preceding.Origin +
                     preceding.XAxis * (center.x * preceding.Scale.x) +
                     preceding.YAxis * (center.y * preceding.Scale.y) +
                     preceding.ZAxis * (center.z * preceding.Scale.z);
                 placement = ToDeltaPlacement(
                     pose with
                     {
                         Translation = new IwCameraVector(movement.x, movement.y, movement.z),
                         Rotation = new IwCameraRotation(
                             rotation.X * signY * signZ,
                             rotation.Y * signX * signZ,
                             rotation.Z * signX * signY,
                             rotation.W)
                     },
                     center);
             }
             else
             {
                 // Any other mode rotates and scales about the object's own center when the
                 // rotation cycle uses individual centers, and about the track pivot otherwise.
                 var pivot = (track.RotationCycle?.IndividualCenters ?? false)
                     ? Center(item)
                     : Pivot(track);
                 // With individual centers, the pivot follows the preceding tracks in the same way
                 // as the MirrorExplode center above.
                 if (individual)
                 {
                     pivot = preceding.Origin +
                         preceding.XAxis * (pivot.x * preceding.Scale.x) +
                         preceding.YAxis * (pivot.y * preceding.Scale.y) +
                         preceding.ZAxis * (pivot.z * preceding.Scale.z);
                 }

                 placement = ToDeltaPlacement(pose, pivot);
             }

             // Cached under the key chosen above, so a Shared track computes this placement only
             // once for all its members.
             evaluated[key] = placement;
             return placement;
         }

         // Caches per track id the result of TransformCenter, which stays the same for the whole
         // call, or for the whole batch when one is used.
         IwVector3d Pivot(IwAnimationTrack track)
         {
             if (!pivots.TryGetValue(track.Id, out var pivot))
                 pivots[track.Id] = pivot = TransformCenter(track);
             return pivot;
         }

         // Returns the world-space center of the object's authored local bounds. If the bounds are
         // invalid, it returns the world position of the local origin. Cached per object GUID.
         IwVector3d Center(AbsGeometricObject item)
         {
             if (centers.TryGetValue(item.UniqueGUID, out var center))
                 return center;

             var matrix = item.AuthoredWorldTransformMatrix;
             var localBounds = AssemblyTransforms.AuthoredLocalBounds(item);
             center = matrix.TransformPoint(localBounds.IsValid() ? localBounds.Center() : IwVector3d.Zero);
             centers[item.UniqueGUID] = center;
             return center;
         }
 
         // Flips each component of movement per mirrored axis according to which side of the pivot
         // the member lies on compared with the driver. The driver itself, or any member when the
         // driver is missing or disposed, keeps movement unchanged.
         IwVector3d MirrorPreviewPerObject(
             IwAnimationTrack track,
             AbsGeometricObject item,
             IwVector3d movement,
             IwVector3d center)
         {
             if (item.UniqueGUID == track.MirrorExplodeDriverId ||
                 Resolve(track.MirrorExplodeDriverId) is not AbsGeometricObject driver ||
                 driver.IsDisposed)
             {
                 return movement;
             }
 
             var delta = Center(driver) - center;
             var memberDelta = Center(item) - center;
             var tolerance = MirrorTolerance(track);
 
             double AxisFactor(
                 IwMirrorExplodeAxes axis,
                 double driverCoordinate,
                 double memberCoordinate)
             {
                 // Axes not selected in MirrorAxes pass movement through unchanged.
                 if ((track.MirrorAxes & axis) == 0)
                     return 1d;
 
                 // Coordinates within the tolerance count as lying on the pivot plane, which gives
                 // a sign of 0 and keeps tiny numeric offsets from flipping direction.
                 var driverSign =
                     Math.Abs(driverCoordinate) <= tolerance
                         ? 0
                         : Math.Sign(driverCoordinate);
                 var memberSign =
                     Math.Abs(memberCoordinate) <= tolerance
                         ? 0
                         : Math.Sign(memberCoordinate);
                 // A member on the plane stays still along this axis unless the driver is on the
                 // plane too. For example, driver at x=+5, member at x=-3 gives -1; member at x=+2
                 // gives 1; member at x=0 gives 0.
                 if (memberSign == 0)
                     return driverSign == 0 ? 1d : 0d;
                 if (driverSign == 0 || memberSign == driverSign)
                     return 1d;
                 return -1d;
             }
 
             return new IwVector3d(
                 movement.x * AxisFactor(
                     IwMirrorExplodeAxes.X,
                     delta.x,
                     memberDelta.x),
                 movement.y * AxisFactor(
                     IwMirrorExplodeAxes.Y,
                     delta.y,
                     memberDelta.y),
                 movement.z * AxisFactor(
                     IwMirrorExplodeAxes.Z,
                     delta.z,
                     memberDelta.z));
         }

         // The tolerance scales with the size of the track's members. It is cached per track id.
         double MirrorTolerance(IwAnimationTrack track)
         {
             if (mirrorTolerances.TryGetValue(track.Id, out var cached))
                 return cached;

             var bounds = new IwExtent3d(true);
             foreach (var id in Members(track))
             {
                 if (Resolve(id) is not AbsGeometricObject item ||
                     item.IsDisposed)
                     continue;

                 var matrix = item.AuthoredWorldTransformMatrix;
                 var localBounds = AssemblyTransforms.AuthoredLocalBounds(item);
                 if (!localBounds.IsValid())
                     continue;

                 var transformed = AssemblyTransforms.TransformBounds(
                     localBounds,
                     matrix);
                 if (transformed.IsValid())
                     bounds.Union(transformed, ref bounds);
             }

             // If none of the members has valid bounds, the scale is 0 and the floor of 1e-9
             // applies.
             var scale =
                 bounds.IsValid()
                     ? bounds.DiagonalVector.Length()
                     : 0d;
             // Example: a combined bounds diagonal of 2000 gives a tolerance of 0.002, and a
             // diagonal of 0.0001 falls to the 1e-9 floor.
             var tolerance = Math.Max(1e-9, scale * 1e-6);
             mirrorTolerances[track.Id] = tolerance;
             return tolerance;
         }

         // An explicit TransformPivot on the track always wins. Otherwise the pivot is the center
         // of the members' combined world bounds, then the world origin of the first usable
         // member, then the zero vector.
         IwVector3d TransformCenter(IwAnimationTrack track)
         {
             if (track.HasTransformPivot)
                 return track.TransformPivot;

             var bounds = new IwExtent3d(true);
             IwVector3d? fallback = null;
             // With FirstSelected, only the first listed id is considered. If that id is unusable,
             // no other member is tried, and the result falls back to the zero vector.
             foreach (var id in Members(track).Take(
                          track.ObjectTransformSettings?.CenterSource ==
                          IwAnimationBoxSource.FirstSelected
                              ? 1
                              : int.MaxValue))
             {
                 if (Resolve(id) is not AbsGeometricObject item ||
                     item.IsDisposed || !item.IsMoveable)
                     continue;

                 var matrix = item.AuthoredWorldTransformMatrix;
                 // The fallback is recorded before the bounds check, so a member with invalid
                 // bounds can still supply the origin fallback.
                 fallback ??= matrix.TransformPoint(IwVector3d.Zero);
                 var localBounds = AssemblyTransforms.AuthoredLocalBounds(item);
                 if (!localBounds.IsValid())
                     continue;

                 var transformed = AssemblyTransforms.TransformBounds(
                     localBounds,
                     matrix);
                 if (transformed.IsValid())
                     bounds.Union(transformed, ref bounds);
             }

             return bounds.IsValid()
                 ? bounds.Center()
                 : fallback ?? IwVector3d.Zero;
         }
     }
 
     /// <summary>
     /// Returns the pose the keyframes give at time, or null for a non-finite time, an empty key
     /// list, or, unless ignorePlaybackState is set, a disabled channel or track on the first key.
     /// Throws on null keys.
     /// </summary>
     public static IwObjectTransformPose Evaluate(
         IReadOnlyList<IwObjectTransformKeyframe> keys,
         double time,
         bool ignorePlaybackState = false,
         bool includeRepeat = true)
     {
         ArgumentNullException.ThrowIfNull(keys);
         if (!double.IsFinite(time) || keys.Count == 0 ||
             (!ignorePlaybackState && (keys[0].Channel?.Enabled == false ||
               keys[0].Track?.Enabled == false)))
             return null;
         // The accumulated rotation cycle is taken from the unmapped time, before MapPlaybackTime
         // folds the time into the track's playback range.
         var rotationCycle = includeRepeat
             ? keys[0].Track?.RotationCycle?.AccumulatedRotation(time)
             : null;
         time = keys[0].Track?.MapPlaybackTime(time, includeRepeat) ?? time;
         var authored = EvaluateAuthored(keys, time);
         // With no rotation cycle, the authored pose is returned unchanged.
         if (rotationCycle is not IwCameraRotation cycle)
             return authored;
         var rotation = authored.Rotation;
         // Hamilton product cycle × authored rotation: the cycle's rotation is composed onto the
         // authored one.
         return authored with
         {
             Rotation = new IwCameraRotation(
                 cycle.W * rotation.X + cycle.X * rotation.W +
                     cycle.Y * rotation.Z - cycle.Z * rotation.Y,
                 cycle.W * rotation.Y - cycle.X * rotation.Z +
                     cycle.Y * rotation.W + cycle.Z * rotation.X,
                 cycle.W * rotation.Z + cycle.X * rotation.Y -
                     cycle.Y * rotation.X + cycle.Z * rotation.W,
                 cycle.W * rotation.W - cycle.X * rotation.X -
                     cycle.Y * rotation.Y - cycle.Z * rotation.Z)
         };
     }
 
     /// <summary>
     /// Expects keys sorted by ascending Time and at least one key. Times outside the keyed range
     /// hold the first or last pose.
     /// </summary>
     private static IwObjectTransformPose EvaluateAuthored(
         IReadOnlyList<IwObjectTransformKeyframe> keys,
         double time)
     {
         if (time <= keys[0].Time)
             return keys[0].Pose;
         if (time >= keys[^1].Time)
             return keys[^1].Pose;
 
         // The linear scan stops at the last key whose time is not after time. Because the bounds
         // were checked above, next.Time is strictly greater than time, so dt below is always
         // positive.
         var index = 0;
         while (keys[index + 1].Time <= time)
             index++;
 
         var current = keys[index];
         var next = keys[index + 1];
         var a = current.Pose;
         var b = next.Pose;
         // A Constant segment holds the earlier key's pose until the next key is reached.
         if (current.PathToNext == "Constant")
             return a;
 
         var previousTime = current.Time;
         var nextTime = next.Time;
         var dt = nextTime - previousTime;
         // localTime is the fraction of the segment that has elapsed. For example, keys at 2 and 6
         // sampled at 3 give 0.25, which the keys' easing then reshapes into progress.
         var localTime = (time - previousTime) / dt;
         var (easeOut, easeIn) = IwAnimationTiming.Easing(keys, index);
         var progress = IwAnimationTiming.Progress(localTime, easeOut, easeIn);
         var translation = a.Translation * (1d - progress) + b.Translation * progress;
         // By default translation moves in a straight line. Tangent segments use the path controls
         // built from the neighbouring keys.
         if (current.PathToNext == "Tangent")
         {
             translation = IwAnimationPathInterpolation.Controls(
                     keys,
                     index,
                     key => key.Pose.Translation)
                 .Evaluate(progress);
         }
         else if (current.PathToNext == "3D spline" &&
             a.Translation != b.Translation)
         {
             // A 3D spline segment is a cubic Hermite curve. The segment is skipped when both ends
             // coincide, which keeps the straight-line result.
             var t2 = progress * progress;
             var t3 = t2 * progress;
             // End keys use one-sided differences and inner keys use central differences, all in
             // units per unit of time. An inner key that equals either neighbour gets a zero
             // tangent, so the curve does not overshoot a hold.
             IwCameraVector Tangent(int index) =>
                 index == 0
                     ? (Value(1) - Value(0)) *
                       (1d / (keys[1].Time - keys[0].Time))
                     : index == keys.Count - 1
                         ? (Value(index) - Value(index - 1)) *
                           (1d / (keys[index].Time - keys[index - 1].Time))
                         : Value(index - 1) == Value(index) ||
                           Value(index) == Value(index + 1)
                             ? default
                             : (Value(index + 1) - Value(index - 1)) *
                           (1d / (keys[index + 1].Time - keys[index - 1].Time));

             IwCameraVector Value(int u) => keys[u].Pose.Translation;

             // Tangents are multiplied by dt to turn per-time slopes into slopes per unit of
             // progress, as the Hermite basis on [0,1] requires.
             translation = a.Translation * (2d * t3 - 3d * t2 + 1d) +
                 b.Translation * (-2d * t3 + 3d * t2) +
                 Tangent(index) * (dt * (t3 - 2d * t2 + progress)) +
                 Tangent(index + 1) * (dt * (t3 - t2));
         }

         // Rotation uses IwCameraRotation.Interpolate, scale blends linearly, and transparency is
         // clamped to [0,1] after blending.
         var pose = new IwObjectTransformPose
         {
             Translation = translation,
             Rotation = IwCameraRotation.Interpolate(a.Rotation, b.Rotation, progress),
             Scale = a.Scale * (1d - progress) + b.Scale * progress,
             Transparency = Math.Clamp(
                 a.Transparency * (1d - progress) +
                     b.Transparency * progress,
                 0d,
                 1d)
         };
         pose.Validate();
         return pose;
     }

     /// <summary>
     /// Moves the pivot to the origin, applies the pose, then moves back, so rotation and scale act
     /// about pivot rather than the world origin. For a pose that only translates, the two pivot
     /// moves cancel.
     /// </summary>
     internal static IwAxis2Placement ToDeltaPlacement(
         IwObjectTransformPose pose,
         IwVector3d pivot)
     {
         var before = new IwAxis2Placement();
         before.Translate(-pivot);
         var after = new IwAxis2Placement();
         after.Translate(pivot);
         return before.TransformAxis2PlacementWithScale(pose.ToPlacement())
                     .TransformAxis2PlacementWithScale(after);
     }

    /// <summary>
    /// Pairs an object with its tracks in the parents-first order that EvaluatePreviewDeltasCore
    /// composes them in.
    /// </summary>
    internal readonly record struct AssignedObject(
        AbsGeometricObject Item,
        IwAnimationTrack[] Tracks);

     /// <summary>
     /// Snapshots a sequence's tracks, their member ids and their keyframe lists at construction.
     /// Later changes to which tracks or members the sequence has, and any scene change already
     /// cached, are not seen, so a new batch is needed after such edits.
     /// </summary>
     public sealed class PreviewEvaluationBatch
     {
         private readonly IwAnimationSequence sequence;
         private readonly PlatformContext context;
         internal readonly IwAnimationTrack[] Tracks;
         private readonly Dictionary<IwAnimationTrack, List<Guid>> members;
         private readonly Dictionary<IwAnimationTrack, IReadOnlyList<IwObjectTransformKeyframe>> keys;
         /// <summary>
         /// Null lookups are cached as well, so an id that resolves to nothing is not looked up
         /// again.
         /// </summary>
         private readonly Dictionary<Guid, GraphNode?> nodes = [];
         private readonly Dictionary<Guid, AssignedObject[]> assignments = [];
         internal readonly Dictionary<Guid, IwVector3d> Pivots = [];
         internal readonly Dictionary<Guid, IwVector3d> Centers = [];
         internal readonly Dictionary<Guid, double> MirrorTolerances = [];
         public PreviewEvaluationBatch(IwAnimationSequence sequence, PlatformContext context)
         {
             this.sequence = sequence;
             this.context = context;
             Tracks = sequence.ObjectTracks.ToArray();
             members = Tracks.ToDictionary(t => t, t => t.ObjectIds);
             keys = Tracks.ToDictionary(t => t, t => t.ObjectTransformKeys);
         }
 
         /// <summary>
         /// Throws KeyNotFoundException for a track that was not in the sequence when the batch was
         /// built.
         /// </summary>
         internal List<Guid> Members(IwAnimationTrack track) => members[track];
         internal IReadOnlyList<IwObjectTransformKeyframe> Keys(IwAnimationTrack track) => keys[track];
         internal GraphNode? Resolve(Guid id)
         {
             if (!nodes.TryGetValue(id, out var node))
                 nodes[id] = node = context.GetChildByGuid(id);
             return node;
         }
         public AbsGeometricObject? ResolveObject(Guid id) => Resolve(id) as AbsGeometricObject;
         internal AssignedObject[] Assignments(
             IwAnimationTrack overrideTrack,
             bool ignoreOverridePlaybackState)
         {
             // The eligible track set differs from the normal one only when a disabled override
             // track is being forced. That case is cached under the override's Id, and every other
             // call shares the Guid.Empty entry.
             var key = ignoreOverridePlaybackState &&
                       overrideTrack is { Enabled: false }
                   ? overrideTrack.Id
                   : Guid.Empty;
             if (!assignments.TryGetValue(key, out var value))
             {
                 assignments[key] = value = BuildAssignments(
                     Tracks,
                     Members,
                     Resolve,
                     overrideTrack,
                     ignoreOverridePlaybackState);
             }

             return value;
         }

         /// <summary>
         /// Always forces the override track to play even if it is disabled, and never supplies an
         /// override pose, so the override track is sampled from its own keyframes.
         /// </summary>
         public IReadOnlyDictionary<Guid, IwAxis2Placement> Evaluate(
             double time,
             IwAnimationTrack overrideTrack,
             Func<IwAnimationTrack, double, double> sampleTime) =>
             EvaluatePreviewDeltasCore(
                 sequence,
                 context,
                 time,
                 overrideTrack,
                 null,
                 sampleTime,
                 true,
                 this);
     }
}
