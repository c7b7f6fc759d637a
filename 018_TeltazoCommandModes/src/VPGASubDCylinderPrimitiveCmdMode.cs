/*
 * Drives interactive creation of a cylinder primitive inside a SubD object through a
 * CreateCylinderCmd. While the command is in interactive creation, MouseMove snaps a point under
 * the cursor, keeps it as the selected point and resends the command so the preview follows the
 * cursor. A left click commits that placement, steps the command back, sends it once more and
 * switches to gizmo editing. Two gizmos then edit height and radius by writing back into the
 * command, and SnapGizmoPlacementToSelection recomputes where both gizmos sit from the command's
 * current values. Property changes on the command invalidate the SubD geometry and repaint, and
 * EndMode records the command, restores the selection and pops the mode.
 */
namespace Teltazo.CommandModes;

using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Media;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;

public class VPGASubDCylinderPrimitiveCmdMode : AbstractSubObjectPointCollectionCmdMode
{
    /// <summary>
    /// Last cursor position in pixels. Every mouse handler refreshes it, and MouseMove passes it to
    /// picking and selection.
    /// </summary>
    private int mouseX;
    private int mouseY;
    public bool textOn = false;
    private bool gizmosInit = false;
    /// <summary>
    /// Offset along the placement's local Z axis where both gizmos sit.
    /// SnapGizmoPlacementToSelection writes it together with place, and SnapRadiusGizmoToSelection
    /// and SnapZHeightGizmoToSelection read both, so they depend on that method having run first.
    /// </summary>
    private IwVector3d zHeight;
    /// <summary>
    /// Cylinder placement captured by SnapGizmoPlacementToSelection, used as the frame in which the
    /// gizmos are positioned.
    /// </summary>
    private IwAxis2Placement place;

    public VPGASubDCylinderPrimitiveCmdMode()
    {
    }

    private ExtrudeGizmo ChangeZHeightGizmo { get; set; }
    private RadiusGizmo ChangeRadiusGizmo { get; set; }

    /// <summary>
    /// Typed view of the base class's CurrentCommand. The getter yields null whenever the current
    /// command is not a CreateCylinderCmd, for example after EndMode clears it.
    /// </summary>
    public CreateCylinderCmd CreateCylinderCommand
    {
        get => CurrentCommand as CreateCylinderCmd;
        set => CurrentCommand = value;
    }

    protected bool PropertyChangeDisabled { get; set; }

    public override string ToString()
    {
        return "Cylinder Creation";
    }

    /// <summary>
    /// Sends the cylinder command and returns Success in every case.
    /// </summary>
    public override IwStatus SendPointCollectionCommand()
    {
        var radius = Math.Abs(CreateCylinderCommand.Radius.InUniversal());
        var zheight = Math.Abs(CreateCylinderCommand.ZHeight.InUniversal());

        CreateCylinderCommand.Send();

        return IwStatus.Success;
    }

    /// <summary>
    /// Everything except the help text is drawn only while at least one point is selected, so the
    /// marker, auxiliary points and yellow preview edges vanish once MouseDown resets the
    /// selection. The help text appears on the active viewport only.
    /// </summary>
    public override void Render(Viewport viewport)
    {
        if (viewport == Global.ActiveViewport)
        {
            var helpStrs = new[] { "Adjust Box Parameters", "Right Click to Accept" };
            Viewport.DrawHelpStringsOnScreen(helpStrs, 5, 30, Global.PlatformSettings.TextColor);
        }

        if (SelectedPoints.Size > 0)
        {
            var count = 0;
            // Only the first selected point is drawn here because of the break. It gets a red stub
            // along its Z axis, 75 times the world size of one pixel at its origin, so the stub
            // stays 75 pixels long at any zoom.
            foreach (var sp in SelectedPoints)
            {
                var pixelSize = GlobalCore.UICallback.GetOnePixelSizeInGetOnePixelSizeInWorldSpace(sp.Placement.Origin);
                var zHeight = sp.Placement.Origin + 75 * pixelSize * sp.Placement.ZAxis;
                viewport.DrawScreenSpaceLine(sp.Placement.Origin, zHeight,
                    Global.PlatformSettings.EdgeThicknessPixels,
                    ConvertColors.IwColorFromWMColor(Colors.Red), true);
                viewport.DrawScreenSpacePoint(sp.Placement.Origin,
                    Global.PlatformSettings.VertexSizePixels * 1.5,
                    ConvertColors.IwColorFromWMColor(Colors.Red), true);
                count++;

                break;
            }

            // Each selected point's auxiliary geometry is drawn. An aux point lying on the point's
            // own origin, within 1e-12, gets a larger salmon dot, and every other aux point gets a
            // green-yellow one.
            foreach (var sp in SelectedPoints)
            {
                if (sp.AuxGeometry != null)
                {
                    foreach (var auxPoint in sp.AuxGeometry)
                    {
                        if (auxPoint.DistanceBetween(sp.Placement.Origin) < 1e-12)
                        {
                            viewport.DrawScreenSpacePoint(auxPoint,
                                Global.PlatformSettings.VertexSizePixels + 2,
                                ConvertColors.IwColorFromWMColor(Colors.Salmon), true);
                        }
                        else
                        {
                            viewport.DrawScreenSpacePoint(auxPoint,
                                Global.PlatformSettings.VertexSizePixels + 1,
                                ConvertColors.IwColorFromWMColor(Colors.GreenYellow), true);
                        }
                    }
                }

                count++;
            }

            // During interactive creation the command's temporary poly brep is shown as a yellow
            // wireframe. Unique edges are used so each edge is drawn once.
            if (CreateCylinderCommand.InteractiveCreation)
            {
                var tempBrep = CreateCylinderCommand.TempPolyBrep;
                if (tempBrep != null)
                {
                    var polyEdges = tempBrep.GetUniquePolyEdges();
                    foreach (var polyEdge in polyEdges)
                    {
                        viewport.DrawScreenSpaceLine(polyEdge.StartPoint, polyEdge.EndPoint,
                            Global.PlatformSettings.EdgeThicknessPixels,
                            ConvertColors.IwColorFromWMColor(Colors.Yellow), true);
                    }
                }
            }
        }
    }


    /// <summary>
    /// Sends the command, regenerates the control mesh's unique IDs, turns edge hiding and mesh
    /// highlighting off, marks the object offset as user-defined, invalidates geometry and
    /// re-enables property-change handling. BeginMode calls it right after base.BeginMode, so the
    /// default cylinder exists from the start.
    /// </summary>
    public void FinishCommand()
    {
        SendPointCollectionCommand();
        SubDExec.ControlMesh.IDMappersGenerateUniqueIDs();

        SubDObject.HideEdges = false;
        SubDObject.HighlightSubDMesh = false;
        SubDObject.ObjectOffset = ObjectOffsetType.UserDefined;
        SubDObject.Invalidate(ValidationTypes.Geometry);
        PropertyChangeDisabled = false;
    }

    /// <summary>
    /// While handling is not suppressed and a SubD object exists, any command property change
    /// invalidates the SubD geometry and asks the command to update if it is invalid. All views are
    /// then repainted.
    /// </summary>
    public void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
    {
        if (!PropertyChangeDisabled)
        {
            if (SubDObject != null)
            {
                SubDObject.Invalidate(ValidationTypes.Geometry);
                CreateCylinderCommand.UpdateCommandIfInvalid();
                Global.RepaintAllViews();
            }
        }
    }

    /// <summary>
    /// Right clicks are ignored. A press over a hovered gizmo starts that gizmo's drag and skips
    /// point handling.
    /// </summary>
    public override void MouseDown(object? sender, IwMouseData mData)
    {
        var mouseData = mData;

        if (mData.RightButton)
        {
            return;
        }

        if (Global.OpenContext.GizmoObjContainer.HoverGizmo != null)
        {
            Global.OpenContext.GizmoObjContainer.OnBegin(mouseData.X, mouseData.Y);
            return;
        }

        MouseIsDown = true;
        mouseX = mouseData.X;
        mouseY = mouseData.Y;
        // A left click with exactly one snapped point commits the placement. Interactive creation
        // is turned off, so MouseMove stops moving the preview and shows the gizmos instead.
        if (mouseData.LeftButton && SelectedPoints.Size == 1)
        {
            Global.ClearSelectionHits();
            CreateCylinderCommand.Placement = SelectedPoints.FirstElement.Placement;
            CreateCylinderCommand.InteractiveCreation = false;
            // Steps the command back with MoveBack before the final Send, so the committed
            // cylinder is produced by this send rather than following the last preview one.
            CreateCylinderCommand.PublicUndoInternal(CommandStack.StackChangeType.MoveBack);
            CreateCylinderCommand.Send();

            SubDObject.Invalidate(ValidationTypes.Geometry);
            SubDExec.OnMeshModified(GeomOperationTypes.Topology);

            SnapGizmoPlacementToSelection();
            Global.RepaintAllViews();

            // Clearing the selected points ends Render's point and preview drawing.
            SelectedPoints.ReSet();
        }
    }

    /// <summary>
    /// Releasing the mouse ends an active gizmo drag that MouseDown started. Otherwise only the
    /// cursor position is stored.
    /// </summary>
    public override void MouseUp(object? sender, IwMouseData mData)
    {
        if (Global.OpenContext.GizmoObjContainer.ActiveGizmo != null)
        {
            Global.OpenContext.GizmoObjContainer.OnEnd();
            return;
        }

        var mouseData = mData;
        mouseX = mouseData.X;
        mouseY = mouseData.Y;
    }

    /// <summary>
    /// Picking runs at the cursor first, and a gizmo hit takes the whole move. During interactive
    /// creation the gizmos are hidden, the snapped point becomes the selected point and the
    /// placement is resent. Otherwise the gizmos are shown.
    /// </summary>
    public override void MouseMove(object? sender, IwMouseData mData)
    {
        GlobalCore.RepaintAllViewsDisabled =
            true; // to hurry up screen update (stop rendering after every command execute)

        try
        {
            var mousDat = mData;
            mouseX = mousDat.X;
            mouseY = mousDat.Y;

            PickingExecutive.Instance.PerformPickingAt(mouseX, mouseY);

            // Returning here still passes through the finally block, so repainting is re-enabled
            // even on a gizmo hit.
            if (HitGizmoOnMove(mousDat.X, mousDat.Y))
            {
                return;
            }

            var selectionType = IwSelectionType.ExistingObjects;
            var projectionPlaneType = IwProjectionPlaneType.ConstructionPlane;
            if (CreateCylinderCommand.InteractiveCreation == true)
            {
                HideGizmos();
                Global.ClearSelectionHits();
                IwSelectedPoint pickedPt = new Selection(mouseX, mouseY, projectionPlaneType, selectionType,
                    Global.ActiveViewport).PickAndSnap(new IwSnappingParameters(), SelectedPoints);
                // An empty list gets the picked point added. Otherwise the last point is replaced,
                // so once a point exists the list size stays the same from move to move.
                if (SelectedPoints.Size == 0)
                {
                    SelectedPoints.Add(pickedPt);
                }
                else
                {
                    SelectedPoints.RemoveLast();
                    SelectedPoints.Add(pickedPt);
                }

                CreateCylinderCommand.Placement = SelectedPoints.FirstElement.Placement;
                CreateCylinderCommand.Send();
            }
            else
            {
                ShowGizmos();
            }

            Global.RepaintAllViews();
        }
        finally
        {
            // Repainting is re-enabled and done once per move, whether the move returned early,
            // finished normally or threw.
            GlobalCore.RepaintAllViewsDisabled = false;
            Global.RepaintAllViews();
        }
    }

    public override void BeginMode(CommandWithParameters workingCommand)
    {
        CreateCylinderCommand = new CreateCylinderCmd(SubDExec);

        // The default size is 10 universal units, or 100 when model units are inches. This gives
        // radius 5 and height 10, or 50 and 100 in inches. The other defaults are a full 0 to 360
        // degree sweep, 8 sides, 4 height segments, 2 concentric segments, no inner radius and an
        // anchor at the bottom centre.
        var defaultSnapdistance = 10.0;

        if (Global.OpenContext.ModelUnits == IwUnits.Inches)
        {
            defaultSnapdistance = 1 * 100.0;
        }

        CreateCylinderCommand.Radius = new Distance(DistanceUnits.Universal, defaultSnapdistance / 2.0);
        CreateCylinderCommand.InnerRadius = new Distance(DistanceUnits.Universal, 0.0);
        CreateCylinderCommand.ZHeight = new Distance(DistanceUnits.Universal, defaultSnapdistance);
        CreateCylinderCommand.ConcentricSegments = 2;
        CreateCylinderCommand.ZSegments = 4;
        CreateCylinderCommand.NumSides = 8;
        CreateCylinderCommand.StartAngle = new Angle(AngleUnits.Degrees, 0.0);
        CreateCylinderCommand.EndAngle = new Angle(AngleUnits.Degrees, 360.0);
        CreateCylinderCommand.XPosition = new Distance(DistanceUnits.Universal, 0.0);
        CreateCylinderCommand.YPosition = new Distance(DistanceUnits.Universal, 0.0);
        CreateCylinderCommand.ZPosition = new Distance(DistanceUnits.Universal, 0.0);
        CreateCylinderCommand.RelativePosition = IwRelativePrimitivePosition.CenterOfBottom;
        CreateCylinderCommand.Placement = new IwAxis2Placement(false);

        // Subscribing before base.BeginMode and FinishCommand lets every later change reach
        // OnCommandPropChange. EndMode removes this handler.
        CreateCylinderCommand.PropertyChanged += OnCommandPropChange;

        base.BeginMode(CreateCylinderCommand);
        // Sending the default cylinder here means a preview exists before the first mouse move.
        // The gizmos stay hidden until interactive creation ends.
        FinishCommand();

        HideGizmos();
        Global.RepaintAllViews();
    }

    /// <summary>
    /// The current SubD selection is copied before the mode is popped and restored after Edit when
    /// the mode is not cancelled. A cancelled end skips diagnostic recording and calls
    /// EndEditing(false) instead. The gizmos are deleted in both cases.
    /// </summary>
    public override void EndMode(bool cancelCommand = false)
    {
        AbstractPolySelection oldSelection = null;
        if (SubDObject != null && SubDObject.SubDExec.CurrentSelection != null)
        {
            oldSelection = SubDObject.SubDExec.CurrentSelection.Copy() as AbstractPolySelection;
        }

        // The handler must be removed while the property still holds the command, before it is set
        // to null.
        CreateCylinderCommand.PropertyChanged -= OnCommandPropChange;

        if (!cancelCommand)
        {
            DiagnosticPrimitiveCommands.RecordSubD(SubDObject, CreateCylinderCommand);
        }

        CreateCylinderCommand = null;

        Global.CommandModeController.PopCommandMode(false, false);

        if (SubDObject != null)
        {
            if (!cancelCommand)
            {
                SubDObject.Edit();
                if (oldSelection != null)
                {
                    SubDObject.SubDExec.CurrentSelection = oldSelection;
                }

                SubDObject.Invalidate(ValidationTypes.SubObjectSelection);
            }
            else
            {
                GlobalCore.UICallback.EndEditing(false);
            }
        }

        DeleteGizmos();
    }

    /// <summary>
    /// Returns a world-space gizmo size: twice the platform gizmo size in pixels times the world
    /// size of one pixel at the bounding box point with parameters 0.5, 0.5, 0.5. For example, a
    /// gizmo size of 40 and a pixel size of 0.01 give 2*40*0.01 = 0.8.
    /// </summary>
    public double RecomputeRadius()
    {
        IwExtent3d box = SubDObject.LocalBoundingBox;
        var pixleSize = Global.ActiveViewport.GetOnePixelSizeInWorldSpace(box.Evaluate(0.5, 0.5, 0.5));
        var gizmoSize = 2 * Global.PlatformSettings.GizmoSize * pixleSize;

        return gizmoSize;
    }

    public override void CreateGizmos()
    {
        gizmosInit = true;
        ChangeZHeightGizmo = new ExtrudeGizmo("ChangeHeight",
            Global.OpenContext.GizmoObjContainer,
            SubDObject,
            this,
            UpdateChangeZHeightGizmo);
        ChangeZHeightGizmo.OffsetMultiplier = .5;

        ChangeRadiusGizmo = new RadiusGizmo("ChangeRadius",
            Global.OpenContext.GizmoObjContainer,
            SubDObject,
            this,
            UpdateChangeRadiusGizmo);

        SnapGizmoPlacementToSelection();
    }

    /// <summary>
    /// Keeps a mouse wheel gizmo's value at or above scopeLimit. With a limit of 3, a value of 1 is
    /// raised to 3 and written back to the gizmo. A larger fractional value such as 5.7 stays on
    /// the gizmo and is returned truncated to 5 by the int cast.
    /// </summary>
    public int UpdateMouseWheelGizmo(MouseWheelGizmo gizmo, int scopeLimit)
    {
        int value;
        if (gizmo.EditValue >= scopeLimit)
        {
            value = (int)gizmo.EditValue;
        }
        else
        {
            value = scopeLimit;
            gizmo.EditValue = scopeLimit;
        }

        return value;
    }

    /// <summary>
    /// Height gizmo callback. It projects the gizmo origin onto the line from the placement origin
    /// along its Z axis and subtracts ZPosition from the resulting parameter. The result is doubled
    /// when the cylinder is centred on its placement, which inverts SnapGizmoPlacementToSelection.
    /// For example, with ZPosition 2 and a centred cylinder, a parameter of 12 gives height
    /// (12-2)*2 = 20, which snaps back to 20/2+2 = 12.
    /// </summary>
    public double UpdateChangeZHeightGizmo(object node, ExtrudeGizmo gizmo)
    {
        var gizmoHome = ChangeZHeightGizmo.LocalPlacement.Origin;
        var placementPoint = CreateCylinderCommand.Placement.Origin;
        var vec = CreateCylinderCommand.Placement.ZAxis;
        IwGeometryUtilities.LineClosestPoint(placementPoint, vec, gizmoHome, out var param);

        var newZHeight = param - CreateCylinderCommand.ZPosition.InUniversal();
        if (CreateCylinderCommand.RelativePosition == IwRelativePrimitivePosition.CenterOfPrimitive)
        {
            newZHeight *= 2.0;
        }

        CreateCylinderCommand.ZHeight = new Distance(DistanceUnits.Universal, newZHeight);
        SnapGizmoPlacementToSelection();

        return CreateCylinderCommand.ZHeight.InUniversal();
    }

    /// <summary>
    /// Radius gizmo callback. It only copies the gizmo's radius into the command and, unlike the
    /// height callback, does not re-snap the gizmos.
    /// </summary>
    public void UpdateChangeRadiusGizmo(object node, RadiusGizmo gizmo)
    {
        var newSnapdist = ChangeRadiusGizmo.Radius;
        CreateCylinderCommand.Radius = new Distance(DistanceUnits.Universal, newSnapdist);
    }

    /// <summary>
    /// The gizmo height is ZHeight, halved when the cylinder is centred, plus ZPosition. With
    /// height 10, ZPosition 0 and a bottom-centre anchor, both gizmos sit 10 units up the local Z
    /// axis; centred, they sit at 5. The gizmos must already exist, which is why CreateGizmos calls
    /// this method only after constructing them.
    /// </summary>
    public void SnapGizmoPlacementToSelection()
    {
        var zHeight = CreateCylinderCommand.ZHeight.InUniversal();
        if (CreateCylinderCommand.RelativePosition == IwRelativePrimitivePosition.CenterOfPrimitive)
        {
            zHeight /= 2.0;
        }

        zHeight += CreateCylinderCommand.ZPosition.InUniversal();
        this.zHeight = new IwVector3d(0.0, 0.0, zHeight);
        place = CreateCylinderCommand.Placement;

        SnapZHeightGizmoToSelection();
        SnapRadiusGizmoToSelection();
    }

    /// <summary>
    /// Moves the placement origin up to the stored offset and expresses the result through the SubD
    /// object's node placement. The gizmo's radius and angle span are copied so its arc matches the
    /// command's sweep.
    /// </summary>
    public void SnapRadiusGizmoToSelection()
    {
        var placement = place;
        var origin = placement.TransformPoint(zHeight);
        placement.Origin = origin;

        ChangeRadiusGizmo.LocalPlacement = placement.TransformAxis2Placement(SubDObject.NodePlacement);
        ChangeRadiusGizmo.Radius = CreateCylinderCommand.Radius.InUniversal();
        ChangeRadiusGizmo.StartAngleDeg = CreateCylinderCommand.StartAngle.InDegrees();
        ChangeRadiusGizmo.EndAngleDeg = CreateCylinderCommand.EndAngle.InDegrees();
    }

    /// <summary>
    /// Positions the height gizmo the same way as the radius gizmo, without copying any size or
    /// angle values.
    /// </summary>
    public void SnapZHeightGizmoToSelection()
    {
        var placement = place;
        var origin = placement.TransformPoint(zHeight);
        placement.Origin = origin;

        ChangeZHeightGizmo.LocalPlacement = placement.TransformAxis2Placement(SubDObject.NodePlacement);
    }

    /// <summary>
    /// Applies a typed value to the radius, the height, or both, depending on which gizmo parts are
    /// selected. Nothing happens before CreateGizmos has set gizmosInit.
    /// </summary>
    public override void SetSelectedGizmoValue(double value)
    {
        if (gizmosInit)
        {
            if (ChangeRadiusGizmo.radiusSelected)
            {
                CreateCylinderCommand.Radius = new Distance(DistanceUnits.Universal, value);
            }

            if (ChangeZHeightGizmo.zTransformSelected)
            {
                CreateCylinderCommand.ZHeight = new Distance(DistanceUnits.Universal, value);
            }
        }
    }
}
