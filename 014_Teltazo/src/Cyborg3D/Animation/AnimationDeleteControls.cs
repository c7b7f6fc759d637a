/*
 * Provides animation commands that delete or switch off animation content without touching scene
 * objects. The selection command checks what is selected and hands the actual removal to the
 * editor. Track deletion captures archives of the target tracks, plus the relative-to links other
 * tracks hold to them, before running through the editor's command execution, so undo can rebuild
 * both. The disable commands pass a track list and a fixed flag triple to a shared track-state
 * base class. Each Execute repeats its CanExecute check before acting.
 */
using Teltazo.PelsaVia.Animation;
namespace Teltazo.Cyborg3D.Animation;

using System;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects.Animation;
using Teltazo.SubCommands;

/// <summary>
/// Delete Selection works on the current animation selection.
/// Selected tracks, the tracks of selected segments, or a single removable keyframe may be deleted;
/// scene objects themselves are never deleted from this tab.
/// </summary>
internal static class DeleteSelectionAnimationCmd
{
    public static string GetCommandName() => "Delete";
    public static string GetToolTip() => "Delete selected animation tracks, the tracks of selected segments, or a removable keyframe. Scene objects are never deleted.";
    public static string GetURI24Resource() => TopoDeleteCmd.GetURI24Resource().ToString();
    public static string GetURI32Resource() => TopoDeleteCmd.GetURI32Resource().ToString();

    internal static bool CanExecute(AnimationEditor editor)
    {
        if (!AnimationEditCommand.CanEdit(editor)) return false;
        var nodes = editor.Selection.SelectedNodes;
        if (nodes.Count == 0) return false;
        // Tracks and segments may be mixed freely. Any other node type falls through to the
        // single-keyframe test, so two keyframes, or a keyframe plus a track, yields false.
        if (nodes.All(n => n is IwAnimationTrack or IwAnimationSegment)) return true;
        return nodes.Count == 1 && nodes[0] is IwAnimationKeyframe keyframe && editor.CanRemoveKeyframe(keyframe);
    }

    internal static void Execute(AnimationEditor editor)
    {
        // Repeats the check so a caller that skipped CanExecute gets a no-op instead of a delete.
        if (CanExecute(editor)) editor.DeleteSelected();
    }
}

/// <summary>
/// Deletes whole tracks. Undo restores the tracks and the relative-to links of other tracks.
/// </summary>
internal sealed class DeleteTrackAnimationCmd : AnimationEditCommand
{
    private readonly AnimationTrackArchive[] tracks;
    /// <summary>
    /// Maps each surviving track id to the deleted track id it was relative to. Values are never
    /// null, because only tracks whose RelativeTo is in the deleted set are recorded.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<Guid, Guid?> relatives;

    public static string GetCommandName() => "Delete Track";
    public static string GetToolTip() => "Delete this entire track and its return motion, retaining scene objects. Undo restores it.";
    public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/DeleteTrack_24.png";
    public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/DeleteTrack_32.png";

    private DeleteTrackAnimationCmd(AnimationEditor editor, IwAnimationTrack[] targets) : base(editor)
    {
        // Archives are sorted by captured Index, and Undo restores them in that same order.
        tracks = targets.Select(AnimationTrackArchive.Capture).OrderBy(t => t.Index).ToArray();
        var ids = tracks.Select(t => t.Id).ToHashSet();
        // Example: deleting tracks A and C while B is relative to A records B→A. If C is relative
        // to A, it is skipped, since C itself is being deleted.
        relatives = editor.Sequence.ObjectTracks
            .Where(t => t.RelativeTo is Guid id && ids.Contains(id) && !ids.Contains(t.Id))
            .ToDictionary(t => t.Id, t => t.RelativeTo);
    }

    internal static bool CanExecute(AnimationEditor editor, System.Collections.Generic.IEnumerable<IwAnimationTrack> targets) =>
        AnimationEditCommand.CanEdit(editor) && targets != null && targets.Any() &&
        targets.All(t => t is not null && !t.IsDisposed && t.Parent == editor.Sequence);

    internal static bool Execute(AnimationEditor editor, System.Collections.Generic.IEnumerable<IwAnimationTrack> targets)
    {
        // Distinct drops repeated references so a track is archived once. A null input becomes an
        // empty array, which CanExecute rejects through Any.
        var list = (targets?.Distinct().ToArray() ?? System.Array.Empty<IwAnimationTrack>());
        if (!CanExecute(editor, list)) return false;
        string subject = list.Length == 1 ? "track \"" + list[0].Name + "\"" : $"{list.Length} selected tracks";
        if (!editor.ConfirmAnimationDeletion("Delete " + subject + " and all associated keyframes?\n\nScene objects will not be deleted. This can be undone.",
                list.Length == 1 ? "Delete Track" : "Delete Tracks"))
            return false;
        // The sequence can change while the confirmation is shown. A target disposed or moved in
        // the meantime makes the second check fail, and nothing is deleted.
        if (!CanExecute(editor, list)) return false;
        var command = new DeleteTrackAnimationCmd(editor, list);
        bool changed = editor.ExecuteCommand(command);
        // The selection is cleared only when the command reported a change, since it may reference
        // disposed tracks.
        if (changed) editor.Selection.Clear();
        return changed;
    }

    protected override void ExecuteInternal()
    {
        // Single throws unless exactly one track carries the archived id.
        foreach (var archive in tracks)
            Editor.Sequence.Tracks.Single(t => t.Id == archive.Id).Dispose();
        // Links are cleared after disposal so surviving tracks no longer point at removed ids.
        foreach (var id in relatives.Keys)
            Editor.Sequence.ObjectTracks.Single(t => t.Id == id).RelativeTo = null;
    }

    protected override void UndoInternal()
    {
        // Tracks are restored before links are reapplied so every relative-to target exists again.
        foreach (var archive in tracks) archive.Restore(Editor.Sequence);
        foreach (var pair in relatives)
            Editor.Sequence.ObjectTracks.Single(t => t.Id == pair.Key).RelativeTo = pair.Value;
    }
}

internal sealed class DisableAllTracksAnimationCmd : TrackStateAnimationCommand
{
    public static string GetCommandName() => "Turn All Tracks Off";
    public static string GetToolTip() => "Disable all camera and object tracks without deleting keyframes.";
    public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/DisableAllTracks_24.png";
    public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/DisableAllTracks_32.png";
    /// <summary>
    /// Passes every track of the sequence with the same flag triple that CanExecute checks, so the
    /// check and the command agree.
    /// </summary>
    private DisableAllTracksAnimationCmd(AnimationEditor editor) : base(editor, editor.Sequence.Tracks, false, false, true) { }

    internal static bool CanExecute(AnimationEditor editor) =>
        Teltazo.PelsaVia.Animation.TrackStateAnimationCommand.CanSet(editor, editor?.Sequence.Tracks, false, false, true);

    internal static bool Execute(AnimationEditor editor) =>
        CanExecute(editor) && editor.ExecuteCommand(new DisableAllTracksAnimationCmd(editor));
}

internal sealed class DisableTrackAnimationCmd : TrackStateAnimationCommand
{
    public static string GetCommandName() => "Turn Track Off";
    public static string GetToolTip() => "Stop this track's animation without deleting keyframes.";
    public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/DisableTrack_24.png";
    public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/DisableTrack_32.png";
    /// <summary>
    /// Same flags as the all-tracks command except the last, which is false here.
    /// </summary>
    private DisableTrackAnimationCmd(AnimationEditor editor, IwAnimationTrack[] tracks) : base(editor, tracks, false, false, false) { }

    /// <summary>
    /// Single-track overloads wrap the track in a one-element array and reuse the array path.
    /// </summary>
    internal static bool CanExecute(AnimationEditor editor, IwAnimationTrack track) =>
        CanExecute(editor, new[] { track });

    internal static bool Execute(AnimationEditor editor, IwAnimationTrack track) =>
        Execute(editor, new[] { track });

    internal static bool CanExecute(AnimationEditor editor, IwAnimationTrack[] tracks) =>
        Teltazo.PelsaVia.Animation.TrackStateAnimationCommand.CanSet(editor, tracks, false, false, false);

    internal static bool Execute(AnimationEditor editor, IwAnimationTrack[] tracks)
    {
        // Duplicates are removed and null becomes empty before the check, matching the list the
        // command is built from.
        var list = (tracks?.Distinct().ToArray() ?? System.Array.Empty<IwAnimationTrack>());
        return CanExecute(editor, list) && editor.ExecuteCommand(new DisableTrackAnimationCmd(editor, list));
    }
}
