/*
 * Runs an interactive three-click tool that feeds points to a BendSelectedCmd and previews the
 * result live on the SubD object. MouseMove keeps the last entry of SelectedPoints under the
 * cursor, projected onto a plane facing the camera, and MouseDown fixes it and advances
 * numPointsPicked from 0 to 3. Once three points exist, each move or gizmo drag calls SetBend,
 * undoes the previously sent bend and sends the new one, then flags the mesh as modified. After
 * the third click, two transform gizmos let the base point and the arc point be moved. Snapping to
 * angle directions is done in the local frame bendSpace.
 */
using System;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGAGraphManager;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Free_Form.NURBS;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SkeletonAndSkin;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Input;
using System.ComponentModel;
using SysColor = System.Windows.Media.Color;

namespace Teltazo.CoreSubD {
    public class VPGABendTransformCmdMode : VPGASubDPointCollectionCmdMode {

        /// <summary>
        /// The command being driven; BeginMode creates it when no working command is passed, and
        /// every preview reads from it or sends it.
        /// </summary>
        public BendSelectedCmd bendObject { get; set; }
        /// <summary>
        /// Phase of the pick sequence: 0 before any click, 1 after the base point, 2 after the
        /// second point, 3 once the gizmos exist. MouseUp with the right button resets it to 0.
        /// </summary>
        private int numPointsPicked = 0;
        /// <summary>
        /// 0 until the first bend has been sent, then 1. While it is 1, each new preview must undo
        /// the previous send first.
        /// </summary>
        private int hasExecuted = 0;
        /// <summary>
        /// Last cursor position in screen pixels; Render places the angle label 15 pixels right of
        /// and below it.
        /// </summary>
        private IwVector2d lastMouseMove = new IwVector2d();
        /// <summary>
        /// Point and unit normal of the pick plane set by the first click. The normal is the
        /// reversed view ray, so the plane faces the camera.
        /// </summary>
        private IwVector3d planePoint;
        private IwVector3d planeNormal;
        /// <summary>
        /// Local frame for the bend: its origin is the base point, X runs toward the second point,
        /// and Y is in the pick plane. Snap directions are expressed in this frame.
        /// </summary>
        private IwAxis2Placement bendSpace;
        private IwTArray<IwPolyVertex> verticesInPolyBrep = new IwTArray<IwPolyVertex>();
        /// <summary>
        /// Unit directions in bendSpace's XY plane that the third point can snap to;
        /// UpdateSnapDirectionVectors rebuilds them from snapAngle.
        /// </summary>
        private IwTArray<IwVector3d> snapDirectionVectors = new IwTArray<IwVector3d>();
        /// <summary>
        /// True when the third point was moved by a snap; Render then draws a dotted line from the
        /// base to it.
        /// </summary>
        private bool angleSnapCheck = false;
        /// <summary>
        /// Integer copy of the command's SnapAngleDeg; any fractional part is dropped by the cast.
        /// </summary>
        private int snapAngle;
        /// <summary>
        /// Set by CreateGizmos and cleared by DeleteGizmos. IsAnyGizmoSelected relies on it before
        /// touching either gizmo.
        /// </summary>
        private bool gizmosInit = false;
        private TransformGizmo arcPointGizmo { get; set; }
        private TransformGizmo basePointGizmo { get; set; }

        public VPGABendTransformCmdMode() : base() { }

        public override void SendCommand() {
            this.bendObject.Send();
        }

        /// <summary>
        /// Returns 0 or 1, taken from hasExecuted.
        /// </summary>
        public override int GetCommandExecuteCount() {
            return this.hasExecuted;
        }

        /// <summary>
        /// Handles property-grid edits on the command. Snap directions are rebuilt only when the
        /// snap angle changes; the command is then updated and the object revalidated and
        /// repainted.
        /// </summary>
        public void OnCommandPropChange(object sender, System.ComponentModel.PropertyChangedEventArgs propChangeArg) {
            BendSelectedCmd command = this.bendObject;
            if (this.snapAngle != this.bendObject.SnapAngleDeg) {
                this.snapAngle = (int)this.bendObject.SnapAngleDeg;
                this.UpdateSnapDirectionVectors();
            }
            command.Update();
            this.SubDObject.Invalidate(ValidationTypes.VnG | ValidationTypes.RenderingPasses);
            Teltazo.VPGATopLevelObjects.Global.RepaintAllViews();
        }

        /// <summary>
        /// Moves the live preview point. Before the first click it lies on a camera-facing plane
        /// through the object's placement origin, and afterwards on the stored pick plane. With
        /// three points present, the bend is re-sent on every move.
        /// </summary>
        public override void MouseMove(Object sender, IwMouseData mData) {
            IwSubObjectFilterType filter = IwSubObjectFilterType.IW_SO_FT_NONE;
            IwMouseData md = mData;
            IwSelectionType entityType = IwSelectionType.IW_ST_AUTOMATIC;
            IwSelectedPoint hitPoint = Selection.PickPoint(md.X, md.Y, filter, entityType, Teltazo.VPGATopLevelObjects.Global.ActiveViewport);
            IwVector3d cameraPoint = new IwVector3d();
            IwVector3d lineNormalVector = new IwVector3d();
            Global.ActiveViewport.CreateWorldSpaceRay64(md.X, md.Y, out cameraPoint, out lineNormalVector);
            double parameter;
            bool checker;
            // Without a base point there is no stored plane yet, so the ray is intersected with a
            // plane through the node origin whose normal opposes the ray.
            if (this.numPointsPicked == 0) {
                IwGeometryUtilities.LinePlaneIntersect(cameraPoint, lineNormalVector, this.SubDObject.NodePlacement.Origin, -lineNormalVector, out parameter, out checker);
            } else {
                IwGeometryUtilities.LinePlaneIntersect(cameraPoint, lineNormalVector, this.planePoint, this.planeNormal, out parameter, out checker);
            }
            // The world point is the ray origin plus the intersection parameter times the ray
            // direction.
            IwVector3d pickPoint = cameraPoint + (parameter * lineNormalVector);
            hitPoint.point = pickPoint;
            // Axis snapping for the second point applies only beyond 20 pixels (plus 1e-6) from
            // the base, so small moves near the base are not forced onto an axis.
            if (this.numPointsPicked == 1) {
                double onePixelDist = Global.ActiveViewport.GetOnePixelSizeInWorldSpace(pickPoint);
                // With a one-pixel size of 0.01, the cursor must be more than about 0.2 units from
                // the base point before an X or Y alignment is tried.
                if (hitPoint.point.DistanceBetween(this.SelectedPoints[0].point) > (1e-06 + (20 * onePixelDist))) {
                    //X axis snap
                    if ((hitPoint.screenX <= (this.SelectedPoints[0].screenX + 10)) && (hitPoint.screenX >= (this.SelectedPoints[0].screenX - 10))) {
                        hitPoint.screenX = this.SelectedPoints[0].screenX;
                        // Re-casts the ray through the aligned screen column and intersects it
                        // again, so the stored point matches the snapped screen position. The X
                        // test wins when both axes are within 10 pixels.
                        Global.ActiveViewport.CreateNodeSpaceRay(hitPoint.screenX, md.Y, this.SubDObject, out cameraPoint, out lineNormalVector);
                        IwGeometryUtilities.LinePlaneIntersect(cameraPoint, lineNormalVector, this.SubDObject.NodePlacement.Origin, -lineNormalVector, out parameter, out checker);
                        hitPoint.point = cameraPoint + (parameter * lineNormalVector);
                    }
                    //Y axis snap
                    else if ((hitPoint.screenY <= (this.SelectedPoints[0].screenY + 10)) && (hitPoint.screenY >= (this.SelectedPoints[0].screenY - 10))) {
                        hitPoint.screenY = this.SelectedPoints[0].screenY;
                        Global.ActiveViewport.CreateNodeSpaceRay(md.X, hitPoint.screenY, this.SubDObject, out cameraPoint, out lineNormalVector);
                        IwGeometryUtilities.LinePlaneIntersect(cameraPoint, lineNormalVector, this.SubDObject.NodePlacement.Origin, -lineNormalVector, out parameter, out checker);
                        hitPoint.point = cameraPoint + (parameter * lineNormalVector);
                    }
                    //allow user to dictate 
                    else {
                        hitPoint.point = pickPoint;
                    }
                }
            }
            // The last entry always follows the cursor. MouseDown appends one more entry, so the
            // previous preview stays fixed and the new last entry becomes the next preview.
            if (this.numPointsPicked < 3) {
                if (this.SelectedPoints.Size > 0) {
                    this.SelectedPoints.RemoveLast();
                }
                this.SelectedPoints.Add(hitPoint);
                //Add point to command when we get to 3 points
                if (this.SelectedPoints.Size == 3) {
                    // Angle snapping is applied only while the third point is still being placed;
                    // in phase 3 the gizmos handle it instead.
                    if (this.numPointsPicked == 2) {
                        this.ImplementSnapping(pickPoint);
                    }
                    IwTArray<IwVector3d> verticesInWorldSpace = new IwTArray<IwVector3d>();
                    foreach (IwSelectedPoint vertPoint in this.SelectedPoints) {
                        verticesInWorldSpace.Add(vertPoint.point);
                    }
                    this.bendObject.SetBend(verticesInWorldSpace);
                    if (this.hasExecuted == 0) {
                        this.bendObject.Send();
                        this.hasExecuted = 1;
                    } else {
                        this.SubDExec.Undo(VPGASubObjectCommands.CommandStack.StackChangeType.CST_REWIND_CURRENT_HISTORY);
                        this.bendObject.Send();
                    }
                    this.SubDExec.OnMeshModified(GeomOperationTypes.GOT_RAW_VERTEX_POSITION_CHANGE | GeomOperationTypes.GOT_TOPOLOGY_CHANGE);
                    this.SubDObject.Invalidate(ValidationTypes.VnG | ValidationTypes.RenderingPasses);
                }
            }
            //display the next step for the user
            if (this.numPointsPicked == 3) {
                // In phase 3 a gizmo hover ends the handler early, leaving lastMouseMove and the
                // views untouched.
                if (this.HitGizmoOnMove(md.X, md.Y)) {
                    return;
                }
            }
            this.lastMouseMove.Set(md.X, md.Y);
            Teltazo.VPGATopLevelObjects.Global.RepaintAllViews();
        }

        /// <summary>
        /// Advances the pick sequence; the work done depends on numPointsPicked before the click.
        /// Any gizmo interaction starts first, so a drag can begin on the same click.
        /// </summary>
        public override void MouseDown(Object sender, IwMouseData mData) {
            IwSelectionType entityType = IwSelectionType.IW_ST_AUTOMATIC;
            IwSubObjectFilterType filter = IwSubObjectFilterType.IW_SO_FT_VERTEX;
            IwMouseData md = mData;
            if (arcPointGizmo != null) {
                Global.OpenContext.GizmoObjContainer.OnBegin(md.X, md.Y);
            }
            if (this.numPointsPicked == 0) {
                this.numPointsPicked = this.numPointsPicked + 1;
                //Pick initial point
                IwSelectedPoint hitPoint;
                hitPoint = Selection.PickPoint(md.X, md.Y, filter, entityType, Global.ActiveViewport);
                IwVector3d cameraPoint = new IwVector3d();
                IwVector3d lineNormalVector = new IwVector3d();
                Global.ActiveViewport.CreateWorldSpaceRay64(md.X, md.Y, out cameraPoint, out lineNormalVector);
                double parameter;
                bool checker;
                // Same camera-facing plane as MouseMove uses before the first click, so the stored
                // point agrees with the preview that was shown.
                IwGeometryUtilities.LinePlaneIntersect(cameraPoint, lineNormalVector, this.SubDObject.NodePlacement.Origin, -lineNormalVector, out parameter, out checker);
                IwVector3d pickPoint = cameraPoint + (parameter * lineNormalVector);
                hitPoint.point = pickPoint;
                this.SelectedPoints.Add(hitPoint);
                // Fixes the plane for all later picks; the normal is the reversed view direction,
                // unitized.
                this.planePoint = pickPoint;
                this.planeNormal = -lineNormalVector;
                this.planeNormal.Unitize();
            } else if (this.numPointsPicked == 1) {
                //Define bendSpace
                IwVector3d baseVector = (this.SelectedPoints[1].point - this.SelectedPoints[0].point);
                baseVector.Unitize();
                IwVector3d crossVector = (this.planeNormal * baseVector);
                crossVector.Unitize();
                this.bendSpace = new IwAxis2Placement(this.planePoint, baseVector, crossVector);
                this.numPointsPicked = this.numPointsPicked + 1;
                //Pick second point in world space
                IwSelectedPoint hitPoint;
                hitPoint = Selection.PickPoint(md.X, md.Y, filter, entityType, Global.ActiveViewport);
                IwVector3d cameraPoint = new IwVector3d();
                IwVector3d lineNormalVector = new IwVector3d();
                Global.ActiveViewport.CreateWorldSpaceRay64(md.X, md.Y, out cameraPoint, out lineNormalVector);
                double parameter;
                bool checker;
                IwGeometryUtilities.LinePlaneIntersect(cameraPoint, lineNormalVector, this.planePoint, this.planeNormal, out parameter, out checker);
                IwVector3d pickPoint = cameraPoint + (parameter * lineNormalVector);
                hitPoint.point = pickPoint;
                // Appends a third entry, which the next MouseMove replaces with the live arc
                // point.
                this.SelectedPoints.Add(hitPoint);
            } else if (this.numPointsPicked == 2) {
                // CreateGizmos returns early unless three points exist, so at least one move must
                // have happened after the second click.
                this.CreateGizmos();
                this.numPointsPicked = this.numPointsPicked + 1;
            }
            Global.RepaintAllViews();
        }

        public override void MouseUp(Object sender, IwMouseData mData) {
            // Right-click resets the phase and accepts the mode; a left release only ends an
            // active gizmo drag.
            if (mData.RightButton) {
                this.numPointsPicked = 0;
                this.Accept();
                return;
            } else {
                if (Global.OpenContext.GizmoObjContainer.ActiveGizmo != null) {
                    Global.OpenContext.GizmoObjContainer.OnEnd();
                }
                return;
            }
        }

        /// <summary>
        /// Draws the help text, the picked points and the construction guides for the current
        /// phase. The one-pixel world size is taken at the centre of the object's local bounding
        /// box.
        /// </summary>
        public override void Render(Viewport viewport) {
            IwExtent3d bbox = ((IwObjectInWorld)this.SubDObject).LocalBoundingBox;
            IwVector3d point = bbox.Evaluate(0.5, 0.5, 0.5);
            this.dOnePixelDistance = Global.ActiveViewport.GetOnePixelSizeInWorldSpace(point);
            if (viewport == Global.ActiveViewport) {
                Viewport.DrawHelpStringsOnScreen(new string[] { "Right Click to Accept" }, 5, 30, Global.PlatformSettings.TextColor);
            }
            IwTArray<IwVector3d> verticesWorldPoints = new IwTArray<IwVector3d>();
            // Only the first two points go into verticesWorldPoints; they form the base line drawn
            // in phases 1 and 3.
            if (this.SelectedPoints.Size >= 1) {
                IwVector3d worldPoint = this.SubDObject.PointInWorldSpace(this.SelectedPoints[0].point);
                verticesWorldPoints.Add(worldPoint);
            }
            if (this.SelectedPoints.Size >= 2) {
                IwVector3d worldPoint = this.SubDObject.PointInWorldSpace(this.SelectedPoints[1].point);
                verticesWorldPoints.Add(worldPoint);
            }
            foreach (IwSelectedPoint wPoint in this.SelectedPoints) {
                GlobalFramework.UICallback.SetActiveViewportCursor(Cursors.Arrow);
                IwVector3d worldPoint = this.SubDObject.PointInWorldSpace(wPoint.point);
                IwPolyVertex polyVertex = wPoint.subObjectHit as IwPolyVertex;
                // In shaded modes a vertex hit on this same object is drawn at the vertex position
                // reported by GetSubDVertexPoint instead of at the picked point.
                if (polyVertex != null && (this.SubDObject.DisplayMode == DisplayMode.Shaded || this.SubDObject.DisplayMode == DisplayMode.ShadedWireframe)) {
                    // Partially valid topological selection.
                    if (this.SubDObject == wPoint.objectHit) {
                        IwVector3d crType = this.SubDObject.GetSubDVertexPoint(polyVertex.UniqueId);
                        worldPoint = this.SubDObject.PointInWorldSpace(crType);
                    }
                }
                viewport.DrawScreenSpacePoint(worldPoint, Global.PlatformSettings.VertexSizePixels + 1, SysColor.FromRgb(0, 0, 0), true);
            }
            // Draws the base line extended past both ends. For p0=(0,0,0) and p1=(1,0,0) the
            // endpoints are (-1,0,0) and (2,0,0), three times the picked length.
            if (this.numPointsPicked == 1) {
                IwVector3d newPoint1 = new IwVector3d();
                IwVector3d newPoint2 = new IwVector3d();
                newPoint1.x = verticesWorldPoints[0].x + (verticesWorldPoints[0].x - verticesWorldPoints[1].x);
                newPoint1.y = verticesWorldPoints[0].y + (verticesWorldPoints[0].y - verticesWorldPoints[1].y);
                newPoint1.z = verticesWorldPoints[0].z + (verticesWorldPoints[0].z - verticesWorldPoints[1].z);
                newPoint2.x = verticesWorldPoints[1].x + (verticesWorldPoints[1].x - verticesWorldPoints[0].x);
                newPoint2.y = verticesWorldPoints[1].y + (verticesWorldPoints[1].y - verticesWorldPoints[0].y);
                newPoint2.z = verticesWorldPoints[1].z + (verticesWorldPoints[1].z - verticesWorldPoints[0].z);
                IwTArray<IwVector3d> linePoints = new IwTArray<IwVector3d>();
                linePoints.Add(newPoint1);
                linePoints.Add(newPoint2);
                viewport.DrawScreenSpacePolyline(linePoints, 1.5d, Colors.Red, true);
            }
            if (this.numPointsPicked >= 2) {
                if (this.angleSnapCheck) {
                    double ds_m = 2 * this.dOnePixelDistance;
                    double ds_n = 3 * this.dOnePixelDistance;
                    double dSizeInPixels = Global.PlatformSettings.EdgeThicknessPixels + 1;
                    viewport.DrawDottedLine(SelectedPoints[0].point, SelectedPoints[2].point, ds_m, ds_n, dSizeInPixels, SysColor.FromRgb(255, 0, 0));
                }
                if (this.numPointsPicked == 2) {
                    Viewport.DrawStringOnScreen("Angle: " + this.bendObject.BendAngle, (int)this.lastMouseMove.x + 15, (int)this.lastMouseMove.y + 15, Global.PlatformSettings.TextColor);
                }
                if (this.numPointsPicked == 3) {
                    viewport.DrawScreenSpacePolyline(verticesWorldPoints, 1.5d, Colors.Red, true);
                }
                // The arc and extension line are skipped when the third point equals the second,
                // which ImplementSnapping forces when the arc point comes near the base.
                if (this.SelectedPoints[2].point.DistanceBetween(this.SelectedPoints[1].point) > 1e-12) {
                    //Tessellate Arc
                    IwTArray<IwVector3d> tessellatedPoints = new IwTArray<IwVector3d>();
                    this.bendObject.TessellateArc(tessellatedPoints);
                    viewport.DrawScreenSpacePolyline(tessellatedPoints, 1.5d, Colors.Red, true);
                    //Draw Extension Line
                    viewport.DrawScreenSpaceLine(this.bendObject.BendDeform.m_extendedLinePt, this.bendObject.BendDeform.m_extendedLineVector, 1.5d, Colors.Red, true);
                }
            }
        }

        public override void HideGizmos() {
            if (this.arcPointGizmo != null) {
                this.arcPointGizmo.IsVisible = false;
            }
            if (this.basePointGizmo != null) {
                this.basePointGizmo.IsVisible = false;
            }
        }

        public override void ShowGizmos() {
            if (this.arcPointGizmo != null) {
                this.arcPointGizmo.IsVisible = true;
            }
            if (this.basePointGizmo != null) {
                this.basePointGizmo.IsVisible = true;
            }
        }

        /// <summary>
        /// Disposes both gizmos and nulls them, so later Show, Hide or Create calls see no gizmos.
        /// Clearing gizmosInit keeps IsAnyGizmoSelected from reaching null gizmos.
        /// </summary>
        public override void DeleteGizmos() {
            if (this.arcPointGizmo != null) {
                this.arcPointGizmo.Dispose();
                this.arcPointGizmo = null;
            }
            if (this.basePointGizmo != null) {
                this.basePointGizmo.Dispose();
                this.basePointGizmo = null;
            }
            this.gizmosInit = false;
        }

        public override Boolean HasGizmos() {
            return true;
        }

        /// <summary>
        /// Creates the base gizmo at the bendSpace origin and the arc gizmo at the third point,
        /// both aligned to bendSpace's axes. A missing current selection marks the mode as failed
        /// to start.
        /// </summary>
        public override void CreateGizmos() {
            if (this.SelectedPoints.Size < 3) {
                return;
            }
            if (this.SubDExec.CurrentSelection == null) {
                this.ErrorStartingMode = true;
                return;
            }
            this.gizmosInit = true;
            basePointGizmo = new TransformGizmo(
                    "BasePointGizmo",
                    Global.OpenContext.GizmoObjContainer,
                    this.SubDObject,
                    UpdateBasePointGizmo,
                    null);
            // Scale, plane translate, centre translate and free transform are suppressed, leaving
            // only the remaining sub-gizmos for moving each point.
            basePointGizmo.ComponentSuppressionFlags =
                   TransformGizmo.SuppressSubGizmoFlags.Scale |
                   TransformGizmo.SuppressSubGizmoFlags.PlaneTranslate |
                   TransformGizmo.SuppressSubGizmoFlags.CenterTranslate |
                   TransformGizmo.SuppressSubGizmoFlags.FreeTransform;
            basePointGizmo.LocalPlacement = new IwAxis2Placement(bendSpace.Origin, bendSpace.XAxis, bendSpace.YAxis);

            IwAxis2Placement arcPointPlacement = new IwAxis2Placement(this.SelectedPoints[2].point, bendSpace.XAxis, bendSpace.YAxis);
            arcPointGizmo = new TransformGizmo(
                    "ArcPointGizmo",
                    Global.OpenContext.GizmoObjContainer,
                    this.SubDObject,
                    UpdateArcPointGizmo,
                    null);
            arcPointGizmo.ComponentSuppressionFlags =
                   TransformGizmo.SuppressSubGizmoFlags.Scale |
                   TransformGizmo.SuppressSubGizmoFlags.PlaneTranslate |
                   TransformGizmo.SuppressSubGizmoFlags.CenterTranslate |
                   TransformGizmo.SuppressSubGizmoFlags.FreeTransform;
            arcPointGizmo.LocalPlacement = arcPointPlacement;
        }

        /// <summary>
        /// Called while the arc gizmo is dragged. It snaps the gizmo origin, rebuilds and re-sends
        /// the bend, and then moves the gizmo onto the snapped point so it does not drift from the
        /// snapped result.
        /// </summary>
        public void UpdateArcPointGizmo(IwObjectInWorld node, TransformGizmo gizmo, Boolean executeTrans) {
            if (this.SubDExec.CurrentSelection == null) {
                return;
            }
            this.ImplementSnapping(gizmo.LocalPlacement.Origin);
            IwTArray<IwVector3d> verticesInWorldSpace = new IwTArray<IwVector3d>();
            foreach (IwSelectedPoint vertPoint in this.SelectedPoints) {
                verticesInWorldSpace.Add(vertPoint.point);
            }
            this.bendObject.SetBend(verticesInWorldSpace);
            if (this.hasExecuted == 0) {
                this.bendObject.Send();
                this.hasExecuted = 1;
            } else {
                this.SubDExec.Undo(VPGASubObjectCommands.CommandStack.StackChangeType.CST_REWIND_CURRENT_HISTORY);
                bendObject.Send();
            }
            SnapGizmoPlacements();
            this.SubDExec.OnMeshModified(GeomOperationTypes.GOT_RAW_VERTEX_POSITION_CHANGE | GeomOperationTypes.GOT_TOPOLOGY_CHANGE);
            this.SubDObject.Invalidate(ValidationTypes.VnG | ValidationTypes.RenderingPasses);
        }

        /// <summary>
        /// Moves the whole construction with the base gizmo. The offsets of the second and third
        /// points from the base are kept. Example: p0=(0,0,0), p1=(2,0,0), and the gizmo moves to
        /// (1,1,0), giving p1=(3,1,0).
        /// </summary>
        public void UpdateBasePointGizmo(IwObjectInWorld node, TransformGizmo gizmo, Boolean executeTrans) {
            if (SubDExec.CurrentSelection == null) {
                return;
            }
            IwVector3d vector = SelectedPoints[1].point - SelectedPoints[0].point;
            IwVector3d vector2 = SelectedPoints[2].point - SelectedPoints[0].point;
            // The frame's origin must follow the base, or later snapping would be measured from
            // the old location.
            this.bendSpace.Origin = gizmo.LocalPlacement.Origin;
            SelectedPoints[0].point = gizmo.LocalPlacement.Origin;
            SelectedPoints[1].point = SelectedPoints[0].point + vector;
            SelectedPoints[2].point = SelectedPoints[0].point + vector2;
            IwTArray<IwVector3d> verticesInWorldSpace = new IwTArray<IwVector3d>();
            foreach (IwSelectedPoint vertPoint in SelectedPoints) {
                verticesInWorldSpace.Add(vertPoint.point);
            }
            this.bendObject.SetBend(verticesInWorldSpace);
            if (this.hasExecuted == 0) {
                this.bendObject.Send();
                this.hasExecuted = 1;
            } else {
                this.SubDExec.Undo(VPGASubObjectCommands.CommandStack.StackChangeType.CST_REWIND_CURRENT_HISTORY);
               bendObject.Send();
            }
            SnapGizmoPlacements();
            this.SubDExec.OnMeshModified(GeomOperationTypes.GOT_RAW_VERTEX_POSITION_CHANGE | GeomOperationTypes.GOT_TOPOLOGY_CHANGE);
            this.SubDObject.Invalidate(ValidationTypes.VnG | ValidationTypes.RenderingPasses);
        }

        public override void SnapGizmoPlacements() {
            this.SnapArcPntGizmoPlacementToSelection();
        }

        /// <summary>
        /// Resets the arc gizmo to the third point with bendSpace's axes; this requires
        /// CreateGizmos to have run.
        /// </summary>
        public void SnapArcPntGizmoPlacementToSelection() {
            this.arcPointGizmo.LocalPlacement = new IwAxis2Placement(this.SelectedPoints[2].point, this.bendSpace.XAxis, this.bendSpace.YAxis);
        }

        public void UpdateSnapDirectionVectors() {
            if (this.snapDirectionVectors.Size > 0) {
                this.snapDirectionVectors.Clear();
            }
            // Steps are half the snap angle, so a 30 degree snap yields directions at ±15, ±30 and
            // so on up to ±90 degrees.
            double angleInRadians = IwMath.DegreesToRadians(this.snapAngle / 2d);
            // Number of snap directions before halving; with the default integer division a 30
            // degree snap gives 180/30*2 = 12, so the loop below runs 6 times. A snap angle of
            // zero leaves no snap directions, and an angle that does not divide 180 loses its remainder.
            if (this.snapAngle == 0) {
                return;
            }
            int moduloCheck = 180 / this.snapAngle * 2;
            for (int i = 1; i <= (moduloCheck / 2); i++) {
                this.snapDirectionVectors.Add(new IwVector3d((Math.Cos(i * angleInRadians)), Math.Sin(i * angleInRadians), 0));
                this.snapDirectionVectors.Add(new IwVector3d((Math.Cos(-i * angleInRadians)), Math.Sin(-i * angleInRadians), 0));
            }
        }

        /// <summary>
        /// Finds the snap direction whose line through the local origin passes closest to the
        /// point, and returns that closest point converted back to world space. It reports success
        /// only within 20 pixels; minPoint is still filled on failure.
        /// </summary>
        public bool FindSnapPoint(IwVector3d bendSpacePnt, double pixelDist, out IwVector3d minPoint) {
            double minDist = Double.MaxValue;
            IwVector3d minDirVec = IwVector3d.Zero;
            minPoint = IwVector3d.Zero;
            // Example: a pixel size of 0.005 gives a tolerance of 0.1 world units.
            double tol = 20 * pixelDist;
            double distance;
            foreach (IwVector3d snapDirVec in snapDirectionVectors) {
                IwGeometryUtilities.LinePointDistance(IwVector3d.Zero, snapDirVec, bendSpacePnt, out distance);
                if (distance < minDist) {
                    minDist = distance;
                    double parameter;
                    IwGeometryUtilities.LineClosestPoint(IwVector3d.Zero, snapDirVec, bendSpacePnt, out parameter);
                    minDirVec = parameter * snapDirVec;
                    minPoint = this.bendSpace.TransformPoint(minDirVec);
                }
            }
            if (minDist < tol) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// When the base-to-arc direction is 90 degrees or more from the base line, the point is
        /// projected onto bendSpace's Y axis. It reads SelectedPoints[2], so it sees the result of
        /// any angle snap just made.
        /// </summary>
        public bool SnapTo180Line(IwVector3d bendSpacePnt, out IwVector3d snapPoint) {
            //Find line segment from base to current point and base/midpoint to midpoint
            IwVector3d baseLineVec = this.SelectedPoints[1].point - this.SelectedPoints[0].point;
            IwVector3d crvNormalVec = this.SelectedPoints[2].point - this.SelectedPoints[0].point;
            double angleBetween = baseLineVec.AngleBetweenInDegrees(crvNormalVec);
            snapPoint = IwVector3d.Zero;
            if (angleBetween >= 90) {
                double parameter;
                IwGeometryUtilities.LineClosestPoint(IwVector3d.Zero, IwVector3d.UnitY, bendSpacePnt, out parameter);
                IwVector3d closePoint = parameter * IwVector3d.UnitY;
                snapPoint = this.bendSpace.TransformPoint(closePoint);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sets the third point in three steps: a direction snap or the raw point, then the Y-axis
        /// clamp, then a collapse onto the second point. The order matters because each step
        /// overrides the one before.
        /// </summary>
        public void ImplementSnapping(IwVector3d point) {
            // Snap tests work in bendSpace coordinates, where the snap directions and the Y axis
            // are defined.
            IwVector3d localPlanePoint = this.bendSpace.InvertPoint3d(point);
            IwVector3d snapPoint;
            double dist = Global.ActiveViewport.GetOnePixelSizeInWorldSpace(point);
            if (FindSnapPoint(localPlanePoint, dist, out snapPoint) == true) {
                this.SelectedPoints[2].point = snapPoint;
                this.angleSnapCheck = true;
            } else {
                this.angleSnapCheck = false;
                this.SelectedPoints[2].point = point;
            }
            if (SnapTo180Line(localPlanePoint, out snapPoint) == true) {
                this.SelectedPoints[2].point = snapPoint;
                this.angleSnapCheck = true;
            }
            // Within 60 pixels of the base, the arc point collapses onto the second point. For
            // example, a pixel size of 0.01 gives a radius of 0.6, and Render then hides the arc.
            if (this.SelectedPoints[0].point.DistanceBetween(this.SelectedPoints[2].point) <= 60 * dist) {
                this.SelectedPoints[2].point = this.SelectedPoints[1].point;
            }
        }

        /// <summary>
        /// Resets the phase and send flag and starts from an empty point list. A new command is
        /// created and subscribed to only when none is passed in.
        /// </summary>
        public override void BeginMode(AbstractSubObjectCommand workingCommand) {
            this.numPointsPicked = 0;
            this.hasExecuted = 0;
            if (workingCommand == null) {
                this.bendObject = new BendSelectedCmd(this.SubDExec);
                this.bendObject.PropertyChanged += OnCommandPropChange;
                this.snapAngle = (int)this.bendObject.SnapAngleDeg;
                workingCommand = this.bendObject;
            }
            this.SelectedPoints.ReSet();
            Global.RepaintAllViews();
            this.UpdateSnapDirectionVectors();
            base.BeginMode(bendObject);
            // The flag is cleared again after base.BeginMode, so the first preview sends without a
            // prior undo.
            this.hasExecuted = 0;
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Makes the gizmos visible again and shows the bend command in the property grid.
        /// </summary>
        public override void RestartMode() {
            this.ShowGizmos();
            GlobalFramework.UICallback.SetPropertyGridObject(this.bendObject);
        }

        /// <summary>
        /// Runs the base mode's shutdown first, then drops the gizmos and the picks, and gives the
        /// property grid back to the SubD object.
        /// </summary>
        public override void EndMode(Boolean cancelCommand = false) {
            base.EndMode(cancelCommand);
            this.DeleteGizmos();
            this.SelectedPoints.Clear();
            this.numPointsPicked = 0;
            this.hasExecuted = 0;
            GlobalFramework.UICallback.SetPropertyGridObject(this.SubDObject);
        }

        public override String ToString() {
            return "Bend Command Mode";
        }

        /// <summary>
        /// Both gizmos are queried only when gizmosInit is set, since the gizmos exist only between
        /// CreateGizmos and DeleteGizmos.
        /// </summary>
        public override Boolean IsAnyGizmoSelected() {
            if (this.gizmosInit == true) {
                if (this.arcPointGizmo.AnythingSelected() || this.basePointGizmo.AnythingSelected()) {
                    return true;
                }
            }
            return false;
        }
    }
}
