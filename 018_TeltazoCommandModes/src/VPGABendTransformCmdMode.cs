/*
 * Runs an interactive three-point bend of a SubD object: clicks and cursor moves place points on a
 * plane facing the view, and each change of the points is fed to a BendSelectedCmd. The first
 * click fixes the working plane through the node origin. The second click fixes a bend frame whose
 * x axis runs from point 0 to point 1. Cursor moves then drive point 2, which ImplementSnapping
 * pulls onto angle directions, the frame's y axis or back onto point 1. The third click creates
 * two move-only gizmos whose callbacks keep editing the same points and command; numPointsPicked
 * orders these stages and hasExecutedCount decides between Send and an in-place update.
 */
using System;
using System.ComponentModel;
using Avalonia.Media;
using Teltazo.OpenGL;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.CommandModes
{
    /// <summary>
    /// SelectedPoints holds the points in pick order, and much of the code indexes entries 0, 1 and
    /// 2 directly, so it relies on the counts that the click stages guarantee.
    /// </summary>
    public class VPGABendTransformCmdMode : VPGASubDPointCollectionCmdMode
    {
        public VPGABendTransformCmdMode()
        {
        }

        /// <summary>
        /// Stage counter from 0 to 3, raised only in MouseDown and reset on right-click accept,
        /// EndMode and BeginMode; Render and MouseMove branch on it.
        /// </summary>
        private int numPointsPicked = 0;

        /// <summary>
        /// Zero means the bend command has not been sent yet; the first bend update Sends it and
        /// sets 1, and later updates only refresh it and count up.
        /// </summary>
        private int hasExecutedCount = 0;

        /// <summary>
        /// Point and unit normal of the working plane, both set on the first click; every later
        /// point is found by intersecting the cursor ray with this plane, which keeps all points
        /// coplanar.
        /// </summary>
        private IwVector3d planePoint;

        private IwVector3d planeNormal;

        /// <summary>
        /// Frame built on the second click with its origin at planePoint and its x axis toward
        /// point 1; snapping works in its local coordinates.
        /// </summary>
        private IwAxis2Placement bendSpace;

        /// <summary>
        /// True when point 2 was pulled onto a snap line; Render then draws a dotted line from
        /// point 0 to point 2.
        /// </summary>
        private bool angleSnapCheck = false;

        /// <summary>
        /// Snap step in whole degrees, copied from the command's SnapAngleDeg and truncated to an
        /// int.
        /// </summary>
        private int snapAngle;

        public BendSelectedCmd bendSelectedCmd { get; set; }

        /// <summary>
        /// Always reports success, whatever Send does.
        /// </summary>
        public override IwStatus SendPointCollectionCommand()
        {
            bendSelectedCmd.Send();
            return IwStatus.IW_SUCCESS;
        }

        /// <summary>
        /// Returns how many bend updates have run since the mode began or was last reset, not a
        /// count of separate commands.
        /// </summary>
        public override int GetCommandExecuteCount()
        {
            return hasExecutedCount;
        }

        /// <summary>
        /// Rebuilds the snap lines as unit vectors in the bend frame's XY plane, at plus and minus
        /// multiples of half the snap angle.
        /// </summary>
        public void UpdateSnapDirectionVectors()
        {
            if (snapDirectionVectors.Size > 0)
                snapDirectionVectors.Clear();
            // A snap angle of zero leaves no snap directions.
            if (snapAngle == 0)
                return;
            // Half the snap angle per step: with snapAngle 30 the step is 15 degrees.
            double radians = IwMath.DegreesToRadians(snapAngle / 2.0);
            // Integer division: 30 gives 180 / 30 * 2 = 12, so the loop runs 6 times and adds 12
            // vectors at ±15, ±30 … ±90 degrees; 7 gives 25 * 2 = 50 and steps of 3.5 degrees up
            // to ±87.5.
            int directionCount = 180 / this.snapAngle * 2;
            for (int index = 1; index <= directionCount / 2; ++index)
            {
                this.snapDirectionVectors.Add(new IwVector3d(Math.Cos(index * radians), Math.Sin(index * radians), 0.0));
                this.snapDirectionVectors.Add(new IwVector3d(Math.Cos(-(double) index * radians), Math.Sin(-(double) index * radians), 0.0));
            }
        }

        /// <summary>
        /// Finds the snap line through the bend-frame origin that lies closest to bendSpacePnt and
        /// returns in minPoint the world-space projection onto that line, with true only when it is
        /// within 20 pixels.
        /// </summary>
        public bool FindSnapPoint(IwVector3d bendSpacePnt, double pixelDist, out IwVector3d minPoint)
        {
            // Starts near double.MaxValue so the first line always wins; with no snap lines the
            // method returns false and minPoint stays zero.
            double minDistance = 1.7976931348623158E+307;
            minPoint = IwVector3d.Zero;
            // pixelDist is the world size of one screen pixel, so the tolerance stays 20 pixels at
            // any zoom.
            double snapTolerance = 20.0 * pixelDist;
            double distance = 0.0;
            foreach (IwVector3d snapDirectionVector in this.snapDirectionVectors)
            {
                IwGeometryUtilities.LinePointDistance(IwVector3d.Zero, snapDirectionVector, bendSpacePnt, out distance);
                if (distance < minDistance)
                {
                    minDistance = distance;
                    // The projection is computed only for the current nearest line, so minPoint
                    // always belongs to the line with the smallest distance.
                    IwGeometryUtilities.LineClosestPoint(IwVector3d.Zero, snapDirectionVector, bendSpacePnt, out double parameter);
                    IwVector3d bendSpacePoint = parameter * snapDirectionVector;
                    minPoint = this.bendSpace.TransformPoint(bendSpacePoint);
                }
            }
            // minPoint is set even when this returns false, so callers must check the result
            // before using it.
            return minDistance < snapTolerance;
        }

        /// <summary>
        /// When the angle at point 0 between point 1 and point 2 is 90 degrees or more, projects
        /// bendSpacePnt onto the bend frame's y axis and returns that point in world space.
        /// </summary>
        public bool SnapTo180Line(IwVector3d bendSpacePnt, out IwVector3d snapPoint)
        {
            IwVector3d closestPointOnObject1 = this.SelectedPoints[1].ClosestPointOnObject;
            IwVector3d closestPointOnObject2 = this.SelectedPoints[0].ClosestPointOnObject;
            // Both vectors start at point 0, so the angle measures how far point 2 has swung away
            // from the direction of point 1.
            IwVector3d v1 = closestPointOnObject1 - closestPointOnObject2;
            closestPointOnObject1 = this.SelectedPoints[2].ClosestPointOnObject;
            closestPointOnObject2 = this.SelectedPoints[0].ClosestPointOnObject;
            IwVector3d v2 = closestPointOnObject1 - closestPointOnObject2;
            double angle = v1.AngleBetweenInDegrees(v2);
            snapPoint = IwVector3d.Zero;
            // The negated test also returns false if the angle comes back as NaN.
            if (!(angle >= 90.0))
                return false;
            // The y axis is the line through point 0 at right angles to the 0–1 direction within
            // the plane, so past 90 degrees point 2 sticks to it.
            IwGeometryUtilities.LineClosestPoint(IwVector3d.Zero, IwVector3d.UnitY, bendSpacePnt, out double parameter);
            IwVector3d bendSpacePoint = parameter * IwVector3d.UnitY;
            snapPoint = this.bendSpace.TransformPoint(bendSpacePoint);
            return true;
        }

        /// <summary>
        /// Sets point 2 from a world point in three passes, each able to override the last:
        /// angle-line snap or the raw point, then the y-axis snap, then a collapse onto point 1.
        /// </summary>
        public void ImplementSnapping(IwVector3d point)
        {
            // Both snap tests work in bend-frame coordinates, so the point is moved into that
            // frame first.
            IwVector3d submittedPoint = bendSpace.InvertPoint3d(point);
            if (FindSnapPoint(submittedPoint, Global.ActiveViewport.GetOnePixelSizeInWorldSpace(point), out IwVector3d snapPoint))
            {
                SelectedPoints[2].ClosestPointOnObject = snapPoint;
                angleSnapCheck = true;
            }
            else
            {
                angleSnapCheck = false;
                SelectedPoints[2].ClosestPointOnObject = point;
            }
            // Runs after point 2 is set above, so the angle test uses the point that was already
            // angle-snapped.
            if (SnapTo180Line(submittedPoint, out snapPoint))
            {
                SelectedPoints[2].ClosestPointOnObject = snapPoint;
                angleSnapCheck = true;
            }

            // Within 60 pixels of point 0, point 2 is put on point 1; Render then skips the arc,
            // since it draws it only when points 1 and 2 differ by more than 1e-12.
            if (SelectedPoints[0].ClosestPointOnObject.DistanceBetween(SelectedPoints[2].ClosestPointOnObject) <= 60.0 * Global.ActiveViewport.GetOnePixelSizeInWorldSpace(point))
                SelectedPoints[2].ClosestPointOnObject = SelectedPoints[1].ClosestPointOnObject;
        }

        /// <summary>
        /// Draws the picked points and, by stage, the guide line, the snap line, the angle text and
        /// the bend arc.
        /// </summary>
        public override void Render(Viewport viewport)
        {
            IwExtent3d localBoundingBox = this.SubDObject.LocalBoundingBox;
            // The pixel size is sampled at the centre of the object's local bounding box, and the
            // dotted line spacing below is scaled from it.
            dOnePixelDistance = Global.ActiveViewport.GetOnePixelSizeInWorldSpace(localBoundingBox.Evaluate(0.5, 0.5, 0.5));
            if (viewport == Global.ActiveViewport)
                Viewport.DrawHelpStringsOnScreen(new string[1]
                {
                    "Right Click to Accept"
                }, 5, 30, Global.PlatformSettings.TextColor);
            IwTArray<IwVector3d> directionPnts = new IwTArray<IwVector3d>();
            // directionPnts collects points 0 and 1 in world space for the guide line and the
            // stage 3 segment.
            if (this.SelectedPoints.Size >= 1)
            {
                IwVector3d pnt1 = SubDObject.PointInWorldSpace(SelectedPoints[0].ClosestPointOnObject);
                directionPnts.Add(pnt1);
            }
            if (this.SelectedPoints.Size >= 2)
            {
                IwVector3d pnt1 = this.SubDObject.PointInWorldSpace(this.SelectedPoints[1].ClosestPointOnObject);
                directionPnts.Add(pnt1);
            }
            foreach (IwSelectedPoint selectedPoint in this.SelectedPoints)
            {
                GlobalCore.UICallback.SetActiveViewportCursor(Cursors.Arrow);
                IwVector3d pnt1 = this.SubDObject.PointInWorldSpace(selectedPoint.ClosestPointOnObject);
                IwPolyVertex subObjectHit = selectedPoint.SubObjectHit as IwPolyVertex;
                // When a cage vertex of this same object was hit, the dot is drawn at the vertex
                // position instead of at the picked point.
                if (subObjectHit != null && (this.SubDObject.DisplayMode == SubDDisplayMode.SubDCage || this.SubDObject.DisplayMode == SubDDisplayMode.SubDCage) && this.SubDObject == selectedPoint.ObjectHit)
                {
                    IwVector3d wVert = this.SubDObject.GetSubDVertexPoint(subObjectHit.UniqueId);
                    pnt1 = this.SubDObject.PointInWorldSpace(wVert);
                }
                viewport.DrawScreenSpacePoint(pnt1, Global.PlatformSettings.VertexSizePixels + 1.0, ConvertColors.IwColorFromWMColor(Colors.Black), true);
            }
            // Stage 1 draws a line through points 0 and 1 stretched by their distance past each
            // end: with d0 = (0,0,0) and d1 = (1,0,0) it runs from (-1,0,0) to (2,0,0).
            if (this.numPointsPicked == 1)
            {
                IwVector3d p1 = default(IwVector3d);
                IwVector3d p2 = default(IwVector3d);
                p1.x = directionPnts[0].x + (directionPnts[0].x - directionPnts[1].x);
                p1.y = directionPnts[0].y + (directionPnts[0].y - directionPnts[1].y);
                p1.z = directionPnts[0].z + (directionPnts[0].z - directionPnts[1].z);
                p2.x = directionPnts[1].x + (directionPnts[1].x - directionPnts[0].x);
                p2.y = directionPnts[1].y + (directionPnts[1].y - directionPnts[0].y);
                p2.z = directionPnts[1].z + (directionPnts[1].z - directionPnts[0].z);
                IwTArray<IwVector3d> iwPoints = new IwTArray<IwVector3d>();
                iwPoints.Add(p1);
                iwPoints.Add(p2);
                viewport.DrawScreenSpacePolyline(iwPoints, 1.5, ConvertColors.IwColorFromWMColor(Colors.Red), true);
            }
            // From stage 2 on there are three selected points, so index 2 is valid here.
            if (this.numPointsPicked >= 2)
            {
                if (this.angleSnapCheck)
                {
                    double lineSpacingPixels = 2.0 * dOnePixelDistance;
                    double somethingWorldSpace = 3.0 * dOnePixelDistance;
                    double thicknessPixels = Global.PlatformSettings.EdgeThicknessPixels + 1.0;
                    // The dotted line is drawn from point 0 to point 2 only while point 2 is
                    // snapped.
                    viewport.DrawDottedLine(this.SelectedPoints[0].ClosestPointOnObject, this.SelectedPoints[2].ClosestPointOnObject, lineSpacingPixels, somethingWorldSpace, thicknessPixels, ConvertColors.IwColorFromWMColor(Colors.Red));
                }
                if (this.numPointsPicked == 2)
                    Viewport.DrawStringOnScreen("Angle: " + bendSelectedCmd.BendAngle, (int) this.LastMouseMove.x + 15, (int) this.LastMouseMove.y + 15, Global.PlatformSettings.TextColor, 16);
                if (this.numPointsPicked == 3)
                    viewport.DrawScreenSpacePolyline(directionPnts, 1.5, ConvertColors.IwColorFromWMColor(Colors.Red), true);
                // The arc and the extended line come from the command's bend state, set by the
                // last SetBend call.
                if (this.SelectedPoints[2].ClosestPointOnObject.DistanceBetween(this.SelectedPoints[1].ClosestPointOnObject) > 1E-12)
                {
                    IwTArray<IwVector3d> arcPoints = new IwTArray<IwVector3d>();
                    this.bendSelectedCmd.TessellateArc(arcPoints);
                    viewport.DrawScreenSpacePolyline(arcPoints, 1.5, ConvertColors.IwColorFromWMColor(Colors.Red), true);
                    viewport.DrawScreenSpaceLine(this.bendSelectedCmd.BendDeform.m_extendedLinePt, this.bendSelectedCmd.BendDeform.m_extendedLineVector, 1.5, ConvertColors.IwColorFromWMColor(Colors.Red), true);
                }
            }
        }

        /// <summary>
        /// Tracks the cursor: it moves the last picked point on the working plane and, once three
        /// points exist, re-runs the bend; repainting is held off until the finally block.
        /// </summary>
        public override void MouseMove(object sender, IwMouseData mData)
        {
            PickingExecutive.Instance.PerformPickingAt(mData.X, mData.Y);
            IwVector3d origin = default(IwVector3d);
            IwVector3d dir = default(IwVector3d);
            try
            {
                // Turned off again in finally, so an early return or an exception still restores
                // repainting and repaints once.
                GlobalCore.RepaintAllViewsDisabled = true;
                IwSubObjectFilterType filterType = IwSubObjectFilterType.None;
                IwMouseData iwMouseData = mData;
                int x = iwMouseData.X;
                iwMouseData = mData;
                int y = iwMouseData.Y;
                IwSelectionType selectionType = IwSelectionType.ExistingObjects;
                IwSelectedPoint selectedPoint = Selection.PickPoint(x, y, filterType, selectionType, Global.ActiveViewport);
                Global.ActiveViewport.CreateWorldSpaceRay64(mData.X, mData.Y, out origin, out dir);
                double parameter;
                bool paraLineOut;
                // Before the first click the plane passes through the node origin and faces the
                // camera, since its normal is the reversed ray direction; afterwards the stored
                // plane is used.
                if (numPointsPicked == 0)
                    IwGeometryUtilities.LinePlaneIntersect(origin, dir, SubDObject.NodePlacement.Origin, -dir, out parameter, out paraLineOut);
                else
                    IwGeometryUtilities.LinePlaneIntersect(origin, dir, planePoint, planeNormal, out parameter, out paraLineOut);
                IwVector3d p2 = origin + parameter * dir;
                selectedPoint.ClosestPointOnObject = p2;
                // Stage 1 adds axis locking: more than 20 pixels from point 0, a cursor within 10
                // screen pixels of point 0's screen X or Y is moved onto that column or row.
                if (numPointsPicked == 1)
                {
                    double pixelSize = Global.ActiveViewport.GetOnePixelSizeInWorldSpace(p2);
                    if (selectedPoint.ClosestPointOnObject.DistanceBetween(SelectedPoints[0].ClosestPointOnObject) > 1E-06 + 20.0 * pixelSize)
                    {
                        // The X test wins when both apply; the ray is recast through the locked
                        // screen position in node space and hit against the camera-facing plane
                        // through the node origin.
                        if (selectedPoint.ScreenX <= (SelectedPoints[0].ScreenX + 10) && selectedPoint.ScreenX >= (SelectedPoints[0].ScreenX - 10))
                        {
                            selectedPoint.ScreenX = SelectedPoints[0].ScreenX;
                            Global.ActiveViewport.CreateNodeSpaceRay(selectedPoint.ScreenX, iwMouseData.Y, SubDObject, out origin, out dir);
                            IwGeometryUtilities.LinePlaneIntersect(origin, dir, SubDObject.NodePlacement.Origin, -dir, out parameter, out paraLineOut);
                            selectedPoint.ClosestPointOnObject = origin + parameter * dir;
                        }
                        else if (selectedPoint.ScreenY <= (SelectedPoints[0].ScreenY + 10) && selectedPoint.ScreenY >= (SelectedPoints[0].ScreenY - 10))
                        {
                            selectedPoint.ScreenY = SelectedPoints[0].ScreenY;
                            Global.ActiveViewport.CreateNodeSpaceRay(iwMouseData.X, selectedPoint.ScreenY, SubDObject, out origin, out dir);
                            IwGeometryUtilities.LinePlaneIntersect(origin, dir, SubDObject.NodePlacement.Origin, -dir, out parameter, out paraLineOut);
                            selectedPoint.ClosestPointOnObject = origin + parameter * dir;
                        }
                        else
                        {
                            selectedPoint.ClosestPointOnObject = p2;
                        }
                    }
                }
                // From stage 3 on the points are left to the gizmos, and the cursor no longer
                // moves them.
                if (numPointsPicked < 3)
                {
                    // The last entry always follows the cursor: it is removed and a fresh pick
                    // appended, while MouseDown appends a new entry to be replaced next.
                    if (this.SelectedPoints.Size > 0)
                        this.SelectedPoints.RemoveLast();
                    this.SelectedPoints.Add(selectedPoint);

                    // Three entries exist only after the second click, so the bend is recomputed
                    // only in stage 2 here.
                    if (this.SelectedPoints.Size == 3)
                    {
                        if (numPointsPicked == 2)
                        {
                            ImplementSnapping(p2);
                        }
                        IwTArray<IwVector3d> combinedPoints = new IwTArray<IwVector3d>();
                        foreach (IwSelectedPoint item in SelectedPoints)
                            combinedPoints.Add(item.ClosestPointOnObject);
                        this.bendSelectedCmd.SetBend(combinedPoints);
                        // Same send-or-update step as in the gizmo callbacks: the first update
                        // Sends the command, later ones refresh it.
                        if (this.hasExecutedCount == 0)
                        {
                            bendSelectedCmd.Send();
                            hasExecutedCount = 1;
                        }
                        else
                        {
                            bendSelectedCmd.UpdateCommandIfInvalid();
                            hasExecutedCount++;
                        }
                        SubDExec.OnMeshModified(GeomOperationTypes.Geometry | GeomOperationTypes.GraphicalChangeOnly);
                        SubDObject.Invalidate(ValidationTypes.All);
                    }
                }
                // While hovering a gizmo in stage 3, LastMouseMove is not updated; the finally
                // block still repaints.
                if (numPointsPicked == 3 && (HitGizmoOnMove(mData.X, mData.Y)))
                    return;
                this.LastMouseMove = new IwVector2d(mData.X, mData.Y);
            }
            finally
            {
                GlobalCore.RepaintAllViewsDisabled = false;
                Global.RepaintAllViews();
            }
        }

        /// <summary>
        /// Advances the stage on each left or right press: the first click fixes the plane, the
        /// second fixes the bend frame and adds point 2, the third creates the gizmos.
        /// </summary>
        public override void MouseDown(object sender, IwMouseData mData)
        {
            IwSelectionType selectionType = IwSelectionType.ExistingObjects;
            IwSubObjectFilterType filterType = IwSubObjectFilterType.AllSubObjectTypes;
            IwMouseData iwMouseData = mData;
            // Once the gizmos exist, every press is passed to the gizmo container as the possible
            // start of a drag.
            if (arcPointGizmo != null)
            {
                Global.OpenContext.GizmoObjContainer.OnBegin(iwMouseData.X, iwMouseData.Y);
            }
            if (this.numPointsPicked == 0)
            {
                ++this.numPointsPicked;
                IwSelectedPoint selectedPoint = Selection.PickPoint(iwMouseData.X, iwMouseData.Y, filterType, selectionType, Global.ActiveViewport);
                IwVector3d origin = default(IwVector3d);
                IwVector3d dir = default(IwVector3d);
                Global.ActiveViewport.CreateWorldSpaceRay64(iwMouseData.X, iwMouseData.Y, out origin, out dir);
                // Same camera-facing plane through the node origin that MouseMove uses before the
                // first click.
                IwGeometryUtilities.LinePlaneIntersect(origin, dir, this.SubDObject.NodePlacement.Origin, -dir, out double parameter, out bool _);
                IwVector3d p = origin + parameter * dir;
                selectedPoint.ClosestPointOnObject = p;
                this.SelectedPoints.Add(selectedPoint);
                this.planePoint = p;
                // The reversed and unitized ray direction becomes the plane normal for every later
                // pick.
                this.planeNormal = -dir;
                this.planeNormal.Unitize();
            }
            else if (this.numPointsPicked == 1)
            {
                // The bend frame is built before point 2 is added, from points 0 and 1 as last
                // placed by MouseMove.
                IwVector3d xAxis = SelectedPoints[1].ClosestPointOnObject - SelectedPoints[0].ClosestPointOnObject;
                xAxis.Unitize();
                // The product of the plane normal and the x axis, unitized, becomes the frame's y
                // axis.
                IwVector3d yAxis = planeNormal * xAxis;
                yAxis.Unitize();
                bendSpace = new IwAxis2Placement(planePoint, xAxis, yAxis);
                ++this.numPointsPicked;
                IwSelectedPoint selectedPoint = Selection.PickPoint(mData.X, mData.Y, filterType, selectionType, Global.ActiveViewport);
                IwVector3d origin = default(IwVector3d);
                IwVector3d dir = default(IwVector3d);
                Global.ActiveViewport.CreateWorldSpaceRay64(mData.X, mData.Y, out origin, out dir);
                IwGeometryUtilities.LinePlaneIntersect(origin, dir, this.planePoint, this.planeNormal, out double parameter, out bool _);
                IwVector3d p2 = origin + parameter * dir;
                selectedPoint.ClosestPointOnObject = p2;
                this.SelectedPoints.Add(selectedPoint);
            }
            else if (this.numPointsPicked == 2)
            {
                // CreateGizmos returns without effect if fewer than three points exist.
                CreateGizmos();
                ++this.numPointsPicked;
            }
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Right-button release resets the stage and accepts the command; any other release ends an
        /// active gizmo drag.
        /// </summary>
        public override void MouseUp(object sender, IwMouseData mData)
        {
            if (mData.RightButton)
            {
                numPointsPicked = 0;
                Accept();
                return;
            }
            if (Global.OpenContext.GizmoObjContainer.ActiveGizmo != null)
            {
                Global.OpenContext.GizmoObjContainer.OnEnd();
            }
        }
        /// <summary>
        /// Runs when a property of the bend command changes: refreshes the snap lines if the snap
        /// angle moved, then reapplies the command and repaints.
        /// </summary>
        public void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
        {
            BendSelectedCmd bendSelectedCmd = this.bendSelectedCmd;
            // Compares the integer snapAngle with the command's value in degrees, so a fractional
            // value rebuilds the snap lines on every property change.
            if (snapAngle != this.bendSelectedCmd.SnapAngleDeg.InDegrees())
            {
                snapAngle = (int)this.bendSelectedCmd.SnapAngleDeg.InDegrees();
                UpdateSnapDirectionVectors();
            }
            // The local variable refers to the same object as the property.
            bendSelectedCmd.UpdateCommandIfInvalid();
            SubDObject.Invalidate(ValidationTypes.All);
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Resets the stages, creates and subscribes a fresh BendSelectedCmd when no working
        /// command is given, and clears the points before handing the command to the base mode.
        /// </summary>
        public override void BeginMode(CommandWithParameters workingCommand)
        {
            this.numPointsPicked = 0;
            this.hasExecutedCount = 0;
            // With a non-null workingCommand, the bendSelectedCmd property must already hold the
            // command, because the base call below receives that property.
            if (workingCommand == null)
            {
                bendSelectedCmd = new BendSelectedCmd(SubDExec);
                bendSelectedCmd.PropertyChanged += OnCommandPropChange;
                snapAngle = (int)bendSelectedCmd.SnapAngleDeg.InDegrees();
                workingCommand = bendSelectedCmd;
            }
            // The snap lines are rebuilt after snapAngle is set from the command.
            this.SelectedPoints.ReSet();
            Global.RepaintAllViews();
            UpdateSnapDirectionVectors();
            base.BeginMode(bendSelectedCmd);
            // Reset again after the base call, so the next bend update goes through Send.
            hasExecutedCount = 0;
            Global.RepaintAllViews();
        }

        public override void RestartMode()
        {
            ShowGizmos();
            GlobalCore.UICallback.SetPropertyGridObject(bendSelectedCmd);
        }

        /// <summary>
        /// Ends the base mode first, then removes the gizmos, clears the points and counters, and
        /// shows the SubD object in the property grid again.
        /// </summary>
        public override void EndMode(bool cancelCommand = false)
        {
            base.EndMode(cancelCommand);
            DeleteGizmos();
            this.SelectedPoints.Clear();
            numPointsPicked = 0;
            hasExecutedCount = 0;
            GlobalCore.UICallback.SetPropertyGridObject(SubDObject);
        }

        public override string ToString()
        {
            return "Bend Command Mode";
        }
        TransformGizmo arcPointGizmo { get; set; }

        TransformGizmo basePointGizmo { get; set; }

        /// <summary>
        /// Builds two move-only gizmos after the third click: one at the bend-frame origin for
        /// point 0 and one at point 2, both aligned to the bend frame axes.
        /// </summary>
        public override void CreateGizmos()
        {
            // Fewer than three points means no bend exists yet, so no gizmos are made.
            if (this.SelectedPoints.Size < 3)
                return;
            // Without a current selection the mode is only flagged as failed and no gizmos exist,
            // so the gizmo fields stay as they were.
            if (SubDExec.CurrentSelection == null)
            {
                this.ErrorStartingMode = true;
            }
            else
            {
                basePointGizmo = new TransformGizmo("BasePointGizmo", Global.OpenContext.GizmoObjContainer, SubDObject, this, new TransformGizmo.UpdateTransformGizmoCallback(this.UpdateBasePointGizmo), null);
                // All dual-plane, rotation and scale parts are hidden, so only the single-axis
                // moves remain.
                basePointGizmo.ComponentSuppressionFlags = TransformGizmo.SuppressSubGizmoFlags.SuppressDualYZ | TransformGizmo.SuppressSubGizmoFlags.SuppressDualZX | TransformGizmo.SuppressSubGizmoFlags.SuppressDualXY | TransformGizmo.SuppressSubGizmoFlags.SuppressRotation | TransformGizmo.SuppressSubGizmoFlags.SuppressScaleX | TransformGizmo.SuppressSubGizmoFlags.SuppressScaleY | TransformGizmo.SuppressSubGizmoFlags.SuppressScaleZ | TransformGizmo.SuppressSubGizmoFlags.SuppressScaleXYZ;
                basePointGizmo.LocalPlacement = new IwAxis2Placement(this.bendSpace.Origin, this.bendSpace.XAxis, this.bendSpace.YAxis);
                
                IwAxis2Placement gizmoOrientation = new IwAxis2Placement(this.SelectedPoints[2].ClosestPointOnObject, this.bendSpace.XAxis, this.bendSpace.YAxis);
                
                arcPointGizmo = new TransformGizmo("ArcPointGizmo", Global.OpenContext.GizmoObjContainer, SubDObject, this, new TransformGizmo.UpdateTransformGizmoCallback(this.UpdateArcPointGizmo), null);
                arcPointGizmo.ComponentSuppressionFlags = TransformGizmo.SuppressSubGizmoFlags.SuppressDualYZ | TransformGizmo.SuppressSubGizmoFlags.SuppressDualZX | TransformGizmo.SuppressSubGizmoFlags.SuppressDualXY | TransformGizmo.SuppressSubGizmoFlags.SuppressRotation | TransformGizmo.SuppressSubGizmoFlags.SuppressScaleX | TransformGizmo.SuppressSubGizmoFlags.SuppressScaleY | TransformGizmo.SuppressSubGizmoFlags.SuppressScaleZ | TransformGizmo.SuppressSubGizmoFlags.SuppressScaleXYZ;
                arcPointGizmo.LocalPlacement = gizmoOrientation;
            }
        }

        /// <summary>
        /// Drag callback for the arc gizmo: the gizmo origin is snapped into point 2, the bend is
        /// recomputed, and the gizmo is moved back onto the snapped point.
        /// </summary>
        public void UpdateArcPointGizmo(
          object node,
          TransformGizmo gizmo,
          bool executeTrans)
        {
            if (this.SubDExec.CurrentSelection == null)
                return;
            // The gizmo origin goes through the same snapping as the cursor in stage 2, so
            // dragging follows the same snap rules.
            ImplementSnapping(gizmo.LocalPlacement.Origin);
            IwTArray<IwVector3d> combinedPoints = new IwTArray<IwVector3d>();
            foreach (IwSelectedPoint selectedPoint in this.SelectedPoints)
                combinedPoints.Add(selectedPoint.ClosestPointOnObject);
            this.bendSelectedCmd.SetBend(combinedPoints);
            if (hasExecutedCount == 0)
            {
                bendSelectedCmd.Send();
                hasExecutedCount = 1;
            }
            else
            {
                bendSelectedCmd.UpdateCommandIfInvalid();
                hasExecutedCount++;
            }
            // Puts the gizmo on the snapped point 2, so the gizmo never stays off a snap line.
            SnapGizmoPlacements();
            SubDExec.OnMeshModified(GeomOperationTypes.Geometry | GeomOperationTypes.GraphicalChangeOnly);
            this.SubDObject.Invalidate(ValidationTypes.All);
        }

        /// <summary>
        /// Drag callback for the base gizmo: all three points move together with the gizmo, so the
        /// bend shape is kept and only its position changes.
        /// </summary>
        public void UpdateBasePointGizmo(
          object node,
          TransformGizmo gizmo,
          bool executeTrans)
        {
            if (SubDExec.CurrentSelection == null)
                return;
            // The offsets of points 1 and 2 from point 0 are taken before point 0 moves, then
            // added back: with point 0 moving from (0,0,0) to (2,0,0), a point 1 at (1,0,0) goes
            // to (3,0,0).
            IwVector3d v1 = this.SelectedPoints[1].ClosestPointOnObject - this.SelectedPoints[0].ClosestPointOnObject;
            IwVector3d v2 = this.SelectedPoints[2].ClosestPointOnObject - this.SelectedPoints[0].ClosestPointOnObject;
            // Only the frame origin follows; the axes stay, which is right because all points move
            // by the same amount.
            this.bendSpace.Origin = gizmo.LocalPlacement.Origin;
            this.SelectedPoints[0].ClosestPointOnObject = gizmo.LocalPlacement.Origin;
            this.SelectedPoints[1].ClosestPointOnObject = this.SelectedPoints[0].ClosestPointOnObject + v1;
            this.SelectedPoints[2].ClosestPointOnObject = this.SelectedPoints[0].ClosestPointOnObject + v2;
            IwTArray<IwVector3d> combinedPoints = new IwTArray<IwVector3d>();
            foreach (IwSelectedPoint selectedPoint in this.SelectedPoints)
                combinedPoints.Add(selectedPoint.ClosestPointOnObject);
            this.bendSelectedCmd.SetBend(combinedPoints);
            if (hasExecutedCount == 0)
            {
                bendSelectedCmd.Send();
                hasExecutedCount = 1;
            }
            else
            {
                bendSelectedCmd.UpdateCommandIfInvalid();
                hasExecutedCount++;
            }
            SnapGizmoPlacements();
            SubDExec.OnMeshModified(GeomOperationTypes.Geometry | GeomOperationTypes.GraphicalChangeOnly);
            this.SubDObject.Invalidate(ValidationTypes.All);
        }

        /// <summary>
        /// Only the arc gizmo is repositioned; the base gizmo is left where the drag put it.
        /// </summary>
        public override void SnapGizmoPlacements()
        {
            SnapArcPntGizmoPlacementToSelection();
        }

        /// <summary>
        /// Needs arcPointGizmo to exist, which holds only after CreateGizmos has run with a current
        /// selection.
        /// </summary>
        public void SnapArcPntGizmoPlacementToSelection()
        {
            arcPointGizmo.LocalPlacement = new IwAxis2Placement(this.SelectedPoints[2].ClosestPointOnObject, this.bendSpace.XAxis, this.bendSpace.YAxis);
            
        }

        private IwTArray<IwPolyVertex> verticesInPolyBrep = new IwTArray<IwPolyVertex>();

        /// <summary>
        /// Unit snap lines in bend-frame coordinates, filled by UpdateSnapDirectionVectors and
        /// scanned by FindSnapPoint; empty when snapAngle is zero.
        /// </summary>
        private IwTArray<IwVector3d> snapDirectionVectors = new IwTArray<IwVector3d>();
    }
}
