/*
 * Runs the interactive face-extrude command with four gizmos: a distance arrow, a scale ring, a
 * rotation ring and a mouse-wheel section counter. All four are placed at the current selection's
 * transform and sized from the viewport's pixel size, so they keep a steady on-screen size. The
 * scale, extrude and wheel callbacks treat their first call of a drag, while MouseButtonHeld is
 * false, as setup: they record LastTransform and set the flag. Later calls write the new value
 * into the working command, invalidate the geometry and call UpdateCommandIfInvalid to regenerate
 * the result. SetSelectedGizmoValue applies a directly entered number to whichever gizmo is
 * selected, and Render shows that gizmo's current value.
 */
using System;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SubCommands;

namespace Teltazo.CommandModes
{
    using SolidsSharp.Core;
    using System.ComponentModel;
    using Teltazo.SubCommands;
    using VPGATopLevelObjects;

    public partial class SubDCommandModes
    {
        public partial class VPGAFaceExtrudeCmdMode : Teltazo.VPGATopLevelObjects.VPGACommandModeDistributor.VPGAEditableSubDCommandCmdMode<Teltazo.SubCommands.FaceExtrudeCmd>
        {
            /// <summary>
            /// Only the first selected gizmo in the order distance, rotation, scale, sections takes
            /// the value. A section value is truncated and clamped to at least 1, so 0.7 becomes 1
            /// and 3.9 becomes 3.
            /// </summary>
            public override void SetSelectedGizmoValue(double val)
            {
                if (this.ExtrudeDistanceGizmo.zTransformSelected)
                {
                    WorkingCommand.ExtrudeDistance = new Distance(val);
                }
                else if (RotationGizmo.zRotationSelected)
                {
                    // The angle is read, changed and assigned back so the change goes through the
                    // command's RotationAngle setter.
                    Angle updAng = WorkingCommand.RotationAngle;
                    updAng.AngleInUnits = val;
                    WorkingCommand.RotationAngle = updAng;
                }
                else if (ScaleGizmo.zScaleSelected)
                {
                    WorkingCommand.ScaleFactor = val;
                }
                else if (SectionNumberGizmo.wheelSelected)
                {
                    WorkingCommand.NumberSections = Math.Max(1,(int)val);
                    // The clamped count is pushed back to the wheel so its display matches what
                    // the command holds.
                    SectionNumberGizmo.SetValue(WorkingCommand.NumberSections);
                }

                // We want to recompute the results by setting the GeometricObject to be validated.
                GeomObject.Invalidate(ValidationTypes.MeshGraphics | ValidationTypes.MeshGraphics | ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.Geometry  | ValidationTypes.Geometry | ValidationTypes.Geometry);

                // Invoke the command to change the geom object.
                UpdateCommandIfInvalid();
            }

            /// <summary>
            /// Draw the mode on the screen.
            /// </summary>
            public override void Render(Viewport viewport)
            {
                // Base rendering comes first; the help text and value readout are drawn over it,
                // and the help text appears only in the active viewport.
                base.Render(viewport);

                if (Global.PlatformSettings.DisplayCommandModeHelp && viewport == Global.ActiveViewport)
                {
                    Viewport.DrawHelpStringsOnScreen(new string[] { "Right Click to Accept" }, 5, 30, Global.PlatformSettings.TextColor);
                }

                // The readout tests scale first, unlike SetSelectedGizmoValue. It is shown only
                // when ScaleGizmo exists and some gizmo is selected, because an empty string draws
                // nothing.
                string val = "";
                // Scale
                if (this.ScaleGizmo != null)
                {
                    if (ScaleGizmo.zScaleSelected)
                    {
                        val = "Scale: " + this.WorkingCommand.ScaleFactor.ToString() + " %";
                    }
                    else if (RotationGizmo.zRotationSelected)
                    {
                        val = "Rotation: " + this.WorkingCommand.RotationAngle.AngleInUnits.ToString() + " Degrees";
                    }
                    else if (ExtrudeDistanceGizmo.zTransformSelected)
                    {
                        // The distance text is followed directly by the model-units abbreviation.
                        val = "Distance: " + WorkingCommand.ExtrudeDistance.ToString() + Global.OpenContext.ModelUnitsAbreviation;
                    }
                    else if (SectionNumberGizmo.wheelSelected)
                    {
                        val = "# Sections: " + Convert.ToString(WorkingCommand.NumberSections);
                    }
                    if (val.Length > 0)
                    {
                        Viewport.DrawCmdValueAndKeyboard(val, KeyboardInput, LastMouseMove);
                    }
                }
            }

            /// <summary>
            /// After base handling, the wheel's edit value is synced to the command's section count
            /// so the next wheel edit starts from the current count. Gizmos are re-snapped unless a
            /// drag has turned that off.
            /// </summary>
            public override void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
            {
                base.OnCommandPropChange(sender, propChangeArg);
                SectionNumberGizmo.EditValue = WorkingCommand.NumberSections;
                if (!TurnOffGizmoSnapInPropChange)
                {
                    this.SnapGizmoPlacements();
                }

            }

            /// <summary>
            /// One world-space pixel size is taken at the centre of the selection's local bounding
            /// box and scaled by twice the configured gizmo size. For example, a gizmo size of 50
            /// and a pixel size of 0.01 give a radius of 1.0.
            /// </summary>
            public double RecomputeGizmoRadius()
            {
                IwExtent3d selectionBoundBox = SubDExec.CurrentSelection.GetSelectionLocalBoundingBox();
                double computedSizeOfGizmo = Global.ActiveViewport.GetOnePixelSizeInWorldSpace(selectionBoundBox.Evaluate(0.5, 0.5, 0.5));
                return (2 * Global.PlatformSettings.GizmoSize * computedSizeOfGizmo);
            }

            /// <summary>
            /// With no selection the mode is flagged as failed to start and no gizmos are built.
            /// Otherwise the scale ring starts with the computed radius and the rotation gizmo's
            /// scale is set to 2 before the final snap.
            /// </summary>
            public override void CreateGizmos()
            {
                if (SubDExec.CurrentSelection == null)
                {

                    this.ErrorStartingMode = true;
                    return;
                }
                double gizmoRadius = RecomputeGizmoRadius();
                this.ExtrudeDistanceGizmo = new ExtrudeGizmo("ExtrudeMove", Global.OpenContext.GizmoObjContainer, this.GeomObject, this, UpdateExtrudeGizmo);

                ScaleGizmo = new ScaleGizmo("ExtrudeScale", Global.OpenContext.GizmoObjContainer, this.GeomObject, this, UpdateScaleGizmo);
                ScaleGizmo.CircleRadius = gizmoRadius;

                this.RotationGizmo = new RotationGizmo("ExtrudeRotate", Global.OpenContext.GizmoObjContainer, this.GeomObject, this, UpdateRotationGizmo);
                this.RotationGizmo.Scale = 2;

                this.SectionNumberGizmo = new MouseWheelGizmo("ExtrudeSections", Global.OpenContext.GizmoObjContainer, this.GeomObject, this, 20, UpdateWheelGizmo, false);

                this.SnapGizmoPlacements();
            }

            /// <summary>
            /// The radius is computed once and shared by both rings. The distance arrow is placed
            /// before the section gizmo because the section gizmo copies the arrow's placement.
            /// </summary>
            public override void SnapGizmoPlacements()
            {
                double FaceExtrudeRadius = RecomputeGizmoRadius();
                SnapGizmoPlacementToSelection();
                SnapSectionNumGizmoToSelection();
                SnapScaleGizmoPlacementToSelection(FaceExtrudeRadius);
                SnapRotationGizmoPlacementToSelection(FaceExtrudeRadius);
            }

            /// <summary>
            /// When the first selected object's transform is mirrored, the selection's Z axis is
            /// mirrored and combined with its X axis into a unit vector. The placement is then
            /// rebuilt from the origin, the X axis and that vector, and the arrow uses the result.
            /// </summary>
            public void SnapGizmoPlacementToSelection()
            {
                int dummySelType = 0;
                IwVector3d dummyPickPoint = default;
                if (SubDExec.CurrentSelection != null)
                {
                    IwAxis2Placement selectionTransform = SubDExec.CurrentSelection.GetSelectionTransform(GeomObject.NodePlacement, out dummySelType, out dummyPickPoint);
                    IwAxis2Placement firstObjectTransform = SubDExec.CurrentSelection.FirstObjectTransform;
                    if (firstObjectTransform.IsMirror)
                    {
                        IwVector3d mirrorZ = firstObjectTransform.MirrorVector(selectionTransform.ZAxis);
                        IwVector3d newX = mirrorZ * selectionTransform.XAxis;
                        newX.Unitize();
                        selectionTransform = new IwAxis2Placement(selectionTransform.Origin, selectionTransform.XAxis, newX);
                    }
                    this.ExtrudeDistanceGizmo.LocalPlacement = selectionTransform;
                }
            }

            public void SnapSectionNumGizmoToSelection()
            {
                if (SubDExec.CurrentSelection!= null)
                {

                    // The section wheel shares the arrow's frame, including any mirror correction,
                    // and is offset along Z by 0.20 of the gizmo size.
                    IwAxis2Placement numSectionsGizmoPlacement = this.ExtrudeDistanceGizmo.LocalPlacement;
                    
                    this.SectionNumberGizmo.LocalPlacement = numSectionsGizmoPlacement;
                    this.SectionNumberGizmo.OffsetAlongZAxisRelativeToGizmoSize = 0.20;
                }
            }

            /// <summary>
            /// The scale ring uses the raw selection transform with no mirror correction, and its
            /// radius is refreshed on every snap.
            /// </summary>
            public void SnapScaleGizmoPlacementToSelection(double gizmoRadius)
            {
                int dummySelType = 0;
                IwVector3d dummyPickPoint = default;
                if (SubDExec.CurrentSelection != null)
                {
                    IwAxis2Placement selectionTransform = SubDExec.CurrentSelection.GetSelectionTransform(GeomObject.NodePlacement, out dummySelType, out dummyPickPoint);
                    this.ScaleGizmo.LocalPlacement = selectionTransform;
                    this.ScaleGizmo.CircleRadius = gizmoRadius;
                }
            }

            public void SnapRotationGizmoPlacementToSelection(double gizmoRadius)
            {
                int dummySelType = 0;
                IwVector3d dummyPickPoint = default;
                if(SubDExec.CurrentSelection != null)
                {
                    IwAxis2Placement selectionTransform = SubDExec.CurrentSelection.GetSelectionTransform(GeomObject.NodePlacement, out dummySelType, out dummyPickPoint);
                    this.RotationGizmo.LocalPlacement = selectionTransform;
                    this.RotationGizmo.CircleRadius = gizmoRadius;
                }
            }
            /// <summary>
            /// Rotation treats each call as an increment: the gizmo's angle is added to the
            /// command's angle, with no start-of-drag step. The total is returned in degrees.
            /// </summary>
            public double UpdateRotationGizmo(object node, RotationGizmo gizmo)
            {
                if (SubDExec.CurrentSelection == null)
                {
                    return 0.0;
                }
                Angle updAng = WorkingCommand.RotationAngle;
                updAng.AngleInUnits = updAng.AngleInUnits + gizmo.Angle;
                WorkingCommand.RotationAngle = updAng;

                // We want to recompute the results by setting the GeometricObject to be validated.
                GeomObject.Invalidate(ValidationTypes.MeshGraphics | ValidationTypes.MeshGraphics | ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.Geometry);
                GeomObject.Invalidate(ValidationTypes.None);

                // Invoke the command to change the geom object.
                UpdateCommandIfInvalid();
                return WorkingCommand.RotationAngle.InDegrees();
            }



            /// <summary>
            /// The first call of a drag only records the placement and returns the current factor.
            /// Later calls scale the factor by the shrunken radius over the full radius. For
            /// example, a circle radius of 2 and a radius difference of 0.5 give 1.5/2, turning 100
            /// into 75.
            /// </summary>
            public double UpdateScaleGizmo(object node, ScaleGizmo gizmo)
            {
                try
                {
                    // The flag is set before the early returns. Returns inside try still run the
                    // finally block, so the flag is always reset.
                    TurnOffGizmoSnapInPropChange = true;
                    if (SubDExec.CurrentSelection == null)
                    {
                        return 0.0;
                    }

                    if (!MouseButtonHeld)
                    {
                        LastTransform = gizmo.LocalPlacement;
                        MouseButtonHeld = true;
                        return WorkingCommand.ScaleFactor;
                    }

                    double scaleDiff = gizmo.RadiusDiff;
                    double radius = gizmo.CircleRadius - scaleDiff;
                    WorkingCommand.ScaleFactor = WorkingCommand.ScaleFactor * radius / gizmo.CircleRadius;

                    // We want to recompute the results by setting the GeometricObject to be validated.
                    GeomObject.Invalidate(ValidationTypes.MeshGraphics | ValidationTypes.MeshGraphics | ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.Geometry);
                    GeomObject.Invalidate(ValidationTypes.None);

                    // Invoke the command to change the geom object.
                    UpdateCommandIfInvalid();
                }
                finally
                {
                    TurnOffGizmoSnapInPropChange = false;
                }

                return WorkingCommand.ScaleFactor;
            }


            private double GetDistanceBetween(IwVector3d ptOne, IwVector3d ptTwo)
            {
                double X = ptOne.x - ptTwo.x;
                double Y = ptOne.y - ptTwo.y;
                double Z = ptOne.z - ptTwo.z;

                IwVector3d diffVec = new IwVector3d(X, Y, Z);
                return diffVec.Length();
            }

            /// <summary>
            /// Each drag step projects the gizmo's new origin onto the line through the previous
            /// origin along the previous Z axis. The resulting parameter is passed with the current
            /// distance to Distance's constructor. For example, a previous origin (0,0,0), Z
            /// (0,0,1) and a new origin (0,0.2,0.3) give 0.3. LastTransform is then replaced so the
            /// next step measures only the motion since this one. The arrow is re-snapped to the
            /// selection.
            /// </summary>
            public double UpdateExtrudeGizmo(object node, ExtrudeGizmo gizmo)
            {
                try
                {
                    TurnOffGizmoSnapInPropChange = true;

                    if (SubDExec.CurrentSelection == null)
                    {
                        return 1.7976931348623158E+307;
                    }

                    if (!MouseButtonHeld)
                    {
                        LastTransform = gizmo.LocalPlacement;
                        MouseButtonHeld = true;
                        return WorkingCommand.ExtrudeDistance.InUniversal();
                    }

                    IwVector3d basePt = LastTransform.Origin;
                    IwVector3d ray = LastTransform.ZAxis;
                    IwVector3d lineToPointOn = gizmo.LocalPlacement.Origin;

                    double lineToPointOnParam = 0.0;
                    IwGeometryUtilities.LineClosestPoint(basePt, ray, lineToPointOn, out lineToPointOnParam);

                    LastTransform = gizmo.LocalPlacement;
                    WorkingCommand.ExtrudeDistance = new Distance(WorkingCommand.ExtrudeDistance, lineToPointOnParam);
                    SnapGizmoPlacementToSelection();


                    // We want to recompute the results by setting the GeometricObject to be validated.
                    GeomObject.Invalidate(ValidationTypes.MeshGraphics | ValidationTypes.MeshGraphics | ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.Geometry);
                    GeomObject.Invalidate(ValidationTypes.None);
                    
                    // Invoke the command to change the geom object.
                    UpdateCommandIfInvalid();
                }
                finally
                {
                    TurnOffGizmoSnapInPropChange = false;
                }

                return WorkingCommand.ExtrudeDistance.InUniversal();
            }


            /// <summary>
            /// Wheel values under 1 are raised to 1 on the gizmo itself, then truncated, so 0.4
            /// gives 1 section and 4.8 gives 4. The first call of a drag only records the
            /// placement.
            /// </summary>
            public void UpdateWheelGizmo(object node, MouseWheelGizmo gizmo)
            {
                if (SubDExec.CurrentSelection == null)
                {
                    return;
                }

                if (!MouseButtonHeld)
                {
                    LastTransform = gizmo.LocalPlacement;
                    MouseButtonHeld = true;
                    return;
                }

                if (gizmo.EditValue < 1.0f)
                {
                    gizmo.EditValue = 1.0;
                }

                int value = Math.Max(1, (int)gizmo.EditValue);
                WorkingCommand.NumberSections = value;

                // We want to recompute the results by setting the GeometricObject to be validated.
                GeomObject.Invalidate(ValidationTypes.MeshGraphics | ValidationTypes.MeshGraphics | ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.Geometry);
                GeomObject.Invalidate(ValidationTypes.None);

                // Invoke the command to change the geom object.
                UpdateCommandIfInvalid();
            }
        }
    }
}
