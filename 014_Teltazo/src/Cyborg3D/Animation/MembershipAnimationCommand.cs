/*
 * Edits which objects a motion track moves, either as an undoable command or as a direct change
 * during an ongoing edit. The constructor snapshots the track with Capture, works out the new
 * member list with NextMembers, and derives the resulting state with After. Execute and undo then
 * write one of the two snapshots back through ApplyState, together with a sequence length.
 * CanChange and CanReplaceDuringEdit gate both paths. They check that the track is live, that the
 * ids are movable objects, that playback stays within its limit, and the mirror-explode driver
 * rules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Animation;
using Teltazo.PelsaVia.Animation;

namespace Teltazo.Cyborg3D.Animation;

/// <summary>
/// Captures and restores a motion track's object membership, transform pivot,
/// mirror driver, and displayed object names.
/// </summary>
internal abstract class MembershipAnimationCommand :
    AnimationEditCommand {
    /// <summary>
    /// The track is stored by id and looked up again on each apply, so execute and undo act on
    /// whatever track instance currently carries that id.
    /// </summary>
    private readonly Guid trackId;
    /// <summary>
    /// Both snapshots are computed once in the constructor, so redo replays the values derived at
    /// that moment rather than recomputing them from the track's later state.
    /// </summary>
    private readonly State before;
    private readonly State after;
    /// <summary>
    /// lengthAfter is never below lengthBefore, so executing can only lengthen the sequence, and
    /// undo restores the exact earlier length.
    /// </summary>
    private readonly double lengthBefore;
    private readonly double lengthAfter;

    /// <summary>
    /// members is a full replacement list when add is null, ids to append when add is true, and ids
    /// to remove when add is false.
    /// </summary>
    protected MembershipAnimationCommand(
        AnimationEditor editor,
        IwAnimationTrack track,
        Guid[] members,
        bool? add,
        IwAnimationBoxSource? centerSource = null,
        IwAnimationBoxSource?
            orientationSource = null
    ) : base(editor) {
        trackId = track.Id;
        before = Capture(track);
        var next = NextMembers(track, members, add);
        after = After(
            editor, track, before, next, centerSource, orientationSource);
        // PlaybackEnd is evaluated with the track's current timing settings but with the new
        // member count, because string-delay timing grows with the number of objects.
        lengthBefore = editor.Sequence.Length;
        lengthAfter = Math.Max(
            lengthBefore,
            PlaybackEnd(track, next.Length));
    }

    /// <summary>
    /// Derives the post-edit state from the pre-edit snapshot. Gizmo placement, pivot and mirror
    /// driver are only reset when the edit warrants it; the names of objects that remain are always
    /// kept.
    /// </summary>
    private static State After(
        AnimationEditor editor,
        IwAnimationTrack track,
        State before,
        Guid[] next,
        IwAnimationBoxSource? centerSource = null,
        IwAnimationBoxSource?
            orientationSource = null
    ) {
        // created means the new list is non-empty and shares no id with the current objects, so
        // the track is treated as moving an entirely new group.
        var created = UsesNewObjectGroup(track, next);
        var center = centerSource
            ?? before.CenterSource;
        var orientation = orientationSource
            ?? before.OrientationSource;
        // The pivot is recomputed from the new members when the group is new, when the effective
        // center source differs, or when a center source was passed explicitly and the member list
        // changed. An empty list never recomputes it.
        var changedCenter = next.Length != 0
            && (created
                || center
                    != before.CenterSource
                || centerSource.HasValue
                   && !next.AsSpan()
                       .SequenceEqual(before.Members));
        // kept covers adding objects to a track that has objects but no explicit pivot. The old
        // implicit center is frozen as the pivot, so adding objects does not shift the point the
        // motion turns about.
        var kept = !changedCenter
            && next.Except(track.ObjectIds)
                .Any()
            && !track.HasTransformPivot
            && track.ObjectIds.Count > 0;
        var context = editor.Sequence.Parent?.Parent as
            PlatformContext;
        // HasPivot is sticky: once true in the before state it stays true. For a new group in
        // mirror-explode mode, the first new member becomes the driver and all three gizmo axes
        // reset to Center.
        return new State(
            next,
            before.HasPivot
                || kept
                || changedCenter,
            changedCenter
                ? AnimationEditor.MotionObjectCenter(
                    context,
                    next,
                    center)
                : kept
                    ? AnimationEditor
                        .MotionObjectCenter(
                            context,
                            before.Members,
                            before.CenterSource)
                    : before.Pivot,
            created
                && track.TransformMode is IwObjectTransformMode
                    .MirrorExplode
                        or
                    IwObjectTransformMode
                        .MirrorExplode
                    ? next[0]
                    : before.Driver,
            created
                ? IwGizmoBoxPosition
                    .Center
                : before.GizmoX,
            created
                ? IwGizmoBoxPosition
                    .Center
                : before.GizmoY,
            created
                ? IwGizmoBoxPosition
                    .Center
                : before.GizmoZ,
            center,
            orientation,
            before.Names
                .Where(pair =>
                    next.Contains(pair.Key))
                .ToDictionary(
                    pair =>
                        pair.Key,
                    pair =>
                        pair.Value));
    }

    /// <summary>
    /// Missing transform settings are captured as Center gizmo positions and Combined box sources,
    /// so a snapshot always has concrete values.
    /// </summary>
    private static State Capture(
        IwAnimationTrack track
    ) {
        return new State(
            track.ObjectIds.ToArray(),
            track.HasTransformPivot,
            track.TransformPivot,
            track.MirrorExplodeDriverId,
            track.ObjectTransformSettings?
                .GizmoX
            ?? IwGizmoBoxPosition
                .Center,
            track.ObjectTransformSettings?
                .GizmoY
            ?? IwGizmoBoxPosition
                .Center,
            track.ObjectTransformSettings?
                .GizmoZ
            ?? IwGizmoBoxPosition
                .Center,
            track.ObjectTransformSettings?
                .CenterSource
            ?? IwAnimationBoxSource
                .Combined,
            track.ObjectTransformSettings?
                .OrientationSource
            ?? IwAnimationBoxSource
                .Combined,
            track.ObjectNames);
    }

    /// <summary>
    /// Example: a track holding {A, B} with next = {C} gives true; next = {B, C} gives false
    /// because B overlaps.
    /// </summary>
    private static bool UsesNewObjectGroup(
        IwAnimationTrack track,
        Guid[] next
    ) {
        return next.Length != 0
            && !next.Intersect(track.ObjectIds)
                .Any();
    }

    /// <summary>
    /// Requires the editor to allow editing and the track to be an undisposed Objects track owned
    /// by the editor's current sequence.
    /// </summary>
    internal static bool CanTarget(
        AnimationEditor editor,
        IwAnimationTrack? track
    ) {
        return CanEdit(editor)
            && track is not null
            && !track.IsDisposed
            && track.Kind
                is IwAnimationTrackKind
                    .Objects
            && track.Parent ==
                editor.Sequence;
    }

    /// <summary>
    /// Adding concatenates and de-duplicates, keeping existing ids first in their order. Removing
    /// keeps the remaining ids in track order. A replacement list is returned as given.
    /// </summary>
    private static Guid[] NextMembers(
        IwAnimationTrack track,
        Guid[] members,
        bool? add
    ) {
        if (add is null)
            return members;
        return add.Value
            ? track.ObjectIds.Concat(
                    members)
                .Distinct()
                .ToArray()
            : track.ObjectIds.Except(
                    members)
                .ToArray();
    }

    /// <summary>
    /// Computes when the track's playback ends for a given member count, including repeats.
    /// </summary>
    private static double PlaybackEnd(
        IwAnimationTrack track,
        int count
    ) {
        // Example: CycleEnd 10, StringPlaybackTail 2, string movement with time-delay spacing,
        // StringDelay 0.5 and 5 objects gives 10 - 2 + 0.5 * 4 = 10. Without that mode and
        // spacing, no delay is added.
        var single = track.CycleEnd
            - track.StringPlaybackTail
            + (track.TransformMode
                    == IwObjectTransformMode
                        .StringMovement
                && track.ObjectTransformSettings
                    .StringSpacing
                    == IwStringSpacingMode
                        .TimeDelay
                    ? track.ObjectTransformSettings
                        .StringDelay
                        * Math.Max(
                            0,
                            count - 1)
                    : 0);
        // Without repeat playback, or with a repeat count of zero or less, one pass is the end.
        if (
            !track.RepeatPlayback
            || track.RepeatCount <= 0
        )
            return single;
        // Each repeat adds one more span from Start plus the delay. Example: single 10, Start 2,
        // RepeatDelay 1, RepeatCount 3 gives 10 + 3 * 9 = 37.
        return single
            + track.RepeatCount
                * (single - track.Start
                    + track.RepeatDelay);
    }

    /// <summary>
    /// duringEdit swaps the CanEdit-based target check for a direct liveness check, so a change can
    /// be validated while an edit is already in progress.
    /// </summary>
    protected static bool CanChange(
        AnimationEditor editor,
        IwAnimationTrack track,
        IEnumerable<Guid>? ids,
        bool? add,
        bool duringEdit = false
    ) {
        // A null editor makes the null-conditional comparison true, so it is rejected here as
        // well.
        if (duringEdit)
        {
            if (
                editor?.Node.IsDisposed != false
                || track is null
                || track.IsDisposed
                || track.Kind
                    != IwAnimationTrackKind.Objects
                || track.Parent !=
                    editor.Sequence
            )
                return false;
        }
        else if (!CanTarget(editor, track))
        {
            return false;
        }
        // A null id set becomes an empty array. That is accepted only for replacement (add null),
        // which clears the track.
        var members = ids?.Distinct()
            .ToArray()
            ?? Array.Empty<Guid>();
        if (
            (add is not null
                && members.Length == 0)
            || members.Contains(
                Guid.Empty
            )
        )
            return false;
        // Adding and replacing must name objects that resolve in the platform context to
        // undisposed, movable geometric objects. Removal skips this because the ids are only being
        // dropped. Without a context, the check is skipped.
        if (add != false)
        {
            var context = editor.Sequence.Parent
                ?.Parent as PlatformContext;
            if (
                context is not null
                && members.Any(id =>
                {
                    var node = context
                        .GetChildByGuid(id);
                    return node is not
                        AbsGeometricObject
                        {
                            IsDisposed: false,
                            IsMoveable: true
                        };
                })
            )
                return false;
        }
        var next = NextMembers(
            track,
            members,
            add);
        // An unchanged list (compared in order) is rejected because it would be a no-op, as is any
        // result whose playback end exceeds 24 * 60 * 60 = 86,400.
        if (
            next.SequenceEqual(
                track.ObjectIds)
            || PlaybackEnd(
                track,
                next.Length
            ) > 24 * 60 * 60
        )
            return false;
        // In mirror-explode mode the track needs at least one object, and either the whole group
        // is new (so a new driver is chosen) or the current driver survives the change.
        if (
            track.TransformMode
                is IwObjectTransformMode
                    .MirrorExplode
        )
        {
            return next.Length != 0
                   && (UsesNewObjectGroup(
                       track,
                       next
                   )
                   || next.Contains(
                       track
                           .MirrorExplodeDriverId
                   ));
        }

        // Mirror-explode has already returned above, so every other transform mode is accepted at
        // this point.
        return track.TransformMode
                != IwObjectTransformMode
                    .MirrorExplode
               || next.Length >= 2
                   && (UsesNewObjectGroup(
                       track,
                       next)
                   || next.Contains(
                       track
                           .MirrorExplodeDriverId
                   ));
    }

    /// <summary>
    /// Accepts an identical member list even though CanChange would reject it as a no-op, so a
    /// caller can re-submit the current list during an edit.
    /// </summary>
    internal static bool CanReplaceDuringEdit(
        AnimationEditor editor,
        IwAnimationTrack track,
        IEnumerable<Guid>? ids
    ) {
        var next = ids?.Distinct()
            .ToArray()
            ?? Array.Empty<Guid>();
        if (
            editor?.Node.IsDisposed != false
            || track is null
            || track.IsDisposed
            || track.Kind
                != IwAnimationTrackKind.Objects
            || track.Parent !=
                editor.Sequence
        )
            return false;
        return next.SequenceEqual(
                track.ObjectIds)
            || CanChange(
                editor,
                track,
                next,
                null,
                true);
    }

    /// <summary>
    /// Applies a replacement directly to the live track inside an ongoing edit and returns false
    /// without touching anything when validation fails.
    /// </summary>
    internal static bool ReplaceDuringEdit(
        AnimationEditor editor,
        IwAnimationTrack track,
        IEnumerable<Guid>? ids,
        IwAnimationBoxSource? centerSource =
            null,
        IwAnimationBoxSource?
            orientationSource = null
    ) {
        var next = ids?.Distinct()
            .ToArray()
            ?? Array.Empty<Guid>();
        if (
            !CanReplaceDuringEdit(
                editor,
                track,
                next
            )
        )
            return false;
        // If members are unchanged and each given box source is null or already set, nothing is
        // written, but the call still reports success.
        if (
            next.SequenceEqual(
                track.ObjectIds)
            && (centerSource
                is null
                || centerSource
                    == track
                        .ObjectTransformSettings
                        ?.CenterSource)
            && (orientationSource
                is null
                || orientationSource
                    == track
                        .ObjectTransformSettings
                        ?.OrientationSource))
            return true;
        // The before state is captured fresh from the live track, so the derivation reflects any
        // changes already made during this edit.
        var state = After(
            editor,
            track,
            Capture(track),
            next,
            centerSource,
            orientationSource);
        // BeginEdit is called before any property is written, and Notify only after the state and
        // length are in place.
        editor.BeginEdit();
        ApplyState(track, state);
        // The sequence length is only ever extended here, never shortened.
        editor.Sequence.Length =
            Math.Max(
                editor.Sequence.Length,
                PlaybackEnd(
                    track,
                    next.Length));
        editor.Notify();
        return true;
    }

    /// <summary>
    /// Writes the after snapshot and the length computed at construction.
    /// </summary>
    protected override void ExecuteInternal() {
        Apply(after, lengthAfter);
    }

    /// <summary>
    /// Restores the before snapshot and the sequence length as it was when the command was built.
    /// </summary>
    protected override void UndoInternal() {
        Apply(before, lengthBefore);
    }

    private void Apply(
        State state,
        double length
    ) {
        // Single throws unless exactly one object track in the current sequence has the stored id.
        ApplyState(
            Editor.Sequence.ObjectTracks.Single(
                t => t.Id == trackId),
            state);
        Editor.Sequence.Length = length;
    }

    /// <summary>
    /// Writes every part of a snapshot back onto the track: members as a new list, names, pivot and
    /// its flag, gizmo placement and box sources.
    /// </summary>
    private static void ApplyState(
        IwAnimationTrack track,
        State state
    ) {
        track.ObjectIds = state.Members.ToList();
        track.SetObjectNames(state.Names);
        track.TransformPivot = state.Pivot;
        track.HasTransformPivot =
            state.HasPivot;
        track.SetGizmoPlacement(
            state.GizmoX,
            state.GizmoY,
            state.GizmoZ);
        track.SetBoxSources(
            state.CenterSource,
            state.OrientationSource
        );
        // The mirror driver is written only when the track has a transform settings object;
        // otherwise it is left unset.
        if (
            track
                .ObjectTransformSettings
                is { } settings
        )
        {
            settings.MirrorExplodeDriverId
                = state.Driver;
        }
    }

    /// <summary>
    /// Immutable snapshot of the track fields this command changes. Members is an array whose order
    /// follows the track's object order.
    /// </summary>
    private sealed record State(
        Guid[] Members,
        bool HasPivot,
        IwVector3d Pivot,
        Guid Driver,
        IwGizmoBoxPosition GizmoX,
        IwGizmoBoxPosition GizmoY,
        IwGizmoBoxPosition GizmoZ,
        IwAnimationBoxSource CenterSource,
        IwAnimationBoxSource OrientationSource,
        IReadOnlyDictionary<Guid, string>
            Names
    );
}
