/*
 * Builds the animation editor's context menu flyout and rebuilds its changing items each time it
 * opens, from the editor's current selection, its selection filter and the platform's context menu
 * size setting. Create never holds the editor itself. Every handler and check calls the resolve
 * delegate again, so what an item acts on is read when it is refreshed or clicked. Local functions
 * share that delegate, the optional context delegates, the track action table and the dictionary
 * of promoted contributed items. Track actions pass through TrackActionAvailable and
 * ExecuteTrackCommand, which either run a promoted contributed item or the matching table entry.
 * Attach wires a host's context request to Create and then Open, and SelectionCommand adapts
 * delegates to ICommand for the galleries.
 */
using Teltazo.AvaloniaUI;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects.Animation;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using SkiaSharp;
using ActiproSoftware.UI.Avalonia.Controls.Bars;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Teltazo.Cyborg3D.Animation;
using static Teltazo.VPGATopLevelObjects.Global;

namespace Teltazo.PelsaVia.Animation;

/// <summary>
/// The animation editor's shared context menu: the selection filter, the
/// actions on the selected tracks, the edit items for a track, keyframe or
/// segment, and the animate / render / preview commands.
/// </summary>
internal static class AnimationSelectionMenu
{
    /// <summary>Builds the animation context menu. Contributed actions whose
    /// command matches a track action are promoted into the track actions; the
    /// others lead the menu. The optional context delegates supply the clicked
    /// track or keyframe.</summary>
    internal static BarMenuFlyout Create(
        Func<AnimationEditor?> resolve,
        IEnumerable<MenuItem>? actions = null,
        Func<bool>? enabled = null,
        Func<IwAnimationTrack?>? contextTrack = null,
        Func<IwAnimationKeyframe?>? contextKeyframe = null)
    {
        // Each handler captures this flyout so it can hide it. The editor and the target are read
        // before the menu hides, and the command runs after that.
        var menu = new BarMenuFlyout();
        // Created once but not added here. Refresh removes and reinserts it on each opening and
        // switches its label between singular and plural.
        var editTrack = new BarMenuItem("Edit Track") { Name = "EditAnimationTrackContext" };
        // Enabled only when track commands are available and the edit command accepts the track
        // from the context delegate or the selection.
        AnimationCommandUI.BindMenu(editTrack, UIAnimationCommands.EditTrack,
            () =>
            {
                var editor = resolve();
                var track = TrackForTrackCommand();
                menu.Hide();
                EditTrackAnimationCmd.Execute(editor, track);
            },
            () => TrackCommandAvailable() && EditTrackAnimationCmd.CanExecute(resolve(), TrackForTrackCommand()));
        // Needs a resolved editor whose node is not disposed, and a true result from the enabled
        // delegate. A null enabled delegate counts as enabled.
        bool CommandAvailable()
        {
            AnimationEditor? editor = resolve();
            return editor != null && !editor.Node.IsDisposed && (enabled?.Invoke() ?? true);
        }
        // Adds one rule to CommandAvailable: nothing here runs while the editor is editing track
        // state.
        bool TrackCommandAvailable() => CommandAvailable() && !(resolve()?.TrackStateEditing ?? false);
        // Targets the keyframe from the context delegate, or else the single selected node.
        BarMenuItem? editKeyframe = AnimationCommandUI.BindMenu(new BarMenuItem
        {
            Name = "EditAnimationKeyframeContext",
        }, UIAnimationCommands.EditKeyframe,
            () =>
            {
                var editor = resolve();
                var keyframe = KeyframeForCommand();
                menu.Hide();
                EditKeyframeAnimationCmd.Execute(editor, keyframe);
            },
            () => TrackCommandAvailable() && EditKeyframeAnimationCmd.CanExecute(resolve(), KeyframeForCommand()));
        // Segments have no context delegate, so this item always targets the single selected node.
        BarMenuItem? editSegment = AnimationCommandUI.BindMenu(new BarMenuItem
        {
            Name = "EditAnimationSegmentContext",
        }, UIAnimationCommands.EditSegment,
            () =>
            {
                var editor = resolve();
                var segment = SegmentForCommand();
                menu.Hide();
                EditSegmentAnimationCmd.Execute(editor, segment);
            },
            () => TrackCommandAvailable() && EditSegmentAnimationCmd.CanExecute(resolve(), SegmentForCommand()));
        // A given context track delegate decides alone: a null or disposed track gives null, with
        // no fallback to the selection. Otherwise selected tracks and segments map to their
        // tracks, with nulls dropped and duplicates merged. Example: two segments of one track
        // give one distinct track, which qualifies. A segment on track A plus track B give two
        // tracks and return null.
        IwAnimationTrack? TrackForTrackCommand()
        {
            if (contextTrack != null)
            {
                IwAnimationTrack? target = contextTrack();
                return target == null || target.IsDisposed ? null : target;
            }
            AnimationEditor? ed = resolve();
            IwAnimationTrack[]? targets = ed?.Selection.SelectedNodes
                .Where(node => node is IwAnimationTrack or IwAnimationSegment)
                .Select(AnimationSelection.TrackOf)
                .Where(track => track != null)
                .Distinct()
                .ToArray();
            // The list pattern needs exactly one undisposed track. A null array fails it, so the
            // method returns before ed! is reached. The track must also belong directly to the
            // editor's sequence.
            if (targets is not [{ IsDisposed: false } track] ||
                !ReferenceEquals(track.Parent, ed!.Sequence))
                return null;
            return track;
        }
        // The context keyframe is returned as given, even when it is null. Without the delegate,
        // only a selection of exactly one keyframe counts.
        IwAnimationKeyframe? KeyframeForCommand()
        {
            if (contextKeyframe != null) return contextKeyframe();
            return resolve()?.Selection.Count == 1
                ? resolve()!.SelectedAnimationNode as IwAnimationKeyframe
                : null;
        }
        // Same rule as keyframes: exactly one node selected, and that node must be a segment.
        IwAnimationSegment? SegmentForCommand()
        {
            return resolve()?.Selection.Count == 1
                ? resolve()!.SelectedAnimationNode as IwAnimationSegment
                : null;
        }
        // The editor chooses the property edit targets, given the context track or null. With no
        // editor, the result is an empty array.
        IwAnimationTrack[] TrackEditTargets()
        {
            return resolve()?.TracksForPropertyEdit(contextTrack?.Invoke())
                ?? Array.Empty<IwAnimationTrack>();
        }
        // Reads only the selection and ignores the context track, so the result can hold several
        // tracks. The list is not filtered for disposal or parent sequence.
        IwAnimationTrack[] TrackCommandTargets() =>
            resolve()?.Selection.SelectedNodes
                .Where(n => n is IwAnimationTrack or IwAnimationSegment)
                .Select(AnimationSelection.TrackOf)
                .Distinct()
                .ToArray()
            ?? Array.Empty<IwAnimationTrack>();
        // Uses CommandAvailable rather than TrackCommandAvailable, so isolating stays possible
        // while track state is being edited.
        BarMenuItem isolateTracks = AnimationCommandUI.BindMenu(new BarMenuItem
        {
            Name = "IsolateSelectedAnimationTracks",
        }, UIAnimationCommands.IsolateTracks,
            () =>
            {
                var editor = resolve();
                var targets = TrackCommandTargets();
                menu.Hide();
                IsolateTracksAnimationCmd.Execute(editor, targets);
            },
            () => CommandAvailable() && IsolateTracksAnimationCmd.CanExecute(
                resolve(), TrackCommandTargets()));
        // Each entry pairs a command with its execute and can-execute delegates over the editor
        // and the target array. The order of the entries sets the order of the items in the
        // submenu or gallery. Add to track is allowed when any one target qualifies.
        var trackActions = new (UiCommand Command, Action<AnimationEditor?, IwAnimationTrack[]> Execute, Func<AnimationEditor?, IwAnimationTrack[], bool> CanExecute)[]
        {
            (UIAnimationCommands.AddToTrack, (e, t) => e!.RequestTrackMembershipEdits(t),
                (e, t) => t.Any(track => MembershipAnimationCommand.CanTarget(e, track))),
            (UIAnimationCommands.MirrorTrack, (e, t) => e!.MirrorTracksAtPlayhead(t),
                (e, t) => e!.CanMirrorTracksAtPlayhead(t)),
            (UIAnimationCommands.HideTrack, (e, t) => HideTrackAnimationCmd.Execute(e, t),
                HideTrackAnimationCmd.CanExecute),
            (UIAnimationCommands.ShowTrack, (e, t) => ShowTrackAnimationCmd.Execute(e, t),
                ShowTrackAnimationCmd.CanExecute),
            (UIAnimationCommands.EnableTrack, (e, t) => EnableTrackAnimationCmd.Execute(e, t),
                EnableTrackAnimationCmd.CanExecute),
            (UIAnimationCommands.DisableTrack, (e, t) => DisableTrackAnimationCmd.Execute(e, t),
                DisableTrackAnimationCmd.CanExecute),
            (UIAnimationCommands.DeleteTrack, (e, t) => DeleteTrackAnimationCmd.Execute(e, t),
                DeleteTrackAnimationCmd.CanExecute),
        };
        // Contributed actions whose command matches a track action are promoted
        // into the track actions.
        MenuItem[] promotionCandidates =
            actions?.ToArray() ?? Array.Empty<MenuItem>();
        // Matches contributed items by command name, not by reference. Two contributed items with
        // the same matching name would make ToDictionary throw.
        Dictionary<string, MenuItem> promotedActions = promotionCandidates
            .Where(item => item.Tag is UiCommand command &&
                           trackActions.Any(action => action.Command.Name == command.Name))
            .ToDictionary(item => ((UiCommand)item.Tag!).Name);
        // While track state is being edited, only hide, show, enable and disable pass. With zero
        // or one target, a promoted item's own command decides. Otherwise at least one target is
        // needed, plus the table entry's check. Example: three targets with Delete promoted use
        // the table entry. Single throws for a command not in the table.
        bool TrackActionAvailable(UiCommand command)
        {
            if (!CommandAvailable()) return false;
            if (resolve()!.TrackStateEditing &&
                command != UIAnimationCommands.HideTrack &&
                command != UIAnimationCommands.ShowTrack &&
                command != UIAnimationCommands.EnableTrack &&
                command != UIAnimationCommands.DisableTrack)
                return false;
            IwAnimationTrack[] targets = TrackEditTargets();
            if (targets.Length <= 1 && promotedActions.TryGetValue(command.Name, out MenuItem? promoted))
                return ((UiCommand)promoted.Tag!).CanExecute(promoted.CommandParameter, promoted);
            return targets.Length != 0 &&
                   trackActions.Single(action => action.Command == command).CanExecute(resolve(), targets);
        }
        // Item states were set at refresh, so availability is checked again at click time. The
        // branch then mirrors TrackActionAvailable, running a promoted item with its own
        // CommandParameter.
        void ExecuteTrackCommand(UiCommand command)
        {
            if (!TrackActionAvailable(command)) return;
            AnimationEditor? editor = resolve();
            IwAnimationTrack[] targets = TrackEditTargets();
            menu.Hide();
            if (targets.Length <= 1 && promotedActions.TryGetValue(command.Name, out MenuItem? promoted))
            {
                ((UiCommand)promoted.Tag!).Execute(promoted.CommandParameter, promoted);
                return;
            }
            trackActions.Single(action => action.Command == command).Execute(editor, targets);
        }
        // Maps each selection filter to its command. SetSelectionFilter and the gallery's checked
        // test look up entries by command with Single.
        var filters = new (AnimationSelectionFilter Filter, UiCommand Command)[]
        {
            (AnimationSelectionFilter.Tracks, UIAnimationCommands.FilterTracks),
            (AnimationSelectionFilter.Channels, UIAnimationCommands.FilterChannels),
            (AnimationSelectionFilter.Keyframes, UIAnimationCommands.FilterKeyframes),
            (AnimationSelectionFilter.Segments, UIAnimationCommands.FilterSegments),
            (AnimationSelectionFilter.All, UIAnimationCommands.FilterAll),
            (AnimationSelectionFilter.Scene, UIAnimationCommands.FilterObjects),
        };
        // Setting the filter is blocked under the same rule as track commands, and the menu stays
        // open in that case.
        void SetSelectionFilter(UiCommand command)
        {
            if (!TrackCommandAvailable()) return;
            resolve()!.Selection.Filter = filters.Single(f => f.Command == command).Filter;
            menu.Hide();
        }
        // The contributed actions that were not promoted lead the menu, followed by
        // the animation actions. Their enabled state follows the selection.
        foreach (MenuItem action in promotionCandidates)
        {
            // Items without a UiCommand tag, or whose command was not promoted, keep their
            // contributed order. They are added once here, and Refresh never removes them.
            if (action.Tag is not UiCommand command || !promotedActions.ContainsKey(command.Name))
                menu.Items.Add(action);
        }
        // Isolate follows the contributed items. Refresh only toggles its visibility and enabled
        // state.
        menu.Items.Add(isolateTracks);
        // Animate objects targets no track, and needs only the editor's own check.
        var animateItem = AnimationCommandUI.BindMenu(new BarMenuItem
        {
            Name = "AnimateObjectsContext",
        }, UIAnimationCommands.AnimateObjects,
            () =>
            {
                var editor = resolve();
                menu.Hide();
                editor!.RequestObjectAnimation();
            },
            () => TrackCommandAvailable() && ObjectAnimationCommand.CanExecute(resolve()));
        menu.Items.Add(animateItem);
        // Rendering also requires that the editor can be edited.
        BarMenuItem? renderItem = AnimationCommandUI.BindMenu(new BarMenuItem
        {
            Name = "RenderAnimationContext",
        }, UIAnimationCommands.RenderAnimation,
            () =>
            {
                var editor = resolve();
                menu.Hide();
                editor!.RequestAnimationRender();
            },
            () => TrackCommandAvailable() &&
                  AnimationEditCommand.CanEdit(resolve()) &&
                  resolve()!.CanRequestAnimationRender);
        menu.Items.Add(renderItem);
        BarMenuItem? previewItem = AnimationCommandUI.BindMenu(new BarMenuItem
        {
            Name = "AnimationPreviewContext",
        }, UIAnimationCommands.PreviewAnimation,
            () =>
            {
                var editor = resolve();
                menu.Hide();
                editor!.RequestAnimationPreview();
            },
            () => TrackCommandAvailable() && resolve()!.CanRequestAnimationPreview);
        menu.Items.Add(previewItem);
        // Bound to no UiCommand, so it is always enabled. It hides the menu and opens the render
        // queue.
        var viewRenderQueue = new BarMenuItem("View Render Queue") { Name = "ViewRenderQueueContext" };
        ToolTip.SetTip(viewRenderQueue,
            "Open the independent render monitor to view jobs, progress, and completed results.");
        viewRenderQueue.Click += (_, _) =>
        {
            menu.Hide();
            RemoteRenderClient.ShowQueue();
        };
        menu.Items.Add(viewRenderQueue);
        // Availability ignores CommandAvailable and needs only a resolved editor that allows
        // ending.
        BarMenuItem? endAnimating = AnimationCommandUI.BindMenu(new BarMenuItem
        {
            Name = "EndAnimatingContext",
        }, UIAnimationCommands.EndEditing,
            () =>
            {
                AnimationEditor? ed = resolve();
                menu.Hide();
                ed?.RequestEndAnimating();
            },
            () => resolve()?.CanRequestEndAnimating ?? false);
        menu.Items.Add(endAnimating);
        // Visible only while the editor's AnimationEditingActive delegate returns true. A missing
        // delegate hides it. Both the creation and each Opening set it.
        endAnimating.IsVisible = resolve()?.AnimationEditingActive?.Invoke() ?? false;
        menu.Opening += (_, _) => endAnimating.IsVisible =
            resolve()?.AnimationEditingActive?.Invoke() ?? false;
        // Refreshes states on the fixed items, then removes the items it inserted last time and
        // inserts them again near the top of the menu.
        void Refresh()
        {
            // Hidden when no selected track or segment exists, and disabled when the isolate
            // command rejects the targets.
            isolateTracks.IsVisible = CommandAvailable() && TrackCommandTargets().Length > 0;
            isolateTracks.IsEnabled = CommandAvailable() && IsolateTracksAnimationCmd.CanExecute(resolve(), TrackCommandTargets());
            animateItem.IsEnabled = TrackCommandAvailable() && ObjectAnimationCommand.CanExecute(resolve());
            renderItem.IsEnabled = TrackCommandAvailable() &&
                                   AnimationEditCommand.CanEdit(resolve()) &&
                                   resolve()!.CanRequestAnimationRender;
            previewItem.IsEnabled = TrackCommandAvailable() && resolve()!.CanRequestAnimationPreview;
            // Rebuilt on each open so the items reflect the current selection and filter.
            foreach (BarMenuGallery old in menu.Items.OfType<BarMenuGallery>().ToArray())
                menu.Items.Remove(old);
            foreach (BarMenuSeparator old in menu.Items.OfType<BarMenuSeparator>().ToArray())
                menu.Items.Remove(old);
            foreach (MenuItem old in menu.Items.OfType<MenuItem>()
                         .Where(i => i.Name == "AnimationSelectionTypes").ToArray())
                menu.Items.Remove(old);
            // The settings' menu sizes map to the bar variants by name.
            VariantSize selectionSize = PlatformSettings.ContextMenuSize switch
            {
                Teltazo.VPGATopLevelObjects.ContextMenuSizeType.Collapsed => VariantSize.Collapsed,
                Teltazo.VPGATopLevelObjects.ContextMenuSizeType.Small => VariantSize.Small,
                Teltazo.VPGATopLevelObjects.ContextMenuSizeType.Medium => VariantSize.Medium,
                _ => VariantSize.Large
            };
            // Collapsed gives a submenu of radio items. Small, Medium and any other setting give a
            // gallery. Either one goes in at index 0, above the contributed items.
            if (selectionSize == VariantSize.Collapsed)
            {
                var selectionMenu = new BarMenuItem("Selection type") { Name = "AnimationSelectionTypes" };
                foreach ((AnimationSelectionFilter filter, UiCommand command) in filters)
                {
                    // Checked when its filter equals the editor's current filter. Its enabled
                    // state is fixed when the menu is refreshed.
                    var item = new BarMenuItem(command.Label)
                    {
                        IsEnabled = TrackCommandAvailable(),
                        ToggleType = MenuItemToggleType.Radio,
                        IsChecked = resolve()?.Selection.Filter == filter,
                    };
                    item.Click += (_, _) => SetSelectionFilter(command);
                    selectionMenu.Items.Add(item);
                }
                menu.Items.Insert(0, selectionMenu);
            }
            else
            {
                // The can-execute delegate ignores the item, so all filters share one enabled
                // state.
                var selection = new SelectionCommand(
                    item => SetSelectionFilter((UiCommand)item.Tag!),
                    _ => TrackCommandAvailable());
                // The last delegate marks as checked the command whose filter is currently active.
                BarMenuGallery filterGallery = AbstractUIComponent.CreateContextMenuGallery(
                    filters.Select(f => f.Command),
                    selectionSize,
                    selection,
                    command => resolve()?.Selection.Filter ==
                               filters.Single(f => f.Command == command).Filter);
                filterGallery.Name = "AnimationSelectionToolbar";
                filterGallery.IsEnabled = TrackCommandAvailable();
                menu.Items.Insert(0, filterGallery);
            }
            {
                // Index 0 holds the filter control. Trace with targets and a keyframe: editTrack
                // goes to 1, actions to 1 with the position moving to 2, the keyframe item to 2,
                // and the separator to 2. The order is then filter, actions, separator, keyframe,
                // Edit Track.
                int trackPosition = 1;
                // The edit items persist across openings, so they are removed first to avoid
                // inserting the same control twice.
                menu.Items.Remove(editTrack);
                menu.Items.Remove(editKeyframe);
                menu.Items.Remove(editSegment);
                foreach (MenuItem old in menu.Items.OfType<MenuItem>()
                             .Where(i => i.Name == "AnimationTrackActions")
                             .ToArray())
                    menu.Items.Remove(old);
                // Track items appear when there are edit targets or any promoted item, since
                // promoted items can act with zero targets.
                if (TrackEditTargets().Length > 0 || promotedActions.Count > 0)
                {
                    // CanRequestTrackEdit receives the single track for the command, which is null
                    // unless exactly one track qualifies.
                    editTrack.IsEnabled = TrackCommandAvailable() &&
                                          resolve()!.CanRequestTrackEdit(
                                              TrackForTrackCommand());
                    menu.Items.Insert(trackPosition, editTrack);
                    // The collapsed setting gets a submenu of plain items, each enabled from
                    // TrackActionAvailable at refresh.
                    if (selectionSize == VariantSize.Collapsed)
                    {
                        var actionsMenu = new BarMenuItem("Track actions")
                        {
                            Name = "AnimationTrackActions",
                        };
                        foreach (var action in trackActions)
                        {
                            var item = new BarMenuItem(action.Command.Label)
                            {
                                IsEnabled = TrackActionAvailable(action.Command),
                            };
                            item.Click += (_, _) => ExecuteTrackCommand(action.Command);
                            actionsMenu.Items.Add(item);
                        }
                        menu.Items.Insert(trackPosition++, actionsMenu);
                    }
                    else
                    {
                        // For a null item the gallery as a whole is usable if any action is. For a
                        // given item, only that item's action is checked.
                        var selection = new SelectionCommand(
                            item => ExecuteTrackCommand((UiCommand)item.Tag!),
                            item => item == null
                                ? trackActions.Any(action => TrackActionAvailable(action.Command))
                                : TrackActionAvailable((UiCommand)item.Tag!));
                        BarMenuGallery trackActionGallery =
                            AbstractUIComponent.CreateContextMenuGallery(
                                trackActions.Select(action => action.Command),
                                selectionSize,
                                selection,
                                null);
                        trackActionGallery.Name = "AnimationTrackToolbar";
                        // SelectionCommand never raises CanExecuteChanged, so each gallery item's
                        // enabled state is set here directly.
                        foreach (var item in trackActionGallery.Items.OfType<BarGalleryItem>())
                            item.IsEnabled = TrackActionAvailable((UiCommand)item.Tag!);
                        menu.Items.Insert(trackPosition++, trackActionGallery);
                    }
                }
                // Several targets make the track item plural; a single keyframe or
                // segment adds its own edit item, a keyframe taking precedence.
                if (TrackEditTargets().Length > 1)
                {
                    // Inserted only when not already placed by the block above.
                    if (!menu.Items.Contains(editTrack))
                        menu.Items.Insert(trackPosition, editTrack);
                    editTrack.IsEnabled = TrackCommandAvailable() && resolve()!.CanRequestTrackEdit(
                        TrackForTrackCommand());
                    // Header and Label are both set so the displayed text and the label stay the
                    // same.
                    editTrack.Header = editTrack.Label = "Edit Tracks";
                }
                else
                {
                    // Resets to singular on each refresh, since the same item object persists
                    // between openings.
                    editTrack.Header = editTrack.Label = "Edit Track";
                }
                // A keyframe takes precedence, so at most one of the keyframe and segment items is
                // shown.
                if (KeyframeForCommand() != null)
                {
                    editKeyframe.IsEnabled = TrackCommandAvailable() &&
                                             EditKeyframeAnimationCmd.CanExecute(
                                                 resolve(), KeyframeForCommand());
                    menu.Items.Insert(trackPosition, editKeyframe);
                }
                else if (SegmentForCommand() != null)
                {
                    editSegment.IsEnabled = TrackCommandAvailable() &&
                                            EditSegmentAnimationCmd.CanExecute(
                                                resolve(), SegmentForCommand());
                    menu.Items.Insert(trackPosition, editSegment);
                }
                // The separator goes at the current position, after the track action control and
                // before the edit items.
                if (menu.Items.Count > trackPosition)
                    menu.Items.Insert(trackPosition, new BarMenuSeparator());
            }
        }
        // Runs once so the states are correct before the first opening. It runs again on each
        // Opening, after the handler for the end item.
        Refresh();
        menu.Opening += (_, _) => Refresh();
        return menu;
    }

    /// <summary>Opens the menu at the mouse position on the host. The host's
    /// tooltip is closed first, and the host's context flyout is cleared once
    /// the menu closes if it still refers to this menu.</summary>
    internal static void Open(Control host, BarMenuFlyout menu)
    {
        // Closes the host's tooltip so it does not stay over the menu.
        ToolTip.SetIsOpen(host, false);
        // A new handler is added on each call. The reference check leaves any different flyout
        // assigned to the host later untouched.
        menu.Closed += (_, _) =>
        {
            if (ReferenceEquals(host.ContextFlyout, menu)) host.ContextFlyout = null;
        };
        ContextMenuOpenHelper.OpenAtMouse(host, menu);
    }

    /// <summary>Attaches the animation context menu to a host's context
    /// request. Text boxes and the animation timeline inside the host keep
    /// their own context menus.</summary>
    internal static void Attach(
        Control host, Func<AnimationEditor?> resolve, Func<bool>? enabled = null)
    {
        // Skips requests already handled, those with no editor or a disposed node, and those where
        // the enabled delegate returns false. The != false test treats a null editor as disposed.
        host.ContextRequested += (_, e) =>
        {
            if (e.Handled || resolve()?.Node.IsDisposed != false || !(enabled?.Invoke() ?? true)) return;
            // Walks from the source up through its ancestors, stopping at the host. A text box or
            // timeline on that path leaves the event unhandled, so its own menu shows.
            if (e.Source is Visual source &&
                source.GetVisualAncestors().Prepend(source).TakeWhile(v => v != host)
                      .Any(v => v is TextBox or AnimationTimeline)) return;
            e.Handled = true;
            // Each request builds a new menu with no contributed items or context delegates, so
            // track commands target the selection.
            Open(host, Create(resolve, enabled: enabled));
        };
    }

    /// <summary>
    /// Wraps the gallery delegates as an ICommand. A parameter that is not a gallery item reaches
    /// canExecute as null.
    /// </summary>
    private sealed class SelectionCommand(
        Action<BarGalleryItem> execute,
        Func<BarGalleryItem, bool> canExecute) : ICommand
    {
        /// <summary>
        /// The empty accessors keep no subscribers, so no one is ever told to query again.
        /// </summary>
        public event EventHandler? CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object? parameter) => canExecute(parameter as BarGalleryItem);

        public void Execute(object? parameter)
        {
            // Execute checks CanExecute again and does nothing for other parameter types.
            if (parameter is BarGalleryItem item && CanExecute(item)) execute(item);
        }
    }
}
