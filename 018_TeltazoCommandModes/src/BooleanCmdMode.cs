using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Windows.Input;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using TransformGizmo = Teltazo.VPGATopLevelObjects.TransformGizmo;

#nullable enable annotations

namespace Teltazo.CommandModes;

public partial class BooleanCmdMode : ObjectSelectionCommandMode
{

    private GizmoOrientation m_orientation;
    
    public bool SelectedObjectUpdatingDisabled = false;
    public int m_selectedObject = -1;
    
    public bool SelectedBooleanGroupUpdatingDisabled = false;
    public int m_selectedBooleanGroup = -1;

    private OperationGeometryType m_geometryType = OperationGeometryType.NURBSBrep;
    private IwBooleanOperationType m_booleanOperation;
    private BooleanModeType m_booleanMode;

    private RemoveBooleanGroupCommand? m_removeGroup;
    private NewBooleanGroupCommand? m_newGroup;
    
    // Derived properties
    private CBooleanHistory BooleanHistory => BrepBoolean.BooleanHistory;
    
    //------------------------------------
    // Transformation Gizmo
    //
    public static TransformGizmo? TransGizmo { get; set; }
    public static AbsGeometricObject? SelectedOperand { get; set; }
    private static bool s_transformApplied = false;
    protected static bool s_firstTransform = true;
    
    /// <summary>
    /// Gets/sets the orientation of the transformation gizmo.
    /// </summary>
    /// <since>4.0</since>
    public GizmoOrientation Orientation
    {
        get => m_orientation;
        set
        {
            m_orientation = value;
        
            ClearTransformGizmo();
            SetTransformGizmo();
        }
    }

    private void OrientGizmoToWorld(Gizmo gizmo)
    {
        gizmo.LocalPlacement = new IwAxis2Placement(gizmo.LocalPlacement.Origin, IwVector3d.UnitX, IwVector3d.UnitY);
    }

    /// <summary>
    /// Puts a new transform gizmo on the selected operand's pivot in world space; with no operand
    /// the current gizmo is left as it is.
    /// </summary>
    private void SetTransformGizmo()
    {
        if (SelectedOperand == null)
            return;

        ClearTransformGizmo();

        IwAxis2Placement gizmoPlace = SelectedOperand.NodePivotPlacement.TransformAxis2Placement(SelectedOperand.NodePlacement);
        TransGizmo = new TransformGizmo("ObjectGizmo", Global.OpenContext.GizmoObjContainer, SelectedOperand, this,
                                        UpdateTransformGizmo);
        TransGizmo.GizmoOnBeginEvent += BeginTransformEvent;
        TransGizmo.GizmoOnEndEvent += EndTransformEvent;
        TransGizmo.LocalPlacement = gizmoPlace;
        // The gizmo's own node placement is the identity, so its local placement alone carries
        // position and orientation.
        TransGizmo.NodePlacement = new IwAxis2Placement(false);
        TransGizmo.displayScale = true;

        if (Orientation == GizmoOrientation.World)
            OrientGizmoToWorld(TransGizmo);
        else if (Orientation == GizmoOrientation.Screen)
            OrientGizmoToScreen(TransGizmo);
    }

    private void OrientGizmoToScreen(Gizmo gizmo)
    {
        var placement = Global.ActiveViewport!.CreateScreenSpacePlacement(0, 0);
        gizmo.LocalPlacement = new IwAxis2Placement(gizmo.LocalPlacement.Origin, placement.XAxis,
            placement.YAxis);
    }

    /// <summary>
    /// Handles the beginning of a gizmo transformation.
    /// </summary>
    /// <param name="gizmo">Pointer to the transformation gizmo.</param>
    /// <param name="x">x coordinate of the mouse location.</param>
    /// <param name="y">y coordinate of the mouse location.</param>
    /// <since>4.0</since>
    public override void BeginTransformEvent(Gizmo gizmo, int x, int y)
    {
        s_firstTransform = true;
        s_transformApplied = false;
    }

    /// <summary>
    /// Handles the end of a gizmo transformation.
    /// </summary>
    /// <param name="gizmo">Pointer to the transformation gizmo.</param>
    /// <since>4.0</since>
    public override void EndTransformEvent(Gizmo gizmo)
    {
        // The preview is regenerated only once, at the end of a drag that actually changed the
        // operand, not on every mouse move. The flag is cleared so a later click without a drag
        // does not rebuild it again.
        if (PreviewCommand && s_transformApplied)
        {
            // Turning the preview off and back on re-sends the boolean command with the new
            // operand placement.
            PreviewCommandOff();
            PreviewCommandOn();
            Global.RepaintAllViews();
            s_transformApplied = false;
        }
    }

    private void ClearTransformGizmo()
    {
        if(TransGizmo != null)
        {
            TransGizmo.Dispose();
            TransGizmo = null;
        }
    }

    /// <summary>
    /// Translation of node to reflect the transformation mouse movements.
    /// </summary>
    /// <param name="node">Pointer to node whose transformation is being manipulated.</param>
    /// <param name="gizmo">Transformation gizmo the mouse is interacting with.</param>
    /// <param name="executeTransform">True if the gizmo transformation should be executed; this will be true on for the final transformation after command termination.</param>
    /// <since>4.0</since>
    public static void UpdateTransformGizmo(object node, TransformGizmo gizmo, bool executeTransform)
    {
        // Only the gizmo owned by this mode may move the selected operand; events from any other
        // gizmo are ignored.
        if (gizmo != TransGizmo)
            return;
        
        TransformGizmo? transGizmo = gizmo;

        if (transGizmo == null) return;
        // Marks that the operand moved, so EndTransformEvent knows the preview must be rebuilt.
        s_transformApplied = true;
        
        var placement = SelectedOperand!.NodePlacement;
        // Captures the operand's scale once per drag; BeginTransformEvent re-arms this flag for
        // the next drag.
        if (s_firstTransform)
        {
            SelectedOperand.OldNodeScale = SelectedOperand.NodePlacement.Scale;
            s_firstTransform = false;
        }

        // The scale is reset to the value captured at the first drag event on every update, so the
        // delta placement is applied to the pre-drag scale instead of compounding across mouse
        // moves.
        placement.Scale = SelectedOperand.OldNodeScale;
        SelectedOperand.NodePlacement = placement.TransformAxis2Placement(transGizmo.DeltaLocalPlacement);
    }

    /// <summary>
    /// Updates the transformation gizmo placement from the placement of the node.
    /// </summary>
    /// <param name="node">Pointer to node whose transformation is being manipulated.</param>
    /// <param name="gizmo">Transformation gizmo to update.</param>
    public static void UpdateGizmoFromNode(object node, TransformGizmo gizmo)
    {
        var geomObj = node as AbsGeometricObject;
        if (gizmo != TransGizmo)
            return;

        TransformGizmo? transGizmo = gizmo;

        if (transGizmo == null) return;

        transGizmo.LocalPlacement = geomObj!.NodePivotPlacement.TransformAxis2Placement(geomObj.NodePlacement);
        transGizmo.NodePlacement = new IwAxis2Placement(false);
        transGizmo.Invalidate((ValidationTypes)0x1800DF);
    }

    //------------------------------------
    // Object List
    //
    public ObservableCollection<string> ObjectList { get; set; }

    public int SelectedObject
    {
        get => m_selectedObject;
        set
        {
            // Guards against re-entry: updating the dialog and list boxes can write this property
            // again, which would otherwise recurse.
            if (SelectedObjectUpdatingDisabled) return;
            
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
                // The guard is released in finally so an exception during the refresh cannot leave
                // selection changes permanently ignored.
                SelectedObjectUpdatingDisabled = false;
            }
        }
    }

    public int CurrentObject
    {
        get
        {
            // Validate select object ID
            CBooleanGroup group = GetCurrentBooleanGroup();
            // Valid operand indices run from 0 to Size-1 of the current group's operator list;
            // with a stale selection after operands are removed, this reports -1 so no operand row
            // is marked as current.
            if (m_selectedObject < group.m_operatorsUniqueIDs.Size && m_selectedObject >= 0)
                return m_selectedObject;
            return -1;
        }
    }

    //------------------------------------
    // Boolean List
    //
    public ObservableCollection<string> BooleanList { get; set; }

    public int SelectedBooleanGroup
    {
        get => m_selectedBooleanGroup;
        set
        {
            // Same re-entry guard as SelectedObject; UpdateBooleanDialogListBoxes also raises it
            // while it rebuilds the list.
            if (SelectedBooleanGroupUpdatingDisabled) return;
            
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

    /// <summary>
    /// Group 0 is the base operand and is never an editable group; any out-of-range selection (0,
    /// negative, or past the end) falls back to group 1, so with three groups a selection of 5 or 0
    /// both resolve to 1.
    /// </summary>
    public int CurrentBooleanGroup => m_selectedBooleanGroup > 0 && m_selectedBooleanGroup < BooleanHistory.Groups.Size ? m_selectedBooleanGroup : 1;

    //------------------------------------
    // Common Operation Parameters
    //
    public OperationGeometryType GeometryType
    {
        get => m_geometryType;
        set
        {
            if (m_geometryType != value)
            {
                m_geometryType = value;
                BrepBoolean.Send();
                Global.RepaintAllViews();
                NotifyPropertyChanged("GeometryType");
            }
        }
    }

    //------------------------------------
    // Current Group Boolean Parameters
    //
    public IwBooleanOperationType BooleanOperation
    {
        get => m_booleanOperation;
        set
        {
            if (m_booleanOperation != value)
            {
                m_booleanOperation = value;
                // The dialog value is pushed into the current group before the lists are rebuilt,
                // so the group row shows the new operation name.
                UpdateBooleanHistoryFromDialog();
                UpdateBooleanDialogListBoxes();
                BrepBoolean.Send();
                Global.RepaintAllViews();
                NotifyPropertyChanged("BooleanOperation");
            }
        }
    }

    public BooleanModeType BooleanMode
    {
        get => m_booleanMode;
        set
        {
            if (m_booleanMode != value)
            {
                m_booleanMode = value;
                CBooleanGroup? group = GetCurrentBooleanGroup();
                if (group != null)
                    group.m_booleanMode = value;
                BrepBoolean.Send();
                Global.RepaintAllViews();
                NotifyPropertyChanged("BooleanMode");
            }
        }
    }
    
    //------------------------------------
    // 
    public BrepBooleanCmd? BrepBoolean
    {
        get => CurrentCommand as BrepBooleanCmd;
        set => CurrentCommand = value;
    }

    /// <summary>
    /// Perform current mode command.  This allows the command line to execute the command.
    /// </summary>
    /// <since>2023.1.0</since>
    public override bool CanExecuteCommand()
    {
        if (BooleanHistory == null) return false;
        // Starts at 1 to skip the base group; the command can run only once some operation group
        // holds at least one operand.
        for (var i = 1; i < BooleanHistory.Groups.Size; i++)
        {
            if (BooleanHistory.Groups[i].m_operatorsUniqueIDs.Size > 0) return true;
        }

        return false;
    }

    //------------------------------------
    // Boolean Cache related properties/commands
    //
    public RemoveBooleanGroupCommand? RemoveGroup
    {
        get
        {
            if (m_removeGroup == null) m_removeGroup = new RemoveBooleanGroupCommand(this);
            return m_removeGroup;
        }
    }

    public NewBooleanGroupCommand? NewGroup
    {
        get
        {
            if (m_newGroup == null) m_newGroup = new NewBooleanGroupCommand(this);
            return m_newGroup;
        }
    }

    #region MVC and Construction/Destruction

    /// <summary>
    /// BooleanCmdMode constructor.
    /// </summary>
    /// <param name="geomObj"></param>
    /// <param name="optExistingBooleanCommand"></param>
    /// <since>4.0</since>
    public BooleanCmdMode(VPGABrepObject geomObj, BrepBooleanCmd? optExistingBooleanCommand) : this((AbsGeometricObject)geomObj,
        optExistingBooleanCommand) { }

    /// <summary></summary>
    /// <param name="geomObj"></param>
    /// <param name="optExistingBooleanCommand"></param>
    public BooleanCmdMode(AbsGeometricObject geomObj, BrepBooleanCmd? optExistingBooleanCommand) : base(false, null)
    {
        BrepBoolean = optExistingBooleanCommand;
        BooleanList = [];
        ObjectList = [];

        // if we are NOT starting the command with an existing boolean command (i.e. NOT double-clicking on an existing object in the assembly tree) then we have to create a new boolean command
        if (BrepBoolean == null)
        {
            // A new command is created in the part that owns the picked object's parent command,
            // or in the active part when there is none.
            BrepBoolean = new BrepBooleanCmd((geomObj.Parent as AbstractTopLevelCommand)?.OwningPart ?? Global.OpenContext!.ActivePart, geomObj);
        }
        else // However, if we ARE editing an existing boolean command, then we handle it as such and populate the booleanHistory & object/boolean lists
        {
            // An existing command must enter editing before its history is read, so the dialog
            // shows the stored groups.
            BrepBoolean.StartEditing();
            UpdateDialogFromBooleanHistory();
        }
        // The base operand and the result are made unpickable for the whole mode, so a click
        // cannot add either as an operand. EndModeCore restores both.
        BrepBoolean.OriginalOperand!.IsNodeSelectable = false;  // we can't continue to select object that we pushed into the BrepBoolean command
        BrepBoolean.ResultingGraphicObject!.IsNodeSelectable = false;  //  and we can't select the resulting boolean object while editing using the command mode
    }

    #endregion

    //------------------------------------
    // Process Operand Sequence and Modes
    //
    public CBooleanGroup? GetCurrentBooleanGroup()
    {
        // Returns null when the history is missing or holds only the base group (Size 1), because
        // CurrentBooleanGroup then falls back to 1, which is out of range. Callers that
        // dereference the result must cope with that case.
        if (BooleanHistory == null || CurrentBooleanGroup < 1 || CurrentBooleanGroup >= BooleanHistory.Groups.Size)
            return null;
        return BooleanHistory.Groups[CurrentBooleanGroup];
    }

    public void UpdateBooleanHistoryFromDialog()
    {
        CBooleanGroup? group = GetCurrentBooleanGroup();
        if (group == null) return;

        group.m_booleanMode = BooleanMode;
        group.m_booleanOperation = BooleanOperation;
    }

    public void UpdateDialogFromBooleanHistory()
    {
        CBooleanGroup? group = GetCurrentBooleanGroup();
        if (group == null) return;

        BooleanMode = group.m_booleanMode;
        BooleanOperation = group.m_booleanOperation;
    }

    public void UpdateBooleanDialogListBoxes()
    {
        // Clearing and refilling the list makes the bound list box change its selection; the flag
        // stops that from being written back as a user selection.
        SelectedBooleanGroupUpdatingDisabled = true;

        // ListBox Boolean Order
        BooleanList.Clear();
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < BooleanHistory.Groups.Size; i++)
            {
                CBooleanGroup? group = BooleanHistory.Groups[i];
                sb.Clear();
                // Row 0 always describes the base operand. Every later row is a group, marked with
                // "->" when it is the current one.
                if (i == 0 && BrepBoolean.OriginalOperand != null)
                {
                    sb.AppendFormat("Base = {0}", BrepBoolean.OriginalOperand + "");
                }
                else
                {
                    if (GetCurrentBooleanGroup() == group)
                        sb.Append("->");
                    sb.AppendFormat("{0}, Objects={1}", group.m_booleanOperation.ToString(), group.m_operatorsUniqueIDs.Size);
                }

                BooleanList.Add(sb.ToString());
            }
        }
        
        SelectedBooleanGroupUpdatingDisabled = false;
        
        SelectedObjectUpdatingDisabled = true;

        // ListBox Object Order
        CBooleanGroup? bg = GetCurrentBooleanGroup();
        ObjectList.Clear();
        if (bg != null)
        {
            StringBuilder sb = new StringBuilder();
            for (int j = 0; j < bg.m_operatorsUniqueIDs.Size; j++)
            {
                Guid id = bg.m_operatorsUniqueIDs[j];
                AbsGeometricObject? node = Global.OpenContext!.GraphicObjContainer.GetNodeFromId(id);
                
                // Operand IDs whose node can no longer be found are skipped, so list rows may be
                // fewer than the group's operator count.
                if (node != null)
                {
                    if (j == CurrentObject)
                    {
                        sb.Clear();
                        sb.Append("->");
                        sb.Append(node);
                        ObjectList.Add(sb.ToString());
                        // Selecting the current operand row also makes it the gizmo target, so the
                        // gizmo follows the list selection.
                        SelectedOperand = node;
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
    
    #region CommandMode Overrides

    /// <summary>
    /// Interface to render this command mode, if necessary.
    /// </summary>
    /// <param name="viewport">Pointer to viewport were render resides.</param>
    /// <since>2021.0</since>
    public override void Render(Viewport viewport)
    {
        if (viewport == Global.ActiveViewport)
        {
            var commandTitle = Global.PlatformSettings.DisplayCommandModeName;
        }
    }

    // user activates a pause event, pauses the command and starts another command (with or without attributes)
    /// <inheritdoc />
    public override void PauseMode()
    {
        IwAssert.Message("Pause Mode");
    }

    /// <inheritdoc />
    public override void BeginMode()
    {
        PreviewCommand = true;

        // initialize brep-cache
        if (BrepBoolean == null)
        {
            IwAssert.Fails();
        }

        // Each session starts with an empty cache; EndModeCore disposes every cached body and
        // clears it.
        BrepBoolean.BrepCache = new Dictionary<Guid, IwBrep>();

        UpdateBooleanDialogListBoxes();

        Global.OpenContext!.ObjectExec!.ClearSelection();

        GlobalCore.UICallback.SetPropertyGridObject(this);
        
        Global.RepaintAllViews();
    }

    /// <inheritdoc />
    public override void PreviewCommandOn()
    {
        BrepBoolean!.Send();
        BrepBoolean.SetPreview(true);
        Global.RepaintAllViews();
    }

    /// <inheritdoc />
    public override void PreviewCommandOff()
    {
        BrepBoolean!.SetPreview(false);
    }

    /// <summary>
    /// Possibly Commit node to output group if not aborting.
    /// </summary>
    /// <param name="cancelCommand">True if command is being canceled, also</param>
    /// <since>2021.0</since>
    public override void EndMode(bool cancelCommand = false)
    {
        // The diagnostic span is completed only if EndModeCore returns normally. On an exception
        // it is disposed without completing.
        using var diagnosticSpan = VPGATopLevelObjects.Diagnostics.DiagnosticTopLevelJournal.BeginEndEditing(BrepBoolean, cancelCommand);
        EndModeCore(cancelCommand);
        diagnosticSpan?.Complete();
    }

    private void EndModeCore(bool cancelCommand)
    {
        // Cleanup for list boxes
        GlobalCore.UICallback.SetPropertyGridObject(null);

        ClearTransformGizmo();

        if (BrepBoolean.OriginalOperand != null)
        {
            BrepBoolean.OriginalOperand.IsNodeSelectable = true;
        }

        if (BrepBoolean.ResultingGraphicObject != null)
        {
            BrepBoolean.ResultingGraphicObject.IsNodeSelectable = true;
        }
        
        // The cached bodies are disposed by this mode, not by the command, so this must run on
        // both the cancel and commit paths.
        if (BrepBoolean.BrepCache != null)
        {
            foreach (var kv in BrepBoolean.BrepCache)
            {
                kv.Value.Dispose();
            }

            BrepBoolean.BrepCache = null;
        }

        if (cancelCommand)
        {
            // Cancelling an edit rolls the existing command back to its stored state. Cancelling a
            // new command instead re-shows its inputs, reselects the base operand and disposes the
            // command.
            if (BrepBoolean.AreEditingExistingCommand)
            {
                BrepBoolean.CancelEditing();
                BrepBoolean.RollForward();
            }
            else
            {
                // restore visibility of input nodes
                foreach (var input in BrepBoolean.GetInputGeometryObjects())
                {
                    input.IsNodeVisible = true;
                }

                if (BrepBoolean.OriginalOperand != null)
                {
                    Global.OpenContext!.ObjectExec!.Select(
                        BrepBoolean.OriginalOperand, SelectAction.ClearSelectionListFirst);
                }

                BrepBoolean.Dispose();
            }
        }
        else
        {
            // When preview is active the command has already been sent with its current inputs, so
            // it is sent again only when no preview ran.
            if (!PreviewCommand) // send the request *iff* is not a preview only
            {
                BrepBoolean.Send();
            }
            
            BrepBoolean.NotifyForward();
            BrepBoolean.AcceptEditing();
            Global.RepaintAllViews();
        }
    }

    /// <summary>
    /// Handles left and right mouse button clicks. Gets CMDSYS's active viewport and performs a pick on that viewport.
    /// Only objects that are visible on the screen are picked.
    /// </summary>
    /// <param name="x">The X coordinate of the mouse click.</param>
    /// <param name="y">The Y coordinate of the mouse click.</param>
    /// <param name="rightClick">If true, indicates that the right mouse button was clicked. Default is left.</param>
    /// <since>2021.0</since>
    public override void MouseDownInternal(int x, int y, bool rightClick)
    {
        if (Global.OpenContext == null) return;
        Global.ClearSelectionHits();
        IwTArray<AbsGeometricObject> geomObjects = Global.OpenContext.GraphicObjContainer.GetVisibleGeomObjectsInTree(false);
        bool found = false;
        foreach (var t in geomObjects)
        {
            // Only visible, selectable nodes that have a B-rep definition can be picked; this
            // excludes the base operand, the result and operands already hidden after being added.
            if (AssemblyTransforms.BrepDefinition(t) != null && t.IsNodeVisible && t.IsNodeSelectable)
            {
                if (t.Pick(x, y, t))
                {
                    found = true;
                }
            }
        }
        
        if (found && GetCurrentBooleanGroup() != null)
        {
            // Several nodes may report hits, so only the one closest to the viewer is added.
            var result = Global.GetClosestSelectionHit();

            // Turn Visibility Off
            // Also, maintain an ordered history of Booleans.  
            // First is an operand, then subsequent operations apply to the resulting body
            // that is, the result of the boolean is not retrievable via the UI, only used downstream for the next boolean
            // until no more booleans requested.  Then the last boolean is the final result.
            result.hitNode.IsNodeVisible = false;
            // An operation group is known to exist here, checked before the node is hidden.
            GetCurrentBooleanGroup()!.m_operatorsUniqueIDs.Add(result.hitNode.UniqueGUID);
            BrepBoolean!.AddInput(result.hitNode);
            UpdateBooleanDialogListBoxes();
            // Rebuilds the preview so the new operand appears in the result immediately.
            if (PreviewCommand)
            {
                PreviewCommandOff();
                PreviewCommandOn();
            }
        }
        
        Global.RepaintAllViews();
        GlobalCore.UICallback.RepaintMainWindow();
    }

    #endregion

    //------------------------------------
    // 
    // Mode/Group 'Remove' Command 
    //
    public class RemoveBooleanGroupCommand(BooleanCmdMode command) : ICommand
    {
        private BooleanCmdMode m_cmdMode = command;

        //----------------------------------
        // ICommand Interface
        //----------------------------------
        public bool CanExecute(object? parameter)
        {
            return m_cmdMode.GetCurrentBooleanGroup() != null;
        }

        public void Execute(object? parameter)
        {
            CBooleanHistory history = m_cmdMode.BrepBoolean!.BooleanHistory;
            CBooleanGroup? group = m_cmdMode.GetCurrentBooleanGroup();

            if (group == null)
                return;

            // First restore operand state to visible and remove it from the command inputs
            IwTArray<AbsGeometricObject> operands = m_cmdMode.BrepBoolean.GetInputGeometryObjects();
            // An operand node is made visible again and removed from the command's inputs for each
            // matching ID in the group.
            for (int j = 0; j < group.m_operatorsUniqueIDs.Size; j++)
            {
                Guid guid = group.m_operatorsUniqueIDs[j];
                for (int i = 0; i < operands.Size; i++)
                {
                    AbsGeometricObject p = operands[i];
                    if (p.UniqueGUID == guid)
                    {
                        p.IsNodeVisible = true;
                        m_cmdMode.BrepBoolean.RemoveInput(p);
                    }
                }
            }

            // Dump the operators in that group
            history.Groups.RemoveAt(m_cmdMode.CurrentBooleanGroup);

            // drop our reference, assuming BooleanHistory(Attribute) still holds one
            group.Dispose();

            // first group
            m_cmdMode.SelectedBooleanGroup = 1;

            if (m_cmdMode.PreviewCommand)
            {
                m_cmdMode.PreviewCommandOff();
                m_cmdMode.PreviewCommandOn();
            }

            Global.RepaintAllViews();
        }

        public event EventHandler? CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }
    }

    //------------------------------------
    // 
    // Mode/Group 'New' Command 
    //
    public class NewBooleanGroupCommand(BooleanCmdMode command) : ICommand
    {
        private BooleanCmdMode m_cmdMode = command;

        //----------------------------------
        // ICommand Interface
        //----------------------------------
        public bool CanExecute(object? parameter)
        {
            return true;
        }

        public void Execute(object? parameter)
        {
            CBooleanHistory history = m_cmdMode.BrepBoolean!.BooleanHistory;
            CBooleanGroup group = new CBooleanGroup();
            // New groups default to a normal union.
            group.m_booleanOperation = IwBooleanOperationType.Union;
            group.m_booleanMode = BooleanModeType.Standard;
            history.Groups.Add(group);
            // The new group is appended last and made current, so picked operands go into it.
            m_cmdMode.SelectedBooleanGroup = history.Groups.Size - 1;
            Global.RepaintAllViews();
        }

        public event EventHandler? CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }
    }
    
    /// <summary>
    /// String version of this command mode.
    /// </summary>
    /// <since>2021.0</since>
    public override string ToString()
    {
        return "Boolean Command Mode";
    }    
}
