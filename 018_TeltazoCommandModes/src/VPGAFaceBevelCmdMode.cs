/*
 * Lets the user edit a FaceBevelCmd with three on-screen gizmos: an extrude gizmo drives
 * ExtrudeDistance, a scale circle drives OffsetDistance, and a mouse-wheel gizmo drives
 * NumberSections. CreateGizmos builds them sized from the selection's bounding box, and
 * SnapGizmoPlacements keeps them on the selection. Each drag callback records the starting
 * placement on its first call. On later calls it writes the command value, invalidates mesh
 * graphics and calls UpdateCommandIfInvalid. During these callbacks TurnOffGizmoSnapInPropChange
 * is raised, so property-change events caused by their own writes do not re-snap the gizmos
 * mid-drag.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SubCommands;

namespace Teltazo.CommandModes
{
    public partial class SubDCommandModes
    {
        public partial class VPGAFaceBevelCmdMode : VPGACommandModeDistributor.VPGAEditableSubDCommandCmdMode<FaceBevelCmd>
        {
            public VPGAFaceBevelCmdMode()
            {
            }

            ExtrudeGizmo BevelExtrudeGizmo { get; set; }
            ScaleGizmo ScaleGizmo { get; set; }
            MouseWheelGizmo SectionNumberGizmo { get; set; }

            //gizmo callbacks
            IwAxis2Placement LastTransform { get; set; }
            /// <summary>
            /// Set by CreateGizmos; Render checks it before reading any gizmo property, since the
            /// gizmo properties are null until then.
            /// </summary>
            bool gizmosInit = false;


            public override string ToString()
            {
                return "Offset Loop";
            }

            public override void SetSelectedGizmoValue(double val)
            {
                // Extrude wins over scale when both report selected. The wheel check is separate,
                // so it can also apply in the same call.
                if (BevelExtrudeGizmo.zTransformSelected)
                    WorkingCommand.ExtrudeDistance = new Distance(val);
                else if (ScaleGizmo.zScaleSelected)
                    WorkingCommand.OffsetDistance = new Distance(val);

                if (SectionNumberGizmo.wheelSelected)
                {
                    //round it to int here because changing the number of sections will force a full recalc
                    WorkingCommand.NumberSections = Math.Max(1, (int)val);
                    // The value is truncated and floored at 1 (2.7 gives 2, 0.4 gives 1) before it
                    // is stored, and the gizmo is then reset to that stored whole count.
                    SectionNumberGizmo.SetValue(WorkingCommand.NumberSections);
                }
                GeomObject.Invalidate(ValidationTypes.None |
                    ValidationTypes.None | ValidationTypes.MeshGraphics);
                UpdateCommandIfInvalid();
            }

            public override void OnCommandPropChange(object sender, System.ComponentModel.PropertyChangedEventArgs propChangeArg)
            {
                base.OnCommandPropChange(sender, propChangeArg);
                // The wheel gizmo is resynced from the command on every property change, including
                // changes raised by the gizmo callbacks themselves. Snapping is skipped only while
                // a callback holds TurnOffGizmoSnapInPropChange.
                SectionNumberGizmo.EditValue = WorkingCommand.NumberSections;
                if (!TurnOffGizmoSnapInPropChange)
                {
                    SnapGizmoPlacements();
                }
            }

            public override void Render(Viewport viewport)
            {
                base.Render(viewport);

                // The help text is drawn only in the active viewport, so it appears once even when
                // several viewports render.
                if (viewport == Global.ActiveViewport)
                    Viewport.DrawHelpStringsOnScreen(new string[] { "Right Click to Accept" },
                       5, 30, Global.PlatformSettings.TextColor);

                // If both the scale and extrude gizmos are selected, the extrude text overwrites
                // the offset text; an empty string means no value panel is drawn.
                string gizDispString = "";
                if (gizmosInit)
                {
                    if (ScaleGizmo.zScaleSelected)
                    {
                        gizDispString = "Offset Distance: " + WorkingCommand.OffsetDistance.DistanceInUnits.ToString();
                    }
                    if (BevelExtrudeGizmo.zTransformSelected)
                    {
                        gizDispString = "Distance: " + WorkingCommand.ExtrudeDistance.ToString();
                    }
                    if (SectionNumberGizmo.wheelSelected)
                    {
                        GlobalCore.UICallback.ShowInInfoDisplayNearCursor(WorkingCommand.NumberSections,
                            UICallbackClass.UnitType.Length);
                    }

                    if (gizDispString.Length > 0)
                        Viewport.DrawCmdValueAndKeyboard(gizDispString, KeyboardInput, LastMouseMove);
                }
            }

            public override void BeginMode(CommandWithParameters workingCommand)
            {
                UpdateAverageEdgeLength();      //used by offset callback
                base.BeginMode(workingCommand);
            }

            public override void CreateGizmos()
            {
                gizmosInit = true;

                //create extrude transform gizmo
                IwExtent3d localBox = SubDExec.CurrentSelection.GetSelectionLocalBoundingBox();
                // Half the diagonal of the selection's bounding box: a diagonal of 10 gives a
                // radius of 5.
                double size = localBox.DiagonalVector.Length() / 2;

                BevelExtrudeGizmo = new ExtrudeGizmo("BevelXform", Global.OpenContext.GizmoObjContainer,
                    GeomObject, this, UpdateExtrudeGizmo);
                BevelExtrudeGizmo.Radius = size;

                ScaleGizmo = new ScaleGizmo("BevelScale", Global.OpenContext.GizmoObjContainer, GeomObject, this,
                    UpdateBevelGizmo);
                ScaleGizmo.CircleRadius = size;

                SectionNumberGizmo = new MouseWheelGizmo("ExtrudeSections", Global.OpenContext.GizmoObjContainer, GeomObject,
                    this, 20, UpdateWheelGizmo, false);

                // Called only after all three gizmos exist, because each snap step writes into one
                // of them.
                SnapGizmoPlacements();
            }

            public override void SnapGizmoPlacements()
            {
                // Order matters: SnapSectionNumGizmoToSelection copies
                // BevelExtrudeGizmo.LocalPlacement, so the extrude gizmo has to be placed first or
                // the section gizmo picks up a stale placement.
                SnapGizmoPlacementToSelection();
                SnapScaleGizmoPlacementToSelection();
                SnapSectionNumGizmoToSelection();
            }

            public void SnapGizmoPlacementToSelection()
            {
                // transform gizmo placement
                if (SubDExec.CurrentSelection != null)
                {
                    IwVector3d refDir = new IwVector3d(0, 0, 0);
                    int mirrorCount = 0;

                    IwAxis2Placement placement = SubDExec.CurrentSelection.GetSelectionTransform(GeomObject.NodePlacement,
                        out mirrorCount, out refDir);

                    //flip z axis BACK to get it back to what the face normals are
                    if (SubDExec.CurrentSelection.FirstObjectTransform.IsMirror)
                    {
                        IwAxis2Placement FirstTransformation = SubDExec.CurrentSelection.FirstObjectTransform;
                        // Applies only when the first selected object's transform mirrors. In that
                        // case the placement is rebuilt from the same origin and X axis, plus a
                        // unit vector combined from the mirrored Z axis and the X axis.
                        IwVector3d flipDir = FirstTransformation.MirrorVector(placement.ZAxis);
                        IwVector3d perpDir = flipDir * placement.XAxis;
                        perpDir.Unitize();
                        placement = new IwAxis2Placement(placement.Origin, placement.XAxis, perpDir);
                    }

                    BevelExtrudeGizmo.LocalPlacement = placement;

                    // recompute Diameter independent of viewport zoom (gizmo.ScreenSpaceScaleFactor)
                    IwExtent3d localBox = SubDExec.CurrentSelection.GetSelectionLocalBoundingBox();
                    double size = localBox.DiagonalVector.Length() / 2;

                    BevelExtrudeGizmo.Radius = size;
                }
            }

            //sync the segment section gizmo placement
            public void SnapSectionNumGizmoToSelection()
            {
                if (SubDExec.CurrentSelection != null)
                {
                    //translate it down a bit in the normal direction to move it below
                    IwAxis2Placement overNormalPlacement = BevelExtrudeGizmo.LocalPlacement;

                    // The section gizmo takes the extrude gizmo's placement and is then shifted
                    // along its Z axis by one gizmo size.
                    SectionNumberGizmo.LocalPlacement = overNormalPlacement;
                    SectionNumberGizmo.OffsetAlongZAxisRelativeToGizmoSize = 1.0;
                }
            }

            public void SnapScaleGizmoPlacementToSelection()
            {
                // transform gizmo placement
                if (SubDExec.CurrentSelection != null)
                {
                    IwVector3d refDir = new IwVector3d(0, 0, 0);
                    int mirrorCount = 0;

                    IwAxis2Placement localPlacement = SubDExec.CurrentSelection.GetSelectionTransform(GeomObject.NodePlacement, out mirrorCount, out refDir);
                    ScaleGizmo.LocalPlacement = localPlacement;

                    // recompute Diameter independent of viewport zoom (gizmo.ScreenSpaceScaleFactor)
                    double unscaledRadius = RecomputeGizmoRadius();
                    ScaleGizmo.CircleRadius = unscaledRadius;
                }
            }

            /// <summary>
            /// Returns 2 × GizmoSize × the world size of one pixel at the selection box's midpoint
            /// in the active viewport; a GizmoSize of 40 at 0.01 units per pixel gives 0.8. A
            /// current selection is required.
            /// </summary>
            public double RecomputeGizmoRadius()
            {
                IwExtent3d localBox = SubDExec.CurrentSelection.GetSelectionLocalBoundingBox();
                double invLocalScale = Global.ActiveViewport.GetOnePixelSizeInWorldSpace(localBox.Evaluate(0.5, 0.5, 0.5));
                double unscaledRadius = 2 * Global.PlatformSettings.GizmoSize * invLocalScale;
                return unscaledRadius;
            }

            //callbacks for scale gizmo
            public double UpdateBevelGizmo(object node, ScaleGizmo gizmo)
            {
                // The finally block clears TurnOffGizmoSnapInPropChange on every exit, including
                // the early return when nothing is selected.
                try
                {
                    // stop gizmos from updating - one shot the command here

                    TurnOffGizmoSnapInPropChange = true;      //stop snapping the gizmos around 

                    //handle non-selection case
                    if (SubDExec.CurrentSelection == null)
                    {
                        return 0.0;
                    }
                    // The first call of a drag only records the start placement and marks the
                    // button as held; the offset starts changing from the next call.
                    if (!MouseButtonHeld)
                    {
                        LastTransform = gizmo.LocalPlacement;
                        MouseButtonHeld = true;
                    }
                    else
                    {
                        //get the value in terms of times the avg edge length
                        double diff = gizmo.RadiusDiff;    
                        // The radius change is counted in fiftieths of the average edge length:
                        // with an average edge of 2, AvgScale is 0.04, so a radius change of 0.1
                        // adds 2.5 to the offset.
                        double AvgScale = AverageEdgeLength / 50.0;
                        diff /= AvgScale;

                        double NewDistance = WorkingCommand.OffsetDistance.DistanceInUnits + diff;
                        // The new offset is clamped to the range -1000 to 49.999; for example, 48
                        // plus a step of 5 gives 53, which is stored as 49.999.
                        if (NewDistance >= -1000 && NewDistance <= 49.999)
                            WorkingCommand.OffsetDistance = new Distance(NewDistance);
                        else if (NewDistance < -1000)
                            WorkingCommand.OffsetDistance = new Distance(-1000);
                        else if (NewDistance > 49.999)
                            WorkingCommand.OffsetDistance = new Distance(49.999);

                        GeomObject.Invalidate(ValidationTypes.None | ValidationTypes.None | ValidationTypes.MeshGraphics);
                        GeomObject.Invalidate(ValidationTypes.MeshGraphics);
                        UpdateCommandIfInvalid();
                    }
                    // The current offset is returned on every call, including the first one, which
                    // leaves the command unchanged.
                    return WorkingCommand.OffsetDistance.DistanceInUnits;
                }
                finally
                {
                    TurnOffGizmoSnapInPropChange = false;
                }
            }

            public void UpdateWheelGizmo(object node, MouseWheelGizmo gizmo)
            {
                if (SubDExec.CurrentSelection == null)
                    return;

                if (!MouseButtonHeld)
                {
                    LastTransform = gizmo.LocalPlacement;
                    MouseButtonHeld = true;
                }
                else
                {
                    if (gizmo.EditValue < 1.0)      //we have to have at least 1
                        gizmo.EditValue = 1.0;

                    // The cast truncates toward zero, so an edit value of 3.9 gives 3 sections.
                    int NewNumber = Math.Max(1, (int)gizmo.EditValue);
                    WorkingCommand.NumberSections = NewNumber;

                    GeomObject.Invalidate(ValidationTypes.None | ValidationTypes.None | ValidationTypes.MeshGraphics);
                    GeomObject.Invalidate(ValidationTypes.MeshGraphics);
                    UpdateCommandIfInvalid();

                }
            }

            public double UpdateExtrudeGizmo(object node, ExtrudeGizmo gizmo)
            {
                try
                {
                    TurnOffGizmoSnapInPropChange = true;      //stop snapping the gizmos around 
                    //mouse input where this gizmo is controlling the command prop grid 
                    if (SubDExec.CurrentSelection == null)
                    {
                        // With no selection, the command is left untouched and a fixed large
                        // constant is returned in place of the extrude distance.
                        return 1.7976931348623158e+307;
                    }
                    if (!MouseButtonHeld)
                    {
                        LastTransform = gizmo.LocalPlacement;
                        MouseButtonHeld = true;
                    }
                    else
                    {
                        IwVector3d origin = LastTransform.Origin;
                        IwVector3d lineDirection = LastTransform.ZAxis;
                        IwVector3d queryPoint = gizmo.LocalPlacement.Origin;

                        // Measures the current gizmo origin against the line through the previous
                        // origin along the previous Z axis; `distance` receives the value that is
                        // fed into ExtrudeDistance.
                        IwGeometryUtilities.LineClosestPoint(origin, lineDirection, queryPoint, out double distance);

                        // Moving LastTransform forward makes each call measure only the movement
                        // since the previous call, not since the drag began.
                        LastTransform = gizmo.LocalPlacement;

                        //      This is then applied to the command
                        WorkingCommand.ExtrudeDistance = new Distance(WorkingCommand.ExtrudeDistance, distance);


                        //snap gizmos back at the end of the drag.
                        SnapGizmoPlacementToSelection();

                        GeomObject.Invalidate(ValidationTypes.None | ValidationTypes.None | ValidationTypes.MeshGraphics);
                        GeomObject.Invalidate(ValidationTypes.MeshGraphics);
                        UpdateCommandIfInvalid();
                    }

                    // Returned in universal units, whereas UpdateBevelGizmo returns its offset in
                    // the command's own units.
                    return WorkingCommand.ExtrudeDistance.InUniversal();

                }
                finally
                {
                    TurnOffGizmoSnapInPropChange = false;
                }
            }
        }
    }
}
