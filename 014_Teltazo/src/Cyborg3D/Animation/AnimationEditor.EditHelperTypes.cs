/*
 * Holds the small helper types behind timeline drags and grouped property edits in the animation
 * editor. TrackEndStretch and MirrorTimingDrag each capture a track's timing when a drag starts,
 * and every Apply call recomputes from those captured values with the total drag offset, so
 * repeated calls never build on each other. Both give up quietly when the track was disposed,
 * moved to another sequence or changed underneath them. PropertyEditHistory gathers all undo
 * commands pushed during one property edit and, on End, folds them into a single
 * PropertyEditCommand, or restores the prior redo stack when nothing changed.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Animation;
using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.PelsaVia.Animation;
namespace Teltazo.Cyborg3D.Animation;
public sealed partial class AnimationEditor
{
    private sealed partial record SequenceTransfer
    {
        /// <summary>
        /// Passes fixed defaults to the record's full constructor, with two empty collections and a
        /// null last argument.
        /// </summary>
        public SequenceTransfer() : this(6, Guid.Empty, 30, 12.0, [], [], null)
        {
        }
    }
    /// <summary>
    /// Stretches or shrinks all keyframes of a track about its start while the end keyframe is
    /// dragged.
    /// </summary>
    internal sealed class TrackEndStretch
    {
        private readonly IwAnimationTrack track;
        /// <summary>
        /// Times as they were when the drag began; every Apply scales from these, not from the
        /// current times.
        /// </summary>
        private readonly (IwAnimationKeyframe Key, double Time)[] original;
        private readonly double start;
        private readonly double duration;
        private readonly double handleDuration;
        private readonly double smallestGap;
        private readonly double sequenceLength;
        internal TrackEndStretch(IwAnimationKeyframe endpoint)
        {
            track = endpoint.Track;
            original = [.. track.AllKeyframes.Select(k => (k, k.Time))];
            start = track.Start;
            duration = track.Duration;
            handleDuration = endpoint.Time - start;
            sequenceLength = ((IwAnimationSequence)track.Parent).Length;
            // Smallest gap between neighbouring keyframes in any channel; with no such pairs it
            // falls back to the track duration.
            smallestGap = track.Channels.SelectMany(c =>
                c.Keyframes.Zip(c.Keyframes.Skip(1), (a, b) => b.Time - a.Time))
                .DefaultIfEmpty(duration).Min();
        }
        internal void Apply(AnimationEditor editor, double endpointTime)
        {
            if (!double.IsFinite(endpointTime) || track.IsDisposed ||
                track.Parent != editor.Sequence ||
                original.Any(item => item.Key.IsDisposed || item.Key.Track != track) ||
                smallestGap <= 0)
            {
                return;
            }
            // Smallest factor that still leaves the tightest gap one frame wide: at 30 fps with a
            // 0.1 s gap this is 1/30/0.1 ≈ 0.33.
            var minimumFactor = 1.0 / editor.Sequence.FramesPerSecond / smallestGap;
            var maximumFactor = MaximumForwardDuration(track, start) / duration;
            // No factor can satisfy both limits, so the keyframes are left where they are.
            if (maximumFactor < minimumFactor)
            {
                return;
            }
            // With start 2 and the endpoint at 6, handleDuration is 4; a snapped drag to 8 gives
            // factor 1.5, and a key at 4 moves to 2 + 2 × 1.5 = 5.
            var factor = Math.Clamp(
                (editor.SnapTime(endpointTime) - start) / handleDuration,
                minimumFactor,
                maximumFactor);
            var times = original.Select(item => start + (item.Time - start) * factor).ToArray();
            // Skips camera following, the write and the notification when no key would move.
            if (original.Select((item, i) => Math.Abs(item.Key.Time - times[i])).All(
                delta => delta < 1e-12))
            {
                return;
            }
            if (track.Kind == IwAnimationTrackKind.Camera)
            {
                editor.EnableCameraFollowingForOperation();
            }
            for (var i = 0; i < original.Length; i++)
            {
                original[i].Key.Time = times[i];
            }
            // The sequence may grow to fit the track but never shrinks below its length at drag
            // start.
            editor.Sequence.Length = Math.Max(sequenceLength, track.PlaybackEnd);
            editor.Notify();
        }
    }
    /// <summary>
    /// Moves the start (part &lt; 0), the end (part &gt; 0) or the whole span (part 0) of a track's
    /// mirrored playback.
    /// </summary>
    internal sealed class MirrorTimingDrag
    {
        private readonly IwAnimationTrack track;
        private readonly int part;
        private readonly double start;
        private readonly double end;
        private readonly double forwardEnd;
        private readonly double sequenceLength;
        private readonly double? customDuration;
        internal MirrorTimingDrag(IwAnimationTrack track, int part)
        {
            this.track = track;
            this.part = part;
            start = track.MirrorStart;
            end = track.MirrorEnd;
            forwardEnd = track.End;
            sequenceLength = ((IwAnimationSequence)track.Parent).Length;
            customDuration = track.HasCustomMirrorDuration
                ? track.MirrorDuration
                : null;
        }
        internal void Apply(AnimationEditor editor, double delta)
        {
            if (!double.IsFinite(delta) || track.IsDisposed ||
                track.Parent != editor.Sequence || !track.MirrorPlayback ||
                track.End != forwardEnd)
            {
                return;
            }
            var frameSeconds = 1.0 / editor.Sequence.FramesPerSecond;
            var newStart = start;
            var newEnd = end;
            if (part < 0)
            {
                // The mirror start stays at or after the forward end and at least one frame before
                // the mirror end.
                newStart = Math.Clamp(
                    editor.SnapTime(start + delta),
                    forwardEnd,
                    end - frameSeconds);
            }
            else if (part > 0)
            {
                newEnd = Math.Clamp(
                    editor.SnapTime(end + delta),
                    start + frameSeconds,
                    AnimationEditor.MaximumTime);
            }
            else
            {
                // The span end − start is kept; if start is 5, end is 8 and snapping gives 6, the
                // new end is 9.
                newStart = Math.Clamp(
                    editor.SnapTime(start + delta),
                    forwardEnd,
                    AnimationEditor.MaximumTime - (end - start));
                newEnd = newStart + (end - start);
            }
            // Moving the whole span, or a drag that changed nothing, keeps the captured custom
            // duration, which may be null; resizing sets an explicit duration.
            var newDuration = part == 0 ||
                Math.Abs(newStart - start) < 1e-9 && Math.Abs(newEnd - end) < 1e-9
                ? customDuration
                : newEnd - newStart;
            var newOffset = newStart - forwardEnd;
            var oneMirrorEnd = newEnd + track.StringPlaybackTail;
            // Rejects the change when repeated playback of one mirrored pass would run past the
            // fixed total limit.
            if (track.RepeatPlayback && track.RepeatCount > 0 &&
                oneMirrorEnd + track.RepeatCount *
                    (oneMirrorEnd - track.Start + track.RepeatDelay) >
                86400.000000001)
            {
                return;
            }
            // Nothing to write when offset, custom-duration flag and duration already match.
            if (Math.Abs(track.MirrorOffset - newOffset) < 1e-12 &&
                track.HasCustomMirrorDuration == newDuration.HasValue &&
                (!newDuration.HasValue ||
                    Math.Abs(track.MirrorDuration - newDuration.Value) < 1e-12))
            {
                return;
            }
            track.SetMirrorTiming(newOffset, newDuration);
            editor.Sequence.Length = Math.Max(sequenceLength, track.PlaybackEnd);
            editor.Notify();
        }
    }
    /// <summary>
    /// Data for dragging an object past its track; all members except Key are fixed once created.
    /// </summary>
    internal sealed class ObjectDragExtension
    {
        internal IwAnimationTrack Track { get; init; } = null!;
        internal IwObjectTransformPose StartPose { get; init; } = null!;
        internal double StartTime { get; init; }
        internal double OriginalLength { get; init; }
        internal double FirstDistance { get; init; }
        internal double FirstDuration { get; init; }
        internal IwObjectTransformKeyframe Key { get; set; } = null!;
    }
    /// <summary>
    /// Playback settings captured before an edit so a cancel can put them back.
    /// </summary>
    internal sealed record PlaybackState(
        bool MoveObjects,
        bool FollowCamera,
        Dictionary<Guid, double> Holds);
    /// <summary>
    /// Groups the commands of one property edit; only one may be open per editor at a time, and the
    /// constructor claims the editor's slot.
    /// </summary>
    internal sealed class PropertyEditHistory
    {
        private readonly AnimationEditor editor;
        private readonly int undoDepth;
        private readonly AnimationEditCommand[] previousRedo;
        private readonly PlaybackState playback;
        private readonly double time;
        private bool ended;
        internal PropertyEditHistory(AnimationEditor editor)
        {
            if (editor.propertyEditHistory != null)
            {
                throw new InvalidOperationException(
                    "Finish the current animation property edit first.");
            }
            this.editor = editor;
            editor.propertyEditHistory = this;
            undoDepth = editor.undo.Count;
            // The redo stack is saved and cleared, so redo inside the edit only reaches commands
            // made during it.
            previousRedo = [.. editor.redo];
            playback = editor.CapturePlaybackState();
            time = editor.Time;
            editor.redo.Clear();
        }
        internal bool CanUndo => !ended && editor.undo.Count > undoDepth;
        /// <summary>
        /// True once undo has reached the depth recorded at the start, where older history lies
        /// outside this edit.
        /// </summary>
        internal bool AtUndoBoundary => editor.undo.Count <= undoDepth;
        internal bool CanRedo => !ended && editor.CanRedo;
        internal void Undo()
        {
            if (CanUndo)
            {
                editor.Undo();
            }
        }
        internal void Redo()
        {
            if (CanRedo)
            {
                editor.Redo();
            }
        }
        /// <summary>
        /// Repeated calls do nothing; with a disposed node only the editor's slot is released.
        /// </summary>
        internal void End(bool cancel)
        {
            if (ended)
            {
                return;
            }
            ended = true;
            if (editor.Node.IsDisposed)
            {
                editor.propertyEditHistory = null;
                return;
            }
            if (cancel)
            {
                // Cancelling undoes every command of the edit and then restores playback and time,
                // leaving nothing above the recorded depth.
                while (editor.undo.Count > undoDepth)
                {
                    editor.Undo();
                }
                editor.RestorePlaybackState(playback);
                editor.Seek(time, true);
            }
            var changes = new List<AnimationEditCommand>();
            // Commands come off newest first; the reverse below returns them to the order they
            // were made.
            while (editor.undo.Count > undoDepth)
            {
                changes.Add(editor.undo.Pop());
            }
            editor.redo.Clear();
            if (changes.Count > 0)
            {
                changes.Reverse();
                editor.undo.Push(new PropertyEditCommand(editor, [.. changes]));
            }
            else
            {
                // With no changes, pushing the saved copy in reverse puts back the redo entries
                // cleared when the edit began.
                foreach (var redoCommand in previousRedo.Reverse())
                {
                    editor.redo.Push(redoCommand);
                }
            }
            editor.propertyEditHistory = null;
            editor.Notify();
        }
    }
    /// <summary>
    /// Replays its grouped commands oldest first and undoes them newest first, so each undo sees
    /// the state its command left.
    /// </summary>
    private sealed class PropertyEditCommand : AnimationEditCommand
    {
        private AnimationEditCommand[] changes;
        public PropertyEditCommand(AnimationEditor editor, AnimationEditCommand[] changes)
            : base(editor)
        {
            this.changes = changes;
        }
        protected override void ExecuteInternal()
        {
            foreach (var change in changes)
            {
                change.Execute();
            }
        }
        protected override void UndoInternal()
        {
            foreach (var change in changes.Reverse())
            {
                change.Undo();
            }
        }
    }
    /// <summary>
    /// Stores serialized edit data with camera poses per id, plus the playback state to restore
    /// alongside them.
    /// </summary>
    private sealed record EditSnapshot(string Data, Dictionary<Guid, IwCameraPose> CameraViews)
    {
        internal PlaybackState Playback { get; init; }
    }
}
