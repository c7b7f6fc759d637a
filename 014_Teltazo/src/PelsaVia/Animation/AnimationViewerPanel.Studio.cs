/*
 * Builds an Avalonia side panel with a multi-select tree of animations, their camera timelines,
 * tracks, channels, keyframes and segments, a list of the objects driven by the selected object
 * tracks, and a collapsible list of scene cameras. The constructor lays out the controls and wires
 * the input handlers once. Update rebuilds the rows from a platform context and an animation
 * editor, mirrors the editor's selection back into the tree, and enables or disables everything.
 * User gestures leave the panel as events or as direct calls into the editor, and the shared
 * updating flag keeps handlers from reporting the panel's own changes as user actions. Rows live
 * in a dictionary keyed by node id and row kind, and revealing, selection syncing and row-state
 * refreshes all look rows up there.
 */
using System.Collections.Specialized;
using Teltazo.AvaloniaUI;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Animation;
using ActiproSoftware.UI.Avalonia.Controls;
using ActiproSoftware.UI.Avalonia.Controls.Bars;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Teltazo.Cyborg3D.Animation;

namespace Teltazo.PelsaVia.Animation;

/// <summary>
/// Keeps two TreeViews in step with outside animation state: callers push state in through Update,
/// and the panel sends user intent out through its events.
/// </summary>
internal sealed class AnimationViewerPanel : UserControl
{
    /// <summary>
    /// Kind of a tree row. Together with the node's GUID it forms the row key, so one node can back
    /// several rows, as an animation backs both an Animation row and a CameraTimeline row.
    /// </summary>
    internal enum EntryKind
    {
        Animation,
        Motion,
        CameraTimeline,
        /// <summary>
        /// Chosen instead of Keyframe when the keyframe is an IwCameraKeyframe.
        /// </summary>
        CameraKey,
        Channel,
        Keyframe,
        Segment
    }

    /// <summary>
    /// Key of a row in the rows dictionary; record struct equality compares both Id and Kind, so
    /// the same GUID with Animation and with CameraTimeline gives two distinct keys.
    /// </summary>
    internal readonly record struct EntryKey(Guid Id, EntryKind Kind);

    /// <summary>
    /// Immutable description of one tree row, where Parent is the key of the row it nests under, or
    /// null for a top-level animation row. Record equality over Kind, Node, Caption and Parent is
    /// what Update uses to decide whether the tree must be rebuilt.
    /// </summary>
    internal sealed record Entry(
        EntryKind Kind, GraphNode Node, string Caption, EntryKey? Parent)
    {
        /// <summary>
        /// Derived from the node's UniqueGUID, so a row keeps the same key across rebuilds as long
        /// as its node and kind stay the same.
        /// </summary>
        internal EntryKey Key => new EntryKey(Node.UniqueGUID, Kind);
    }

    /// <summary>
    /// Snapshot of one scene camera. Name and Visible are part of it, so a rename or a visibility
    /// toggle makes the next snapshot array differ and forces the camera list to be rebuilt.
    /// </summary>
    private sealed record CameraChoice(SceneCamera Node, string Name, bool Visible)
    {
        /// <summary>
        /// Returns the camera name, so the record converts to that text.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// Id and name of one object driven by a selected object track; record equality lets
    /// UpdateControlledObjects skip rebuilding the name list when nothing changed.
    /// </summary>
    private sealed record ControlledObject(Guid Id, string Name);

    /// <summary>
    /// Every row of the animation tree by key, filled in parent-before-child order during a
    /// rebuild; later code looks rows up here instead of walking the tree.
    /// </summary>
    private readonly Dictionary<EntryKey, TreeViewItem> rows;
    /// <summary>
    /// Entries of the last rebuild, compared with the freshly computed list to detect a change.
    /// </summary>
    private Entry[] entries;
    private CameraChoice[] cameras;
    /// <summary>
    /// Context the rows were built from. It is compared by reference to detect a model switch,
    /// which drops expansion state and the previous selection.
    /// </summary>
    private PlatformContext? context;
    /// <summary>
    /// True while the panel changes its own controls. Selection, visibility and pointer handlers
    /// check it so programmatic changes are not reported as user actions, and Update returns early
    /// while it is set.
    /// </summary>
    private bool updating;
    /// <summary>
    /// Key of the row whose selection is being reported. While it is set, a nested Update that
    /// matches no selected node keeps this row selected instead of falling back to the animation
    /// row.
    /// </summary>
    private EntryKey? activatingEntry;
    internal TreeView AnimationTree { get; }
    internal TreeView CameraList { get; }
    private readonly TextBlock animationHeader;
    private readonly TextBlock cameraHeader;
    private readonly Expander cameraSection;
    private readonly TextBlock noAnimations;
    private readonly TextBlock noCameras;
    private readonly StackPanel controlledObjectsSection;
    private readonly TextBlock controlledObjectsHeader;
    private readonly StackPanel controlledObjectNames;
    private readonly TextBlock noControlledObjects;
    private ControlledObject[] controlledObjects;
    /// <summary>
    /// Editor passed to the last Update. Menus, hover checks and double-click edits read it when
    /// they run, so they act on the editor current at that moment.
    /// </summary>
    private AnimationEditor? playbackEditor;
    /// <summary>
    /// Mirrors the enabled state of the trees; camera menu commands check it when the menu opens
    /// and again at each use.
    /// </summary>
    private bool cameraCommandsEnabled;
    private bool canUndoCamera;
    private bool canRedoCamera;
    /// <summary>
    /// A pending press that may start a camera drag, kept with its position and camera. All three
    /// are set by a left press on a camera label and cleared on release, on a double-click or when
    /// the drag starts.
    /// </summary>
    private PointerPressedEventArgs? cameraPress;
    private Point cameraPressPoint;
    private SceneCamera? dragCamera;
    /// <summary>
    /// Track last reported through TrackHovered, kept to suppress duplicate notifications.
    /// </summary>
    private IwAnimationTrack? hoveredTrack;
    /// <summary>
    /// Theme last applied to the resources; null until the first RefreshTheme, so the first call
    /// always applies one.
    /// </summary>
    private UIColorThemeType? appliedTheme;
    /// <summary>
    /// Live view of the dictionary values, so it reflects later rebuilds.
    /// </summary>
    internal IReadOnlyCollection<TreeViewItem> Rows => rows.Values;
    /// <summary>
    /// Raised for user actions on rows, menus and drag and drop; the rows themselves are rebuilt
    /// only when the owner calls Update.
    /// </summary>
    internal event Action<GraphNode> NodeSelected;
    /// <summary>
    /// Carries the whole filtered multi-selection; when it has no subscriber, the selection handler
    /// falls back to NodeSelected with a single node.
    /// </summary>
    internal event Action<IReadOnlyList<GraphNode>> AnimationNodesSelected;
    internal event Action DeleteAnimationSelectionRequested;
    internal event Action<IwAnimationSequence> CameraTimelineSelected;
    internal event Action CopyCameraRequested;
    internal event Action ShowCameraRequested;
    internal event Action EditCameraRequested;
    internal event Action DeleteCameraRequested;
    internal event Action UndoCameraRequested;
    internal event Action RedoCameraRequested;
    internal event Action<SceneCamera, bool> CameraVisibilityChanged;
    internal event Action<IwAnimationTrack, bool> TrackVisibilityChanged;
    internal event Action<IwAnimationTrack, bool> TrackPlaybackChanged;
    internal event Action<IwAnimationTrack> DeleteTrackRequested;
    internal event Action<IwAnimationTrack> ObjectTrackEditRequested;
    /// <summary>
    /// Raised with null when the hover is cleared.
    /// </summary>
    internal event Action<IwAnimationTrack> TrackHovered;
    internal event Action<IwAnimationTrack, bool> MotionAssignmentRequested;
    internal event Action<SceneCamera, IwAnimationSequence> CameraDropped;

    /// <summary>
    /// Creates and lays out all controls, hooks the input handlers once, and ends with an empty
    /// Update so the panel starts disabled and shows its empty-state messages.
    /// </summary>
    internal AnimationViewerPanel()
    {
        // Multiple selection lets the user pick several keyframes, segments or tracks at once; the
        // selection handler turns them into one node list.
        AnimationTree = new TreeView
        {
            Name = "AnimationViewerTree",
            MinHeight = 80,
            SelectionMode = SelectionMode.Multiple
        };
        CameraList = new TreeView { Name = "AnimationViewerCameras" };
        rows = new Dictionary<EntryKey, TreeViewItem>();
        entries = Array.Empty<Entry>();
        cameras = Array.Empty<CameraChoice>();
        animationHeader = Heading("Animations");
        cameraHeader = Heading("Scene cameras");
        // Starts collapsed; Update expands it when a context with cameras loads or a camera is
        // added, and collapses it when the list becomes empty.
        cameraSection = new Expander
        {
            Name = "AnimationViewerCameraSection",
            IsExpanded = false,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Top
        };
        noAnimations = Empty("Open a model to browse animations.");
        noCameras = Empty("No saved cameras. Use Create Cameras in the Animate ribbon.");
        controlledObjectsSection = new StackPanel
        {
            Name = "AnimationControlledObjects",
            Spacing = 4,
            Margin = new Thickness(0, 6, 0, 4),
            IsVisible = false
        };
        controlledObjectsHeader = Heading("Controlled objects");
        controlledObjectNames = new StackPanel
        {
            Name = "AnimationControlledObjectNames",
            Spacing = 3
        };
        noControlledObjects = Empty("No objects assigned to the selected tracks.");
        controlledObjects = Array.Empty<ControlledObject>();
        // Pulls in the row styles shared with the object viewer tree from an application resource.
        Styles.Add(
            new StyleInclude(new Uri("avares://PowerSurfacingStudio/"))
            {
                Source = new Uri(
                    "avares://PowerSurfacingStudio/Resources/ObjectViewerTreeStyles.axaml")
            });
        TreeView tree = AnimationTree;
        TreeView cameraTree = CameraList;
        cameraTree.BorderThickness = tree.BorderThickness = new Thickness(0);
        // Applies the color theme to Resources before any row exists.
        RefreshTheme();
        // Three rows: the header, the animation section taking the remaining height, and the
        // camera expander at the bottom.
        var content = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto"), Margin = new Thickness(0, 5, 0, 0) };
        content.Children.Add(animationHeader);
        // The tree and its empty-state text share row 0, with the text drawn over the tree; the
        // controlled-objects section takes row 1 below it.
        var animationSection = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
        animationSection.Children.Add(AnimationTree);
        animationSection.Children.Add(noAnimations);
        Grid.SetRow(animationSection, 1);
        content.Children.Add(animationSection);
        controlledObjectsHeader.TextWrapping = TextWrapping.Wrap;
        controlledObjectsSection.Children.Add(controlledObjectsHeader);
        // Object names scroll vertically beyond 150 units of height and wrap instead of scrolling
        // sideways.
        controlledObjectsSection.Children.Add(new ScrollViewer
        {
            Content = controlledObjectNames,
            MaxHeight = 150,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
        });
        controlledObjectsSection.Children.Add(noControlledObjects);
        ToolTip.SetTip(
            controlledObjectsHeader,
            "Objects assigned to the selected tracks, including the tracks of selected segments and keyframes. Shared objects appear only once.");
        Grid.SetRow(controlledObjectsSection, 1);
        animationSection.Children.Add(controlledObjectsSection);
        var cameraSectionContent = new Grid();
        cameraSectionContent.Children.Add(CameraList);
        cameraSectionContent.Children.Add(noCameras);
        cameraSection.Header = cameraHeader;
        cameraSection.Content = cameraSectionContent;
        Grid.SetRow(cameraSection, 2);
        content.Children.Add(cameraSection);
        // Keeps the camera expander at no more than half the panel height whenever the panel is
        // resized.
        SizeChanged += (_, _) => UpdateCameraSectionHeight(Bounds.Height);
        // Opens the camera context menu for the camera row under the pointer, or for the selected
        // camera when the click missed a camera row. The event is marked handled before the
        // enabled checks, so no other context menu opens here even while camera commands are off.
        cameraSection.ContextRequested += (_, e) =>
        {
            if (e.Handled)
            {
                return;
            }

            e.Handled = true;
            if (updating || !cameraCommandsEnabled || !IsEffectivelyEnabled)
            {
                return;
            }

            // Walks from the clicked visual upward, itself included, to the nearest row tagged
            // with a SceneCamera.
            Visual? source = e.Source as Visual;
            TreeViewItem? row = source?.GetVisualAncestors()
                .Prepend(source)
                .OfType<TreeViewItem>()
                .FirstOrDefault(item => item.Tag is SceneCamera);
            row ??= CameraList.SelectedItem as TreeViewItem;
            SceneCamera? camera = row?.Tag as SceneCamera;
            OpenCameraMenu(camera);
        };

        // Reports a user selection change. The resulting set is computed as the current items
        // minus RemovedItems plus AddedItems, deduplicated, so it is right whether or not
        // SelectedItems already shows the change. Example: rows A and B are selected and the user
        // ctrl-clicks C; removed is empty, added is [C], selectedEntries is [A, B, C] and selected
        // is C.
        AnimationTree.SelectionChanged += (_, change) =>
        {
            if (updating || !AnimationTree.IsEnabled)
            {
                return;
            }

            var removed = change.RemovedItems.OfType<TreeViewItem>().ToHashSet();
            TreeViewItem[] added = change.AddedItems.OfType<TreeViewItem>().ToArray();
            Entry[] selectedEntries = (AnimationTree.SelectedItems?.OfType<TreeViewItem>()
                ?? Enumerable.Empty<TreeViewItem>())
                .Where(row => !removed.Contains(row))
                .Concat(added)
                .Distinct()
                .Select(row => row.Tag)
                .OfType<Entry>()
                .ToArray();
            // The most recently added row decides which kind of event is raised; with no added
            // row, the last remaining row decides.
            Entry selected = added.LastOrDefault()?.Tag as Entry
                             ?? selectedEntries.LastOrDefault();
            // Nothing left selected clears the editor selection.
            if (selected == null)
            {
                AnimationNodesSelected?.Invoke(Array.Empty<GraphNode>());
                return;
            }

            // A row excluded by the editor's selection filter cannot become selected: the tree is
            // reset to the rows matching the editor's current selection, through SetSelectedRows
            // so this handler is not re-entered.
            if (!CanSelect(selected))
            {
                HashSet<Guid> ids = playbackEditor?.Selection.SelectedNodes
                    .Select(node => node.UniqueGUID)
                    .ToHashSet() ?? new HashSet<Guid>();
                SetSelectedRows(rows.Values
                    .Where(row => row.Tag is Entry entry && ids.Contains(entry.Node.UniqueGUID))
                    .ToList());
                return;
            }

            // Kept for the duration of the events so a synchronous Update from a handler keeps
            // this row selected; the finally block clears it even if a handler throws.
            activatingEntry = selected.Key;
            try
            {
                // Nodes with a selection kind go to the editor as one list, keeping only entries
                // the filter allows and nodes that have a kind; other nodes are reported one at a
                // time.
                if (AnimationSelection.KindOf(selected.Node) != AnimationSelectionFilter.None)
                {
                    if (AnimationNodesSelected != null)
                    {
                        AnimationNodesSelected(selectedEntries
                            .Where(CanSelect)
                            .Select(e => e.Node)
                            .Where(n => AnimationSelection.KindOf(n) != AnimationSelectionFilter.None)
                            .ToArray());
                    }
                    else
                    {
                        NodeSelected?.Invoke(selected.Node);
                    }
                }
                else if (selected.Kind == EntryKind.CameraTimeline)
                {
                    // A camera timeline row reports its animation sequence.
                    CameraTimelineSelected?.Invoke((IwAnimationSequence)selected.Node);
                }
                else
                {
                    NodeSelected?.Invoke(selected.Node);
                }
            }
            finally
            {
                activatingEntry = null;
            }
        };

        // A click on empty tree space clears the animation selection.
        AnimationTree.AddHandler(
            InputElement.PointerPressedEvent,
            (_, e) =>
            {
                // Registered for the tunnel phase, so it runs before the tree's own press
                // handling; only a plain left press that lands outside every row and scroll bar
                // qualifies.
                if (updating ||
                    !AnimationTree.IsEnabled ||
                    e.KeyModifiers != KeyModifiers.None ||
                    !e.GetCurrentPoint(AnimationTree).Properties.IsLeftButtonPressed ||
                    e.Source is not Visual source)
                {
                    return;
                }

                bool hitsRow = source.GetVisualAncestors()
                    .Prepend(source)
                    .Any(v => v is TreeViewItem or ScrollBar);
                if (hitsRow)
                {
                    return;
                }

                // Clears hover and focuses the tree before reporting an empty selection; marking
                // the press handled keeps the tree from processing it further.
                ClearTrackHover();
                AnimationTree.Focus(NavigationMethod.Unspecified);
                AnimationNodesSelected?.Invoke(Array.Empty<GraphNode>());
                e.Handled = true;
            },
            RoutingStrategies.Tunnel,
            handledEventsToo: false);

        // Delete with no modifiers asks the owner to delete the selected animation items, unless
        // an earlier handler already took the key.
        AnimationTree.KeyDown += (_, e) =>
        {
            if (updating ||
                !AnimationTree.IsEnabled ||
                e.Handled ||
                e.Key != Key.Delete ||
                e.KeyModifiers != KeyModifiers.None)
            {
                return;
            }

            // Let a TextBox handle Delete itself.
            if (e.Source is Visual source &&
                source.GetVisualAncestors().Prepend(source).Any(v => v is TextBox))
            {
                return;
            }

            DeleteAnimationSelectionRequested?.Invoke();
            e.Handled = true;
        };

        // A user camera selection is forwarded as a node selection; programmatic changes made
        // during Update are ignored.
        CameraList.SelectionChanged += (_, _) =>
        {
            if (!updating && CameraList.IsEnabled)
            {
                SelectCamera();
            }
        };
        // Starts a camera drag once SceneCameraDrag.Distance between the press point and the
        // current point reaches 5 with the left button still down. The pending press is cleared
        // before the await, so further move events during the drag cannot start a second one.
        CameraList.PointerMoved += async (_, e) =>
        {
            if (cameraPress == null ||
                !e.GetCurrentPoint(CameraList).Properties.IsLeftButtonPressed ||
                SceneCameraDrag.Distance(e.GetPosition(CameraList), cameraPressPoint) < 5)
            {
                return;
            }

            PointerPressedEventArgs press = cameraPress;
            SceneCamera? camera = dragCamera;
            cameraPress = null;
            dragCamera = null;
            e.Handled = true;
            // dragCamera is set together with cameraPress in the label press handler, so it is
            // non-null here.
            await SceneCameraDrag.Start(press, camera!);
        };
        // Releasing before the pointer moved far enough cancels the pending drag.
        CameraList.PointerReleased += (_, _) =>
        {
            cameraPress = null;
            dragCamera = null;
        };
        // Delete in the camera list asks to delete the selected camera, whatever modifiers are
        // held.
        CameraList.KeyDown += (_, e) =>
        {
            if (!CameraList.IsEnabled)
            {
                return;
            }

            if (e.Key == Key.Delete)
            {
                DeleteCameraRequested?.Invoke();
                e.Handled = true;
            }
        };
        // Colors come from dynamic resources, so the brushes follow the resource changes made by
        // RefreshTheme without rebinding.
        AnimationTree.Bind(
            BackgroundProperty,
            new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(
                "ObjectViewerBackgroundBrush"));
        AnimationTree.Bind(
            ForegroundProperty,
            new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(
                "ObjectViewerForegroundBrush"));
        CameraList.Bind(
            BackgroundProperty,
            new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(
                "ObjectViewerBackgroundBrush"));
        CameraList.Bind(
            ForegroundProperty,
            new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(
                "ObjectViewerForegroundBrush"));
        Content = content;
        // Attaches the selection context menu to the content; its delegates read the current
        // editor and enabled state each time the menu is used.
        AnimationSelectionMenu.Attach(
            content,
            () => playbackEditor,
            () => AnimationTree.IsEnabled);
        // Clears any reported track hover when the panel leaves the visual tree, so no hover stays
        // reported for an invisible panel.
        DetachedFromVisualTree += (_, _) => ClearTrackHover();
        // Runs with no context, so the trees start disabled and the empty-state texts show.
        Update(null, null, null, false);
    }

    /// <summary>
    /// Reports that no track is hovered, if a track was reported before.
    /// </summary>
    internal void ClearTrackHover()
    {
        SetTrackHover(null);
    }

    /// <summary>
    /// Caps the camera expander before each measure pass as well as on resize.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        UpdateCameraSectionHeight(availableSize.Height);
        return base.MeasureOverride(availableSize);
    }

    /// <summary>
    /// Limits the expander to half the given height; non-finite or negative heights, as in an
    /// unconstrained measure, are ignored. Example: a height of 600 gives a cap of 300.
    /// </summary>
    private void UpdateCameraSectionHeight(double height)
    {
        if (double.IsFinite(height) && height >= 0)
        {
            cameraSection.MaxHeight = height / 2;
        }
    }

    /// <summary>
    /// Builds and opens the camera context menu. The context and camera GUID are captured at open
    /// time and each command resolves them again when evaluated, so a command does nothing once the
    /// model is switched, the panel is disabled, or the camera is deleted or disposed while the
    /// menu is open.
    /// </summary>
    private void OpenCameraMenu(SceneCamera? camera)
    {
        PlatformContext? owner = context;
        Guid? cameraId = camera?.UniqueGUID;
        // True while the panel is still enabled for camera commands and shows the same undisposed
        // context as when the menu opened.
        bool IsActive()
        {
            return IsEffectivelyEnabled && cameraCommandsEnabled &&
                   ReferenceEquals(context, owner) && owner is { IsDisposed: false };
        }

        // Looks the camera up again by GUID in the current camera container instead of keeping the
        // instance.
        SceneCamera? ActiveCamera()
        {
            return IsActive() && cameraId.HasValue
                ? owner!.CameraContainer.Cameras.FirstOrDefault(item =>
                    item.UniqueGUID == cameraId.Value && !item.IsDisposed)
                : null;
        }

        // Selects the camera first so the command acts on it, then checks again before running the
        // command because the selection handlers may have changed state.
        void Act(Action action)
        {
            SceneCamera? selected = ActiveCamera();
            if (selected == null)
            {
                return;
            }

            NodeSelected?.Invoke(selected);
            if (ActiveCamera() != null)
            {
                action();
            }
        }

        var menu = new BarMenuFlyout();
        // Adds one menu item bound to a UI command; the command hides the menu before running, and
        // the enabled delegate is also evaluated once here to set the initial state.
        void AddCommand(
            UiCommand command,
            string name,
            Action action,
            Func<bool> enabled)
        {
            var item = new BarMenuItem { Name = name };
            MenuItem nested = AnimationCommandUI.BindMenu(item, command, () =>
            {
                menu.Hide();
                action();
            }, enabled);
            nested.IsEnabled = enabled();
            menu.Items.Add(nested);
        }

        AddCommand(UIAnimationCommands.ShowCamera, "AnimationViewerShowCamera",
            () => Act(() => ShowCameraRequested?.Invoke()), () => ActiveCamera() != null);
        // Copying also needs an animation editor whose node sits directly in an
        // AnimationContainer.
        AddCommand(UIAnimationCommands.CopyCamera, "AnimationViewerCopyCamera",
            () => Act(() => CopyCameraRequested?.Invoke()),
            () => ActiveCamera() != null && playbackEditor?.Node.Parent is AnimationContainer);
        AddCommand(UIAnimationCommands.EditCamera, "AnimationViewerEditCamera",
            () => Act(() => EditCameraRequested?.Invoke()), () => ActiveCamera() != null);
        AddCommand(UIAnimationCommands.DeleteCamera, "AnimationViewerDeleteCamera",
            () => Act(() => DeleteCameraRequested?.Invoke()), () => ActiveCamera() != null);
        menu.Items.Add(new Separator());
        // Undo and redo need no camera, only an active menu and the flags given to the last
        // Update.
        AddCommand(UIAnimationCommands.UndoCamera, "AnimationViewerUndoCamera",
            () => UndoCameraRequested?.Invoke(),
            () => IsActive() && canUndoCamera);
        AddCommand(UIAnimationCommands.RedoCamera, "AnimationViewerRedoCamera",
            () => RedoCameraRequested?.Invoke(),
            () => IsActive() && canRedoCamera);
        AnimationSelectionMenu.Open(cameraSection, menu);
    }

    /// <summary>
    /// Entries with no selection kind are always selectable; others must share a bit with the
    /// editor's selection filter, or with All when there is no editor. Example: when the filter and
    /// the entry's kind have no bit in common, the AND is 0 and the entry is rejected.
    /// </summary>
    private bool CanSelect(Entry entry)
    {
        AnimationSelectionFilter filter = AnimationSelection.KindOf(entry.Node);
        return filter == AnimationSelectionFilter.None ||
               ((playbackEditor?.Selection.Filter ?? AnimationSelectionFilter.All) & filter) != 0;
    }

    /// <summary>
    /// Sets the tree selection without raising user events: updating is set for the duration and
    /// restored to its prior value, so a call from inside Update leaves it set.
    /// </summary>
    private void SetSelectedRows(List<TreeViewItem> selectedRows)
    {
        bool previous = updating;
        updating = true;
        try
        {
            // SelectedItems is replaced only when it is not an observable collection or its rows
            // differ in content or order; an equal list is not assigned again.
            if (AnimationTree.SelectedItems is not INotifyCollectionChanged ||
                !AnimationTree.SelectedItems.OfType<TreeViewItem>().SequenceEqual(selectedRows))
            {
                AnimationTree.SelectedItems =
                    new System.Collections.ObjectModel.ObservableCollection<TreeViewItem>(selectedRows);
            }

            // With exactly one row, SelectedItem is set too, so readers of SelectedItem, such as
            // Update's previous-selection lookup, see it.
            if (selectedRows.Count == 1)
            {
                AnimationTree.SelectedItem = selectedRows[0];
            }
        }
        finally
        {
            updating = previous;
        }
    }

    /// <summary>
    /// Expands the tree so each track touched by the editor's selection is visible, then scrolls
    /// the editor's selected animation node into view.
    /// </summary>
    internal void RevealSelection()
    {
        foreach (IwAnimationTrack track in (playbackEditor?.Selection.SelectedNodes ?? Array.Empty<GraphNode>())
                 .Select(AnimationSelection.TrackOf)
                 .Where(t => t != null)
                 .Distinct())
        {
            // Tracks without a Motion row are skipped.
            if (!rows.TryGetValue(
                    new EntryKey(track.Id, EntryKind.Motion),
                    out TreeViewItem motionRow))
            {
                continue;
            }

            // Walks from the motion row up through each Entry.Parent to the top, expanding every
            // row on the way, the motion row included.
            for (TreeViewItem? ancestor = motionRow;
                 ancestor != null;
                 ancestor = ancestor.Tag is Entry entry &&
                            entry.Parent is EntryKey parent &&
                            rows.TryGetValue(parent, out TreeViewItem parentRow)
                     ? parentRow
                     : null)
            {
                ancestor.IsExpanded = true;
            }

            // Also expands the track's direct children, its channels, so the keyframes and
            // segments under them show.
            foreach (TreeViewItem child in motionRow.Items.OfType<TreeViewItem>())
            {
                child.IsExpanded = true;
            }
        }

        // Takes the first row whose node is the editor's selected animation node; with no selected
        // node or no matching row, nothing scrolls.
        Guid? activeId = playbackEditor?.SelectedAnimationNode?.UniqueGUID;
        TreeViewItem? activeRow = rows.Values.FirstOrDefault(row =>
            row.Tag is Entry entry && entry.Node.UniqueGUID == activeId);
        if (activeRow == null)
        {
            return;
        }

        // Scrolling is posted at Loaded priority so the newly expanded rows are laid out first; it
        // is skipped if a rebuild replaced the row or the editor selected another node in between.
        Dispatcher.UIThread.Post(() =>
        {
            if (activeRow.Tag is Entry entry &&
                rows.TryGetValue(entry.Key, out TreeViewItem row) &&
                ReferenceEquals(row, activeRow) &&
                playbackEditor?.SelectedAnimationNode?.UniqueGUID == activeId)
            {
                activeRow.BringIntoView();
            }
        }, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Turns the track into null when the tree is disabled or the editor cannot hover it, then
    /// raises TrackHovered only when the reported track actually changes.
    /// </summary>
    private void SetTrackHover(IwAnimationTrack? track)
    {
        if (!AnimationTree.IsEnabled || playbackEditor?.CanHoverTrack(track) != true)
        {
            track = null;
        }

        if (ReferenceEquals(hoveredTrack, track))
        {
            return;
        }

        hoveredTrack = track;
        TrackHovered?.Invoke(track);
    }

    /// <summary>
    /// Refreshes a row's selection and hover styling now and again whenever its IsSelected or
    /// IsPointerOver changes.
    /// </summary>
    private void ConfigureRow(TreeViewItem row)
    {
        row.PropertyChanged += (_, e) =>
        {
            if (e.Property == TreeViewItem.IsSelectedProperty ||
                e.Property == InputElement.IsPointerOverProperty)
            {
                ObjectViewerRow.RefreshSelection(row, Resources);
            }
        };
        ObjectViewerRow.RefreshSelection(row, Resources);
    }

    /// <summary>
    /// Applies the application color theme to the panel resources and restyles all animation and
    /// camera rows, but only when the theme differs from the one last applied; Update calls this on
    /// every run, so a theme change shows at the next update.
    /// </summary>
    private void RefreshTheme()
    {
        UIColorThemeType theme = Global.PlatformSettings.ApplicationColorTheme;
        if (appliedTheme == theme)
        {
            return;
        }

        appliedTheme = theme;
        ObjectViewerRow.ApplyColorTheme(Resources, theme);
        foreach (TreeViewItem row in rows.Values.Concat(
                     CameraList.Items.OfType<TreeViewItem>()))
        {
            ObjectViewerRow.RefreshSelection(row, Resources);
        }
    }

    /// <summary>
    /// Builds a camera row tagged with the SceneCamera itself rather than an Entry, which is how
    /// the context-menu and selection handlers recognize camera rows.
    /// </summary>
    private TreeViewItem CreateCameraRow(CameraChoice choice)
    {
        StackPanel header = ObjectViewerRow.Create(
            choice.Node,
            choice.Name,
            visible =>
            {
                // Checkbox changes made while Update sets state are not reported.
                if (!updating)
                {
                    CameraVisibilityChanged?.Invoke(choice.Node, visible);
                }
            },
            out TextBlock label,
            "SceneCameraVisible");
        var row = new TreeViewItem
        {
            Header = header,
            Tag = choice.Node,
            BorderThickness = new Thickness(1)
        };
        ConfigureRow(row);
        ToolTip.SetTip(
            label,
            "Drag onto a timeline time or animation name. Double-click to edit. Right-click for camera actions.");
        // A left press on the label arms a possible drag from that point; a double-click instead
        // cancels the drag, selects the camera and requests editing it.
        label.PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(label).Properties.IsLeftButtonPressed)
            {
                return;
            }

            cameraPress = e;
            cameraPressPoint = e.GetPosition(CameraList);
            dragCamera = choice.Node;
            if (e.ClickCount == 2)
            {
                cameraPress = null;
                NodeSelected?.Invoke(choice.Node);
                EditCameraRequested?.Invoke();
                e.Handled = true;
            }
        };
        // Publishes the camera as the global node under the mouse and repaints all views only when
        // that node changes, so moving within the row repaints once.
        row.PointerMoved += (_, e) =>
        {
            if (!ReferenceEquals(Global.ObjectViewerNodeUnderMouse, choice.Node))
            {
                Global.ObjectViewerNodeUnderMouse = choice.Node;
                Global.RepaintAllViews();
            }
        };
        // Clears the global node only if it is still this camera, so a hover already taken over by
        // another row is left alone.
        row.PointerExited += (_, e) =>
        {
            if (ReferenceEquals(Global.ObjectViewerNodeUnderMouse, choice.Node))
            {
                Global.ObjectViewerNodeUnderMouse = null;
                Global.RepaintAllViews();
            }
        };
        return row;
    }

    /// <summary>
    /// Reports the selected camera row as a node selection unless its camera is disposed.
    /// </summary>
    private void SelectCamera()
    {
        if (CameraList.SelectedItem is TreeViewItem row &&
            row.Tag is SceneCamera camera &&
            !camera.IsDisposed)
        {
            NodeSelected?.Invoke(camera);
        }
    }

    private static TextBlock Heading(string text) =>
        new() { Text = text, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };

    /// <summary>
    /// Empty-state text is not hit-testable, so clicks pass through to the tree it overlays.
    /// </summary>
    private static TextBlock Empty(string text) =>
        new()
        {
            Text = text,
            Margin = new Thickness(0, 5, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            Opacity = .7,
            IsHitTestVisible = false
        };

    /// <summary>
    /// Shows the objects controlled by the selected object tracks. Tracks come from each selected
    /// node through AnimationSelection.TrackOf, so a selected keyframe or segment counts for its
    /// track; only undisposed Objects tracks whose parent is the editor's node are kept, once per
    /// Id.
    /// </summary>
    private void UpdateControlledObjects(
        PlatformContext? current,
        AnimationEditor? editor,
        IReadOnlyList<GraphNode> selectedNodes)
    {
        IwAnimationTrack[] tracks = selectedNodes
            .Select(AnimationSelection.TrackOf)
            .Where(track => track is
            {
                Kind: IwAnimationTrackKind.Objects,
                IsDisposed: false
            } && ReferenceEquals(
                track.Parent,
                editor?.Node))
            .DistinctBy(track => track.Id)
            .ToArray();
        // Object ids are merged across tracks before lookup, so an object shared by two tracks is
        // listed once; ids resolving to nothing, to non-geometric nodes or to disposed nodes drop
        // out, and with no context every lookup yields null. Names sort case-insensitively with
        // the id breaking ties. Example: tracks controlling "Wheel" and "arm", and "arm" again,
        // list "arm" then "Wheel" with a count of 2.
        ControlledObject[] nextObjects = tracks
            .SelectMany(track => track.ObjectIds)
            .Distinct()
            .Select(id => ((GraphNode?)current)?.GetChildByGuid(id))
            .OfType<AbsGeometricObject>()
            .Where(node => !node.IsDisposed)
            .Select(node => new ControlledObject(node.UniqueGUID, node.Name))
            .OrderBy(node => node.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(node => node.Id)
            .ToArray();
        // The name blocks are rebuilt only when the list of id and name pairs changes.
        if (!controlledObjects.SequenceEqual(nextObjects))
        {
            controlledObjects = nextObjects;
            controlledObjectNames.Children.Clear();
            foreach (ControlledObject node in controlledObjects)
            {
                var name = new TextBlock
                {
                    Text = node.Name,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(8, 0, 4, 0)
                };
                name.Bind(
                    TextBlock.ForegroundProperty,
                    new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(
                        "ObjectViewerForegroundBrush"));
                ToolTip.SetTip(name, node.Name);
                controlledObjectNames.Children.Add(name);
            }
        }

        controlledObjectsHeader.Text = $"Controlled objects ({controlledObjects.Length})";
        noControlledObjects.IsVisible = controlledObjects.Length == 0;
        // The section shows whenever a qualifying track is selected, even with no objects, in
        // which case the empty text explains it.
        controlledObjectsSection.IsVisible = current != null && tracks.Length != 0;
    }

    /// <summary>
    /// Refreshes the panel from the given context and editor. The animation rows are rebuilt only
    /// when the computed entries differ; the selection, row states, camera list, headers and
    /// enabled flags are refreshed on every call. A call made while an update is running only
    /// refreshes the theme.
    /// </summary>
    internal void Update(
        PlatformContext? current,
        AnimationEditor? editor,
        SceneCamera? selectedCamera,
        bool cameraEditActive,
        bool canUndo = false,
        bool canRedo = false)
    {
        // The theme check comes before the reentrancy guard, so even a nested call picks up a
        // theme change.
        RefreshTheme();
        if (updating)
        {
            return;
        }

        // Stored before the rows are built, so CanSelect and hover checks during this update use
        // the new editor.
        playbackEditor = editor;
        updating = true;
        try
        {
            bool contextChanged = !ReferenceEquals(context, current);
            // Hover is dropped when the model changes, when camera editing is active, or when the
            // editor can no longer hover the current track.
            if (contextChanged || cameraEditActive ||
                (hoveredTrack != null && editor?.CanHoverTrack(hoveredTrack) != true))
            {
                ClearTrackHover();
            }

            context = current;
            // The previously selected entry is kept only within the same context; it later decides
            // whether the fallback selection is the camera timeline row or the animation row.
            Entry? previousSelection = contextChanged
                ? null
                : (AnimationTree.SelectedItem as TreeViewItem)?.Tag as Entry;

            // Entries are appended in tree order so every parent comes before its children, which
            // the row-building loop depends on.
            var next = new List<Entry>();
            // Adds a track's channels under the given parent, and under each channel its
            // keyframes, each followed by the segments that start at it; segments hang from the
            // channel, not the keyframe, so they appear as siblings right after their keyframe.
            void AddTrackParameters(IwAnimationTrack track, EntryKey parent)
            {
                foreach (IwAnimationChannel channel in track.Channels)
                {
                    var channelKey = new EntryKey(channel.Id, EntryKind.Channel);
                    next.Add(new Entry(
                        EntryKind.Channel,
                        channel,
                        channel.Name,
                        parent));
                    // Segments are grouped by start keyframe so each keyframe finds its own
                    // without a scan; a segment whose start id matches no keyframe of the channel
                    // gets no row.
                    ILookup<Guid, IwAnimationSegment> startingSegments =
                        channel.Segments.ToLookup(segment => segment.StartKeyframeId);
                    foreach (IwAnimationKeyframe keyframe in channel.Keyframes)
                    {
                        EntryKind kind = keyframe is IwCameraKeyframe
                            ? EntryKind.CameraKey
                            : EntryKind.Keyframe;
                        // The time shows with up to two decimals: a time of 1.25 ends the caption
                        // in "- 1.25 s", a time of 3 in "- 3 s".
                        next.Add(new Entry(
                            kind,
                            keyframe,
                            $"{keyframe.Name} - {keyframe.Time:0.##} s",
                            channelKey));
                        foreach (IwAnimationSegment segment in
                                 startingSegments[keyframe.Id])
                        {
                            next.Add(new Entry(
                                EntryKind.Segment,
                                segment,
                                $"Segment - {segment.Start:0.##} to {segment.End:0.##} s",
                                channelKey));
                        }
                    }
                }
            }

            // Each animation yields an Animation row, a camera timeline row under it, the camera
            // track with its parameters under the timeline when there is one, and then each object
            // track with its parameters directly under the animation.
            foreach (IwAnimationSequence animation in current?.AnimationContainer.Animations ??
                                                      Array.Empty<IwAnimationSequence>())
            {
                var animationKey = new EntryKey(animation.UniqueGUID, EntryKind.Animation);
                next.Add(new Entry(EntryKind.Animation, animation, animation.Name, null));

                // Same GUID as the animation row; the Kind keeps the two keys apart.
                var timelineKey = new EntryKey(animation.UniqueGUID, EntryKind.CameraTimeline);
                next.Add(new Entry(
                    EntryKind.CameraTimeline,
                    animation,
                    $"Camera timeline ({animation.CameraKeys.Count} keys)",
                    animationKey));
                IwAnimationTrack? cameraTrack = animation.CameraTrack;
                if (cameraTrack != null)
                {
                    var cameraMotionKey = new EntryKey(cameraTrack.Id, EntryKind.Motion);
                    next.Add(new Entry(
                        EntryKind.Motion,
                        cameraTrack,
                        "Camera track",
                        timelineKey));
                    AddTrackParameters(cameraTrack, cameraMotionKey);
                }

                foreach (IwAnimationTrack track in animation.ObjectTracks)
                {
                    // Example: Start 1, End 2.5 and PlaybackEnd 4 with mirror playback give "1 to
                    // 2.5 s, returns at 4 s"; without mirror playback, "1 to 2.5 s".
                    string range = track.MirrorPlayback
                        ? $"{track.Start:0.##} to {track.End:0.##} s, returns at {track.PlaybackEnd:0.##} s"
                        : $"{track.Start:0.##} to {track.End:0.##} s";
                    next.Add(new Entry(
                        EntryKind.Motion,
                        track,
                        $"{track.Name} - {range}",
                        animationKey));
                    AddTrackParameters(track, new EntryKey(track.Id, EntryKind.Motion));
                }
            }

            // Any difference in kind, node, caption or parent, such as a renamed track or a moved
            // keyframe, rebuilds the whole tree; without a difference the existing rows stay.
            bool changed = contextChanged || !entries.SequenceEqual(next);
            if (changed)
            {
                ClearTrackHover();
                // Expanded keys and all previous keys are remembered so the rebuilt tree restores
                // expansion; after a context change both sets start empty.
                HashSet<EntryKey> expanded = contextChanged
                    ? new HashSet<EntryKey>()
                    : rows.Where(p => p.Value.IsExpanded).Select(p => p.Key).ToHashSet();
                HashSet<EntryKey> known = contextChanged ? new HashSet<EntryKey>() : rows.Keys.ToHashSet();
                AnimationTree.Items.Clear();
                rows.Clear();
                entries = next.ToArray();
                foreach (Entry entry in entries)
                {
                    bool cameraTimeline = entry.Kind == EntryKind.CameraTimeline;
                    // A camera timeline row uses its sequence's camera track, which may be null; a
                    // motion row uses its own track.
                    IwAnimationTrack? track = cameraTimeline
                        ? ((IwAnimationSequence)entry.Node).CameraTrack
                        : entry.Node as IwAnimationTrack;
                    // Timeline and track rows get a visibility checkbox and hover handling;
                    // channel, keyframe and segment rows do not.
                    bool header = cameraTimeline || track != null;
                    StackPanel itemHeader = ObjectViewerRow.Create(
                        track ?? entry.Node,
                        entry.Caption,
                        header
                            ? visible =>
                            {
                                if (!updating && track != null)
                                {
                                    TrackVisibilityChanged?.Invoke(track, visible);
                                }
                            }
                            : null,
                        out TextBlock headerLabel,
                        "AnimationTrackVisible",
                        cameraTimeline || track?.Kind == IwAnimationTrackKind.Camera);
                    if (header)
                    {
                        // Single throws unless a header built with a visibility callback holds
                        // exactly one CheckBox.
                        CheckBox visibility = itemHeader.Children
                            .OfType<CheckBox>()
                            .Single();
                        // With no camera track, the timeline checkbox stays unchecked and
                        // disabled.
                        visibility.IsEnabled = track != null;
                        visibility.IsChecked = track?.IsNodeVisible ?? false;
                        ToolTip.SetTip(
                            visibility,
                            "Show or hide this track in the Animation bar and viewport. Does not mute its motion or hide its objects.");
                        // Entering or moving over the header reports its track as hovered; leaving
                        // clears the hover only if this track is still the hovered one.
                        itemHeader.PointerEntered += (_, _) => SetTrackHover(track);
                        itemHeader.PointerMoved += (_, _) => SetTrackHover(track);
                        itemHeader.PointerExited += (_, _) =>
                        {
                            if (ReferenceEquals(hoveredTrack, track))
                            {
                                ClearTrackHover();
                            }
                        };
                    }

                    // A row reopens expanded if it was expanded before the rebuild; an animation
                    // row new to the tree also opens when it is the editor's animation, so loading
                    // a model shows the active animation's contents.
                    var item = new TreeViewItem
                    {
                        Header = itemHeader,
                        Tag = entry,
                        BorderThickness = new Thickness(1),
                        IsExpanded = expanded.Contains(entry.Key) ||
                                     (!known.Contains(entry.Key) && entry.Kind == EntryKind.Animation &&
                                      ReferenceEquals(entry.Node, editor?.Node))
                    };
                    ConfigureRow(item);
                    // Double-clicking a keyframe row opens the keyframe editor, but only for a
                    // keyframe found by Id in the editor's current selection, so a keyframe
                    // outside the selection is not edited.
                    if (entry.Node is IwAnimationKeyframe key)
                    {
                        ToolTip.SetTip(
                            itemHeader,
                            "Select this keyframe in the animation editor. Double-click to edit its properties.");
                        Guid keyId = key.Id;
                        itemHeader.PointerPressed += (_, e) =>
                        {
                            if (updating ||
                                !AnimationTree.IsEnabled ||
                                e.ClickCount != 2 ||
                                e.KeyModifiers != KeyModifiers.None ||
                                !e.GetCurrentPoint(itemHeader).Properties.IsLeftButtonPressed)
                            {
                                return;
                            }

                            IwAnimationKeyframe? selectedKey = playbackEditor?.Selection.Nodes
                                .OfType<IwAnimationKeyframe>()
                                .FirstOrDefault(k => k.Id == keyId);
                            if (selectedKey != null)
                            {
                                playbackEditor!.EditKeyframe(selectedKey);
                            }

                            e.Handled = true;
                        };
                    }

                    // Segment rows behave the same way and also require that the entry passes the
                    // selection filter.
                    if (entry.Node is IwAnimationSegment segment)
                    {
                        ToolTip.SetTip(
                            itemHeader,
                            "Select this segment to show its properties. Double-click for the segment editor.");
                        Guid segmentId = segment.Id;
                        itemHeader.PointerPressed += (_, e) =>
                        {
                            if (updating ||
                                !AnimationTree.IsEnabled ||
                                e.ClickCount != 2 ||
                                e.KeyModifiers != KeyModifiers.None ||
                                !e.GetCurrentPoint(itemHeader).Properties.IsLeftButtonPressed)
                            {
                                return;
                            }

                            IwAnimationSegment? selectedSegment =
                                playbackEditor?.Selection.Nodes
                                    .OfType<IwAnimationSegment>()
                                    .FirstOrDefault(s => s.Id == segmentId);
                            if (selectedSegment != null && CanSelect(entry))
                            {
                                playbackEditor!.EditSegment(selectedSegment);
                            }

                            e.Handled = true;
                        };
                    }

                    if (header)
                    {
                        // The menu resolves the track through its owning sequence: for a timeline
                        // row that is the row's node, for a motion row the track's parent.
                        IwAnimationSequence ownerSequence = cameraTimeline
                            ? (IwAnimationSequence)entry.Node
                            : (IwAnimationSequence)track!.Parent;
                        Guid? trackId = track?.Id;
                        // Resolves the track again at use time, by Id among the sequence's tracks
                        // for a motion row or as the sequence's current camera track for a
                        // timeline row, so menu actions act on nothing once the track is gone.
                        IwAnimationTrack? TargetTrack()
                        {
                            return !cameraTimeline
                                ? ownerSequence.Tracks.FirstOrDefault(t => t.Id == trackId)
                                : ownerSequence.CameraTrack;
                        }

                        // Object tracks open their Animate Objects editor on a double-click,
                        // unless the click hit the visibility checkbox or the entry is filtered
                        // out.
                        if (track?.Kind == IwAnimationTrackKind.Objects)
                        {
                            ToolTip.SetTip(
                                itemHeader,
                                "Double-click to edit this track's Animate Objects properties.");
                            itemHeader.PointerPressed += (_, e) =>
                            {
                                if (updating ||
                                    !AnimationTree.IsEnabled ||
                                    !CanSelect(entry) ||
                                    e.ClickCount != 2 ||
                                    e.KeyModifiers != KeyModifiers.None ||
                                    !e.GetCurrentPoint(itemHeader).Properties.IsLeftButtonPressed)
                                {
                                    return;
                                }

                                if (e.Source is Visual source &&
                                    source.GetVisualAncestors().Prepend(source)
                                        .Any(v => v is CheckBox))
                                {
                                    return;
                                }

                                IwAnimationTrack? affected = TargetTrack();
                                if (affected != null)
                                {
                                    ObjectTrackEditRequested?.Invoke(affected);
                                }

                                e.Handled = true;
                            };
                        }

                        // Builds the track context menu from delegates that each call TargetTrack
                        // when used, so the menu follows later changes to the sequence.
                        item.ContextFlyout = AnimationSelectionMenu.Create(
                            () => playbackEditor,
                            AnimationTrackMenu.Items(
                                TargetTrack,
                                () =>
                                {
                                    // The playback state is the editor's view when the owner
                                    // sequence is the one being edited, and the track's own
                                    // Enabled flag otherwise.
                                    IwAnimationTrack? affected = TargetTrack();
                                    if (playbackEditor?.Sequence != ownerSequence)
                                    {
                                        return affected?.Enabled == true;
                                    }

                                    return affected != null && playbackEditor.IsTrackActive(affected);
                                },
                                enabled =>
                                {
                                    IwAnimationTrack? affected = TargetTrack();
                                    if (affected != null)
                                    {
                                        TrackPlaybackChanged?.Invoke(affected, enabled);
                                    }
                                },
                                visible =>
                                {
                                    IwAnimationTrack? affected = TargetTrack();
                                    if (affected != null)
                                    {
                                        TrackVisibilityChanged?.Invoke(affected, visible);
                                    }
                                },
                                () =>
                                {
                                    IwAnimationTrack? affected = TargetTrack();
                                    if (affected != null)
                                    {
                                        DeleteTrackRequested?.Invoke(affected);
                                    }
                                },
                                cameraTimeline ? "Camera" : "Track",
                                copy =>
                                {
                                    IwAnimationTrack? affected = TargetTrack();
                                    if (affected != null)
                                    {
                                        MotionAssignmentRequested?.Invoke(affected, copy);
                                    }
                                },
                                () => AnimationTree.IsEnabled &&
                                      (playbackEditor == null || AnimationEditCommand.CanEdit(playbackEditor)),
                                () =>
                                {
                                    IwAnimationTrack? affected = TargetTrack();
                                    RepeatTrackWindow.Open(playbackEditor, affected);
                                },
                                null,
                                () =>
                                {
                                    IwAnimationTrack? affected = TargetTrack();
                                    playbackEditor?.InsertTrackKey(affected, playbackEditor.Time);
                                },
                                () =>
                                {
                                    IwAnimationTrack? affected = TargetTrack();
                                    return playbackEditor?.CanInsertTrackKey(affected, playbackEditor.Time) == true;
                                }),
                            () => AnimationTree.IsEnabled,
                            () => TargetTrack());
                    }

                    // Animation rows get a fixed hint; every other row shows its caption as the
                    // tooltip.
                    ToolTip.SetTip(
                        item,
                        entry.Kind == EntryKind.Animation
                            ? "Select this animation. Expand it to choose a timeline."
                            : entry.Caption);
                    // Animation and camera timeline rows accept scene cameras dragged from the
                    // camera list.
                    if (entry.Kind is EntryKind.Animation or EntryKind.CameraTimeline)
                    {
                        DragDrop.SetAllowDrop(item, true);
                        item.AddHandler(
                            DragDrop.DragOverEvent,
                            (_, e) =>
                            {
                                // Copy is offered only while the tree is enabled and the dragged
                                // camera's grandparent is the same node as this animation's
                                // grandparent.
                                e.DragEffects = AnimationTree.IsEnabled &&
                                                 SceneCameraDrag.Resolve(e.DataTransfer) is SceneCamera dragged &&
                                                 dragged.Parent?.Parent ==
                                                 entry.Node.Parent?.Parent
                                    ? DragDropEffects.Copy
                                    : DragDropEffects.None;
                                e.Handled = true;
                            },
                            RoutingStrategies.Direct | RoutingStrategies.Bubble,
                            handledEventsToo: false);
                        item.AddHandler(
                            DragDrop.DropEvent,
                            (_, e) =>
                            {
                                // The drop repeats the drag-over check before raising
                                // CameraDropped with the row's node, which is the animation
                                // sequence for both row kinds.
                                SceneCamera? camera = SceneCameraDrag.Resolve(e.DataTransfer);
                                bool accepted = AnimationTree.IsEnabled &&
                                                 camera != null &&
                                                 camera.Parent?.Parent ==
                                                 entry.Node.Parent?.Parent;
                                if (accepted)
                                {
                                    CameraDropped?.Invoke(camera!, (IwAnimationSequence)entry.Node);
                                }

                                e.DragEffects = accepted
                                    ? DragDropEffects.Copy
                                    : DragDropEffects.None;
                                e.Handled = true;
                            },
                            RoutingStrategies.Direct | RoutingStrategies.Bubble,
                            handledEventsToo: false);
                    }

                    // The parent row is looked up by key and must already exist, which the
                    // parent-first order of entries provides; a repeated key would make Add throw.
                    rows.Add(entry.Key, item);
                    if (entry.Parent is EntryKey parent)
                    {
                        rows[parent].Items.Add(item);
                    }
                    else
                    {
                        AnimationTree.Items.Add(item);
                    }
                }
            }

            // The selection is synced on every update, rebuilt or not.
            IReadOnlyList<GraphNode> selectedNodes =
                editor?.Selection.SelectedNodes ?? Array.Empty<GraphNode>();
            UpdateControlledObjects(current, editor, selectedNodes);
            var selectedIds = selectedNodes.Select(n => n.UniqueGUID).ToHashSet();
            // Rows match the editor selection by node GUID, so an animation in the selection marks
            // both its Animation row and its camera timeline row.
            List<TreeViewItem> selectedRows = rows.Values
                .Where(row => row.Tag is Entry entry && selectedIds.Contains(entry.Node.UniqueGUID))
                .ToList();
            // With nothing matched, the row the user is activating stays selected; otherwise the
            // editor's node is selected, as its camera timeline row if that row was selected
            // before for the same node, and as its animation row otherwise. Example: the user
            // picked the camera timeline of A, the editor's node is A and its selection is empty,
            // so the timeline row of A stays selected.
            if (selectedRows.Count == 0)
            {
                EntryKind contextKind = previousSelection?.Kind == EntryKind.CameraTimeline &&
                                        ReferenceEquals(previousSelection.Node, editor?.Node)
                    ? EntryKind.CameraTimeline
                    : EntryKind.Animation;
                EntryKey? contextKey = activatingEntry ??
                                       (editor != null
                                           ? new EntryKey(editor.Node.UniqueGUID, contextKind)
                                           : null);
                if (contextKey is EntryKey activeKey && rows.TryGetValue(activeKey, out TreeViewItem timelineRow))
                {
                    selectedRows.Add(timelineRow);
                }
            }

            SetSelectedRows(selectedRows);

            // Row states are recomputed on every update, so filter, visibility and activity
            // changes show without a rebuild.
            foreach (TreeViewItem row in rows.Values)
            {
                if (row.Tag is not Entry entry)
                {
                    continue;
                }

                // Rows with children stay enabled so their expander remains usable.
                row.IsEnabled = CanSelect(entry) || row.Items.Count > 0;
                // Only selectable rows take keyboard focus.
                row.Focusable = CanSelect(entry);

                // The track governing a row is the camera track for a timeline row and
                // AnimationSelection.TrackOf its node otherwise.
                IwAnimationTrack? effectiveTrack = entry.Kind == EntryKind.CameraTimeline
                    ? ((IwAnimationSequence)entry.Node).CameraTrack
                    : AnimationSelection.TrackOf(entry.Node);
                GraphNode effectiveNode = entry.Kind == EntryKind.CameraTimeline
                    ? effectiveTrack ?? entry.Node
                    : entry.Node;
                // Hidden nodes are drawn at 45% opacity.
                row.Opacity = AnimationSelection.IsVisible(effectiveNode) ? 1 : .45;

                // Labels are grayed when their track is inactive: for tracks of the editor's
                // sequence the editor decides, for other sequences the track's Enabled flag does;
                // rows without a track stay normal.
                bool editableTrack =
                    effectiveTrack == null ||
                    (ReferenceEquals(
                        effectiveTrack.Parent,
                        editor?.Sequence)
                        ? editor?.IsTrackActive(effectiveTrack) == true
                        : effectiveTrack.Enabled);
                if (row.Header is StackPanel rowHeader)
                {
                    foreach (TextBlock label in rowHeader.Children
                                 .OfType<TextBlock>())
                    {
                        if (editableTrack)
                        {
                            // Clearing the local value returns the label to its inherited or
                            // styled foreground.
                            label.ClearValue(TextBlock.ForegroundProperty);
                        }
                        else
                        {
                            label.Foreground = Brushes.Gray;
                        }
                    }
                }

                // Checkbox states are refreshed here too, because a visibility change alters no
                // caption and so triggers no rebuild; updating is set, so the visibility callbacks
                // stay silent.
                if ((entry.Node is IwAnimationTrack || entry.Kind == EntryKind.CameraTimeline) &&
                    row.Header is StackPanel visibilityHeader)
                {
                    foreach (CheckBox checkBox in visibilityHeader.Children
                                 .OfType<CheckBox>())
                    {
                        checkBox.IsEnabled = effectiveTrack != null;
                        checkBox.IsChecked = effectiveTrack?.IsNodeVisible ?? false;
                    }
                }
            }

            PlatformContext? owner = current;
            SceneCamera? nextSelection = selectedCamera;
            // Camera snapshots include name and visibility, so those changes rebuild the list as
            // well.
            var nextCameras = owner?.CameraContainer.Cameras
                .Select(c => new CameraChoice(c, c.Name, c.IsNodeVisible))
                .ToArray() ?? Array.Empty<CameraChoice>();
            if (contextChanged || !cameras.SequenceEqual(nextCameras))
            {
                // A camera counts as added when no previous snapshot holds the same instance.
                // Example: going from [A] to [A, B] gives true and expands the section; going from
                // [A, B] to [A] leaves the expansion as the user set it.
                bool addedCamera = nextCameras.Any(nextCamera => cameras.All(previous =>
                    !ReferenceEquals(previous.Node, nextCamera.Node)));
                cameras = nextCameras;
                CameraList.Items.Clear();
                foreach (CameraChoice choice in cameras)
                {
                    CameraList.Items.Add(CreateCameraRow(choice));
                }

                // The expander opens on a new context or an added camera and closes when the list
                // becomes empty.
                if (contextChanged || addedCamera || cameras.Length == 0)
                {
                    cameraSection.IsExpanded = cameras.Length != 0;
                }
            }

            // The camera selection always follows selectedCamera; a camera missing from the list
            // clears it.
            TreeViewItem? selectedCameraRow = CameraList.Items.OfType<TreeViewItem>()
                .FirstOrDefault(row => ReferenceEquals(row.Tag, nextSelection));
            CameraList.SelectedItem = selectedCameraRow;
            int animationCount = current?.AnimationContainer.Animations.Count ?? 0;
            animationHeader.Text = $"Animations ({animationCount})";
            cameraHeader.Text = $"Scene cameras ({cameras.Length})";
            noAnimations.Text = current == null
                ? "Open a model to browse animations."
                : "No animations. Use New Animation in the Animate ribbon to create one.";
            noAnimations.IsVisible = animationCount == 0;
            noCameras.IsVisible = cameras.Length == 0;
            TreeView tree = AnimationTree;
            // The trees and the camera commands are enabled only with a loaded context and no
            // camera edit in progress.
            CameraList.IsEnabled = cameraCommandsEnabled =
                tree.IsEnabled = current != null && !cameraEditActive;
            // Stored for the undo and redo items of the camera menu.
            canUndoCamera = canUndo;
            canRedoCamera = canRedo;
        }
        finally
        {
            // Cleared rather than restored, because the guard at the top means it was false on
            // entry.
            updating = false;
        }
    }
}
