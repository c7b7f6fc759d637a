/*
 * Implements an interactive mode for painting raised strokes onto a mesh. MouseMove collects
 * picked points while the left button is held, flattens them onto a plane facing the view ray and
 * fits a B-spline to them in currentCurve. Alternatively, MouseClick starts a two-point mode that
 * builds a spline on reference geometry. On release, MouseUp projects that curve onto the mesh and
 * turns the hits into a ribbon of vertices and normals. It then stores the result as a BrushStroke
 * with its own shaded graphics cache and re-sends the PaintOnMeshCmd created in BeginMode.
 * Right-click accepts by popping the mode, and SendSnapEdgeToEdgeCommand separately snaps one SubD
 * edge onto another.
 */
using System.ComponentModel;
using System.Diagnostics;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.NurbsUI;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Topology;
using Teltazo.SolidsSharp.Utilities;
using Teltazo.SolidsSharp.WPFStateMachine;
using Teltazo.SolidsSharp.WPFStateMachine.ObjectInteraction;
using Teltazo.SolidsSharp.WPFStateMachine.UI.ObjectPropertyPages;
using Teltazo.SolidsSharp.WPFUtilities.WPFToProgramObjectUtilities;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubObjectCommands.UndoStack;
using Teltazo.VPGATopLevelObjects;
using System;
using System.Windows.Media;
using Teltazo.SolidsSharp.WPFUtilities;

namespace Teltazo.ThirdPartySample
{
    /// <summary>
    /// A paint on the surface command mode
    /// </summary>  
    public class VPGAPaintOnMeshCmdMode : VPGAAbstractPointCollectionCmdMode
    {
        /// <summary>
        /// Created fresh in BeginMode, so every other member that touches it assumes BeginMode has
        /// already run.
        /// </summary>
        public PaintOnMeshCmd m_PaintCmd;
        /// <summary>
        /// True after a click, as opposed to a drag.
        /// </summary>
        protected bool alreadyClicked;
        private IwVector3d rayVector;
        private IwVector3d rayPoint;
        protected IwBSplineCurve currentCurve;
        private int mouseDownX;
        private int mouseDownY;

        /// <summary>
        /// Threshold in pixels, measured as the Manhattan screen distance, that a dragged point
        /// must exceed before MouseMove records it.
        /// </summary>
        protected double minPixDist = 5;
        /// <summary>
        /// One entry per finished stroke, kept in the order MouseUp created them; Render draws the
        /// first and last ribbon vertex of each.
        /// </summary>
        protected Teltazo.SolidsSharp.Core.IwTArray<BrushStroke> bStrokes = new Teltazo.SolidsSharp.Core.IwTArray<BrushStroke>();
        protected Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Curve.IwBSplineCurve> bSplineCurves =
            new Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Curve.IwBSplineCurve>();
        /// <summary>
        /// Scratch ribbon buffers filled by OglVerticesAndNormals: two vertices and two identical
        /// normals per projected sample, cleared again for every stroke.
        /// </summary>
        protected Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Core.IwVector3d> vertices = new Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Core.IwVector3d>();
        protected Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Core.IwVector3d> normals = new Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Core.IwVector3d>();

        /// <summary>
        /// Fraction of the distance between the two straight-line points that is passed as the
        /// tolerance when building the curve on reference geometry; 0.1 on points 40 units apart
        /// gives 4.
        /// </summary>
        double dToleranceScale = 0.1;
        /// <summary>
        /// Sample count handed to the two-point reference-geometry curve builder.
        /// </summary>
        int lSampleNum = 50;

        /// <summary>
        /// Holds the index of each curve in bSplineCurves, appended at the same moment as the
        /// curve, so both lists stay the same length.
        /// </summary>
        public Teltazo.SolidsSharp.Core.IwTArray<int> bSplineCurveIdx = new Teltazo.SolidsSharp.Core.IwTArray<int>();
        private Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Core.IwVector3d> planeNorms = new Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Core.IwVector3d>();

        public VPGAPaintOnMeshCmdMode()
        {
            // FirstPoint starts true so the first drag sample only seeds SelectedPoints;
            // MouseClick and MouseDown clear it.
            FirstPoint = true;

            if (MeshObject != null)
            {
                // One-pixel size is taken at the centre of the SubD object's world bounding box
                // (parameters 0.5, 0.5, 0.5).
                dOnePixelDistance = Global.ActiveViewport.GetOnePixelSizeInWorldSpace(
                    SubDObject.WorldSpaceBoundingBox.Evaluate(0.5, 0.5, 0.5));
            }
        }
        /// <summary>
        /// Render the current mode graphics.
        /// </summary>
        public override void Render(Viewport viewport)
        {
            if (viewport == Global.ActiveViewport)
            {
                // Help text is drawn only in the active viewport, while strokes and curves are
                // drawn in every viewport that renders.
                Viewport.DrawHelpStringsOnScreen(new[] { "Left Click and Hold to Draw", "Right Click to Accept" }, 5, 30, Global.PlatformSettings.TextColor);
            }

            if (SelectedPoints.Size > 1)
            {
                // Exactly two points means the straight-line preview: the fixed anchor and the
                // moving end that MouseMove keeps replacing.
                if (SelectedPoints.Size == 2)
                    viewport.DrawScreenSpaceLine(SelectedPoints[0].point, SelectedPoints[1].point,
                        Global.PlatformSettings.EdgeThicknessPixels, Colors.Red);

                // With three points and no drag in progress, the last segment is shown in blue and
                // its start point is marked in red, 2 pixels larger than a normal vertex.
                if (SelectedPoints.Size == 3 && !DraggingMouse)
                {
                    viewport.DrawScreenSpaceLine(SelectedPoints.LastElement.point, SelectedPoints.NextToLastElement.point,
                        Global.PlatformSettings.EdgeThicknessPixels, Colors.Blue);
                    viewport.DrawScreenSpacePoint(SelectedPoints.NextToLastElement.point, Global.PlatformSettings.VertexSizePixels + 2,
                        Colors.Red);
                }
            }

            // draw the brush strokes
            for (int i = 0; i < bStrokes.Size; ++i)
            {
                Gfx.Yellow();
                BrushStroke stroke = bStrokes[i];
                var first = stroke.vertices.FirstElement;
                var last = stroke.vertices.LastElement;
                first.Draw();
                last.Draw();
            }

            // The curve can be disposed elsewhere (MouseMove disposes it before refitting), so a
            // disposed reference is dropped before any tessellation is attempted.
            if (currentCurve != null && currentCurve.IsDisposed)
                currentCurve = null;

            if (currentCurve != null)
            {
                var pts = new Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Core.IwVector3d>();
                currentCurve.Tessellate(currentCurve.NaturalInterval, 0, 5, 3, null, pts);

                viewport.DrawScreenSpacePolyline(pts, 1, Colors.Red);
            }

            // Picked points are represented by the lines and curve above, so the base class is
            // told not to draw them again.
            SkipDrawingSelectedPoints = true;
        }
        public override string ToString()
        {
            return "Paint on Mesh";
        }

        public double OnePixelSize()
        {
            // Measured at the centre of the executive's local bounding box, so the result is one
            // pixel's world size near the middle of the mesh.
            IwExtent3d box = MeshExec.LocalBoundingBox;

            return Global.ActiveViewport.GetOnePixelSizeInWorldSpace(box.Evaluate(.5, .5, .5));
        }

        /// <summary>
        /// Screen position of the last stroke's end; SendCommand fires its ray from here, and a 0,0
        /// value means no stroke has been completed since the mode ended.
        /// </summary>
        int lastScreenX = 0, lastScreenY = 0;
        IwMouseData lastMouseData;

        public override void SendCommand()
        {
            // Nothing is sent until at least one stroke curve exists.
            if (bSplineCurves.Size == 0)
                return;

            try
            {
                // The command direction is the unit view ray through the last stroke position, so
                // the paint follows the direction the stroke was projected along.
                Global.ActiveViewport.CreateWorldSpaceRay64(lastScreenX, lastScreenY, ref rayPoint, ref rayVector);
                rayVector.Unitize();
                m_PaintCmd.rayVector = rayVector;
                m_PaintCmd.Send();
                // The mesh is flagged as modified before the invalidation, so the mesh and
                // executive are rebuilt from the changed definition.
                MeshExec.OnMeshModified(GeomOperationTypes.ObjectTransform | GeomOperationTypes.DefinitionChange);

                MeshExec.Invalidate(ValidationTypes.MeshObject | ValidationTypes.ExecUpdateMesh);
            }
            catch(Exception err)
            {
                // Failures are only written to the debug output and are not rethrown, so the mode
                // stays active after a failed send.
                Debug.WriteLine(err.Message);
                Debug.WriteLine(err.StackTrace);
            }
        }
        public override void EndMode(bool cancelCommand = false)
        {
            // Base cleanup runs first, then all per-session stroke state is cleared, so a later
            // BeginMode starts without a stale curve or ray position.
            base.EndMode(cancelCommand);
            SelectedPoints.Clear();
            bSplineCurves.ReSet();
            currentCurve = null;
            lastMouseData = null;
            lastScreenX = 0;
            lastScreenY = 0;

            // The property grid goes back to the mesh object; BeginMode had pointed it at this
            // mode.
            GlobalFramework.UICallback.SetPropertyGridObject(MeshObject);
        }


        public void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
        {
            // Any property change on the paint command forces the mesh and its executive mesh to
            // be rebuilt.
            MeshObject.Invalidate(ValidationTypes.MeshObject | ValidationTypes.ExecUpdateMesh);
        }


        /// <summary>
        /// Inserts a point and its parameter so that the parameters stay in ascending order.
        /// </summary>
        /// <param name="vectToInsert">Point to insert.</param>
        /// <param name="paramToInsert">Parameter of the point to insert.</param>
        /// <param name="ptsToInterpolate">Points, kept in the order of their parameters (modified).</param>
        /// <param name="parameters">Sorted parameters (modified).</param>
        protected void ModifiedInsertionSort(IwVector3d vectToInsert, double paramToInsert, ref IwTArray<IwVector3d> ptsToInterpolate, ref IwTArray<double> parameters)
        {
            // The scan stops at the first parameter strictly greater than the new one, so equal
            // parameters go after the existing ones; inserting 0.4 into [0.1, 0.4, 0.9] gives
            // index 2 and [0.1, 0.4, 0.4, 0.9].
            int i = 0;

            for (i = 0; i < parameters.Size; ++i)
            {
                var tempParam = parameters[i];

                if (paramToInsert < tempParam)
                {
                    break;
                }
            }

            // If nothing is larger, i equals Size and the pair is appended; both arrays get the
            // same index, so point and parameter stay paired.
            parameters.InsertAt(i, paramToInsert);
            ptsToInterpolate.InsertAt(i, vectToInsert);
        }

        bool makingStraightLines = false;
        public override void MouseClick(object sender, IwMouseData mData)
        {
            // A click switches MouseMove into straight-line mode, where the second selected point
            // follows the cursor until MouseUp builds the curve.
            makingStraightLines = true;
            var mData2 = mData;
            // Stored so MouseUp can tell a click (less than 2 pixels of travel in each axis) from
            // a drag.
            mouseDownX = mData2.X;
            mouseDownY = mData2.Y;
            MouseIsDown = true;
            const IwProjectionPlaneType planeType = IwProjectionPlaneType.World_XZ_Plane;
            FirstPoint = false;

            IwSelectionType selType = IwSelectionType.PickNearestEntityIncludeDepth;
            
            Global.ClearSelectionHits();
            // When reference geometry is present, picking targets it instead of the nearest
            // entity.
            if (MeshObject.ReferenceGeometry != null)
            {
                selType = IwSelectionType.PickReferenceGeometry;
            }

            // The picked point is snapped against the points already selected, so the second click
            // can snap relative to the first.
            var selectedPointClick = new Selection(mData2.X, mData2.Y,
                planeType, selType, Global.ActiveViewport).PickAndSnap(MeshObject.SnappingParameters, SelectedPoints);

            SelectedPoints.Add(selectedPointClick);

        }

        public override void MouseUp(object sender, IwMouseData mData)
        {
            var mData2 = mData;

            // Right button accepts the whole mode; every other release finishes a stroke.
            if (mData2.RightButton) // accept
            {
                Accept();
            }
            else
            {
                int x1 = mData2.X;
                int y1 = mData2.Y;
                int x2 = lastScreenX;
                int y2 = lastScreenY;

                int delx = Math.Abs(x1 - x2);
                int dely = Math.Abs(y1 - y2);

                // A release within 5 pixels (Manhattan) of the last stroke position discards the
                // pending points and starts over with FirstPoint set.
                if (delx + dely < 5)
                {
                    FirstPoint = true;
                    SelectedPoints.ReSet();
                    return;
                }

                if (SelectedPoints.Size > 0)
                {
                    double dOnePixelDistance = Global.ActiveViewport.GetOnePixelSizeInWorldSpace(SelectedPoints[0].point);
                }

                double mouseDownDx = Math.Abs(x1 - mouseDownX);
                double mouseDownDy = Math.Abs(y1 - mouseDownY);


                // The release counts as a click when it is under 2 pixels from the mouse-down
                // position in both axes.
                if (mouseDownDx < 2 && mouseDownDy < 2)
                {
                    if (!makingStraightLines)
                    {
                        // Outside straight-line mode, a click is treated as the first point of a
                        // straight line, which turns on makingStraightLines.
                        MouseClick(sender, mData);
                        return;
                    }
                    else if (makingStraightLines == true)
                    {
                        // This branch reads SelectedPoints[0] and [1], so it relies on MouseMove
                        // having added the moving end point. The tolerance is 10% of their
                        // distance.
                        double distToBeThere = SelectedPoints[0].point.DistanceBetween(SelectedPoints[1].point) * dToleranceScale;

                        // currentCurve is a member variable
                        currentCurve = IwDrawReferenceGeometryUtility.CreateSplineCurveOnReferenceMeshFromTwoPoints(SelectedPoints[0], SelectedPoints[1], MeshExec.ReferenceGeometry, distToBeThere, lSampleNum);

                        // Straight-line mode ends here, so the next move goes back to freehand
                        // collection.
                        makingStraightLines = false;

                    }
                }
                // The last position that MouseMove processed is used when it is available,
                // otherwise the release position; SendCommand later reuses it.
                lastScreenX = (lastMouseData ?? mData2).X;
                lastScreenY = (lastMouseData ?? mData2).Y;

                // With no curve (for example, a drag that yielded two or fewer distinct points),
                // the selection is reset and no stroke is created.
                if (currentCurve == null)
                {
                    this.FirstPoint = true;
                    SelectedPoints.ReSet();
                    return;
                }

                IwVector3d ptRayCast = new IwVector3d();
                IwVector3d rayVecCheck = new IwVector3d();

                // The curve was flattened onto a plane perpendicular to a view ray, so firing
                // along a ray through the last position carries the plane points back onto the
                // mesh.
                Global.ActiveViewport.CreateWorldSpaceRay64(lastScreenX, lastScreenY, ref ptRayCast, ref rayVecCheck);
                rayVecCheck.Unitize();

                IwBSplineCurve projectedCurve;
                Teltazo.SolidsSharp.Core.IwTArray<IwVector3d> projectedpoints;
                Teltazo.SolidsSharp.Core.IwTArray<IwVector3d> projectedNormals;
                ProjectBSplineToMesh(currentCurve, rayVecCheck, out projectedCurve, out projectedpoints, out projectedNormals);

                double scaleFactor;

                // Fills this.vertices and this.normals with a ribbon: two vertices per projected
                // sample. scaleFactor comes back scaled to the stroke length.
                OglVerticesAndNormals(projectedpoints, projectedNormals, out scaleFactor);

                IwTArray<int> indices = new IwTArray<int>();

                // Each step of 2 joins sample pair (i, i+1) with the next pair (i+2, i+3) as the
                // triangles (i, i+1, i+3) and (i, i+3, i+2). Eight vertices give i = 0, 2, 4 and 6
                // triangles, and fewer than four vertices give none.
                for (int i = 0; i < this.vertices.Size - 3; i += 2)
                {
                    indices.Add(i);
                    indices.Add(i + 1);
                    indices.Add(i + 3);
                    indices.Add(i);
                    indices.Add(i + 3);
                    indices.Add(i + 2);
                }

                IwTArray<IwVector3f> verFloat = new IwTArray<IwVector3f>();
                IwTArray<IwVector3f> norFloat = new IwTArray<IwVector3f>();

                // The shaded cache takes single-precision arrays, so positions and normals are
                // converted from double.
                IwVector3f.ConvertArrayFromDouble(this.vertices, verFloat);

                IwVector3f.ConvertArrayFromDouble(this.normals, norFloat);



                // No texture coordinates are supplied; the mesh is drawn in blue as a dynamic
                // cache object.
                var ogsc = new OglShadedGraphicsCacheMesh(indices, verFloat, norFloat,
                new Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Core.IwVector2f>(), Colors.Blue, GraphicsCacheObjType.Dynamic, true);

                var bsc = new BrushStroke();
                bsc.bSplineCurve = projectedCurve;
                // The stroke gets arrays built from the shared buffers rather than the buffers
                // themselves, because those buffers are reset for every stroke.
                bsc.normals = new IwTArray<IwVector3d>(this.normals);
                bsc.vertices = new IwTArray<IwVector3d>(this.vertices);
                bsc.oglGCM = ogsc;
                bsc.offsetScale = scaleFactor;
                
                bStrokes.Add(bsc);

                // The stroke mesh is added to the mesh object's own graphic cache, so it is drawn
                // with the object using its materials.
                MeshObject.GraphicCache.MeshCaches.Add(ogsc);
                ogsc.SetAttributes(MeshObject, MeshObject, MeshObject.Materials, null, false, null, true, false);

                bSplineCurves.Add(projectedCurve);
                // The index is recorded right after the add, so it always equals the curve's
                // position in bSplineCurves.
                bSplineCurveIdx.Add(bSplineCurves.Size - 1);

                SelectedPoints.ReSet();

                // The previous application of the paint command is undone if possible and then
                // re-sent, so bSplineCurves, which now holds every stroke, is reapplied as one
                // command instead of stacking one application per stroke.
                m_PaintCmd.PublicUndoInternal(CommandStack.StackChangeType.UndoIfPossible);

                // Placeholder direction; SendCommand overwrites it with the unit view ray before
                // sending.
                m_PaintCmd.rayVector = new IwVector3d(1, 1, 1);

                SendCommand();

                DraggingMouse = false;
                // Dragging is cleared before the base handler runs, so Render shows the
                // three-point preview again.
                base.MouseUp(sender, mData);
            }
        }

        public override void MouseDown(object sender, IwMouseData mData)
        {
            // Axis and parallel snapping are switched off at every press, so snapping from a
            // previous drag does not carry over.
            ParallelAndPerpendicular = false;
            AxisSnapped = false;
            var mData2 = mData;
            mouseDownX = mData2.X;
            mouseDownY = mData2.Y;
            const IwSubObjectFilterType filterType = IwSubObjectFilterType.AllFilter;

            MouseIsDown = true;

            // The ribbon buffers are emptied at the start of each press; OglVerticesAndNormals
            // also resets them before filling.
            vertices.Clear();
            normals.Clear();

            // A pick is only made while fewer than two points are selected.
            if (SelectedPoints.Size < 2)
            {
                FirstPoint = false;
                IwSelectionType selType = IwSelectionType.PickNearestEntityIncludeDepth;

                Global.ClearSelectionHits();
                if (MeshObject.ReferenceGeometry != null)
                {
                    selType = IwSelectionType.PickReferenceGeometry;
                }
                var selectedPoint = Selection.PickPoint(mData2.X, mData2.Y, filterType, selType,
                    Global.ActiveViewport);

                if (selectedPoint.subObjectHit is IwMeshFace)
                {
                    var activeSelection = MeshObject.meshExecutive.CurrentSelection;
                }

                Global.RepaintAllViews();
            }
        }

        public override void MouseMove(object sender, IwMouseData mData)
        {
            // Normal selection is disabled on every move, so dragging a stroke does not change the
            // scene selection.
            GlobalFramework.UICallback.DisableSWSelection();

            var mData2 = mData;
            var selType = IwSelectionType.PickNearestEntityIncludeDepth;
            if (MeshObject.ReferenceGeometry != null)
            {
                selType = IwSelectionType.PickReferenceGeometry;
            }
            IwProjectionPlaneType projType = IwProjectionPlaneType.World_XZ_Plane;

            // Picking during movement uses the plane of the ray through the cursor rather than the
            // world XZ plane.
            projType = IwProjectionPlaneType.PlaneOfRaycastThroughPoint;
            if (s_InMoveMode)
            {
                // In move mode the base move handling takes over and no stroke points are
                // collected.
                ProcessMouseMoveInMoveMode(mData2);
                return;
            }

            Global.ClearSelectionHits();
            IwSelectedPoint selectedPointMove = new Selection(mData2.X, mData2.Y, projType, selType, Global.ActiveViewport).PickAndSnap(MeshObject.SnappingParameters, SelectedPoints);

            IwVector3d projectedPt = new IwVector3d();
            IwVector3d ptRaycast = new IwVector3d();
            IwVector3d rayVec = new IwVector3d();
            Global.ActiveViewport.CreateWorldSpaceRay64(mData2.X, mData2.Y, ref ptRaycast, ref rayVec);
            rayVec.Unitize();
            this.planeNorms.Add(rayVec);

            IwExtent3d boundingBoxCheck = MeshExec.Mesh.GetOrCalculateBoundingBox();

            // The box centre and diagonal length define the plane that stroke points are flattened
            // onto.
            IwVector3d boundingBoxCenter = (boundingBoxCheck.Min + boundingBoxCheck.Max)/2.0;
            double bbDiagonal = boundingBoxCheck.DiagonalVector.Length();

            // With no object under the cursor in freehand mode, only the position is remembered,
            // so MouseUp can still use it as the stroke end.
            if (selectedPointMove.objectHit == null && !makingStraightLines)
            {
                lastMouseData = mData2;

                ClearAlternateSelections(MeshObject);

                return;
            }
            if (makingStraightLines)
            {
                // Straight-line mode keeps SelectedPoints at the anchor plus one moving end: the
                // old end is replaced on every move.
                if (SelectedPoints.Size > 1)
                {
                    SelectedPoints.RemoveLast();
                }
                SelectedPoints.Add(selectedPointMove);
            }
            else
            {
                if (mData2.LeftButton)
                {
                    if (SelectedPoints.Size == 0)
                    {
                        SelectedPoints.Add(selectedPointMove);
                    }
                    else
                    {
                        // The second point is added only after a press or click has cleared
                        // FirstPoint.
                        if (SelectedPoints.Size == 1 && !FirstPoint)
                        {
                            SelectedPoints.Add(selectedPointMove);
                        }
                        else if (SelectedPoints.Size > 1)
                        {
                            // The distance is measured from the next-to-last point. At minPixDist
                            // 5, a move of 3 pixels across and 2 down (total 5) is not added, but
                            // 3 and 3 (total 6) is.
                            int lScreenDistance = Math.Abs(selectedPointMove.screenX - SelectedPoints.NextToLastElement.screenX) +
                                                  Math.Abs(selectedPointMove.screenY - SelectedPoints.NextToLastElement.screenY);

                            if (SelectedPoints.Size > 2 && lScreenDistance > minPixDist)
                            {
                                SelectedPoints.Add(selectedPointMove);
                            }
                            else if ((SelectedPoints.Size <= 2) && (lScreenDistance > minPixDist))
                            {
                                SelectedPoints.Add(selectedPointMove);
                                // Reaching the third point marks a drag, which hides the
                                // three-point preview in Render.
                                DraggingMouse = true;
                            }
                        }
                    }
                }
            }
            if (SelectedPoints.Size > 1 && mData2.LeftButton)
            {
                IwTArray<IwVector3d> ptsToInterp = new IwTArray<IwVector3d>();
                foreach (var point in SelectedPoints)
                {
                    if (ptsToInterp.Size > 0)
                    {
                        // Points closer than 1e-6 to the previously kept point are skipped, so the
                        // fit gets no coincident points.
                        if (ptsToInterp.LastElement.DistanceBetween(point.point) < .000001)
                        {
                            continue;
                        }
                    }
                    // The plane passes through the box centre moved half a diagonal along the ray
                    // and faces the ray direction, so all points land on one plane at the same
                    // depth.
                    IwGeometryUtilities.PointProjectToPlane((IwVector3d)point.point, boundingBoxCenter - 0.5*bbDiagonal*rayVec, rayVec,
                        ref projectedPt); // projects all points to the same plane and puts them in the projectedPt vector

                    ptsToInterp.Add(projectedPt);
                }

                if (currentCurve != null)
                {

                    // The previous preview curve is disposed before refitting, so only one curve
                    // is alive at a time.
                    currentCurve.Dispose();
                    currentCurve = null;
                }
                if (ptsToInterp.Size > 2)
                {
                    // More than six distinct points get a least-squares approximating curve, which
                    // smooths hand jitter; three to six are interpolated exactly.
                    if (ptsToInterp.Size > 6)
                    {
                        IwBSplineCurve.CreateApproximatingCurve(4, IwCurveParameterizationType.Uniform, 3, 3, ptsToInterp,
                            null, null, null, out currentCurve, false);
                    }
                    else if (ptsToInterp.Size > 2)
                    {
                        IwBSplineCurve.CreateInterpolatingCurve(IwCurveParameterizationType.Uniform, 3, 3, ptsToInterp, null, null, true, out currentCurve);
                    }
                    else
                    {
                        IwBSplineCurve.CreateLineSegment(3, ptsToInterp[0], ptsToInterp[1], out currentCurve);
                    }
                }
                // Remembering this event makes MouseUp fire its projection ray from the latest
                // drag position.
                this.lastMouseData = mData2;

                ClearAlternateSelections(MeshObject);
                Global.RepaintAllViews();


            }
        }
        public void OglVerticesAndNormals(
          IwTArray<IwVector3d> pnts,
          IwTArray<IwVector3d> norms,
          out double scaleFactor
            )
          
          {
            IwVector3d direction;
            double totalDist = 0;
            // Example: three points spaced 50 apart give a total length of 100 and a scaleFactor
            // of 0.2, so ribbon width and lift grow with stroke length.
            for (int i = 0; i < pnts.Size - 1; ++i)
            {
                totalDist += pnts[i].DistanceBetween(pnts[i + 1]);
            }

            scaleFactor = .002 * totalDist;

            vertices.ReSet();
            normals.ReSet();

            // the curve are used to create the shape of a cross section
            IwTArray<IwVector3d> pts = new IwTArray<IwVector3d>();
            pts.Add(new IwVector3d(0, 0, 0));
            pts.Add(new IwVector3d(.33, 1, 0));
            pts.Add(new IwVector3d(.66, 1, 0));
            pts.Add(new IwVector3d(1, 0, 0));

            IwBSplineCurve.CreateControlPointCurve(3, 3, pts, null, false, out IwBSplineCurve bsc); // positive y indexes up

            var pt = new IwVector3d();
            for (int i = 0; i < pnts.Size; ++i)
            {
                // Samples are mapped evenly onto the profile's 0..1 parameter; this needs at least
                // two points, because one point would divide by zero.
                var param = i * 1.0 / (pnts.Size - 1);
                bsc.EvaluatePoint(param, ref pt);
                var radiusHere = pt.y;
                IwVector3d C;
                C = new IwVector3d();
                // Each sample uses the direction to the next point, and the last one reuses the
                // direction from its predecessor.
                if (i + 1 < pnts.Size)
                    direction = pnts[i + 1] - pnts[i];
                else
                    direction = pnts[i] - pnts[i > 0 ? i - 1 : i];
                // The cross of the surface normal with the travel direction gives the sideways
                // axis across the stroke, in the surface plane.
                norms[i].CrossProduct(direction, ref C);
                C.Unitize();
                // Each sample yields a left and a right vertex, 10·radius·scaleFactor to either
                // side and lifted 3·scaleFactor along the normal. With scaleFactor 0.2 and radius
                // 0.75, that is ±1.5 sideways and 0.6 up.
                this.vertices.Add(pnts[i] + 10 * radiusHere * scaleFactor * C + 3 * scaleFactor * norms[i]);
                this.vertices.Add(pnts[i] - 10 * radiusHere * scaleFactor * C + 3 * scaleFactor * norms[i]);

                for (int j = 0; j < 2; ++j)
                {
                    this.normals.Add(norms[i]);
                }
            }
        }

        /// <summary>
        /// Samples the curve at 200 roughly equal spacings and fires a ray from each sample along
        /// planeNormal into the mesh. Each face hit contributes its hit point and unit face normal,
        /// added together so the two output lists stay index-aligned. Misses are reported and
        /// dropped, so the outputs can hold fewer than 200 entries, and bsCurve is interpolated
        /// through the hits only.
        /// </summary>
        public void ProjectBSplineToMesh(
            IwBSplineCurve curve,
            IwVector3d planeNormal,
            out IwBSplineCurve bsCurve,
            out Teltazo.SolidsSharp.Core.IwTArray<IwVector3d> newPoints,
            out Teltazo.SolidsSharp.Core.IwTArray<IwVector3d> newNorms)
        {
            var points = new Teltazo.SolidsSharp.Core.IwTArray<IwVector3d>();
            var norms = new Teltazo.SolidsSharp.Core.IwTArray<IwVector3d>();
            var points2 = new Teltazo.SolidsSharp.Core.IwTArray<IwVector3d>();
            IwExtent1d iE1;

            iE1 = curve.NaturalInterval;
            Teltazo.SolidsSharp.Core.IwTArray<double> peters = new Teltazo.SolidsSharp.Core.IwTArray<double>();

            var ee3 = new IwExtent3d();
            curve.CalculateBoundingBox(ref ee3);
            // The spacing tolerance is one thousandth of the largest dimension of the curve's
            // bounding box.
            var spaceTo = ee3.DiagonalVector.MaxDimension;

            curve.EquallySpacedPoints(iE1.Min, iE1.Max, 200, spaceTo/1000, points2, peters);

            SelectionHit retVal = default(SelectionHit);
            for (int i = 0; i < points2.Size; ++i)
            {
                var rayFire = MeshObject.RayFire(points2[i], planeNormal, ref retVal);
                if (rayFire)
                {
                    var hitFace = retVal.hitEntity as IwMeshFace;
                    if(hitFace != null)
                    {
                        // The flat normal of the hit face is used, not an interpolated vertex
                        // normal.
                        var normHere = MeshObject.Mesh.ComputeFaceNormal(hitFace.Index);
                        normHere.Unitize();
                        var ptHere = retVal.GetHitPoint();
                        norms.Add(normHere);
                        points.Add(ptHere);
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

            IwBSplineCurve.CreateInterpolatingCurve(IwCurveParameterizationType.Uniform, 3, 3, points, null, null, true, 
                out bsCurve);

            newPoints = points;
            newNorms = norms;
        }

        public override void BeginMode(AbstractSubObjectCommand workingCommand)
        {
            makingStraightLines = false;
            // A new command is made per session and its property changes trigger a mesh rebuild
            // through OnCommandPropChange.
            m_PaintCmd = new PaintOnMeshCmd(MeshExec);
            m_PaintCmd.PropertyChanged += new PropertyChangedEventHandler(OnCommandPropChange);

            GlobalFramework.UICallback.SetPropertyGridObject(this);

            Global.RepaintAllViews();
        }

        public override void Accept()
        {
            // Popping the command mode with both flags false completes the mode; the strokes were
            // already sent in MouseUp.
            Global.CommandModeController.PopCommandMode(false, false);
            Global.RepaintAllViews();
        }

        public override bool HasCommandFocusLocked()
        {
            // Always true, so this mode keeps the command focus while it is active.
            return true;
        }

        public IwPolyEdge AngleSnapEdge { get; set; }


        public IwPolyEdge ParallelSnapEdge { get; set; }

        // Send a command that snaps one edge to another (piggy backs off of the parallel command)
        public void SendSnapEdgeToEdgeCommand(IwPolyEdge edgeToModify,
            IwPolyEdge snapEdge)
        {
            // Compares the straight pairing (start to start, end to end) with the crossed pairing.
            // Example: edgeToModify from (0,0,0) to (1,0,0) and snapEdge from (1,0,0) to (0,0,0)
            // give 1 + 1 = 2 against 0, so the sense is reversed.
            double deltaStart = edgeToModify.StartPoint.DistanceBetween(snapEdge.StartPoint);
            double deltaEnd = edgeToModify.EndPoint.DistanceBetween(snapEdge.EndPoint);

            bool forwardSense = true;

            var otherDelta = edgeToModify.StartPoint.DistanceBetween(snapEdge.EndPoint) +
                                       edgeToModify.EndPoint.DistanceBetween(snapEdge.StartPoint);

            if (deltaStart + deltaEnd > otherDelta)
            {
                
               
                    forwardSense = false;
                
            }

            SnapEdgesCmd pc = new SnapEdgesCmd(SubDObject.SubDExec, edgeToModify, snapEdge, forwardSense);

            pc.Send();

            // After the snap the SubD topology is invalidated and a forced full update is run that
            // skips the subdivision meshes, then every view is repainted.
            SubDObject.Invalidate(ValidationTypes.Topology);

            SubDModelViewManager.MeshUpdateOptions mo =
                new SubDModelViewManager.MeshUpdateOptions();
            mo.ForceFullUpdate = true;
            mo.UpdateSubdivisionMeshes = false;

            SubDObject.SubDModelViewManager.UpdateMeshes(mo);

            Global.RepaintAllViews();
        }

    }
}
