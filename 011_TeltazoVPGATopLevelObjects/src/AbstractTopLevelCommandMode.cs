/*
 * Base mode for editing a single top-level command interactively. It holds the command being
 * edited, takes a snapshot of its parameters when an existing command is reopened, and on EndMode
 * either accepts the edit or cancels it. A cancel restores that snapshot, or disposes the command
 * when no snapshot exists. BeginMode must run before EndMode, because EndMode reads CurrentCommand
 * and the snapshot left in m_preEditParameterValues. Mouse input arrives through the TopLevel
 * forwarders, where MouseDown, MouseMove and MouseUp drive the gizmo container and the empty
 * handlers serve as hooks. Accept, cancel and save-as-default are exposed as lazily created
 * ICommand objects bound to this mode.
 */
using Avalonia.Input;

using MouseButtonEventArgs = Avalonia.Input.PointerReleasedEventArgs;
using MouseWheelEventArgs = Avalonia.Input.PointerWheelEventArgs;

namespace Teltazo.VPGATopLevelObjects;

using Diagnostics;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Teltazo.SolidsSharp.Core;
using Teltazo.SubCommands;

public abstract class AbstractTopLevelCommandMode : AbstractTopAndBottomLevelCommandMode
{
    private GraphNode m_currentCommand;

    /// <summary>
    /// Parameter snapshot taken by BeginMode(GraphNode) only when an existing command is being
    /// edited. On cancel, EndMode restores from it when it is non-null and disposes the command
    /// when it is null, then clears it.
    /// </summary>
    public System.Collections.Generic.Dictionary<string, object> m_preEditParameterValues;

    //*****************************************************************************************************************/
    //* Fields for Mouse Handling */
    protected bool m_leftDown;
    private bool m_savedVisibility;

    private AcceptCommand m_acceptCmd;
    private CancelCommand m_cancelCmd;
    private SaveParametersCmd m_saveParametersCmd;

    /// <summary>
    /// By default no scoped command is handled: the method returns false and reports canExecute as
    /// false.
    /// </summary>
    public virtual bool RouteScopedCommand(string name, bool execute, out bool canExecute)
    {
        canExecute = false;
        return false;
    }

    public virtual bool OwnsKeyboardShortcuts { get { return false; } }

    /// <summary>
    /// Uses an 'as' cast, so this is null whenever CurrentCommand holds a GraphNode that is not an
    /// AbstractTopLevelCommand.
    /// </summary>
    public AbstractTopLevelCommand CurrentTopLevelCommand {
        get { return CurrentCommand as AbstractTopLevelCommand; }
        set { CurrentCommand = value; }
    }
    public virtual GraphNode CurrentCommand {
        get { return m_currentCommand; }
        set {
            m_currentCommand = value;
        }
    }

    bool m_previewCommand = true;

    //*****************************************************************************************************************/
    //*TOP level command attributes */
    #region Constructors
    public AbstractTopLevelCommandMode(CommandWithParameters command = null)
    {
    }
    #endregion


    /// <summary>
    /// Indicates if chosen command modifies existing objects. For example, does not count commands which
    /// create a new object or object from scratch (a sphere, a box, new cutter shape). For those
    /// commands, when command ends, the input object is untouched because the result is a new object.
    /// However, if command is to Mirror, Add/Subtract, Split, etc., at the end of the command, the input
    /// object is removed or changed to a different object.
    /// </summary>
    public virtual bool DoesCommandModifyExistingObjects()
    {
        return true;
    }

    public virtual bool SelectExternalObject(GraphNode node, SelectAction action)
    {
        return false;
    }

    /// <summary>
    /// A null workingCommand leaves the mode untouched. Otherwise the steps run in order: store the
    /// command, record its visibility, start the base mode, open the journal entry, call
    /// StartEditing, then take the snapshot. The node is stored through an AbstractTopLevelCommand
    /// cast, so callers pass a top-level command.
    /// </summary>
    public virtual void BeginMode(GraphNode workingCommand)
    {
        if (workingCommand != null) {
            CurrentCommand = (workingCommand as AbstractTopLevelCommand);
            m_savedVisibility = CurrentCommand.IsNodeVisible;

            base.BeginMode();
            DiagnosticTopLevelJournal.BeginEditing(CurrentTopLevelCommand);

            CurrentCommand.StartEditing();

            if (CurrentCommand != null &&
                CurrentCommand.AreEditingExistingCommand) {
                // Freshly created commands skip this and keep a null snapshot, which is what later
                // makes a cancel dispose them instead of restoring values.
                m_preEditParameterValues = new System.Collections.Generic.Dictionary<string, object>();
                CurrentCommand.SaveAllParametersToDictionary(m_preEditParameterValues);
            }

            GlobalCore.UICallback.RefreshObjectViewer();
        }
    }

    /// <summary>
    /// Forces the edited node visible for the duration of a gizmo drag.
    /// </summary>
    public virtual void BeginTransformEvent(Gizmo gizmo, int x, int y)
    {
        InTransformEvent = true;
        CurrentCommand.IsNodeVisible = true;
    }

    public virtual void EndTransformEvent(Gizmo gizmo)
    {
        // The flag guard means geometry is invalidated and recomputed once per drag, and a second
        // EndTransformEvent without a matching begin does nothing.
        if (InTransformEvent) {
            InTransformEvent = false;

            CurrentCommand.Invalidate(ValidationTypes.Geometry);
            CurrentCommand.UpdateCommandIfInvalid();
        }
    }

    public virtual void CancelMode()
    {
    }

    /// <summary>
    /// Reopens the mode on the command already stored in CurrentCommand. Unlike the overload, it
    /// takes no parameter snapshot, and it always makes the node visible.
    /// </summary>
    public override void BeginMode()
    {
        base.BeginMode();
        if (CurrentCommand != null) {
            m_savedVisibility = CurrentCommand.IsNodeVisible;

            DiagnosticTopLevelJournal.BeginEditing(CurrentTopLevelCommand);
            CurrentCommand.StartEditing();
            CurrentCommand.IsNodeVisible = true;
        }
    }

    public override void EndMode(bool cancelCommand = false)
    {
        // Everything below runs inside a journal scope. Complete is reached only at the end of the
        // block, and the scope is disposed even on the early return.
        using (var scopedSessionMutation = DiagnosticTopLevelJournal.BeginEndEditing(CurrentTopLevelCommand, cancelCommand)) {
            // A command not yet attached to a part is asserted against. It is then inserted before
            // the rollback point with dynamic mode switched off and executed once.
            if (CurrentTopLevelCommand.OwningPart == null) {
                //Assert that we shouldn't get here ... 
                IwAssert.Throw(IwThrowExceptions.InvalidNullObject);
                // we haven't yet added ourselves to the part -- add ourselves and then run.
                Global.OpenContext.ActivePart.AddCommandBeforeRollback(CurrentTopLevelCommand);
                Global.DynamicModeActive = false;
                CurrentTopLevelCommand.PublicExecuteInternal();
            }

            // Downstream nodes are invalidated and the selection cleared before the command is
            // told to accept or cancel its edit.
            if (CurrentCommand != null && CurrentTopLevelCommand.OwningPart != null) {
                CurrentTopLevelCommand.NotifyForward(Notification.InvalidateAll);

                Global.OpenContext.ObjectExec.ClearSelection();

                if (cancelCommand)
                    CurrentTopLevelCommand.CancelEditing();
                else
                    CurrentTopLevelCommand.AcceptEditing();
            }

            if (cancelCommand) {
                if (m_preEditParameterValues != null) {
                    // Notifications are switched off while the snapshot is loaded, so that
                    // restoring each parameter does not raise its own property-change event.
                    CurrentCommand.DisablePropertyChangeNotification = true;
                    CurrentCommand.LoadAllParametersFromDictionary(m_preEditParameterValues);
                    CurrentCommand.DisablePropertyChangeNotification = false;
                    // Only commands that ask for it are rerun after the restore: they invalidate
                    // dependants and their own geometry and then execute again.
                    if (CurrentTopLevelCommand.ReexecuteAfterCancel) {
                        CurrentTopLevelCommand.NotifyForward(Notification.InvalidateAll);
                        CurrentTopLevelCommand.Invalidate(ValidationTypes.Geometry);
                        CurrentTopLevelCommand.PublicExecuteInternal();
                    }
                }
                else {
                    // With no snapshot, a cancelled command was new, so it is disposed and
                    // dropped. The later CurrentCommand null checks then skip their blocks.
                    CurrentCommand.Dispose();
                    CurrentCommand = null;
                }
                AbstractExecutive.IconsNeedUpdate = true;
            }

            m_preEditParameterValues = null;

            // When the active mode is the VPGA distributor and its inner manager is in sub-object
            // selection mode, the property grid is pointed back at that inner mode.
            if (Global.CommandModeController.CurrentCommandMode != null && Global.CommandModeController.CurrentCommandMode is VPGACommandModeDistributor) {
                var vpgaCommandModDist = Global.CommandModeController.CurrentCommandMode as VPGACommandModeDistributor;

                if (vpgaCommandModDist != null && vpgaCommandModDist.CommandModeMgr != null &&
                    vpgaCommandModDist.CommandModeMgr.CurrentCommandMode != null &&
                    vpgaCommandModDist.CommandModeMgr.CurrentCommandMode is VPGASubObjectSelectionCmdMode) {
                    GlobalCore.UICallback.SetPropertyGridObject(vpgaCommandModDist.CommandModeMgr.CurrentCommandMode);
                }
            }

            if (CurrentCommand != null) {
                CurrentCommand.InvalidateForward(ValidationTypes.Geometry | ValidationTypes.Geometry);
                (CurrentCommand as AbstractTopLevelCommand).UpdateBelowMeInCommandStack();
            }

            GlobalCore.UICallback.SetEditingObject(null);
            base.EndMode(cancelCommand);
            // Result objects are selected only after an accept, and only for Brep commands.
            if (!cancelCommand && CurrentTopLevelCommand is AbstractTopLevelBrepCommand) {
                SelectResultObjects();
            }
            GlobalCore.UICallback.RefreshObjectViewer();
            if (scopedSessionMutation == null) {
                return;
            }
            scopedSessionMutation.Complete();
        }
    }

    public virtual void UpdateMyCommandByForce()
    {
        // Invalidate, recompute, notify dependants, then repaint, in that order, so downstream
        // nodes see the new geometry.
        CurrentCommand.Invalidate(ValidationTypes.Geometry);
        CurrentCommand.UpdateCommandIfInvalid();
        CurrentCommand.NotifyForward(global::Teltazo.SolidsSharp.Core.Notification.InvalidateAll);
        Global.RepaintAllViews();
    }

    public virtual void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
    {
        // Gizmos are snapped to their placements before the command is recomputed for the changed
        // property.
        SnapGizmoPlacements();
        UpdateMyCommandByForce();
    }
    /// <summary>
    /// PreviewCommandOn and PreviewCommandOff are hooks invoked by the PreviewCommand setter; they
    /// are empty here.
    /// </summary>
    public virtual void PreviewCommandOn()
    {
    }

    public virtual void PreviewCommandOff()
    {
    }

    /// <summary>
    /// Invoked when ending a command that modifies one or more objects; makes the command's
    /// visible output objects selectable and selects them.
    /// </summary>
    protected void SelectResultObjects()
    {
        AbstractTopLevelCommand command = this.CurrentTopLevelCommand;
        // Nothing is selected for a missing, disposed or hidden command.
        if (command == null || command.IsDisposed || !command.IsNodeVisible) {
            return;
        }

        IwTArray<AbsGeometricObject> toSelect = new IwTArray<AbsGeometricObject>();
        foreach (var geomObj in command.GetResultingGeometryObjects()) {
            // Disposed, hidden and temporary Brep objects are skipped. The objects kept are made
            // selectable so that the selection call can accept them.
            if (!geomObj.IsDisposed && geomObj.IsNodeVisible && !(geomObj is VPGATemporaryBrepObject)) {
                geomObj.IsNodeSelectable = true;
                toSelect.Add(geomObj);
            }
        }
        // Results are added to the existing selection without clearing it, and an empty result
        // list makes no selection call.
        if (toSelect.Size > 0) {
            Global.OpenContext.ObjectExec.Select(toSelect, SelectAction.AddToSelectionList);
        }
    }

    /// <summary>
    /// Selects all the objects that were inputs to the command mode's command.
    /// </summary>
    public void SelectInputObjects()
    {
        // Unlike SelectResultObjects, the selection is cleared first, so only the inputs end up
        // selected.
        Global.OpenContext.ObjectExec.ClearSelection();

        foreach (var io in this.CurrentTopLevelCommand.GetInputGeometryObjects()) {
            Global.OpenContext.ObjectExec.Select(io, SelectAction.AddToSelectionList);
        }
    }

    public void SetInputObjectsSelection(bool isSelectable)
    {
        foreach (var io in this.CurrentTopLevelCommand.GetInputGeometryObjects()) {
            io.IsNodeSelectable = isSelectable;
        }
    }

    public void SetOutputObjectsSelection(bool isSelectable)
    {
        foreach (var io in this.CurrentTopLevelCommand.GetResultingGeometryObjects()) {
            io.IsNodeSelectable = isSelectable;
        }
    }

    public virtual bool PreviewCommand {
        get { return m_previewCommand; }
        set {
            // Setting the same value is a no-op. A change calls the matching hook, raises
            // PropertyChanged and repaints. The initial true value never triggers
            // PreviewCommandOn.
            if (m_previewCommand != value) {
                m_previewCommand = value;

                if (m_previewCommand) {
                    PreviewCommandOn();
                }
                else {
                    PreviewCommandOff();
                }

                this.NotifyPropertyChanged("PreviewCommand");
                Global.RepaintAllViews();
            }
        }
    }

    public AcceptCommand AcceptCmd {
        get {
            // Each ICommand wrapper is created on first access and the same instance is returned
            // afterwards for this mode.
            if (m_acceptCmd == null) {
                m_acceptCmd = new AcceptCommand(this);
            }
            return m_acceptCmd;
        }
    }

    public CancelCommand CancelCmd {
        get {
            if (m_cancelCmd == null) {
                m_cancelCmd = new CancelCommand(this);
            }
            return m_cancelCmd;
        }
    }

    public SaveParametersCmd SaveParametersCommand {
        get {
            if (m_saveParametersCmd == null) {
                m_saveParametersCmd = new SaveParametersCmd(this);
            }
            return m_saveParametersCmd;
        }
    }

    public class AcceptCommand : ICommand
    {
        AbstractTopLevelCommandMode m_cmdMode;
        public AcceptCommand(AbstractTopLevelCommandMode commandMode)
        {
            m_cmdMode = commandMode;
        }

        // ICommand implementation
        public event EventHandler CanExecuteChanged { add { CommandManager.RequerySuggested += value; } remove { CommandManager.RequerySuggested -= value; } }

        public bool CanExecute(object parameter)
        {
            // Acceptance is gated by the mode's CanExecuteCommand, which subclasses may override.
            // Cancel and save are always enabled.
            return m_cmdMode.CanExecuteCommand();
        }

        public void Execute(object parameter)
        {
            m_cmdMode.AcceptAndPopCommandMode();
        }
    }

    public class CancelCommand : ICommand
    {
        AbstractTopLevelCommandMode m_cmdMode;
        public CancelCommand(AbstractTopLevelCommandMode command)
        {
            m_cmdMode = command;
        }
        // ICommand implementation
        public event EventHandler CanExecuteChanged { add { CommandManager.RequerySuggested += value; } remove { CommandManager.RequerySuggested -= value; } }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            m_cmdMode.CancelAndPopCommandMode();
        }
    }

    public class SaveParametersCmd : ICommand
    {
        AbstractTopLevelCommandMode m_cmdMode;
        public SaveParametersCmd(AbstractTopLevelCommandMode command)
        {
            m_cmdMode = command;
        }
        // ICommand implementation
        public event EventHandler CanExecuteChanged { add { CommandManager.RequerySuggested += value; } remove { CommandManager.RequerySuggested -= value; } }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            m_cmdMode.SaveParametersAsDefault();
        }
    }

    /// <summary>
    /// Draws a bounding box, snaps coordinates on display to current visible grid settings
    /// </summary>
    public void DrawExtent3d(IwExtent3d bbox, Viewport viewport)
    {
        // Min and max corners are snapped separately and a new extent is built from them. The box
        // is drawn into Global.ActiveViewport in yellow and black, with platform settings deciding
        // whether the box and its dimensions are shown.
        IwVector3d min = IwMath.SnapAndTruncate(bbox.Min);
        IwVector3d max = IwMath.SnapAndTruncate(bbox.Max);
        var bBox = new IwExtent3d();
        bBox.SetMinMax(min, max);
        Global.ActiveViewport.AddTemporaryExtent3d(bBox, System.Drawing.Color.Yellow, System.Drawing.Color.Black, Global.PlatformSettings.DisplaySelectionBoxDimensions, Global.PlatformSettings.DisplaySelectionBox);
    }

    public void ComputeAndDrawSelectionBox(Viewport viewport)
    {
    }
    public virtual bool CanExecuteCommand()
    {
        return true;
    }
    public virtual void AcceptAndPopCommandMode()
    {
        // Differs from CancelAndPopCommandMode only in the second argument to PopCommandMode,
        // false here and true there.
        Global.CommandModeController.PopCommandMode(false, false);
        GlobalCore.UICallback.RefreshObjectViewer();
        Global.RepaintAllViews();
    }
    public virtual void CancelAndPopCommandMode()
    {
        Global.CommandModeController.PopCommandMode(false, true);
        GlobalCore.UICallback.RefreshObjectViewer();
        Global.RepaintAllViews();
    }
    public virtual void SaveParametersAsDefault()
    {
    }

    public virtual bool IsTerminalCommand()
    {
        return true; //All command modes can exit regardless.
    }

    [UICommand(UICommandType.Method, "Mode Operations", "Exit Mode (Escape)", Key.Escape, "Cancel the current mode and returns to previous mode")]
    public void CancelCurrentMode()
    {
        Global.CommandModeController.CancelCommandMode();
        Global.RepaintAllViews();
    }

    [UICommand(UICommandType.Method, "Delete Operation", "Delete Objects or Sub-Objects", Key.Delete, "Delete Objects or Sub-Objects")]
    public void DeleteObjectsOrSubObjects()
    {
        // GeomDeleteCommand is preferred. The ribbon delete is tried only when the first cannot
        // execute, and nothing happens when neither can.
        if (GlobalCore.UICallback.CanExecuteCommand("GeomDeleteCommand")) {
            GlobalCore.UICallback.ExecuteCommand("GeomDeleteCommand");
        }
        else if (GlobalCore.UICallback.CanExecuteCommand("DeleteSelectedObjectsRibbonCmd")) {
            GlobalCore.UICallback.ExecuteCommand("DeleteSelectedObjectsRibbonCmd");
        }
    }

    //mode mouse functions
    public virtual void MouseDown(object sender, IwMouseData mData)
    {
        // Only the left button starts a gizmo interaction. The press point and last-move point are
        // recorded for any button.
        if (mData.LeftButton) {
            Global.OpenContext.GizmoObjContainer.OnBegin(mData.X, mData.Y);
            MouseButtonHeld = true;
        }
        MouseDownPt = new IwVector2d(mData.X, mData.Y);
        LastMouseMove = new IwVector2d(mData.X, mData.Y);
    }


    public virtual void MouseUp(object sender, IwMouseData mData)
    {
        if (mData.LeftButton) {
            SetSelectionFilters();

            // Dynamic mode is read before the gizmo container ends the drag, so a switch from
            // dynamic to non-dynamic can be detected afterwards.
            bool endingDynamicRadiusEditing = Global.DynamicModeActive;

            if(Global.PlatformSettings.CommandGizmoEnabled) {
                SnapGizmoPlacements();
            }
            
            Global.OpenContext.GizmoObjContainer.OnEnd();

            // This is a special check for interactive radius editing. The
            // command was being updated on each mouse move event. Instead check
            // for state change from dynamic to non-dynamic and update the command now.
            // This improves performance.
            if (endingDynamicRadiusEditing && !Global.DynamicModeActive)
                ((CommandWithParameters)CurrentCommand)?.UpdateCommandIfInvalid();

            MouseButtonHeld = false;
            CurrentCommand?.NotifyForward(global::Teltazo.SolidsSharp.Core.Notification.InvalidateAll);
        }
        // A right-button release accepts the command and leaves the mode.
        if (mData.RightButton) {
            this.AcceptAndPopCommandMode();
        }
    }

    public virtual void MouseMove(object sender, IwMouseData mData)
    {
        // Repainting is suppressed while the move is processed. The finally block re-enables it
        // and repaints exactly once, including after either early return.
        GlobalCore.RepaintAllViewsDisabled = true;
        try {
            if (Global.MouseMoveDisabled) {
                return;
            }
            // first check if any gizmos are pickable
            SetSelectionFilters();
            int screenX = mData.X;
            int screenY = mData.Y;

            // we use the new technique for gizmo picking -- it is faster

            PickingExecutive.Instance.PerformPickingAt(screenX, screenY);

            LastMouseMove = new IwVector2d(screenX, screenY);
            // The gizmo size needs to remain constant for multiple viewports. Compute a new factor based on the current camera settings and
            // use this to factor in the changes in the distance between the camera and the selected object.
            double gizmoSizeFactor = 1.0;
            gizmoSizeFactor = 1.0 - IwMath.ComputeBlend(gizmoSizeFactor, 2, 1.0, 1.0);
            ShowGizmos();
            Global.OpenContext.GizmoObjContainer.OnMove(screenX, screenY, gizmoSizeFactor);
            
            // While a gizmo is selected the move belongs to the gizmo, so MouseMoveXY is not
            // called.
            if (IsAnyGizmoSelected()) {
                return;
            }
            
            bool leftButtonPressed = mData.LeftButton;
            MouseMoveXY(screenX, screenY, leftButtonPressed);
        }
        finally {
            GlobalCore.RepaintAllViewsDisabled = false;
            Global.RepaintAllViews();
        }
    }


    /// <summary>
    /// Hook for subclasses, called from MouseMove only when no gizmo is selected.
    /// </summary>
    public virtual void MouseMoveXY(int screenX, int screenY, bool leftButtonPressed)
    {
    }

    public override void RestartMode()
    {
        base.RestartMode();
        // After the base restart, the property grid is pointed at the current command again.
        GlobalCore.UICallback.SetPropertyGridObject(CurrentCommand);
    }

    public void Zoom(bool selectedOnly)
    {
        var bbox = new IwExtent3d();
        // Either the visible selected geometric nodes or all visible top-level graphic objects are
        // merged into one box.
        bbox.Init();
        if (selectedOnly) {
            foreach (GraphNode node in Global.OpenContext.ObjectExec.GetSelectedNodes()) {
                if (node.IsNodeVisible) {
                    AbsGeometricObject absObj = node as AbsGeometricObject;
                    if (absObj != null) {
                        bbox.Union(absObj.WorldSpaceBoundingBox, ref bbox);
                    }
                }
            }
        }
        else {
            foreach (AbsGeometricObject graphObj in Global.OpenContext.GraphicObjContainer.Children) {
                if (graphObj.IsNodeVisible) {
                    bbox.Union(graphObj.WorldSpaceBoundingBox, ref bbox);
                }
            }
        }
        // An empty box leaves the camera unchanged, but the views are still repainted.
        if (false == bbox.IsEmpty) {
            Global.ActiveViewport.Camera.CenterAndFillView(bbox, 1.0);
        }
        Global.RepaintAllViews();
    }

    /// <summary>
    /// Each TopLevel entry point forwards to the matching plain handler, so subclasses can override
    /// either level.
    /// </summary>
    public virtual void MouseDownTopLevel(object sender, IwMouseData e)
    {
        MouseDown(sender, e);
    }

    public virtual void MouseUpTopLevel(object sender, IwMouseData e)
    {
        MouseUp(sender, e);
    }

    public virtual void MouseHoverTopLevel(object sender, IwMouseData e)
    {
        MouseHover(sender, e);
    }

    public virtual void MouseWheelTopLevel(object sender, IwMouseData e)
    {
        MouseWheel(sender, e);
    }

    public virtual void MouseClickTopLevel(object sender, IwMouseData e)
    {
        MouseClick(sender, e);
    }

    public virtual void MouseMoveTopLevel(object sender, IwMouseData e)
    {
        MouseMove(sender, e);
    }

    public virtual void MouseDoubleClickTopLevel(object sender, IwMouseData e)
    {
        MouseDoubleClick(sender, e);
    }

    public virtual void MouseWheel(object sender, IwMouseData mData)
    {
    }

    public virtual void MouseClick(object sender, IwMouseData mData)
    {
    }
    public virtual void MouseHover(object sender, IwMouseData mData)
    {
    }
    public virtual void MouseDoubleClick(object sender, IwMouseData mData)
    {
    }

    public virtual void MouseEnterTopLevel(object sender, System.EventArgs e)
    {
        // The top-level commands take over the focus - this allows the commands
        // to track the modification key states, as well.
        GlobalCore.UICallback.FocusKeyboardOnRibbonWindow();
    }

    public virtual void MouseLeaveTopLevel(object sender, System.EventArgs e)
    {
        // Leaving the viewport resets its cursor to the arrow.
        GlobalCore.UICallback.SetActiveViewportCursor(Cursors.Arrow);
        Global.RepaintAllViews();
    }

    public void RemoveCurrentMode(bool cancelCurrentMode)
    {
        // Passes true as the first PopCommandMode argument, unlike the accept and cancel paths,
        // which pass false.
        Global.CommandModeController.PopCommandMode(true, cancelCurrentMode);
        Global.RepaintAllViews();
    }
}
