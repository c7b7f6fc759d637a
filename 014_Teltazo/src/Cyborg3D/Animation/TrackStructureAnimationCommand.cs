/*
 * Base for undoable edits that change one track's structure, with the whole track stored as
 * snapshots. The constructor records the track and the sequence length before the edit. The first
 * execution runs the subclass's ExecuteFirst and then records the after state. Redo and undo
 * replay these snapshots instead of rerunning the edit. A null snapshot means no track with
 * TrackId exists in that state.
 */
using Teltazo.VPGATopLevelObjects.Animation;
using System.Linq;
using Teltazo.PelsaVia.Animation;

namespace Teltazo.Cyborg3D.Animation;

internal abstract class TrackStructureAnimationCommand : AnimationEditCommand
{
    private readonly AnimationTrackArchive? before;
    private AnimationTrackArchive? after;
    private readonly double lengthBefore;
    private double lengthAfter;
    private bool executed;
    protected Guid TrackId { get; }

    protected TrackStructureAnimationCommand(AnimationEditor editor, IwAnimationTrack? track)
        : base(editor)
    {
        // With no track, a new id is used; a track that ExecuteFirst creates is found for the
        // after snapshot only if it carries this id.
        TrackId = track?.Id ?? Guid.NewGuid();
        before = track is null ? null : AnimationTrackArchive.Capture(track);
        lengthBefore = editor.Sequence.Length;
    }

    protected abstract void ExecuteFirst(IwAnimationTrack? track);
    protected virtual void RestoreRelated(bool undoing) { }

    protected sealed override void ExecuteInternal()
    {
        // Redo restores the after snapshot instead of running ExecuteFirst again.
        if (executed)
        {
            Restore(after, lengthAfter);
            RestoreRelated(false);
            return;
        }
        ExecuteFirst(Editor.Sequence.Tracks.FirstOrDefault(t => t.Id == TrackId));
        // Looked up again because ExecuteFirst may have replaced or removed the track.
        IwAnimationTrack? track = Editor.Sequence.Tracks.FirstOrDefault(t => t.Id == TrackId);
        after = track is null ? null : AnimationTrackArchive.Capture(track);
        lengthAfter = Editor.Sequence.Length;
        executed = true;
    }

    protected sealed override void UndoInternal()
    {
        Restore(before, lengthBefore);
        RestoreRelated(true);
    }

    private void Restore(AnimationTrackArchive? state, double length)
    {
        // The current track is disposed first so that restoring doesn't leave two copies; a null
        // state leaves the sequence without the track.
        Editor.Sequence.Tracks.FirstOrDefault(t => t.Id == TrackId)?.Dispose();
        state?.Restore(Editor.Sequence);
        Editor.Sequence.Length = length;
    }
}
