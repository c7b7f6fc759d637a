/*
 * Records a change to one flag on a set of animation tracks, either visibility or enablement, and
 * reverses it as a single undoable edit. The constructor snapshots each track's id, current flag
 * and disabled-child GUID, plus the playback state. The first execute writes the new flags and
 * snapshots the result. Redo then replays that snapshot through Apply, and undo replays the
 * original one. Playback state and camera preview are touched only for enablement changes.
 */
using Teltazo.VPGATopLevelObjects.Animation;
using System.Collections.Immutable;
using Teltazo.Cyborg3D.Animation;

namespace Teltazo.PelsaVia.Animation;

/// <summary>Undoable change of track visibility or enablement.</summary>
internal abstract class TrackStateAnimationCommand : AnimationEditCommand
{
    private readonly State[] before;
    private State[]? after;
    private readonly bool visibility;
    private readonly bool value;
    private readonly bool all;
    private readonly AnimationEditor.PlaybackState playbackBefore;
    private AnimationEditor.PlaybackState playbackAfter;
    protected TrackStateAnimationCommand(AnimationEditor editor, IEnumerable<IwAnimationTrack> tracks, bool visibility, bool value, bool all) : base(editor)
    {
        this.visibility = visibility;
        this.value = value;
        this.all = all;
        // Capture reads the visibility field, so that field must be assigned before this snapshot
        // is taken.
        before = tracks.Select(Capture).ToArray();
        playbackBefore = editor.CapturePlaybackState();
    }
    private State Capture(IwAnimationTrack track) => new(track.Id,
        visibility ? track.IsNodeVisible : track.Enabled,
        track.GetChildren().OfType<IwAnimationTrackDisabled>().FirstOrDefault()?.UniqueGUID);

    /// <summary>
    /// Subclasses may override this to give each track its own target; the default returns the
    /// single value passed in.
    /// </summary>
    protected virtual bool ValueFor(IwAnimationTrack track) => value;

    protected static bool CanSet(AnimationEditor editor, IEnumerable<IwAnimationTrack>? tracks, bool visibility, bool value, bool all = false)
    {
        if (editor?.CanChangeTrackState != true) return false;
        var selected = tracks?.ToArray() ?? [];
        if (selected.Length == 0 || selected.Any(t => t is null || t.IsDisposed || t.Parent != editor.Sequence)) return false;
        // When enabling, a track counts as a change if the editor reports it inactive. Enabling
        // all also passes when object motion or camera following is off, even if every track
        // already matches.
        return selected.Any(t => visibility ? t.IsNodeVisible != value : value ? !editor.IsTrackActive(t) : t.Enabled) ||
            !visibility && value && all && (!editor.MoveObjects || !editor.FollowCamera);
    }
    protected override void ExecuteInternal()
    {
        // This is the redo path: it replays the after snapshot instead of recomputing ValueFor.
        if (after is not null) { Apply(after); if (!visibility) Editor.RestorePlaybackState(playbackAfter); if (!visibility && after.Any(s => s.Value && (all || Editor.Sequence.Tracks.Single(t => t.Id == s.Id).Kind == IwAnimationTrackKind.Camera))) Editor.PreviewCamera(); return; }
        var changed = before.Select(s => Editor.Sequence.Tracks.Single(t => t.Id == s.Id)).ToArray();
        foreach (var track in changed) if (visibility) track.IsNodeVisible = ValueFor(track); else track.Enabled = ValueFor(track);
        // Tracks are grouped by target value, so playback state is applied once for the enabled
        // group and once for the disabled group.
        if (!visibility) foreach (var group in changed.GroupBy(ValueFor)) Editor.ApplyPlaybackStateForCommand(group, group.Key, all);
        after = changed.Select(Capture).ToArray();
        playbackAfter = Editor.CapturePlaybackState();
        if (!visibility && changed.Any(t => t.Enabled && (all || t.Kind == IwAnimationTrackKind.Camera))) Editor.PreviewCamera();
    }
    protected override void UndoInternal()
    {
        Apply(before);
        if (!visibility) Editor.RestorePlaybackState(playbackBefore);
    }
    private void Apply(IEnumerable<State> states)
    {
        foreach (var state in states)
        {
            // Tracks are re-found by id rather than held by reference; Single throws unless
            // exactly one track has the id.
            var track = Editor.Sequence.Tracks.Single(t => t.Id == state.Id);
            if (visibility) track.IsNodeVisible = state.Value;
            else
            {
                track.Enabled = state.Value;
                // This restores the captured disabled-child GUID before the GUID maps are rebuilt,
                // and it requires exactly one such child on the track.
                if (state.DisabledId is { } disabled) track.GetChildren().OfType<IwAnimationTrackDisabled>().Single().UniqueGUID = disabled;
                track.RefreshAllGuidMaps();
            }
        }
    }
    private sealed record State(Guid Id, bool Value, Guid? DisabledId);
}
