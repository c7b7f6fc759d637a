/*
 * Interactive SubD command modes that drive bridge, face inset, tangency-override and face extrude
 * commands from on-screen gizmos. Each mode holds a working command, and its gizmo callbacks read
 * the drag, change one command parameter, mark the geometry object dirty and call
 * UpdateCommandIfInvalid so the preview is evaluated again. Drags follow one protocol: the first
 * callback, seen while MouseButtonHeld is false, only sets the flag (and usually records the
 * starting placement), and later callbacks apply deltas. The MouseUp overrides shown clear the
 * flag and snap the gizmos back to the selection. Gizmo placements come from the current
 * selection's transform or bounding box, combined with the node placement.
 */
using System;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;
using System.ComponentModel;
using System.Collections.Concurrent;
using Avalonia.Controls;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using Avalonia.Input;

namespace Teltazo.CommandModes {
    /// <summary>
    /// Command Modes for the SubD kernel
    /// </summary>
    public partial class SubDCommandModes {

        #region Bridge Command Mode
        public partial class VPGABridgeCmdMode
           : VPGATopLevelObjects.VPGACommandModeDistributor.VPGAEditableSubDCommandCmdMode<TopoBridgeCmd> {

            /// <summary>
            /// Builds a frame at FaceCenter1 whose x and y axes lie in the plane of Normal1, with x
            /// × y equal to the unitized normal, and moves the start weight gizmo there.
            /// </summary>
            public void SnapStartWeightGizmoToSelection() {
                // When both face centres are exactly zero, the gizmo is left where it is.
                if (WorkingCommand.FaceCenter1 == IwVector3d.Zero && WorkingCommand.FaceCenter2 == IwVector3d.Zero)
                    return;

                if (SubDExec.CurrentSelection != null) {
                    IwVector3d position = WorkingCommand.FaceCenter1;

                    IwVector3d faceNormal = WorkingCommand.Normal1;
                    // A squared length below 1e-24 (length below 1e-12) is replaced by UnitZ, so
                    // Unitize never works on a near-zero vector.
                    if (faceNormal.LengthSquared() < 1.0e-24) faceNormal = IwVector3d.UnitZ;
                    faceNormal.Unitize();

                    IwVector3d xAxisCand = default;
                    faceNormal.CrossProduct(IwVector3d.UnitX, out xAxisCand);
                    IwVector3d yAxis = default;
                    // If the normal is almost parallel to UnitX, the cross product is near zero,
                    // so UnitY is used instead. For example, normal (1,0,0) gives a zero product
                    // with UnitX, and (1,0,0) × (0,1,0) = (0,0,1) becomes the y axis.
                    if (xAxisCand.Length() > 1.0e-6)
                        faceNormal.CrossProduct(IwVector3d.UnitX, out yAxis);
                    else
                        faceNormal.CrossProduct(IwVector3d.UnitY, out yAxis);
                    yAxis.Unitize();

                    IwVector3d xAxis = default;
                    // Completes the right-handed frame. For normal (0,0,1): y = n × X = (0,1,0),
                    // then x = y × n = (1,0,0).
                    yAxis.CrossProduct(faceNormal, out xAxis);

                    IwAxis2Placement placement = new IwAxis2Placement(position, xAxis, yAxis);

                    // The frame is built in the object's local space and then transformed by the
                    // node placement before it is assigned.
                    StartWeightGizmo.LocalPlacement = placement.TransformAxis2Placement(GeomObject.NodePlacement);
                }
            }

            /// <summary>
            /// Mirror of SnapStartWeightGizmoToSelection for the end gizmo. It uses FaceCenter2 and
            /// the negated Normal2, so its frame faces opposite to the second face normal.
            /// </summary>
            public void SnapEndWeightGizmoToSelection() {
                if (WorkingCommand.FaceCenter1 == IwVector3d.Zero && WorkingCommand.FaceCenter2 == IwVector3d.Zero)
                    return;

                if (SubDExec.CurrentSelection != null) {
                    IwVector3d position = WorkingCommand.FaceCenter2;

                    IwVector3d faceNormal = -WorkingCommand.Normal2;
                    if (faceNormal.LengthSquared() < 1.0e-24) faceNormal = IwVector3d.UnitZ;
                    faceNormal.Unitize();

                    IwVector3d xAxisCand = default;
                    faceNormal.CrossProduct(IwVector3d.UnitX, out xAxisCand);
                    IwVector3d yAxis = default;
                    if (xAxisCand.Length() > 1.0e-6)
                        faceNormal.CrossProduct(IwVector3d.UnitX, out yAxis);
                    else
                        faceNormal.CrossProduct(IwVector3d.UnitY, out yAxis);
                    yAxis.Unitize();

                    IwVector3d xAxis = default;
                    yAxis.CrossProduct(faceNormal, out xAxis);

                    IwAxis2Placement placement = new IwAxis2Placement(position, xAxis, yAxis);

                    EndWeightGizmo.LocalPlacement = placement.TransformAxis2Placement(GeomObject.NodePlacement);
                }
            }


            /// <summary>
            /// Drag callback for the start weight. The first call only records the gizmo placement
            /// and returns the current weight. Later calls turn the gizmo's movement along the
            /// recorded Z axis into a weight change.
            /// </summary>
            public double UpdateStartWeightGizmo(Object node, ExtrudeGizmo gizmo) {
                // With no selection, a very large constant is returned instead of a weight, and
                // the command is not touched.
                if (SubDExec.CurrentSelection == null)
                    return 1.7976931348623158e+307;

                if (MouseButtonHeld == false) {
                    LastTransform = gizmo.LocalPlacement;
                    MouseButtonHeld = true;
                    return WorkingCommand.StartWeight;
                }

                IwVector3d lineP1 = LastTransform.Origin;
                IwVector3d lineV1 = LastTransform.ZAxis;
                IwVector3d lineP2 = gizmo.LocalPlacement.Origin;
                double radius = gizmo.Radius;
                double t;
                // t is the line parameter computed for the current gizmo origin against the line
                // through the recorded origin along the recorded Z axis.
                IwGeometryUtilities.LineClosestPoint(lineP1, lineV1, lineP2, out t);

                // Only the change since the previous call is applied, scaled by gizmo size.
                // Example: radius 2 and t moving from 0.4 to 0.6 adds 25 × 0.2 / 2 = 2.5. Storing
                // t afterwards stops the same movement from being counted twice.
                WorkingCommand.StartWeight += (25.0 * (t - lastLineParam) / radius);
                lastLineParam = t;

                // Toggles Shader out of All, marks geometry dirty, then UpdateCommandIfInvalid
                // re-evaluates the preview with the new weight.
                GeomObject.Invalidate(ValidationTypes.All ^ ValidationTypes.Shader);
                GeomObject.Invalidate(ValidationTypes.Geometry);
                UpdateCommandIfInvalid();
                return WorkingCommand.StartWeight;
            }

            /// <summary>
            /// Same as UpdateStartWeightGizmo, but it adjusts EndWeight, using the end gizmo's own
            /// recorded placement.
            /// </summary>
            public double UpdateEndWeightGizmo(Object node, ExtrudeGizmo gizmo) {
                if (SubDExec.CurrentSelection == null)
                    return 1.7976931348623158e+307;

                if (MouseButtonHeld == false) {
                    LastTransform = gizmo.LocalPlacement;
                    MouseButtonHeld = true;
                    return WorkingCommand.EndWeight;
                }

                IwVector3d lineP1 = LastTransform.Origin;
                IwVector3d lineV1 = LastTransform.ZAxis;
                IwVector3d lineP2 = gizmo.LocalPlacement.Origin;
                double radius = gizmo.Radius;
                double t;
                IwGeometryUtilities.LineClosestPoint(lineP1, lineV1, lineP2, out t);

                WorkingCommand.EndWeight += (25.0 * (t - lastLineParam) / radius);
                lastLineParam = t;

                GeomObject.Invalidate(ValidationTypes.All ^ ValidationTypes.Shader);
                GeomObject.Invalidate(ValidationTypes.Geometry);
                UpdateCommandIfInvalid();
                return WorkingCommand.EndWeight;
            }

            /// <summary>
            /// Sets the bridge segment count from the wheel value and shows the weight gizmos only
            /// when there is more than one segment.
            /// </summary>
            public void UpdateWheelGizmo(Object node, MouseWheelGizmo gizmo) {
                if (SubDExec.CurrentSelection == null)
                    return;

                if (MouseButtonHeld == false) {
                    LastTransform = gizmo.LocalPlacement;
                    MouseButtonHeld = true;
                    return;
                }

                if (NumSegmentsGizmo.EditValue < 1.0)
                    NumSegmentsGizmo.EditValue = 1.0;

                // Truncates and keeps at least 1: 3.7 gives 3, and 0.4 gives 1.
                int numSections = System.Math.Max(1, (int)gizmo.EditValue);
                WorkingCommand.NumberSegments = numSections;

                // With a single segment, both weight gizmos are hidden; any other count makes them
                // visible again.
                if (WorkingCommand.NumberSegments == 1) {
                    StartWeightGizmo.IsNodeVisible = false;
                    EndWeightGizmo.IsNodeVisible = false;
                }
                else {
                    StartWeightGizmo.IsNodeVisible = true;
                    EndWeightGizmo.IsNodeVisible = true;
                }

                GeomObject.Invalidate(ValidationTypes.All ^ ValidationTypes.Shader);
                GeomObject.Invalidate(ValidationTypes.Geometry);
                UpdateCommandIfInvalid();
            }
            /// <summary>
            /// Re-sends the existing working command: the executor undoes first, then the current
            /// ExtendedBridgeMode is copied onto the command before Send, and the object is
            /// invalidated and the window repainted.
            /// </summary>
            public void SendCurrentCommand() {
                SubDExec.Undo();
                WorkingCommand.extendedBridge = ExtendedBridgeMode;
                WorkingCommand.Send();
                SubDObject.Invalidate(ValidationTypes.All);
                GlobalCore.UICallback.RepaintMainWindow();
            }

            /// <summary>
            /// Undoes the working command's own result, then SendNewCommand replaces it with a
            /// freshly created command.
            /// </summary>
            public void SendCommand() {
                WorkingCommand.PublicUndoInternal();
                SendNewCommand();
                SubDObject.Invalidate(ValidationTypes.All);
            }

            /// <summary>
            /// A new command from CreateCommand becomes WorkingCommand. extendedBridge is set only
            /// when the mode flag is on; otherwise the new command keeps its own default. The
            /// operation type returned by Send is passed back to the caller.
            /// </summary>
            protected override GeomOperationTypes SendNewCommand() {
                WorkingCommand = CreateCommand();
                if (ExtendedBridgeMode) {
                    WorkingCommand.extendedBridge = true;
                }
                GeomOperationTypes returnType = WorkingCommand.Send();
                SubDObject.Invalidate(ValidationTypes.All);
                GlobalCore.UICallback.RepaintMainWindow();
                return returnType;
            }

            /// <summary>
            /// Adds nothing; it forwards to the base mode.
            /// </summary>
            public override void BeginMode(CommandWithParameters workingCommand) {
                base.BeginMode(workingCommand);
            }
        }
        #endregion
        /// <summary>
        /// Drives FaceInsetCmd with a scale gizmo, whose ring changes InsetDistance, and a
        /// mouse-wheel gizmo, which sets NumberSections.
        /// </summary>
        public class VPGAFaceInsetCmdMode : VPGATopLevelObjects.VPGACommandModeDistributor.VPGAEditableSubDCommandCmdMode<FaceInsetCmd> {

            private ScaleGizmo ScaleGizmo { get; set; }

            private MouseWheelGizmo SectionNumberGizmo { get; set; }

            /// <summary>
            /// Placement recorded by UpdateWheelGizmo when a drag starts.
            /// </summary>
            private IwAxis2Placement LastTransform { get; set; }

            public override string ToString() {
                return "Offset Loop";
            }


            /// <summary>
            /// Without a selection, ErrorStartingMode is set and no gizmos are created. Otherwise
            /// the ring radius is half the selection box diagonal: a 4 × 4 × 2 box has diagonal 6,
            /// so the radius is 3.
            /// </summary>
            public override void CreateGizmos() {
                if (SubDExec.CurrentSelection == null) {
                    ErrorStartingMode = true;
                    return;
                }

                IwExtent3d extent3d = SubDExec.CurrentSelection.GetSelectionLocalBoundingBox();
                double radius = extent3d.DiagonalVector.Length() / 2.0;

                ScaleGizmo = new ScaleGizmo("InsetScale", Global.OpenContext.GizmoObjContainer, GeomObject, this, UpdateInsetGizmo);
                ScaleGizmo.CircleRadius = radius;

                SectionNumberGizmo = new MouseWheelGizmo("ExtrudeSections", Global.OpenContext.GizmoObjContainer, GeomObject, this, 20, UpdateWheelGizmo, false);

                // Both gizmos must exist before this call, because the snap methods write to their
                // placements.
                SnapGizmoPlacements();
            }


            /// <summary>
            /// Places the wheel gizmo first, then the scale gizmo; both use the same selection
            /// transform.
            /// </summary>
            public override void SnapGizmoPlacements() {
                SnapSectionNumGizmoToSelection();
                SnapScaleGizmoPlacementToSelection();
            }


            public override void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg) {
                base.OnCommandPropChange(sender, propChangeArg);
                // Keeps the wheel gizmo's value in step with NumberSections after any property
                // change, including edits made outside the gizmo.
                SectionNumberGizmo.EditValue = WorkingCommand.NumberSections;
            }


            /// <summary>
            /// Gizmos snap back only when CommandGizmoEnabled is set. Clearing MouseButtonHeld
            /// makes the next drag start with its recording step again.
            /// </summary>
            public override void MouseUp(object sender, IwMouseData mData) {
                if (Global.PlatformSettings.CommandGizmoEnabled)
                    SnapGizmoPlacements();

                Global.OpenContext.GizmoObjContainer.OnEnd();
                MouseButtonHeld = false;
            }


            /// <summary>
            /// Sets NumberSections from the wheel value. The value is clamped on the gizmo itself,
            /// so it cannot stay below 1.
            /// </summary>
            public void UpdateWheelGizmo(Object node, MouseWheelGizmo gizmo) {
                if (SubDExec.CurrentSelection == null) {
                    return;
                }

                if (MouseButtonHeld == false) {
                    LastTransform = gizmo.LocalPlacement;
                    MouseButtonHeld = true;
                    return;
                }

                if (gizmo.EditValue < 1.0)
                    gizmo.EditValue = 1.0;

                // Example: 4.9 gives 4 sections, and an edited value of 0.3 is first raised to 1.0
                // on the gizmo.
                int numSections = System.Math.Max(1, (int)gizmo.EditValue);
                WorkingCommand.NumberSections = numSections;

                GeomObject.Invalidate(ValidationTypes.All ^ ValidationTypes.Shader);
                GeomObject.Invalidate(ValidationTypes.Geometry);
                UpdateCommandIfInvalid();
            }


            /// <summary>
            /// Returns 0.0 with no selection. The first call of a drag only sets the flag and
            /// returns the current inset. Later calls add the ring's RadiusDiff to the distance.
            /// </summary>
            public double UpdateInsetGizmo(Object node, ScaleGizmo gizmo) {
                if (SubDExec.CurrentSelection == null) {
                    return 0.0;
                }

                if (MouseButtonHeld == false) {
                    MouseButtonHeld = true;
                    return WorkingCommand.InsetDistance.DistanceInUnits;
                }


                double radiusDiff = gizmo.RadiusDiff;
                Distance inCurrentUnits = WorkingCommand.InsetDistance;
                // The unit is kept and RadiusDiff is added to the numeric value in that unit: 2.0
                // plus a RadiusDiff of 0.5 gives 2.5 in the same unit.
                WorkingCommand.InsetDistance = new Distance(inCurrentUnits.Unit, inCurrentUnits.DistanceInUnits + radiusDiff);

                GeomObject.Invalidate(ValidationTypes.All ^ ValidationTypes.Shader);
                GeomObject.Invalidate(ValidationTypes.Geometry);
                UpdateCommandIfInvalid();
                return WorkingCommand.InsetDistance.DistanceInUnits;
            }


            /// <summary>
            /// Puts the wheel gizmo on the selection transform and pushes it out along its Z axis
            /// by one gizmo size. The centre count and centre outputs are not used.
            /// </summary>
            public void SnapSectionNumGizmoToSelection() {
                if (SubDExec.CurrentSelection != null) {
                    int centerCount = default;
                    IwVector3d center = default;
                    IwAxis2Placement xform;

                    xform = SubDExec.CurrentSelection.GetSelectionTransform(GeomObject.NodePlacement, out centerCount, out center);
                    SectionNumberGizmo.LocalPlacement = xform;
                    SectionNumberGizmo.OffsetAlongZAxisRelativeToGizmoSize = 1.0;
                }
            }


            /// <summary>
            /// Puts the scale gizmo on the selection transform and recomputes its ring radius as
            /// half the selection box diagonal, the same as in CreateGizmos.
            /// </summary>
            public void SnapScaleGizmoPlacementToSelection() {
                if (SubDExec.CurrentSelection != null) {
                    int centerCount = default;
                    IwVector3d center = default;
                    IwAxis2Placement xform;

                    xform = SubDExec.CurrentSelection.GetSelectionTransform(GeomObject.NodePlacement, out centerCount, out center);
                    ScaleGizmo.LocalPlacement = xform;

                    IwExtent3d extent3d = SubDExec.CurrentSelection.GetSelectionLocalBoundingBox();
                    double radius = extent3d.DiagonalVector.Length() / 2.0;
                    ScaleGizmo.CircleRadius = radius;
                }
            }
        }


        /// <summary>
        /// Drives OverrideConstraintCmd with a scale gizmo that changes TangencyStrength and a
        /// rotation gizmo that changes RotationAngle.
        /// </summary>
        public class VPGAOverrideConstraintCmdMode : VPGATopLevelObjects.VPGACommandModeDistributor.VPGAEditableSubDCommandCmdMode<OverrideConstraintCmd> {

            public override string ToString() {
                return "Override Tangency";
            }

            private ScaleGizmo ScaleGizmo { get; set; }

            private RotationGizmo RotationGizmo { get; set; }

            /// <summary>
            /// Last point where the mouse ray hit the rotation gizmo's plane; each drag step
            /// measures its angle from this point.
            /// </summary>
            private IwVector3d lastRotPoint;

            private IwAxis2Placement LastTransform { get; set; }


            /// <summary>
            /// The average edge length is updated before base.BeginMode runs. Afterwards an
            /// existing command is re-evaluated, the object is marked dirty and all views are
            /// repainted.
            /// </summary>
            public override void BeginMode(CommandWithParameters workingCommand) {
                UpdateAverageEdgeLength();
                base.BeginMode(workingCommand);
                if (WorkingCommand != null)
                    WorkingCommand.UpdateCommandIfInvalid();
                GeomObject.Invalidate(ValidationTypes.All ^ ValidationTypes.Shader);
                Global.RepaintAllViews();
            }


            /// <summary>
            /// A typed value goes to the rotation angle when the rotation ring is selected, which
            /// is checked first, and otherwise to the tangency strength when the scale handle is
            /// selected. If neither is selected, only the invalidate and update run.
            /// </summary>
            public override void SetSelectedGizmoValue(double val) {
                if (RotationGizmo.zRotationSelected == true) {
                    // The whole Angle is read, edited and written back, so the change passes
                    // through the RotationAngle setter.
                    Angle tmpAngle = WorkingCommand.RotationAngle;
                    tmpAngle.AngleInUnits = val;
                    WorkingCommand.RotationAngle = tmpAngle;
                }
                else if (ScaleGizmo.zScaleSelected == true) {
                    WorkingCommand.TangencyStrength = val;
                }

                GeomObject.Invalidate(ValidationTypes.All ^ ValidationTypes.Shader);
                UpdateCommandIfInvalid();
            }


            /// <summary>
            /// Draws the accept hint at (5, 30) only in the active viewport. After base rendering,
            /// if command help is on, it shows the value of the selected gizmo next to the keyboard
            /// input.
            /// </summary>
            public override void Render(Viewport viewport) {
                if (viewport == Global.ActiveViewport)
                    Viewport.DrawHelpStringsOnScreen(new string[] { "Right Click to Accept" },
                                                    5, 30,
                                                    Global.PlatformSettings.TextColor);
                base.Render(viewport);

                if (Global.PlatformSettings.DisplayCommandModeHelp) {
                    string stringToDraw = "";
                    if (ScaleGizmo != null) {

                        // Scale is checked before rotation, so when both are flagged only the
                        // scale value is shown.
                        if (ScaleGizmo.zScaleSelected) {
                            stringToDraw = "Scale: " + WorkingCommand.TangencyStrength.ToString();

                        }
                        else if (RotationGizmo.zRotationSelected) {
                            stringToDraw = "Rotation: " + WorkingCommand.RotationAngle.AngleInUnits.ToString();
                        }




                        if (stringToDraw.Length > 0) {
                            Viewport.DrawCmdValueAndKeyboard(stringToDraw, KeyboardInput, LastMouseMove);
                        }
                    }
                }
            }


            public override void CreateGizmos() {
                if (SubDExec.CurrentSelection == null) {
                    ErrorStartingMode = true;
                    return;
                }
                // Unlike the inset mode, the radius here is sized from screen pixels rather than
                // from the selection's bounding box.
                double radius = RecomputeGizmoRadius();

                ScaleGizmo = new ScaleGizmo("ExtrudeScale", Global.OpenContext.GizmoObjContainer, GeomObject, this, UpdateScaleGizmo);
                ScaleGizmo.CircleRadius = radius;

                RotationGizmo = new RotationGizmo("ExtrudeRotate", Global.OpenContext.GizmoObjContainer, GeomObject, this, UpdateRotationGizmo);


                SnapGizmoPlacements();
            }


            public override void SnapGizmoPlacements() {
                SnapScaleGizmoPlacementToSelection();
                SnapRotationGizmoPlacementToSelection();
            }


            public override void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg) {
                base.OnCommandPropChange(sender, propChangeArg);
                // UpdateScaleGizmo sets this flag for the whole of its call, so property changes
                // it causes do not snap the gizmos mid-drag.
                if (TurnOffGizmoSnapInPropChange == false)
                {
                    SnapGizmoPlacements();

                }

            }

            /// <summary>
            /// Converts the gizmo size setting from pixels to world units at the centre of the
            /// selection box (parameters 0.5, 0.5, 0.5), so the ring keeps about the same on-screen
            /// size. Example: GizmoSize 50 and a pixel of 0.01 units give 2 × 50 × 0.01 = 1.0. A
            /// selection must exist when this is called.
            /// </summary>
            public double RecomputeGizmoRadius() {
                IwExtent3d bbox = SubDExec.CurrentSelection.GetSelectionLocalBoundingBox();
                double pixelsToUnits = Global.ActiveViewport.GetOnePixelSizeInWorldSpace(bbox.Evaluate(0.5, 0.5, 0.5));

                return (2 * Global.PlatformSettings.GizmoSize * pixelsToUnits);

            }


            /// <summary>
            /// Same end-of-drag handling as the inset mode: snap when enabled, end the gizmo
            /// interaction, and clear the drag flag.
            /// </summary>
            public override void MouseUp(object sender, IwMouseData mData) {
                if (Global.PlatformSettings.CommandGizmoEnabled)
                    SnapGizmoPlacements();

                Global.OpenContext.GizmoObjContainer.OnEnd();
                MouseButtonHeld = false;
            }


            /// <summary>
            /// Moves the scale gizmo to the selection transform and resizes its ring for the
            /// current zoom.
            /// </summary>
            public void SnapScaleGizmoPlacementToSelection() {
                if (SubDExec.CurrentSelection != null) {
                    int centerCount = default;
                    IwVector3d center = default;
                    IwAxis2Placement xform;

                    xform = SubDExec.CurrentSelection.GetSelectionTransform(GeomObject.NodePlacement, out centerCount, out center);
                    ScaleGizmo.LocalPlacement = xform;

                    double radius = RecomputeGizmoRadius();
                    ScaleGizmo.CircleRadius = radius;
                }
            }

            /// <summary>
            /// Same placement as the scale gizmo, so both rings share one origin and Z axis.
            /// </summary>
            public void SnapRotationGizmoPlacementToSelection() {
                if (SubDExec.CurrentSelection != null) {
                    int centerCount = default;
                    IwVector3d center = default;
                    IwAxis2Placement xform;

                    xform = SubDExec.CurrentSelection.GetSelectionTransform(GeomObject.NodePlacement, out centerCount, out center);
                    RotationGizmo.LocalPlacement = xform;
                    RotationGizmo.CircleRadius = RecomputeGizmoRadius();
                }
            }


            /// <summary>
            /// On the first call, records the placement and stores where the mouse ray meets the
            /// plane through the gizmo origin, normal to its Z axis. Each later call intersects
            /// again, measures the angle swept about Z, rotates the gizmo, adds the angle to the
            /// command, and moves the reference point on. The angle is returned in degrees.
            /// </summary>
            public double UpdateRotationGizmo(Object node, RotationGizmo gizmo) {
                if (SubDExec.CurrentSelection == null) {
                    return 0.0;
                }

                if (MouseButtonHeld == false) {
                    LastTransform = gizmo.LocalPlacement;
                    MouseButtonHeld = true;

                    IwAxis2Placement xAxisDerived3 = gizmo.LocalPlacement;
                    IwVector3d offP3 = gizmo.LocalPlacement.Origin;

                    IwVector3d rayOrigin1 = default;
                    IwVector3d rayDirection1 = default;
                    Global.ActiveViewport.CreateWorldSpaceRay64(gizmo.CurrentX, gizmo.CurrentY, out rayOrigin1, out rayDirection1);

                    double t4;
                    bool isParalell4;
                    // A ray with no intersection with the gizmo plane, such as one parallel to it,
                    // triggers IwAssert.Fails.
                    if (!IwGeometryUtilities.LinePlaneIntersect(rayOrigin1, rayDirection1, offP3, xAxisDerived3.ZAxis, out t4, out isParalell4)) {

                        IwAssert.Fails();
                    }

                    IwVector3d intersect4 = rayOrigin1 + (rayDirection1 * t4);
                    lastRotPoint = intersect4;
                }
                else {
                    IwAxis2Placement xAxisDerived = gizmo.LocalPlacement;
                    IwVector3d offP = gizmo.LocalPlacement.Origin;

                    IwVector3d rayOrigin = default;
                    IwVector3d rayDirection = default;
                    Global.ActiveViewport.CreateWorldSpaceRay64(gizmo.CurrentX, gizmo.CurrentY, out rayOrigin, out rayDirection);


                    double t2;
                    bool isParalell2;
                    if (!IwGeometryUtilities.LinePlaneIntersect(rayOrigin, rayDirection, offP, xAxisDerived.ZAxis, out t2, out isParalell2)) {

                        IwAssert.Fails();
                    }

                    IwVector3d intersect2 = rayOrigin + (rayDirection * t2);
                    // Both directions run from the hit point to the origin; reversing both leaves
                    // the angle between them unchanged.
                    IwVector3d dir2 = offP - intersect2;
                    IwVector3d dirlast = offP - lastRotPoint;

                    // r is the counter-clockwise angle about the gizmo's Z axis from the previous
                    // direction to the new one.
                    double r = xAxisDerived.ZAxis.CCWAngleBetweenInDegrees(dirlast, dir2);


                    xAxisDerived.RotateAboutAxisAtPointDegrees(r, offP, xAxisDerived.ZAxis);
                    gizmo.LocalPlacement = xAxisDerived;
                    Angle tmpAngle = WorkingCommand.RotationAngle;
                    // The angle accumulates: after steps of 10 and 5, the command angle has grown
                    // by 15.
                    tmpAngle.AngleInUnits = tmpAngle.AngleInUnits + r;
                    WorkingCommand.RotationAngle = tmpAngle;


                    lastRotPoint = intersect2;

                    GeomObject.Invalidate(ValidationTypes.All ^ ValidationTypes.Shader);
                    GeomObject.Invalidate(ValidationTypes.Geometry);
                    UpdateCommandIfInvalid();
                }

                return WorkingCommand.RotationAngle.InDegrees();
            }

            /// <summary>
            /// Scales TangencyStrength by how much the ring changed. The snap-suppressing flag is
            /// set for the whole call, including the early return, and the finally block always
            /// clears it.
            /// </summary>
            public double UpdateScaleGizmo(Object node, ScaleGizmo gizmo) {
                try {
                    TurnOffGizmoSnapInPropChange = true;
                    if (SubDExec.CurrentSelection == null) {
                        return 0.0;
                    }

                    if (MouseButtonHeld == false) {

                        LastTransform = gizmo.LocalPlacement;
                        MouseButtonHeld = true;

                    }
                    else {

                        double radDiff = gizmo.RadiusDiff;
                        // Example: CircleRadius 2 and RadiusDiff 0.5 give r = 1.5, so the strength
                        // is multiplied by 1.5 / 2 = 0.75, and 1.0 becomes 0.75.
                        double r = gizmo.CircleRadius - radDiff;


                        WorkingCommand.TangencyStrength = WorkingCommand.TangencyStrength * r / (gizmo.CircleRadius);

                        GeomObject.Invalidate(ValidationTypes.All ^ ValidationTypes.Shader);
                        GeomObject.Invalidate(ValidationTypes.Geometry);
                        UpdateCommandIfInvalid();
                    }
                }
                finally
                {

                    TurnOffGizmoSnapInPropChange = false;
                }
                return WorkingCommand.TangencyStrength;
            }

            /// <summary>
            /// Euclidean distance between the two points, taken as the length of their
            /// component-wise difference.
            /// </summary>
            private double GetDistanceBetween(IwVector3d ptOne, IwVector3d ptTwo) {

                var diffX1 = ptOne.x - ptTwo.x;
                var diffY1 = ptOne.y - ptTwo.y;
                var diffZ1 = ptOne.z - ptTwo.z;

                IwVector3d wsMouse2 = new IwVector3d(diffX1, diffY1, diffZ1);
                return wsMouse2.Length();
            }
        }


        public partial class VPGAFaceExtrudeCmdMode : VPGATopLevelObjects.VPGACommandModeDistributor.VPGAEditableSubDCommandCmdMode<FaceExtrudeCmd> {

            /// <summary>
            /// Fields for the extrude mode's section-count, distance, scale and rotation gizmos.
            /// </summary>
            private MouseWheelGizmo SectionNumberGizmo { get; set; }

            private ExtrudeGizmo ExtrudeDistanceGizmo { get; set; }

            private ScaleGizmo ScaleGizmo { get; set; }

            private RotationGizmo RotationGizmo { get; set; }

            private IwAxis2Placement LastTransform { get; set; }


            public override string ToString() {
                return "Extrude Face";
            }


            /// <summary>
            /// Updates the average edge length before base.BeginMode runs, then repaints all views.
            /// </summary>
            public override void BeginMode(CommandWithParameters workingCommand) {
                UpdateAverageEdgeLength();
                base.BeginMode(workingCommand);
                Global.RepaintAllViews();
            }
        }
    }
}
