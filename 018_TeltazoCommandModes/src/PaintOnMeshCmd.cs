/*
 * Resamples the last of a set of old B-spline curves into a new curve, splits each new curve where
 * it crosses the others, and builds a graph of shared points and curve segments. ExecuteInternal
 * averages the old curve lengths into a tolerance and calls CreateNewBSplineCurvesOnSurface unless
 * the delete flag is set. It then intersects each ordered pair of new curves.
 * CreateTransientPointObjectsAndCurveSegments turns each curve's cut parameters into segments
 * whose end points are merged by distance. ClassifyPointsAndSegments then marks loose ends. The
 * curve lists are created in the constructor and, with the face id list, disposed in Dispose.
 */
using Avalonia.Input;
using Avalonia.Media;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;
using System;
using System.Drawing;
using System.Linq;
using static Teltazo.SubCommands.CommandStack;


namespace Teltazo.CommandModes
{
    [Serializable]
    [PersistedContract("syvonia.commandmodes.paintonmeshcmd", 1)]
    public class PaintOnMeshCmd : InteractiveSubDCommand
    {
        /// <summary>
        /// When true, ExecuteInternal does not build a new curve and works on NewCurves as they
        /// already stand.
        /// </summary>
        [PersistedField(0x0001)]
        public bool m_onDelete;


        [PersistedField(0x0002)]
        private IwVector3d m_rayVector;
        [field: PersistedField(0x0003)]
        public IwTArray<IwBSplineCurve> OldCurves { get; set; }
        [field: PersistedField(0x0004)]
        public IwTArray<IwBSplineCurve> NewCurves { get; set; }
        /// <summary>
        /// Filled by SetFaceSelection with the UniqueId of each selected mesh face; disposed in
        /// Dispose.
        /// </summary>
        [PersistedField(0x0005)]
        private IwTArray<int> m_selectedFaceIds;
        public IwVector3d rayVector {
            get {
                return m_rayVector;
            }
            set {
                m_rayVector = value;
            }
        }

        /// <summary>
        /// Stored through GetValue and SetValue under a key equal to the property name; the Param
        /// attribute declares Default 50 and Inc 5.
        /// </summary>
        [Param(Title = "RadiusInPixels", Default = 50d, Inc = 5d)]
        [DialogDefaultable]
        public double RadiusInPixels
        {

            get { return GetValue<double>("RadiusInPixels"); }
            set { SetValue("RadiusInPixels", value, true); }
        }

        /// <summary>
        /// Both curve lists start empty, so ExecuteInternal and Dispose can use them without null
        /// checks.
        /// </summary>
        public PaintOnMeshCmd(AbstractExecutive executive) : base(executive)
        {
            OldCurves = new IwTArray<IwBSplineCurve>();
            NewCurves = new IwTArray<IwBSplineCurve>();
        }
        /// <summary>
        /// Only on the first call with disposing set are the face id list and both curve lists
        /// disposed, the curve lists together with the curves they hold; base.Dispose is reached on
        /// every call.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    if (m_selectedFaceIds != null)
                    {
                        m_selectedFaceIds.Dispose();
                    }
                    if (OldCurves != null)
                    {
                        OldCurves.DisposeContents();
                        OldCurves.Dispose();
                    }
                    if (NewCurves != null)
                    {
                        NewCurves.DisposeContents();
                        NewCurves.Dispose();
                    }
                }
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// Reports a topology change only; nothing in this method restores the old curves or
        /// removes new ones.
        /// </summary>
        protected override GeomOperationTypes UndoInternal(StackChangeType change = StackChangeType.MoveBack)
        {
            return GeomOperationTypes.Topology | GeomOperationTypes.Topology | GeomOperationTypes.Topology;
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            IwTArray<IwTransientPoint> allTransientPoints = new IwTArray<IwTransientPoint>();
            IwTArray<IwCurveSegment> curveSegs = new IwTArray<IwCurveSegment>();

            // Tolerance example: old curves of lengths 10, 20 and 30 average 20, and the division
            // by 20 below gives 1.0, which is passed on as the sampling tolerance.
            double averageOldCurveLength = 0;
            int numOldCurves = OldCurves.Size;

            foreach (var c in OldCurves)
            {
                var length = c.ApproximateLength(c.NaturalInterval, 20);
                averageOldCurveLength += length;
            }
            averageOldCurveLength /= numOldCurves;

            averageOldCurveLength /= 20;
            if (m_onDelete==false)
            {
                // Appends one curve built from the last old curve; NewCurves is not cleared first,
                // so it is added after any curves already there.
                CreateNewBSplineCurveOnSurface(averageOldCurveLength, NewCurves);
            }
            int numNewCurves = NewCurves.Size;
            for (int i = 0; i<numNewCurves; i++)
            {
                IwTArray<double> parameters = new IwTArray<double>();
                IwBSplineCurve curve = NewCurves[i];
                // With a single new curve the inner loop never runs and 0.05 is used. Otherwise
                // the value comes from the last pair compared: lengths 30 and 70 give (30 + 70) /
                // 100 = 1.0.
                double distForCurves = .05;

                for (int j = 0; j < numNewCurves; j++)
                {
                    if (i == j)
                        continue;
                    IwBSplineCurve inter = NewCurves[j];
                    // Both curves are intersected over the parameter range 0 to 1.
                    IwExtent1d iter = new IwExtent1d(0, 1);

                    var curveLength = curve.ApproximateLength(curve.NaturalInterval, 20);
                    var interLength = inter.ApproximateLength(inter.NaturalInterval, 20);
                    distForCurves = (curveLength + interLength) / 100;

                    IwSolutionArray intersections = new IwSolutionArray(4);
                    curve.GlobalCurveIntersect(iter, inter, iter, distForCurves, intersections);

                    if (intersections.Size > 0)
                    {
                        // Only the first intersection with each other curve is used, and the value
                        // read through StartValues[0] is recorded as a cut on curve i.
                        var startParam = intersections[0].StartValues.SolutionValue;
                        var endParam = intersections[0].StartValues[0];

                        parameters.Add(endParam);
                    }
                }

                // Curve i is split at the collected parameters, and the tolerance from its last
                // comparison decides which nearby points are merged.
                CreateTransientPointObjectsAndCurveSegments(curve, parameters, curveSegs, allTransientPoints, distForCurves);
            }

            ClassifyPointsAndSegments(allTransientPoints, curveSegs);

            return new GeomCommandExecutionResult(GeomOperationTypes.Topology | GeomOperationTypes.Topology | GeomOperationTypes.Topology);
        }

        /// <summary>
        /// The first pass marks each point that touches exactly one segment, which is a loose end.
        /// The second pass marks a segment done when either end point is done. It adds one visit
        /// when a segment of a different curve at its start, or else at its end, has a done end
        /// point. Each break stops at the first such neighbour and skips the end check, so
        /// timesVisited grows by at most one per segment per call.
        /// </summary>
        protected void ClassifyPointsAndSegments(IwTArray<IwTransientPoint> allTransientPoints, IwTArray<IwCurveSegment> curveSegs)
        {
            var numPts = allTransientPoints.Size;
            for (int i = 0;i<numPts;i++)
            {
                var point = allTransientPoints[i];
                if (point.adjCurveSegments.Size == 1)
                {
                    point.isDone = true;
                }
            }

            // numPts is reused here as the segment count.
            numPts = curveSegs.Size;
            for (int i = 0; i < numPts; i++)
            {
                bool shouldBreak = false;
                var curveSeg = curveSegs[i];
                var start = curveSeg.StartPoint;
                var end = curveSeg.EndPoint;

                if (start.isDone || end.isDone)
                {
                    curveSeg.isDone = true;
                }

                foreach (var curver in start.adjCurveSegments)
                {
                    if (curveSeg.bSCurve != curver.bSCurve)
                    {
                        if (curver.StartPoint.isDone == true)
                        {
                            curveSeg.timesVisited++;
                            shouldBreak = true;
                            break;
                        }
                        else if (curver.EndPoint.isDone == true)
                        {
                            curveSeg.timesVisited++;
                            shouldBreak = true;
                            break;
                        }
                    }
                }

                if (!shouldBreak)
                {
                    foreach (var curver in end.adjCurveSegments)
                    {
                        if (curveSeg.bSCurve != curver.bSCurve)
                        {
                            if (curver.StartPoint.isDone == true)
                            {
                                curveSeg.timesVisited++;
                                shouldBreak = true;
                                break;
                            }
                            else if (curver.EndPoint.isDone == true)
                            {
                                curveSeg.timesVisited++;
                                shouldBreak = true;
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Inserts the parameter before the first existing value larger than it and puts the point
        /// at the same index, so both arrays stay sorted by parameter and aligned; a value equal to
        /// an existing one goes after it. Example: {0, 0.5, 1} with 0.25 gives place 1 and {0,
        /// 0.25, 0.5, 1}.
        /// </summary>
        protected void ModifiedInsertionSort(IwVector3d vectToInsert, double paramToInsert, ref IwTArray<IwVector3d> ptsToInterpolate, ref IwTArray<double> parameters)
        {
            int place = 0;
            //Find out what the least index place is to put it in
            for (place = 0; place < parameters.Size; place++)
            {
                var param = parameters[place];
                if (paramToInsert < param)
                {
                    break;
                }
            }

            parameters.InsertAt(place, paramToInsert);
            ptsToInterpolate.InsertAt(place, vectToInsert);

            for (int i = 0; i < parameters.Size - 1; i++)
            {
                var temp = parameters[i];
                var temp2 = parameters[i + 1];
            }

        }

        /// <summary>
        /// Only OldCurves.LastElement is resampled; the other old curves affect the result only
        /// through the averaged tolerance.
        /// </summary>
        protected void CreateNewBSplineCurveOnSurface(double tol, IwTArray<IwBSplineCurve> newCurves)
        {
            IwBSplineCurve ur = new IwBSplineCurve();
            ur = CreateNewBSplineCurvesOnSurface(OldCurves.LastElement, tol);
            newCurves.Add(ur);
        }

        /// <summary>
        /// Reuses the first existing point closer than distForCurves to the given point. Otherwise
        /// it creates a new point and appends it. This is how segments from different curves come
        /// to share a point at a crossing. The search is linear over all points collected so far.
        /// </summary>
        private void CreatePolyVertAndTransientPt(IwVector3d point, out IwTransientPoint tp, IwTArray<IwTransientPoint> allTransientPoints, double distForCurves)
        {
            tp = null;
            for (int i = 0;i<allTransientPoints.Size;i++)
            {
                if ((point - allTransientPoints[i].point).Length() < distForCurves)
                {
                    tp = allTransientPoints[i];
                    return;
                }
            }

            tp = new IwTransientPoint(point);
            allTransientPoints.Add(tp);
        }

        /// <summary>
        /// Sorts the cut parameters and adds 0 at the start and 1 at the end, changing the caller's
        /// array in place. It then walks the parameters in order, keeping the previous point in
        /// tempPointArray. Each new point closes a segment with the previous one; the segment is
        /// added to curveSegs and to both end points' adjacency lists unless already present.
        /// Example: cuts {0.7, 0.3} become {0, 0.3, 0.7, 1} and yield three segments.
        /// </summary>
        private void CreateTransientPointObjectsAndCurveSegments(IwBSplineCurve curve, IwTArray<double> parameters, IwTArray<IwCurveSegment> curveSegs, IwTArray<IwTransientPoint> allTransientPoints, double distForCurves)
        {
            IwTArray<IwTransientPoint> tempPointArray = new IwTArray<IwTransientPoint>();

            IwGeometryUtilities.BubbleSortDoubleArray(parameters);
            parameters.AddToStart(0);
            parameters.Add(1);

            var parasize = parameters.Size;
            for (int j = 0;j<parasize;j++)
            {
                var param = parameters[j];

                IwVector3d evaluatedPoint = new IwVector3d();
                curve.EvaluatePoint(param, out evaluatedPoint);
                IwTransientPoint tp;
                CreatePolyVertAndTransientPt(evaluatedPoint, out tp, allTransientPoints, distForCurves);
                tempPointArray.Add(tp);
                if (tempPointArray.Size == 2)
                {
                    IwCurveSegment currCurveSeg = new IwCurveSegment(tempPointArray[0], tempPointArray[1]);
                    currCurveSeg.bSCurve = curve;
                    curveSegs.Add(currCurveSeg);

                    if (!tempPointArray[0].adjCurveSegments.DoesContainElement(currCurveSeg))
                    {
                        tempPointArray[0].adjCurveSegments.Add(currCurveSeg);
                    }

                    if (!tempPointArray[1].adjCurveSegments.DoesContainElement(currCurveSeg))
                    {
                        tempPointArray[1].adjCurveSegments.Add(currCurveSeg);
                    }

                    // Moving the end point into slot 0 and dropping slot 1 lets the next evaluated
                    // point pair with it.
                    tempPointArray[0] = tempPointArray[1];
                    tempPointArray.RemoveLast();
                }
            }
        }
        /// <summary>
        /// Samples the curve by bisection, starting from the interval [0, 1] with both end points
        /// already recorded. Each pass takes the last queued interval and adds its midpoint in
        /// sorted position. While the step budget lasts, it queues both halves at the front, so
        /// intervals are split breadth-first. The loop ends when the queue is empty, and
        /// CreateApproximatingCurve then fits a curve through the sorted points.
        /// </summary>
        protected IwBSplineCurve CreateNewBSplineCurvesOnSurface(IwBSplineCurve bspline, double tol)
        {
            IwExtent1d curvExtent = new IwExtent1d(0.0, 1.0);
            IwTArray<IwExtent1d> extentParamArray = new IwTArray<IwExtent1d>();
            IwTArray<IwVector3d> cntrlPts = new IwTArray<IwVector3d>();
            IwTArray<double> parameters = new IwTArray<double>();

            IwVector3d pt1 = new IwVector3d();
            bspline.EvaluatePoint(0.0, out pt1);
            IwVector3d pt2 = new IwVector3d();
            bspline.EvaluatePoint(1.0, out pt2);

            cntrlPts.Add(pt1);
            cntrlPts.Add(pt2);
            parameters.Add(0.0);
            parameters.Add(1.0);


            extentParamArray.Add(curvExtent);
            int count = 0;

            var velvis = bspline.ApproximateLength(bspline.NaturalInterval, 20);

            // Step budget: length divided by tol, then by 3. Example: length 60 and tol 1 give 20.
            // Steps 1 to 19 may each queue two halves, so up to 1 + 38 = 39 midpoints are added,
            // 41 points with the ends.
            var straightness = velvis / tol;
            straightness /= 3f;


            IwVector3d evalPoint = new IwVector3d();
            while (extentParamArray.Size > 0)
            {
                count++;
                var paramOfTheCurve = extentParamArray.LastElement;
                extentParamArray.RemoveLast();
                var mid = (paramOfTheCurve.Max + paramOfTheCurve.Min) / 2;
                bspline.EvaluatePoint(mid, out evalPoint);
                ModifiedInsertionSort(evalPoint, mid, ref cntrlPts, ref parameters);

                var left = new IwExtent1d(paramOfTheCurve.Min, mid);
                var right = new IwExtent1d(mid, paramOfTheCurve.Max);
                if (count < straightness)
                {
                    var rageagainstthemachine = paramOfTheCurve.Length;
                    // An interval whose length is under one hundredth of the whole curve's length
                    // is not split further, even while budget remains.
                    if(bspline.ApproximateLength(paramOfTheCurve, 20) < velvis / 100f)
                    {
                        
                    }
                    else
                    {
                        extentParamArray.InsertAt(0, left);
                        extentParamArray.InsertAt(0, right);
                    }
                }
            }

            var xash = new IwBSplineCurve();

            IwBSplineCurve.CreateApproximatingCurve(cntrlPts.Size, IwCurveParameterizationType.Uniform, 3,3, cntrlPts, null, null, null, out xash, false);


            return xash;

        }

        public override string GetName()
        {
            return "Paint On Mesh";
        }

        /// <summary>
        /// Reuses the id list if it exists, otherwise creates it, then refills it from the current
        /// selection, which must be a MeshFaceSelection for the cast to yield a usable object.
        /// </summary>
        public void SetFaceSelection()
        {
            if (m_selectedFaceIds == null)
            {
                m_selectedFaceIds = new IwTArray<int>();
            }
            else
            {
                m_selectedFaceIds.ReSet();
            }

            var faces = (MeshExec.CurrentSelection as MeshFaceSelection).GetMeshFaces();

            for (int i = 0; i < faces.Size; i++)
            {
                m_selectedFaceIds.Add(faces[i].UniqueId);
            }
        }
    }
}
