/*
 * Lets the user paint strokes on a mesh by drawing freehand or straight curves in the view and
 * dropping them onto the surface. A left drag in MouseMove collects picked points, flattens them
 * onto a plane facing the view and fits a preview B-spline held in currentCurve. MouseUp projects
 * that curve onto the mesh along the view ray, stores it in the mesh's Strokes and sends the paint
 * command. A click with almost no movement instead starts a two-point straight line that is built
 * on the reference geometry. SelectedPoints, currentCurve, lastMouseData and makingStraightLines
 * carry state between the mouse handlers. BeginMode must run first, because it creates m_PaintCmd,
 * which later calls use without a null check.
 */
using System;
using System.Linq;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;


using System.ComponentModel;
using Avalonia.Media;
using Teltazo.SolidsSharp.Mesh;
using Avalonia.Controls;
using static Teltazo.VPGATopLevelObjects.SubDModelViewManager;

namespace Teltazo.CommandModes
{
    public class VPGAPaintOnMeshCmdMode : AbstractSubObjectPointCollectionCmdMode
    {
        /// <summary>
        /// Created in BeginMode and replaced after each send; the PropertyChanged handler is
        /// attached to every new instance so that EndMode's unsubscribe targets the current one.
        /// </summary>
        public PaintOnMeshCmd m_PaintCmd;
        /// <summary>
        /// Set by MouseClick; while true, MouseMove keeps only a start point and a moving end
        /// point, and a release near the press builds a curve between those two points.
        /// </summary>
        bool makingStraightLines = false;
        protected bool alreadyClicked;
        /// <summary>
        /// Screen position whose view ray projects the stroke; MouseUp compares the release with
        /// the value stored by the previous release before overwriting it.
        /// </summary>
        private int lastScreenX;
        private int lastScreenY;
        /// <summary>
        /// Latest move event, kept even when the cursor misses the object, so MouseUp still has a
        /// ray position.
        /// </summary>
        private IwMouseData lastMouseData;
        private IwVector3d rayVector;
        private IwVector3d rayPoint;
        protected IwBSplineCurve currentCurve;
        private int mouseDownX;
        private int mouseDownY;
        protected IwTArray<BrushStroke> bStrokes = new IwTArray<BrushStroke>();
        /// <summary>
        /// SendPointCollectionCommand returns PartialSuccess without sending while this array is
        /// empty.
        /// </summary>
        protected IwTArray<IwBSplineCurve> bSplineCurves = new IwTArray<IwBSplineCurve>();
        /// <summary>
        /// Fraction of the distance between the two straight-line points used as the fitting
        /// tolerance; points 20 units apart give a tolerance of 2.
        /// </summary>
        private double dToleranceScale = 0.1;
        private int lSampleNum = 50;
        /// <summary>
        /// MouseUp appends the index of the last entry of bSplineCurves once for each committed
        /// stroke.
        /// </summary>
        public IwTArray<int> bSplineCurveIdx = new IwTArray<int>();
        /// <summary>
        /// Grows by one unitized view-ray direction on every mouse move that is not handled by move
        /// mode.
        /// </summary>
        private IwTArray<IwVector3d> planeNorms = new IwTArray<IwVector3d>();


        /// <summary>
        /// The pixel size is computed only when a mesh object exists, at the center of the SubD
        /// object's world bounding box.
        /// </summary>
        public VPGAPaintOnMeshCmdMode() : base()
        {
            FirstPoint = true;
            if (MeshObject != null)
            {
                dOnePixelDistance = Global.ActiveViewport.GetOnePixelSizeInWorldSpace(SubDObject.WorldSpaceBoundingBox.Evaluate(0.5, 0.5, 0.5));
            }
        }

        #region Global


        /// <summary>
        /// Shows the help text only in the active viewport. With two points it draws the red
        /// straight-line preview; with three points, and while no drag is in progress, it draws the
        /// last segment in blue and marks the next-to-last point. The preview curve and its control
        /// polygon are drawn last.
        /// </summary>
        public override void Render(Viewport viewport)
        {
            if (viewport == Global.ActiveViewport)
            {
                Viewport.DrawHelpStringsOnScreen(
                    ["Left Click and Hold to Draw",
                    "Right Click to Accept"],
                    5, 30, Global.PlatformSettings.TextColor);
            }
            if (SelectedPoints.Size > 1)
            {
                if (SelectedPoints.Size == 2)
                {
                    viewport.DrawScreenSpaceLine(SelectedPoints[0].ClosestPointOnObject, SelectedPoints[1].ClosestPointOnObject,
                        Global.PlatformSettings.EdgeThicknessPixels, ConvertColors.IwColorFromWMColor(Colors.Red), true);
                }
                else if (SelectedPoints.Size == 3 && (!DraggingMouse))
                {
                    viewport.DrawScreenSpaceLine(SelectedPoints.LastElement.ClosestPointOnObject, SelectedPoints.NextToLastElement.ClosestPointOnObject,
                        Global.PlatformSettings.EdgeThicknessPixels, ConvertColors.IwColorFromWMColor(Colors.Blue), true);
                    viewport.DrawScreenSpacePoint(SelectedPoints.NextToLastElement.ClosestPointOnObject, Global.PlatformSettings.VertexSizePixels + 2,
                        ConvertColors.IwColorFromWMColor(Colors.Red), true);
                }
            }
            // A curve disposed elsewhere is dropped here so it is never tessellated.
            if (currentCurve != null ) { if(currentCurve.IsDisposed)  currentCurve = null;} 
            if (currentCurve != null)
            {
                IwTArray<IwVector3d> vertices = new IwTArray<IwVector3d>();
                currentCurve.Tessellate(currentCurve.NaturalInterval, 0, 5, 3, null, vertices);
                viewport.DrawScreenSpacePolyline(vertices, 10, ConvertColors.IwColorFromWMColor(Colors.Red), true);

                IwTArray<IwVector3d> controlPoints = new IwTArray<IwVector3d>();
                currentCurve.GetControlPolygon(controlPoints);
                viewport.DrawScreenSpacePolyline(controlPoints, 10, ConvertColors.IwColorFromWMColor(Colors.Red), true);
                for (int i = 0; i < controlPoints.Size; i++) viewport.DrawScreenSpacePoint(controlPoints[i], 60, ConvertColors.IwColorFromWMColor(Colors.Blue), true);
            }

            // Set on every render.
            SkipDrawingSelectedPoints = true;
        }

        public override string ToString()
        {
            return "Paint on Mesh";
        }


        /// <summary>
        /// World-space length of one screen pixel, measured at the center of MeshExec's local
        /// bounding box.
        /// </summary>
        public double OnePixelSize()
        {
            IwExtent3d forOnePix = MeshExec.LocalBoundingBox;

            double onePixWC = Global.ActiveViewport.GetOnePixelSizeInWorldSpace(forOnePix.Evaluate(.5, .5, .5));
            return onePixWC;
        }

        /// <summary>
        /// Builds a unitized ray from the stored screen position and hands it to the command before
        /// sending. A fresh command bound to the same mesh then takes its place for the next
        /// stroke. The mesh is then told its geometry changed and its shader and graphics are
        /// invalidated.
        /// </summary>
        public override IwStatus SendPointCollectionCommand()
        {
            if (bSplineCurves.Size <= 0 )
            {
                return IwStatus.PartialSuccess;
            }

            Global.ActiveViewport.CreateWorldSpaceRay64(lastScreenX, lastScreenY, out rayPoint, out rayVector);
            rayVector.Unitize();

            m_PaintCmd.rayVector = rayVector;
            m_PaintCmd.Send();
            m_PaintCmd = new PaintOnMeshCmd(this.MeshExec);

            m_PaintCmd.PropertyChanged += OnCommandPropChange;

            MeshExec.OnMeshModified(GeomOperationTypes.Geometry | GeomOperationTypes.GraphicalChangeOnly);
            MeshExec.Invalidate(ValidationTypes.Shader | ValidationTypes.AllGraphics);

            return IwStatus.Success;
        }

        /// <summary>
        /// Depends on BeginMode having created m_PaintCmd. Resets the stroke state and returns the
        /// property grid to the mesh object that BeginMode replaced.
        /// </summary>
        public override void EndMode(bool cancelCommand = false)
        {
            m_PaintCmd.PropertyChanged -= OnCommandPropChange;

            base.EndMode(cancelCommand);
            SelectedPoints.Clear();
            bSplineCurves.ReSet();
            currentCurve = null;
            lastMouseData = null;
            lastScreenX = 0;
            lastScreenY = 0;
            GlobalCore.UICallback.SetPropertyGridObject(MeshObject);
        }
        /// <summary>
        /// Any change to a command property invalidates the mesh shader and graphics, so the
        /// painted result is redrawn.
        /// </summary>
        public void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
        {
            MeshObject.Invalidate(ValidationTypes.Shader | ValidationTypes.AllGraphics);
        }

        /// <summary>
        /// Keeps the two arrays parallel and parameters ascending by inserting both values at the
        /// first index whose parameter is strictly greater. With parameters [0.1, 0.5, 0.9],
        /// inserting 0.5 stops at index 2, so equal values go after existing ones; an empty array
        /// gives index 0, and a value above all others is appended.
        /// </summary>
        protected void ModifiedInsertionSort(IwVector3d vectToInsert, double paramToInsert, ref IwTArray<IwVector3d> ptsToInterpolate, ref IwTArray<double> parameters)
        {
            int insertionPoint = 0;

            //assuming sorted list
            for (insertionPoint = 0;  insertionPoint < parameters.Size; insertionPoint++)
            {
                double param = parameters[insertionPoint];
                if (paramToInsert < param)
                {
                    break;
                }
            }

            parameters.InsertAt(insertionPoint, paramToInsert);
            ptsToInterpolate.InsertAt(insertionPoint, vectToInsert);
        }


        #endregion

        #region Overriden VPGAAbstractSubObject

        /// <summary>
        /// Manhattan pixel distance a drag must exceed, measured from the next-to-last point,
        /// before another point is recorded.
        /// </summary>
        protected double minPixDist = 20;

        /// <summary>
        /// Starts straight-line mode: it records the press position and adds one point picked on
        /// the construction plane. When the mesh has reference geometry, picking targets that
        /// geometry.
        /// </summary>
        public override void MouseClick(object sender, IwMouseData mData)
        {
            makingStraightLines = true;
            mouseDownX = mData.X;
            mouseDownY = mData.Y;
            MouseIsDown = true;
            IwProjectionPlaneType projectionType = IwProjectionPlaneType.ConstructionPlane;
            FirstPoint = false;
            IwSelectionType selectionType = IwSelectionType.ExistingObjects;
            Global.ClearSelectionHits();
            if (MeshObject.ReferenceGeometry != null)
            {
                selectionType = IwSelectionType.ReferenceGeometry;
            }
            IwSelectedPoint selPoint = new Selection(mData.X, mData.Y, projectionType, selectionType, Global.ActiveViewport).PickAndSnap(MeshObject.SnappingParameters, SelectedPoints);
            SelectedPoints.Add(selPoint);
        }

        /// <summary>
        /// A right release accepts the mode. A left release first discards the points when it lies
        /// less than 5 Manhattan pixels from the previously stored position. It then either starts
        /// or finishes a straight line, or commits the dragged curve as a stroke.
        /// </summary>
        public override void MouseUp(object sender, IwMouseData mData)
        {
            MouseIsDown = false;
            if (mData.RightButton)
            {
                Accept();
                return;
            }

            int screenX = mData.X;
            int screenY = mData.Y;
            int movedX = Math.Abs(screenX - lastScreenX);
            int movedY = Math.Abs(screenY - lastScreenY);
            // With a stored position of (100, 100), a release at (102, 101) moves 3 pixels and
            // resets the collection.
            if (movedX + movedY < 5)
            {
                FirstPoint = true;
                SelectedPoints.ReSet();
                return;
            }

            int fromDownX = Math.Abs(screenX - mouseDownX);
            int fromDownY = Math.Abs(screenY - mouseDownY);
            // A release within 2 pixels of the press on each axis counts as a click; for example,
            // a press at (50, 50) and a release at (51, 50).
            if (fromDownX < 2 && fromDownY < 2)
            {
                if (!makingStraightLines)
                {
                    MouseClick(sender, mData);
                    return;
                }

                // Needs at least two selected points and a reference geometry on MeshExec.
                double tolerance = SelectedPoints[0].ClosestPointOnObject.DistanceBetween(SelectedPoints[1].ClosestPointOnObject) * dToleranceScale;
                currentCurve = IwDrawReferenceGeometryUtility.CreateSplineCurveOnReferenceMeshFromTwoPoints(SelectedPoints[0], SelectedPoints[1], MeshExec.ReferenceGeometry, tolerance, lSampleNum);
                makingStraightLines = false;
            }

            // lastMouseData, the last move event, supplies the view ray used for projection; when
            // no move was recorded, the release position does.
            lastScreenX = (lastMouseData ?? mData).X;
            lastScreenY = (lastMouseData ?? mData).Y;
            // Nothing was fitted, for example when fewer than three distinct points were dragged,
            // so the attempt is discarded.
            if (currentCurve == null)
            {
                FirstPoint = true;
                SelectedPoints.ReSet();
                return;
            }

            IwVector3d rayDirection = new IwVector3d();
            IwVector3d rayOrigin = new IwVector3d();
            Global.ActiveViewport.CreateWorldSpaceRay64(lastScreenX, lastScreenY, out rayOrigin, out rayDirection);
            rayDirection.Unitize();

            // The curve is projected along the view direction at the stored screen position, the
            // same direction later handed to the paint command.
            ProjectBSplineToMesh(currentCurve, rayDirection, out IwBSplineCurve projectedCurve);
            if (MeshObject.Strokes == null)
            {
                // Created on first use so the first stroke can be added.
                MeshObject.Strokes = new IwTArray<IwCurve>();
            }
            MeshObject.Strokes.Add(projectedCurve);
            MeshObject.Invalidate(ValidationTypes.None);

            bSplineCurveIdx.Add(bSplineCurves.Size - 1);
            SelectedPoints.ReSet();
            // Sends with lastScreenX and lastScreenY already updated above, so the command's ray
            // matches the projection ray.
            SendPointCollectionCommand();

            if (currentCurve != null)
            {
                // The preview curve is freed once the projected copy has been stored.
                currentCurve.Dispose();
                currentCurve = null;
            }
            DraggingMouse = false;
            base.MouseUp(sender, mData);
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Resets the snapping flags and records the press position. While fewer than two points
        /// exist, it only hit-tests to refresh selection highlights; it adds no point.
        /// </summary>
        public override void MouseDown(object sender, IwMouseData mData)
        {
            ParallelAndPerpendicular = false;
            AxisSnapped = false;
            mouseDownX = mData.X;
            mouseDownY = mData.Y;
            IwSubObjectFilterType filter = IwSubObjectFilterType.AllSubObjectTypes;
            MouseIsDown = true;
            if (SelectedPoints.Size < 2)
            {
                FirstPoint = false;
                IwSelectionType selectionType = IwSelectionType.ExistingObjects;
                Global.ClearSelectionHits();
                if (MeshObject.ReferenceGeometry != null)
                {
                    selectionType = IwSelectionType.ReferenceGeometry;
                }
                Selection.PickPoint(mData.X, mData.Y, filter, selectionType, Global.ActiveViewport);
                Global.RepaintAllViews();
            }
        }

        /// <summary>
        /// Move mode is delegated elsewhere. Otherwise, each move picks a point on the viewport
        /// plane and, while the left button is held, refits the preview curve from all selected
        /// points.
        /// </summary>
        public override void MouseMove(object sender, IwMouseData mData)
        {
            IwSelectionType selectionType = IwSelectionType.ExistingObjects;
            if (MeshObject.ReferenceGeometry != null)
            {
                selectionType = IwSelectionType.ReferenceGeometry;
            }
            IwProjectionPlaneType projectionType = IwProjectionPlaneType.ViewportPlane;
            if (s_InMoveMode)
            {
                ProcessMouseMoveInMoveMode(mData);
                return;
            }

            Global.ClearSelectionHits();
            IwSelectedPoint selPoint = new Selection(mData.X, mData.Y, projectionType, selectionType, Global.ActiveViewport).PickAndSnap(MeshObject.SnappingParameters, SelectedPoints);

            IwVector3d projectedPoint = new IwVector3d();
            IwVector3d rayOrigin = new IwVector3d();
            IwVector3d rayDirection = new IwVector3d();
            Global.ActiveViewport.CreateWorldSpaceRay64(mData.X, mData.Y, out rayOrigin, out rayDirection);
            rayDirection.Unitize();
            planeNorms.Add(rayDirection);

            IwExtent3d meshBox = MeshExec.Mesh.GetOrCalculateBoundingBox(true, false);
            IwVector3d meshCenter = (meshBox.Min + meshBox.Max) / 2;
            double meshDiagonal = meshBox.DiagonalVector.Length();

            // A miss outside straight-line mode still stores the event so a later release has a
            // valid ray.
            if (selPoint.ObjectHit == null && !makingStraightLines)
            {
                lastMouseData = mData;
                ClearAlternateSelections(MeshObject);
                return;
            }

            if (makingStraightLines)
            {
                // Replaces the moving end point, so straight-line mode never holds more than two
                // points.
                if (SelectedPoints.Size > 1)
                {
                    SelectedPoints.RemoveLast();
                }
                SelectedPoints.Add(selPoint);
            }
            else if (mData.LeftButton)
            {
                if (SelectedPoints.Size == 0)
                {
                    SelectedPoints.Add(selPoint);
                }
                else if (SelectedPoints.Size == 1 && !FirstPoint)
                {
                    // The second point is only taken after a press or click has cleared
                    // FirstPoint.
                    SelectedPoints.Add(selPoint);
                }
                else if (SelectedPoints.Size > 1)
                {
                    // Next-to-last point at (100, 100) and cursor at (112, 110) give 22 pixels,
                    // which exceeds minPixDist of 20, so the point is added.
                    int pixelDistance = Math.Abs(selPoint.ScreenX - SelectedPoints.NextToLastElement.ScreenX) + Math.Abs(selPoint.ScreenY - SelectedPoints.NextToLastElement.ScreenY);
                    if (SelectedPoints.Size > 2 && pixelDistance > minPixDist)
                    {
                        SelectedPoints.Add(selPoint);
                    }
                    else if (SelectedPoints.Size <= 2 && pixelDistance > minPixDist)
                    {
                        SelectedPoints.Add(selPoint);
                        // Set when the third point is added; Render then stops drawing the
                        // last-segment preview.
                        DraggingMouse = true;
                    }
                }
            }

            if (SelectedPoints.Size > 1 && mData.LeftButton)
            {
                IwTArray<IwVector3d> projectedPoints = new IwTArray<IwVector3d>();
                IwBSplineCurve fitCurve;
                foreach (IwSelectedPoint point in SelectedPoints)
                {
                    if (projectedPoints.Size > 0 && projectedPoints.LastElement.DistanceBetween(point.ClosestPointOnObject) < 1e-06)
                    {
                        continue;
                    }
                    // Each point is flattened onto a plane whose normal is the view ray, placed at
                    // the mesh box center moved half the box diagonal against the ray direction.
                    // Points within 1e-06 of the previous kept point are skipped.
                    IwGeometryUtilities.PointProjectToPlane(point.ClosestPointOnObject, meshCenter - 0.5 * meshDiagonal * rayDirection, rayDirection, out projectedPoint);
                    projectedPoints.Add(projectedPoint);
                }

                if (currentCurve != null)
                {
                    currentCurve.Dispose();
                    currentCurve = null;
                }

                // Fitting needs at least three distinct points. Up to six points are interpolated
                // exactly. Beyond six, an approximating curve is fitted and refitted with the
                // first argument raised to 5 and then 6 while a gap remains too big; the third fit
                // is kept without checking.
                if (projectedPoints.Size > 2)
                {
                    if (projectedPoints.Size > 6)
                    {
                        IwBSplineCurve.CreateApproximatingCurve(4, IwCurveParameterizationType.ChordLength, 3, 3, projectedPoints, null, null, null, out fitCurve, false);
                        if (IsGapTooBig(fitCurve, projectedPoints, 0.03))
                        {
                            fitCurve.Dispose();
                            IwBSplineCurve.CreateApproximatingCurve(5, IwCurveParameterizationType.ChordLength, 3, 3, projectedPoints, null, null, null, out fitCurve, false);
                            if (IsGapTooBig(fitCurve, projectedPoints, 0.03))
                            {
                                fitCurve.Dispose();
                                IwBSplineCurve.CreateApproximatingCurve(6, IwCurveParameterizationType.ChordLength, 3, 3, projectedPoints, null, null, null, out fitCurve, false);
                            }
                        }
                    }
                    else
                    {
                        IwBSplineCurve.CreateInterpolatingCurve(IwCurveParameterizationType.ChordLength, 3, 3, projectedPoints, null, null, true, out fitCurve);
                    }
                    currentCurve = fitCurve;
                }

                lastMouseData = mData;
                ClearAlternateSelections(MeshObject);
                Global.RepaintAllViews();
            }
        }

        /// <summary>
        /// Compares only interior points with their closest points on the curve; the endpoints are
        /// skipped. With an approximate length of 100 and a ratio of 0.03, the limit is 3 units, so
        /// an interior point 3.5 units away returns true. Fewer than three points always return
        /// false.
        /// </summary>
        public bool IsGapTooBig(IwBSplineCurve bsCurve, IwTArray<IwVector3d> pnts, double ratio)
        {
            double curveLength = bsCurve.ApproximateLength(20);
            IwVector3d curvePoint = new IwVector3d();
            for (int i = 1; i < pnts.Size - 1; i++)
            {
                double param = bsCurve.ClosestPoint(pnts[i]);
                bsCurve.EvaluatePoint(param, out curvePoint);
                if (curvePoint.DistanceBetween(pnts[i]) > curveLength * ratio)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Builds a triangle ribbon along a polyline. Requires norms to match pnts in count and at
        /// least two points, because the profile parameter divides by pnts.Size - 1.
        /// </summary>
        public void CreateStrokeVerticesAndNormals(IwTArray<IwVector3d> pnts, IwTArray<IwVector3d> norms, out double scaleFactor, out IwTArray<IwVector3f> oglVertices, out IwTArray<IwVector3f> oglNormals, out IwTArray<int> indexBuffer)
        {
            oglVertices = new IwTArray<IwVector3f>();
            oglNormals = new IwTArray<IwVector3f>();
            indexBuffer = new IwTArray<int>();

            double strokeLength = 0;
            for (int i = 0; i < pnts.Size - 1; i++)
            {
                strokeLength += pnts[i].DistanceBetween(pnts[i + 1]);
            }
            // The width scales with the stroke length: a 500-unit polyline gives scaleFactor 1.
            scaleFactor = 0.002 * strokeLength;

            // width profile along the stroke: zero at both ends, full in the middle
            IwTArray<IwVector3d> profilePoints = new IwTArray<IwVector3d>();
            profilePoints.Add(new IwVector3d(0, 0, 0));
            profilePoints.Add(new IwVector3d(0.33, 1, 0));
            profilePoints.Add(new IwVector3d(0.66, 1, 0));
            profilePoints.Add(new IwVector3d(1, 0, 0));
            IwBSplineCurve.CreateControlPointCurve(3, 3, profilePoints, null, false, out IwBSplineCurve profileCurve);

            IwVector3d profilePoint = new IwVector3d();
            for (int v = 0; v < pnts.Size; v++)
            {
                double param = v * 1.0 / (pnts.Size - 1);
                profileCurve.EvaluatePoint(param, out profilePoint);
                double width = profilePoint.y;

                IwVector3d side = new IwVector3d();
                // The last point has no successor, so it uses the backward difference as its
                // tangent.
                IwVector3d tangent = v < pnts.Size - 1 ? pnts[v + 1] - pnts[v] : pnts[v] - pnts[v - 1];
                norms[v].CrossProduct(tangent, out side);
                side.Unitize();

                // With scaleFactor 1 and full width, each side lies 10 units from the point along
                // the side vector, and both sides are lifted 3 units along the normal.
                IwVector3d leftVertex = pnts[v] + 10 * width * scaleFactor * side + 3 * scaleFactor * norms[v];
                IwVector3d rightVertex = pnts[v] - 10 * width * scaleFactor * side + 3 * scaleFactor * norms[v];
                oglVertices.Add(new IwVector3f(leftVertex));
                oglVertices.Add(new IwVector3f(rightVertex));
                for (int k = 0; k < 2; k++)
                {
                    oglNormals.Add(new IwVector3f(norms[v]));
                }
            }

            // For n points there are 2n vertices; each consecutive pair adds two triangles, (k,
            // k+1, k+3) and (k, k+3, k+2), giving n-1 quads.
            for (int k = 0; k < oglVertices.Size - 3; k += 2)
            {
                indexBuffer.Add(k);
                indexBuffer.Add(k + 1);
                indexBuffer.Add(k + 3);
                indexBuffer.Add(k);
                indexBuffer.Add(k + 3);
                indexBuffer.Add(k + 2);
            }
        }

        /// <summary>
        /// Samples the curve at 200 equally spaced points and fires a ray from each sample along
        /// planeNormal. Only hits on mesh faces are kept; misses are reported through
        /// IwAssert.Message and dropped. A cubic curve with uniform parameters is then interpolated
        /// through the kept hits.
        /// </summary>
        public void ProjectBSplineToMesh(IwBSplineCurve curve, IwVector3d planeNormal, out IwBSplineCurve bsCurve)
        {
            IwTArray<IwVector3d> projectedPoints = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> samplePoints = new IwTArray<IwVector3d>();
            IwExtent1d interval = curve.NaturalInterval;
            IwTArray<double> sampleParams = new IwTArray<double>();

            IwExtent3d curveBox = default;
            curve.CalculateBoundingBox(ref curveBox);
            // A curve box whose largest diagonal component is 50 gives a sampling tolerance of
            // 0.05.
            double tolerance = curveBox.DiagonalVector.MaxDimension / 1000;
            curve.EquallySpacedPoints(interval.Min, interval.Max, 200, tolerance, samplePoints, sampleParams);

            SelectionHit hit = default;
            for (int i = 0; i < samplePoints.Size; i++)
            {
                if (MeshObject.RayFire(samplePoints[i], planeNormal, out hit))
                {
                    IwMeshFace face = hit.hitSubObject as IwMeshFace;
                    if (face != null)
                    {
                        projectedPoints.Add(hit.GetHitPoint());
                    }
                    else
                    {
                        IwAssert.Message("Did not hit a mesh face");
                    }
                }
                else
                {
                    IwAssert.Message("Rayfire returned false");
                }
            }

            IwBSplineCurve.CreateInterpolatingCurve(IwCurveParameterizationType.Uniform, 3, 3, projectedPoints, null, null, true, out bsCurve);
        }

        /// <summary>
        /// Must run before any stroke is sent. It clears straight-line mode, creates the command
        /// with its change handler, and shows this mode in the property grid.
        /// </summary>
        public override void BeginMode(CommandWithParameters workingCommand)
        {
            makingStraightLines = false;
            m_PaintCmd = new PaintOnMeshCmd(MeshExec);
            m_PaintCmd.PropertyChanged += OnCommandPropChange;
            GlobalCore.UICallback.SetPropertyGridObject(this);
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Pops this mode from the controller and repaints.
        /// </summary>
        public override void Accept()
        {
            Global.CommandModeController.PopCommandMode(false, false);
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Always true, so this mode keeps command focus while it is active.
        /// </summary>
        public override bool HasCommandFocusLocked()
        {
            return true;
        }

        public IwPolyEdge AngleSnapEdge { get; set; }

        public IwPolyEdge ParallelSnapEdge { get; set; }

        /// <summary>
        /// Sums the endpoint distances for both pairings and keeps the direction with the smaller
        /// sum; a tie keeps the same direction. For example, 2 + 3 = 5 against 1 + 1 = 2 chooses
        /// the reversed direction. After the snap, it forces a full mesh update that skips the
        /// subdivision meshes.
        /// </summary>
        public void SendSnapEdgeToEdgeCommand(IwPolyEdge edgeToModify, IwPolyEdge snapEdge)
        {
            double sameDirectionDistance = edgeToModify.StartPoint.DistanceBetween(snapEdge.StartPoint) + edgeToModify.EndPoint.DistanceBetween(snapEdge.EndPoint);
            double reversedDistance = edgeToModify.StartPoint.DistanceBetween(snapEdge.EndPoint) + edgeToModify.EndPoint.DistanceBetween(snapEdge.StartPoint);
            bool sameDirection = true;
            if (sameDirectionDistance > reversedDistance)
            {
                sameDirection = false;
            }

            new SnapEdgesCmd(SubDObject.SubDExec, edgeToModify, snapEdge, sameDirection).Send();
            SubDObject.Invalidate(ValidationTypes.Geometry);

            MeshUpdateOptions updateOptions = new MeshUpdateOptions();
            updateOptions.ForceFullUpdate = true;
            updateOptions.UpdateSubdivisionMeshes = false;
            SubDObject.SubDModelViewManager.UpdateMeshes(SubDObject, updateOptions);
            Global.RepaintAllViews();
        }

        #endregion        
    }
}
