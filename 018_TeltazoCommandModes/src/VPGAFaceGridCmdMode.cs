/*
 * Lets the user sketch two crossing sets of curves over a subdivision object's reference geometry
 * and turns them into mesh faces. Mouse moves collect snapped picks into SelectedPoints and refit
 * them into currentCurve. MouseUp adds that curve to bSplineCurves, steps faceGridCmd's undo back
 * and resends every collected curve through SendPointCollectionCommand, which casts a view ray and
 * marks the control mesh modified. A click starts a straight-line mode whose two picks become a
 * curve on the reference mesh; Backspace drops the last curve and resends; a right click accepts.
 * Protected helpers build a face graph in brepToCreate from shared transient points, curve
 * segments between them, and face loops found by turning at the least angle around rayVector.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Teltazo.CommandModes;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;
using Avalonia.Input;
using Avalonia.Media;

namespace Teltazo.CommandModes
{
    /// <summary>
    /// Stroke state lives in the fields below. BeginMode must run before any handler, since it
    /// creates faceGridCmd and brepToCreate; EndMode clears the collected curves and points.
    /// </summary>
    public class VPGAFaceGridCmdMode : VPGASubDPointCollectionCmdMode
    {
        #region private fields
        /// <summary>
        /// While true, MouseClick, MouseUp and MouseDown return at once. BeginMode resets it to
        /// false.
        /// </summary>
        protected bool surfaceCreated;
        /// <summary>
        /// Set by MouseClick. While true, MouseMove keeps the first pick and replaces the second
        /// with the hover point, and a click-sized MouseUp turns those two picks into a curve and
        /// then clears the flag.
        /// </summary>
        private bool makingStraightLines;
        /// <summary>
        /// Receives the standalone vertices made by CreatePolyVertAndTransientPt and the faces
        /// glued by CreateFaceFromSegmentArray. BeginMode replaces it with a new brep on every
        /// entry.
        /// </summary>
        protected IwPolyBrep brepToCreate;
        protected bool  alreadyClicked;

        /// <summary>
        /// Screen position from which SendPointCollectionCommand casts its ray, and the reference
        /// for the 5-pixel "no stroke" test in MouseUp. It is copied from lastMouseData on each
        /// MouseUp and zeroed by EndMode.
        /// </summary>
        private int lastScreenX, lastScreenY;
        /// <summary>
        /// Latest mouse data seen by MouseMove, stored on both of its exits. MouseUp reads its X
        /// and Y.
        /// </summary>
        private IwMouseData lastMouseData;
        /// <summary>
        /// Unitized direction of the view ray. It is handed to faceGridCmd and used by
        /// FindSegmentWithLeastAngle as the axis for counter-clockwise angles.
        /// </summary>
        private IwVector3d rayVector;
        private IwVector3d rayPoint;

        /// <summary>
        /// Created in BeginMode for the current SubDExec. Its property changes invalidate the
        /// subdivision object through OnCommandPropChange.
        /// </summary>
        private FaceGridCmd faceGridCmd { get; set; }
        protected bool createFaces;
        /// <summary>
        /// BeginMode shows this mode in the property grid. Setting this property immediately
        /// resends the collected curves, so a change rebuilds the result.
        /// </summary>
        public bool CreateFacesButton
        {
            get => createFaces;
            set
            {
                createFaces = value;
                SendPointCollectionCommand();
            }
        }
        /// <summary>
        /// Manhattan distance in pixels that a dragged pick must exceed, measured from the
        /// next-to-last pick, before MouseMove appends it.
        /// </summary>
        protected double minPixDist = 5;
        /// <summary>
        /// Curves committed by MouseUp. Render draws them, SendPointCollectionCommand sends them as
        /// oldCurves, and Backspace removes the last one.
        /// </summary>
        protected IwTArray<IwBSplineCurve> bSplineCurves 
            = new IwTArray<IwBSplineCurve>();
        /// <summary>
        /// Stroke in progress. MouseMove disposes and rebuilds it on every move; MouseUp commits a
        /// new curve built from it and then disposes it.
        /// </summary>
        protected IwBSplineCurve currentCurve;
        /// <summary>
        /// Segments between consecutive transient points, each tagged with the B-spline it came
        /// from. CreateTransientPointObjectsAndCurveSegments fills it; classification and face
        /// creation walk it in order.
        /// </summary>
        protected IwTArray<IwCurveSegment> allCurves
            = new IwTArray<IwCurveSegment>();
        /// <summary>
        /// World distance below which a new point reuses an existing transient point. This merges
        /// the points where two curves cross into one shared vertex.
        /// </summary>
        private double distForCurves = 0.05;
        /// <summary>
        /// When true, intermediate curves, points and faces are drawn through GfxShortcuts.
        /// </summary>
        private bool debugMe = false;

        /// <summary>
        /// Rebuilt from scratch by CreateNewBSplineCurvesOnSurface(double), with one entry per
        /// committed curve, in the same order.
        /// </summary>
        private IwTArray<IwBSplineCurve> newBSplineCurves =
            new IwTArray<IwBSplineCurve>();
        /// <summary>
        /// Fraction of the distance between the two straight-line picks used as the tolerance for
        /// the curve built on the reference mesh.
        /// </summary>
        private double dToleranceScale = 0.1;
        /// <summary>
        /// Sample count passed to the builder of two-point curves on the reference mesh.
        /// </summary>
        private int lSampleNum = 50;
        /// <summary>
        /// Press position. MouseUp treats a release less than 2 pixels away in both axes as a
        /// click.
        /// </summary>
        private int mouseDownX, mouseDownY;
        /// <summary>
        /// Pool searched by CreatePolyVertAndTransientPt. Each entry owns one poly vertex and the
        /// segments that meet at it.
        /// </summary>
        protected IwTArray<IwTransientPoint> allTransientPoints =
            new IwTArray<IwTransientPoint>();
        #endregion
        /// <summary>
        /// All per-use state is set up in BeginMode, not here.
        /// </summary>
        public VPGAFaceGridCmdMode()
        {
            
        }
        /// <summary>
        /// Any property change on faceGridCmd invalidates the subdivision object for every
        /// validation type except sub-object selection, so the selection is kept.
        /// </summary>
        public virtual void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
        {
            SubDObject.Invalidate(ValidationTypes.All
                & ~ValidationTypes.None
                & ~ValidationTypes.SubObjectSelection);
        }

        /// <summary>
        /// Reports no work when the control mesh has no faces; otherwise reports a single
        /// execution.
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
        /// True when the control mesh returns a null face list or an empty one.
        /// </summary>
        public bool EmptySubd()
        {
            IwTArray<IwPolyFace> polyFaces = null;
            polyFaces = SubDObject.SubDExec.ControlMesh.GetPolyFaces();
            if (polyFaces == null)
            {
                return true;
            }

            if (polyFaces.Size== 0)
            {
                return true;
            }

            return false;
        }
        /// <summary>
        /// Splits a point run wherever one gap is much longer than the opening spacing, builds a
        /// cubic interpolating curve for each piece, and joins the pieces. The splits are kept in
        /// pntIndices as (start,end) index pairs. Example with five points and one long gap between
        /// points 2 and 3: pntIndices becomes [0,2,2,3,3,4], which gives the pieces 0–2, 2–3 and
        /// 3–4.
        /// </summary>
        private IwStatus CreateCurveFromPoints(
            IwTArray<IwVector3d> Pnts, out IwBSplineCurve resultCrv)
        {
            resultCrv = null;
            // Compared against squared lengths, so a factor of 10 means a gap about 3.16 times the
            // shortest opening gap.
            double maxDistanceScaleForNewCurve = 10.0;
            IwTArray<int> pntIndices = new IwTArray<int>();
            int numPoints = Pnts.Size;

            // If there are at least 3 points we look for 
            // double-backs (deviation from a straight line)
            // between three consecutive points. If we find a deviation,
            // we break the line into two pieces.
            if (numPoints >= 3)
            {
                // Only the first two gaps set the reference spacing. Later gaps are never folded
                // into it.
                double minlength = 0.0;

                // Start at the first point and chip away small segments from
                // the list until they're all gone.
                double firstTwoLengths = Pnts[0].DistanceBetweenSquared(Pnts[1]);
                double secondTwoLengths = Pnts[1].DistanceBetweenSquared(Pnts[2]);
                minlength = Math.Min(firstTwoLengths, secondTwoLengths);

                int iStart = 0;
                pntIndices.Add(iStart);
                // Each long gap closes the current piece at ii, records the gap itself as the pair
                // (ii, ii+1), and opens a new piece at ii+1. The last point closes whatever piece
                // is open.
                for (int ii = 0; ii < numPoints - 1; ii++)
                {
                    IwVector3d firstPoint = Pnts[ii];
                    IwVector3d secondPoint = Pnts[ii+1];

                    // Maintain a dMaxDistanceScaleForNewCurve% bias on new segments
                    // in case the stroke is perfectly straight.  This is done by starting
                    // a new segment if the point distance == dMaxDistance* dMaxDistanceScaleForNewCurve.
                    if (firstPoint.DistanceBetweenSquared(secondPoint)
                        >= minlength * maxDistanceScaleForNewCurve)
                    {
                        // This closes the open piece. If the piece opened at this same index, the
                        // pair is degenerate: a long very first gap gives (0,0), and that pair is
                        // skipped below.
                        pntIndices.Add(ii);

                        // If we've traveled more than 1 point, make some 
                        // external line segments.
                        if (ii != iStart)
                        {
                            pntIndices.Add(ii);
                            pntIndices.Add(ii + 1);
                            if (ii + 1 == numPoints - 1)
                            {
                                break;
                            }
                        }

                        iStart = ii + 1;
                        pntIndices.Add(iStart);
                    }

                    // Add the end point.
                    if (ii + 1 == numPoints - 1)
                    {
                        pntIndices.Add(ii + 1);
                    }
                }
            }

            // If there are four or more points, it means we found outliers and
            // must create curves out of the individual pieces.
            // If there are three or fewer, then we just have one curve.
            if (pntIndices.Size % 2 != 0)
            {
                return IwStatus.Error;
            }

            {   // Scope
                // With fewer than three points no pairs are recorded, and this array stays empty.
                IwTArray<IwBSplineCurve> segmentedCurveArray = new IwTArray<IwBSplineCurve>();
                int numSegments = pntIndices.Size / 2;
                IwTArray<IwVector3d> tempPolyline = new IwTArray<IwVector3d>();
                // We create polylines out of each of the individual pieces.
                for (int ii = 0; ii < numSegments; ii++)
                {
                    int startIndex = pntIndices[2 * ii + 0];
                    int endIndex = pntIndices[2 * ii + 1];
                    // Degenerate pairs, where start equals end, produce no curve. tempPolyline is
                    // shared across pieces and reset after each one.
                    if (startIndex != endIndex)
                    {
                        for (int goThroughpolyLine = startIndex; goThroughpolyLine <= endIndex; goThroughpolyLine++)
                        {
                            tempPolyline.Add(Pnts[goThroughpolyLine]);
                        }
                        IwBSplineCurve bSpline = null;
                        IwBSplineCurve.CreateInterpolatingCurve(IwCurveParameterizationType.Uniform, 3, 3,
                            tempPolyline, null, null, true, out bSpline);
                        segmentedCurveArray.Add(bSpline);

                        tempPolyline.ReSet();
                    }
                }
                // A single piece is returned as it is. Several pieces go through CreateByJoining,
                // and a null join result is reported as an error.
                if (segmentedCurveArray.Size == 1)
                {
                    resultCrv = segmentedCurveArray[0];
                    return IwStatus.Success;
                }
                IwBSplineCurve.CreateByJoining(segmentedCurveArray, null, out resultCrv);
                if (resultCrv == null)
                {
                    return IwStatus.Error;
                }
                return IwStatus.Success;
            }
        }

        /// <summary>
        /// Resets the stroke flags, creates a new FaceGridCmd and subscribes to its changes, and
        /// puts this mode in the property grid so that CreateFacesButton can be edited.
        /// </summary>
        public override void BeginMode(CommandWithParameters workingCommand)
        {
            surfaceCreated = false;
            makingStraightLines = false;
            brepToCreate = null;

            faceGridCmd = new FaceGridCmd(SubDExec);
            faceGridCmd.PropertyChanged
                += new PropertyChangedEventHandler(OnCommandPropChange);
            

            GlobalCore.UICallback.SetPropertyGridObject(this);
            
            // brepToCreate was cleared just above, so this always creates a new brep with a 1e-12
            // tolerance.
            if (brepToCreate == null)
            {
                brepToCreate = new IwPolyBrep(1e-12);
            }
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Lets the base mode finish first, then discards every collected curve, segment, transient
        /// point and pick, and hands the property grid back to the subdivision object.
        /// </summary>
        public override void EndMode(bool cancelCommand = false)
        {
            base.EndMode(cancelCommand);
            SelectedPoints.Clear();
            bSplineCurves.ReSet();
            allCurves.ReSet();
            newBSplineCurves.ReSet();
            allTransientPoints.ReSet();
            currentCurve = null;
            lastMouseData = null;
            lastScreenX = 0; lastScreenY = 0;

            GlobalCore.UICallback.SetPropertyGridObject(SubDObject);
        }

        public override string ToString()
        {
            return "Face Grid:";
        }

        /// <summary>
        /// Draws the help text only in the active viewport. Previews follow the pick count: a red
        /// line for exactly two picks, which is the straight-line preview, and a blue last segment
        /// plus an enlarged red point for exactly three picks when not dragging. Committed curves
        /// and the current stroke are then tessellated and drawn in red.
        /// </summary>
        public override void Render(Viewport viewport)
        {
            if (viewport == Global.ActiveViewport)
            {
                string[] helpString = new[]
                {
                    "First Draw a Set of Grid Curves in One Direction",
                    "Second Draw a Set of Crossing Grid Curves in other Direction",
                    "Right Click to Accept"
                };

                Viewport.DrawHelpStringsOnScreen(helpString, 5, 30,
                    Global.PlatformSettings.TextColor);
            }

            if (SelectedPoints.Size > 1)
            {
                if (SelectedPoints.Size == 2)
                {
                    viewport.DrawScreenSpaceLine(SelectedPoints[0].ClosestPointOnObject,
                        SelectedPoints[1].ClosestPointOnObject,
                        Global.PlatformSettings.EdgeThicknessPixels,
                        ConvertColors.IwColorFromWMColor(Colors.Red), true);
                }

                if (SelectedPoints.Size == 3 && !DraggingMouse)
                {
                    viewport.DrawScreenSpaceLine(SelectedPoints.LastElement.ClosestPointOnObject,
                        SelectedPoints.NextToLastElement.ClosestPointOnObject,
                        Global.PlatformSettings.EdgeThicknessPixels,
                        ConvertColors.IwColorFromWMColor(Colors.Blue), true);
                    viewport.DrawScreenSpacePoint(SelectedPoints.NextToLastElement.ClosestPointOnObject,
                        Global.PlatformSettings.VertexSizePixels + 2,
                        ConvertColors.IwColorFromWMColor(Colors.Red), true);
                }
            }

            foreach (IwBSplineCurve bSplineCRV in bSplineCurves)
            {
                IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
                bSplineCRV.Tessellate(bSplineCRV.NaturalInterval,0.0,5.0,3,null,points);
                viewport.DrawScreenSpacePolyline(points, 1.0,ConvertColors.IwColorFromWMColor(Colors.Red), true);
            }

            // A curve already disposed elsewhere is cleared here so that it is not tessellated.
            if (currentCurve != null && currentCurve.IsDisposed)
            {
                currentCurve = null;
            }


            if (currentCurve != null)
            {
                IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
             currentCurve.Tessellate(currentCurve.NaturalInterval, 0.0, 5.0, 3, null, points);
                viewport.DrawScreenSpacePolyline(points, 1.0, ConvertColors.IwColorFromWMColor(Colors.Red),true);
            }


            SkipDrawingSelectedPoints = true;
        }

        /// <summary>
        /// Keeps parameters sorted in ascending order with ptsToInterpolate parallel to it, by
        /// inserting both values at the same index. Example: parameters [0, 0.5, 1] and 0.25 give
        /// index 1 and [0, 0.25, 0.5, 1]. A value equal to an existing one goes after it, because
        /// only a strictly larger value stops the scan.
        /// </summary>
        protected void ModifiedInsertionSort(
            IwVector3d vectToInsert, double paramToInsert,
            ref IwTArray<IwVector3d> ptsToInterpolate,
            ref IwTArray<double> parameters)
        {
            int insertionLocation = 0;
            for (insertionLocation = 0; 
                 insertionLocation < parameters.Size; 
                 insertionLocation++)
            {
                
                //find the location to insert the parameter into.
                //parameters is sorted from smallest to largest t value.
                double t = parameters[insertionLocation];
                if (paramToInsert < t)
                {
                    // get the segment that contains the parameters we're looking for
                    break;
                }
            }

            // Regular insertion sort it.
            parameters.InsertAt(insertionLocation, paramToInsert);
            ptsToInterpolate.InsertAt(insertionLocation, vectToInsert);
        }

        /// <summary>
        /// Samples bspline by repeated bisection of the parameter range [0,1]. Each midpoint is
        /// projected to the closest point on the reference geometry and kept in parameter order,
        /// and the sorted points are then fitted with an approximating cubic. The two end samples
        /// are evaluated on the curve and are not projected.
        /// </summary>
        protected IwBSplineCurve CreateNewBSplineCurvesOnSurface(
            IwBSplineCurve bspline, double tol)
        {
            IwExtent1d domExtent = new IwExtent1d(0.0, 1.0);
            IwTArray<IwExtent1d> extentsToProcess = new IwTArray<IwExtent1d>();
            IwTArray<IwVector3d> resultPts = new IwTArray<IwVector3d>();
            IwTArray<double> resultParams = new IwTArray<double>();
            IwVector3d temp = default;
            bspline.EvaluatePoint(0.0, out temp);
            IwVector3d temp2 = default;
            bspline.EvaluatePoint(1.0, out temp2);
            resultPts.Add(temp);
            resultPts.Add(temp2);

            resultParams.Add(0.0);
            resultParams.Add(1.0);

            // Popping from the end while inserting at index 0 makes this list a first-in first-out
            // queue, so the range is refined level by level.
            extentsToProcess.Add(domExtent);

            // Just a test counter
            int numIterations = 0;

            // This is how we control the tessellation convergence. Quick and dirty, but
            // good.
            double dist;

            IwVector3d breakPoint = default;
            bspline.Length(new IwExtent1d(0.0, 1.0), 1e-12, out dist);

            // Limits splitting by the count of processed intervals. Example: a curve length of 10
            // and tol 0.5 allow splits only while fewer than 20 intervals have been handled.
            // Intervals already queued are still sampled after that, but they are not split again.
            double maxRefinements = dist / tol;


            while (extentsToProcess.Size > 0)
            {
                numIterations++;

                // Left is processed before right to avoid interpolating
                // from one side to the other.
                IwExtent1d curXtnt = extentsToProcess.LastElement;
                extentsToProcess.RemoveLast();


                // Split the curve chunk in half, find the point on the
                // spline in BRep space (surface) and if it's not close
                // enough, subdivide and put back on the list for processing.
                double newT = (curXtnt.Min + curXtnt.Max) / 2.0;

                IwVector3d vecEval = default;
                bspline.EvaluatePoint(newT, out vecEval);

                // Find the closest point between the new evaluated points on the mesh
                // and on the reference boundary.  If that is in the boundary of the surface, take it.
                // This is more accurate and good for deciding the boundary if we need to do that.
                double distFound = 0.0;
                int ptAttachedTo = 0;
                SubDObject.SubDExec.ReferenceGeometry.ClosestPoint(
                    vecEval,
                    1.7976931348623158e+307,
                    out distFound,
                    out breakPoint,
                    out ptAttachedTo);
                
                    // The projected point is stored, not vecEval, so the fitted curve passes near
                    // the reference surface.
                    ModifiedInsertionSort(
                        breakPoint,
                        newT,
                        ref resultPts,
                        ref resultParams);

                    if (debugMe)
                    {
                        GfxShortcuts.Red();
                        vecEval.Draw();
                        GfxShortcuts.Black();
                        breakPoint.Draw();
                    }
                    // Add in the between points.
                    IwExtent1d leftExtent = new IwExtent1d(curXtnt.Min, newT);
                    IwExtent1d rightExtent = new IwExtent1d(newT, curXtnt.Max);
                    {
                        double extentDist;
                        bspline.Length(curXtnt, 1e-12, out extentDist);
                        // Test to avoid limit cycles.
                        // This might still be needed.  Need to investigate how accurate
                        // Evaluate is and otheres.
                        if (numIterations < maxRefinements)
                        {
                            if (extentDist >= (dist / 100.0))
                            {
                                extentsToProcess.InsertAt(0, leftExtent);
                                extentsToProcess.InsertAt(0, rightExtent);
                            }
                        }
                    }
            }
            IwBSplineCurve outCurve = new IwBSplineCurve();


            // The point count is passed where MouseMove passes 4 + n/3 for the same call, so the
            // fit uses as many controls as samples.
            IwBSplineCurve.CreateApproximatingCurve(
                resultPts.Size,
                IwCurveParameterizationType.Uniform,
                3, 3,
                resultPts,
                null,                   // result params.
                null, null, out outCurve);
            return outCurve;
        }

        /// <summary>
        /// Projects every committed curve with the overload above and replaces the previous
        /// contents of newBSplineCurves.
        /// </summary>
        protected void CreateNewBSplineCurvesOnSurface(double tol)
        {
            // First snap to the surface
            newBSplineCurves.ReSet();
            foreach (IwBSplineCurve curve in bSplineCurves)
            {
                IwBSplineCurve newCurve = new IwBSplineCurve();
                newCurve = CreateNewBSplineCurvesOnSurface(curve, tol);
                newBSplineCurves.Add(newCurve);
            }

            if (debugMe)
            {
                GfxShortcuts.Erase();
                foreach (IwBSplineCurve crv in newBSplineCurves)
                {
                    GfxShortcuts.Red();
                    crv.Draw();
                }
                
                GfxShortcuts.Show();
            }
        }


        /// <summary>
        /// Fails when no curve has been committed. Otherwise it casts a ray from the last recorded
        /// screen position, gives its unit direction and the committed curve list to faceGridCmd,
        /// sends it, and then flags geometry and topology changes on the control mesh and
        /// invalidates everything except the sub-object selection.
        /// </summary>
        public override IwStatus SendPointCollectionCommand()
        {
            if (bSplineCurves.Size == 0)
            {
                return IwStatus.Error;
            }


            // lastScreenX and lastScreenY start at 0 and are set only in MouseUp, so the first
            // stroke's ray uses the position recorded there.
            Global.ActiveViewport.CreateWorldSpaceRay64(lastScreenX,lastScreenY,
                out rayPoint, out rayVector);
            rayVector.Unitize();

            faceGridCmd.rayVector = rayVector;
            faceGridCmd.oldCurves = bSplineCurves;
            faceGridCmd.Send();
            IwPolyBrep brep = ((VPGASubDObject)Global.CurrentEditingObject).SubDExec.ControlMesh;

        
            IwTArray<IwPolyFace> newFaces =
                new IwTArray<IwPolyFace>();
            brep.GetPolyFaces(newFaces);

            SubDExec.OnMeshModified(
                GeomOperationTypes.Geometry |
                    GeomOperationTypes.Topology |
                    GeomOperationTypes.Topology |
                    GeomOperationTypes.Topology |
                    GeomOperationTypes.Topology);
            SubDObject.Invalidate(ValidationTypes.All 
                & ~ValidationTypes.None
                & ~ValidationTypes.SubObjectSelection);

            return IwStatus.Success;
        }
        // 
        // Functions for Making Curve Segments
        // 
        protected void ClassifyPointsAndSegments()
        {
            int numTrPts = allTransientPoints.Size;
            for (int ii = 0; ii < numTrPts; ii++)
            {
                IwTransientPoint trPt =
                    allTransientPoints[ii];
                if (trPt.adjCurveSegments.Size == 1)
                {
                    trPt.isDone = true;
                }
            }

            int numCurves = allCurves.Size;
            for (int ii = 0; ii < numCurves; ii++)
            {
                bool alreadyVisited = false;
                IwCurveSegment curve = allCurves[ii];
                IwTransientPoint point1 = curve.StartPoint;
                IwTransientPoint point2 = curve.EndPoint;

                // if either are done, mark the whole curve as done
                if (point1.isDone || point2.isDone)
                {
                    curve.isDone = true;
                }

                // else: partially classify edges. If one of the points is degree 3,
                // then it will eventually connect two faces.
                // We're only interested in the possibility that this face was
                // created earlier.
                foreach (
                    IwCurveSegment adjCurve in point1.adjCurveSegments )
                {
                    if (curve.bSCurve != adjCurve.bSCurve)
                    {
                        if (adjCurve.StartPoint.isDone)
                        {
                            curve.timesVisited++;
                            alreadyVisited = true;
                            break;
                        }
                        if (adjCurve.EndPoint.isDone)
                        {
                            curve.timesVisited++;
                            alreadyVisited = true;
                            break;
                        }
                    }
                }
                // The second end is checked only if the first end found nothing, which is why the
                // count rises by one at most.
                if (!alreadyVisited)
                {
                    foreach (
                        IwCurveSegment adjCurve in point2.adjCurveSegments )
                    {
                        if (curve.bSCurve != adjCurve.bSCurve)
                        {
                            if (adjCurve.StartPoint.isDone)
                            {
                                curve.timesVisited++;
                                alreadyVisited = true;
                                break;
                            }
                            if (adjCurve.EndPoint.isDone)
                            {
                                curve.timesVisited++;
                                alreadyVisited = true;
                                break;
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Tries to start a face from every segment in allCurves order. usedVerts collects each
        /// vertex placed in a face.
        /// </summary>
        protected void PropagateEdgesAndCreateFaces(ref HashSet<IwPolyVertex> usedVerts)
        {
            int numCurves = allCurves.Size;
            for (int ii = 0; ii < numCurves; ii++)
            {
                IwCurveSegment curveSegment = allCurves[ii];
                CreateFaceFromSegment(curveSegment,ref usedVerts);
            }
        }
        /// <summary>
        /// Walks first from the end point and, if that fails, from the start point. Segments marked
        /// done are never used as a starting point.
        /// </summary>
        protected bool CreateFaceFromSegment(IwCurveSegment curve, ref HashSet<IwPolyVertex> usedVerts)
        {
            if (curve.isDone)
            {
                return false;
            }
            IwTransientPoint ptToExplore = curve.EndPoint;

            IwPolyFace createdFace = CreateFaceFromSegmentAndPoint(curve, ptToExplore,ref usedVerts);
            if (createdFace == null)
            {
                createdFace = CreateFaceFromSegmentAndPoint(curve, curve.StartPoint,ref usedVerts);
            }
            if (createdFace == null)
            {
                return false;
            }

            return true;
        }
        // Function assumes there's only 1 bad pts
        protected IwCurveSegment FindSegmentWithLeastAngle(
            IwCurveSegment curve, IwTransientPoint ptToExplore,
            out IwTransientPoint newPtToExplore)
        {
            newPtToExplore = null;
            IwCurveSegment oldCurve = null;
            // find the adjacent curves of ptToExplore. Could really be curve.StartPoint as well.
            IwTArray<IwCurveSegment> adjacentCurves =
                ptToExplore.adjCurveSegments;

            double minAngle = double.MaxValue;
            IwVector3d originalVector = default;
            IwVector3d newVector = default;
            // originalVector points from ptToExplore back along the incoming segment, whichever
            // end ptToExplore is.
            if (curve.EndPoint == ptToExplore)
            {
                originalVector = curve.StartPoint.point - curve.EndPoint.point;
            }
            else
            {
                originalVector = curve.EndPoint.point - curve.StartPoint.point;
            }

            // A degenerate incoming segment has no direction, so no turn can be measured.
            if (originalVector.Length() < 1E-12)
            {
                return null;
            }
            
            for (int ii = 0; ii < adjacentCurves.Size; ii++)
            {
                IwCurveSegment adjCurve = adjacentCurves[ii];
                // the curves must be different
                if (adjCurve.bSCurve != curve.bSCurve)
                {
                    //  make a vector that points away our point
                    if (adjCurve.EndPoint == ptToExplore)
                    {
                        newVector = adjCurve.StartPoint.point -
                                    adjCurve.EndPoint.point;
                    }
                    else
                    {
                        newVector = adjCurve.EndPoint.point -
                                    adjCurve.StartPoint.point;
                    }
                    // Zero-length candidates are skipped for the same reason.
                    if (newVector.Length() < 1E-12)
                    {
                        continue;
                    }
                        // find the angle between the vectors.
                   double angle = rayVector.CCWPositiveAngleBetweenInDegrees(newVector, originalVector);
                    if (angle < minAngle)
                    {
                        minAngle = angle;
                        oldCurve = adjCurve;
                    }
                }
            }

            // newPtToExplore is the far end of the chosen segment. It is set even when the segment
            // is then rejected as done.
            if (oldCurve != null)
            {
                if (oldCurve.StartPoint == ptToExplore)
                {
                    newPtToExplore = oldCurve.EndPoint;
                }
                else
                {
                    newPtToExplore = oldCurve.StartPoint;
                }
            }

            if (oldCurve == null)
            {
                return null;
            }

            if (oldCurve.isDone)
            {
                return null;
            }
            return oldCurve;
        }

        /// <summary>
        /// Turns a closed chain of segments into an ordered vertex loop and creates one face in
        /// brepToCreate. The first segment contributes its end vertex, and each later segment
        /// contributes the end that differs from the previous vertex. When neither end of a segment
        /// matches the previous vertex, the vertex shared with the previous segment is used
        /// instead. Every segment's timesVisited is raised, and each vertex placed is recorded in
        /// usedVerts.
        /// </summary>
        protected IwPolyFace CreateFaceFromSegmentArray(
            IwTArray<IwCurveSegment> segmentArray, ref HashSet<IwPolyVertex> usedVerts)
        {
            
            IwPolyFace samFace = null;
            IwTArray<IwPolyVertex> newVerts =
                new IwTArray<IwPolyVertex>();
            IwTArray<IwVector3d> newPoints =
                new IwTArray<IwVector3d>();

            for (int ii = 0; ii < segmentArray.Size; ii++)
            {
                IwCurveSegment segment = segmentArray[ii];
                segment.timesVisited++;
                if (newVerts.Size > 0)
                {
                    if ((segment.EndPoint.vert != newVerts[ii - 1])
                        && (segment.StartPoint.vert != newVerts[ii - 1]))
                    {
                        // Add the next in order
                        IwTransientPoint trCurrentSegmentStart =
                            segmentArray[ii - 1].StartPoint;
                        IwTransientPoint trCurrentSegmentEnd =
                            segmentArray[ii - 1].EndPoint;
                        IwTransientPoint trNewSegmentStart =
                            segment.StartPoint;
                        IwTransientPoint trNewSegmentEnd =
                            segment.EndPoint;
                        if ((trCurrentSegmentStart == trNewSegmentStart) ||
                            (trCurrentSegmentStart == trNewSegmentEnd))
                        {
                            if (!usedVerts.Contains(segmentArray[ii - 1].StartPoint.vert))
                            {
                                usedVerts.Add(segmentArray[ii - 1].StartPoint.vert);
                            }
                            newVerts.Add(trCurrentSegmentStart.vert);
                            newPoints.Add(trCurrentSegmentStart.point);
                        }
                        else if ((trCurrentSegmentEnd == trNewSegmentStart) ||
                                 (trCurrentSegmentEnd == trNewSegmentEnd))
                        {
                            newVerts.Add(segmentArray[ii - 1].EndPoint.vert);
                            newPoints.Add(segmentArray[ii - 1].EndPoint.point);
                            if (!usedVerts.Contains(trCurrentSegmentEnd.vert))
                            {
                                usedVerts.Add((trCurrentSegmentEnd.vert));
                            }
                        }
                    }
                    else if (segment.EndPoint.vert == newVerts[ii - 1])
                    {
                        newVerts.Add(segment.StartPoint.vert);
                        if (!usedVerts.Contains(segmentArray[ii].StartPoint.vert))
                        {
                            usedVerts.Add(segmentArray[ii].StartPoint.vert);
                        }
                        newPoints.Add(segment.StartPoint.point);
                    }
                    else
                    {
                        newVerts.Add(segment.EndPoint.vert);
                        if (!usedVerts.Contains(segmentArray[ii].EndPoint.vert))
                        {
                            usedVerts.Add(segmentArray[ii].EndPoint.vert);
                        }
                        newPoints.Add(segment.EndPoint.point);
                    }
                }
                // Only the first segment reaches this branch. It seeds the loop with its end
                // vertex.
                if (newVerts.Size == 0)
                {
                    if (!usedVerts.Contains(segmentArray[ii].EndPoint.vert))
                    {
                        usedVerts.Add(segmentArray[ii].EndPoint.vert);
                    }
                    newVerts.Add(segment.EndPoint.vert);
                    newPoints.Add(segment.EndPoint.point);
                }
            }


            IwTArray<IwPolyEdge> createdEdges;
            // Points and vertices are passed as parallel arrays in loop order, so their order sets
            // the face winding.
            samFace = brepToCreate.CreateFaceAndGlueEdges(newPoints, newVerts, out createdEdges);

            if (debugMe)
            {
                GfxShortcuts.Erase();
                samFace.Draw();
                GfxShortcuts.Show();
            }
            return samFace;
        }


        /// <summary>
        /// Starting from curve, repeatedly takes the least-angle turn from the current far point,
        /// and stops once at least three segments are gathered and the newest one touches either
        /// end of the starting segment. Example for one grid cell: start segment A, then turns onto
        /// B, C and D, where D reaches A's other end, so the four segments form the face. A dead
        /// end returns null and creates no face.
        /// </summary>
        protected IwPolyFace CreateFaceFromSegmentAndPoint(
            IwCurveSegment curve, IwTransientPoint ptToExplore, ref HashSet<IwPolyVertex> usedVerts)
        {
            IwTransientPoint startPoint = null;
            // NOTE: The following needs to be backwards. This will make all the 
            // face normals point up.
            if (curve.EndPoint == ptToExplore)
            {
                startPoint = curve.StartPoint;
            }
            else
            {
                startPoint = curve.EndPoint;
            }

            IwTArray<IwCurveSegment> segmentArray =
                new IwTArray<IwCurveSegment>();

            segmentArray.Add(curve);

            IwCurveSegment newCurve = curve;
            IwTransientPoint newPointToExplore = ptToExplore;
            IwTransientPoint newerPointToExplore;
            IwCurveSegment newestCurve;
            do 
            {
                newestCurve = FindSegmentWithLeastAngle(
                    newCurve, newPointToExplore,out newerPointToExplore);
                if (newestCurve == null)
                {
                    return null;
                }
                newPointToExplore = newerPointToExplore;
                newCurve = newestCurve;
                segmentArray.Add(newestCurve);
            }
            while (
                (segmentArray.Size <= 2) ||
                ((newestCurve.StartPoint != ptToExplore) &&
                (newestCurve.EndPoint != ptToExplore) && 
                 (newestCurve.StartPoint != startPoint
                 && newestCurve.EndPoint != startPoint)
            )
            );

            // the array of curve segments is complete.
            // create a face based upon it.
            return CreateFaceFromSegmentArray(segmentArray, ref usedVerts);
        }
        //-
        // Here we create the curve segments. Each curve will (eventually)
        // lie between two faces (unless the curve is on the boundary,
        // in which case it only lies between two faces.
        // 
        // Setting up the function:
        //
        // 1) Create all points and tag them.
        // 2) Create the segments (choose a good iteration approach).
        // 3) Store away
        //-
        protected void CreatePolyVertAndTransientPt(
            IwVector3d point, out IwTransientPoint tp, out IwPolyVertex pV)
        {
            tp = null;
            pV = null;
            for (int ii = 0; ii < allTransientPoints.Size; ii++)
            {
                if ((point - allTransientPoints[ii].point).Length() <
                    distForCurves)
                {
                    tp = allTransientPoints[ii];
                    pV = tp.vert;
                    return;
                }
            }

            brepToCreate.MakeStandalonePolyVertex(point, 1E-12, out pV);
            pV.IsConstrainedToReference = true;


            tp = new IwTransientPoint(point);
            tp.vert = pV;
            allTransientPoints.Add(tp);
        }

        /// <summary>
        /// Cuts curve at the sorted parameters and at its ends 0 and 1 into consecutive segments,
        /// each tagged with curve and registered at both of its end points. Example: {0.7, 0.3}
        /// becomes {0, 0.3, 0.7, 1}, which gives three segments. The caller's parameter array is
        /// sorted and extended in place.
        /// </summary>
        public void CreateTransientPointObjectsAndCurveSegments(
            IwBSplineCurve curve, IwTArray<double> parameters)
        {

            // first sort the intervals
            IwTArray<IwTransientPoint> tempTransPoints =
                new IwTArray<IwTransientPoint>();
            IwGeometryUtilities.BubbleSortDoubleArray(parameters);

            // the end points of the bspline curve are 
            // already in the set, but we need to 
            // add in zero and 1.0
            parameters.AddToStart(0.0);
            parameters.Add(1.0);


            int numParameters = parameters.Size;
            for (int ii = 0; ii < numParameters; ii++)
            {
                
                double t = parameters[ii];
                IwVector3d point = default;
                curve.EvaluatePoint(t, out point);
                
                // Points that fall within distForCurves of a pooled point share its vertex, which
                // is how crossing curves become connected.
                CreatePolyVertAndTransientPt(point, out IwTransientPoint tp, out IwPolyVertex pV);
                
                tempTransPoints.Add(tp);
                
                // We've got two points
                // Now make a segment and set the curve
                // Only make a segment, if it doesn't exist.
                if (tempTransPoints.Size == 2)
                {
                    IwCurveSegment tempCurve =
                        new IwCurveSegment(tempTransPoints[0], tempTransPoints[1]);
                    tempCurve.bSCurve = curve;
                    allCurves.Add(tempCurve);
                    if (!tempTransPoints[0].adjCurveSegments.DoesContainElement(tempCurve))
                    {
                        tempTransPoints[0].adjCurveSegments.Add(tempCurve);
                    }

                    if (!tempTransPoints[1].adjCurveSegments.DoesContainElement(tempCurve))
                    {
                        tempTransPoints[1].adjCurveSegments.Add(tempCurve);
                    }
                    tempTransPoints[0] = tempTransPoints[1];
                    tempTransPoints.RemoveLast();
                }
            }
        }

        /// <summary>
        /// Enters straight-line mode and adds one snapped pick, using the reference geometry for
        /// picking when there is one. MouseUp calls this for a click made while straight-line mode
        /// is off.
        /// </summary>
        public override void MouseClick(object sender, IwMouseData mData)
        {
            if (surfaceCreated)
            {
                return;
            }
        
                makingStraightLines = true;
                IwMouseData locMData = mData;
                mouseDownX = locMData.X;
                mouseDownY = locMData.Y;
                
                MouseIsDown = true;                      // primarily used in drawing routines to avoid object sliding

                IwProjectionPlaneType plane = IwProjectionPlaneType.ConstructionPlane;

                FirstPoint = false;                      // primarily used in drawing routines.

                IwSelectionType selectType = IwSelectionType.ExistingObjects;

                Global.ClearSelectionHits();             // clear the current hit list

                // If we have a refererence mesh, update the selection type.
                if (SubDObject.ReferenceGeometry != null)
                {
                    selectType = IwSelectionType.ReferenceGeometry;
                }

                // Snap the point down into a 2D work plane
                IwSelectedPoint newPt = new Selection( locMData.X, locMData.Y, plane, selectType, Global.ActiveViewport).PickAndSnap(SubDObject.SnappingParameters, SelectedPoints);
                SelectedPoints.Add(newPt);
            
        }

        /// <summary>
        /// A right button accepts. Otherwise the release either cancels the stroke, starts or
        /// finishes a straight line, or commits currentCurve and resends every curve.
        /// </summary>
        public override void MouseUp(object sender, IwMouseData mData)
        {
            if (surfaceCreated)
            {
                return;
            }
            IwMouseData locMData = mData;
            if (locMData.RightButton == true)
            {
                Accept();
                return;
            }

            int curMouseX, curMouseY;
            int lastMouseX, lastMouseY;

            curMouseX = locMData.X;
            curMouseY = locMData.Y;
            lastMouseX = lastScreenX;
            lastMouseY = lastScreenY;

            int deltaX = Math.Abs(curMouseX - lastMouseX);
            int deltaY = Math.Abs(curMouseY - lastMouseY);

            // Total movement under 5 pixels from the last recorded screen position counts as no
            // stroke. Example: a release at (103,201) after (100,200) gives 3+1=4, so the picks
            // are dropped and FirstPoint is set again.
            if (deltaX + deltaY < 5)
            {
                FirstPoint = true;
                SelectedPoints.ReSet();
                return;
            }

            // Now project the point on the last selected element.
            double pixelSize = 0.0;
            if (SelectedPoints.Size > 0)
            {
                pixelSize = Global.ActiveViewport.GetOnePixelSizeInWorldSpace(SelectedPoints[0].ClosestPointOnObject);
            }

            deltaX = Math.Abs(curMouseX - mouseDownX);
            deltaY = Math.Abs(curMouseY - mouseDownY);

            // Under 2 pixels in both axes from the press counts as a click. The first click starts
            // straight-line mode; the next click builds the line.
            if (deltaX < 2 && deltaY < 2)
            {
                if (!makingStraightLines)
                {
                    MouseClick(sender, mData);
                    return;
                }

                if (makingStraightLines)
                {
                    // Example: picks 20 units apart give a tolerance of 2.0 for the curve built
                    // across the reference mesh between them.
                    double distMax = SelectedPoints[0].ClosestPointOnObject.DistanceBetween(SelectedPoints[1].ClosestPointOnObject) * dToleranceScale;
                    currentCurve = IwDrawReferenceGeometryUtility.CreateSplineCurveOnReferenceMeshFromTwoPoints(SelectedPoints[0], SelectedPoints[1], SubDExec.ReferenceGeometry, distMax, lSampleNum);
                 
                    makingStraightLines = false;
                }
            }

            // The latest hover position becomes the ray origin for later sends and the reference
            // for the next 5-pixel test.
            lastScreenX = lastMouseData.X;
            lastScreenY = lastMouseData.Y;

            
            if (currentCurve == null)
            {
                FirstPoint = true;
                SelectedPoints.ReSet();
                return;
            }
            // A new curve is built from currentCurve before currentCurve is disposed and cleared,
            // and bSplineCurves keeps that new curve.
            IwBSplineCurve addedCurve = new IwBSplineCurve(currentCurve);
            bSplineCurves.Add(addedCurve);
            currentCurve.Dispose();
            currentCurve = null;

            SelectedPoints.ReSet();

            // Make the face and stuff.
            // This eventually needs to run between those four points.
            
            faceGridCmd.PublicUndoInternal(CommandStack.StackChangeType.MoveBack);
            faceGridCmd.rayVector = new IwVector3d(1,1,1);
            SendPointCollectionCommand();
        }

        /// <summary>
        /// Resets the snap flags and records the press position for the click test in MouseUp. It
        /// picks under the cursor only while fewer than two picks exist.
        /// </summary>
        public override void MouseDown(object sender, IwMouseData mData)
        {
            if (surfaceCreated)
            {
                return;
            }
            ParallelAndPerpendicular = false;           // primarily used in drawing routines to avoid object sliding
            AxisSnapped = false;                            // primarily used in drawing routines to avoid object sliding

            IwMouseData locMData = mData;

            mouseDownX = locMData.X;
            mouseDownY = locMData.Y;
            
            IwSubObjectFilterType activeFilter = IwSubObjectFilterType.AllSubObjectTypes;

            MouseIsDown = true;                      // primarily used in drawing routines to avoid object sliding

            if (SelectedPoints.Size < 2)
            {
                FirstPoint = false;                      // primarily used in drawing routines.

                IwSelectionType selectType = IwSelectionType.ExistingObjects;

                Global.ClearSelectionHits();             // clear the current hit list

                // If we have a refererence mesh, update the selection type.
                if (SubDObject.ReferenceGeometry != null)
                {
                    selectType = IwSelectionType.ReferenceGeometry;
                }

                var mouseHit = Selection.PickPoint(locMData.X, locMData.Y, activeFilter, selectType, Global.ActiveViewport);
                if (mouseHit.SubObjectHit is IwPolyFace polyFace)
                {

                    var selectedObjects = SubDObject.SubDExec.CurrentSelection;
                    // We have to have some set of selected objects, otherwise there's nothing to move.
                }

                Global.RepaintAllViews();
            }
        }

        /// <summary>
        /// Backspace is read from the keyboard state, not from e. It steps the undo back, removes
        /// the last curve from this mode and from faceGridCmd.newCurves, and resends with
        /// m_onDelete raised for the duration of the send, then refreshes the mesh and the window.
        /// </summary>
        public override void KeyDown(object sender, KeyEventArgs e)
        {
            if (NativeMethods.IsKeyDown(WindowsKey.Back))
            {
                faceGridCmd.PublicUndoInternal(CommandStack.StackChangeType.MoveBack);
                faceGridCmd.m_onDelete = true;
                bSplineCurves.RemoveLast();
                currentCurve = null;
                faceGridCmd.newCurves.RemoveLast();
                faceGridCmd.Send();
                SubDExec.OnMeshModified(GeomOperationTypes.Geometry|
                    GeomOperationTypes.Topology|GeomOperationTypes.Topology|
                    GeomOperationTypes.Topology|GeomOperationTypes.Topology);
                SubDObject.Invalidate(ValidationTypes.All 
                                                                     & ~ValidationTypes.None
                                                                     & ~ValidationTypes.SubObjectSelection);
                GlobalCore.UICallback.RepaintMainWindow();
                faceGridCmd.m_onDelete = false;
            }
        }
        public override void KeyUp(object sender, KeyEventArgs e)
        {
            
        }

        /// <summary>
        /// Delegates to move handling in move mode. Otherwise it snaps the hover point, updates
        /// SelectedPoints for straight-line or freehand input, and refits currentCurve from the
        /// picks while the left button is held.
        /// </summary>
        public override void MouseMove(object sender, IwMouseData mData)
        {
            IwMouseData locMData = mData;
            IwSelectionType selectType = IwSelectionType.ExistingObjects;

            // If we have a refererence mesh, update the selection type.
            if (SubDObject.ReferenceGeometry != null)
            {
                selectType = IwSelectionType.ReferenceGeometry;
            }

            //  We can only select planar points that are on a plane.
            IwProjectionPlaneType plane = IwProjectionPlaneType.ConstructionPlane;
            if (s_InMoveMode)
            {
                ProcessMouseMoveInMoveMode(locMData);
                return;
            }


            Global.ClearSelectionHits();
            IwSelectedPoint newPoint = new Selection(locMData.X, locMData.Y,
                                plane,
                                selectType, Global.ActiveViewport).PickAndSnap(SubDObject.SnappingParameters, SelectedPoints);


            // With nothing under the cursor and no straight line in progress, only the mouse data
            // is recorded.
            if (newPoint.ObjectHit == null && !makingStraightLines)
            {
                    lastMouseData = locMData;

                    ClearAlternateSelections(SubDObject);

                    return;
            }
            // Straight-line mode keeps the anchor pick and replaces the moving second one.
            if (makingStraightLines)
            {
                if (SelectedPoints.Size > 1)
                {
                    SelectedPoints.RemoveLast();
                }
                SelectedPoints.Add(newPoint);
            }
            else
            {
                if (locMData.LeftButton)
                {
                    if (SelectedPoints.Size == 0)
                    {
                        SelectedPoints.Add(newPoint);
                    }
                    else if (SelectedPoints.Size == 1 && !FirstPoint)
                    {
                        SelectedPoints.Add(newPoint);
                    }
                    else if (SelectedPoints.Size > 1)
                    {
                        // Spacing is measured from the next-to-last pick, so picks closer than
                        // minPixDist pixels to it are dropped.
                        int pixDist = Math.Abs(newPoint.ScreenX - SelectedPoints.NextToLastElement.ScreenX)
                                      + Math.Abs(newPoint.ScreenY - SelectedPoints.NextToLastElement.ScreenY);

                        if (SelectedPoints.Size > 2)
                        {
                            if (pixDist > minPixDist)
                                SelectedPoints.Add(newPoint);
                        }
                        else if (SelectedPoints.Size <= 2)
                        {
                            if (pixDist > minPixDist)
                            {
                                SelectedPoints.Add(newPoint);
                                DraggingMouse = true;
                            }
                        }
                    }
                }
            }

            if (SelectedPoints.Size > 1 && locMData.LeftButton)
            {
                IwTArray<IwVector3d> finalPoints =
                    new IwTArray<IwVector3d>();
                // Consecutive picks closer than 1e-6 are merged, so duplicate snaps do not reach
                // the curve fit.
                foreach (IwSelectedPoint selPt in SelectedPoints)
                {
                    if (finalPoints.Size > 0)
                    {
                        if (finalPoints.LastElement.DistanceBetween(
                            selPt.ClosestPointOnObject) < 1e-6)
                        {
                            continue;
                        }
                    }
                    
                    finalPoints.Add(selPt.ClosestPointOnObject);
                }

                if (currentCurve != null)
                {
                    currentCurve.Dispose();
                    currentCurve = null;
                }
                // Fewer than three distinct points leave currentCurve null, and MouseUp then
                // cancels the stroke. More than six points are approximated with 4 + n/3 controls,
                // for example 12 points give 8. Three to six points are interpolated exactly.
                if (finalPoints.Size > 2)
                {
                    IwBSplineCurve temp;
                    if (finalPoints.Size > 6)
                    {
                        
                        IwBSplineCurve.CreateApproximatingCurve(
                            4 + finalPoints.Size / 3,
                            IwCurveParameterizationType.Uniform,
                            3, 3,
                            finalPoints,
                            null,
                            null, null, out temp);
                    }
                    else if (finalPoints.Size > 2)
                    {
                        IwBSplineCurve.CreateInterpolatingCurve(
                            IwCurveParameterizationType.Uniform,
                            3, 3, finalPoints,
                            null, null,
                            true, out temp);
                    }
                    else
                    {
                        IwBSplineCurve.CreateLineSegment(3, finalPoints[0],
                            finalPoints[1], out temp);
                    }
                    currentCurve = new IwBSplineCurve();
                    currentCurve = temp;
                }

            }

            // final clean up

            lastMouseData = locMData;

            ClearAlternateSelections(SubDObject);

            Global.RepaintAllViews();
        }
    }

}
