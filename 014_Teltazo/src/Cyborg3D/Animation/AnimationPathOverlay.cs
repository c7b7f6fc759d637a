/*
 * Draws object-motion and camera paths in the active viewport and turns pointer input into
 * hovering, picking, selecting and context menus for their keyframes, tangent handles and
 * segments. Refresh hashes every input that shapes the paths into fingerprints and rebuilds the
 * cached object samples, tangent handles and camera polylines only when a fingerprint changes;
 * UpdateDisplayedPaths then filters the cached object paths down to the displayed tracks. Handles
 * and SegmentPaths enumerate what can be hit, Pick projects those candidates to screen pixels, and
 * SelectHandle passes the winner to the editor. The static pointer handlers walk every live
 * instance and share one pending right press, contextPress, which is cleared when the button is
 * released, the pointer drags more than 5 pixels or capture is lost. Draw runs from the static
 * viewport render event, so the constructor and Dispose must stay paired.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Teltazo.OpenGL;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Animation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Color = System.Drawing.Color;
using Teltazo.PelsaVia.Animation;

namespace Teltazo.Cyborg3D.Animation
{
    /// Viewport editing for object motion and camera paths. Keyframes, tangents and segments are directly pickable and editable.
    internal sealed class AnimationPathOverlay : IDisposable
    {
        /// <summary>
        /// A hit target with value equality. Key is the keyframe it belongs to, and for a segment
        /// it is the start keyframe. ObjectId tells apart the per-object paths of one track and is
        /// null for camera handles. Eye separates a camera eye from a look-at point and is true for
        /// object handles. SegmentId ties tangent and segment handles to their segment, and Anchor
        /// is the point a tangent line is drawn from.
        /// </summary>
        internal sealed record Handle(IwAnimationKeyframe Key, Guid? ObjectId, bool Eye,
            IwVector3d Position, HandleKind Kind = HandleKind.Keyframe,
            Guid? SegmentId = null, IwVector3d? Anchor = null);
        internal enum HandleKind { Keyframe, IncomingTangent, OutgoingTangent, Segment }
        /// <summary>
        /// These three fields, with SelectedObjectId and SelectedEye, store the last selected
        /// handle by value, so SelectedHandle can find the matching handle after the handles have
        /// been rebuilt.
        /// </summary>
        private HandleKind selectedKind;
        private Guid? selectedHandleKey;
        private Guid? selectedHandleSegment;
        /// <summary>
        /// A right press waiting for its release. It keeps the press position for the 5-pixel drag
        /// test, the handle and track that choose the menu, and the mouse data that is forwarded to
        /// the command mode if the press turns into a drag.
        /// </summary>
        private sealed record ContextPress(AnimationPathOverlay Overlay,
            IPointer Pointer, Point Position, Handle Handle,
            IwAnimationTrack Track, IwMouseData Data);
        /// <summary>
        /// Points holds world-space samples of one segment. For camera segments, Eye is false on
        /// the look-at polyline and true on the eye polyline.
        /// </summary>
        private sealed record SegmentPath(IwAnimationSegment Segment, Guid? ObjectId, bool Eye, IwVector3d[] Points);

        // instances is static because pointer input arrives through static handlers on the host controls. Each overlay still
        // owns and cleans up its own editor subscriptions.
        private static ContextPress contextPress;
        private static readonly List<AnimationPathOverlay> instances = new();

        /// <summary>
        /// Gates both tangent-handle restoration in SelectedHandle and the selected-handle
        /// highlight in Draw.
        /// </summary>
        private bool PathSelected =>
            editor.SelectedPathSegments.Count > 0;

        /// <summary>
        /// Hovering is allowed when every path is shown, when no camera track is selected, or when
        /// a segment is selected.
        /// </summary>
        private bool CanHover => editor.ShowAllAnimationPaths ||
            !editor.CameraTrackSelected || PathSelected;

        /// <summary>
        /// The single rule for what may be hovered or selected, checked again on stored handles
        /// because the editor state can change after a handle was made.
        /// </summary>
        private bool CanPick(Handle handle)
        {
            IwAnimationTrack track = handle.Key.Track;
            if (track?.Kind == IwAnimationTrackKind.Camera &&
                !editor.CanDisplayCameraTrack(track)) return false;
            // Mirror tracks are authored from the driver, so the driver owns
            // their pickable pivot, segment, and tangent handles.
            if (track?.TransformMode == IwObjectTransformMode.MirrorExplode &&
                handle.ObjectId is Guid objectId && objectId != track.MirrorExplodeDriverId) return false;
            // A hidden keyframe blocks every handle kind attached to it, including its segment and
            // tangents.
            if (!editor.IsPathNodeVisible(handle.Key)) return false;
            if (handle.Kind == HandleKind.Keyframe)
                return editor.Selection.Allows(handle.Key);
            // A segment handle counts only while its id still matches the key's outgoing segment
            // and that segment and its end key are visible. Allowing either the segment or its
            // whole track lets a track-level selection pick segments.
            if (handle.Kind == HandleKind.Segment)
            {
                IwAnimationSegment outgoing = handle.Key.OutgoingSegment;
                if (outgoing != null && outgoing.Id == handle.SegmentId &&
                    editor.IsPathNodeVisible(outgoing) && editor.IsPathNodeVisible(outgoing.EndKeyframe))
                    return editor.Selection.Allows(outgoing) ||
                        editor.Selection.Allows(outgoing.Track);
                return false;
            }
            // A tangent is pickable only on a selected "Tangent" segment whose id still matches,
            // so deselecting the segment makes its tangent handles inert even before they are
            // rebuilt.
            IwAnimationSegment segment = handle.Kind == HandleKind.OutgoingTangent ?
                handle.Key.OutgoingSegment : handle.Key.IncomingSegment;
            return segment?.PositionPath == "Tangent" && segment.Id == handle.SegmentId &&
                editor.SelectedPathSegments.Contains(segment) &&
                editor.IsPathNodeVisible(segment) &&
                editor.IsPathNodeVisible(handle.Key);
        }

        internal Handle HoveredHandle { get; private set; }
        internal Guid? SelectedObjectId { get; private set; }
        internal bool SelectedEye { get; private set; } = true;

        /// <summary>
        /// Each read runs a full Refresh, hashing all tracks, so callers get current geometry at
        /// that cost.
        /// </summary>
        internal ObjectPathGeometry Geometry
        {
            get { Refresh(); return geometry; }
        }

        /// <summary>
        /// Requires the context and editor node to be live, the context to be the open one, the
        /// host callback to agree, and either camera points shown or an Objects track hovered.
        /// </summary>
        internal bool Visible =>
            !context.IsDisposed && !editor.Node.IsDisposed &&
            ReferenceEquals(context, Global.OpenContext) && visible() &&
            (editor.ShowCameraPoints || editor.HoveredTrack?.Kind == IwAnimationTrackKind.Objects);

        private readonly AnimationEditor editor;
        private readonly PlatformContext context;
        private readonly Func<bool> visible;
        /// <summary>
        /// geometry is the displayed subset of cachedGeometry, which holds samples for every object
        /// track. geometry is reassigned only when the subset changes, so its reference identity
        /// signals a change.
        /// </summary>
        private ObjectPathGeometry geometry = new();
        private ObjectPathGeometry cachedGeometry = new();
        private Handle[] tangentHandles = Array.Empty<Handle>();
        private SegmentPath[] cameraSegments = Array.Empty<SegmentPath>();
        /// <summary>
        /// A null fingerprint means nothing has been built yet, so the first Refresh always builds
        /// tangent handles and camera segments.
        /// </summary>
        private int? tangentFingerprint;
        private int? cameraSegmentFingerprint;
        // Hash of the inputs the cached object paths were sampled from.
        private int? fingerprint;

        /// <summary>
        /// Registers in the static list and subscribes to two editor events and the static render
        /// event, then builds every cache once. Only Dispose undoes these, and until then the
        /// static list and static event keep the instance reachable.
        /// </summary>
        internal AnimationPathOverlay(AnimationEditor editor, PlatformContext context, Func<bool> visible)
        {
            this.editor = editor; this.context = context; this.visible = visible;
            instances.Add(this);
            editor.Changed += Refresh;
            Viewport.EditorOverlayRendering += Draw;
            editor.MotionHovered += TrackHovered;
            Refresh();
        }

        private void TrackHovered(IwAnimationTrack track)
        { UpdateDisplayedPaths(); }

        // Displayed tracks merely filter the cached paths; nothing is resampled here.
        private void UpdateDisplayedPaths()
        {
            // Tracks are matched by id, so a cached path stays hidden when its track is not in
            // DisplayedObjectTracks.
            var displayed = editor.DisplayedObjectTracks.Select(t => t.Id).ToHashSet();
            ObjectPathGeometry.Path[] paths = cachedGeometry.Paths.Where(p => displayed.Contains(p.TrackId)).ToArray();
            // SequenceEqual avoids swapping in a new geometry when the displayed set has not
            // changed, which keeps RefreshAuthoredPaths from reporting a change.
            if (!geometry.Paths.SequenceEqual(paths)) geometry = ObjectPathGeometry.FromPaths(paths);
            // Drops the hover when the overlay is hidden, playing or not hoverable, or when the
            // hovered handle has stopped being pickable.
            if (!Visible || editor.IsPlaying || !CanHover || (HoveredHandle != null && !CanPick(HoveredHandle))) SetHover(null);
        }

        /// <summary>
        /// Reports true when Refresh replaced either the displayed geometry or the tangent handle
        /// array. Both are compared by reference because each is reassigned only when its inputs
        /// change.
        /// </summary>
        internal bool RefreshAuthoredPaths()
        {
            var paths = geometry; var tangents = tangentHandles;
            Refresh();
            return !ReferenceEquals(paths, geometry) || tangents != tangentHandles;
        }

        private void Refresh()
        {
            // Runs before the disposed check, so a stale hover is cleared even when nothing else
            // can be rebuilt.
            if (!Visible || editor.IsPlaying || !CanHover || (HoveredHandle != null && !CanPick(HoveredHandle))) SetHover(null);
            if (context.IsDisposed || editor.Node.IsDisposed) return;
            AnimationContainer container = editor.Node.Parent as AnimationContainer;
            // Under an AnimationContainer, object tracks of all its animations are gathered;
            // otherwise only the editor's own sequence contributes.
            IwAnimationTrack[] tracks = (container == null ? new[] { editor.Sequence } : container.Animations)
                .SelectMany(s => s.ObjectTracks).ToArray();
            // Caches id lookups so an object used by several tracks is resolved once per Refresh.
            var markers = new Dictionary<Guid, GraphNode>();
            var templateHash = new HashCode();
            foreach (var track in tracks)
            {
                // RuntimeHelpers.GetHashCode adds reference identity, so a track or key replaced
                // by an object with equal values still changes the fingerprint.
                templateHash.Add(track.Parent.UniqueGUID); templateHash.Add(RuntimeHelpers.GetHashCode(track)); templateHash.Add(track.Id);
                templateHash.Add(track.RelativeTo); templateHash.Add(track.TransformPivot); templateHash.Add(track.HasTransformPivot);
                templateHash.Add(track.TransformMode); templateHash.Add(track.MirrorAxes); templateHash.Add(track.MirrorExplodeDriverId);
                templateHash.Add(track.ObjectTransformSettings?.ExplodeStagger);
                templateHash.Add(track.ObjectTransformSettings?.CenterSource);
                templateHash.Add(track.ObjectTransformSettings?.StringSpacing);
                templateHash.Add(track.ObjectTransformSettings?.StringFollowing);
                templateHash.Add(track.ObjectTransformSettings?.StringDelay);
                templateHash.Add(track.ObjectTransformSettings?.StringDistance);
                templateHash.Add(track.RotationCycle?.Axis);
                templateHash.Add(track.RotationCycle?.Degrees);
                templateHash.Add(track.RotationCycle?.IndividualCenters);
                templateHash.Add(track.MirrorPlayback); templateHash.Add(track.MirrorOffset); templateHash.Add(track.MirrorDuration);
                templateHash.Add(track.RepeatPlayback); templateHash.Add(track.RepeatCount); templateHash.Add(track.RepeatDelay);
                // Hold state and preview time at the current editor time are hashed, so the paths
                // are resampled whenever either of those values changes.
                templateHash.Add(editor.IsObjectTrackHeld(track)); templateHash.Add(editor.ObjectPreviewTime(track, editor.Time));
                templateHash.Add(track.ColorIndex); templateHash.Add(track.PrimaryChannel.Enabled); templateHash.Add(track.Enabled);
                foreach (IwObjectTransformKeyframe key in track.ObjectTransformKeys)
                {
                    templateHash.Add(RuntimeHelpers.GetHashCode(key));
                    templateHash.Add(key.Id);
                    templateHash.Add(key.Time);
                    templateHash.Add(key.Pose);
                    templateHash.Add(key.PathToNext);
                    templateHash.Add(key.EaseIn);
                    templateHash.Add(key.EaseOut);
                    templateHash.Add(key.IsNodeVisible);
                    // The point and tangent vectors stored as path-handle children of each key
                    // shape the curve, so they are hashed too.
                    foreach (IwAnimationPathHandles handle in key.GetChildren().OfType<IwAnimationPathHandles>())
                    {
                        templateHash.Add(handle.Point);
                        templateHash.Add(handle.HasIncoming);
                        templateHash.Add(handle.Incoming);
                        templateHash.Add(handle.HasOutgoing);
                        templateHash.Add(handle.Outgoing);
                    }
                }
                foreach (Guid id in track.ObjectIds)
                {
                    templateHash.Add(id);
                    // Only live geometric targets add placement, bounds, visibility and
                    // moveability. Other ids add only themselves.
                    if (!markers.TryGetValue(id, out GraphNode node)) markers[id] = node = context.GetChildByGuid(id);
                    if (node is AbsGeometricObject target && !node.IsDisposed)
                    {
                        templateHash.Add(target.NodePlacement); templateHash.Add(target.LocalBoundingBox);
                        templateHash.Add(target.IsNodeVisible); templateHash.Add(target.IsMoveable);
                    }
                }
            }
            int f = templateHash.ToHashCode();
            // When a change is found, the hover is cleared before resampling because the old
            // handle positions no longer match the new paths. UpdateDisplayedPaths runs either
            // way, so filtering always follows the current display set.
            if (fingerprint != f)
            {
                SetHover(null);
                cachedGeometry = ObjectPathGeometry.Create(editor, context, tracks);
                fingerprint = f;
            }
            UpdateDisplayedPaths();
            var tangentHash = new HashCode();
            // Seeding with f means any object-path change also rebuilds tangent handles, since
            // their positions are evaluated from the same tracks.
            tangentHash.Add(f); tangentHash.Add(editor.IsPlaying); tangentHash.Add(editor.EditingCameraPoints);
            foreach (IwAnimationSegment segment in editor.SelectedPathSegments)
            {
                tangentHash.Add(segment.Id); tangentHash.Add(segment.PositionPath);
                tangentHash.Add(editor.IsPathNodeVisible(segment));
                tangentHash.Add(editor.IsPathNodeVisible(segment.StartKeyframe));
                tangentHash.Add(editor.IsPathNodeVisible(segment.EndKeyframe));
                // Camera tangents come from control curves rather than from the object
                // fingerprint, so the position and target curves are hashed directly.
                if (segment.StartKeyframe is IwCameraKeyframe)
                { tangentHash.Add(IwAnimationPathInterpolation.Controls(segment, IwAnimationPathPoint.Position)); tangentHash.Add(IwAnimationPathInterpolation.Controls(segment, IwAnimationPathPoint.CameraTarget)); }
            }
            int t = tangentHash.ToHashCode();
            // ToArray runs the lazy builder once, so later enumerations reuse the stored handles
            // instead of re-evaluating positions.
            if (tangentFingerprint != t) { tangentHandles = BuildTangentHandles().ToArray(); tangentFingerprint = t; }

            var cameraHash = new HashCode();
            // Only camera keys, including keys of camera compositions, feed this hash, and
            // BuildCameraSegments is rerun only when it changes.
            foreach (var key in editor.Sequence.CameraKeys.Concat(editor.Sequence.CameraCompositions.SelectMany(c => c.Keys)))
            {
                cameraHash.Add(RuntimeHelpers.GetHashCode(key));
                cameraHash.Add(key.Id);
                cameraHash.Add(key.Time);
                cameraHash.Add(key.View);
                cameraHash.Add(key.PathToNext);
                cameraHash.Add(key.EaseIn);
                cameraHash.Add(key.EaseOut);
                foreach (IwAnimationPathHandles handle in key.GetChildren().OfType<IwAnimationPathHandles>())
                {
                    cameraHash.Add(handle.Point);
                    cameraHash.Add(handle.HasIncoming);
                    cameraHash.Add(handle.Incoming);
                    cameraHash.Add(handle.HasOutgoing);
                    cameraHash.Add(handle.Outgoing);
                }
            }
            int cameraSegmentHash = cameraHash.ToHashCode();
            if (cameraSegmentFingerprint != cameraSegmentHash)
            {
                cameraSegments = BuildCameraSegments().ToArray();
                cameraSegmentFingerprint = cameraSegmentHash;
            }
        }

        /// <summary>
        /// Yields tangent handles, then an eye and look-at pair per visible camera key, then object
        /// keyframe markers. Pick sorts with stable ordering, so this order breaks any remaining
        /// ties.
        /// </summary>
        internal IEnumerable<Handle> Handles()
        {
            if (!Visible) yield break;
            foreach (Handle handle in TangentHandles()) yield return handle;

            if (editor.DisplayCameraPath)
            {
                // Camera editing owns the interaction.
                if (editor.EditingCameraPoints) yield break;
                foreach (var key in editor.Sequence.CameraKeys.Where(AnimationSelection.IsVisible))
                {
                    yield return new Handle(key, null, true, CameraPathGeometry.Vector(key.View.Eye));
                    yield return new Handle(key, null, false, CameraPathGeometry.Vector(key.View.LookAt));
                }
            }

            if (editor.ShowAllAnimationPaths || !editor.CameraTrackSelected)
            {
                // Restricts markers to keys of editable tracks. ToDictionary throws if two keys
                // share an Id.
                var keys = editor.EditableObjectPathTracks.SelectMany(t => t.ObjectTransformKeys).ToDictionary(k => k.Id);
                // One handle per marker, so a key on a track with several object paths gives one
                // handle per path, told apart by ObjectId.
                foreach (ObjectPathGeometry.Marker step in geometry.Paths.SelectMany(p => p.Keys))
                    if (keys.TryGetValue(step.KeyId, out IwObjectTransformKeyframe key))
                        yield return new Handle(key, step.ObjectId, true, step.Position);
            }
        }

        private IEnumerable<Handle> TangentHandles() => tangentHandles;

        /// <summary>
        /// Yields nothing while playing or editing camera points. Otherwise it covers only selected
        /// "Tangent" segments whose segment and both keyframes are visible.
        /// </summary>
        private IEnumerable<Handle> BuildTangentHandles()
        {
            if (editor.IsPlaying || editor.EditingCameraPoints) yield break;
            foreach (IwAnimationSegment segment in editor.SelectedPathSegments)
            {
                if (segment.PositionPath != "Tangent" || !editor.IsPathNodeVisible(segment) ||
                    !editor.IsPathNodeVisible(segment.StartKeyframe) ||
                    !editor.IsPathNodeVisible(segment.EndKeyframe)) continue;
                foreach (Handle handle in TangentHandles(segment))
                    yield return handle;
            }
        }

        /// <summary>
        /// Object tangents are placed by evaluating the track at the key time with the key pose
        /// translated to the control point, and the anchor by the same evaluation without that
        /// override. A path group with exactly one member gets that object's id, while larger
        /// groups share a null id.
        /// </summary>
        private IEnumerable<Handle> TangentHandles(IwAnimationSegment segment)
        {
            if (segment.StartKeyframe is IwObjectTransformKeyframe)
            {
                IwAnimationPathInterpolation.IwCurve curve =
                    IwAnimationPathInterpolation.Controls(segment, IwAnimationPathPoint.Position);
                foreach (AbsGeometricObject[] path in ObjectPathGeometry.PathMembers(context, segment.Track))
                {
                    Guid? objectId = path.Length == 1 ? path[0].UniqueGUID : null;
                    // The start key carries the outgoing tangent from StartControl and the end key
                    // carries the incoming tangent from EndControl.
                    foreach ((IwObjectTransformKeyframe key, IwCameraVector control, HandleKind style) in
                        new[] {
                        ((IwObjectTransformKeyframe)segment.StartKeyframe,
                            curve.StartControl, HandleKind.OutgoingTangent),
                        ((IwObjectTransformKeyframe)segment.EndKeyframe,
                            curve.EndControl, HandleKind.IncomingTangent) })
                    {
                        IwVector3d position = ObjectPathGeometry.Evaluate(editor, context, segment.Track,
                            key.Time, segment.Track, key.Pose with { Translation = control },
                            objectId);
                        IwVector3d neutral = ObjectPathGeometry.Evaluate(editor, context, segment.Track,
                            key.Time, null, null, objectId);
                        yield return new Handle(key, objectId, true, position, style,
                            segment.Id, neutral);
                    }
                }
            }
            else if (segment.StartKeyframe is IwCameraKeyframe)
            {
                // For each path point kind, two handles are yielded at the curve's start and end
                // controls, anchored at the curve's endpoints. Eye is true only for the Position
                // curve, which Draw colours purple and the others orange.
                foreach (IwAnimationPathPoint point in Enum.GetValues<IwAnimationPathPoint>())
                {
                    IwAnimationPathInterpolation.IwCurve curve = IwAnimationPathInterpolation.Controls(segment, point);
                    yield return new Handle(segment.StartKeyframe, null, point == IwAnimationPathPoint.Position,
                        CameraPathGeometry.Vector(curve.StartControl), HandleKind.OutgoingTangent,
                        segment.Id, CameraPathGeometry.Vector(curve.Start));
                    yield return new Handle(segment.EndKeyframe, null, point == IwAnimationPathPoint.Position,
                        CameraPathGeometry.Vector(curve.EndControl), HandleKind.IncomingTangent,
                        segment.Id, CameraPathGeometry.Vector(curve.End));
                }
            }
        }

        /// <summary>
        /// Resolves the selection in three steps: a stored tangent handle, then the selected
        /// segment, then the keyframe matching the selected animation node. It returns null if none
        /// of these apply.
        /// </summary>
        internal Handle SelectedHandle()
        {
            // Keyframe handles carry no SegmentId, so this branch restores only tangent handles,
            // matching every stored identity field.
            if (PathSelected && selectedHandleSegment.HasValue && selectedKind != HandleKind.Segment)
            {
                Handle handle = Handles().FirstOrDefault(h => h.SegmentId == selectedHandleSegment &&
                    h.Kind == selectedKind && h.Key.Id == selectedHandleKey &&
                    h.ObjectId == SelectedObjectId && h.Eye == SelectedEye);
                if (handle != null) return handle;
            }
            IwAnimationSegment segment = editor.SelectedPathSegment;
            if (segment != null)
            {
                // Sorting by a bool with OrderByDescending puts the path with the stored object
                // and eye first. The handle sits at the middle sample, for example index 12 of 25
                // points.
                SegmentPath hit = SegmentPaths(s => ReferenceEquals(s, segment))
                    .OrderByDescending(p => p.ObjectId == SelectedObjectId && p.Eye == SelectedEye).FirstOrDefault();
                if (hit != null) return new Handle(segment.StartKeyframe, hit.ObjectId, hit.Eye,
                    hit.Points[hit.Points.Length / 2], HandleKind.Segment, segment.Id);
            }
            // Prefers the marker on the stored object and eye, because one key can appear on
            // several object paths.
            return Handles().Where(h => h.Kind == HandleKind.Keyframe &&
                    ReferenceEquals(h.Key, editor.SelectedAnimationNode))
                .OrderByDescending(h => h.ObjectId == SelectedObjectId && h.Eye == SelectedEye).FirstOrDefault();
        }

        private IEnumerable<SegmentPath> SegmentPaths(Func<IwAnimationSegment, bool> include = null)
        {
            if (!Visible || editor.EditingCameraPoints) yield break;
            // A segment is shown only if the filter passes and the segment and both its keyframes
            // are visible.
            bool Shown(IwAnimationSegment s) => (include == null || include(s)) && editor.IsPathNodeVisible(s) &&
                editor.IsPathNodeVisible(s.StartKeyframe) && editor.IsPathNodeVisible(s.EndKeyframe);
            var tracks = editor.EditableObjectPathTracks.ToDictionary(t => t.Id);
            foreach (ObjectPathGeometry.Path path in geometry.Paths)
            {
                if (!tracks.TryGetValue(path.TrackId, out IwAnimationTrack track)) continue;
                // Trim the cached polyline to the exact segment interval.
                foreach (IwAnimationSegment segment in track.Segments.Where(Shown))
                {
                    // Times must be sorted for BinarySearch. A miss returns the complement of the
                    // insertion index. With Times [0, 0.5, 1, 1.5], a segment from 0.5 to 1.2 gets
                    // first = 1 and last = ~3, so the span is samples 1..2. An end of exactly 1.5
                    // would include sample 3.
                    int first = Array.BinarySearch(path.Times, segment.Start);
                    int last = Array.BinarySearch(path.Times, segment.End);
                    // Samples split at exact keyframe times, so within a
                    // segment only its two endpoints can coincide.
                    int start = first >= 0 ? first : ~first;
                    int endExclusive = last >= 0 ? last + 1 : ~last;
                    IwVector3d[] span = path.Samples[start..endExclusive];
                    // A segment that falls entirely between two samples gives an empty span and is
                    // skipped.
                    if (span.Length == 0) continue;
                    yield return new SegmentPath(segment, path.ObjectId, true, span);
                }
            }
            // Camera polylines are built in Refresh and only filtered here.
            if (!editor.DisplayCameraPath) yield break;
            foreach (SegmentPath segment in cameraSegments.Where(p => Shown(p.Segment)))
                yield return segment;
        }

        private IEnumerable<SegmentPath> BuildCameraSegments()
        {
            IwAnimationTrack track = editor.Sequence.CameraTrack;
            if (track == null) yield break;
            // Spreads a sample budget over the segments. 100 segments give 20 divisions each, and
            // 10 segments give 200, which is clamped to 24.
            int divisions = Math.Clamp(2000 / Math.Max(1, track.Segments.Count), 1, 24);
            IwCameraKeyframe[] cameraKeys = editor.Sequence.CameraKeys.ToArray();
            // A single interval only needs its endpoint cameras and one
            // neighboring key each side.
            foreach (IwAnimationSegment segment in track.Segments)
            {
                // Takes the key before the start key, the start key, the end key and the key
                // after. At index 0 there is no previous key, so three are taken. If the start key
                // is not found, IndexOf returns -1, so four keys are taken from the first key.
                int i = Array.IndexOf(cameraKeys, segment.StartKeyframe);
                var neighbors = cameraKeys.Skip(Math.Max(0, i - 1))
                    .Take(i == 0 ? 3 : 4).ToArray();
                // divisions + 1 poses cover both endpoints of the segment. With 24 divisions, pose
                // k is taken at Start + Duration·k/24.
                var poses = Enumerable.Range(0, divisions + 1)
                    .Select(i => IwCameraAnimation.Evaluate(neighbors,
                        segment.Start + segment.Duration * i / divisions, true))
                    .ToArray();
                // Each segment yields an eye polyline and a look-at polyline from the same poses.
                yield return new SegmentPath(segment, null, true,
                    poses.Select(p => CameraPathGeometry.Vector(p.Eye)).ToArray());
                yield return new SegmentPath(segment, null, false,
                    poses.Select(p => CameraPathGeometry.Vector(p.LookAt)).ToArray());
            }
        }

        /// <summary>
        /// Finds the closest point on any projected segment polyline within tolerance. Squared
        /// distances are compared, so no square root is needed.
        /// </summary>
        private Handle PickSegment(Viewport view, double x, double y, double tolerance)
        {
            Handle best = null; double best2 = tolerance * tolerance;
            foreach (SegmentPath path in SegmentPaths(s => editor.Selection.Allows(s) || editor.Selection.Allows(s.Track)))
            {
                // Built at the first point only so CanPick can test it. A hit copies it with the
                // exact position.
                Handle segment = new(path.Segment.StartKeyframe, path.ObjectId, path.Eye,
                    path.Points[0], HandleKind.Segment, path.Segment.Id);
                if (!CanPick(segment)) continue;
                for (int i = 1; i < path.Points.Length; ++i)
                {
                    // Clipping is off so pieces that leave the screen can still be hit. A piece
                    // with either end behind the camera is skipped.
                    if (!Project(view, path.Points[i - 1], out IwVector3d p0, false) ||
                        !Project(view, path.Points[i], out IwVector3d p1, false)) continue;
                    double dx = p1.x - p0.x, dy = p1.y - p0.y, d = dx * dx + dy * dy;
                    // Zero-length projected pieces are skipped to avoid dividing by d.
                    if (d < 1e-10) continue;
                    // u is the clamped projection parameter. For p0 (0,0), p1 (10,0) and cursor
                    // (4,3): d = 100, u = 0.4, e = 9, so the distance is 3 px and the world
                    // position lies 40% along the piece.
                    double u = Math.Clamp(((x - p0.x) * dx + (y - p0.y) * dy) / d, 0, 1),
                        e = Math.Pow(x - p0.x - u * dx, 2) + Math.Pow(y - p0.y - u * dy, 2);
                    if (e < best2)
                    {
                        best2 = e;
                        best = segment with
                        {
                            Position = path.Points[i - 1] + (path.Points[i] - path.Points[i - 1]) * u
                        };
                    }
                }
            }
            return best;
        }

        internal static bool Project(Viewport view, IwVector3d point, out IwVector3d screen, bool clip = true)
        {
            screen = default;
            // Points on or in front of the camera plane along +Z are rejected, because the view
            // looks down −Z. This also keeps the perspective depth positive.
            if (view?.Camera == null || (point - view.Camera.EyePoint).Dot(view.Camera.CameraPlacement.ZAxis) >= 0) return false;
            var delta = point - view.Camera.EyePoint; var camera = view.Camera.CameraPlacement;
            double depth = view.Camera.IsPerspectiveProjection ? -delta.Dot(camera.ZAxis) : 1;
            var projection = view.Camera.GetProjectionTransform();
            // Maps camera-space x and y through the projection scale to pixels, flipping y so it
            // grows downward. With width 800 and a scaled x of 0.5, screen x is 600.
            screen = new IwVector3d(view.Width * 0.5 * (1 + delta.Dot(camera.XAxis) * projection.M11 / depth),
                view.Height * 0.5 * (1 - delta.Dot(camera.YAxis) * projection.M22 / depth), 0);
            // Non-finite results always fail. With clip on, the point must also lie in [0, Width)
            // × [0, Height).
            return double.IsFinite(screen.x) && double.IsFinite(screen.y) &&
                (!clip || screen.x >= 0 && screen.x < view.Width && screen.y >= 0 && screen.y < view.Height);
        }

        internal Handle Pick(Viewport view, double x, double y)
        {
            if (!Visible || editor.IsPlaying || editor.EditingCameraPoints) return null;
            double tolerance = Math.Max(0, Global.PlatformSettings.PickingToleranceInPixels);
            // Handles that cannot be projected get infinite distance and drop out. OrderBy on a
            // bool puts keyframes (false) first, so a keyframe at 4 px beats a tangent at 1 px
            // when both are within tolerance.
            Handle best = Handles()
                .Where(CanPick)
                .Select(h => (Handle: h, Distance: Project(view, h.Position, out IwVector3d p)
                    ? Math.Sqrt(Math.Pow(p.x - x, 2) + Math.Pow(p.y - y, 2)) : double.PositiveInfinity))
                .Where(h => h.Distance <= tolerance)
                .OrderBy(h => h.Handle.Kind != HandleKind.Keyframe)   // Keyframes first,
                .ThenBy(h => h.Distance)                               // then the nearest,
                .ThenByDescending(h => editor.Selection.Contains(h.Handle.Key))    // then a selected one.
                .Select(h => h.Handle)
                .FirstOrDefault();
            // Segments are tried only when no point handle is in range, and with the same
            // tolerance.
            return best ?? PickSegment(view, x, y, tolerance);
        }

        internal bool SelectAt(Viewport view, int x, int y)
        {
            Handle handle = Pick(view, x, y);
            if (handle == null) return false;
            SelectHandle(handle);
            return true;
        }

        /// <summary>
        /// Stores the handle's identity for SelectedHandle and pauses playback. A keyframe becomes
        /// the selected node. A segment selects its outgoing segment if the selection allows that,
        /// or else its track. Tangent handles change no node selection but still seek.
        /// </summary>
        internal void SelectHandle(Handle handle)
        {
            if (handle == null || !CanPick(handle)) return;
            SelectedObjectId = handle.ObjectId; SelectedEye = handle.Eye;
            selectedKind = handle.Kind; selectedHandleKey = handle.Key.Id; selectedHandleSegment = handle.SegmentId;
            editor.RequestPause();
            if (handle.Kind == HandleKind.Keyframe)
                editor.SelectAnimationNode(handle.Key);
            else if (handle.Kind == HandleKind.Segment && handle.Key.OutgoingSegment != null)
                editor.SelectAnimationNode(editor.Selection.Allows(handle.Key.OutgoingSegment)
                    ? handle.Key.OutgoingSegment : handle.Key.OutgoingSegment.Track);
            // A segment does not move the current time.
            if (handle.Kind != HandleKind.Segment) editor.Seek(handle.Key.Time, false);
        }

        /// <summary>
        /// Record equality means a rebuilt handle with the same values is not counted as a change.
        /// The return value lets callers repaint only on a real change.
        /// </summary>
        private bool SetHover(Handle handle)
        {
            if (HoveredHandle == handle) return false;
            HoveredHandle = handle;
            return true;
        }

        /// <summary>
        /// Returns whether the hover changed so the caller can decide to repaint.
        /// </summary>
        internal bool HoverAt(Viewport view, double x, double y)
        {
            Handle old = HoveredHandle;
            SetHover(!editor.IsPlaying && CanHover ? Pick(view, x, y) : null);
            return old != HoveredHandle;
        }

        /// <summary>
        /// Runs a picking pass at the pixel and reports a hit when any live, visible gizmo has a
        /// mesh there. It returns false when no context is open.
        /// </summary>
        private static bool GizmoAt(int x, int y)
        {
            PickingExecutive.Instance.PerformPickingAt(x, y);
            PlatformContext context = Global.OpenContext; return context?.GizmoObjContainer?.GetAllGizmos().Any(g =>
            !g.IsDisposed && g.IsNodeVisible && PickingExecutive.Instance.FindClosestGizmoMesh(g, out _) != null) == true;
        }

        /// <summary>
        /// Repaints once, and only if some overlay actually lost its hover.
        /// </summary>
        internal static void ClearHover()
        {
            bool changed = false;
            foreach (var overlay in instances) changed |= overlay.SetHover(null);
            if (changed) Global.RepaintAllViews();
        }

        /// <summary>
        /// A pending right press swallows moves until the pointer strays more than 5 px. The press
        /// is then replayed to the command mode as a mouse down and stops being a menu candidate.
        /// </summary>
        internal static bool PointerMove(Control host, PointerEventArgs e)
        {
            if (contextPress is var press && press!=null && ReferenceEquals(press.Pointer, e.Pointer))
            {
                if (SceneCameraDrag.Distance(e.GetPosition(host), press.Position) > 5)
                {
                    contextPress = null;
                    Global.CommandModeController.MouseDownCMC(host, press.Data);
                }
                else
                {
                    e.Handled = true;
                    return true;
                }
            }
            if (instances.Count == 0) return false;
            var props = e.GetCurrentPoint(host).Properties;
            // Hover is tracked only with no modifiers and no buttons held, in selection mode or in
            // a keyframe edit mode that is not dragging. Otherwise every hover is cleared.
            if (e.KeyModifiers != KeyModifiers.None || props.IsLeftButtonPressed ||
                props.IsMiddleButtonPressed || props.IsRightButtonPressed ||
                Global.CommandModeController.CurrentCommandMode is not
                    (VPGATopLevelSelectionCmdMode or AnimationKeyframeEditMode { Dragging: false }))
            { ClearHover(); return false; }
            var data = new IwMouseData(host, e);
            // The first overlay in registration order with a hit owns the hover, and every other
            // overlay is cleared.
            var owner = instances.Where(o => !o.editor.IsPlaying && o.CanHover)
                .Select(o => (Overlay: o, Handle: o.Pick(Global.ActiveViewport, data.X, data.Y)))
                .FirstOrDefault(h => h.Handle != null);
            // A gizmo under the cursor takes precedence, so no overlay keeps a hover there.
            if (owner.Handle != null && GizmoAt(data.X, data.Y)) owner = default;
            bool changed = false;
            foreach (var overlay in instances)
                changed |= overlay.SetHover(overlay == owner.Overlay ? owner.Handle : null);
            if (changed) Global.RepaintAllViews();
            // Always returns false so the host keeps processing the move.
            return false;
        }

        internal static bool PointerUp(Control host, PointerReleasedEventArgs e)
        {
            // Only the release of the right button by the same pointer that made the pending press
            // is handled here.
            if (contextPress is not { } press || !ReferenceEquals(press.Pointer, e.Pointer) ||
                e.InitialPressMouseButton != MouseButton.Right) return false;
            // Clearing the press and releasing capture first means every return below leaves no
            // press behind.
            contextPress = null; e.Pointer.Capture(null);
            // A hidden overlay opens no menu unless animation editing is active.
            if (!press.Overlay.Visible && (Global.CommandModeController.CurrentCommandMode
                is not AnimationEditingCommandMode { Active: true })) { e.Handled = true; return true; }
            // Right-drag remains free camera orbit.
            if (SceneCameraDrag.Distance(e.GetPosition(host), press.Position) <= 5)
            {
                // Keyframe hits open the keyframe menu with the clicked path's object and eye
                // remembered. Tangent and segment hits carry a track, so they open the track menu.
                if (press.Handle is { Kind: HandleKind.Keyframe } handle)
                {
                    press.Overlay.SelectedObjectId = handle.ObjectId; press.Overlay.SelectedEye = handle.Eye;
                    AnimationKeyframeMenu.Open(host, press.Overlay.editor, handle.Key);
                }
                else if (press.Track != null)
                    AnimationTrackMenu.Open(host, press.Overlay.editor, press.Track);
                // With no track, the selection menu opens.
                else AnimationSelectionMenu.Open(host, AnimationSelectionMenu.Create(() => press.Overlay.editor));
            }
            // The release is handled even when the pointer moved more than 5 px without a move
            // event, in which case no menu opens.
            e.Handled = true;
            return true;
        }

        /// <summary>
        /// Drops the pending press when its pointer loses capture, so later moves are no longer
        /// swallowed.
        /// </summary>
        internal static void CaptureLost(IPointer pointer)
        {
            if (ReferenceEquals(contextPress?.Pointer, pointer)) contextPress = null;
        }

        /// <summary>
        /// A plain right press in selection or idle keyframe-edit mode is claimed by the first
        /// eligible overlay as a pending menu press with pointer capture. Left clicks in selection
        /// mode select, double-click-edit or clear the selection.
        /// </summary>
        internal static bool PointerDown(Control host, PointerPressedEventArgs e)
        {
            var props = e.GetCurrentPoint(host).Properties;
            var command = Global.CommandModeController.CurrentCommandMode;
            if (e.KeyModifiers == KeyModifiers.None && props.IsRightButtonPressed &&
                !props.IsLeftButtonPressed && !props.IsMiddleButtonPressed &&
                command is VPGATopLevelSelectionCmdMode or AnimationKeyframeEditMode { Dragging: false })
            {
                var data = new IwMouseData(host, e);
                foreach (var overlay in instances)
                {
                    // Active animation editing on this overlay's open, live context lets a hidden
                    // overlay still take the press.
                    bool editing = command is AnimationEditingCommandMode { Active: true } &&
                        ReferenceEquals(overlay.context, Global.OpenContext) &&
                        !overlay.context.IsDisposed && !overlay.editor.Node.IsDisposed;
                    if (!overlay.Visible && !editing) continue;
                    if (overlay.editor.IsPlaying) continue;
                    Handle handle = overlay.Pick(Global.ActiveViewport, data.X, data.Y);
                    // Without a hit, the track comes from the selected animation node when that
                    // node is a track.
                    IwAnimationTrack track = handle?.Key.Track ??
                        overlay.editor.SelectedAnimationNode as IwAnimationTrack;
                    // Do not steal the edit-mode context menu
                    // when no track can be edited.
                    if (track == null && !editing) continue;
                    if (track?.IsDisposed == true) continue;
                    contextPress = new(overlay, e.Pointer, e.GetPosition(host), handle, track, data);
                    e.Pointer.Capture(host); e.Handled = true;
                    return true;
                }
            }
            if (e.KeyModifiers != KeyModifiers.None ||
                !e.GetCurrentPoint(host).Properties.IsLeftButtonPressed ||
                Global.CommandModeController.CurrentCommandMode is not VPGATopLevelSelectionCmdMode) return false;
            var d = new IwMouseData(host, e);
            // The first overlay with any hit receives the left click.
            var target = instances.FirstOrDefault(o => o.Pick(Global.ActiveViewport, d.X, d.Y) != null);
            // Double-click a keyframe marker to edit its keyframe.
            if (target != null && e.ClickCount == 2 && target.Pick(
                    Global.ActiveViewport, d.X, d.Y) is { Kind: HandleKind.Keyframe } k)
            {
                target.SelectAt(Global.ActiveViewport, d.X, d.Y);
                target.editor.EditKeyframe(k.Key);
                e.Handled = true;
                return true;
            }
            if (target == null)
            {
                // Clicking empty space clears non-empty selections on live, idle overlays of the
                // open context, unless a gizmo is under the cursor. It returns false so other
                // handlers still see the click.
                AnimationPathOverlay[] active = instances.Where(o => !o.context.IsDisposed &&
                    ReferenceEquals(o.context, Global.OpenContext) && !o.editor.Node.IsDisposed &&
                    !o.editor.IsPlaying && !o.editor.EditingCameraPoints &&
                    o.editor.Selection.Count > 0).ToArray();
                if (active.Length != 0 && !props.IsMiddleButtonPressed && !props.IsRightButtonPressed &&
                    !GizmoAt(d.X, d.Y))
                    foreach (AnimationPathOverlay overlay in active) overlay.editor.Selection.Clear();
                return false;
            }
            // A gizmo under the cursor takes the click.
            if (GizmoAt(d.X, d.Y)) return false;
            // Returns false if the re-pick finds nothing, leaving the click unhandled.
            if (!target.SelectAt(Global.ActiveViewport, d.X, d.Y)) return false;
            e.Handled = true;
            return true;
        }

        /// <summary>
        /// Paints only in the active viewport and only while the overlay is visible.
        /// </summary>
        private void Draw(Viewport view)
        {
            if (!Visible || view != Global.ActiveViewport) return;
            foreach (ObjectPathGeometry.Path path in geometry.Paths)
            {
                // The colour index wraps, so with 7 colours index 9 uses colour 2.
                var color = AnimationTimeline.MotionColors[path.ColorIndex % AnimationTimeline.MotionColors.Length];
                bool hover = editor.HoveredTrack?.Id == path.TrackId;
                Color drawn = hover ? Global.PlatformSettings.HoverColor.ToSystemDrawing() :
                    Color.FromArgb(color.R, color.G, color.B);
                AnimationPathDrawing.Draw(view, path.Samples, path.StepEdges, hover ? 2.5 : 1.5, drawn, path.SpanStarts);

                foreach (ObjectPathGeometry.Marker step in path.Keys)
                {
                    bool selected = editor.SelectedAnimationNode?.UniqueGUID == step.KeyId;
                    // The hovered keyframe marker is skipped here because it is drawn larger at
                    // the end.
                    if (!(HoveredHandle?.Kind == HandleKind.Keyframe && HoveredHandle.Key.Id == step.KeyId &&
                        HoveredHandle.ObjectId == step.ObjectId))
                        view.AddPointTemporary(step.Position, selected ? 11 : 7, hover
                            ? (selected ? Global.PlatformSettings.HoverHighlightColor.ToSystemDrawing() : drawn)
                            : (selected ? Color.Gold : drawn));
                    // Only the selected marker is labelled, and only when it projects onto the
                    // screen.
                    if (!selected || !Project(view, step.Position, out IwVector3d position)) continue;
                    // Per-object paths are labelled with the object's name and combined paths with
                    // the track name. The time is formatted with "0.##", so 1.256 shows as "1.26
                    // s".
                    string name = (path.ObjectId == null
                        ? editor.DisplayedObjectTracks.FirstOrDefault(t => t.Id == path.TrackId)?.Name
                        : context.GetChildByGuid(path.ObjectId.Value)?.Name);
                    Viewport.DrawStringOnScreen(name + " · " + step.Time.ToString("0.##") + " s",
                        (int)position.x + 12, (int)position.y + 10, Color.Goldenrod, 12, ViewportFontStyle.Regular);
                }
            }
            var selectedSegments = editor.Selection.Segments.GetSelected().Select(s => s.Id).ToHashSet();
            // Selected and hovered segments are drawn again at width 3 over the path. Every edge
            // is flagged the same way, true only for "Constant" segments.
            foreach (SegmentPath path in SegmentPaths(s => selectedSegments.Contains(s.Id) ||
                HoveredHandle is { Kind: HandleKind.Segment } h && h.SegmentId == s.Id))
            {
                bool selected = editor.Selection.Contains(path.Segment);
                bool hover = HoveredHandle is { Kind: HandleKind.Segment } h &&
                    h.SegmentId == path.Segment.Id && h.ObjectId == path.ObjectId &&
                    h.Eye == path.Eye;
                if (selected || hover)
                    AnimationPathDrawing.Draw(view, path.Points,
                        Enumerable.Repeat(path.Segment.PositionPath == "Constant",
                            Math.Max(0, path.Points.Length - 1)).ToArray(), 3,
                        hover ? Global.PlatformSettings.HoverColor.ToSystemDrawing() : Color.Gold);
            }
            // Tangents are drawn with a line from the anchor. Purple marks Eye handles and orange
            // the rest, and the matching selected handle is drawn larger in gold.
            Handle selectedHandle = PathSelected ? SelectedHandle() : null;
            foreach (Handle handle in TangentHandles())
            {
                Color color = handle.Eye ? Color.MediumPurple : Color.Orange;
                if (handle.Anchor is IwVector3d anchor) Viewport.AddLineTemporary(anchor, handle.Position, 1, color);
                bool selected = selectedHandle is { } h && h.Key.Id == handle.Key.Id &&
                    h.Kind == handle.Kind && h.ObjectId == handle.ObjectId && h.Eye == handle.Eye;
                view.AddPointTemporary(handle.Position, selected ? 11 : 8,
                    selected ? Color.Gold : color);
            }
            // The hovered point handle is drawn last so it sits on top. It uses the highlight
            // colour when its key is selected.
            if (HoveredHandle is { Kind: not HandleKind.Segment } hovered)
                view.AddPointTemporary(hovered.Position, 11, (editor.Selection.Contains(hovered.Key)
                    ? Global.PlatformSettings.HoverHighlightColor : Global.PlatformSettings.HoverColor).ToSystemDrawing());
        }

        /// <summary>
        /// Releases a pending press this overlay owns, then unregisters. The list removal and event
        /// unsubscriptions have no further effect on a second call.
        /// </summary>
        public void Dispose()
        {
            if (ReferenceEquals(contextPress?.Overlay, this))
            {
                var pointer = contextPress.Pointer;
                contextPress = null; pointer.Capture(null);
            }
            instances.Remove(this);
            editor.Changed -= Refresh;
            editor.MotionHovered -= TrackHovered;
            Viewport.EditorOverlayRendering -= Draw;
        }
    }
}
