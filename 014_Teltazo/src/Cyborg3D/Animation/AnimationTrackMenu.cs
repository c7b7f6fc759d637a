/*
 * Builds the right-click menus for animation track rows and for the track area as a whole. Each
 * item checks its track or sequence both when built and when clicked, because the menu can stay
 * open while the editor changes. The editor-based Items overload captures only the track's Id and
 * looks the track up again in the editor's current sequence on every call, so a stale menu acts on
 * whatever that Id resolves to, or on nothing. The general Items overload builds the items in a
 * fixed order and runs each through one shared editability test. Open and OpenAll pause playback
 * before showing a menu and can add a Move Playhead item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ActiproSoftware.UI.Avalonia.Controls.Bars;
using Avalonia.Controls;
using Avalonia.Input;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects.Animation;
using Teltazo.AvaloniaUI;
using Teltazo.PelsaVia.Animation;
namespace Teltazo.Cyborg3D.Animation;

internal static class AnimationTrackMenu
{
    /// <summary>
    /// The sequence is captured when the item is built. Both the enabled state and the click
    /// handler require that it is not disposed and is still the editor's sequence, so a menu left
    /// open across a sequence switch does nothing.
    /// </summary>
    internal static MenuItem MovePlayheadItem(AnimationEditor editor, double time)
    {
        var sequence = editor.Sequence;
        MenuItem move = new()
        {
            Name = "MoveAnimationPlayheadHere",
            Header = "Move Playhead Here",
            IsEnabled = !sequence.IsDisposed && editor.Sequence == sequence
        };
        ToolTip.SetTip(move, "Move the playhead to the right-clicked time. Snap to the current frame when Snap is on.");
        move.Click += (_, _) =>
        {
            if (!sequence.IsDisposed && editor.Sequence == sequence)
            {
                // Starts a scrub, then seeks to the clicked time after it passes through SnapTime.
                editor.BeginScrub();
                editor.Seek(editor.SnapTime(time), true);
            }
        };
        return move;
    }

    internal static void OpenPlayheadOnly(Control host, AnimationEditor editor, double time)
    {
        // With a disposed editor node no menu is shown at all.
        if (editor.Node.IsDisposed)
            return;
        var menu = new BarMenuFlyout();
        menu.Items.Add(MovePlayheadItem(editor, time));
        AnimationSelectionMenu.Open(host, menu);
    }

    /// <summary>
    /// The optional callbacks decide which items exist. insertKey adds Insert Keyframe, repeat adds
    /// Repeat, and assignMotion adds Copy and Add only for Objects tracks. The Off and On items are
    /// always added. Hide, Show and Delete appear only when both setVisible and deleteTrack are
    /// given.
    /// </summary>
    internal static MenuItem[] Items(
        Func<IwAnimationTrack?> resolve,
        Func<bool> active,
        Action<bool> setEnabled,
        Action<bool>? setVisible = null,
        Action? deleteTrack = null,
        string subject = "Track",
        Action<bool>? assignMotion = null,
        Func<bool>? editable = null,
        Action? repeat = null,
        Func<bool>? stateEditable = null,
        Action? insertKey = null,
        Func<bool>? canInsertKey = null)
    {
        // The track must resolve, be undisposed and have an undisposed sequence as parent. For
        // state changes, stateEditable is used when supplied, otherwise editable. A null predicate
        // gives null from ?.Invoke(), which is != false, so a missing predicate counts as
        // editable.
        bool Editable(Func<IwAnimationTrack?> resolve, Func<bool>? editable, bool stateChange = false)
        {
            var track = resolve();
            return track is not null && !track.IsDisposed && track.Parent is IwAnimationSequence parent &&
                !parent.IsDisposed &&
                (stateChange ? stateEditable ?? editable : editable)?.Invoke() != false;
        }

        MenuItem Item(string name, Func<IwAnimationTrack?> resolve, Func<bool>? editable,
            UiCommand command, Action action, Func<bool> enabled, bool stateChange = false)
        {
            BarMenuItem item = new() { Name = name };
            // The enabled test goes to BindMenu as a predicate, and the same test also sets
            // IsEnabled right away so the item starts in the matching state.
            MenuItem menu = AnimationCommandUI.BindMenu(item, command, action, () =>
                Editable(resolve, editable, stateChange) && enabled());
            menu.IsEnabled = Editable(resolve, editable, stateChange) && enabled();
            return menu;
        }

        List<MenuItem> items = [];
        if (insertKey is not null)
        {
            var item = Item("InsertAnimationTrackKeyframe", resolve, editable,
                UIAnimationCommands.InsertKeyframe, insertKey, canInsertKey ?? (static () => true));
            // Header and Label are set together so both show the same text.
            item.Header = ((BarMenuItem)item).Label = "Insert Keyframe";
            ToolTip.SetTip(item, "Insert the track's interpolated pose here, or extend it with its nearest endpoint pose. Mirrored and repeated spans edit the corresponding original motion.");
            items.Add(item);
        }
        if (repeat is not null)
        {
            MenuItem item = new()
            {
                Name = "RepeatAnimationTrack",
                Header = "Repeat Track…",
                IsEnabled = Editable(resolve, editable)
            };
            ToolTip.SetTip(item, "Repeat the complete track and its mirrored return, with a delay between cycles.");
            item.Click += (_, _) =>
            {
                // Editability is tested again on click because the track may have been deleted or
                // disposed while the menu was open.
                if (Editable(resolve, editable))
                    repeat();
            };
            items.Add(item);
        }
        var trackForMenu = resolve();
        // The track is resolved once here to choose which items to build, so the Copy and Add
        // items reflect the track kind at menu-open time.
        if (trackForMenu is not null && trackForMenu.Kind == IwAnimationTrackKind.Objects && assignMotion is not null)
        {
            items.Add(Item("CopyAnimationTrack", resolve, editable,
                UIAnimationCommands.CopyMotion, () => assignMotion(true), static () => true));
            items.Add(Item("AddObjectsToAnimationTrack", resolve, editable,
                UIAnimationCommands.AddToTrack, () => assignMotion(false), static () => true));
        }
        // Off is enabled only while the track's Enabled is true, and On is enabled whenever
        // active() is false. The two tests are independent: a track with Enabled true that is not
        // active leaves both items enabled. Both pass stateChange, so stateEditable governs them.
        MenuItem off = Item("TurnAnimationTrackOff", resolve, editable,
            UIAnimationCommands.DisableTrack, () => setEnabled(false), () =>
                resolve()?.Enabled == true, true);
        MenuItem on = Item("TurnAnimationTrackOn", resolve, editable,
            UIAnimationCommands.EnableTrack, () => setEnabled(true), () =>
                !active(), true);
        off.Header = ((BarMenuItem)off).Label = $"Turn {subject} Off";
        on.Header = ((BarMenuItem)on).Label = $"Turn {subject} On";
        items.Add(off);
        items.Add(on);
        // Without both visibility and delete callbacks the menu ends with the On and Off pair.
        if (setVisible is null || deleteTrack is null)
            return items.ToArray();
        items.Add(Item("HideAnimationTrack", resolve, editable,
            UIAnimationCommands.HideTrack, () => setVisible(false), () => resolve()?.IsNodeVisible == true, true));
        items.Add(Item("ShowAnimationTrack", resolve, editable,
            UIAnimationCommands.ShowTrack, () => setVisible(true), () => resolve()?.IsNodeVisible == false, true));
        items.Add(Item("DeleteAnimationTrack", resolve, editable,
            UIAnimationCommands.DeleteTrack, deleteTrack, static () => true));
        return items.ToArray();
    }

    /// <summary>
    /// Every callback looks the track up by Id in editor.Sequence instead of using the passed
    /// instance. A deleted track therefore resolves to null, and a replaced sequence is searched
    /// afresh.
    /// </summary>
    internal static MenuItem[] Items(
        AnimationEditor editor,
        IwAnimationTrack track,
        double? insertionTime = null)
    {
        // The insertion time is fixed when the menu is built, not when it is clicked. Without
        // insertionTime, a key inserted after the playhead has moved still lands at the time the
        // menu opened.
        var at = insertionTime ?? editor.Time;
        return Items(
            () => editor.Sequence.Tracks.FirstOrDefault(t => t.Id == track.Id),
            () => editor.IsTrackActive(editor.Sequence.Tracks.FirstOrDefault(t => t.Id == track.Id)),
            enabled => editor.SetTrackEnabled(editor.Sequence.Tracks.FirstOrDefault(t => t.Id == track.Id), enabled),
            visible => editor.SetTrackVisibility(editor.Sequence.Tracks.FirstOrDefault(t => t.Id == track.Id), visible),
            () => editor.DeleteTrack(editor.Sequence.Tracks.FirstOrDefault(t => t.Id == track.Id)),
            assignMotion: copy =>
            {
                // Motion assignment is requested only for a track that still resolves and is not
                // disposed.
                var current = editor.Sequence.Tracks.FirstOrDefault(t => t.Id == track.Id);
                if (current is not null && !current.IsDisposed)
                    editor.RequestMotionAssignment(current, copy);
            },
            stateEditable: () => editor.CanChangeTrackState,
            repeat: () => RepeatTrackWindow.Open(editor,
                editor.Sequence.Tracks.FirstOrDefault(t => t.Id == track.Id)),
            editable: () => !editor.TrackStateEditing && AnimationEditCommand.CanEdit(editor),
            insertKey: () => editor.InsertTrackKey(
                editor.Sequence.Tracks.FirstOrDefault(t => t.Id == track.Id),
                at),
            canInsertKey: () => editor.CanInsertTrackKey(
                editor.Sequence.Tracks.FirstOrDefault(t => t.Id == track.Id),
                at));
    }

    internal static void Open(
        Control host,
        AnimationEditor editor,
        IwAnimationTrack track,
        double? insertionTime = null,
        double? playheadTime = null)
    {
        // Returns without a menu when the track is disposed or is not a direct child of the
        // editor's current sequence.
        if (!ReferenceEquals(track?.Parent, editor.Sequence) || track.IsDisposed)
            return;
        // Playback pauses before the menu is built, so the items' enabled states are computed
        // against a still time.
        editor.RequestPause();
        // Only the Id is kept for the selection menu's track resolver, matching the lookup used by
        // the items.
        var id = track.Id;
        IEnumerable<MenuItem> rowItems = Items(editor, track, insertionTime);
        // For a track row, Move Playhead is placed first. OpenAll appends it after the bulk items
        // instead.
        if (playheadTime is { } time)
            rowItems = new[] { MovePlayheadItem(editor, time) }.Concat(rowItems);
        AnimationSelectionMenu.Open(host, AnimationSelectionMenu.Create(
            () => editor,
            rowItems,
            null,
            () => editor.Sequence.Tracks.FirstOrDefault(t => t.Id == id),
            null));
    }

    /// <summary>
    /// Shows the four bulk hide, show, enable and disable items, each enabled by its command's
    /// CanExecute for the editor. No track resolver is passed to the selection menu.
    /// </summary>
    internal static void OpenAll(Control host, AnimationEditor editor, double? playheadTime = null)
    {
        static MenuItem Item(string name, UiCommand command, Func<bool> enabled, Action action)
        {
            BarMenuItem item = new() { Name = name };
            MenuItem menu = AnimationCommandUI.BindMenu(item, command, action, enabled);
            // The initial enabled state is taken from the same predicate given to BindMenu.
            menu.IsEnabled = enabled();
            return menu;
        }
        if (editor.Node.IsDisposed)
            return;
        editor.RequestPause();
        List<MenuItem> items =
        [
            Item("HideAllAnimationTracks", UIAnimationCommands.HideAllTracks,
                () => HideAllTracksAnimationCmd.CanExecute(editor), () => editor.SetAllTracksVisible(false)),
            Item("UnhideAllAnimationTracks", UIAnimationCommands.ShowAllTracks,
                () => ShowAllTracksAnimationCmd.CanExecute(editor), () => editor.SetAllTracksVisible(true)),
            Item("TurnAllAnimationTracksOn", UIAnimationCommands.EnableAllTracks,
                () => EnableAllTracksAnimationCmd.CanExecute(editor), () => editor.SetAllTracksEnabled(true)),
            Item("TurnAllAnimationTracksOff", UIAnimationCommands.DisableAllTracks,
                () => DisableAllTracksAnimationCmd.CanExecute(editor), () => editor.SetAllTracksEnabled(false))
        ];
        if (playheadTime is { } time)
            items.Add(MovePlayheadItem(editor, time));
        AnimationSelectionMenu.Open(host, AnimationSelectionMenu.Create(() => editor, items, null, null, null));
    }
}
