using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Teltazo.AvaloniaUI;
using Teltazo.SolidsSharp.Core;

using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Animation;
using AnimationKey = Teltazo.VPGATopLevelObjects.Animation.IwAnimationKeyframe;
using Teltazo.PelsaVia.Animation;

namespace Teltazo.Cyborg3D.Animation;

// Interactive mode for moving exactly one selected timeline keyframe or separately selected path handle.
internal sealed class AnimationKeyframeEditMode : AbstractTopLevelInteractiveCommandMode
{
    private readonly AnimationEditor editor;
    private readonly PlatformContext context;
    private readonly AnimationPathOverlay overlay;
    private TransformGizmo? gizmo;
    private AnimationPathOverlay.Handle? draggingHandle;
    private ObjectKeyframeTransform.Frame? rotationFrame;
    private ObjectKeyframeTransform.Frame? dragRotationFrame;
    private IwObjectTransformPose? dragPose;
    private (AnimationKey, IwVector3d, IwCameraPose?)[]? segmentKeys;
    internal event Action? Ended;
    private bool ended;
    private bool paused;
    private Guid propertyTargetId;
    private StackPanel? propertyPanel;
    private AnimationKeyframePanel? keyframeProperties;
    private AnimationSegmentTimingPanel? segmentTiming;
    private AnimationSegmentPanel? segmentProperties;
    private AnimationEasingPanel? easingProperties;
    private StackPanel? positionInterpolationPanel;
    private ComboBox? positionInterpolation;
    private bool refreshingProperties;
    private AnimationEditor.PropertyEditHistory? propertyHistory;
    internal bool Dragging => draggingHandle is not null;

    // Wire the selected-key interactor to its owning main-window editor.
    internal AnimationKeyframeEditMode(AnimationEditor editor, PlatformContext context,
        AnimationPathOverlay overlay) : base(null)
    {
        this.editor = editor;
        this.context = context;
        this.overlay = overlay;
    }

    /// <summary>
    /// The mode is live only while not ended or paused, its context is still the open one, and
    /// neither the context nor the editor node is disposed. Either the property panel must be open
    /// or the path overlay must be visible. Every input and edit entry point checks this first.
    /// </summary>
    private bool Current => !ended && !paused &&
        // Concrete command modes can remain suspended on the stack while another mode opens above them.
        ReferenceEquals(context, Global.OpenContext) && !context.IsDisposed && !editor.Node.IsDisposed &&
        (EditingProperties || overlay.Visible);

    // Keep the repairable current path visible through transient non-topology owner rebuilds and failures.
    public override bool DoesCommandModifyExistingObjects() => false;

    // Show a gizmo only for one key that can still be committed under the session budget.
    public override void SnapGizmoPlacements()
    {
        if (gizmo is null || Dragging) return;
        var selected = overlay.SelectedHandle();
        // The gizmo shows only when the mode is live, playback is stopped and the overlay has a
        // selected handle. Any of these being false hides it and skips the placement below.
        gizmo!.IsNodeVisible = Current && !editor.IsPlaying && selected is not null;
        if (!gizmo.IsNodeVisible) return;
        // Rotation is offered only for handles that ObjectKeyframeTransform.CanRotate accepts. All
        // other handles get a translate-only gizmo, with rotation and scaling both suppressed.
        bool orientation = ObjectKeyframeTransform.CanRotate(selected);
        rotationFrame = orientation
            ? ObjectKeyframeTransform.CreateFrame(editor, context, (IwObjectTransformKeyframe)selected!.Key,
                selected.ObjectId)
            : null;
        gizmo.ComponentSuppressionFlags = orientation
            ? TransformGizmo.SuppressSubGizmoFlags.SuppressScale
            : TransformGizmo.SuppressSubGizmoFlags.SuppressRotation |
              TransformGizmo.SuppressSubGizmoFlags.SuppressScale;
        // Visibility changes from playback or pause/recover do not otherwise force an immediate gizmo redraw.
        gizmo.NeedsUpdate = true;
        var keyPlacement = rotationFrame is null
            ? new IwAxis2Placement(selected!.Position)
            : (IwObjectTransformPose.Identity with
            {
                Rotation = rotationFrame.WorldRotation(
                    ((IwObjectTransformKeyframe)selected!.Key).Pose.Rotation)
            }).ToPlacement();
        // The origin is always the handle's on-screen position, even when the rotation comes from
        // the key's pose, so the gizmo sits on the handle.
        keyPlacement.Origin = selected.Position;
        gizmo.LocalPlacement = keyPlacement;
        // Setting the original placement to the same value makes the next drag measure from here
        // and not from an earlier placement.
        gizmo.OriginalLocalPlacement = keyPlacement;
        gizmo.NodePlacement = new(false);
        Global.RepaintAllViews();
    }

    // Start one session-wide edit for the currently selected handle.
    internal void BeginDrag()
    {
        if (Dragging || !Current) return;
        var handle = overlay.SelectedHandle();
        if (handle is null) return;
        editor.RequestPause();
        draggingHandle = handle;
        // The pose and rotation frame are captured once at drag start. Later rotation updates
        // rebuild the pose from this snapshot, so gizmo steps do not compound.
        dragPose = (handle.Key as IwObjectTransformKeyframe)?.Pose;
        dragRotationFrame = rotationFrame;
        segmentKeys = null;
        // Both segment endpoints are sampled once at grab time. Each later move applies the full
        // delta to these stored samples, not to already moved keys, so repeated moves do not
        // accumulate.
        if (handle.Kind == AnimationPathOverlay.HandleKind.Segment &&
            handle.Key.OutgoingSegment is { } segment)
            segmentKeys = new[] { segment.StartKeyframe, segment.EndKeyframe }.Select(key =>
                    (AnimationKey: key, sample: key is IwCameraKeyframe cameraKey
                        ? CameraPathGeometry.Vector(handle.Eye ? cameraKey.View.Eye : cameraKey.View.LookAt)
                        : ObjectPathGeometry.Evaluate(editor, context, key.Track, key.Time, null, null,
                            handle.ObjectId), orientation: (key as IwCameraKeyframe)?.View))
                .ToArray();
        // Seeking to the key's time comes before BeginEdit, so the edit transaction starts from
        // the scene as it stands at that key.
        editor.Seek(handle.Key.Time, false);
        editor.BeginEdit();
    }

    // Convert a screen-space replacement position into the selected key's own local value.
    internal void MoveSelected(IwVector3d position)
    {
        if (!Current) return;
        // BeginDrag does nothing once a drag is open, so every move after the first reuses the
        // same handle and transaction.
        BeginDrag();
        var handle = draggingHandle;
        // A handle whose key is no longer owned by the selection is ignored, and nothing is
        // written.
        if (handle is null || !editor.Selection.Owns(handle.Key)) return;
        try
        {
            if (handle.Kind == AnimationPathOverlay.HandleKind.Segment)
            {
                // The delta is measured from the handle position recorded at grab time, not from
                // the keys' current positions.
                MoveSegment(position - handle.Position, handle);
                return;
            }
            if (handle.Kind != AnimationPathOverlay.HandleKind.Keyframe)
            {
                // Tangent points may move independently from their node and other tangent.
                IwCameraVector pointDelta;
                if (handle.Key is IwObjectTransformKeyframe objectTangentKey)
                    pointDelta = ObjectPathGeometry.MovedPose(editor, context, objectTangentKey, position,
                        handle.ObjectId).Translation - objectTangentKey.Pose.Translation;
                else if (handle.Key is IwCameraKeyframe cameraTangentKey)
                {
                    // The tangent delta is taken against the eye or look-at point, whichever the
                    // handle represents.
                    pointDelta = new IwCameraVector(position.x, position.y, position.z) -
                        (handle.Eye ? cameraTangentKey.View.Eye : cameraTangentKey.View.LookAt);
                }
                else return;
                // The bool is true only for the outgoing tangent. Every other non-node,
                // non-segment kind is treated as incoming.
                editor.MovePathHandle(handle.Key, handle.Eye, handle.Kind ==
                    AnimationPathOverlay.HandleKind.OutgoingTangent, pointDelta);
                return;
            }
            if (handle.Key is IwObjectTransformKeyframe objectKey)
                objectKey.Pose = ObjectPathGeometry.MovedPose(editor, context, objectKey, position, handle.ObjectId);
            else if (handle.Key is IwCameraKeyframe cameraKey)
            {
                // Preserve whichever point was not selected as the stable aiming direction.
                var moved = new IwCameraVector(position.x, position.y, position.z);
                editor.SetCameraKeyView(cameraKey, cameraKey.View.WithPoints(handle.Eye ? moved : cameraKey.View.Eye,
                    handle.Eye ? cameraKey.View.LookAt : moved));
            }
            editor.Notify();
        }
        catch (InvalidDataException error) { editor.SetStatus(error.Message); }
    }

    // Retarget every endpoint by the initially grabbed segment handle.
    private void MoveSegment(IwVector3d delta, AnimationPathOverlay.Handle handle)
    {
        if (segmentKeys is null) return;
        // All new object poses are computed through ToArray before any assignment, so each pose
        // comes from the pre-move samples. They are then assigned starting from the end key.
        if (handle.Key is IwObjectTransformKeyframe)
            foreach (var (key, pose) in Enumerable.Reverse(segmentKeys.Select(sample =>
                    ((IwObjectTransformKeyframe)sample.Item1, ObjectPathGeometry.MovedPose(editor, context,
                        (IwObjectTransformKeyframe)sample.Item1, sample.Item2 + delta, handle.ObjectId, null)))
                .ToArray()))
                key.Pose = pose;
        else foreach (var (cameraKey, view) in segmentKeys.Select(sample =>
                {
                    var point = sample.Item2 + delta;
                    var moved = new IwCameraVector(point.x, point.y, point.z);
                    // The camera point that was not grabbed keeps its sampled value, so only the
                    // eye or only the look-at point moves.
                    return ((IwCameraKeyframe)sample.Item1, sample.Item3!.WithPoints(
                        handle.Eye ? moved : sample.Item3.Eye, handle.Eye ? sample.Item3.LookAt : moved));
                }).ToArray())
                editor.SetCameraKeyView(cameraKey, view);
        editor.Notify();
    }

    // Move from either the transient drag gizmo or toolbar redo/undo while a drag remains open.
    private void TransformPoint(object? sender, TransformGizmo transform, bool once)
    {
        if (!Current) return;
        BeginDrag();
        var handle = draggingHandle;
        // Wide YPR controls update their internal Euler value progressively; use the final rotation match.
        if (handle?.Key is IwObjectTransformKeyframe objectKey && ObjectKeyframeTransform.CanRotate(handle) &&
            dragRotationFrame is not null && editor.Selection.Owns(objectKey))
        {
            try
            {
                var gizmoPose = IwObjectTransformPose.FromPlacement(transform.LocalPlacement);
                // The authored pose keeps the drag-start translation and other fields, replacing
                // only the rotation converted back out of the world frame.
                var authored = dragPose with
                {
                    Rotation = dragRotationFrame!.AuthoredRotation(gizmoPose.Rotation)
                };
                objectKey.Pose = ObjectPathGeometry.MovedPose(editor, context, objectKey, transform.LocalPlacement.Origin,
                    handle.ObjectId, authored);
                editor.Notify();
            }
            catch (InvalidDataException error) { editor.SetStatus(error.Message); }
        }
        else MoveSelected(transform.LocalPlacement.Origin);
        // A one-shot change, such as a toolbar step, commits its own transaction at once, so no
        // drag is left open.
        if (once) EndDrag(false);
    }

    // Commit or cancel the single motion transaction of the interactive session.
    internal void EndDrag(bool cancel)
    {
        // Ending with no open drag is a no-op, so the many callers below may call this freely.
        if (!Dragging) return;
        draggingHandle = null;
        dragRotationFrame = null;
        dragPose = null;
        segmentKeys = null;
        // The drag fields are cleared before the editor transaction ends, so code reached from
        // CancelEdit or EndEdit sees no open drag.
        if (cancel) editor.CancelEdit(); else editor.EndEdit();
        // The gizmo is re-placed after the key has moved or been restored.
        SnapGizmoPlacements();
    }

    // Start the second gizmo operation directly from the visible mode's left-drag.
    public override void MouseDown(object? sender, IwMouseData data)
    {
        if (!Current || gizmo is null || !data.LeftButton) return;
        // The sibling selection mode would otherwise render stale single-key selection handles during this mode.
        PickingExecutive.Instance.PerformPickingAt(data.X, data.Y);
        // The gizmo container gets the press first. A click it did not claim then falls through to
        // overlay handle picking, and a click on empty space clears the selection. An open
        // property panel keeps its selection.
        context.GizmoObjContainer.OnBegin(data.X, data.Y);
        if (!ReferenceEquals(context.GizmoObjContainer.ActiveGizmo, gizmo) &&
            !EditingProperties && !overlay.SelectAt(Global.ActiveViewport, data.X, data.Y)) editor.Selection.Clear();
    }

    public override void MouseMove(object? sender, IwMouseData data)
    {
        if (!Current || gizmo is null) return;
        PickingExecutive.Instance.PerformPickingAt(data.X, data.Y);
        context.GizmoObjContainer.OnMove(data.X, data.Y, 1);
        Global.RepaintAllViews();
    }

    public override void MouseUp(object? sender, IwMouseData data)
    {
        if (!Current) return;
        if (gizmo is not null && ReferenceEquals(context.GizmoObjContainer.ActiveGizmo, gizmo))
            context.GizmoObjContainer.OnEnd();
        // Every mouse release commits any open drag, whether or not the gizmo was active.
        EndDrag(false);
        // Keep ordinary selection/navigation clicks harmless, but let right-button drags pan the ordinary view.
        if (data.RightButton) Close();
    }

    // Apply graph-view edits through the same motion transaction as gizmo drags.
    public override void SetSelectedGizmoValue(double value)
    {
        // Control-by-control pose panels may continue editing after their gizmo has been retired.
        gizmo?.SetValue(value);
    }

    // Clear the active slider before delegating to the application's command-history stepper.
    public override void Undo(out bool handled)
    {
        // During a drag, undo cancels the open transaction and does not step back through history.
        // Otherwise the property history takes precedence over the editor's history.
        if (Dragging) EndDrag(true);
        else if (propertyHistory is not null) propertyHistory.Undo();
        else editor.Undo();
        handled = true;
    }

    [UICommand(UICommandType.Method, "Delete Operation", "Delete animation selection", Key.Delete,
        "Delete selected tracks, the whole tracks of selected segments, or a selected keyframe")]
    public void DeleteObjectsOrSubObjects()
    {
        // Any open drag is cancelled before deleting, so a deleted key is never committed by a
        // pending transaction.
        EndDrag(true);
        editor.DeleteSelected();
    }

    // Suppress the local handles while a modal value-changed stack is open.
    public override void PauseMode()
    {
        // Pausing commits an open drag rather than discarding it.
        EndDrag(false);
        paused = true;
        if (gizmo is not null) gizmo.IsNodeVisible = false;
    }

    // Restore edits only when the owning main window actually returns active.
    public override void RestartMode()
    {
        // A mode that ended while suspended removes itself from the stack when it becomes current
        // again, and does not resume.
        if (ended)
        {
            if (ReferenceEquals(Global.CommandModeController.CurrentCommandMode, this))
                Global.CommandModeController.PopCommandMode(false, false);
            return;
        }
        paused = false;
        SnapGizmoPlacements();
        if (EditingProperties) ShowPropertyPanel();
    }

    // The gizmo moves the selected key; the mode has no command of its own to begin or end.
    public override void BeginMode()
    {
        gizmo = new TransformGizmo("AnimationKeyframeMove", context.GizmoObjContainer, this, this, TransformPoint)
        { IsNodeVisible = false };
        gizmo.GizmoOnBeginEvent += GizmoDragStarted;
        gizmo.GizmoOnEndEvent += GizmoDragEnded;
        SnapGizmoPlacements();
    }

    public override void EndMode(bool cancelCommand = false)
    {
        // Close and popping the mode can both reach here.
        if (ended) return;
        EndDrag(cancelCommand);
        EndPropertyPanel(cancelCommand);
        ended = true;
        if (gizmo is not null && ReferenceEquals(context.GizmoObjContainer?.ActiveGizmo, gizmo)) context.GizmoObjContainer.OnEnd();
        gizmo?.Dispose();
        gizmo = null;
        Ended?.Invoke();
        Global.RepaintAllViews();
    }

    // Allow the invoking toggle to leave this mode without treating the close as cancellation.
    internal void Close()
    {
        // When this mode is on top, popping it lets the controller end it. Otherwise it is ended
        // directly.
        if (ReferenceEquals(Global.CommandModeController.CurrentCommandMode, this))
        {
            Global.CommandModeController.PopCommandMode(false, false);
            return;
        }
        EndMode(false);
    }

    internal bool EditingProperties => !ended && propertyPanel is not null;
    internal bool PropertiesTargetCurrent => editor.EditingPropertyNode?.UniqueGUID == propertyTargetId;
    internal event Action? PropertiesChanged;

    // Replace the exact-key toolbar with its matching property sheet.
    internal void OpenPropertyPanel()
    {
        // Only one panel can be open at a time. It also needs an editing target and a positive
        // AnimationEditCommand.CanEdit result.
        if (ended || propertyPanel is not null || editor.EditingPropertyNode is not { } target ||
            !AnimationEditCommand.CanEdit(editor)) return;
        // The target id is recorded so that a later property change can tell whether the panel
        // still matches the editor's target.
        propertyTargetId = target.UniqueGUID;
        propertyHistory = new(editor);
        CurrentCommand = new PropertyParameters(target is IwAnimationSegment);
        propertyPanel = new() { Name = "AnimationPropertyCommandPanel", Spacing = 4 };
        if (target is IwAnimationKeyframe)
        {
            keyframeProperties = new(editor);
            propertyPanel.Children.Add(keyframeProperties);
            positionInterpolation = new()
            {
                Name = "ObjectPositionInterpolation",
                ItemsSource = new[] { "Linear", "NURBS" }, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
            };
            // One keyframe has two adjacent-segment policies; text avoids presenting either edge as the only shape.
            ToolTip.SetTip(positionInterpolation,
                "Changes the position segments immediately before and after this keyframe.");
            positionInterpolationPanel = new StackPanel
            { Spacing = 3, Margin = new(6, 3, 6, 5) };
            positionInterpolationPanel.Children.Add(new TextBlock
            { Text = "Position interpolation", FontWeight = FontWeight.SemiBold });
            positionInterpolationPanel.Children.Add(positionInterpolation);
            propertyPanel.Children.Add(positionInterpolationPanel);
            positionInterpolation.SelectionChanged += (_, _) =>
            {
                // Programmatic selection changes made during refresh are ignored, so they are
                // never written back as edits.
                if (!refreshingProperties && Current &&
                    positionInterpolation.SelectedItem is string choice)
                    editor.SetSelectedObjectPositionInterpolation(choice);
            };
        }
        else
        {
            segmentTiming = new(editor); propertyPanel.Children.Add(segmentTiming);
            segmentProperties = new(editor, false); propertyPanel.Children.Add(segmentProperties);
            easingProperties = new(editor, null, "Animation", false); propertyPanel.Children.Add(easingProperties);
        }
        PropertiesChanged?.Invoke();
        GlobalCore.UICallback.SetGraphicsToolbarWindowCommands(true, true);
        ShowPropertyPanel();
        RefreshPropertyPanel();
    }

    private void ShowPropertyPanel()
    {
        if (propertyPanel is null || ended) return;
        GlobalCore.UICallback.SetGraphicsToolbarWindowCommands(true, true);
        (propertyPanel.Parent as Panel)?.Children.Remove(propertyPanel);
        GlobalCore.UICallback.SetPropertyGridObject(this);
        if (CurrentCommand.AttachedUIComponent is WpfGroup group &&
            group.Content is StackPanel commandPanel)
            commandPanel.Children.Add(propertyPanel);
    }

    private void RefreshPropertyPanel()
    {
        if (!EditingProperties || refreshingProperties) return;
        // The flag blocks re-entry and silences control change handlers while values are pushed
        // into them.
        refreshingProperties = true;
        try
        {
            // The panel stays visible but is disabled when the mode is not live or the editor now
            // targets a different node.
            propertyPanel!.IsEnabled = Current && PropertiesTargetCurrent;
            keyframeProperties?.Refresh();
            segmentTiming?.Refresh();
            segmentProperties?.Refresh();
            easingProperties?.Refresh();
            if (positionInterpolationPanel is not null)
            {
                bool applicable = editor.EditingKeyframe is IwObjectTransformKeyframe &&
                    editor.CanSetSelectedObjectPositionInterpolation;
                positionInterpolationPanel.IsVisible = applicable;
                // Inapplicable targets hide the control and clear its value, so a stale choice is
                // never shown.
                positionInterpolation!.SelectedItem = applicable
                    ? editor.SelectedObjectPositionInterpolation
                    : null;
            }
        }
        finally
        {
            refreshingProperties = false;
        }
    }

    // Close the property-edit transaction with its toolbar.
    private void EndPropertyPanel(bool cancel)
    {
        if (propertyPanel is null) return;
        // The property history is closed before FinishPropertyEditing, which is skipped once the
        // editor node is disposed.
        propertyHistory!.End(cancel);
        // A keyframe-time edit can retarget/spawn its keyframe, but parameter copies keep the original id.
        if (!editor.Node.IsDisposed) editor.FinishPropertyEditing(propertyTargetId);
        CurrentCommand?.Dispose();
        CurrentCommand = null;
        (propertyPanel.Parent as Panel)?.Children.Remove(propertyPanel);
        propertyPanel = null;
        GlobalCore.UICallback.SetGraphicsToolbarWindowCommands(false, false);
        GlobalCore.UICallback.SetPropertyGridObject(null);
    }

    public override bool CanExecuteCommand() => Current && (!EditingProperties || PropertiesTargetCurrent);
    public override bool OwnsKeyboardShortcuts => EditingProperties;

    // Establish a separate undo context so Animation-tree property histories cannot survive this panel.
    public override bool RouteScopedCommand(string name, bool execute, out bool canExecute)
    {
        if (!EditingProperties || (name != "UndoCommand" && name != "RedoCommand"))
            return base.RouteScopedCommand(name, execute, out canExecute);
        // Undo is enabled during a drag, where it cancels. Redo is disabled during a drag.
        canExecute = Current && (name == "UndoCommand" ? Dragging || propertyHistory!.CanUndo :
            !Dragging && propertyHistory!.CanRedo);
        if (execute && canExecute)
        {
            if (name == "UndoCommand") Undo(out _); else propertyHistory!.Redo();
        }
        return true;
    }

    // Mirror the graph editor's modal scope: Escape cancels and empty toolbar Enter confirms.
    public override void KeyDownTopLevel(object? sender, Avalonia.Input.KeyEventArgs args)
    {
        if (!EditingProperties) { base.KeyDownTopLevel(sender, args); return; }
        // macOS may report Command rather than Control, matching SyncedCommandBuilder's ordinary-mode modifier.
        bool shortcut = (args.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0;
        // Escape and Enter are handled only while the property panel is open. Otherwise keys go to
        // the base handling.
        if (args.Key == Key.Escape) { CancelAndPopCommandMode(); args.Handled = true; return; }
        if (args.Key == Key.Enter) { AcceptAndPopCommandMode(); args.Handled = true; return; }
        // Control-Z undoes and Control-Y or Control-Shift-Z redoes from an open property field.
        if (shortcut && args.Key == Key.Z && !args.KeyModifiers.HasFlag(KeyModifiers.Shift))
        { Undo(out _); args.Handled = true; return; }
        if (shortcut && (args.Key == Key.Y || (args.Key == Key.Z && args.KeyModifiers.HasFlag(KeyModifiers.Shift))))
            { propertyHistory!.Redo(); args.Handled = true; }
    }

    // Open the motion transaction when the gizmo starts dragging.
    private void GizmoDragStarted(Gizmo sender, int x, int y)
    {
        BeginDrag();
    }

    // Commit the motion transaction when the gizmo drag ends.
    private void GizmoDragEnded(Gizmo sender)
    {
        EndDrag(false);
    }

    private sealed class PropertyParameters(bool segment) : AbstractTopLevelCommand(null)
    {
        /// <summary>
        /// The segment flag picks which command name the property panel shows.
        /// </summary>
        public override string GetTypeName() => segment ? EditSegmentAnimationCmd.GetCommandName() :
            EditKeyframeAnimationCmd.GetCommandName();
        public override Uri GetURI() => new(AnimationPropertyIcons.Large);
        protected override GeomCommandExecutionResult ExecuteInternal() => GeomCommandExecutionResult.NoChange;
    }
}
