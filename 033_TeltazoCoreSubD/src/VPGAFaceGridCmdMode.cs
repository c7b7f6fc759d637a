/*
 * Lets the user sketch grid curves onto a SubD object's reference geometry and turns them into
 * control-mesh faces through a FaceGridCmd. MouseDown, MouseMove and MouseUp collect picked points
 * in SelectedPoints. While the left button drags, MouseMove fits a preview B-spline into
 * currentCurve; on release, MouseUp stores a curve built from it in bSplineCurves and calls
 * SendCommand, which passes the curve list and the view-ray direction to the command. A click with
 * no drag instead starts a two-point line laid onto the reference mesh. The Delete key removes the
 * newest curve, and a right-button release accepts. Helper methods split curves into shared
 * transient points and segments, then walk them around the view ray to build faces in
 * brepToCreate.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using System.Windows.Media;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGASubObjectCommands;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGAGraphManager.WindowsInterface;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Util;

namespace Teltazo.CoreSubD
{
    /// <summary>
    /// Sketch state is per session: BeginMode resets the flags and creates the command and brep,
    /// and EndMode empties the curve, segment and point lists.
    /// </summary>
    public class VPGAFaceGridCmdMode : VPGASubDPointCollectionCmdMode
    {
        /// <summary>
        /// While set, MouseClick, MouseDown and MouseUp return at once and ignore input; BeginMode
        /// clears it.
        /// </summary>
        protected bool surfaceCreated;
        // Making first straight lines:
        private bool makingStraightLines;

        /// <summary>
        /// Created in BeginMode and bound to SubDExec. Its PropertyChanged event invalidates the
        /// object through OnCommandPropChange. SendCommand and the Delete key both send it.
        /// </summary>
        private FaceGridCmd faceGridCmd { get; set; }

        /// <summary>
        /// Receives the standalone vertices from CreatePolyVertAndTransientPt and the faces from
        /// CreateFaceFromSegmentArray; BeginMode replaces it with a new brep using tolerance 1e-12.
        /// </summary>
        protected IwPolyBrep brepToCreate;
        /// <summary>
        /// Backing value for CreateFacesButton.
        /// </summary>
        protected bool createFaces;
        protected bool alreadyClicked;
        /// <summary>
        /// Manhattan screen distance, in pixels, that the cursor must exceed from the next-to-last
        /// point before MouseMove appends another point to a drag.
        /// </summary>
        protected double minPixDist = 5;
        /// <summary>
        /// lastScreenX and lastScreenY are copied from lastMouseData near the end of each MouseUp.
        /// They are the reference for MouseUp's 5-pixel check and the pixel that SendCommand casts
        /// its ray through; EndMode zeroes them.
        /// </summary>
        int lastScreenX;
        int lastScreenY;
        /// <summary>
        /// Latest mouse data seen by MouseMove, including moves that hit nothing; MouseUp reads its
        /// X and Y.
        /// </summary>
        IwMouseData lastMouseData;
        /// <summary>
        /// Unit view direction set in SendCommand. FindSegmentWithLeastAngle uses it as the axis
        /// for its counter-clockwise angles, so face walks depend on the last ray cast.
        /// </summary>
        IwVector3d rayVector;
        /// <summary>
        /// Origin of the ray that SendCommand builds; only the direction is used afterwards.
        /// </summary>
        IwVector3d rayPoint;
        /// <summary>
        /// Setting this stores the flag and calls SendCommand at once; with no curves drawn yet,
        /// that call returns without doing anything.
        /// </summary>
        public bool CreateFacesButton
        {
            get { return createFaces; }
            set
            {
                createFaces = value;
                SendCommand();
            }
        }
        /// <summary>
        /// Finished strokes, one per accepted MouseUp. Render draws them, SendCommand hands them to
        /// the command as oldCurves, and Delete drops the newest.
        /// </summary>
        protected IwTArray<IwBSplineCurve> bSplineCurves = new IwTArray<IwBSplineCurve>();
        /// <summary>
        /// Segments between neighbouring split points of every curve, appended by
        /// CreateTransientPointObjectsAndCurveSegments and walked by ClassifyPointsAndSegments and
        /// PropagateEdgesAndCreateFaces.
        /// </summary>
        protected IwTArray<IwCurveSegment> allCurves = new IwTArray<IwCurveSegment>();
        /// <summary>
        /// Refilled by CreateNewBSplineCurvesOnSurface(tol) with one resampled curve per entry of
        /// bSplineCurves, in the same order.
        /// </summary>
        IwTArray<IwBSplineCurve> newBSplineCurves = new IwTArray<IwBSplineCurve>();
        /// <summary>
        /// Every transient point created so far. CreatePolyVertAndTransientPt searches this list so
        /// that curves meeting at the same location share one point and one vertex.
        /// </summary>
        protected IwTArray<IwTransientPoint> allTransientPoints = new IwTArray<IwTransientPoint>();
        /// <summary>
        /// Preview of the stroke in progress. MouseMove disposes and rebuilds it on each drag step,
        /// and MouseUp stores a curve built from it.
        /// </summary>
        protected IwBSplineCurve currentCurve;
        /// <summary>
        /// Scales the straight-line tolerance. Two picked points 20 units apart give a tolerance of
        /// 20 × 0.1 = 2 for laying the line onto the reference mesh.
        /// </summary>
        double dToleranceScale = 0.1;
        /// <summary>
        /// Sample count passed to the straight-line builder with the tolerance above.
        /// </summary>
        int lSampleNum = 50;
        /// <summary>
        /// Radius within which CreatePolyVertAndTransientPt reuses an existing transient point
        /// instead of creating a new one.
        /// </summary>
        double distForCurves;
        bool debugMe = false;

        /// <summary>
        /// mouseDownX and mouseDownY hold the press position recorded by MouseDown or MouseClick.
        /// MouseUp compares them with the release position, and a move under 2 pixels on both axes
        /// counts as a click.
        /// </summary>
        int mouseDownX;
        int mouseDownY;

        /// <summary>
        /// Raises every invalidation flag used in this mode on the SubD object, so any property
        /// change on faceGridCmd refreshes selection, values, colour, layout, drawing and
        /// references; SendCommand and Delete raise the same set.
        /// </summary>
        public virtual void OnCommandPropChange(object sender, System.ComponentModel.PropertyChangedEventArgs propChangeArg)
        {
            SubDObject.Invalidate(ValidationTypes.Selection |
                ValidationTypes.Value |
                ValidationTypes.Color |
                ValidationTypes.Layout |
                ValidationTypes.DrawDynamic |
                ValidationTypes.DrawRef |
                ValidationTypes.References);
        }

        /// <summary>
        /// Reports 0 while the control mesh has no faces and 1 once it has any, using EmptySubd.
        /// </summary>
        public override int GetCommandExecuteCount()
        {
            if (EmptySubd())
            {
                return 0;
            }

            return 1;
        }


        /// <summary>
        /// Checks to see if the subd is empty or not
        /// </summary>
        public bool EmptySubd()
        {
            IwTArray<IwPolyFace> polyFaces = null;

            // A null face array is treated the same as an empty one.
            polyFaces = SubDObject.SubDExec.ControlMesh.GetPolyFaces();

            if (polyFaces == null || polyFaces.Size == 0)
            {
                return true;
            }

            return false;
        }


        /// <summary>
        /// Splits a point sequence wherever a step is much longer than the first steps, fits an
        /// interpolating B-spline to each run, and joins the pieces. It returns IW_FAIL if the
        /// index list is unpaired or the join yields nothing.
        /// </summary>
        IwStatus CreateCurveFromPoints(IwTArray<IwVector3d> Pnts, out IwBSplineCurve resultCrv)
        {
            resultCrv = null;

            // factor for being behind an object
            double behindObject = 10;

            // Flat list of start and end indices; entries 2i and 2i + 1 bound the i-th run of
            // points.
            IwTArray<int> ptIndecesForTessellation = new IwTArray<int>();

            int numPts = Pnts.Size;
            // With fewer than three points the list stays empty and no runs are found.
            if (numPts >= 3)
            {
                double minDistSqr = 0;
                double distSqr12 = Pnts[0].DistanceBetweenSquared(Pnts[1]);
                double distSqr23 = Pnts[1].DistanceBetweenSquared(Pnts[2]);
                // Baseline spacing is the smaller squared length of the first two steps.
                minDistSqr = Math.Min(distSqr12, distSqr23);
                int prevIndex = 0;
                ptIndecesForTessellation.Add(prevIndex);
                // Trace with points 0 to 4, unit steps except a step of 5 from 2 to 3: the
                // baseline is 1 and the threshold is 10. Step 2→3 (25) adds 2, 2, 3, 3, and the
                // last point adds 4. The list 0,2,2,3,3,4 gives runs 0–2, 2–3 and 3–4.
                for (int j = 0; j < numPts - 1; j++)
                {
                    IwVector3d v1 = Pnts[j];
                    IwVector3d v2 = Pnts[j + 1];
                    // Squared lengths are compared, so a factor of 10 on squares means a step
                    // about 3.16 times the baseline spacing.
                    if (v1.DistanceBetweenSquared(v2) >= (minDistSqr * behindObject))
                    {
                        ptIndecesForTessellation.Add(j);
                        // When the long step starts the current run, the pair it closes has equal
                        // indices and is skipped later; otherwise the run up to j is closed and
                        // the long step itself becomes a two-point pair.
                        if (j != prevIndex)
                        {
                            ptIndecesForTessellation.Add(j);
                            ptIndecesForTessellation.Add(j + 1);

                            // If the long step ends at the last point, its pair already closes the
                            // list, so the loop stops before opening a new run.
                            if (j + 1 == numPts - 1)
                            {
                                break;
                            }
                        }
                        prevIndex = j + 1;
                        ptIndecesForTessellation.Add(prevIndex);
                    }
                    // The last point closes whatever run is still open.
                    if (j + 1 == (numPts - 1))
                    {
                        ptIndecesForTessellation.Add(j + 1);
                    }
                }
            }
            // An odd count means a run was opened but never closed.
            if (ptIndecesForTessellation.Size % 2 != 0)
            {
                return IwStatus.IW_FAIL;
            }

            IwTArray<IwBSplineCurve> degenerateCurves = new IwTArray<IwBSplineCurve>();

            // find the number of pairs
            int numPointPairs = ptIndecesForTessellation.Size / 2;

            IwTArray<IwVector3d> curvePts = new IwTArray<IwVector3d>();

            for (int i = 0; i < numPointPairs; i++)
            {
                int startIndex = ptIndecesForTessellation[2 * i];
                int endIndex = ptIndecesForTessellation[2 * i + 1];

                // skip pairs of the same index.
                if (startIndex != endIndex)
                {
                    // Each run copies its points inclusive of both ends, so neighbouring runs
                    // share their boundary point.
                    for (int k = startIndex; k <= endIndex; k++)
                    {
                        curvePts.Add(Pnts[k]);
                    }
                    IwBSplineCurve curve = null;
                    // Chord-length parameterised interpolation through the run's points; curvePts
                    // is cleared after each fit and reused.
                    IwBSplineCurve.CreateInterpolatingCurve(IwCurveParameterizationType.IW_CPT_Chord, 3, 3, curvePts
                        , null, null, true, out curve);
                    degenerateCurves.Add(curve);
                    curvePts.ReSet();
                }
            }

            // if there is only one, return it.
            if (degenerateCurves.Size == 1)
            {
                resultCrv = degenerateCurves[0];
                return IwStatus.IW_SUCCESS;
            }

            // join all degenerate curves into one B-Spline curve.
            IwBSplineCurve.CreateByJoining(degenerateCurves, null, ref resultCrv);
            // A null result from the join is reported as failure.
            if (resultCrv == null)
            {
                return IwStatus.IW_FAIL;
            }
            return IwStatus.IW_SUCCESS;
        }



        /// <summary>
        /// Beginn the face grid mode
        /// </summary>
        public override void BeginMode(AbstractSubObjectCommand workingCommand)
        {
            // Clears the session flags and creates a fresh command bound to SubDExec, hooking its
            // property changes to OnCommandPropChange.
            surfaceCreated = false;
            makingStraightLines = false;
            brepToCreate = null;
            faceGridCmd = new FaceGridCmd(SubDExec);
            faceGridCmd.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(OnCommandPropChange);

            //Set the object the user can see and manipulate in the property grid.
            GlobalFramework.UICallback.SetPropertyGridObject(this);

            if (brepToCreate == null)
            {
                brepToCreate = new IwPolyBrep(1e-12);
            }
            // Repaints so the help strings from Render appear as soon as the mode starts.
            VPGATopLevelObjects.Global.RepaintAllViews();
        }

        /// <summary>
        /// End Mode
        /// </summary>
        public override void EndMode(bool cancelCommand = false)
        {
            // The base class ends first, then every sketch list, the preview curve and the saved
            // mouse state are cleared. BeginMode does not clear these lists, so this is where they
            // are emptied between sessions.
            base.EndMode(cancelCommand);
            SelectedPoints.Clear();
            bSplineCurves.ReSet();
            allCurves.ReSet();
            newBSplineCurves.ReSet();
            allTransientPoints.ReSet();
            currentCurve = null;
            lastMouseData = null;
            lastScreenX = 0;
            lastScreenY = 0;
            // The property grid goes back to showing the SubD object instead of this mode.
            GlobalFramework.UICallback.SetPropertyGridObject(SubDObject);
        }

        public override string ToString()
        {
            return "Face Grid:";
        }


        /// <summary>
        /// Render
        /// </summary>
        public override void Render(Viewport viewport)
        {
            // Help text is drawn only in the active viewport; the geometry below is drawn in every
            // viewport.
            if (viewport == Global.ActiveViewport)
            {
                Viewport.DrawHelpStringsOnScreen(new string[] { "First Draw a Set of Grid Curves in One Direction",
                                                                "Second Draw a Set of Crossing Grid Curves in other Direction",
                                                                "Right Click to Accept" }, 5, 30,
                                                Global.PlatformSettings.TextColor);
            }

            // With exactly two points a red line joins them (the rubber-band straight line or the
            // first drag step). With three points and no drag in progress, a blue line joins the
            // last two and the next-to-last point is marked in red.
            if (SelectedPoints.Size > 1)
            {
                if (SelectedPoints.Size == 2)
                {
                    viewport.DrawScreenSpaceLine(SelectedPoints[0].point,
                        SelectedPoints[1].point,
                        Global.PlatformSettings.EdgeThicknessPixels,
                        Colors.Red, true);
                }
                if (SelectedPoints.Size == 3)
                {
                    if (!DraggingMouse)
                    {
                        viewport.DrawScreenSpaceLine(SelectedPoints.LastElement.point,
                            SelectedPoints.NextToLastElement.point,
                            Global.PlatformSettings.EdgeThicknessPixels,
                            Colors.Blue, true);
                        viewport.DrawScreenSpacePoint(SelectedPoints.NextToLastElement.point,
                            Global.PlatformSettings.VertexSizePixels + 2,
                            Colors.Red, true);
                    }
                }
            }

            // Each stored curve is tessellated again on every frame and drawn as a screen-space
            // polyline.
            foreach (IwBSplineCurve bCurve in bSplineCurves)
            {
                IwTArray<IwVector3d> arrayPts = new IwTArray<IwVector3d>();


                bCurve.Tessellate(bCurve.NaturalInterval, 0, 5.0, 3, null, arrayPts);
                viewport.DrawScreenSpacePolyline(arrayPts, 1, Colors.Red, true);
            }
            if (currentCurve != null)
            {
                // A disposed preview curve is dropped here instead of being tessellated.
                if (currentCurve.IsDisposed)
                {
                    currentCurve = null;
                }
            }

            if (currentCurve != null)
            {
                IwTArray<IwVector3d> arrayPts = new IwTArray<IwVector3d>();


                currentCurve.Tessellate(currentCurve.NaturalInterval, 0, 5.0, 3, null, arrayPts);
                viewport.DrawScreenSpacePolyline(arrayPts, 1, Colors.Red, true);
            }

            SkipDrawingSelectedPoints = true;
        }

        /// <summary>
        /// Keeps the parameter and point arrays parallel and ascending. The new pair goes before
        /// the first larger parameter, so equal values go after the existing ones. Inserting 0.25
        /// into [0, 0.5, 1] stops at index 1 and gives [0, 0.25, 0.5, 1]; inserting 0.5 lands at
        /// index 2.
        /// </summary>
        protected void ModifiedInsertionSort(IwVector3d vectToInsert, double paramToInsert, ref IwTArray<IwVector3d> ptsToInterpolate, ref IwTArray<double> parameters)
        {
            int jj = 0;

            // Find index: 
            for (jj = 0; jj < parameters.Size; jj++)
            {
                double curParam = parameters[jj];
                if (paramToInsert < curParam)
                {
                    break;
                }
            }
            // Arrays sorted. Lets add:                
            parameters.InsertAt(jj, paramToInsert);
            ptsToInterpolate.InsertAt(jj, vectToInsert);
        }


        /// <summary>
        /// Resamples a curve onto the reference geometry by bisecting its parameter range. Each
        /// interval's midpoint is projected to the closest reference point and inserted in
        /// parameter order, then an approximating B-spline is fitted through all samples. The range
        /// is taken as 0 to 1, and the two end samples are the curve's own end points, not
        /// projections.
        /// </summary>
        protected IwBSplineCurve CreateNewBSplineCurvesOnSurface(IwBSplineCurve bspline, double tol)
        {
            IwExtent1d initialParamExtent = new IwExtent1d(0, 1);
            IwTArray<IwExtent1d> paramExtentQueue = new IwTArray<IwExtent1d>();
            IwTArray<IwVector3d> pointsToInterpolate = new IwTArray<IwVector3d>();
            IwTArray<double> parameters = new IwTArray<double>();
            IwVector3d pt = new IwVector3d();
            bspline.EvaluatePoint(0, ref pt);
            IwVector3d lastPoint = new IwVector3d();
            bspline.EvaluatePoint(1, ref lastPoint);

            pointsToInterpolate.Add(pt);
            pointsToInterpolate.Add(lastPoint);
            parameters.Add(0);
            parameters.Add(1);
            paramExtentQueue.Add(initialParamExtent);
            int numIterations = 0;
            bspline.Length(new IwExtent1d(0, 1), 1e-12, out double curveLength);
            // Iteration budget is curve length over tolerance; a curve of length 10 with tol 0.5
            // allows at most 20 midpoint projections.
            double maxNumIterations = curveLength / tol;
            IwVector3d closestPoint = new IwVector3d();
            double distance = 0;
            int closestIndex = 0;
            while (paramExtentQueue.Size > 0)
            {
                numIterations = numIterations + 1;

                // Intervals are taken from the back and their halves are inserted at the front, so
                // the queue runs breadth-first and coarse levels are sampled before fine ones.
                IwExtent1d currentParamExtent = paramExtentQueue.LastElement;
                paramExtentQueue.RemoveLast();

                double midPointParameter = (currentParamExtent.Min + currentParamExtent.Max) * .5;

                // Evaluate midpoint of curve.
                IwVector3d evaluatedPoint = new IwVector3d();
                bspline.EvaluatePoint(midPointParameter, ref evaluatedPoint);

                // Find closest point on surface.
                SubDObject.SubDExec.ReferenceGeometry.ClosestPoint(evaluatedPoint, 1.7976931348623158e+307, ref distance, ref closestPoint, ref closestIndex);

                // Insert closest point and parameter into list in parameter order.
                ModifiedInsertionSort(closestPoint, midPointParameter, ref pointsToInterpolate, ref parameters);
                if (debugMe)
                {
                    GfxShortcuts.Red();
                    evaluatedPoint.Draw();
                    GfxShortcuts.Black();
                    closestPoint.Draw();
                }
                // Split current parameter region and continue refinement on both.
                IwExtent1d currFirstParamExtent = new IwExtent1d(currentParamExtent.Min, midPointParameter);
                IwExtent1d currSecondParamExtent = new IwExtent1d(midPointParameter, currentParamExtent.Max);
                // An interval is split only while budget remains and it is at least 1% of the
                // total length; for length 10, intervals shorter than 0.1 are never split.
                if (numIterations < maxNumIterations)
                {
                    bspline.Length(currentParamExtent, 1e-12, out double curParamExtLength);
                    if (curParamExtLength >= (curveLength / 100.0))
                    {
                        paramExtentQueue.InsertAt(0, currFirstParamExtent);
                        paramExtentQueue.InsertAt(0, currSecondParamExtent);
                    }
                }
            }

            // Create new bspline curve                          
            IwBSplineCurve newbsplineCurve = new IwBSplineCurve(3);
            // The count argument equals the number of samples collected, using the same chord
            // parameterisation as the sketch curves.
            IwBSplineCurve.CreateApproximatingCurve(pointsToInterpolate.Size,
                (IwCurveParameterizationType.IW_CPT_Chord),
                                    3, 3, pointsToInterpolate, null, null, null, out newbsplineCurve, false);
            return newbsplineCurve;
        }

        /// <summary>
        /// Rebuilds newBSplineCurves from scratch, resampling each stored curve with the same
        /// tolerance.
        /// </summary>
        protected void CreateNewBSplineCurvesOnSurface(double tol)
        {
            newBSplineCurves.ReSet();
            foreach (IwBSplineCurve bspline in bSplineCurves)
            {
                IwBSplineCurve newCurve = new IwBSplineCurve(3);
                newCurve = CreateNewBSplineCurvesOnSurface(bspline, tol);

                newBSplineCurves.Add(newCurve);
            }
            if (debugMe)
            {
                GfxShortcuts.Erase();
                foreach (IwBSplineCurve bspline in newBSplineCurves)
                {
                    GfxShortcuts.Red();
                    bspline.Draw();
                }
                GfxShortcuts.Show();
            }

        }



        /// <summary>
        /// Does nothing until at least one curve exists. Otherwise it casts a ray through the last
        /// saved screen position, stores its unit direction in rayVector for the angle walks, hands
        /// the ray and curves to the command, and marks the mesh vertices modified.
        /// </summary>
        public override void SendCommand()
        {
            if (bSplineCurves.Size == 0)
            {
                return;
            }
            // rayVector is normalised so later angle calculations get a unit axis.
            Global.ActiveViewport.CreateWorldSpaceRay64(lastScreenX, lastScreenY, ref rayPoint, ref rayVector);
            rayVector.Unitize();
            faceGridCmd.rayVector = rayVector;
            faceGridCmd.oldCurves = bSplineCurves;
            faceGridCmd.Send();
            IwPolyBrep after = ((VPGASubDObject)Global.CurrentEditingObject).SubDExec.ControlMesh;
            IwTArray<IwPolyFace> facesAfter = new IwTArray<IwPolyFace>();
            after.GetPolyFaces(facesAfter);
            SubDExec.OnMeshModified(GeomOperationTypes.Vertices);
            SubDObject.Invalidate(ValidationTypes.Selection |
                                    ValidationTypes.Value |
                                    ValidationTypes.Color |
                                    ValidationTypes.Layout |
                                    ValidationTypes.DrawDynamic |
                                    ValidationTypes.DrawRef |
                                    ValidationTypes.References);
        }

        /// <summary>
        /// A transient point with exactly one adjacent segment is a dangling curve end and is
        /// marked done. Any segment touching such a point is done too, since it cannot bound a
        /// face. A segment with a done end on a segment of a different curve at either endpoint
        /// gains one timesVisited; the start endpoint is checked first and the end only if nothing
        /// was found.
        /// </summary>
        protected void ClassifyPointsAndSegments()
        {
            int numPts = allTransientPoints.Size;
            for (int i = 0; i < numPts; i++)
            {
                IwTransientPoint tPt = allTransientPoints[i];
                if (tPt.adjCurveSegments.Size == 1)
                {
                    tPt.isDone = true;
                }
            }

            numPts = allCurves.Size;
            for (int i = 0; i < numPts; i++)
            {
                bool visited = false;
                IwCurveSegment cSeg = allCurves[i];
                IwTransientPoint csEP0 = cSeg.StartPoint;
                IwTransientPoint csEP1 = cSeg.EndPoint;
                if (csEP0.isDone || csEP1.isDone)
                {
                    cSeg.isDone = true;
                }

                foreach (IwCurveSegment adjSeg in csEP0.adjCurveSegments)
                {
                    if (cSeg.bSCurve != adjSeg.bSCurve)
                    {
                        if (adjSeg.StartPoint.isDone)
                        {
                            cSeg.timesVisited++;
                            visited = true;
                            break;
                        }
                        if (adjSeg.EndPoint.isDone)
                        {
                            cSeg.timesVisited++;
                            visited = true;
                            break;
                        }
                    }
                }
                if (!visited)
                {
                    foreach (IwCurveSegment adjSeg in csEP1.adjCurveSegments)
                    {
                        if (cSeg.bSCurve != adjSeg.bSCurve)
                        {
                            if (adjSeg.StartPoint.isDone)
                            {
                                cSeg.timesVisited++;
                                visited = true;
                                break;
                            }
                            if (adjSeg.EndPoint.isDone)
                            {
                                cSeg.timesVisited++;
                                visited = true;
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The segment count is read once, then each segment gets one attempt to seed a face
        /// through CreateFaceFromSegment.
        /// </summary>
        protected void PropagateEdgesAndCreateFaces(ref HashSet<IwPolyVertex> usedVerts)
        {
            int initialNumOfCurves = allCurves.Size;
            for (int initialSegIndex = 0; initialSegIndex < initialNumOfCurves; initialSegIndex++)
            {
                IwCurveSegment cSeg = allCurves[initialSegIndex];
                CreateFaceFromSegment(cSeg, ref usedVerts);
            }
        }


        /// <summary>
        /// Create a face or faces from a single curve segment
        /// </summary>
        /// <returns> true if a face has been created!</returns>
        protected bool CreateFaceFromSegment(IwCurveSegment curve, ref HashSet<IwPolyVertex> usedVerts)
        {
            if (curve.isDone)
            {
                return false;
            }

            // Check the end point first
            IwTransientPoint endPt = curve.EndPoint;
            IwPolyFace faceMade = CreateFaceFromSegmentAndPoint(curve, endPt, ref usedVerts);
            if (faceMade == null)
            {
                faceMade = CreateFaceFromSegmentAndPoint(curve, curve.StartPoint, ref usedVerts);
            }

            if (faceMade == null)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Find the segemnt with the least angle from curve starting at ptToExplore
        /// </summary>
        protected IwCurveSegment FindSegmentWithLeastAngle(IwCurveSegment curve, IwTransientPoint ptToExplore
            , out IwTransientPoint newPtToExplore)
        {
            newPtToExplore = null;

            // Get all curve segments, all bSplines to which ptToExplore is adjacent to.
            IwCurveSegment nextSegment = null;
            IwTArray<IwCurveSegment> adjSegs = ptToExplore.adjCurveSegments;

            double minDeg = 1.7976931348623158e+307;

            // Compute vector of given curve segment:
            IwVector3d sourceVect = new IwVector3d();

            // sourceVect runs from ptToExplore back along the incoming segment's chord, not along
            // the curve's shape.
            if (curve.EndPoint == ptToExplore)
            {
                sourceVect = curve.StartPoint.point - curve.EndPoint.point;
            }
            else
            {
                sourceVect = curve.EndPoint.point - curve.StartPoint.point;
            }

            // A zero-length incoming chord has no direction, so the walk stops.
            if (sourceVect.Length() < 1.0E-12)
            {
                return null;
            }

            for (int i = 0; i < adjSegs.Size; i++)
            {
                IwCurveSegment adjSeg = adjSegs[i];

                if (adjSeg.bSCurve != curve.bSCurve)
                {
                    // compute vector of next Adjacent Segment:
                    IwVector3d adjSegVect = new IwVector3d();
                    if (adjSeg.EndPoint == ptToExplore)
                    {
                        adjSegVect = adjSeg.StartPoint.point - adjSeg.EndPoint.point;
                    }
                    else
                    {
                        adjSegVect = adjSeg.EndPoint.point - adjSeg.StartPoint.point;
                    }

                    // Zero-length candidates are skipped because their angle is undefined.
                    if (adjSegVect.Length() < 1.0E-12)
                    {
                        continue;
                    }

                    // compute in plane, counter-clockwise angle between 2 vectors
                    double angle = rayVector.CCWPositiveAngleBetweenInDegrees(adjSegVect, sourceVect);
                    // The comparison is strict, so on a tie the earliest adjacent segment in the
                    // list is kept.
                    if (angle < minDeg)
                    {
                        minDeg = angle;
                        nextSegment = adjSeg;
                    }


                }
            }

            if (nextSegment != null)
            {
                if (nextSegment.StartPoint == ptToExplore)
                {
                    newPtToExplore = nextSegment.EndPoint;
                }
                else
                {
                    newPtToExplore = nextSegment.StartPoint;
                }
            }

            // No adjacent segment found
            if (nextSegment == null)
            {
                return null;
            }

            // Make sure we didn't already visit something.
            if (nextSegment.isDone)
            {
                return null;
            }
            return nextSegment;
        }

        /// <summary>
        /// Turns a closed chain of segments into one vertex loop and creates a face from it, gluing
        /// edges in brepToCreate. Each segment's timesVisited is bumped, and every vertex used is
        /// recorded in usedVerts. For a chain A→B, B→C, C→D, D→A the loop built is B, C, D, A.
        /// </summary>
        protected IwPolyFace CreateFaceFromSegmentArray(IwTArray<IwCurveSegment> segmentArray, ref HashSet<IwPolyVertex> usedVerts)
        {
            IwPolyFace face = null;

            IwTArray<IwPolyVertex> meshCreationVerts = new IwTArray<IwPolyVertex>();
            IwTArray<IwVector3d> meshCreationPts = new IwTArray<IwVector3d>();

            int numOfSegs = segmentArray.Size;
            for (int i = 0; i < numOfSegs; i++)
            {
                IwCurveSegment curSeg = segmentArray[i];
                curSeg.timesVisited++;
                // Each matching branch appends exactly one vertex per segment, which keeps
                // meshCreationVerts[i - 1] pointing at the vertex taken from the previous segment.
                if (meshCreationVerts.Size > 0)
                {
                    // If current segment not adjacent to last segment. Swap.
                    if (curSeg.EndPoint.vert != meshCreationVerts[i - 1] &&
                        curSeg.StartPoint.vert != meshCreationVerts[i - 1])
                    {
                        IwTransientPoint lastStart = segmentArray[i - 1].StartPoint;
                        IwTransientPoint lastEnd = segmentArray[i - 1].EndPoint;
                        IwTransientPoint start = curSeg.StartPoint;
                        IwTransientPoint end = curSeg.EndPoint;
                        // The current segment does not touch the last vertex, so the endpoint of
                        // the previous segment that it shares is appended instead.
                        if (lastStart == start || lastStart == end)
                        {
                            if (!usedVerts.Contains(segmentArray[i - 1].StartPoint.vert))
                            {
                                usedVerts.Add(segmentArray[i - 1].StartPoint.vert);
                            }
                            meshCreationVerts.Add(lastStart.vert);
                            meshCreationPts.Add(lastStart.point);
                        }
                        else if (lastEnd == start || lastEnd == end)
                        {
                            meshCreationVerts.Add(segmentArray[i - 1].EndPoint.vert);
                            meshCreationPts.Add(segmentArray[i - 1].EndPoint.point);
                            if (!usedVerts.Contains(lastEnd.vert))
                            {
                                usedVerts.Add(lastEnd.vert);
                            }
                        }
                    }
                    else
                    {
                        // The current segment continues from the last vertex, so its other
                        // endpoint is appended.
                        if (curSeg.EndPoint.vert == meshCreationVerts[i - 1])
                        {
                            meshCreationVerts.Add(curSeg.StartPoint.vert);
                            if (!usedVerts.Contains(segmentArray[i].StartPoint.vert))
                            {
                                usedVerts.Add(segmentArray[i].StartPoint.vert);
                            }
                            meshCreationPts.Add(curSeg.StartPoint.point);
                        }
                        else
                        {
                            meshCreationVerts.Add(curSeg.EndPoint.vert);
                            if (!usedVerts.Contains(segmentArray[i].EndPoint.vert))
                            {
                                usedVerts.Add(segmentArray[i].EndPoint.vert);
                            }
                            meshCreationPts.Add(curSeg.EndPoint.point);
                        }
                    }
                }
                // The first segment seeds the loop with its end vertex.
                if (meshCreationVerts.Size == 0)
                {
                    if (!usedVerts.Contains(segmentArray[i].EndPoint.vert))
                    {
                        usedVerts.Add(segmentArray[i].EndPoint.vert);
                    }
                    meshCreationVerts.Add(curSeg.EndPoint.vert);
                    meshCreationPts.Add(curSeg.EndPoint.point);
                }
            }
            face = brepToCreate.CreateFaceAndGlueEdges(meshCreationPts, meshCreationVerts, out IwTArray<IwPolyEdge> edges);
            if (debugMe)
            {
                GfxShortcuts.Erase();
                face.Draw();
                GfxShortcuts.Show();
            }
            return face;

        }



        /// <summary>
        /// Walks from ptToExplore, taking the least-angle segment each time, until the chain has at
        /// least three segments and the newest one touches ptToExplore or the starting segment's
        /// far end. The first step always continues because the size check holds. A closed triangle
        /// or quad is then passed to CreateFaceFromSegmentArray. If any step finds no usable
        /// segment, no face is made and null is returned.
        /// </summary>
        protected IwPolyFace CreateFaceFromSegmentAndPoint(IwCurveSegment curve, IwTransientPoint ptToExplore
            , ref HashSet<IwPolyVertex> usedVerts)
        {
            IwTransientPoint startingPoint = null;

            if (curve.EndPoint == ptToExplore)
            {
                startingPoint = curve.StartPoint;
            }
            else
            {
                startingPoint = curve.EndPoint;
            }

            IwTArray<IwCurveSegment> crvAry = new IwTArray<IwCurveSegment>();
            crvAry.Add(curve);

            IwCurveSegment lastSegment = curve;
            IwTransientPoint lastPt = ptToExplore;
            IwCurveSegment newSeg;
            do
            {
                newSeg = FindSegmentWithLeastAngle(lastSegment, lastPt, out IwTransientPoint newPtToExplore);
                if (newSeg == null)
                {
                    return null;
                }
                lastPt = newPtToExplore;
                lastSegment = newSeg;
                crvAry.Add(newSeg);
            }
            while (crvAry.Size <= 2 || (!(newSeg.StartPoint == ptToExplore || newSeg.EndPoint == ptToExplore || newSeg.StartPoint == startingPoint || newSeg.EndPoint == startingPoint)));

            return CreateFaceFromSegmentArray(crvAry, ref usedVerts);
        }

        /// <summary>
        /// Linear search that reuses the first existing transient point lying within distForCurves
        /// of the given point, with its vertex. Otherwise it creates a standalone vertex
        /// constrained to the reference, wraps it in a new transient point and registers that
        /// point. Curves crossing at the same spot therefore share one vertex.
        /// </summary>
        protected void CreatePolyVertAndTransientPt(IwVector3d point, out IwTransientPoint tp, out IwPolyVertex pV)
        {
            tp = null;
            pV = null;
            for (int i = 0; i < allTransientPoints.Size; i++)
            {
                if ((point - allTransientPoints[i].point).Length() < distForCurves)
                {
                    tp = allTransientPoints[i];
                    pV = tp.vert;
                    return;
                }
            }
            brepToCreate.MakeStandalonePolyVertex(point, 1e-12, ref pV);
            pV.IsConstrainedToReference = true;
            tp = new IwTransientPoint(point);
            tp.vert = pV;
            allTransientPoints.Add(tp);
        }


        /// <summary>
        /// This methods takes a B-Spline curve and parameters on that curve and
        /// creates transient point objects and curve segments that use these transient points as endpoints.
        /// </summary>
        public void CreateTransientPointObjectsAndCurveSegments(IwBSplineCurve curve, IwTArray<double> parameters)
        {
            IwTArray<IwTransientPoint> transientPoints = new IwTArray<IwTransientPoint>();
            IwGeometryUtilities.BubbleSortDoubleArray(parameters);
            parameters.AddToStart(0);
            parameters.Add(1);
            int numOfParams = parameters.Size;
            for (int i = 0; i < numOfParams; i++)
            {
                double param = parameters[i];
                IwVector3d point = new IwVector3d();
                curve.EvaluatePoint(param, ref point);
                IwTransientPoint tp;
                IwPolyVertex pV;
                CreatePolyVertAndTransientPt(point, out tp, out pV);
                transientPoints.Add(tp);
                // A two-slot window: once both slots hold points, a segment joins them, is linked
                // to both endpoints without duplicates, and the newer point shifts into slot 0 for
                // the next segment.
                if (transientPoints.Size == 2)
                {
                    IwCurveSegment newSeg = new IwCurveSegment(transientPoints[0], transientPoints[1]);
                    newSeg.bSCurve = curve;
                    allCurves.Add(newSeg);
                    if (!transientPoints[0].adjCurveSegments.DoesContainElement(newSeg))
                    {
                        transientPoints[0].adjCurveSegments.Add(newSeg);
                    }
                    if (!transientPoints[1].adjCurveSegments.DoesContainElement(newSeg))
                    {
                        transientPoints[1].adjCurveSegments.Add(newSeg);
                    }
                    transientPoints[0] = transientPoints[1];
                    transientPoints.RemoveLast();
                }
            }
        }

        /// <summary>
        /// Starts straight-line mode. It records the press position and picks and snaps a point
        /// under the cursor, using ReferenceExcludeCached when reference geometry exists. The point
        /// is appended to SelectedPoints as the line's first end.
        /// </summary>
        public override void MouseClick(Object sender, IwMouseData mData)
        {
            if (surfaceCreated)
            {
                return;
            }
            makingStraightLines = true;

            IwMouseData theMouseData = mData;

            mouseDownX = theMouseData.X;
            mouseDownY = theMouseData.Y;

            MouseIsDown = true;

            IwProjectionPlaneType projPlane = IwProjectionPlaneType.IW_PPT_Automatic;

            FirstPoint = false;



            IwSelectionType reference = IwSelectionType.Reference;
            Global.ClearSelectionHits();
            if (SubDObject.ReferenceGeometry != null)
            {
                reference = IwSelectionType.ReferenceExcludeCached;
            }


            IwSelectedPoint selection = new Selection(theMouseData.X
                                            , theMouseData.Y
                                            , projPlane
                                            , reference
                                            , Global.ActiveViewport
                                            ).PickAndSnap(SubDObject.SnappingParameters,
                                            SelectedPoints);

            SelectedPoints.Add(selection);
        }

        /// <summary>
        /// A right-button release accepts the mode. Otherwise the stroke is discarded if the
        /// release lies under 5 pixels (Manhattan) from the previous saved position. For example, a
        /// previous position of (100,100) and a release at (102,101) give 3 and clear the points.
        /// </summary>
        public override void MouseUp(Object sender, IwMouseData mData)
        {
            if (surfaceCreated)
            {
                return;
            }
            IwMouseData theMouseData = mData;
            if (theMouseData.RightButton)
            {
                Accept();
                return;
            }
            int prevScreenX = (int)lastScreenX;
            int prevScreenY = (int)lastScreenY;
            int currentScreenX = (int)theMouseData.X;
            int currentScreenY = (int)theMouseData.Y;

            int screenDistX = Math.Abs(currentScreenX - prevScreenX);
            int screenDistY = Math.Abs(currentScreenY - prevScreenY);
            if ((screenDistX + screenDistY) < 5)
            {
                FirstPoint = true;
                SelectedPoints.ReSet();
                return;
            }
            if (SelectedPoints.Size > 0)
            {
                Global.ActiveViewport.GetOnePixelSizeInWorldSpace(SelectedPoints[0].point);
            }

            // A press and release within 2 pixels on both axes is a click. The first click starts
            // a straight line through MouseClick. The next click builds the line from the two
            // selected points onto the reference mesh and leaves straight-line mode.
            int xDif = Math.Abs(currentScreenX - mouseDownX);
            int yDif = Math.Abs(currentScreenY - mouseDownY);
            if (xDif < 2 && yDif < 2)
            {
                if (!makingStraightLines)
                {
                    MouseClick(sender, mData);
                    return;
                }
                else
                {

                    if (makingStraightLines)
                    {
                        // Tolerance is 10% of the chord between the two picked points; see
                        // dToleranceScale.
                        double distTol = SelectedPoints[0].point.DistanceBetween(SelectedPoints[1].point);
                        double distTolFinal = distTol * dToleranceScale;

                        currentCurve = IwDrawReferenceGeometryUtility.CreateSplineCurveOnReferenceMeshFromTwoPoints(SelectedPoints[0]
                                                                                                                   , SelectedPoints[1], SubDExec.ReferenceGeometry
                                                                                                                   , distTolFinal, lSampleNum);
                        makingStraightLines = false;
                    }
                }
            }
            // The saved screen position comes from the last MouseMove, not from this release
            // event.
            lastScreenX = lastMouseData.X;
            lastScreenY = lastMouseData.Y;
            if (currentCurve == null)
            {
                FirstPoint = true;
                SelectedPoints.ReSet();
                return;
            }
            // The stored curve is a new object built from currentCurve, so MouseMove can dispose
            // the preview later without touching it.
            IwBSplineCurve curveToAdd = new IwBSplineCurve(currentCurve);

            bSplineCurves.Add(curveToAdd);
            SelectedPoints.ReSet();
            // faceGridCmd is rolled back through PublicUndoInternal before SendCommand resends it
            // with the enlarged curve list; the Delete key follows the same order.
            faceGridCmd.PublicUndoInternal(CommandStack.StackChangeType.OUT_OF_STACK);
            faceGridCmd.rayVector = new IwVector3d(1, 1, 1);
            SendCommand();
        }

        /// <summary>
        /// Resets snapping flags and records the press position. While fewer than two points are
        /// selected, it picks vertices, edges, faces or interpolation control points under the
        /// cursor and repaints.
        /// </summary>
        public override void MouseDown(Object sender, IwMouseData mData)
        {
            if (surfaceCreated)
            {
                return;
            }
            ParallelAndPerpendicular = false;
            AxisSnapped = false;
            IwMouseData theMouseData = mData;
            mouseDownX = theMouseData.X;
            mouseDownY = theMouseData.Y;
            IwSubObjectFilterType filtMask = IwSubObjectFilterType.PolyVert | IwSubObjectFilterType.PolyEdge |
                                       IwSubObjectFilterType.PolyFace | IwSubObjectFilterType.InterpCrvCP;
            MouseIsDown = true;
            if (SelectedPoints.Size < 2)
            {
                FirstPoint = false;

                IwSelectionType reference = IwSelectionType.Reference;
                Global.ClearSelectionHits();
                if (SubDObject.ReferenceGeometry != null)
                {
                    reference = IwSelectionType.ReferenceExcludeCached;
                }


                Selection.PickPoint(theMouseData.X
                                    , theMouseData.Y
                                    , filtMask
                                    , reference
                                    , Global.ActiveViewport
                                    );
                Global.RepaintAllViews();
            }
        }



        /// <summary>
        /// Checks the Delete key state directly instead of reading the event args. It rolls the
        /// command back, removes the newest curve from both this mode and the command, and resends
        /// with m_onDelete set only for that send.
        /// </summary>
        public override void KeyDown(object sender, KeyEventArgs e)
        {
            if (NativeMethods.IsKeyDown(WindowsKey.KeyDelete))
            {
                faceGridCmd.PublicUndoInternal(CommandStack.StackChangeType.OUT_OF_STACK);
                faceGridCmd.m_onDelete = true;
                bSplineCurves.RemoveLast();
                currentCurve = null;
                faceGridCmd.newCurves.RemoveLast();
                faceGridCmd.Send();
                SubDExec.OnMeshModified(GeomOperationTypes.Vertices);
                SubDObject.Invalidate(ValidationTypes.Selection |
                                        ValidationTypes.Value |
                                        ValidationTypes.Color |
                                        ValidationTypes.Layout |
                                        ValidationTypes.DrawDynamic |
                                        ValidationTypes.DrawRef |
                                        ValidationTypes.References);
                GlobalFramework.UICallback.RepaintMainWindow();
                faceGridCmd.m_onDelete = false;

            }
        }

        public override void KeyUp(object sender, KeyEventArgs e)
        {
        }

        /// <summary>
        /// Track the cursor on the reference geometry and build the current curve while dragging.
        /// </summary>
        public override void MouseMove(Object sender, IwMouseData mData)
        {
            IwMouseData theMouseData = mData;
            GlobalFramework.UICallback.DisableSWSelection();
            IwSelectionType reference = IwSelectionType.Reference;

            if (SubDObject.ReferenceGeometry != null)
            {
                reference = IwSelectionType.ReferenceExcludeCached;
            }
            IwProjectionPlaneType projPlane = IwProjectionPlaneType.IW_PPT_Automatic;
            // In move mode, all handling goes to ProcessMouseMoveInMoveMode and no preview is
            // built.
            if (s_InMoveMode)
            {
                ProcessMouseMoveInMoveMode(theMouseData);
                return;
            }
            Global.ClearSelectionHits();
            IwSelectedPoint news = new Selection(theMouseData.X
                                            , theMouseData.Y
                                            , projPlane
                                            , reference
                                            , Global.ActiveViewport
                                            ).PickAndSnap(SubDObject.SnappingParameters,
                                            SelectedPoints);
            // When the cursor hits nothing outside straight-line mode, only the mouse data is
            // saved, so lastScreenX and lastScreenY still follow the cursor.
            if (news.objectHit == null && !makingStraightLines)
            {
                lastMouseData = theMouseData;
                ClearAlternateSelections((object)SubDObject);
                return;
            }

            // In straight-line mode the first point stays and the second is replaced by the hover
            // point on each move, giving a rubber-band line.
            if (makingStraightLines)
            {
                if (SelectedPoints.Size > 1)
                {
                    SelectedPoints.RemoveLast();
                }
                SelectedPoints.Add(news);

            }

            else if (theMouseData.LeftButton)
            {
                if (SelectedPoints.Size == 0)
                {
                    SelectedPoints.Add(news);
                }
                else
                {
                    if (SelectedPoints.Size == 1)
                    {
                        if (!FirstPoint)
                        {
                            SelectedPoints.Add(news);
                        }
                    }
                    else
                    {
                        if (SelectedPoints.Size > 1)
                        {
                            // Spacing is measured from the next-to-last point. With that point at
                            // (10,10) and the cursor at (13,13), the distance is 6, which exceeds
                            // minPixDist 5, so the point is added.
                            int mouseMoveScreenDif = Math.Abs(news.screenX - SelectedPoints.NextToLastElement.screenX)
                                                   + Math.Abs(news.screenY - SelectedPoints.NextToLastElement.screenY);

                            if (SelectedPoints.Size > 2 && mouseMoveScreenDif > minPixDist)
                            {
                                SelectedPoints.Add(news);

                            }
                            else if (SelectedPoints.Size <= 2)
                            {
                                if (mouseMoveScreenDif > minPixDist)
                                {
                                    SelectedPoints.Add(news);
                                    DraggingMouse = true;
                                }
                            }
                        }
                    }
                }
            }
            if (SelectedPoints.Size > 1)
            {
                if (theMouseData.LeftButton)
                {
                    // Consecutive points closer than 1e-6 are merged before fitting, so repeated
                    // snaps do not produce zero-length spans.
                    IwTArray<IwVector3d> ptArray = new IwTArray<IwVector3d>();
                    foreach (IwSelectedPoint sp in SelectedPoints)
                    {
                        if (ptArray.Size > 0)
                        {
                            if (ptArray.LastElement.DistanceBetween(sp.point) < 1E-06)
                            {
                                continue;
                            }
                        }
                        ptArray.Add(sp.point);
                    }

                    if (currentCurve != null)
                    {
                        currentCurve.Dispose();
                        currentCurve = null;
                    }
                    // With only two distinct points no preview curve is built, and Render's red
                    // line stands in for it.
                    if (ptArray.Size > 2)
                    {
                        IwBSplineCurve curve1;

                        // More than six points use an approximating fit with count argument 4 +
                        // n/3 (12 points give 8); three to six points are interpolated exactly.
                        if (ptArray.Size > 6)
                        {
                            IwBSplineCurve.CreateApproximatingCurve(4 + ptArray.Size / 3,
                                (IwCurveParameterizationType.IW_CPT_Chord),
                                                    3, 3, ptArray, null, null, null, out curve1, false);
                        }
                        else if (ptArray.Size > 2)
                        {
                            IwBSplineCurve.CreateInterpolatingCurve(IwCurveParameterizationType.IW_CPT_Chord, 3, 3, ptArray, null, null, true, out curve1);
                        }
                        else
                        {
                            IwBSplineCurve.CreateLineSegment(3, ptArray[0], ptArray[1], out curve1);
                        }
                        this.currentCurve = new IwBSplineCurve(3);
                        this.currentCurve = curve1;
                    }
                }
            }
            lastMouseData = theMouseData;
            ClearAlternateSelections((object)SubDObject);
            Global.RepaintAllViews();
        }


    }
}
