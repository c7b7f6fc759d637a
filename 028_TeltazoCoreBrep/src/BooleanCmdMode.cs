/*
 * Drives an interactive boolean operation on a brep: the user picks objects in the viewport, and
 * each pick is hidden, recorded by its unique ID in the current boolean group and added as an
 * input to a BrepBooleanCmd whose result is previewed. The groups live in the command's boolean
 * history, where index 0 stands for the base object and operator groups start at index 1. Dialog
 * list boxes and properties mirror the current group and write changes back into it. A static
 * transform gizmo sits on the selected operand, and the preview is rebuilt when a drag ends.
 * BeginMode prepares the session, and EndMode either accepts the edit into the history or cancels
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using VPGASSBrep = Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core.Curve;

using Teltazo.VPGAGraphics;
using Teltazo.VPGARenderGraphics;
using Teltazo.VPGAGraphManager;

using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.ABrepObjects;
using Teltazo.VPGASubObjectCommands;
using System.Collections.ObjectModel;
using System.ComponentModel;


namespace Teltazo.CoreBrep
{
    /// <summary>
    /// Holds the dialog state for one BrepBooleanCmd; the gizmo, its operand and the transform
    /// flags are static, so every instance of this mode shares them.
    /// </summary>
    public class BooleanCmdMode : ObjectSelectionCommandMode
    {
        #region Private members

        /// <summary>
        /// Set by UpdateTransformGizmo when a drag actually moves the operand; EndTransformEvent
        /// rebuilds the preview only when it is true.
        /// </summary>
        private static bool s_transformApplied = false;

        private GizmoOrientation m_orientation;
        /// <summary>
        /// Re-entry guards: while one is true, the matching SelectedObject or SelectedBooleanGroup
        /// setter ignores assignments, so list box rebuilds can't feed back into the selection.
        /// </summary>
        public bool SelectedObjectUpdatingDisabled = false;
        public bool SelectedBooleanGroupUpdatingDisabled = false;
        /// <summary>
        /// Row index into the current group's operator IDs, or -1 for none.
        /// </summary>
        public int m_selectedObject = -1;
        /// <summary>
        /// Index into BooleanHistory.Groups, where 0 is the base entry and 1 onward are operator
        /// groups.
        /// </summary>
        public int m_selectedBooleanGroup = -1;

        private IwBooleanOperationType m_booleanOperation = IwBooleanOperationType.Union;
        private BooleanModeType m_booleanMode = BooleanModeType.Standard;

        private OperationGeometryType m_geometryType = OperationGeometryType.Base;

        private RemoveBooleanGroupCommand m_removeGroup;
        private NewBooleanGroupCommand m_newGroup;

        #endregion


        #region Public members

        #region Acccesors -- boolean dialog options

        /// <summary>
        /// Read through the current command on every access, so it follows whichever command
        /// CurrentCommand holds.
        /// </summary>
        private CBooleanHistory BooleanHistory
        {
            get
            {
                return this.CurrentCommand.BooleanHistory;
            }
        }

        public static TransformGizmo TransGizmo { get; set; }

        public static GraphicObject SelectedOperand { get; set; }

        /// <summary>
        /// Changing the orientation disposes the gizmo and builds a new one so the new alignment
        /// takes effect.
        /// </summary>
        public GizmoOrientation Orientation 
        { 
            get
            {
                return m_orientation; 
            }
            set
            {
                m_orientation = value;
                
                ClearTransformGizmo();
                SetTransformGizmo();
            }
        }

        void OrientGizmoToWorld(Gizmo gizmo)
        {
            // Keeps the gizmo's origin but resets its axes to world X and Y.
            gizmo.LocalPlacement = new IwAxis2Placement(gizmo.LocalPlacement.Origin, IwVector3d.UnitX, IwVector3d.UnitY);
        }

        void OrientGizmoToScreen(Gizmo gizmo)
        {
            IwAxis2Placement screenspace = Global.ActiveViewport.CreateScreenSpacePlacement(0, 0);

            // Only the X and Y axes of a screen-space placement for the active viewport are taken;
            // the origin stays the gizmo's own.
            gizmo.LocalPlacement = new IwAxis2Placement(gizmo.LocalPlacement.Origin, screenspace.XAxis, screenspace.YAxis);
        }

        /// <summary>
        /// Does nothing without an operand; otherwise replaces any existing gizmo with one placed
        /// at the operand's pivot, expressed in world terms by transforming the pivot placement by
        /// the node placement.
        /// </summary>
        void SetTransformGizmo()
        {
            if (SelectedOperand == null)
            {
                return;
            }

            if (TransGizmo != null)
            {
                TransGizmo.Dispose();
                TransGizmo = null;
            }

            GraphicNode graphicnode = SelectedOperand as GraphicNode;

            IwAxis2Placement gizmoPlace = graphicnode.NodePivotPlacement.TransformAxis2Placement(graphicnode.NodePlacement);
            
            // Create the transform gizmo
            TransGizmo = new TransformGizmo("ObjectGizmo",
                                                Global.OpenContext.GizmoObjContainer,
                                                this,
                                                UpdateTransformGizmo, null);
            // The begin and end hooks bracket each drag, so the scale capture and the preview
            // rebuild happen once per drag.
            TransGizmo.GizmoOnBeginEvent += BeginTransformEvent;
            TransGizmo.GizmoOnEndEvent += EndTransformEvent;

            TransGizmo.LocalPlacement = gizmoPlace;
            TransGizmo.NodePlacement = new IwAxis2Placement(false);
            TransGizmo.displayScale = true;

            // Any other orientation leaves the gizmo on the operand's own pivot axes.
            if (Orientation == GizmoOrientation.AlignedToWorld)
                OrientGizmoToWorld(TransGizmo);
            if (Orientation == GizmoOrientation.AlignedToScreen)
                OrientGizmoToScreen(TransGizmo);
        }

        /// <summary>
        /// True until the first update of a drag has captured the operand's scale;
        /// BeginTransformEvent sets it again.
        /// </summary>
        protected static bool s_firstTransform = true;

        public void BeginTransformEvent(Gizmo gizmo, Int32 x, Int32 y)
        {
            s_firstTransform = true;
            s_transformApplied = false;
        }

        public void EndTransformEvent(Gizmo gizmo)
        {
            // Turning the preview off and on again recomputes the boolean result with the moved
            // operand; a drag that applied no update leaves the preview as it is.
            if (PreviewCommand && s_transformApplied == true)
            {
                PreviewCommandOff();
                PreviewCommandOn();
                
                Global.RepaintAllViews();
                s_transformApplied = false;
            }
        }

        private void ClearTransformGizmo()
        {
            if (TransGizmo != null)
            {
                TransGizmo.Dispose();
                TransGizmo = null;
            }
        }


        /// <summary>
        /// Update the transform gizmo
        /// </summary>
        public static void UpdateTransformGizmo(IwObjectInWorld node, TransformGizmo gizmo, bool executeTransform)
        {
            // determine if this is the gizmo
            if (!ReferenceEquals(gizmo, TransGizmo))
            {
                return;
            }

            TransformGizmo tgizmo = gizmo as TransformGizmo;

            if (tgizmo == null)
            {
                return;
            }

            s_transformApplied = true;

            IwAxis2Placement nodePlace = SelectedOperand.NodePlacement;

            // The first update of a drag stores the operand's scale. Every update then resets the
            // scale to that stored value before applying the gizmo's delta, so each update starts
            // from the scale captured at drag start.
            if (s_firstTransform)
            {
                    SelectedOperand.OldNodeScale = SelectedOperand.NodePlacement.Scale;
                    s_firstTransform = false;
            }

            nodePlace.Scale = SelectedOperand.OldNodeScale;
            SelectedOperand.NodePlacement = nodePlace.TransformAxis2Placement(tgizmo.DeltaLocalPlacement);
            
        }

        /// <summary>
        /// Only acts on the current gizmo: it puts the gizmo back on the node's pivot with the same
        /// placement math as SetTransformGizmo, then invalidates its geometry so it redraws.
        /// </summary>
        public static void UpdateGizmoFromNode(IwObjectInWorld node, TransformGizmo gizmo)
        {
            if (!ReferenceEquals(gizmo, TransGizmo))
            {
                return;
            }

            TransformGizmo tgizmo = gizmo as TransformGizmo;

            if (tgizmo == null)
            {
                return;
            }

            tgizmo.LocalPlacement = node.NodePivotPlacement.TransformAxis2Placement(node.NodePlacement);
            tgizmo.NodePlacement = new IwAxis2Placement(false);
            tgizmo.Invalidate(ValidationTypes.Geometry);
        }


        public ObservableCollection<string> ObjectList { get; set; }

        /// <summary>
        /// Assigning a row stores it, notifies bindings, reloads the operation and mode from the
        /// current group and rebuilds both lists; that rebuild also moves the gizmo onto the newly
        /// selected operand.
        /// </summary>
        public Int32 SelectedObject
        {
            get { return m_selectedObject; }
            set
            {
                if (SelectedObjectUpdatingDisabled == false)
                {
                    // The guard is cleared in finally, so an exception during the refresh can't
                    // leave the selection blocked.
                    SelectedObjectUpdatingDisabled = true;

                    try
                    {
                        m_selectedObject = value;

                        NotifyPropertyChanged("SelectedObject");

                        UpdateDialogFromBooleanHistory();
                        UpdateBooleanDialogListBoxes();

                        Global.RepaintAllViews();
                    }
                    finally
                    {
                        SelectedObjectUpdatingDisabled = false;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the selected row only while it is a valid index into the current group's
        /// operator IDs, otherwise -1. For example, with 2 operators, row 2 gives -1.
        /// </summary>
        public Int32 CurrentObject
        {
            get
            {
                CBooleanGroup currentGroup = this.GetCurrentBooleanGroup();

                if (m_selectedObject >= 0 && m_selectedObject < currentGroup.m_operatorsUniqueIDs.Size)
                {
                    return m_selectedObject;
                }

                return -1;
            }
        }

        public ObservableCollection<string> BooleanList { get; set; }

        public Int32 SelectedBooleanGroup
        {
            get { return m_selectedBooleanGroup; }
            set
            {
                if (SelectedBooleanGroupUpdatingDisabled == false)
                {
                    SelectedBooleanGroupUpdatingDisabled = true;

                    try
                    {
                        m_selectedBooleanGroup = value;

                        NotifyPropertyChanged("SelectedBooleanGroup");

                        UpdateDialogFromBooleanHistory();
                        UpdateBooleanDialogListBoxes();

                        Global.RepaintAllViews();
                    }
                    finally
                    {
                        SelectedBooleanGroupUpdatingDisabled = false;
                    }
                }
            }
        }

        /// <summary>
        /// Falls back to group 1 when the selection is the base entry 0, negative or past the end.
        /// With 3 groups, selecting 0 or 5 yields 1 and selecting 2 yields 2.
        /// GetCurrentBooleanGroup still checks the 1 against the size.
        /// </summary>
        public Int32 CurrentBooleanGroup
        {
            get
            {
                if (m_selectedBooleanGroup > 0 && m_selectedBooleanGroup < BooleanHistory.Groups.Size)
                {
                    return m_selectedBooleanGroup;
                }

                return 1;
            }
        }


        /// <summary>
        /// Only a real change pushes the new base geometry type to the command, resends the command
        /// and repaints.
        /// </summary>
        public OperationGeometryType GeometryType
        {
            get { return m_geometryType; }
            set
            {
                if (m_geometryType != value)
                {
                    m_geometryType = value;
                    CurrentCommand.GeometryOperationBaseType = m_geometryType;
                    CurrentCommand.Send();
                    Global.RepaintAllViews();

                    NotifyPropertyChanged("GeometryType");
                }
            }
        }

        /// <summary>
        /// A changed operation is written into the current group, the group list is relabelled, and
        /// the command is resent so the preview reflects the new operation.
        /// </summary>
        public IwBooleanOperationType BooleanOperation
        {
            get { return m_booleanOperation; }
            set
            {
                if (m_booleanOperation != value)
                {
                    m_booleanOperation = value;

                    UpdateBooleanHistoryFromDialog();
                    UpdateBooleanDialogListBoxes();
                    CurrentCommand.Send();
                    Global.RepaintAllViews();

                    NotifyPropertyChanged("BooleanOperation");
                }
            }
        }

        public BooleanModeType BooleanMode
        {
            get { return m_booleanMode; }
            set
            {
                if (m_booleanMode != value)
                {
                    m_booleanMode = value;

                    // With only the base entry there is no current group, so the mode is kept on
                    // this object alone.
                    CBooleanGroup modeGroup = this.GetCurrentBooleanGroup();
                    if (modeGroup != null)
                    {
                        modeGroup.m_booleanMode = m_booleanMode;
                    }
                    CurrentCommand.Send();
                    Global.RepaintAllViews();

                    NotifyPropertyChanged("BooleanMode");
                }
            }
        }

        public bool MouseButtonHeld { get; set; }

        #endregion

        #region Accessors -- basic command properties
        public BrepBooleanCmd CurrentCommand
        {
            get { return (base.AbstractCurrentCommand as BrepBooleanCmd); }
            set { base.AbstractCurrentCommand = value; }
        }

        #region Command execution commands

        /// <summary>
        /// Return whether the current command can be executed or not
        /// </summary>
        public override bool CanExecuteCommand()
        {
            if (this.BooleanHistory == null)
                return false;

            // Index 0 is the base entry, so only operator groups count. A history with just the
            // base entry, or with only empty groups, returns false.
            for (int i = 1; i < this.BooleanHistory.Groups.Size; i++)
            {
                if (this.BooleanHistory.Groups[i].m_operatorsUniqueIDs.Size > 0)
                    return true;
            }

            return false;
        }



        /// <summary>
        /// Created once on first access and reused, so bindings always see the same command object.
        /// </summary>
        public RemoveBooleanGroupCommand RemoveGroup
        {
            get
            {
                if (m_removeGroup == null)
                {
                    m_removeGroup = new RemoveBooleanGroupCommand(this);
                }

                return m_removeGroup;
            }
        }


        /// <summary>
        /// Removes the current operator group and gives its operands back to the scene as visible,
        /// unsuppressed objects that are no longer command inputs.
        /// </summary>
        public class RemoveBooleanGroupCommand : System.Windows.Input.ICommand
        {
            private BooleanCmdMode m_cmdMode;

            public RemoveBooleanGroupCommand(BooleanCmdMode command)
            {
                m_cmdMode = command;
            }

            /// <summary>
            /// Enabled only while an operator group exists to remove.
            /// </summary>
            public bool CanExecute(object parameter)
            {
                if (m_cmdMode.GetCurrentBooleanGroup() != null)
                {
                    return true;
                }

                return false;
            }

            public void Execute(object parameter)
            {
                CBooleanHistory history = m_cmdMode.CurrentCommand.BooleanHistory;
                CBooleanGroup group = m_cmdMode.GetCurrentBooleanGroup();

                if (group == null)
                {
                    return;
                }

                // Restore the visibility state of the operator items
                IwTArray<GraphicObject> operators = m_cmdMode.CurrentCommand.GetInputGraphicObjects();

                // Each stored ID is matched against the command's inputs by UniqueId; every match
                // is made visible again and removed as an input.
                for (int i = 0; i < group.m_operatorsUniqueIDs.Size; i++)
                {
                    Int32 inputID = group.m_operatorsUniqueIDs[i];

                    for (int j = 0; j < operators.Size; j++)
                    {
                        GraphicObject obj = operators[j];

                        if (obj.UniqueId == inputID)
                        {
                            obj.IsVisible = true;
                            obj.IsSuppressed = false;
                            m_cmdMode.CurrentCommand.RemoveInput(obj);
                        }
                    }
                }

                // Remove the boolean group
                history.Groups.RemoveAt(m_cmdMode.CurrentBooleanGroup);
                // The removed index comes from CurrentBooleanGroup, the same index
                // GetCurrentBooleanGroup read, so the group disposed here is the one just taken
                // out of the history.
                group.Dispose();

                // Selection falls back to group 1. If no operator group remains,
                // GetCurrentBooleanGroup returns null and picks are ignored until a new group is
                // made.
                m_cmdMode.SelectedBooleanGroup = 1;

                Global.RepaintAllViews();
            }

            /// <summary>
            /// Ties CanExecute re-evaluation to WPF's CommandManager, which re-queries commands on
            /// its own, for example after user input.
            /// </summary>
            public event EventHandler CanExecuteChanged
            {
                add { System.Windows.Input.CommandManager.RequerySuggested += value; }
                remove { System.Windows.Input.CommandManager.RequerySuggested -= value; }
            }
        }

        public NewBooleanGroupCommand NewGroup
        {
            get
            {
                if (m_newGroup == null)
                {
                    m_newGroup = new NewBooleanGroupCommand(this);
                }

                return m_newGroup;
            }
        }


        /// <summary>
        /// Appends an empty Union/Standard operator group and makes it current, so the following
        /// picks go into it.
        /// </summary>
        public class NewBooleanGroupCommand : System.Windows.Input.ICommand
        {
            private BooleanCmdMode m_cmdMode;

            public NewBooleanGroupCommand(BooleanCmdMode command)
            {
                m_cmdMode = command;
            }

            public bool CanExecute(object parameter)
            {
                return true;
            }

            public void Execute(object parameter)
            {
                CBooleanHistory history = m_cmdMode.CurrentCommand.BooleanHistory;

                //
                // History
                //
                CBooleanGroup newGroup = new CBooleanGroup();
                newGroup.m_booleanOperation = IwBooleanOperationType.Union;
                newGroup.m_booleanMode = BooleanModeType.Standard;

                // The group is appended at the end, so its index is Size - 1. For example, with
                // the base and one group, Size becomes 3 after the add and the new group is index
                // 2.
                history.Groups.Add(newGroup);

                // Set the current boolean group
                m_cmdMode.SelectedBooleanGroup = history.Groups.Size - 1;

                Global.RepaintAllViews();
            }

            public event EventHandler CanExecuteChanged
            {
                add { System.Windows.Input.CommandManager.RequerySuggested += value; }
                remove { System.Windows.Input.CommandManager.RequerySuggested -= value; }
            }
        }

        #endregion

        #endregion

        #region Interactive mode control

        public override void Render(Viewport viewport)
        {
            if (viewport == Global.ActiveViewport)
            {
                String commandModeName = Global.PlatformSettings.DisplayCommandModeName;                    
            }
        }

        public override void PauseMode()
        {
            IwAssert.Message("Pause Mode");
        }

        public override void BeginMode()
        {
            // Preview is on from the start, so every pick and every drag end rebuilds the preview
            // result.
            this.PreviewCommand = true;

            if (this.CurrentCommand == null)
            {
                IwAssert.Fails();
            }

            // A fresh brep cache for this session; EndMode disposes every entry and clears it on
            // both the accept and the cancel path.
            CurrentCommand.BrepCache = new Dictionary<Int32, IwBrep>();

            //
            // Update Boolean Group listbox
            //
            UpdateBooleanDialogListBoxes();            

            //
            // Clear selection and set the command properties
            //
            Global.OpenContext.ObjectExec.ClearSelection();
            // The property grid binds to this mode, so its public properties drive the boolean
            // options.
            GlobalFramework.UICallback.SetPropertyGridObject(this);

            //
            // Repaint the windows
            //
            Global.RepaintAllViews();
        }


        public override void PreviewCommandOn()
        {
            CurrentCommand.Send();
            CurrentCommand.SetPreview(true);

            Global.RepaintAllViews();
        }

        public override void PreviewCommandOff()
        {
            CurrentCommand.SetPreview(false);
        }

        public override void EndMode(bool cancelCommand = false)
        {
            //
            // Remove PropertyGrid object
            //
            GlobalFramework.UICallback.SetPropertyGridObject(null);

            // The constructor made the original and the result unselectable; selectability is
            // restored whether the mode is accepted or cancelled.
            ClearTransformGizmo();
            CurrentCommand.OriginalGraphicObject.IsSelectable = true;
            CurrentCommand.ResultingGraphicObject.IsSelectable = true;

            if (CurrentCommand.BrepCache != null)
            {
                foreach (var cacheitem in CurrentCommand.BrepCache)
                {
                    cacheitem.Value.Dispose();
                }

                CurrentCommand.BrepCache = null;
            }

            //
            // End the mode
            //
            if (cancelCommand == true)
            {
                // cancel editing of current command
                if (this.CurrentCommand.AreEditingExistingCommand == true)
                {
                    // After the edits are discarded, the command is rolled forward again, as on
                    // the accept path.
                    CurrentCommand.CancelEditing();
                    CurrentCommand.RollForward();
                }
                else
                {
                    // restore visibility of input objects
                    foreach (GraphicObject gobj in CurrentCommand.GetInputGraphicObjects())
                    {
                        gobj.IsVisible = true;
                        gobj.IsSuppressed = false;
                    }

                    // remove command and reset selection
                    Global.OpenContext.ObjectExec.Select(CurrentCommand.OriginalGraphicObject, SelectAction.New);
                    // The original object is reselected before the new command is disposed.
                    CurrentCommand.Dispose();
                }
            }
            else
            {
                // Without preview the command was never sent, so it is sent here before execution
                // is notified.
                if (this.PreviewCommand == false)
                {
                    this.CurrentCommand.Send();
                }

                this.CurrentCommand.NotifyForward(Notification.Execute);

                CurrentCommand.AcceptEditing();

                // The whole history is rolled to its end before this command is rolled forward.
                Global.OpenContext.HistoryContainer.RollForwardToEnd();
                this.CurrentCommand.RollForward();

                Global.RepaintAllViews();
            }
        }

        public override void MouseDownInternal(Int32 x, Int32 y, Boolean rightClick)
        {
            if (Global.OpenContext == null)
            {
                return;
            }

            // Every selectable object is hit-tested into a shared set of hits, and the closest hit
            // is taken afterwards, so overlapping objects resolve to the nearest one.
            Global.ClearSelectionHits();

            IwTArray<GraphicObject> selectableObjects = Global.OpenContext.GraphicObjContainer.GetAllObjects();
            Boolean bHit = false;

            foreach (GraphicObject obj in selectableObjects)
            {
                if (obj.IsSelectable == false)
                    continue;

                if (obj.Pick(x, y, obj))
                {
                    bHit = true;
                }
            }


            if (bHit && this.GetCurrentBooleanGroup() != null)
            {
                GraphicObject closestObj = Global.GetClosestSelectionHit().hitNode;

                // Picked operands are hidden so the preview shows the result in their place;
                // removing the group or cancelling makes them visible again.
                closestObj.IsVisible = false;

                // A current group is required. With only the base group the click is ignored, so a
                // group must be created first.
                this.GetCurrentBooleanGroup().m_operatorsUniqueIDs.Add(closestObj.UniqueId);

                CurrentCommand.AddInput(closestObj);

                //
                // Update the dialog
                //
                UpdateBooleanDialogListBoxes();

                //
                // Update the preview
                //
                if (this.PreviewCommand == true)
                {
                    // Rebuilds the preview so the new operand takes part in the result.
                    PreviewCommandOff();
                    PreviewCommandOn();
                }
            }

            Global.RepaintAllViews();
            GlobalFramework.UICallback.RepaintMainWindow();
        }


        #region Textual output mechanism

        public override string ToString()
        {
            return @"Boolean Command Mode";
        }

        #endregion
        #endregion
        #endregion

        #region Boolean history

        /// <summary>
        /// Returns null when there is no history or it holds only the base entry; otherwise it
        /// returns the group at CurrentBooleanGroup, which is never index 0.
        /// </summary>
        public CBooleanGroup GetCurrentBooleanGroup()
        {
            if (this.BooleanHistory != null && this.CurrentBooleanGroup >= 1 && this.CurrentBooleanGroup < this.BooleanHistory.Groups.Size)
            {
                return this.BooleanHistory.Groups[this.CurrentBooleanGroup];
            }
            else
            {
                return null;
            }
        }


        /// <summary>
        /// Copies the dialog's mode and operation into the current group; it does nothing when
        /// there is no current group.
        /// </summary>
        public void UpdateBooleanHistoryFromDialog()
        {
            CBooleanGroup currentGroup = this.GetCurrentBooleanGroup();

            if (currentGroup != null)
            {
                currentGroup.m_booleanMode = this.BooleanMode;
                currentGroup.m_booleanOperation = this.BooleanOperation;
            }
        }

        public void UpdateDialogFromBooleanHistory()
        {
            CBooleanGroup currentGroup = this.GetCurrentBooleanGroup();

            if (currentGroup == null)
            {
                return;
            }

            // These setters act only on a change. A changed operation writes both values back into
            // the group and rebuilds the lists.
            this.BooleanMode = currentGroup.m_booleanMode;
            this.BooleanOperation = currentGroup.m_booleanOperation;
        }

        public void UpdateBooleanDialogListBoxes()
        {
            // The guard stays set while the group list is cleared and refilled, so bindings that
            // react to the list changes can't reassign SelectedBooleanGroup.
            SelectedBooleanGroupUpdatingDisabled = true;
            this.BooleanList.Clear();

            StringBuilder str = new StringBuilder();

            for (Int32 i = 0; i < this.BooleanHistory.Groups.Size; i++)
            {
                CBooleanGroup group = this.BooleanHistory.Groups[i];

                str.Clear();

                // Row 0 labels the base object. The other rows show the operation and operand
                // count, with the current group prefixed, for example "->Union, Objects=2".
                if (i == 0)
                {
                    str.AppendFormat("Base = {0}", CurrentCommand.OriginalGraphicObject.ToString());
                }
                else
                {
                    if (this.GetCurrentBooleanGroup() == group)
                    {
                        str.Append("->");
                    }

                    str.AppendFormat("{0}, Objects={1}", group.m_booleanOperation, group.m_operatorsUniqueIDs.Size);
                }

                BooleanList.Add(str.ToString());
            }

            SelectedBooleanGroupUpdatingDisabled = false;

            // Update the object listbox
            SelectedObjectUpdatingDisabled = true;

            CBooleanGroup currentGroup = this.GetCurrentBooleanGroup();
            ObjectList.Clear();

            if (currentGroup != null)
            {
                for(Int32 i = 0; i < currentGroup.m_operatorsUniqueIDs.Size; i++)
                {
                    Int32 operatorID = currentGroup.m_operatorsUniqueIDs[i];

                    // IDs are resolved through the object container, and an ID with no node adds
                    // no row.
                    GraphicNode node = Global.OpenContext.GraphicObjContainer.GetNodeFromId(operatorID);

                    if (node != null)
                    {
                        // The selected operand's row gets the arrow, and that node becomes
                        // SelectedOperand with a newly built gizmo.
                        if (i == this.CurrentObject)
                        {
                            str.Clear();
                            str.Append("->");
                            str.Append(node.ToString());
                            ObjectList.Add(str.ToString());

                            BooleanCmdMode.SelectedOperand = node as GraphicObject;
                            SetTransformGizmo();
                        }
                        else
                        {
                            ObjectList.Add(node.ToString());
                        }
                    }
                }
            }

            SelectedObjectUpdatingDisabled = false;
        }

        #endregion

        #region Constructors/destructors

        public BooleanCmdMode(AbstractGeomObject geomObj, BrepBooleanCmd optExistingBooleanCommand)
            : base(false, null)
        {
            CurrentCommand = optExistingBooleanCommand;

            // Both lists must exist before UpdateDialogFromBooleanHistory runs below, because a
            // changed operation rebuilds them.
            BooleanList = new ObservableCollection<string>();
            ObjectList = new ObservableCollection<string>();

            // Without an existing command, a new boolean command is built on the given object.
            // Otherwise the existing one enters editing and the dialog loads its values from that
            // command's history.
            if (CurrentCommand == null)
            {
                CurrentCommand = new BrepBooleanCmd(geomObj);
            }
            else
            {
                CurrentCommand.StartEditing();
                UpdateDialogFromBooleanHistory();
            }

            // Make sure that both original and result are not selectable
            CurrentCommand.OriginalGraphicObject.IsSelectable = false;
            // This keeps MouseDownInternal from picking the object being operated on, or its
            // result, as an operand.
            CurrentCommand.ResultingGraphicObject.IsSelectable = false;
        }
        #endregion


        #region Command callback stuff

        /// <summary>
        /// Property changes of the command only lead to a repaint through UpdateCommand.
        /// </summary>
        public void OnCommandPropChange(System.Object sender, PropertyChangedEventArgs propChangeArg)
        {
            UpdateCommand();
        }

        public void UpdateCommand()
        {
            Global.RepaintAllViews();
        }

        #endregion
    }
}
