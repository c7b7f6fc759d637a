/*
 * Interactive mode for creating a rectangle primitive on a subdivision object and sizing it with
 * on-screen gizmos. While the command's InteractiveCreation flag is set, MouseMove picks and snaps
 * a point under the cursor, uses it as the rectangle's placement and resends the command as a
 * preview. A left click fixes that placement, clears the flag and resends the command. After that,
 * two extrude gizmos resize the rectangle: their drag callbacks write XLength or YWidth back to
 * the command, and the snap methods move the gizmos to the new edges. BeginMode builds the command
 * and subscribes to its PropertyChanged event, and EndMode unsubscribes, records and pops the
 * mode.
 */
using System;
using Avalonia.Media;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SubCommands;

namespace Teltazo.CommandModes;

public class VPGASubDRectanglePrimitiveCmdMode :
    AbstractSubObjectPointCollectionCmdMode

{
    /// <summary>
    /// When true, OnCommandPropChange ignores command changes; FinishCommand clears it.
    /// </summary>
    protected bool PropertyChangeDisabled { get; set; }

    /// <summary>
    /// Typed view of the base CurrentCommand; the getter yields null if the current command is not
    /// a CreateRectangleCmd.
    /// </summary>
    public CreateRectangleCmd CreateRectangleCommand
    {
        get
        {
            return CurrentCommand as CreateRectangleCmd;
        }
        set
        {
            CurrentCommand = value;
        }
    }

    public VPGASubDRectanglePrimitiveCmdMode()
        : base()
    {
    }

    public override string ToString()
    {
        return "Box Creation:";
    }


    /// <summary>
    /// Sits at the midpoint of the rectangle's +X edge; dragging it changes XLength.
    /// </summary>
    ExtrudeGizmo ChangeXLengthGizmo { get; set; }

    /// <summary>
    /// Sits at the midpoint of the rectangle's +Y edge; dragging it changes YWidth.
    /// </summary>
    ExtrudeGizmo ChangeYWidthGizmo { get; set; }

    public override void CreateGizmos()
    {
        ChangeYWidthGizmo = new ExtrudeGizmo("ChangeWidth", Global.OpenContext.GizmoObjContainer, SubDObject, this, UpdateChangeYWidthGizmo);
        ChangeYWidthGizmo.OffsetMultiplier = 0.0;
        ChangeXLengthGizmo = new ExtrudeGizmo("ChangeLength", Global.OpenContext.GizmoObjContainer, SubDObject, this, UpdateChangeXLengthGizmo);
        ChangeXLengthGizmo.OffsetMultiplier = 0.0;
        // Runs after both gizmos exist, because snapping writes both LocalPlacement values.
        SnapGizmoPlacementToSelection();
    }

    // These functions are called when the gizmos are being dragged.
    // They need to return the newly calculated distance.
    public double UpdateChangeXLengthGizmo(object node, ExtrudeGizmo gizmo)
    {
        // Projects the gizmo origin onto the line through the placement origin along the X axis,
        // taking d as the position along that axis. The offset XPosition is removed, and the rest
        // is doubled because the gizmo sits at half the length. Example: gizmo at 30, XPosition 5
        // gives d = 25, so XLength becomes 50. This is the inverse of SnapXLengthGizmoToSelection
        // (50/2 + 5 = 30). Dragging past the origin gives a negative length.
        var mp = ChangeXLengthGizmo.LocalPlacement.Origin;
        IwVector3d p0 = CreateRectangleCommand.Placement.Origin;
        IwVector3d dir = CreateRectangleCommand.Placement.XAxis;
        IwGeometryUtilities.LineClosestPoint(p0, dir, mp, out var d);
        d -= CreateRectangleCommand.XPosition.InUniversal();
        d *= 2;
        CreateRectangleCommand.XLength = new Distance(DistanceUnits.Universal, d);

        // Re-seats both gizmos on the edges of the resized rectangle.
        SnapGizmoPlacementToSelection();

        return CreateRectangleCommand.XLength.InUniversal();
    }

    public double UpdateChangeYWidthGizmo(object node, ExtrudeGizmo gizmo)
    {
        // Same projection as the X gizmo, but along the Y axis using YPosition. Example: gizmo at
        // 40, YPosition 0 gives YWidth 80.
        var mp = ChangeYWidthGizmo.LocalPlacement.Origin;
        IwVector3d p0 = CreateRectangleCommand.Placement.Origin;
        IwVector3d dir = CreateRectangleCommand.Placement.YAxis;
        IwGeometryUtilities.LineClosestPoint(p0, dir, mp, out var d);
        d -= CreateRectangleCommand.YPosition.InUniversal();
        d *= 2;
        
        CreateRectangleCommand.YWidth = new Distance(DistanceUnits.Universal, d);

        SnapGizmoPlacementToSelection();

        return CreateRectangleCommand.YWidth.InUniversal();
    }

    public void SnapGizmoPlacementToSelection()
    {
        SnapXLengthGizmoToSelection();
        SnapYWidthGizmoToSelection();
    }

    public void SnapYWidthGizmoToSelection()
    {
        // Places the gizmo at local point (0, YWidth/2 + YPosition, 0), mapped into world space by
        // the rectangle placement. Example: width 100 and offset 0 put it 50 along Y. Its frame is
        // built from the rectangle's Z and X axes and then expressed relative to the SubD object's
        // node placement.
        IwAxis2Placement plac = CreateRectangleCommand.Placement;

        double lPos = CreateRectangleCommand.YWidth.DistanceInUnits / 2.0 +
                      CreateRectangleCommand.YPosition.DistanceInUnits;
        var pos = new IwVector3d(0, lPos, 0);
        IwVector3d mp = plac.TransformPoint(pos);
        IwAxis2Placement dimPlac = new IwAxis2Placement(mp, plac.ZAxis, plac.XAxis);
        ChangeYWidthGizmo.LocalPlacement = dimPlac.TransformAxis2Placement(SubDObject.NodePlacement);

    }

    public void SnapXLengthGizmoToSelection()
    {
        // Mirror of the Y case: local point (XLength/2 + XPosition, 0, 0), with a frame built from
        // the rectangle's Y and Z axes.
        IwAxis2Placement plac = CreateRectangleCommand.Placement;

        double rPos = CreateRectangleCommand.XLength.DistanceInUnits / 2.0 +
                      CreateRectangleCommand.XPosition.DistanceInUnits;
        var pos = new IwVector3d(rPos, 0, 0);
        IwVector3d mp = plac.TransformPoint(pos);
        IwAxis2Placement dimPlac = new IwAxis2Placement(mp, plac.YAxis, plac.ZAxis);
        ChangeXLengthGizmo.LocalPlacement = dimPlac.TransformAxis2Placement(SubDObject.NodePlacement);

    }

    public override IwStatus SendPointCollectionCommand()
    {
        // Drags can leave negative sizes, so absolute values are written back before sending. The
        // method reports success whatever Send does.
        double xLength = Math.Abs(CreateRectangleCommand.XLength.InUniversal());
        double yWidth = Math.Abs(CreateRectangleCommand.YWidth.InUniversal());
        CreateRectangleCommand.XLength = new Distance(DistanceUnits.Universal, xLength);
        CreateRectangleCommand.YWidth = new Distance(DistanceUnits.Universal, yWidth);
        CreateRectangleCommand.Send();

        return IwStatus.IW_SUCCESS;
    }

    public override void Render(Viewport viewport)
    {
        // Help text is drawn only in the active viewport.
        if (viewport == Global.ActiveViewport)
        {
            Viewport.DrawHelpStringsOnScreen(new string[] {
                    "Adjust Box Parameters",
                    "Right Click to Accept"
                }, 5, 30, Global.PlatformSettings.TextColor);
        }

        if (SelectedPoints.Size > 0)
        {
            int i = 0;
            
            // Only the first selected point is drawn, because the loop breaks after one pass. It
            // gets a red marker and a red line along its Z axis about 75 pixels long, scaled by
            // the world size of one pixel at that point.
            foreach (IwSelectedPoint pn in SelectedPoints)
            {
                var size = GlobalCore.UICallback.GetOnePixelSizeInGetOnePixelSizeInWorldSpace(pn.Placement.Origin);
                IwVector3d end = pn.Placement.Origin + 75.0 * size * pn.Placement.ZAxis;
                viewport.DrawScreenSpaceLine
                        (pn.Placement.Origin, end, Global.PlatformSettings.EdgeThicknessPixels,
                            ConvertColors.IwColorFromWMColor(Colors.Red), true);
                viewport.DrawScreenSpacePoint
                        (pn.Placement.Origin, Global.PlatformSettings.VertexSizePixels * 1.5, 
                            ConvertColors.IwColorFromWMColor(Colors.Red), true);
                ++i;
                break;
            }

            foreach (IwSelectedPoint pn in SelectedPoints)
            {
                if (pn.AuxGeometry != null)
                {
                    foreach (var ag in pn.AuxGeometry)
                    {
                        // Auxiliary snap geometry that coincides with the picked point (within
                        // 1e-12) is drawn larger in salmon; other auxiliary points are drawn in
                        // green-yellow.
                        if (ag.DistanceBetween(pn.Placement.Origin) < 1e-12)
                        {
                            viewport.DrawScreenSpacePoint(ag, Global.PlatformSettings.VertexSizePixels + 2.0,
                                            ConvertColors.IwColorFromWMColor(Colors.Salmon), true);
                        }
                        else
                        {
                            viewport.DrawScreenSpacePoint(ag, Global.PlatformSettings.VertexSizePixels + 1.0,
                                            ConvertColors.IwColorFromWMColor(Colors.GreenYellow), true);
                        }
                    }
                }

                ++i;
            }

            // The yellow preview edges of the temporary poly-brep appear only during interactive
            // placement.
            if (CreateRectangleCommand.InteractiveCreation == true)
            {
                var pb = CreateRectangleCommand.TempPolyBrep;
                if (pb != null)
                {
                    foreach (var pe in pb.GetUniquePolyEdges())
                    {
                        viewport.DrawScreenSpaceLine
                            (pe.StartPoint, pe.EndPoint, Global.PlatformSettings.EdgeThicknessPixels,
                                ConvertColors.IwColorFromWMColor(Colors.Yellow), true);
                    }
                }
            }
        }
    }

    public void FinishCommand()
    {
        // Sends the command, regenerates mesh IDs, makes edges and vertices visible again, sets a
        // user-defined object offset and invalidates geometry. BeginMode calls this right after
        // the base setup.
        SendPointCollectionCommand();
        SubDExec.ControlMesh.IDMappersGenerateUniqueIDs();
        SubDObject.HideEdges = false;
        SubDObject.HideVertices = false;
        SubDObject.HighlightSubDMesh = false;
        SubDObject.ObjectOffset = ObjectOffsetType.UserDefined;
        SubDObject.Invalidate(ValidationTypes.Geometry);
        PropertyChangeDisabled = false;
        Global.RepaintAllViews();
    }
   
    public void OnCommandPropChange(object sender, System.ComponentModel.PropertyChangedEventArgs propChangeArg)
    {
        // Every command property change triggers a geometry invalidation and a rebuild of the
        // command if it is invalid, unless changes are disabled or no object is set.
        if ((PropertyChangeDisabled == false) && (SubDObject != null))
        {
            SubDObject.Invalidate(ValidationTypes.Geometry);
            CreateRectangleCommand.UpdateCommandIfInvalid();
            Global.RepaintAllViews();
        }
    }

    public override void BeginMode(CommandWithParameters workingCommand)
    {
        // Clears leftover picks and disposes any earlier command before a new one is built.
        m_selectedPoints.Clear();
        if (CreateRectangleCommand != null)
        {
            CreateRectangleCommand.Dispose();
        }

        // The default side length is 10, or 100 when the model is in meters.
        double sp = 10.0;
        if (Global.OpenContext.ModelUnits == IwUnits.Meters)
        {
            sp = 100.0;
        }

        CreateRectangleCommand = new CreateRectangleCmd(SubDExec);
        CreateRectangleCommand.XLength = new Distance(DistanceUnits.Universal, sp);
        CreateRectangleCommand.YWidth = new Distance(DistanceUnits.Universal, sp);
        CreateRectangleCommand.XSegments = 1;
        CreateRectangleCommand.YSegments = 1;
        CreateRectangleCommand.XPosition = new Distance(DistanceUnits.Universal, 0.0);
        CreateRectangleCommand.YPosition = new Distance(DistanceUnits.Universal, 0.0);
        CreateRectangleCommand.ZPosition = new Distance(DistanceUnits.Universal, 0.0);
        CreateRectangleCommand.RelativeRectanglePosition = IwRelativeRectanglePosition.CenterOfRectangle;
        CreateRectangleCommand.Placement = new IwAxis2Placement(false);

     
        // Keeps the preview in step with later edits to the command's properties.
        CreateRectangleCommand.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(OnCommandPropChange);
    
        base.BeginMode(CreateRectangleCommand);
        // The gizmos stay hidden until a placement is fixed; MouseMove shows them once interactive
        // creation is off.
        HideGizmos();
        FinishCommand();
        Global.RepaintAllViews();
    }

    public override void MouseDown(object sender, IwMouseData mData)
    {
        bool leftButton = mData.LeftButton;
        bool rightButton = mData.RightButton;
        int x = mData.X;
        int y = mData.Y;   
        // Right button presses are not handled here.
        if (rightButton == true) { return; }

        // A hovered gizmo takes priority: the press starts a gizmo drag and no placement is taken.
        if (Global.OpenContext.GizmoObjContainer.HoverGizmo != null)
        {
            Global.OpenContext.GizmoObjContainer.OnBegin(x, y);
            return;
        }

        MouseIsDown = true;
        if (leftButton == true)
        {
            // Only acts when MouseMove has left exactly one picked point. It fixes that point as
            // the placement and ends interactive creation. It then steps the command stack back
            // once with MoveBack before sending again, and clears the picks.
            if (SelectedPoints.Size == 1)
            {
                Global.ClearSelectionHits();
                CreateRectangleCommand.Placement = SelectedPoints.FirstElement.Placement;
                CreateRectangleCommand.InteractiveCreation = false;
                CreateRectangleCommand.PublicUndoInternal(CommandStack.StackChangeType.MoveBack);
                CreateRectangleCommand.Send();
                SubDObject.Invalidate(ValidationTypes.Geometry);
                SubDExec.OnMeshModified(GeomOperationTypes.All);
           
                SnapGizmoPlacementToSelection();
                Global.RepaintAllViews();
                SelectedPoints.ReSet();
            }
        }
        
    }


    public override void MouseMove(object sender, IwMouseData mData)
    {
        bool leftButton = mData.LeftButton;
        int x = mData.X;
        int y = mData.Y;
      
        int xCoord = x;
        int yCoord = y;
        // Picking runs on every move, so gizmo hover and snapping follow the cursor.
        PickingExecutive.Instance.PerformPickingAt(xCoord, yCoord);

        var factor = 1.0;
        var exp = 1.0;
        factor = 1.0 - IwMath.ComputeBlend(factor, 2, exp, 1.0);
        Global.OpenContext.GizmoObjContainer.OnMove(xCoord, yCoord, factor);

        IwSelectionType incomingSelectionType = IwSelectionType.ExistingObjects;
        IwProjectionPlaneType incomingProjectionPlaneType = IwProjectionPlaneType.ConstructionPlane;

        if (CreateRectangleCommand.InteractiveCreation == true)
        {
            HideGizmos();
            Global.ClearSelectionHits();
            var pt = new Selection(xCoord, yCoord, incomingProjectionPlaneType, incomingSelectionType,
                Global.ActiveViewport).PickAndSnap(new IwSnappingParameters(), SelectedPoints);


            // Keeps the list at one point, replacing the previous pick on each move.
            if (SelectedPoints.Size == 0)
            {
                SelectedPoints.Add(pt);
            }
            else
            {
                SelectedPoints.RemoveLast();
                SelectedPoints.Add(pt);
            }

            CreateRectangleCommand.Placement = SelectedPoints.FirstElement.Placement;
            // Each move resends the command so the preview follows the cursor.
            CreateRectangleCommand.Send();
        }
        else
        {
            ShowGizmos();
        }

        Global.RepaintAllViews();
    }

    public override void MouseUp(object sender, IwMouseData mData)
    {
        // Only ends an active gizmo drag; clicks without a drag need nothing on release.
        if (Global.OpenContext.GizmoObjContainer.ActiveGizmo != null)
        {
            Global.OpenContext.GizmoObjContainer.OnEnd();
            return;
        }
    }

    public override void EndMode(bool cancelCommand = false)
    {
        AbstractPolySelection inPolySelection = null;
        if (SubDObject != null)
        {
            // The current sub-object selection is copied before the mode is popped and is restored
            // after Edit on the accept path.
            inPolySelection = SubDObject.SubDExec.CurrentSelection.Copy() as AbstractPolySelection;
        }

        // Unsubscribes before the command reference is dropped, so the handler is not left
        // attached.
        CreateRectangleCommand.PropertyChanged -= OnCommandPropChange;
        if (cancelCommand == false)
        {
            // The created primitive is recorded only when the command is accepted.
            DiagnosticPrimitiveCommands.RecordSubD(SubDObject, CreateRectangleCommand);
        }
        CreateRectangleCommand = null;
        Global.CommandModeController.PopCommandMode(false);
        if (SubDObject != null)
        {
            if (cancelCommand == false)
            {
                SubDObject.Edit();
                if (inPolySelection != null)
                {
                    SubDObject.SubDExec.CurrentSelection = inPolySelection;
                }
                SubDObject.Invalidate(ValidationTypes.SubObjectSelection);
            }
            else
            {
                // On cancel, editing ends with false instead of re-entering edit and restoring the
                // selection.
                GlobalCore.UICallback.EndEditing(false);
            }
        }
        // Gizmos are deleted on both the accept path and the cancel path.
        DeleteGizmos();
    }

    /// <summary>
    /// Pausing only repaints; the command and gizmos stay as they are.
    /// </summary>
    public override void PauseMode()
    {
        Global.RepaintAllViews();
    }
}
