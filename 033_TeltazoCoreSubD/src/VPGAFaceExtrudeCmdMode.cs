using System;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.VPGACommandModeDistributor;
using Teltazo.VPGAGraphManager;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.VPGASubObjectCommands;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGAGraphManager.RenderStyle;
using Teltazo.VPGATopLevelObjects.PartCommands;
using Teltazo.VPGASubObjectCommands.SubDCommands;


#pragma warning disable 108,114

namespace Teltazo.CoreSubD
{
    public partial class SubDCommandModes
    {
public partial class VPGAFaceExtrudeCmdMode : Teltazo.VPGATopLevelObjects.VPGACommandModeDistributor.VPGAEditableCommandCmdMode<Teltazo.VPGASubObjectCommands.FaceExtrudeCmd>
{
    #region ExtrudeMode Methods
	/// <summary><para>
		/// Create gizmos that this editing mode will use. There are four: 
		/// ExtrudeDistanceGizmo, ScaleGizmo, RotationGizmo and SectionNumberGizmo.</para>
		/// </summary>
		/// <remarks>
		/// If no polygon elements have been selected, 
		/// ErrorStartingMode is set to true.
		/// </remarks>

public override void CreateGizmos()
{
    if (SubDExec.CurrentSelection == null)
    {
        ErrorStartingMode = true;
        return;
    }

    // The same radius is recomputed each time the scale and rotation gizmos are re-snapped, so
    // their size follows the selection.
    double gizmoRadius = RecomputeGizmoRadius();

    // All four gizmos share the gizmo container and the edited object; each gets its own update
    // callback that writes into WorkingCommand.
    ExtrudeDistanceGizmo = new ExtrudeGizmo("ExtrudeMove", Global.OpenContext.GizmoObjContainer, GeomObject, UpdateExtrudeGizmo);
    ScaleGizmo = new Teltazo.VPGATopLevelObjects.ScaleGizmo("ExtrudeScale", Global.OpenContext.GizmoObjContainer, GeomObject, UpdateScaleGizmo);
    ScaleGizmo.Radius = gizmoRadius;
    RotationGizmo = new RotationGizmo("ExtrudeRotate", Global.OpenContext.GizmoObjContainer, GeomObject, UpdateRotationGizmo);
    RotationGizmo.Scale = 2;
    // The section gizmo is created with 20 as its value argument; UpdateWheelGizmo later clamps
    // the edited value to at least 1.
    SectionNumberGizmo = new MouseWheelGizmo("ExtrudeSections", Global.OpenContext.GizmoObjContainer, GeomObject, 20, UpdateWheelGizmo);

    // Placement runs only after every gizmo exists, because SnapSectionNumGizmoToSelection copies
    // the placement of ExtrudeDistanceGizmo.
    SnapGizmoPlacements();
}

/// <summary>Snap the placement of all gizmos in this mode to the 
/// SubDExec's current selection</summary>
public override void SnapGizmoPlacements()
{
    // Order matters: the section gizmo reuses the extrude gizmo's placement, so the extrude gizmo
    // must be snapped first.
    this.SnapGizmoPlacementToSelection();
    this.SnapSectionNumGizmoToSelection();
    this.SnapScaleGizmoPlacementToSelection();
    this.SnapRotationGizmoPlacementToSelection();
}

/// <summary><para>
/// Event handler passed to Global.Context.MouseDown when this command mode 
/// starts. Implementing derived classes use this method to respond to a 
/// mouse-down event. They must save enough state information in the mode 
/// instance that the corresponding MouseUp call can produce a document change 
/// story. </para>
/// </summary><param name="sender">The object that sent the Mouse Down 
/// event, usually a UpdateContext instance.</param><param name="mData">
/// An IwMouseEvent with the current mouse position in pixels when the 
/// button was depressed, and other state information.</param>

public override void MouseDown(Object sender, IwMouseData mData)
{
    Global.OpenContext.GizmoObjContainer.OnBegin(mData.X, mData.Y);
    // MouseDownPt, lastX and lastMouseMove all start at the press position so later moves measure
    // from here.
    MouseDownPt = new IwVector2d((double)mData.X, (double)mData.Y);
    lastX = mData.X;
    lastMouseMove = new IwVector2d((double)mData.X, (double)mData.Y);
}


/// <summary><para>
/// Event handler passed to Global.Context.MouseUp when this command mode 
/// starts. Implementing derived classes use this method to respond to a 
/// mouse-up event. It snaps the gizmos to the selection and ends the 
/// gizmo drag.
/// </para></summary><param name="sender">The object that sent the Mouse Up 
/// event, usually a UpdateContext instance.</param><param name="mData">
/// An IwMouseEvent with the current mouse position in pixels when the 
/// button was released, and other state information.</param>

public override void MouseUp(Object sender, IwMouseData mData)
{
    // Re-snapping on release moves the gizmos back onto the selection after the geometry has
    // changed during the drag.
    if (Global.PlatformSettings.CommandGizmoEnabled)
        SnapGizmoPlacements();

    Global.OpenContext.GizmoObjContainer.OnEnd();
    // Clearing this flag makes the next gizmo callback record a fresh LastTransform instead of
    // applying a delta.
    MouseButtonHeld = false;
}
	
public override void MouseMove(object sender, IwMouseData mData)
{
    int x = mData.X;
    int y = mData.Y;

    double rotFactor = 1;
    // The factor passed to the gizmos is one minus a blend computed from constant inputs, so it is
    // the same on every move.
    rotFactor = 1.0 - IwMath.ComputeBlend(rotFactor, 2, 1.0, 1.0);
    Global.OpenContext.GizmoObjContainer.OnMove(x, y, rotFactor);

    lastMouseMove.Set((double)x, (double)y);
    // Gizmo visibility is re-evaluated on every move, so toggling the platform setting takes
    // effect without restarting the mode.
    if (!Global.PlatformSettings.CommandGizmoEnabled)
        this.HideGizmos();
    else
        this.ShowGizmos();
}

public void SnapGizmoPlacementToSelection()
{
    if (SubDExec.CurrentSelection != null)
    {
        int depth = 0;
        IwVector3d uvw = default(IwVector3d);
        // depth and uvw are required by-ref outputs of GetSelectionTransform; only the returned
        // placement is used.
        IwAxis2Placement uvTransform = SubDExec.CurrentSelection.GetSelectionTransform(GeomObject.NodePlacement, ref depth, ref uvw);
        ExtrudeDistanceGizmo.LocalPlacement = uvTransform;
    }
}

public void SnapSectionNumGizmoToSelection()
{
    if (SubDExec.CurrentSelection != null)
    {
        IwAxis2Placement p = this.ExtrudeDistanceGizmo.LocalPlacement;       
        this.SectionNumberGizmo.LocalPlacement = p;
        // Lifts the wheel gizmo along Z by a fifth of the gizmo size so it does not overlap the
        // extrude handle at the same origin.
        SectionNumberGizmo.OffsetAlongZAxisRelativeToGizmoSize = 0.2;
    }
}
public void SnapScaleGizmoPlacementToSelection()
{
    if (SubDExec.CurrentSelection != null)
    {
        int depth = 0;
        IwVector3d uvw = default(IwVector3d);
        IwAxis2Placement uvTransform = SubDExec.CurrentSelection.GetSelectionTransform(GeomObject.NodePlacement, ref depth, ref uvw);
        ScaleGizmo.LocalPlacement = uvTransform;

        double radius = RecomputeGizmoRadius();
        ScaleGizmo.Radius = radius;
    }
}

public void SnapRotationGizmoPlacementToSelection()
{
    if (SubDExec.CurrentSelection != null)
    {
        int depth = 0;
        IwVector3d uvw = default(IwVector3d);
        IwAxis2Placement uvTransform = SubDExec.CurrentSelection.GetSelectionTransform(GeomObject.NodePlacement, ref depth, ref uvw);
        RotationGizmo.LocalPlacement = uvTransform;
        RotationGizmo.Radius = RecomputeGizmoRadius();
    }
}
		
public double UpdateRotationGizmo(IwObjectInWorld node, RotationGizmo gizmo)
{
    if (SubDExec.CurrentSelection == null)
        return 0.0f;

    Angle rotationAngle = WorkingCommand.RotationAngle;
    // gizmo.Angle is added to the stored angle, so it is treated as the increment since the last
    // callback, not a total.
    rotationAngle.AngleInUnits = rotationAngle.AngleInUnits + gizmo.Angle;
    WorkingCommand.RotationAngle = rotationAngle;

    // Geometry, control mesh and selected-edge display all depend on the rotation, and the
    // bounding box must be recomputed too.
    GeomObject.Invalidate(LookFilter.Geometry | LookFilter.SubdControlMesh | LookFilter.SelectedEdges);

    GeomObject.Invalidate(ValidationTypes.BoundingBox);

    Update();

    return WorkingCommand.RotationAngle.InDegrees();
}

public double UpdateScaleGizmo(IwObjectInWorld node, ScaleGizmo gizmo)
{
    try
    {
        // Set while the command is being changed from a gizmo so the prop-change handler does not
        // re-snap the gizmo being dragged; the finally block always clears it.
        TurnOffGizmoSnapInPropChange = true;

        if (SubDExec.CurrentSelection == null)
            return 0.0f;

        // The first callback of a drag only records the starting placement; the scale is changed
        // from the second callback on.
        if (!MouseButtonHeld)
        {
            this.LastTransform = gizmo.LocalPlacement;
            MouseButtonHeld = true;
        }
        else
        {
            double scaleFactor = gizmo.RadiusDiff;
            double value = gizmo.Radius - scaleFactor;
            // Scales multiplicatively: with Radius 10 and RadiusDiff 2, the factor is multiplied
            // by 8/10 = 0.8.
            WorkingCommand.ScaleFactor = WorkingCommand.ScaleFactor * value / gizmo.Radius;

            GeomObject.Invalidate(LookFilter.Geometry | LookFilter.SubdControlMesh | LookFilter.SelectedEdges);

            GeomObject.Invalidate(ValidationTypes.BoundingBox);

            Update();
        }
    }
    finally
    {
        TurnOffGizmoSnapInPropChange = false;
    }

    return WorkingCommand.ScaleFactor;
}

private double GetDistanceBetween(IwVector3d ptOne, IwVector3d ptTwo)
{
    double x = ptOne.x - ptTwo.x;
    double y = ptOne.y - ptTwo.y;
    double z = ptOne.z - ptTwo.z;
    var vect = new IwVector3d(x, y, z);

    return vect.Length();
}

/// <summary>
/// The event handler passed to ExtrudeDistanceGizmo. It projects the 
/// gizmo's movement onto the extrude axis and sets the command's extrude 
/// distance from it.
/// </summary>
/// <param name="node">The Genom object being edited</param>
/// <param name="gizmo">ExtrudeDistanceGizmo</param>
/// <returns>The extrude distance in universal units.</returns>

public double UpdateExtrudeGizmo(IwObjectInWorld node, ExtrudeGizmo gizmo)
{
    try
    {
        TurnOffGizmoSnapInPropChange = true;

        // With no selection a very large sentinel distance is returned instead of the command's
        // distance.
        if (SubDExec.CurrentSelection == null)
            return 1.7976931348623158e+307;

        if (!MouseButtonHeld)
        {
            this.LastTransform = gizmo.LocalPlacement;
            MouseButtonHeld = true;
        }
        else
        {
             IwVector3d gizmoStart = LastTransform.Origin;
             IwVector3d extrudeAxis = LastTransform.ZAxis;
             
             IwVector3d newPos =  gizmo.LocalPlacement.Origin;

            double t = 0.0;
            // t is the parameter of the new gizmo origin projected onto the line through the
            // previous origin along the previous Z axis, i.e. the signed travel since the last
            // callback.
            IwGeometryUtilities.LineClosestPoint(
                gizmoStart,
                extrudeAxis,
                newPos,
                out t);
            
            if(WorkingCommand.MagnitudeType == IwMagnitudeType.Relative)
            {
                // In relative mode the travel is expressed in hundredths of the average edge
                // length: with an edge length of 2, a travel of 0.5 becomes 0.5 / 0.02 = 25.
                double scaleFactor = this.m_avgEdgeLength / 100;
                t = t / scaleFactor;
            }

            // The reference moves with the gizmo so the next callback measures only the new
            // increment.
            LastTransform = gizmo.LocalPlacement;
            // The new Distance is built from the existing one and t.
            WorkingCommand.ExtrudeDistance = new Distance(WorkingCommand.ExtrudeDistance, t);
            
            // Re-snaps the extrude handle onto the updated selection so it follows the extruded
            // faces.
            SnapGizmoPlacementToSelection();
            
            GeomObject.Invalidate(LookFilter.Geometry | LookFilter.SubdControlMesh | LookFilter.SelectedEdges);

            GeomObject.Invalidate(ValidationTypes.BoundingBox);

            Update();
        }
    }
    finally
    {
        TurnOffGizmoSnapInPropChange = false;
    }

    return (double)WorkingCommand.ExtrudeDistance.InUniversal();
}

public void UpdateWheelGizmo(IwObjectInWorld node, MouseWheelGizmo gizmo)
{
    if (SubDExec.CurrentSelection == null)
        return;

    if (!MouseButtonHeld)
    {
        this.LastTransform = gizmo.LocalPlacement;
        MouseButtonHeld = true;
    }
    else
    {

        // Writing the clamped value back keeps the gizmo's own value at 1 or more; Max(1, ...)
        // also guards the cast, so 2.7 gives 2 sections.
        if (gizmo.EditValue < 1.0)
            gizmo.EditValue = 1.0;

        int nSections = Math.Max(1, (int)gizmo.EditValue);

        WorkingCommand.NumberSections = nSections;

        GeomObject.Invalidate(LookFilter.Geometry | LookFilter.SubdControlMesh | LookFilter.SelectedEdges);

        GeomObject.Invalidate(ValidationTypes.BoundingBox);

        Update();
    }
}
    #endregion
}
    }
}
