/*
 * Hosts the animation editing UI for whichever document is open: a timeline bar in a bottom dock
 * window, a browser viewer, a mode panel, and the overlays and controllers that drive viewport
 * cameras and object motion. EnsureContext compares the cached context with Global.OpenContext
 * and, when they differ or the active sequence moved, calls Bind, which tears down every
 * controller and subscription of the old editor and builds a fresh set around the new one. Editors
 * are cached per sequence and camera libraries per camera container in weak tables, so switching
 * back reuses their state. Entering animation work pushes an AnimationEditingCommandMode, and each
 * sub-command is held in a field; CommandActive, derived from those fields, gates most handlers. A
 * 250 ms timer and several coalesced UI-thread posts keep overlays and the viewer refreshed while
 * a pane is open.
 */
using Teltazo.AvaloniaUI;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Animation;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SubCommands;
using ActiproSoftware.UI.Avalonia.Controls.Docking;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Teltazo.PelsaVia.Animation;
namespace Teltazo.Cyborg3D.Animation;

// The editor is owned by its document. The workspace deliberately reacts only when the active
// context changes, so opening the timeline after a reload cannot recreate a sequence.
internal sealed class AnimationWorkspace : IDisposable
{
    /// <summary>
    /// Weak table keyed by sequence: GetValue creates an editor on first access and returns the
    /// same one afterwards, so tracks, selection and undo state survive switching away and back. An
    /// entry lives only while its sequence object is reachable.
    /// </summary>
    private readonly ConditionalWeakTable<IwAnimationSequence, AnimationEditor> sessions = new();
    /// <summary>
    /// One SceneCameraLibrary per camera container, shared by every editor bound in that context,
    /// so camera selection and camera undo history are kept across animation switches.
    /// </summary>
    private readonly ConditionalWeakTable<CameraContainer, SceneCameraLibrary> cameraSessions = new();
    private readonly DockSite site;
    private readonly EditPanel commands;
    private readonly AnimationDockWindow window;
    private readonly AnimationViewer viewer;
    /// <summary>
    /// Polls every 250 ms. Show, WindowChanged and ViewerChanged start it, and it is stopped only
    /// once both the timeline window and the viewer are closed.
    /// </summary>
    private readonly DispatcherTimer contextTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// Context the current editor was bound for. It is compared by reference with
    /// Global.OpenContext to detect document switches.
    /// </summary>
    private PlatformContext? context;
    /// <summary>
    /// The constructor binds a placeholder editor, so later code dereferences this field without
    /// null checks.
    /// </summary>
    private AnimationEditor editor;
    /// <summary>
    /// The pushed top-level animation mode. It is null whenever animation editing is not active,
    /// and EditingModeEnded clears it.
    /// </summary>
    private AnimationEditingCommandMode? editingMode;
    /// <summary>
    /// True only while EditingModeEnded closes panes, so EnterEditingMode refuses to re-enter and
    /// WindowChanged skips its EndEditing path during that teardown.
    /// </summary>
    private bool leavingMode;
    internal bool EditingModeActive => editingMode?.Active == true;

    /// <summary>
    /// Returns true at once if the mode is already active. Otherwise it pushes a new mode only when
    /// this workspace is live, bound to the open document, the scene has objects, and the command
    /// stack holds just the base selection mode with no object being edited. For example, with a
    /// modeling command on top the stack count is 2, so the user gets a status message and false.
    /// </summary>
    private bool EnterEditingMode()
    {
        if (EditingModeActive) return true;
        // A null or disposed context, or a teardown in progress, rejects silently without a status
        // message.
        if (disposed || leavingMode || context is null || context.IsDisposed)
            return false;
        if (!ReferenceEquals(context, Global.OpenContext) || !AnimationCommandUI.SceneHasObjects)
            return false;
        CommandModeController controller = context.CMController;
        // Exactly one entry on the stack, and that entry being the top-level selection mode, is
        // the only state from which animation mode is pushed.
        if (controller.CommandStackCount != 1 || controller.CurrentCommandMode is not VPGATopLevelSelectionCmdMode
            || Global.CurrentEditingObject is not null)
        {
            editor.SetStatus("Finish the current modeling command before entering Animation.");
            return false;
        }

        // The first callback reads the editor field at call time, so the mode keeps following the
        // editor after a rebind. The second shows the mode panel and refreshes it.
        editingMode = AnimationEditingCommandMode.Create(
            context,
            () => editor,
            () =>
            {
                commands.SetAnimationModePanelVisible(true);
                modePanel?.Refresh();
            });
        // Subscribed before the push so any later end of the mode, from any caller, runs
        // EditingModeEnded.
        editingMode.Ended += EditingModeEnded;
        commands.AnimationExpander.IsExpanded = true;
        controller.PushCommandMode(editingMode);
        return true;
    }

    // The tool's close methods raise Ended synchronously. Clearing the reference first prevents
    // the handoff into ObjectMode from closing this still-running mode a second time.
    private void EditingModeEnded()
    {
        // Unsubscribe and clear the field before closing anything. The closes below can trigger
        // handlers that test EditingModeActive, and those must already see the mode as gone.
        if (editingMode != null) editingMode.Ended -= EditingModeEnded;
        editingMode = null;
        // Set for the whole teardown and reset in finally, so an exception in any close call
        // cannot leave the workspace unable to re-enter the mode.
        leavingMode = true;
        try
        {
            // Playback, hover highlights, camera path inspection and the curve editor are all tied
            // to the mode, so each is cleared before the panes close.
            bar?.Pause();
            viewer.Browser.ClearTrackHover();
            editor?.Hover(null, null);
            editor?.InspectCameraPath(false);
            fCurveWindow?.Close();
            commands.SetAnimationModePanelVisible(false);
            window.Close();
        }
        finally
        {
            leavingMode = false;
        }
        // Listeners are told only when the ended mode belonged to the document that is still open
        // and the workspace has not been disposed.
        if (!disposed && ReferenceEquals(context, Global.OpenContext)) AnimationsChanged?.Invoke();
    }

    /// <summary>
    /// Timeline control used as the dock window's content. Every BindCore disposes it and creates a
    /// new one for the new editor.
    /// </summary>
    private AnimationBar? bar;
    private FCurveEditorWindow? fCurveWindow;
    private AnimationModePanel? modePanel;
    private CameraAnimationController? cameraController;
    private ObjectAnimationController? objectAnimation;
    private CameraPathOverlay? cameraPathOverlay;
    private AnimationPathOverlay? objectPathOverlay;
    private AnimationKeyframeController? keyframeController;
    private CameraSpatialController? cameraSpatial;
    private SceneCameraTools? sceneCameraTools;
    private SceneCameraLibrary? cameraLibrary;
    private SceneCameraOverlay? sceneCameraOverlay;
    private CreateCameraCommandMode? cameraCommand;
    private NewAnimationCommandMode? animationCommand;
    private AnimationLibraryPanel? library;
    private readonly ObjectViewer? objectViewer;
    private bool disposed;
    /// <summary>
    /// The next four flags coalesce posted UI-thread work, so a burst of events produces at most
    /// one queued refresh, reveal or repaint.
    /// </summary>
    private bool viewerRefreshQueued;
    private bool viewerSelectionQueued;
    private bool hoverRepaintQueued;
    /// <summary>
    /// True while Bind runs. Editor returns null, EnsureContext returns false, and several Ended
    /// handlers return early during that time, which blocks reentrant rebinding.
    /// </summary>
    private bool binding;
    /// <summary>
    /// Set between BeginLayoutRestore and EndLayoutRestore, so window open/close changes made by
    /// layout loading are not written back to the document.
    /// </summary>
    private bool restoringLayout;
    /// <summary>
    /// While true, WindowChanged does not copy the window's IsOpen into the document's
    /// IsTimelineOpen flag. Callers save and restore the prior value so nested suppression holds.
    /// </summary>
    private bool suppressTimelineState;
    private bool contextRestoreQueued;
    internal NewAnimationCommandMode? AnimationCommand => animationCommand;
    private AddToTrackCommandMode? explodeCommand;
    private EditTracksCommandMode? multiTrackCommand;
    internal event Action? OpenRequested;
    internal event Action? AnimationsChanged;
    private MotionAssignmentWindow? assignmentWindow;
    private AddToTrackCommandMode? addToTrackCommand;
    private AddToTrackCommandMode? rotateObjectCommand;
    private SpatialMirrorCommandMode? spatialMirrorWindow;
    private WalkAroundWindow? walkAroundWindow;
    /// <summary>
    /// Track ids still to be processed in a multi-track add-to-track batch. StartAddToTracks
    /// replaces the queue object for each batch, and a posted continuation compares by reference to
    /// notice that a newer batch has started.
    /// </summary>
    private Queue<Guid> pendingMembershipTracks = new();
    /// <summary>
    /// True while any authoring command or modal window field is set, or while object animation is
    /// in direct editing. Each sub-command's Ended handler clears its field, which is what ends
    /// this state.
    /// </summary>
    private bool OtherCommandActive => rotateObjectCommand is not null || explodeCommand is not null || cameraCommand is not null
        || animationCommand is not null || multiTrackCommand is not null || addToTrackCommand is not null
        || (objectAnimation?.Editing ?? false) || assignmentWindow is not null || spatialMirrorWindow is not null
        || walkAroundWindow is not null;
    /// <summary>
    /// Adds direct keyframe property editing. That state is kept out of OtherCommandActive so the
    /// keyframe controller's own enable predicate does not switch itself off.
    /// </summary>
    private bool CommandActive => OtherCommandActive || keyframeController?.Mode?.EditingProperties == true;
    internal CreateCameraCommandMode? CameraCommand => cameraCommand;
    /// <summary>
    /// Empty when no document is bound.
    /// </summary>
    internal IReadOnlyList<IwAnimationSequence> Animations => context?.AnimationContainer.Animations ?? Array.Empty<IwAnimationSequence>();
    internal AnimationDockWindow Window => window;
    internal AnimationViewer Viewer => viewer;

    /// <summary>
    /// External entry point to the bound editor. It is null during binding, while a command runs,
    /// when the scene has no objects, or when the editor holds a placeholder sequence that is not
    /// in the document's AnimationContainer.
    /// </summary>
    internal AnimationEditor? Editor
    {
        get
        {
            if (binding) return null;
            // Calling EnsureContext here means every read of Editor can rebind to the current
            // document first.
            EnsureContext();
            return CommandActive || !AnimationCommandUI.SceneHasObjects
                || editor.Node.Parent is not AnimationContainer
                ? null : editor;
        }
    }
    /// <summary>
    /// bar is non-null whenever Editor is, because every Bind creates a new bar.
    /// </summary>
    internal void PreviewTiming()
    {
        if (!CommandActive && Editor is not null) bar!.TogglePlay();
    }
    /// <summary>
    /// Starts a viewport preview of the current sequence, with the owning window passed in when the
    /// top level is a Window.
    /// </summary>
    internal void PreviewVideo()
    {
        if (CommandActive) return;
        AnimationEditor? current = Editor;
        if (current is not null)
            ViewportAnimationPreview.Start(context!, current.Sequence, current.FollowCamera, TopLevel.GetTopLevel(commands) as Window);
    }

    /// <summary>
    /// Closes both panes. Leaving the editing mode goes through WindowChanged when the timeline's
    /// IsOpen changes.
    /// </summary>
    internal void Hide()
    {
        viewer.Close();
        window.Close();
    }

    /// <summary>
    /// Ignored while a command is running, so the user first has to accept or cancel it. Otherwise
    /// it stops playback and interactive controllers, clears hover highlights, and then closes the
    /// editing mode and the window.
    /// </summary>
    internal void EndEditing()
    {
        if (CommandActive) return;
        bar?.Pause();
        keyframeController?.Stop();
        cameraSpatial?.Stop();
        viewer.Browser.ClearTrackHover();
        editor?.Hover(null, null);
        // Closing the mode raises Ended, and EditingModeEnded then performs the rest of the
        // teardown.
        editingMode?.Close();
        window.Close();
    }

    /// <summary>
    /// Keeps a single curve editor window. Its Closed handler clears the field, so the next call
    /// creates a fresh one bound to whatever editor is current then.
    /// </summary>
    private void ShowFCurves()
    {
        if (CommandActive || !EnsureContext() || editor.Node.Parent is not AnimationContainer) return;
        if (fCurveWindow is null)
        {
            fCurveWindow = new FCurveEditorWindow(editor);
            fCurveWindow.Closed += (_, _) => fCurveWindow = null;
        }
        // The window is shown owned by the application window when one is found, otherwise
        // unowned. Activate runs in either case to bring it forward.
        if (!fCurveWindow.IsVisible)
        {
            ApplicationWindow? owner = TopLevel.GetTopLevel(commands) as ApplicationWindow;
            if (owner is null) fCurveWindow.Show();
            else fCurveWindow.Show(owner);
        }
        fCurveWindow.Activate();
    }

    internal void RenderCurrentAnimation()
    {
        if (CommandActive || !EnsureContext() || editor.Node.Parent is not AnimationContainer) return;
        // The Render Animation dialog owns playback while it is modal. Preview the selected
        // keyframe time, then leave the main Timeline where it was when Cancel is chosen.
        double previousTime = editor.Time;
        // The first callback seeks the timeline to each previewed time. The second puts the
        // playhead back at the time captured before the dialog opened, for example 3.5 s if it
        // started there.
        UIAnimationRenderCommands.Show(editor.Sequence, TopLevel.GetTopLevel(commands) as ApplicationWindow,
            time => editor.Seek(time, false), () => editor.Seek(previousTime, false), previousTime);
    }

    /// <summary>
    /// Wiring order matters. The panes are created and closed before the timer and Bind, because
    /// Bind and the timer handler read their IsOpen state and set their content.
    /// </summary>
    public AnimationWorkspace(DockSite site, EditPanel commands)
    {
        this.site = site;
        this.commands = commands;
        // The object viewer is optional. Its animation events are hooked only when the UI callback
        // exposes one.
        objectViewer = GlobalCore.UICallback?.ObjectViewerWindow as ObjectViewer;
        if (objectViewer is not null)
        {
            objectViewer.AnimationNodeSelected += EditGraphNode;
            objectViewer.AnimationTrackHovered += HoverObjectViewerTrack;
            objectViewer.AnimationTrackEditRequested += EditObjectTrack;
        }
        // Docking before closing gives the window a place in the dock site. Show re-docks only
        // when it later ends up as a document or without a parent container.
        window = new AnimationDockWindow(site);
        window.Dock(site, Dock.Bottom);
        window.Close();
        // Both panes report IsOpen changes through PropertyChanged, and the two handlers filter on
        // that property name.
        window.PropertyChanged += WindowChanged;
        viewer = new AnimationViewer(site);
        viewer.Close();
        viewer.PropertyChanged += ViewerChanged;
        viewer.Browser.NodeSelected += SelectViewerNode;
        viewer.Browser.AnimationNodesSelected += SelectAnimationViewerNodes;
        viewer.Browser.DeleteAnimationSelectionRequested += DeleteAnimationSelection;
        viewer.Browser.CameraTimelineSelected += SelectCameraTimeline;
        viewer.Browser.CopyCameraRequested += CopyViewerCamera;
        viewer.Browser.ShowCameraRequested += ShowViewerCamera;
        viewer.Browser.EditCameraRequested += EditViewerCamera;
        viewer.Browser.DeleteCameraRequested += DeleteViewerCamera;
        viewer.Browser.UndoCameraRequested += UndoViewerCamera;
        viewer.Browser.RedoCameraRequested += RedoViewerCamera;
        viewer.Browser.CameraVisibilityChanged += SetCameraVisibility;
        viewer.Browser.TrackVisibilityChanged += SetTrackVisibility;
        viewer.Browser.TrackPlaybackChanged += SetTrackPlayback;
        viewer.Browser.DeleteTrackRequested += DeleteViewerTrack;
        viewer.Browser.ObjectTrackEditRequested += EditObjectTrack;
        viewer.Browser.TrackHovered += HoverViewerTrack;
        viewer.Browser.MotionAssignmentRequested += AssignViewerMotion;
        viewer.Browser.CameraDropped += DropViewerCamera;
        // While a sequence plays with scene objects present, the tick stops after EnsureContext so
        // playback does not pay for overlay and viewer refreshes. If the scene lost its objects,
        // playback is paused and the refresh continues.
        contextTimer.Tick += (_, _) =>
        {
            EnsureContext();
            if (editor?.IsPlaying == true)
            {
                if (AnimationCommandUI.SceneHasObjects) return;
                bar?.Pause();
            }
            // The single | evaluates both overlay refreshes even when the first one reports a
            // change, and the views are repainted once if either changed.
            if ((objectPathOverlay?.RefreshAuthoredPaths() == true
                | (cameraPathOverlay?.RefreshAuthoredPaths() == true)))
                Global.RepaintAllViews();
            sceneCameraTools?.Refresh();
            modePanel?.Refresh();
            commands.ApplyAnimationModePanelVisibility(false);
            RefreshViewer();
            AnimationsChanged?.Invoke();
        };
        // A placeholder editor with no document keeps editor non-null before any context is known.
        Bind(new AnimationEditor());
        // Document switches only queue a restore. The queued restore runs after layout at Loaded
        // priority, and the constructor queues one immediately for the document already open.
        Global.OpenContextChanged += QueueContextRestore;
        QueueContextRestore();
    }
    /// <summary>
    /// Paired with EndLayoutRestore, which clears the flag and then applies the document's timeline
    /// state once.
    /// </summary>
    internal void BeginLayoutRestore() => restoringLayout = true;

    internal void EndLayoutRestore()
    {
        restoringLayout = false;
        EnsureContext();
        RestoreTimelineState();
    }

    /// <summary>
    /// Coalesces repeated context-change notifications into one posted restore. The flag is reset
    /// in finally so a throwing restore does not block future ones.
    /// </summary>
    private void QueueContextRestore()
    {
        if (disposed || contextRestoreQueued) return;
        contextRestoreQueued = true;
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                if (disposed) return;
                EnsureContext();
                RestoreTimelineState();
            }
            finally { contextRestoreQueued = false; }
        }, DispatcherPriority.Loaded);
    }

    // A persisted IsTimelineOpen value is applied after the adapter constructor while a different
    // document may already own the dock. Restore the visible state for whichever context is active.
    private void RestoreTimelineState()
    {
        // A layout restore in progress defers this until EndLayoutRestore calls it again.
        if (disposed || restoringLayout) return;
        bool prior = suppressTimelineState;
        suppressTimelineState = true;
        try
        {
            // If the document says the timeline was open, Show tries to enter the mode. When that
            // fails Show returns before opening anything, and the Close here undoes any open state
            // the window already had.
            if (context is not null && !context.IsDisposed && context.AnimationContainer.IsTimelineOpen)
            {
                Show();
                if (!EditingModeActive) window.Close();
            }
            else EndEditing();
        }
        finally { suppressTimelineState = prior; }
    }

    /// <summary>
    /// Order matters. EnsureContext binds the open document, EnterEditingMode pushes the mode or
    /// aborts, and only then is EnsureContext(true) allowed to create a first sequence for an empty
    /// document, and only when no command is running.
    /// </summary>
    public void Show()
    {
        EnsureContext();
        if (!EnterEditingMode()) return;
        EnsureContext(!CommandActive);
        // Re-docks at the bottom when a user floated the window into the document area or it lost
        // its container.
        if (window.State == DockingWindowState.Document || window.ParentContainer is null)
            window.Dock(site, Dock.Bottom);
        window.Open();
        window.Activate(true);
        // The viewer is docked before being opened so it appears beside the other tool windows
        // rather than wherever it last floated.
        EnsureViewerDocked();
        viewer.Open();
        viewer.Activate(true);
        commands.SetAnimationModePanelVisible(!CommandActive);
        commands.AnimationExpander.IsExpanded = true;
        commands.Open();
        contextTimer.Start();
        RefreshViewer();
        AnimationsChanged?.Invoke();
    }
    /// <summary>
    /// Returns at once when the viewer is already docked as a tool window. Otherwise it attaches to
    /// an open, docked material viewer, falls back to the object viewer, and docks at the right
    /// when neither qualifies.
    /// </summary>
    private void EnsureViewerDocked()
    {
        if (viewer.State != DockingWindowState.Document && viewer.ParentContainer is not null) return;
        ToolWindow? anchor = site.ToolWindows.FirstOrDefault(w => w.Name == "materialViewer" && w.IsOpen
                && w.State != DockingWindowState.Document && w.ParentContainer is not null)
            ?? site.ToolWindows.FirstOrDefault(w => w.Name == "objectViewer" && w.IsOpen
                && w.State != DockingWindowState.Document && w.ParentContainer is not null);
        if (anchor is not null) viewer.Attach(anchor);
        else viewer.Dock(site, Dock.Right);
    }
    private void ViewerChanged(object? sender, AvaloniaPropertyChangedEventArgs args)
    {
        // Only IsOpen changes matter here.
        if (disposed || args.Property.Name != nameof(DockingWindow.IsOpen)) return;
        if (viewer.IsOpen)
        {
            EnsureContext();
            RefreshViewer();
            contextTimer.Start();
        }
        else
        {
            viewer.Browser.ClearTrackHover();
            // The timer keeps running while the timeline window is still open.
            if (!window.IsOpen) contextTimer.Stop();
        }
    }

    /// <summary>
    /// Coalesces editor and camera library change bursts into one Background-priority refresh, and
    /// does nothing while the viewer is closed.
    /// </summary>
    private void QueueViewerRefresh()
    {
        if (disposed || !viewer.IsOpen || viewerRefreshQueued) return;
        viewerRefreshQueued = true;
        Dispatcher.UIThread.Post(() =>
        {
            viewerRefreshQueued = false;
            if (!disposed) RefreshViewer();
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Posts one reveal per burst of selection changes. The posted callback rechecks disposal,
    /// commands, context and editor identity, because the editor may have been rebound before it
    /// runs.
    /// </summary>
    private void RevealViewerSelection()
    {
        if (disposed || binding || OtherCommandActive || viewerSelectionQueued) return;
        // Captured so a reveal requested for one editor is dropped if another editor is bound by
        // the time it runs.
        AnimationEditor? selectedEditor = editor;
        viewerSelectionQueued = true;
        Dispatcher.UIThread.Post(() =>
        {
            viewerSelectionQueued = false;
            if (disposed || OtherCommandActive || !ReferenceEquals(editor, selectedEditor)
                    || context?.IsDisposed != false || !ReferenceEquals(context, Global.OpenContext)
                    || editor.Node.Parent is not AnimationContainer || editor.Selection.Count == 0) return;
            EnsureViewerDocked();
            viewer.Activate(false);
            RefreshViewer();
            viewer.Browser.RevealSelection();
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Recomputes enablement for the bar, mode panel and browser, then pushes the current context,
    /// editor, selected camera and undo state into the browser. The journal entry is skipped while
    /// an edit is in progress.
    /// </summary>
    private void RefreshViewer()
    {
        if (disposed) return;
        if (editor?.HasActiveEdit != true)
            Teltazo.VPGATopLevelObjects.Diagnostics.DiagnosticAnimationJournal.Changed(
                context, "Animation library");
        bool directEditing = keyframeController?.Mode?.EditingProperties == true;
        // Object direct manipulation counts as CommandActive, but it is tracked separately so the
        // transport can stay enabled for it.
        bool editingObjects = (objectAnimation?.Editing ?? false) || directEditing;
        // Tells the editor whether track state is being edited directly, then drops any hover that
        // no longer points at a valid track before the track display is updated.
        if (editor is not null) editor.TrackStateEditing = editingObjects;
        editor?.ValidateHover();
        UpdateTrackDisplay();
        // False when context is null, because the null-conditional comparison yields false, and
        // false when another document is open.
        bool active = context?.IsDisposed == false && ReferenceEquals(context, Global.OpenContext);
        bool animationAvailable = active && AnimationCommandUI.SceneHasObjects;
        if (bar is not null)
        {
            // Object direct manipulation keeps the transport available while other
            // commands remain suspended. Ordinary keyframe commands still suspend the
            // timeline, and the ordinary motion monitor remains usable for playback.
            bar.IsEnabled = animationAvailable && (!CommandActive || editingObjects);
            bar.SetPropertyEditingMode(directEditing);
            // Playback cannot continue when the document is not open or the scene is empty.
            if (!animationAvailable) bar.Pause();
        }
        if (modePanel is not null) modePanel.IsEnabled = animationAvailable;
        // The browser is disabled whenever animation is unavailable, and it is given a null
        // context and editor when the bound document is not the open one.
        viewer.Browser.IsEnabled = animationAvailable;
        // Keep inspecting and conserving the timeline while another animation command is
        // active, but disable visibility changes and authoring actions in that unsafe state.
        viewer.Browser.Update(active ? context : null, active ? editor : null, active ? cameraLibrary?.Selected : null,
            CommandActive, cameraLibrary?.CanUndo == true, cameraLibrary?.CanRedo == true);
    }
    /// <summary>
    /// Deletes the browser's animation selection through the keyframe controller, and only for a
    /// sequence that lives in the document's container.
    /// </summary>
    private void DeleteAnimationSelection()
    {
        if (CommandActive || !EnsureContext() || editor.Node.Parent is not AnimationContainer) return;
        keyframeController?.DeleteSelection();
        RefreshViewer();
    }
    /// <summary>
    /// The owning sequence is taken from the last node's track. Nodes from another document are
    /// ignored, the owner is bound first if it differs, and a selected keyframe moves the playhead
    /// to its time.
    /// </summary>
    private void SelectAnimationViewerNodes(IReadOnlyList<GraphNode> nodes)
    {
        if (CommandActive || !EnsureContext()) return;
        IwAnimationSequence? owner = AnimationSelection.TrackOf(nodes.LastOrDefault())?.Parent as IwAnimationSequence;
        if (owner is not null && owner.Parent != context!.AnimationContainer) return;
        if (owner != null && owner != editor.Node) SwitchAnimation(owner);
        editor.Selection.Replace(nodes);
        if (editor.SelectedAnimationNode is IwAnimationKeyframe key) editor.Seek(key.Time, false);
        RefreshViewer();
    }
    /// <summary>
    /// Scene cameras are selected in the camera library without starting a command. Other nodes go
    /// through EditGraphNode, which can bind and show their sequence.
    /// </summary>
    private void SelectViewerNode(GraphNode node)
    {
        if (CommandActive || node is null || node.IsDisposed) return;
        if (node is SceneCamera camera)
        {
            if (!EnsureContext() || camera.Parent != context.CameraContainer) return;
            cameraLibrary!.Select(camera);
            Global.RepaintAllViews();
            RefreshViewer();
        }
        else
        {
            // If the clicked row is the sequence that is now bound, any active track and camera
            // key are cleared so no direct-manipulation target remains.
            EditGraphNode(node);
            // Selecting the animation row makes the data timeline current but does not create or
            // open a direct-manipulation command.
            if (node is IwAnimationSequence && ReferenceEquals(node, editor.Node))
            {
                editor.Activate(null);
                editor.SelectCameraKey(null);
                RefreshViewer();
            }
        }
    }
    // Scene-camera operations must work when no animation is active. They route their
    // immediate/undoable state changes through the camera library rather than the editor.
    private void ShowViewerCamera()
    {
        // Each camera action reads the library's current selection and does nothing when no camera
        // is selected.
        if (!CommandActive && EnsureContext() && cameraLibrary!.Selected is { } camera)
            sceneCameraTools!.Select(camera);
    }
    private void EditViewerCamera()
    {
        if (!CommandActive && EnsureContext() && cameraLibrary!.Selected is { } camera)
            StartCameraCommand(camera);
    }
    /// <summary>
    /// The name is read before deletion so the status message can still show it after the camera is
    /// removed from the library.
    /// </summary>
    private void DeleteViewerCamera()
    {
        if (CommandActive || !EnsureContext() || cameraLibrary!.Selected is not { } camera) return;
        editor.EnableCameraFollowingForOperation();
        string name = camera.Name;
        cameraLibrary.Delete();
        RefreshViewer();
        Global.RepaintAllViews();
        editor.SetStatus("Deleted " + name + ". Undo camera restores it; animation copies are unchanged.");
    }
    /// <summary>
    /// Undo and redo act on the camera library's history, not on the animation editor's.
    /// </summary>
    private void UndoViewerCamera()
    {
        if (CommandActive || !EnsureContext()) return;
        editor.EnableCameraFollowingForOperation();
        cameraLibrary!.Undo();
        RefreshViewer();
        Global.RepaintAllViews();
    }
    private void RedoViewerCamera()
    {
        if (CommandActive || !EnsureContext()) return;
        editor.EnableCameraFollowingForOperation();
        cameraLibrary!.Redo();
        RefreshViewer();
        Global.RepaintAllViews();
    }
    /// <summary>
    /// Changes a camera's visibility through the library, which keeps the change in the camera
    /// history.
    /// </summary>
    private void SetCameraVisibility(SceneCamera camera, bool visible)
    {
        if (CommandActive || !EnsureContext()) return;
        cameraLibrary!.SetVisible(camera, visible);
        RefreshViewer();
    }
    private void SetTrackVisibility(IwAnimationTrack track, bool visible)
    {
        // The track must belong to a sequence in the open document's container. Any other track is
        // ignored.
        if (CommandActive || !EnsureContext()
                || track?.Parent is not IwAnimationSequence owner || owner.Parent != context!.AnimationContainer) return;
        // Only the owning timeline session may change track visibility. A track can be
        // inspected from the shared object tree without having to activate its sequence.
        sessions.GetValue(owner, node => new AnimationEditor(node)).SetTrackVisibility(track, visible);
        // For the active sequence the table returns the bound editor, because real sequences are
        // always bound through the same table. A background sequence gets its own session editor
        // created on demand.
        editor.ValidateHover();
        RefreshViewer();
        Global.RepaintAllViews();
    }
    /// <summary>
    /// Uses the bound editor when the track belongs to the active sequence, and the owner's session
    /// editor otherwise.
    /// </summary>
    private void SetTrackPlayback(IwAnimationTrack track, bool enabled)
    {
        if (CommandActive || !EnsureContext() || track?.Parent is not IwAnimationSequence owner
                || owner.Parent != context!.AnimationContainer) return;
        (owner == editor.Sequence ? editor : sessions.GetValue(owner, node => new AnimationEditor(node))).SetTrackEnabled(track, enabled);
        RefreshViewer();
        Global.RepaintAllViews();
    }
    /// <summary>
    /// The keyframe controller is stopped before deletion so it does not keep editing a track that
    /// is about to be removed.
    /// </summary>
    private void DeleteViewerTrack(IwAnimationTrack track)
    {
        if (CommandActive || !EnsureContext() || track?.Parent is not IwAnimationSequence owner
                || owner.Parent != context!.AnimationContainer) return;
        keyframeController?.Stop();
        (owner == editor.Sequence ? editor : sessions.GetValue(owner, node => new AnimationEditor(node))).DeleteTrack(track);
        RefreshViewer();
        Global.RepaintAllViews();
    }
    /// <summary>
    /// When the document is not current, any hover is cleared instead of applied. The browser is
    /// passed as the hover source.
    /// </summary>
    private void HoverViewerTrack(IwAnimationTrack? track)
    {
        if (disposed || !ReferenceEquals(context, Global.OpenContext))
        {
            editor?.Hover(null, viewer.Browser);
            return;
        }
        editor?.Hover(track, viewer.Browser);
    }
    /// <summary>
    /// Same as the browser hover, but it uses EnsureContext, so a hover can also trigger a rebind
    /// to the open document.
    /// </summary>
    private void HoverObjectViewerTrack(IwAnimationTrack? track)
    {
        if (disposed || !EnsureContext()) editor?.Hover(null, objectViewer);
        else editor?.Hover(track, objectViewer);
    }
    /// <summary>
    /// Both the camera and the target sequence must belong to the open document. The target is
    /// bound first so the drop lands in the editor that owns it.
    /// </summary>
    private void DropViewerCamera(SceneCamera camera, IwAnimationSequence animation)
    {
        if (CommandActive || !EnsureContext()
            || camera?.Parent != context!.CameraContainer || animation?.Parent != context.AnimationContainer) return;
        SwitchAnimation(animation);
        editor.DropSceneCamera(camera);
        RefreshViewer();
    }
    /// <summary>
    /// EditGraphNode may refuse, for example during New Animation, so the camera timeline is
    /// selected only if that sequence actually became the bound one.
    /// </summary>
    private void SelectCameraTimeline(IwAnimationSequence sequence)
    {
        if (CommandActive) return;
        EditGraphNode(sequence);
        if (!ReferenceEquals(editor.Node, sequence)) return;
        editor.RequestPause();
        editor.Activate(null);
        editor.SelectCameraKey(null);
        editor.SetStatus("Camera timeline selected. Select a keyframe or use Set Initial Camera / Camera Keyframe.");
        RefreshViewer();
    }
    private void CopyViewerCamera()
    {
        if (EnsureContext() && !CommandActive) sceneCameraTools?.CopyToAnimation();
    }

    /// <summary>
    /// A camera can be created with no animation selected. Only an open document is required.
    /// </summary>
    internal void CreateCamera()
    {
        if (!EnsureContext())
        {
            editor.SetStatus("Open a model before creating a camera.");
            return;
        }
        StartCameraCommand(null);
    }

    /// <summary>
    /// Starts creating a camera when camera is null, or editing one. Requesting the camera already
    /// being edited does nothing. Requesting another one accepts the current command first and
    /// stops if something is still running afterwards.
    /// </summary>
    private void StartCameraCommand(SceneCamera? camera)
    {
        // Camera work also runs inside animation mode, so the mode is entered first.
        if (!EnterEditingMode()) return;
        if (animationCommand != null)
        {
            editor.SetStatus("Accept or cancel New Animation first.");
            return;
        }
        if (cameraCommand != null)
        {
            if (ReferenceEquals(cameraCommand.EditingCamera, camera)) return;
            cameraCommand.AcceptAndPopCommandMode();
            if (CommandActive) return;
        }
        if (OtherCommandActive)
        {
            editor.SetStatus("Accept or cancel the current command first.");
            return;
        }
        // The pose callbacks below read and write the active viewport's camera, so a viewport
        // camera is required.
        if (Global.ActiveViewport?.Camera == null)
        {
            editor.SetStatus("Activate a model viewport before defining a camera.");
            return;
        }
        keyframeController?.Stop();
        cameraSpatial!.Stop();
        editor.RequestPause();
        editor.InspectCameraPath(false);
        // The owner is captured so both pose callbacks become no-ops once another document is
        // open.
        PlatformContext owner = context!;
        cameraCommand = new CreateCameraCommandMode(editor, owner, cameraLibrary!,
            () => owner == Global.OpenContext ? Global.ActiveViewport?.Camera?.CameraDefinition : null,
            pose =>
            {
                if (owner != Global.OpenContext || Global.ActiveViewport?.Camera == null) return;
                Global.ActiveViewport.Camera.CameraDefinition = pose;
                Global.RepaintAllViews();
            }, camera);
        // CameraCommandEnded clears the field and restores the panel and bar.
        cameraCommand.Ended += CameraCommandEnded;
        commands.SetAnimationModePanelVisible(false);
        bar!.IsEnabled = false;
        commands.Open();
        // The bar is disabled and the mode panel hidden before the push, so no timeline action can
        // run while the command owns the stack.
        Global.CommandModeController.PushCommandMode(cameraCommand);
        RefreshViewer();
    }

    /// <summary>
    /// Clears the field first so CommandActive becomes false before panel visibility is recomputed.
    /// </summary>
    private void CameraCommandEnded()
    {
        cameraCommand!.Ended -= CameraCommandEnded;
        cameraCommand = null;
        commands.SetAnimationModePanelVisible(window.IsOpen);
        // The bar is enabled only for sequences that live in the container, which excludes the
        // placeholder sequence.
        bar!.IsEnabled = editor.Node.Parent is AnimationContainer;
        sceneCameraTools?.Refresh();
        RefreshViewer();
    }

    /// <summary>
    /// Mirrors the object-editing state into the command panel and bar. When editing ends on the
    /// open document, the object selection UI is refreshed from the scene selection.
    /// </summary>
    private void ObjectAnimationEditingChanged()
    {
        bool editing = objectAnimation?.Editing ?? false;
        commands.SetAnimationObjectEditing(editing);
        if (!editing && context?.IsDisposed == false && ReferenceEquals(context, Global.OpenContext))
            GlobalCore.UICallback!.UpdateSelectionUI(context.ObjectExec);
        commands.SetAnimationModePanelVisible(window.IsOpen && !CommandActive);
        if (bar is not null)
        {
            bar.IsEnabled = editor.Node.Parent is AnimationContainer;
            bar.SetObjectKeyframeMode(editing);
        }
        RefreshViewer();
    }

    /// <summary>
    /// Opens the command panel when direct keyframe property editing starts, and refreshes the
    /// viewer whether it starts or stops.
    /// </summary>
    private void KeyframePropertiesEditingChanged()
    {
        commands.SetAnimationModePanelVisible(window.IsOpen && !CommandActive);
        if (keyframeController?.Mode?.EditingProperties == true) commands.Open();
        RefreshViewer();
        AnimationsChanged?.Invoke();
    }

    private void WindowChanged(object? sender, AvaloniaPropertyChangedEventArgs args)
    {
        // Ignored during layout restore, so the dock layout can open and close windows without
        // entering or leaving animation mode.
        if (disposed || restoringLayout || args.Property.Name != nameof(DockingWindow.IsOpen)) return;
        commands.SetAnimationModePanelVisible(window.IsOpen && !CommandActive);
        if (window.IsOpen)
        {
            EnsureContext();
            // EnsureContext closes the window when the document changed, so IsOpen is checked
            // again before entering the mode.
            if (!window.IsOpen) return;
            // A timeline that cannot enter animation mode is not allowed to stay open.
            if (!EnterEditingMode())
            {
                window.Close();
                return;
            }
            contextTimer.Start();
        }
        else
        {
            // A user close while the mode is active ends editing. If a command is running, the
            // window is reopened instead, because that command still needs the timeline.
            if (!leavingMode && EditingModeActive)
            {
                if (CommandActive)
                {
                    window.Open();
                    return;
                }
                EndEditing();
            }

            // The timer keeps running while the viewer is still open.
            if (!viewer.IsOpen) contextTimer.Stop();
            bar?.Pause();
            cameraSpatial?.Stop();
            editor?.InspectCameraPath(false);
            Global.SetAnimationHoveredNodes(Array.Empty<GraphNode>());
        }
        // Persists the open state to the document unless the change came from a restore or context
        // switch, and only for the document that is open.
        if (!suppressTimelineState && context is { IsDisposed: false } && ReferenceEquals(context, Global.OpenContext))
            context.AnimationContainer.IsTimelineOpen = window.IsOpen;
        UpdateTrackDisplay();
        keyframeController?.Refresh();
        Global.RepaintAllViews();
    }

    /// <summary>
    /// Decides whether the camera container hides its editor graphics. They are hidden during
    /// playback, and otherwise hidden unless a camera command runs or the window is open with a
    /// camera track selected and camera graphics enabled. Example: window open, camera track
    /// selected, display on, not playing gives false, so the graphics show.
    /// </summary>
    private void UpdateTrackDisplay()
    {
        CameraContainer? container = cameraLibrary?.Container;
        if (container is null || container.IsDisposed) return;
        // Playback deliberately uses the final same-time camera and performance conservation.
        // Editing a camera or hitting the track shows the exact generated body/reference arrow set.
        bool suppress = editor?.IsPlaying == true
            || (cameraCommand == null
                && (!window.IsOpen || editor?.CameraTrackSelected != true || !editor.DisplayCameraGraphics));
        // The flag is written and the views repainted only when the value changes, because this
        // runs on every editor change.
        if (container.SuppressEditorGraphics == suppress) return;
        container.SuppressEditorGraphics = suppress;
        Global.RepaintAllViews();
    }

    // Avoid rebinding the editor on every focus change. Most restored contexts already have a
    // non-empty active sequence; recreating them needlessly drops its tracks and undo stacks.

    private bool EnsureContext(bool createIfEmpty = false)
    {
        // Returns whether a document is open, after making sure the bound editor matches it. It
        // returns false during Bind so reentrant calls cannot rebind.
        if (binding) return false;
        PlatformContext? next = Global.OpenContext;
        // A disposed open context is treated as no document.
        if (next?.IsDisposed == true) next = null;
        // Fast path: same context, the editor's node is alive, and either it is the container's
        // active sequence or it is a placeholder in a document with no animations while creation
        // was not requested. Example: two animations with B active while A is bound fails the test
        // and rebinds to B.
        if (ReferenceEquals(context, next) && (next is null || (editor.Node?.IsDisposed == false
                && (ReferenceEquals(next.AnimationContainer.ActiveSequence, editor.Node)
                    || (!createIfEmpty && editor.Node.Parent is null && next.AnimationContainer.Animations.Count == 0)))))
        {
            // The library panel is refreshed on every check except during playback.
            if (editor?.IsPlaying != true) library?.Refresh();
            return next is not null;
        }
        // Hover highlights refer to nodes of the old binding, so they are cleared before any
        // rebind.
        Global.SetAnimationHoveredNodes(Array.Empty<GraphNode>());
        // Only a real document switch closes the mode and the window. A rebind within the same
        // document keeps them open.
        bool changed = !ReferenceEquals(context, next);
        if (changed)
        {
            // A restored document can change before the modeless timeline first opens.
            // Closing the layout preview here prevents its playback/editing mode from
            // being unable to unwind against the newly active context.
            bool prior = suppressTimelineState;
            suppressTimelineState = true;
            try
            {
                keyframeController?.Stop();
                cameraSpatial?.Stop();
                editingMode?.Close();
                window.Close();
            }
            finally { suppressTimelineState = prior; }
        }
        // The context is assigned before Bind, because BindCore captures it for its camera and
        // overlay callbacks.
        context = next;
        if (next is null) Bind(new AnimationEditor());
        else
        {
            AnimationContainer container = next.AnimationContainer;
            // The active sequence is preferred, then the first one. Creation happens only when
            // createIfEmpty is set, which Show passes when no command is running.
            IwAnimationSequence? sequence = container.ActiveSequence ?? container.Animations.FirstOrDefault();
            if (sequence is null && createIfEmpty) sequence = container.CreateAnimation();
            // The placeholder sequence is not added to the container. Its Parent is therefore not
            // AnimationContainer, and most commands and the bar treat it as no animation.
            if (sequence is null) Bind(new AnimationEditor(new IwAnimationSequence { DocumentId = next.UniqueGUID }));
            else
            {
                // Selecting the sequence makes it the container's ActiveSequence, so the next
                // EnsureContext takes the fast path.
                container.SelectAnimation(sequence);
                Bind(sessions.GetValue(sequence, node => new AnimationEditor(node)));
            }
        }
        // A serialization adapter persists the flag before a restored context is active, and
        // document-switch events do not necessarily update the adapter again afterward.
        if (changed) QueueContextRestore();
        // After a document switch the timeline state is restored again by a queued call, because
        // the persisted flag can arrive before this context is current.
        return next is not null;
    }
    /// <summary>
    /// Refuses while a command runs or when no document is open, enters animation mode, and then
    /// pushes the New Animation command with the bar disabled.
    /// </summary>
    internal void NewAnimation()
    {
        if (CommandActive)
        {
            editor.SetStatus("Accept or cancel the current command first.");
            return;
        }
        if (!EnsureContext())
        {
            editor.SetStatus("Open a model before creating an animation.");
            return;
        }
        if (!EnterEditingMode()) return;
        keyframeController?.Stop();
        cameraSpatial!.Stop();
        editor.RequestPause();
        editor.InspectCameraPath(false);
        animationCommand = new NewAnimationCommandMode(context!, editor);
        animationCommand.Ended += AnimationCommandEnded;
        commands.SetAnimationModePanelVisible(false);
        bar!.IsEnabled = false;
        commands.Open();
        Global.CommandModeController.PushCommandMode(animationCommand);
        RefreshViewer();
    }
    private void AnimationCommandEnded()
    {
        // Created is read before the field is cleared. A new sequence is bound and shown only if
        // it landed in the open document's container.
        IwAnimationSequence? created = animationCommand!.Created;
        animationCommand.Ended -= AnimationCommandEnded;
        animationCommand = null;
        if (!disposed && created?.Parent == context?.AnimationContainer
                && ReferenceEquals(context, Global.OpenContext) && created is not null)
        {
            SwitchAnimation(created);
            Show();
            editor.SetStatus("Created " + created.Name + ". This animation saves with the scene.");
        }
        commands.SetAnimationModePanelVisible(window.IsOpen && !CommandActive);
        bar!.IsEnabled = editor.Node.Parent is AnimationContainer;
        RefreshViewer();
    }
    /// <summary>
    /// Binds the session editor for the given sequence and previews its camera. While a command
    /// runs it refuses, and when the bound context is stale it only rebinds to the open document
    /// and drops the request.
    /// </summary>
    internal void SwitchAnimation(IwAnimationSequence node)
    {
        if (CommandActive)
        {
            editor.SetStatus("Accept or cancel the current command before switching animations.");
            return;
        }
        if (context == null || !ReferenceEquals(context, Global.OpenContext))
        {
            EnsureContext();
            return;
        }
        // The container's selection is updated even when the sequence is already bound, so the
        // active sequence stays consistent with the editor.
        context.AnimationContainer.SelectAnimation(node);
        Global.SetAnimationHoveredNodes(Array.Empty<GraphNode>());
        // Rebinding the same editor would dispose and recreate all of its controllers, so that
        // case returns here.
        if (ReferenceEquals(editor.Node, node)) return;
        Bind(sessions.GetValue(node, current => new AnimationEditor(current)));
        editor.PreviewCamera();
    }
    /// <summary>
    /// Routes a node picked in a tree to the right editor action. Null clears the animation
    /// selection, scene cameras start a camera edit, and any node under a sequence of the open
    /// document binds and shows that sequence, then selects or seeks to the node.
    /// </summary>
    internal void EditGraphNode(GraphNode? node)
    {
        if (node is null)
        {
            if (!CommandActive && EnsureContext() && editor.Selection.Count > 0)
                editor.Selection.Clear();
            return;
        }
        // New Animation uses tree picks as its source choice, so they are not turned into edits
        // here.
        if (animationCommand != null)
        {
            editor.SetStatus("Choose the source animation in the New Animation command, or finish the command first.");
            return;
        }
        if (node is SceneCamera sceneCamera
                && sceneCamera.Parent == Global.OpenContext?.CameraContainer)
        {
            EnsureContext();
            cameraLibrary!.Select(sceneCamera);
            StartCameraCommand(sceneCamera);
            return;
        }
        // A composition is itself a keyframe. Selecting its child curve or pose should
        // therefore open the composition controls without reclassifying the selection.
        GraphNode? owner = node;
        while (owner is not null && owner is not IwAnimationSequence) owner = owner.Parent;
        // Nodes outside the open document's animation container are ignored, even if they sit
        // under a sequence.
        if (owner is not IwAnimationSequence animation || animation.IsDisposed
                || animation.Parent != Global.OpenContext?.AnimationContainer) return;
        if (cameraCommand != null)
        {
            cameraCommand.AcceptAndPopCommandMode();
            // If accepting did not end the camera command, its field is still set, and the pick is
            // dropped.
            if (cameraCommand != null) return;
        }
        // Selecting in the container first lets EnsureContext rebind to this sequence through its
        // normal path.
        Global.OpenContext.AnimationContainer.SelectAnimation(animation);
        EnsureContext();
        Show();
        OpenRequested?.Invoke();
        // Picking a composition or one of its camera keys opens the composition controls. For a
        // key the playhead moves to that key's time.
        if (node is IwCameraComposition composition)
        {
            editor.SelectComposition(composition);
            editor.ShowComposition();
            RefreshViewer();
            return;
        }
        if (node is IwCameraKeyframe compositionKeyframe && compositionKeyframe.Parent is IwCameraComposition keyframeComposition)
        {
            editor.SelectComposition(keyframeComposition);
            editor.Seek(compositionKeyframe.Time, false);
            editor.ShowComposition();
            RefreshViewer();
            return;
        }
        // Traverse down only the canonical graph. Ordinary object tracks are intentionally
        // outside AnimationContainer, so this cannot descend into rendered scene geometry.
        if (AnimationSelection.KindOf(node) != AnimationSelectionFilter.None)
        {
            // Only animation-graph nodes are selected here. A keyframe seeks to its time and a
            // segment seeks to its start, with the seek flag set to true.
            if (!editor.SelectAnimationNode(node)) return;
            if (node is IwAnimationKeyframe key) editor.Seek(key.Time, false);
            else if (node is IwAnimationSegment segment) editor.Seek(segment.Start, true);
        }
        else editor.PreviewCamera();
        // Nodes that are not animation nodes, such as the sequence itself, just preview the camera
        // at the current time.
        RefreshViewer();
    }
    /// <summary>
    /// Opens direct editing for an object track. When the track is part of a multi-track selection
    /// in the active sequence, all selected tracks are edited together instead.
    /// </summary>
    private void EditObjectTrack(IwAnimationTrack? track)
    {
        if (disposed || CommandActive || track is null || track.IsDisposed
                || track.Parent is not IwAnimationSequence owner || owner.IsDisposed
                || owner.Parent != Global.OpenContext?.AnimationContainer) return;
        // A shared-object multi-selection must not change to the double-clicked track.
        // Edit every selected member track together whenever the tracks belong together.
        if (ReferenceEquals(owner, editor.Sequence))
        {
            IwAnimationTrack[]? selectedTracks = editor.TracksForPropertyEdit(track);
            if (selectedTracks is { Length: > 1 })
            {
                EditMultipleTracks(selectedTracks);
                return;
            }
        }
        // Single-track mode can change shared object membership. Normalizing singles makes it
        // available for any selection; multi-track remains intentionally generic-only.
        if (track.Kind != IwAnimationTrackKind.Objects) return;
        Guid id = track.Id;
        keyframeController?.Stop();
        // The track is looked up again by Id after the keyframe controller stops, and nothing is
        // edited if none with that Id remains.
        track = owner.ObjectTracks.FirstOrDefault(t => t.Id == id);
        if (track is null) return;
        // EditGraphNode binds and shows the owner, and the direct edit starts only if that binding
        // succeeded and nothing else took the command stack.
        EditGraphNode(track);
        // Keyframe commands take precedence, so this is harmless when the owner is not active.
        if (ReferenceEquals(editor.Node, owner) && !CommandActive) objectAnimation?.EditTrack(track);
    }
    /// <summary>
    /// Reentrancy guard around BindCore. A rebind requested while one is running is ignored.
    /// Requery runs after the flag clears so command states see the new editor.
    /// </summary>
    private void Bind(AnimationEditor next)
    {
        if (binding) return;
        binding = true;
        try { BindCore(next); }
        finally { binding = false; }
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Swaps the bound editor. It closes every sub-command, carries the view options over, disposes
    /// the old controllers and overlays, finishes and unhooks the old editor, and then builds new
    /// controllers around the next editor and the current context.
    /// </summary>
    private void BindCore(AnimationEditor next)
    {
        // Each command is closed before its controllers are disposed, so its Ended handler runs
        // while the old editor is still wired.
        explodeCommand?.Close();
        multiTrackCommand?.Close();
        addToTrackCommand?.Close();
        assignmentWindow?.Close();
        spatialMirrorWindow?.Close();
        walkAroundWindow?.Close();
        rotateObjectCommand?.Close();
        // View options come from the old editor and, on the first bind, from next itself. Example:
        // if follow camera was switched off, the newly bound editor also starts with it off.
        bool follow = editor?.FollowCamera ?? next.FollowCamera;
        bool moveObjects = editor?.MoveObjects ?? next.MoveObjects;
        bool showAll = editor?.ShowAllAnimationPaths ?? next.ShowAllAnimationPaths;
        // Hover state of the old editor is cleared so no highlight stays on nodes it no longer
        // owns.
        viewer.Browser.ClearTrackHover();
        editor?.Hover(null, null);
        keyframeController?.Dispose();
        keyframeController = null;
        objectPathOverlay?.Dispose();
        objectPathOverlay = null;
        animationCommand?.Close();
        cameraCommand?.Close();
        if (objectAnimation is not null)
        {
            commands.SetAnimationObjectEditing(false);
            objectAnimation.EditingChanged -= ObjectAnimationEditingChanged;
            objectAnimation.Dispose();
            objectAnimation = null;
        }
        if (editor is not null)
        {
            // Keep an in-progress curve edit committed when switching animations or contexts.
            editor.RequestPause();
            // EndEdit runs only while the old sequence node is alive. The draft camera is
            // discarded in either case.
            if (!editor.Node.IsDisposed) editor.EndEdit();
            editor.DiscardCameraDraft();
            editor.AddRequested -= Add;
            editor.MembershipRequested -= Membership;
            editor.CopyMotionRequested -= CopyMotion;
            editor.AddObjectsToTrackRequested -= AddTrackObjects;
            editor.ExplodeRequested -= StartExplode;
            editor.RotateObjectRequested -= StartRotateObject;
            editor.SpatialMirrorRequested -= ShowSpatialMirror;
            editor.AnimationRenderRequested -= RenderCurrentAnimation;
            editor.EndAnimatingRequested -= EndEditing;
            editor.CanEndAnimating = null;
            editor.AnimationEditingActive = null;
            editor.AnimationPreviewRequested -= PreviewVideo;
            editor.TrackEditRequested -= EditObjectTrack;
            editor.WalkAroundRequested -= ShowWalkAround;
            editor.MotionSelected -= Select;
            editor.MotionHovered -= Hover;
            editor.Selection.Changed -= RevealViewerSelection;
            editor.Changed -= QueueViewerRefresh;
            editor.Changed -= UpdateTrackDisplay;
        }
        if (cameraLibrary != null)
        {
            cameraLibrary.Changed -= QueueViewerRefresh;
            // The old container's graphics are unsuppressed here. UpdateTrackDisplay sets the flag
            // again for whichever library is bound next.
            cameraLibrary.Container.SuppressEditorGraphics = false;
        }
        modePanel?.Dispose();
        modePanel = null;
        sceneCameraOverlay?.Dispose();
        sceneCameraOverlay = null;
        if (bar is not null) bar.Timeline.ObjectTrackEditRequested -= EditObjectTrack;
        cameraSpatial?.Dispose();
        cameraPathOverlay?.Dispose();
        cameraController?.Dispose();
        bar?.Dispose();
        sceneCameraTools?.Dispose();
        fCurveWindow?.Close();
        fCurveWindow = null;
        // From here on every subscription and controller targets the new editor, and Dispose later
        // unhooks the same list.
        editor = next;
        editor.SetFollowCamera(follow);
        editor.SetMoveObjects(moveObjects);
        editor.SetShowAllAnimationPaths(showAll);
        editor.AddRequested += Add;
        editor.MembershipRequested += Membership;
        editor.CopyMotionRequested += CopyMotion;
        editor.AddObjectsToTrackRequested += AddTrackObjects;
        editor.ExplodeRequested += StartExplode;
        editor.RotateObjectRequested += StartRotateObject;
        editor.SpatialMirrorRequested += ShowSpatialMirror;
        editor.AnimationRenderRequested += RenderCurrentAnimation;
        editor.EndAnimatingRequested += EndEditing;
        // These predicates are re-evaluated on each call, so ending the editor's animating
        // reflects the current mode and command state.
        editor.CanEndAnimating = () => EditingModeActive && !CommandActive;
        editor.AnimationEditingActive = () => EditingModeActive;
        editor.AnimationPreviewRequested += PreviewVideo;
        editor.TrackEditRequested += EditObjectTrack;
        editor.WalkAroundRequested += ShowWalkAround;
        editor.MotionSelected += Select;
        editor.MotionHovered += Hover;
        editor.Selection.Changed += RevealViewerSelection;
        // Captured once per bind. The camera callbacks act only while this context is still the
        // open one, which turns stale controllers into no-ops after a document switch.
        PlatformContext? captured = context;
        Func<IwCamera?> readCamera = () => captured is not null && ReferenceEquals(captured, Global.OpenContext)
            ? Global.ActiveViewport?.Camera?.CameraDefinition : null;
        Action<IwCamera> applyCamera = camera =>
        {
            if (captured is not null && ReferenceEquals(captured, Global.OpenContext)
                    && Global.ActiveViewport is { Camera: not null } activeViewport)
            {
                // The movement notice is raised before the camera definition changes.
                OpenGL.Graphics.NotifyViewportAnimationMovement();
                activeViewport.Camera.CameraDefinition = camera;
                Global.RepaintAllViews();
            }
        };
        cameraController = new CameraAnimationController(editor, readCamera, applyCamera);
        // Controllers that act on scene objects are created only when a document is bound. With
        // the placeholder editor they stay null.
        if (captured is not null)
        {
            // Object paths are drawn while the timeline is open, or while either viewer is open
            // with a hovered track, and only for a sequence in the container.
            objectPathOverlay = new AnimationPathOverlay(editor, captured, () => !disposed
                && (window.IsOpen || ((viewer.IsOpen || objectViewer?.IsOpen == true)
                    && editor.HoveredTrack is not null))
                && editor.Node.Parent is AnimationContainer);
            // Keyframe handles are active only while the timeline window is open and no other
            // command owns the stack.
            keyframeController = new AnimationKeyframeController(editor, captured, objectPathOverlay, () => !disposed && window.IsOpen && !OtherCommandActive);
            keyframeController.EditingChanged += KeyframePropertiesEditingChanged;
            objectAnimation = new ObjectAnimationController(editor, captured);
            objectAnimation.EditingChanged += ObjectAnimationEditingChanged;
        }
        // The library comes from the weak table keyed by the document's camera container, so the
        // same one is reused for every editor in that document.
        cameraLibrary = captured is null ? null : cameraSessions.GetValue(captured.CameraContainer, container => new SceneCameraLibrary(container));
        if (cameraLibrary is not null)
        {
            sceneCameraOverlay = new SceneCameraOverlay(cameraLibrary,
                () => !disposed && !CommandActive && ReferenceEquals(captured, Global.OpenContext),
                SelectViewerNode, EditGraphNode);
        }
        cameraSpatial = new CameraSpatialController(editor, captured, readCamera, applyCamera);
        // Camera paths are drawn only in the active viewport of the captured document, under the
        // same open-pane and hover rules as the object paths.
        cameraPathOverlay = new CameraPathOverlay(editor, viewport => !disposed && (window.IsOpen || (viewer.IsOpen && editor.HoveredTrack is not null))
            && captured is not null && ReferenceEquals(captured, Global.OpenContext)
            && ReferenceEquals(viewport, Global.ActiveViewport) && editor.Node.Parent is AnimationContainer);
        bar = new AnimationBar(editor);
        bar.InsertKeyCommand = InsertTimelineKey;
        bar.CanInsertKeyCommand = CanInsertTimelineKey;
        bar.Timeline.ObjectTrackEditRequested += EditObjectTrack;
        // Applying a scene camera pose rebuilds the camera with the viewport camera's current
        // aspect ratio. When there is no viewport camera, nothing is applied.
        sceneCameraTools = cameraLibrary is null ? null : new SceneCameraTools(cameraLibrary, editor,
            pose =>
            {
                IwCamera? currentCamera = readCamera();
                if (currentCamera is not null) applyCamera(pose.ToCamera(currentCamera.AspectRatio));
            },
            () =>
            {
                SceneCamera? selected = cameraLibrary.Selected;
                if (selected != null) StartCameraCommand(selected);
            });
        // The library panel edits the document's container. Its callbacks read the editor field,
        // so they follow later rebinds.
        library = context is null ? null : new AnimationLibraryPanel(context.AnimationContainer, () => editor.Node, SwitchAnimation,
            NewAnimation, value => editor.SetStatus(value), true);
        bar.IsEnabled = editor.Node.Parent is AnimationContainer;
        // The new bar and mode panel replace the old ones as content of the dock window and the
        // command expander.
        window.Content = bar;
        modePanel = new AnimationModePanel(captured, editor, library, () => cameraSpatial?.Stop());
        commands.AnimationExpander.Content = modePanel;
        // Change subscriptions go last, so the construction steps above do not queue refreshes
        // against a half-built binding.
        editor.Changed += QueueViewerRefresh;
        editor.Changed += UpdateTrackDisplay;
        if (cameraLibrary != null) cameraLibrary.Changed += QueueViewerRefresh;
        commands.SetAnimationModePanelVisible(window.IsOpen && !CommandActive);
        RefreshViewer();
        AnimationsChanged?.Invoke();
    }

    /// <summary>
    /// Selected transform objects of the bound document, without disposed ones and deduplicated by
    /// GUID. It is empty when no document is bound.
    /// </summary>
    private IEnumerable<AbsGeometricObject> Selection()
        => context?.ObjectExec.GetSelectedTransformObjects()
            .Where(g => !g.IsDisposed)
            .DistinctBy(g => g.UniqueGUID) ?? Array.Empty<AbsGeometricObject>();

    /// <summary>
    /// Maps a track's object ids to live geometric objects in the bound document and drops ids that
    /// no longer resolve.
    /// </summary>
    private GraphNode[] Resolve(IwAnimationTrack? motion)
        => context is null || motion is null ? Array.Empty<GraphNode>()
            : motion.ObjectIds.Select(id => context.GetChildByGuid(id))
                    .Where(node => node is AbsGeometricObject && !node.IsDisposed).ToArray();
    /// <summary>
    /// Adds the scene selection to a motion by GUID. It needs an open document and at least one
    /// selected object.
    /// </summary>
    private void Add()
    {
        if (!EnsureContext())
        {
            editor.SetStatus("Open a model to assign objects to a motion.");
            return;
        }
        AbsGeometricObject[] selected = Selection().ToArray();
        if (selected.Length == 0)
        {
            editor.SetStatus("Select one or more objects in the viewport or object list.");
            return;
        }
        editor.Add(selected.Select(node => node.UniqueGUID));
        editor.SetStatus("Drag the line or its endpoints. This animation saves with the scene.");
    }
    private void Membership(bool add)
    {
        if (!EnsureContext()) return;
        // Uses the scene selection's GUIDs. The adding branch needs a selected track, and the
        // removing branch acts on whatever track the editor has selected.
        Guid[] ids = Selection().Select(node => node.UniqueGUID).ToArray();
        if (add)
        {
            if (editor.Selected is null)
            {
                editor.SetStatus("Select an object track first, or use Add To Track to choose the track.");
                return;
            }
            // Known validation exceptions become a status message. Any other exception propagates.
            try { editor.AddObjectsToTrack(editor.Selected, ids); }
            catch (Exception ex) when (ex is InvalidDataException or ArgumentException or InvalidOperationException)
            { editor.SetStatus(ex.Message); }
        }
        else
        {
            // The member count before and after tells whether anything was removed. Example: 5
            // members with 2 selected leaves 3, which is less than 5, so the message shows.
            int before = editor.Selected?.ObjectIds.Count ?? 0;
            editor.SetMembers(ids, false);
            if ((editor.Selected?.ObjectIds.Count ?? 0) < before) editor.SetStatus("Selected objects removed from this motion only.");
        }
        // Membership changes alter which objects a hovered track affects, so the highlights are
        // cleared.
        Global.SetAnimationHoveredNodes(Array.Empty<GraphNode>());
    }
    /// <summary>
    /// Mirrors the animation selection into the scene. It collects the distinct object tracks of
    /// the selected nodes, resolves their members, and adds those objects to the scene selection.
    /// </summary>
    private void Select(IwAnimationTrack? motion)
    {
        // A stale binding is corrected first and the event is dropped.
        if (!ReferenceEquals(context, Global.OpenContext))
        {
            EnsureContext();
            return;
        }
        // A cleared motion clears the object viewer's animation selection only when the editor has
        // nothing selected.
        if (motion is null)
        {
            if (editor.Selection.Count == 0) objectViewer?.ClearAnimationSelection();
            return;
        }
        var nodes = editor.Selection.SelectedNodes.Select(AnimationSelection.TrackOf).Where(track => track?.Kind == IwAnimationTrackKind.Objects).Distinct()
            .SelectMany(Resolve).DistinctBy(node => node.UniqueGUID).ToArray();
        var selection = new IwTArray<GraphNode>();
        foreach (GraphNode item in nodes) selection.Add(item);
        context?.ObjectExec.Select(selection, SelectAction.AddToSelectionList);
    }

    /// <summary>
    /// Highlights the objects a motion affects. Repaints are held while the highlight set changes,
    /// and one Render-priority repaint is posted per burst of hover events.
    /// </summary>
    private void Hover(IwAnimationTrack? motion)
    {
        if (!ReferenceEquals(context, Global.OpenContext))
        {
            EnsureContext();
            return;
        }
        using (Global.SuspendRepainting())
            Global.SetAnimationHoveredNodes(AnimationEditor.AffectedObjects(motion, context));
        if (hoverRepaintQueued) return;
        hoverRepaintQueued = true;
        Dispatcher.UIThread.Post(() =>
        {
            hoverRepaintQueued = false;
            if (!disposed && context is not null && !context.IsDisposed && ReferenceEquals(context, Global.OpenContext))
                Global.RepaintAllViews();
        }, DispatcherPriority.Render);
    }

    /// <summary>
    /// async void, so every failure, including a non-local path, is caught and reported as status
    /// text instead of escaping.
    /// </summary>
    internal async void Save()
    {
        try
        {
            if (CommandActive || !EnsureContext() || editor.Node.Parent is not AnimationContainer)
            {
                editor.SetStatus("Create or select an animation before exporting.");
                return;
            }
            // The editor is captured so the result reports to the editor that was exported, even
            // if another editor is bound while the picker is open.
            AnimationEditor captured = editor;
            IStorageProvider? storage = TopLevel.GetTopLevel(commands)?.StorageProvider;
            if (storage is null) return;
            IStorageFile? save = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Export animation",
                SuggestedFileName = "Animation.PwrAnim",
                DefaultExtension = "PwrAnim",
                ShowOverwritePrompt = true,
                FileTypeChoices = new[] { new FilePickerFileType("Power Surfacing animation") { Patterns = new[] { "*.PwrAnim" } } }
            });
            if (save is null) return;
            string? selectedPath = save.TryGetLocalPath();
            // Path.ChangeExtension forces the extension. An ordinal compare treats any difference,
            // including letter case, as a different name, and asks before replacing an existing
            // file at that path. Example: a picked name ending in .anim becomes the same name
            // ending in .PwrAnim.
            if (selectedPath is null) throw new IOException("Choose a local or mounted file location for this sequence.");
            // Some file dialogs return the selected name exactly. Normalize it and confirm when the
            // normalized name points at a different, already existing file.
            string path = Path.ChangeExtension(selectedPath, "PwrAnim");
            if (!string.Equals(selectedPath, path, StringComparison.Ordinal)
                    && File.Exists(path) && MessageBox.Show(
                        "Replace the existing file?\n" + path, "Confirm Save",
                        MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No, 520)
                        != MessageBoxResult.Yes)
                return;
            // UTF-8 without a byte-order mark.
            byte[] data = new UTF8Encoding(false).GetBytes(captured.Serialize());
            DocumentFileSave.Write(path, stream => stream.Write(data));
            captured.SetStatus("Animation exported. Scene save includes all animations automatically.");
        }
        catch (Exception exception) { editor.SetStatus("Could not save sequence: " + exception.Message); }
    }
    /// <summary>
    /// async void like Save, so failures become status text. The captured editor and context are
    /// rechecked after the awaits before anything is loaded.
    /// </summary>
    internal async void Load()
    {
        try
        {
            if (CommandActive || !EnsureContext() || editor.Node.Parent is not AnimationContainer)
            {
                editor.SetStatus("Create or select an animation before importing.");
                return;
            }
            AnimationEditor captured = editor;
            IStorageProvider? storage = TopLevel.GetTopLevel(commands)?.StorageProvider;
            if (storage is null) return;
            var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Import animation",
                AllowMultiple = false,
                FileTypeFilter = new[] { new FilePickerFileType("Power Surfacing animation") { Patterns = new[] { "*.PwrAnim", "*.pwranim", "*.pwanim" } } }
            });
            if (files.Count == 0) return;
            using Stream stream = await files[0].OpenReadAsync();
            using var reader = new StreamReader(stream);
            // The buffer holds one character more than 4 MiB. A file of exactly 4,194,304
            // characters leaves count below capacity, while a longer one fills all 4,194,305 slots
            // and is rejected as too large.
            char[] buffer = new char[4 * 1024 * 1024 + 1];
            int count = 0, read;
            // The read loop stops at capacity or end of stream, because ReadAsync returns 0 at the
            // end.
            while (count < buffer.Length && (read = await reader.ReadAsync(buffer.AsMemory(count, buffer.Length - count))) > 0)
                count += read;
            if (count == buffer.Length) throw new InvalidDataException("The animation sequence is too large.");
            // The pickers await, so the editor or document may have changed. In that case the
            // import is abandoned instead of writing into another sequence.
            if (!ReferenceEquals(captured, editor) || !ReferenceEquals(context, Global.OpenContext) || captured.Node?.IsDisposed == true)
            {
                editor.SetStatus("The active model or animation changed. Import the file again.");
                return;
            }
            // The sequence's own DocumentId is passed so imported tracks are tied to this
            // document.
            captured.Load(new string(buffer, 0, count), captured.Sequence.DocumentId);
            // Importers may deliberately supply a marker for an object in another model. The
            // timeline must still preserve it, but make those incomplete imports visible.
            (Guid Id, string Name)[] ownerless = captured.Sequence.ObjectTracks
                .SelectMany(track => track.ObjectIds.Where(id => context!.GetChildByGuid(id) is not AbsGeometricObject)
                    .Select(id => (id, name: track.ObjectNames.GetValueOrDefault(id) ?? id.ToString())))
                .Distinct().ToArray();
            // Imported object ids that do not resolve to geometric objects are reported. The
            // message lists up to four distinct names, falling back to the id when no name is
            // stored, and counts the distinct ids.
            string examples = string.Join(", ", ownerless.Select(item => item.Name).Distinct().Take(4));
            captured.SetStatus(ownerless.Length == 0 ? "Animation sequence loaded."
                : $"Sequence loaded; {ownerless.Select(item => item.Id).Distinct().Count()} objects could not be matched: {examples}. Assign missing or duplicate-name objects to their tracks.");
        }
        catch (Exception exception) { editor.SetStatus("Could not load sequence: " + exception.Message); }
    }

    /// <summary>
    /// Idempotent. disposed is set first, so Ended handlers fired by the closes below return early
    /// instead of refreshing a workspace that is being torn down.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        Global.OpenContextChanged -= QueueContextRestore;
        explodeCommand?.Close();
        multiTrackCommand?.Close();
        spatialMirrorWindow?.Close();
        rotateObjectCommand?.Close();
        walkAroundWindow?.Close();
        assignmentWindow?.Close();
        keyframeController?.Dispose();
        objectPathOverlay?.Dispose();
        addToTrackCommand?.Close();
        // The camera container's graphics are unsuppressed so the scene keeps drawing them after
        // this workspace is gone.
        if (cameraLibrary != null) cameraLibrary.Container.SuppressEditorGraphics = false;
        animationCommand?.Close();
        cameraCommand?.Close();
        if (objectAnimation is not null)
        {
            commands.SetAnimationObjectEditing(false);
            objectAnimation.EditingChanged -= ObjectAnimationEditingChanged;
            objectAnimation.Dispose();
            objectAnimation = null;
        }
        contextTimer.Stop();
        if (objectViewer is not null)
        {
            objectViewer.AnimationNodeSelected -= EditGraphNode;
            objectViewer.AnimationTrackHovered -= HoverObjectViewerTrack;
            objectViewer.AnimationTrackEditRequested -= EditObjectTrack;
        }
        window.PropertyChanged -= WindowChanged;
        viewer.PropertyChanged -= ViewerChanged;
        viewer.Browser.NodeSelected -= SelectViewerNode;
        viewer.Browser.AnimationNodesSelected -= SelectAnimationViewerNodes;
        viewer.Browser.DeleteAnimationSelectionRequested -= DeleteAnimationSelection;
        viewer.Browser.CameraTimelineSelected -= SelectCameraTimeline;
        viewer.Browser.CopyCameraRequested -= CopyViewerCamera;
        viewer.Browser.ShowCameraRequested -= ShowViewerCamera;
        viewer.Browser.EditCameraRequested -= EditViewerCamera;
        viewer.Browser.DeleteCameraRequested -= DeleteViewerCamera;
        viewer.Browser.UndoCameraRequested -= UndoViewerCamera;
        viewer.Browser.RedoCameraRequested -= RedoViewerCamera;
        viewer.Browser.CameraVisibilityChanged -= SetCameraVisibility;
        // Hover is cleared while the browser is still partly subscribed, before the track events
        // are unhooked.
        viewer.Browser.ClearTrackHover();
        viewer.Browser.TrackVisibilityChanged -= SetTrackVisibility;
        viewer.Browser.TrackPlaybackChanged -= SetTrackPlayback;
        viewer.Browser.DeleteTrackRequested -= DeleteViewerTrack;
        viewer.Browser.ObjectTrackEditRequested -= EditObjectTrack;
        viewer.Browser.TrackHovered -= HoverViewerTrack;
        viewer.Browser.MotionAssignmentRequested -= AssignViewerMotion;
        viewer.Browser.CameraDropped -= DropViewerCamera;
        if (cameraLibrary != null) cameraLibrary.Changed -= QueueViewerRefresh;
        Global.SetAnimationHoveredNodes(Array.Empty<GraphNode>());
        editor.AddRequested -= Add;
        editor.MembershipRequested -= Membership;
        editor.CopyMotionRequested -= CopyMotion;
        editor.AddObjectsToTrackRequested -= AddTrackObjects;
        editor.ExplodeRequested -= StartExplode;
        editor.RotateObjectRequested -= StartRotateObject;
        editor.SpatialMirrorRequested -= ShowSpatialMirror;
        editor.AnimationRenderRequested -= RenderCurrentAnimation;
        editor.EndAnimatingRequested -= EndEditing;
        editor.CanEndAnimating = null;
        editor.AnimationEditingActive = null;
        editor.AnimationPreviewRequested -= PreviewVideo;
        editor.TrackEditRequested -= EditObjectTrack;
        editor.WalkAroundRequested -= ShowWalkAround;
        editor.MotionSelected -= Select;
        editor.MotionHovered -= Hover;
        editor.Selection.Changed -= RevealViewerSelection;
        editor.Changed -= QueueViewerRefresh;
        editor.Changed -= UpdateTrackDisplay;
        modePanel?.Dispose();
        commands.SetAnimationModePanelVisible(false);
        sceneCameraOverlay?.Dispose();
        // Detach before disposal so no late header event or invalidation reaches this panel.
        if (bar is not null) bar.Timeline.ObjectTrackEditRequested -= EditObjectTrack;
        cameraSpatial?.Dispose();
        cameraPathOverlay?.Dispose();
        cameraController?.Dispose();
        bar?.Dispose();
        sceneCameraTools?.Dispose();
        fCurveWindow?.Close();
        fCurveWindow = null;
        // The editing mode is closed last. EditingModeEnded then runs with disposed set and skips
        // its AnimationsChanged notification.
        editingMode?.Close();
    }
    private void StartExplode()
    {
        // Importing/authoring commands own the command stack. Replacing an active command here
        // leaves that command's close path waiting for a SelectionMode callback that never comes.
        if (CommandActive) { editor.SetStatus("Accept or cancel the current command first."); return; }
        // Checks that a document is open and enters animation mode before pushing the command.
        if (!EnsureContext() || !EnterEditingMode()) return;
        keyframeController?.Stop();
        cameraSpatial?.Stop();
        editor.RequestPause();
        // The command mode is created with false here, while StartRotateObject passes true to the
        // same constructor.
        explodeCommand = new AddToTrackCommandMode(context!, editor, false);
        explodeCommand.Ended += ExplodeEnded;
        commands.SetAnimationModePanelVisible(false);
        bar!.IsEnabled = false;
        commands.Open();
        // If the push throws, the new command is closed and the exception is rethrown, so its
        // Ended handler can clear the field.
        try { Global.CommandModeController.PushCommandMode(explodeCommand); }
        catch { explodeCommand?.Close(); throw; }
        RefreshViewer();
        AnimationsChanged?.Invoke();
    }
    private void ExplodeEnded()
    {
        if (explodeCommand != null) explodeCommand.Ended -= ExplodeEnded;
        explodeCommand = null;
        // After disposal, or during a rebind in the handlers that also check binding, the Ended
        // handlers only clear their fields.
        if (disposed) return;
        bar!.IsEnabled = !CommandActive && editor.Node.Parent is AnimationContainer;
        commands.SetAnimationModePanelVisible(window.IsOpen && !CommandActive);
        RefreshViewer();
        AnimationsChanged?.Invoke();
    }
    /// <summary>
    /// Key insertion needs a live editor and document that is the open one. During object editing
    /// the object controller decides, and otherwise it requires no running command, a bar not
    /// limited to a time selection, and at least one insertion track.
    /// </summary>
    private bool CanInsertTimelineKey()
    {
        if (disposed || editor?.Node.IsDisposed != false || context?.IsDisposed != false
                || !ReferenceEquals(context, Global.OpenContext)) return false;
        if (objectAnimation?.Editing == true) return objectAnimation.CanInsertKeyAtPlayhead;
        return !CommandActive && bar?.Timeline.TimeSelectionOnly != true
            && editor.KeyInsertionTracks.Length > 0;
    }
    private void InsertTimelineKey()
    {
        if (!CanInsertTimelineKey()) return;
        if (objectAnimation?.Editing == true)
        {
            objectAnimation.InsertKeyAtPlayhead();
            return;
        }
        // Each target track's existing key ids are snapshotted first, so the keys created by the
        // insert can be told apart afterwards.
        var selected = editor.KeyInsertionTracks;
        // The snapped time is captured before the insert, because the posing seek below must use
        // the same time.
        double time = editor.SnapTime(editor.Time);
        var createdKeys = selected.ToDictionary(track => track.Id,
            track => track.PrimaryChannel.Keyframes.Select(key => key.Id).ToHashSet());
        editor.InsertSelectedTrackKeys();
        // A track counts as affected only if it still belongs to the sequence and gained a key id
        // missing from its snapshot.
        var affectedTracks = selected.Where(track => track.Parent == editor.Sequence
            && track.PrimaryChannel.Keyframes.Any(key => !createdKeys[track.Id].Contains(key.Id))).ToArray();
        // The flow continues into posing only when an object track with members received a key.
        // Otherwise the insert stays a plain timeline edit.
        if (!affectedTracks.Any(track => track.Kind == IwAnimationTrackKind.Objects && track.ObjectIds.Count > 0)) return;
        // Keyframe insertion deliberately remains an ordinary timeline operation. Create every
        // member track's key at the captured time, then pose every member track from that time.
        editor.Seek(time, false);
        // Two or more affected tracks open multi-track editing; exactly one opens single-track
        // editing at the playhead.
        if (affectedTracks.Length > 1) EditMultipleTracks(affectedTracks);
        else objectAnimation?.EditTrackAtPlayhead(affectedTracks[0]);
    }
    /// <summary>
    /// Edits several tracks together. After stopping controllers it re-resolves every track by id
    /// against the current sequence and aborts unless at least two remain and all were found.
    /// </summary>
    private void EditMultipleTracks(IwAnimationTrack[] tracks)
    {
        if (CommandActive) { editor.SetStatus("Accept or cancel the current command first."); return; }
        if (!EnsureContext() || !EnterEditingMode()) return;
        var resolved = tracks.Select(t => t.Id).ToArray();
        keyframeController?.Stop();
        cameraSpatial?.Stop();
        editor.RequestPause();
        // A missing id yields null despite the ! operator, and the next line checks for that.
        tracks = resolved.Select(id => editor.Sequence.Tracks.FirstOrDefault(t => t.Id == id)!).ToArray();
        if (tracks.Length < 2 || tracks.Any(t => t == null)) return;
        multiTrackCommand = new EditTracksCommandMode(editor, context!, tracks);
        multiTrackCommand.Ended += MultiTrackEnded;
        bar!.IsEnabled = false;
        commands.SetAnimationModePanelVisible(false);
        RefreshViewer();
        commands.Open();
        Global.CommandModeController.PushCommandMode(multiTrackCommand);
    }
    private void MultiTrackEnded()
    {
        multiTrackCommand!.Ended -= MultiTrackEnded;
        multiTrackCommand = null;
        // During disposal or a rebind, only the field is cleared.
        if (disposed || binding) return;
        bar!.IsEnabled = !CommandActive && editor.Node.Parent is AnimationContainer;
        commands.SetAnimationModePanelVisible(window.IsOpen && !CommandActive);
        RefreshViewer();
        Global.RepaintAllViews();
        AnimationsChanged?.Invoke();
    }

    /// <summary>
    /// Exposes the running add-to-track membership command, if any.
    /// </summary>
    internal AddToTrackCommandMode? AddToTrackCommand => addToTrackCommand;

    /// <summary>
    /// Both actions use the track the editor requested as source and fall back to its selected
    /// track.
    /// </summary>
    private void CopyMotion()
    {
        ShowMotionAssignment(true, editor?.RequestedMotionSource ?? editor?.Selected);
    }

    private void AddTrackObjects()
    {
        ShowMotionAssignment(false, editor?.RequestedMotionSource ?? editor?.Selected);
    }

    /// <summary>
    /// Binds the track's owning sequence first so the assignment runs against the editor that owns
    /// it.
    /// </summary>
    private void AssignViewerMotion(IwAnimationTrack track, bool copy)
    {
        if (CommandActive || !EnsureContext()
                || track?.Parent is not IwAnimationSequence owner || owner.Parent != context!.AnimationContainer) return;
        SwitchAnimation(owner);
        ShowMotionAssignment(copy, track);
    }

    /// <summary>
    /// The membership path skips the dialog and queues add-to-track commands. The copy path opens a
    /// modal dialog, after snapshotting the animation and scene selections and filters so they can
    /// be restored if nothing is applied.
    /// </summary>
    private async void ShowMotionAssignment(bool copy, IwAnimationTrack? source = null)
    {
        if (CommandActive || !EnsureContext() || editor.Node.Parent is not AnimationContainer) return;
        // Membership uses the editor's requested track set, or a single track taken from the
        // source or the selection.
        if (!copy)
        {
            // A selected set is the default no-prompt path. Otherwise normalize one double-click
            // track and enter multi-track membership directly, without the Import-only picker.
            StartAddToTracks(editor.RequestedMembershipTracks ?? [source ?? editor.Selected]);
            return;
        }
        if (TopLevel.GetTopLevel(commands) is not Window owner) return;
        // Only one assignment dialog exists at a time. An older one is closed before the new one
        // is created.
        assignmentWindow?.Close();
        keyframeController?.Stop();
        cameraSpatial?.Stop();
        editor.RequestPause();
        AnimationEditor capturedEditor = editor;
        PlatformContext? capturedContext = context;
        // Both selection filters and both selections are snapshotted so CleanUp can put them back
        // when the dialog ends without applying a track.
        AnimationSelectionFilter priorAnimationFilter = capturedEditor.Selection.Filter;
        GraphNode[] priorAnimationSelection = capturedEditor.Selection.SelectedNodes.ToArray();
        TopologyType priorObjectFilter = capturedContext!.ObjectExec.ActiveSelectionFilter;
        Guid[] priorSceneSelection = capturedContext.ObjectExec.GetSelectedNodes()
            .Where(node => node != null && !node.IsDisposed).Select(node => node.UniqueGUID).ToArray();
        // Set by the dialog's pick callback. Only then does CleanUp need to undo the filter and
        // selection changes.
        bool selectingSceneObjects = false;
        bool cleanedUp = false;
        // The first callback tells the dialog whether its editor and document are still current.
        // The second switches the scene into object picking by clearing the selection, selecting
        // objects only, and returning focus to the main window.
        MotionAssignmentWindow dialog = new(editor, context!, copy, source,
            () => !disposed && ReferenceEquals(editor, capturedEditor) && ReferenceEquals(context, capturedContext),
            () =>
            {
                if (disposed || !ReferenceEquals(editor, capturedEditor) || !ReferenceEquals(context, capturedContext))
                    return;
                selectingSceneObjects = true;
                capturedEditor.Selection.Filter = AnimationSelectionFilter.None;
                capturedContext.ObjectExec.ClearSelection();
                capturedContext.ObjectExec.ActiveSelectionFilter = TopologyType.Object;
                capturedEditor.SetStatus("Select objects in the viewport or Object Browser, then choose Add To Track.");
                Global.SetAnimationHoveredNodes(Array.Empty<GraphNode>());
                Global.RepaintAllViews();
                owner.Activate();
            });
        assignmentWindow = dialog;
        // Runs once whatever way the dialog ends. It clears the field only if it still refers to
        // this dialog, restores filters and, when nothing was applied, the prior selections, then
        // re-enables the bar and panel.
        void CleanUp()
        {
            if (cleanedUp) return;
            cleanedUp = true;
            if (ReferenceEquals(assignmentWindow, dialog)) assignmentWindow = null;
            // After a rebind or document switch, the captured selections belong elsewhere, so
            // nothing is restored.
            if (disposed || !ReferenceEquals(editor, capturedEditor) || !ReferenceEquals(context, capturedContext)) return;
            if (selectingSceneObjects)
            {
                capturedContext.ObjectExec.ActiveSelectionFilter = priorObjectFilter;
                capturedEditor.Selection.Filter = priorAnimationFilter;
                if (dialog.AppliedTrack is null)
                {
                    capturedEditor.Selection.Replace(priorAnimationSelection);
                    var selection = new IwTArray<GraphNode>();
                    foreach (Guid id in priorSceneSelection)
                        if (capturedContext.GetChildByGuid(id) is GraphNode node && !node.IsDisposed) selection.Add(node);
                    capturedContext.ObjectExec.Select(selection, SelectAction.AddToSelectionList);
                }
            }
            bar!.IsEnabled = !CommandActive && editor.Node.Parent is AnimationContainer;
            commands.SetAnimationModePanelVisible(window.IsOpen && !CommandActive);
            RefreshViewer();
            AnimationsChanged?.Invoke();
        }
        // The bar and mode panel are disabled for the whole modal session, and finally runs
        // CleanUp even when ShowDialog throws.
        try
        {
            bar!.IsEnabled = false;
            commands.SetAnimationModePanelVisible(false);
            RefreshViewer();
            AnimationsChanged?.Invoke();
            await dialog.ShowDialog(owner);
        }
        // Rare focus/lifetime failures should leave the animation usable.
        catch (InvalidOperationException ex) { if (!disposed) capturedEditor.SetStatus("Unable to open motion assignment: " + ex.Message); }
        finally { CleanUp(); }
    }
    /// <summary>
    /// Filters and deduplicates the targets, starts the first one, and queues the rest by id.
    /// Example: tracks A, B and B start A and queue one B.
    /// </summary>
    private void StartAddToTracks(IEnumerable<IwAnimationTrack> tracks)
    {
        var queue = tracks.Where(t => MembershipAnimationCommand.CanTarget(editor, t)).Distinct().ToArray();
        pendingMembershipTracks = new(queue.Skip(1).Select(t => t.Id));
        var first = queue.FirstOrDefault();
        if (first is null) { editor.SetStatus("Select an object track first."); return; }
        StartAddToTrack(first);
    }

    /// <summary>
    /// Any failure to start clears the remaining queue, so a broken batch does not keep prompting.
    /// </summary>
    private void StartAddToTrack(IwAnimationTrack track)
    {
        if (!EnterEditingMode()) { pendingMembershipTracks.Clear(); return; }
        keyframeController?.Stop();
        cameraSpatial?.Stop();
        editor.RequestPause();
        // The track is re-resolved by id in the current sequence, because the instance passed in
        // may be stale.
        track = editor.Sequence.ObjectTracks.FirstOrDefault(t => t.Id == track?.Id)!;
        if (!MembershipAnimationCommand.CanTarget(editor, track))
        { pendingMembershipTracks.Clear(); editor.SetStatus("Select an object track first."); return; }
        var mode = new AddToTrackCommandMode(context!, editor, track);
        addToTrackCommand = mode;
        mode.Ended += AddToTrackEnded;
        commands.SetAnimationModePanelVisible(false);
        bar!.IsEnabled = false;
        commands.Open();
        // If the push throws, the queue is cleared and the mode closed before rethrowing.
        try { Global.CommandModeController.PushCommandMode(mode); }
        catch { pendingMembershipTracks.Clear(); mode.Close(); throw; }
        if (pendingMembershipTracks.Count > 0)
            editor.SetStatus($"Editing objects in {track.Name}. Accept advances to the next track ({pendingMembershipTracks.Count} remaining); Cancel stops editing the selected tracks.");
        RefreshViewer();
        AnimationsChanged?.Invoke();
    }

    /// <summary>
    /// Cancelling, or disposal, clears the batch. After an accept, the next queued track is started
    /// from a posted callback.
    /// </summary>
    private void AddToTrackEnded()
    {
        // Accepted is read before the field is cleared.
        bool accepted = addToTrackCommand?.Accepted == true;
        if (addToTrackCommand != null) addToTrackCommand.Ended -= AddToTrackEnded;
        addToTrackCommand = null;
        if (!accepted || disposed) pendingMembershipTracks.Clear();
        if (disposed) return;
        bar!.IsEnabled = !CommandActive && editor.Node.Parent is AnimationContainer;
        commands.SetAnimationModePanelVisible(window.IsOpen && !CommandActive);
        RefreshViewer();
        AnimationsChanged?.Invoke();
        // Defer the next selection prompt so this command mode is fully gone first.
        if (pendingMembershipTracks.Count > 0)
        {
            var batch = pendingMembershipTracks;
            var capturedEditor = editor;
            var capturedContext = context;
            Dispatcher.UIThread.Post(() =>
            {
                // A newer batch has replaced this queue object, so this continuation stops.
                if (!ReferenceEquals(batch, pendingMembershipTracks)) return;
                // Any change of editor or document, a running command, or a disposed sequence
                // abandons the rest of the batch.
                if (disposed || CommandActive || !ReferenceEquals(context, capturedContext)
                        || !ReferenceEquals(editor, capturedEditor) || context?.IsDisposed != false
                        || !ReferenceEquals(context, Global.OpenContext) || editor.Node.IsDisposed)
                { batch.Clear(); return; }
                // Skips ids that no longer resolve or cannot be targeted. Example: with B deleted
                // and C queued, B is dequeued and skipped and C starts with an empty queue.
                while (batch.Count > 0)
                {
                    Guid id = batch.Dequeue();
                    var candidate = editor.Sequence.ObjectTracks.FirstOrDefault(t => t.Id == id);
                    if (MembershipAnimationCommand.CanTarget(editor, candidate)) { StartAddToTrack(candidate!); return; }
                }
            });
        }
    }
    private void StartRotateObject()
    {
        // Importing/authoring commands own the command stack. Replacing an active command here
        // leaves that command's close path waiting for a SelectionMode callback that never comes.
        if (CommandActive) { editor.SetStatus("Accept or cancel the current command first."); return; }
        // Same entry checks as StartExplode, with the command created for rotation.
        if (!EnsureContext() || !EnterEditingMode()) return;
        keyframeController?.Stop();
        cameraSpatial?.Stop();
        editor.RequestPause();
        rotateObjectCommand = new AddToTrackCommandMode(context!, editor, true);
        rotateObjectCommand.Ended += RotateObjectEnded;
        commands.SetAnimationModePanelVisible(false);
        bar!.IsEnabled = false;
        commands.Open();
        try { Global.CommandModeController.PushCommandMode(rotateObjectCommand); }
        catch { rotateObjectCommand?.Close(); throw; }
        RefreshViewer();
        AnimationsChanged?.Invoke();
    }
    private void RotateObjectEnded()
    {
        if (rotateObjectCommand != null) rotateObjectCommand.Ended -= RotateObjectEnded;
        rotateObjectCommand = null;
        // During disposal or a rebind, only the field is cleared.
        if (disposed || binding) return;
        bar!.IsEnabled = !CommandActive && editor.Node.Parent is AnimationContainer;
        commands.SetAnimationModePanelVisible(window.IsOpen && !CommandActive);
        RefreshViewer();
        AnimationsChanged?.Invoke();
    }

    /// <summary>
    /// Mirrors tracks spatially. It requires an editable sequence in the container and animation
    /// mode, and it gets its tracks from the editor before checking CanSpatialMirror.
    /// </summary>
    private void ShowSpatialMirror()
    {
        if (CommandActive || !EnsureContext() || editor.Node.Parent is not AnimationContainer) return;
        if (!EnterEditingMode()) return;
        var tracks = editor.SpatialMirrorTracks;
        if (!editor.CanSpatialMirror) return;
        keyframeController?.Stop();
        cameraSpatial?.Stop();
        editor.RequestPause();
        spatialMirrorWindow = new SpatialMirrorCommandMode(editor, context!, tracks);
        spatialMirrorWindow.Ended += SpatialMirrorEnded;
        bar!.IsEnabled = false;
        commands.SetAnimationModePanelVisible(false);
        RefreshViewer();
        commands.Open();
        Global.CommandModeController.PushCommandMode(spatialMirrorWindow);
    }

    /// <summary>
    /// The views are repainted because the command may have moved objects along mirrored paths.
    /// </summary>
    private void SpatialMirrorEnded()
    {
        spatialMirrorWindow!.Ended -= SpatialMirrorEnded;
        spatialMirrorWindow = null;
        if (disposed || binding) return;
        bar!.IsEnabled = !CommandActive && editor.Node.Parent is AnimationContainer;
        commands.SetAnimationModePanelVisible(window.IsOpen && !CommandActive);
        RefreshViewer();
        Global.RepaintAllViews();
        AnimationsChanged?.Invoke();
    }
    /// <summary>
    /// Walk Around needs a sequence in the container that AnimationEditCommand allows to edit,
    /// animation mode, and an active viewport camera to start from.
    /// </summary>
    private void ShowWalkAround()
    {
        // Walk Around is for an active editable animation, not a bridge back from New Animation.
        if (CommandActive || !EnsureContext()
                || editor.Node.Parent is not AnimationContainer
                || !AnimationEditCommand.CanEdit(editor)) return;
        if (!EnterEditingMode()) return;
        IwCamera? currentCamera = Global.ActiveViewport?.Camera?.CameraDefinition;
        if (currentCamera == null)
        {
            editor.SetStatus("Activate a model viewport before creating Walk Around.");
            return;
        }
        keyframeController?.Stop();
        cameraSpatial?.Stop();
        editor.RequestPause();
        // The owning document, the starting viewport pose and the timeline view are captured
        // before the command begins.
        PlatformContext walkOwner = context!;
        IwCameraPose starting = IwCameraPose.Capture(currentCamera);
        // The view is restored with true as the mode starts, and again with false when it ends.
        AnimationBar.TimelineView timelineView = bar!.CaptureTimelineView();
        bar.RestoreTimelineView(timelineView, true);
        var mode = new WalkAroundWindow(editor, walkOwner, starting);
        walkAroundWindow = mode;
        // The handler clears the field only if it still holds this mode, then re-enables the bar
        // and panel unless another command is running.
        mode.Ended += () =>
        {
            if (ReferenceEquals(walkAroundWindow, mode)) walkAroundWindow = null;
            if (disposed) return;
            bar.RestoreTimelineView(timelineView, false);
            bar.IsEnabled = !CommandActive;
            commands.SetAnimationModePanelVisible(window.IsOpen && !CommandActive);
            sceneCameraTools?.Refresh();
            RefreshViewer();
            AnimationsChanged?.Invoke();
        };
        commands.SetAnimationModePanelVisible(false);
        bar.IsEnabled = false;
        commands.Open();
        Global.CommandModeController.PushCommandMode(mode);
        // Show runs after the push, so the timeline and viewer are open while Walk Around runs.
        Show();
        RefreshViewer();
        AnimationsChanged?.Invoke();
    }
}
