/*
 * Connects an animation editor's requests to interactive object-transform editing and to live
 * animation preview for one platform context. Editor events either start an
 * ObjectAnimationCommandMode on a matching or newly created objects track, or re-evaluate
 * transform deltas and opacity at a time and apply them to scene objects. While a mode exists,
 * further edit requests close it instead of starting another, and the mode's Ended event clears
 * it. Preview state set on objects is tracked so objects that leave the animated set, or all of
 * them on dispose or context change, are reset.
 */
using System;
using Teltazo.OpenGL;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Animation;
using static Teltazo.VPGATopLevelObjects.Animation.ObjectTransformAnimation;
using Teltazo.SubCommands;
using System.Linq;
using System.Collections.Generic;

namespace Teltazo.Cyborg3D.Animation;

/// <summary>Owns the selected object-transform gizmo for one open document.</summary>
internal sealed class ObjectAnimationController : IDisposable
{
    private readonly AnimationEditor editor;
    private readonly PlatformContext context;
    private PreviewEvaluationBatch playback;
    /// <summary>
    /// Non-null only while a command mode is active; this single field is what Editing, key
    /// insertion and the toggle behaviour of edit requests all read.
    /// </summary>
    private ObjectAnimationCommandMode mode;
    private bool disposed;
    /// <summary>
    /// Objects that currently carry a preview delta or opacity, kept so the next preview pass can
    /// reset the ones it no longer animates.
    /// </summary>
    private HashSet<AbsGeometricObject> previewed = [];
    internal event Action EditingChanged;
    /// <summary>
    /// Editor playback revision the cached playback batch was built for; -1 means none has been
    /// recorded yet.
    /// </summary>
    private int playbackRevision = -1;

    internal ObjectAnimationController(AnimationEditor editor, PlatformContext context)
    {
        this.editor = editor ?? throw new ArgumentNullException(nameof(editor));
        this.context = context ?? throw new ArgumentNullException(nameof(context));
        editor.ObjectAnimationRequested += EditObjects;
        editor.MirrorExplodeRequested += EditMirrorExplode;
        editor.StringObjectMovementRequested += EditStringMovement;
        editor.ObjectPreviewRequested += ApplyPreview;
        // Refreshes object references and shows the pose at the current time so objects match the
        // timeline as soon as the controller exists.
        AnimationObjectReferences.Refresh(editor.Sequence, context, true);
        ApplyPreview(editor.Time);
    }

    internal bool Editing => mode != null;
    internal bool CanInsertKeyAtPlayhead => mode?.CanInsertKeyAtPlayhead == true;
    internal bool InsertKeyAtPlayhead() => mode?.InsertKeyAtPlayhead() == true;

    /// <summary>
    /// Requests are ignored unless this controller is live and its context is the one currently
    /// open, so a background document's editor cannot drive the visible scene.
    /// </summary>
    private bool CurrentContext => !disposed && !context.IsDisposed && ReferenceEquals(context, Global.OpenContext);
    private void EditObjects() => EditObjects(false);
    private void EditMirrorExplode() => EditObjects(true);
    private void EditStringMovement() => EditObjects(false, true);

    /// <summary>Enters edit mode for an already-created track.</summary>
    internal void EditTrack(IwAnimationTrack track) => EditTrack(track, false);

    internal void EditTrackAtPlayhead(IwAnimationTrack track) => EditTrack(track, true);

    private void EditTrack(IwAnimationTrack track, bool keepPlayhead)
    {
        // Only an undisposed objects track belonging to this editor's node is accepted, and only
        // while no mode is active.
        if (!CurrentContext || mode != null || track == null || track.IsDisposed || track.Kind != IwAnimationTrackKind.Objects || track.Parent != editor.Node) return;
        editor.RequestPause();
        editor.Activate(track);
        editor.BeginEdit();
        // Radial-explode tracks are routed into the mirror path so camera points are shown for
        // them.
        StartEditing(track, track.TransformMode == IwObjectTransformMode.RadialExplode, true, keepPlayhead);
    }

    private void EditObjects(bool mirrorExplode, bool stringMovement = false)
    {
        if (!CurrentContext) return;
        // A second request while editing acts as a toggle: it closes the active mode, whose Ended
        // handler then clears the field.
        if (mode != null) { mode.Close(); return; }
        // Order of the selection is kept, so members[0] is the first-picked object used as string
        // leader or mirror driver; duplicates by GUID are dropped.
        var members = context.ObjectExec.GetSelectedTransformObjects().Where(item => item != null && !item.IsDisposed && item.IsMoveable).DistinctBy(item => item.UniqueGUID).ToArray();
        var track = editor.Selected;
        // String movement always builds a new track rather than reusing the selected one.
        if (stringMovement) track = null;
        var memberIds = members.Select(item => item.UniqueGUID).ToHashSet();
        // With a non-empty selection, the selected track is reused only if it holds exactly the
        // same object ids; with no selection, the selected track is edited as is.
        if (memberIds.Count != 0 && (track == null || !memberIds.SetEquals(track.ObjectIds) || (mirrorExplode && track.TransformMode != IwObjectTransformMode.RadialExplode)))
            track = null;
        // Mirror explode never reuses a track unless it is already radial explode.
        if (mirrorExplode && track?.TransformMode != IwObjectTransformMode.RadialExplode) track = null;
        var existingTrack = track != null;
        if (track == null)
        {
            // For example, mirror explode with one selected object gives requiredCount 2 and
            // memberIds.Count 1, so only the status message is shown and no edit begins.
            var requiredCount = stringMovement || mirrorExplode ? 2 : 1;
            if (memberIds.Count < requiredCount)
            {
                editor.SetStatus(stringMovement
                    ? "Select at least two movable objects in order, with the leader first, then choose String Movement."
                    : mirrorExplode
                        ? "Select at least two movable objects. The first-picked object will drive Mirror Explode."
                        : "Select one or more movable objects, or select an existing object animation track.");
                return;
            }
            editor.BeginEdit();
            track = stringMovement
                ? editor.AddStringMovementDuringEdit(members.Select(o => o.UniqueGUID), AuthoredCenter(members[0]))
                : mirrorExplode
                    ? editor.AddMirrorExplodeDuringEdit(members.Select(o => o.UniqueGUID), members[0].UniqueGUID, ComputePivot(members), IwMirrorExplodeAxes.X | IwMirrorExplodeAxes.Y | IwMirrorExplodeAxes.Z)
                    : editor.AddDuringEdit(members.Select(o => o.UniqueGUID));
        }
        else editor.BeginEdit();
        StartEditing(track, mirrorExplode, existingTrack);
    }

    private void StartEditing(IwAnimationTrack track, bool mirrorExplode, bool editingTrack, bool keepPlayhead = false)
    {
        if (mirrorExplode) editor.SetShowCameraPoints(true);
        var members = ResolveMembers(track).ToArray();
        // An existing track whose id list is empty may still be opened to edit timing and assign
        // objects; a new track, or one whose listed objects are all gone or unmovable, cancels the
        // edit.
        if (members.Length == 0 && (!editingTrack || track.ObjectIds.Count != 0))
        {
            editor.CancelEdit();
            editor.SetStatus("The selected animation track has no available movable objects.");
            return;
        }
        // The scene selection is replaced by the resolved members so it matches what the gizmo
        // moves.
        context.ObjectExec.ClearSelection();
        foreach (var member in members) context.ObjectExec.Select(member, SelectAction.AddToSelectionList);
        try
        {
            editor.ReleaseObjectTrackHold(track);
            // The mode gets the track id plus pivot and gizmo-position callbacks, so it can
            // recompute them from the live track as keys change.
            mode = new ObjectAnimationCommandMode(editor, context, track.Id, ComputePivot, ComputeGizmoPosition, editingTrack, keepPlayhead);
            mode.Ended += ModeEnded;
            Global.CommandModeController.PushCommandMode(mode);
            EditingChanged?.Invoke();
            editor.SetStatus(members.Length == 0
                ? "This track has no objects. Pick movable objects in Objects in track, then Accept to assign them. You can edit its timing and keys now."
                : track.TransformMode == IwObjectTransformMode.StringMovement
                ? "Move the first-picked object's gizmo to create the leader path. Choose time or distance spacing and keep-offsets or string following."
                : track.TransformMode == IwObjectTransformMode.RadialExplode
                ? "Move the first-picked object's gizmo. Enabled axes mirror that movement for objects across the selection center."
                : "Drag the transform gizmo to set a keyframe at the playhead. Change Keyframe to type an exact time in seconds.");
        }
        catch { if (mode != null) mode.Ended -= ModeEnded; mode = null; editor.CancelEdit(); throw; }
    }

    private void ModeEnded()
    {
        if (mode != null) mode.Ended -= ModeEnded;
        mode = null;
        // After dispose the mode field is still cleared, but listeners and the editor are no
        // longer notified.
        if (disposed) return;
        EditingChanged?.Invoke(); editor.Notify();
    }

    /// <summary>
    /// Yields lazily, skipping ids that no longer resolve to an undisposed movable geometric
    /// object, in the track's id order.
    /// </summary>
    private IEnumerable<AbsGeometricObject> ResolveMembers(IwAnimationTrack track)
    {
        if (track == null) yield break;
        foreach (var id in track.ObjectIds)
            if (context.GetChildByGuid(id) is AbsGeometricObject item && !item.IsDisposed && item.IsMoveable) yield return item;
    }

    private IwVector3d ComputePivot(IwAnimationTrack track)
        => AnimationEditor.MotionObjectCenter(context, track.ObjectIds, track.ObjectTransformSettings?.CenterSource ?? IwAnimationBoxSource.Combined);

    private static IwVector3d ComputePivot(IEnumerable<AbsGeometricObject> members, IwObjectTransformTrackSettings settings = null)
    {
        // Each object adds its world-space box, or only its origin when its local or transformed
        // box is invalid; with no members the box stays invalid and the result is the zero vector.
        var box = new IwExtent3d(true);
        foreach (var item in members)
        {
            var placement = item.NodePlacement;
            var local = item.LocalBoundingBox;
            if (!local.IsValid()) { box.AddPoint3d(placement.Origin); continue; }
            var applicationPlacement = new IwAxis2Placement(placement.Origin, placement.XAxis, placement.YAxis);
            var world = local.Transform(applicationPlacement, placement.Scale);
            if (world.IsValid()) box.Union(world, ref box); else box.AddPoint3d(placement.Origin);
        }
        if (!box.IsValid()) return IwVector3d.Zero;
        // Track settings may pick a different point of the combined box; without settings the box
        // center is used.
        return settings?.GizmoPoint(box) ?? box.Center();
    }

    private IwVector3d ComputeGizmoOrigin(IwAnimationTrack track)
    {
        if (track?.TransformMode == IwObjectTransformMode.StringMovement && context.GetChildByGuid(track.ObjectIds.FirstOrDefault()) is AbsGeometricObject member && !member.IsDisposed)
            return AuthoredCenter(member);
        if (track?.TransformMode is IwObjectTransformMode.RadialExplode or IwObjectTransformMode.StringMovement
            && context.GetChildByGuid(track.MirrorExplodeDriverId) is AbsGeometricObject driver
            && !driver.IsDisposed)
            return AuthoredCenter(driver);
        return track?.HasTransformPivot == true ? track.TransformPivot : ComputePivot(track);
    }

    /// <summary>
    /// Maps the local box center through the placement axes with per-axis scale; e.g. origin
    /// (10,0,0), XAxis (1,0,0), local center x 2, scale x 3 gives (16,0,0).
    /// </summary>
    private static IwVector3d AuthoredCenter(AbsGeometricObject item)
    {
        var placement = item.NodePlacement;
        if (!item.LocalBoundingBox.IsValid()) return placement.Origin;
        var local = item.LocalBoundingBox.Center();
        return placement.Origin + placement.XAxis * (local.x * placement.Scale.x) + placement.YAxis * (local.y * placement.Scale.y) + placement.ZAxis * (local.z * placement.Scale.z);
    }

    private IwVector3d ComputeGizmoPosition(IwAnimationTrack track, IwObjectTransformPose pose, double time)
    {
        // Radial explode uses only the driver and string movement only the first listed object
        // (the leader); other modes use every member.
        var members = ResolveMembers(track).Where(item => track.TransformMode switch
        {
            IwObjectTransformMode.RadialExplode => item.UniqueGUID == track.MirrorExplodeDriverId,
            IwObjectTransformMode.StringMovement => item.UniqueGUID == track.ObjectIds.FirstOrDefault(),
            _ => true,
        }).ToArray();
        if (track.ObjectTransformSettings?.CenterSource == IwAnimationBoxSource.FirstSelected) members = members.Take(1).ToArray();
        var basePivot = ComputePivot(members, track.ObjectTransformSettings);
        if (members.Length == 0) return basePivot;
        var deltas = ObjectTransformAnimation.EvaluatePreviewDeltas(editor.Sequence, context, time, track, pose, editor.ObjectPreviewTime, true);
        // The pivot is expressed as an offset from the members' average center, so the same offset
        // rides along with each transformed center.
        var baseAverage = members.Aggregate(IwVector3d.Zero, (sum, item) => sum + AuthoredCenter(item)) / members.Length;
        var centerOffset = basePivot - baseAverage;
        var transformed = IwVector3d.Zero;
        foreach (var item in members)
        {
            // For example, centers (0,0,0) and (4,0,0) with pivot (2,1,0) give offset (0,1,0);
            // untransformed, the points (0,1,0) and (4,1,0) average back to (2,1,0).
            var point = AuthoredCenter(item) + centerOffset;
            transformed += deltas.TryGetValue(item.UniqueGUID, out var delta) ? ObjectPathGeometry.Transform(delta, point) : point;
        }
        return transformed / members.Length;
    }

    private void ApplyPreview(double time)
    {
        // When the context is no longer current, all preview state is removed instead of
        // evaluated.
        if (!CurrentContext) { ClearPreview(); return; }
        Graphics.NotifyViewportAnimationMovement();
        if (editor.IsPlaying)
        {
            // Reuse one track snapshot for a whole playback run. An edit
            // advances the revision, so structure changes start a fresh snapshot.
            if (playback == null || playbackRevision != editor.PlaybackRevision)
            {
                playback = new PreviewEvaluationBatch(editor.Sequence, context);
                playbackRevision = editor.PlaybackRevision;
            }
        }
        else playback = null;
        // During playback the cached batch evaluates deltas; otherwise every call evaluates the
        // sequence afresh.
        var deltas = playback != null
            ? playback.Evaluate(time, null, editor.ObjectPreviewTime)
            : ObjectTransformAnimation.EvaluatePreviewDeltas(editor.Sequence, context, time, null, null, editor.ObjectPreviewTime, false);
        var opacity = IwObjectOpacityAnimation.Evaluate(editor.Sequence, time, editor.ObjectPreviewTime);
        var next = new HashSet<AbsGeometricObject>();
        // An object animated by transform, opacity or both gets both values set, with null for
        // whichever channel has no entry.
        foreach (var id in deltas.Keys.Concat(opacity.Keys).Distinct())
        {
            var item = playback != null ? playback.ResolveObject(id) : context.GetChildByGuid(id) as AbsGeometricObject;
            if (item == null || item.IsDisposed) continue;
            item.SetAnimationPreviewDelta(deltas.TryGetValue(id, out var delta) ? delta : null);
            item.SetAnimationPreviewOpacity(opacity.TryGetValue(id, out var value) ? value : null);
            next.Add(item);
        }
        // Objects previewed last pass but absent now are reset, so removing a track or leaving its
        // time range restores them.
        foreach (var item in previewed)
            if (!item.IsDisposed && !next.Contains(item))
            {
                item.SetAnimationPreviewDelta(null);
                item.SetAnimationPreviewOpacity(null);
            }
        previewed = next;
        Global.RepaintAllViews();
    }

    private void ClearPreview()
    {
        playback = null;
        // The viewport movement notice is sent only if something was previewed and the context is
        // still the open one.
        if (previewed.Count != 0 && ReferenceEquals(context, Global.OpenContext))
            Graphics.NotifyViewportAnimationMovement();
        foreach (var item in previewed.Where(item => !item.IsDisposed))
        {
            item.SetAnimationPreviewDelta(null);
            item.SetAnimationPreviewOpacity(null);
        }
        previewed.Clear(); Global.RepaintAllViews();
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        editor.ObjectAnimationRequested -= EditObjects;
        editor.MirrorExplodeRequested -= EditMirrorExplode;
        editor.StringObjectMovementRequested -= EditStringMovement;
        editor.ObjectPreviewRequested -= ApplyPreview;
        // Ended is detached before Close so ModeEnded does not run its handler path during
        // disposal.
        if (mode != null) { mode.Ended -= ModeEnded; mode.Close(); mode = null; }
        ClearPreview();
    }
}
