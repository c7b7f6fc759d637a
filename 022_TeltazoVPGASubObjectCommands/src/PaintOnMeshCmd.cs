/*
 * Builds a resampled curve from the last curve in OldCurves, splits every curve in NewCurves at
 * its crossings with the others, and links the pieces into a graph of shared points and segments.
 * ExecuteInternal averages the lengths of OldCurves and divides by 20 to get a sampling step.
 * Unless m_onDelete is set, it fits the new curve and appends it to NewCurves. It then intersects
 * each pair of new curves and hands the crossing parameters to
 * CreateTransientPointObjectsAndCurveSegments. That method fills one point list and one segment
 * list shared across all curves, so crossings that land close together merge into one point.
 * ClassifyPointsAndSegments then marks dangling ends and the segments that touch them.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Mesh;
using System;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands.Resources.Strings;
using Teltazo.VPGASubObjectCommands.SubDEditor.TopologyEditor.PaintOnMesh;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class PaintOnMeshCmd : InteractiveCommand
    {
        #region Parameters
        /// <summary>
        /// Stored in the base parameter store under the key "RadiusInPixels"; Copy carries this
        /// value over.
        /// </summary>
        [Param(Title = "RadiusInPixels", Default = 50, Inc = 5)]
        [DialogDefaultable]
        public double RadiusInPixels
        {
            get { return GetValue<double>("RadiusInPixels"); }
            set { SetValue("RadiusInPixels", value, true); }
        }
        #endregion
        /// <summary>
        /// When true, ExecuteInternal adds no new curve and only rebuilds points and segments from
        /// the curves already in NewCurves.
        /// </summary>
        public bool m_onDelete;
        private IwVector3d m_rayVector;
        /// <summary>
        /// Holds the UniqueId of each selected face. SetFaceSelection fills it, and Dispose
        /// releases it.
        /// </summary>
        private IwTArray<int> m_selectedFaceIds;

        public IwVector3d rayVector
        {
            get
            {
                return m_rayVector;
            }
            set
            {
                m_rayVector = value;
            }
        }

        /// <summary>
        /// Source curves. ExecuteInternal averages all their lengths, but only the last element is
        /// resampled. Dispose releases the curves they hold, so this command owns them.
        /// </summary>
        public IwTArray<IwBSplineCurve> OldCurves { get; set; }
        /// <summary>
        /// Receives the resampled curve. Every curve in here takes part in intersection and
        /// splitting, including curves added before this run. Disposed with its contents.
        /// </summary>
        public IwTArray<IwBSplineCurve> NewCurves { get; set; }
        #region Initialization

        /// <summary>
        /// Constructor
        /// </summary>
        public PaintOnMeshCmd(AbstractExecutive executive) : base(executive)
        {
            // Both start empty, so callers can add curves before execution.
            OldCurves = new IwTArray<IwBSplineCurve>();
            NewCurves = new IwTArray<IwBSplineCurve>();
        }

        /// <summary>
        /// Releases the face id array and both curve arrays. DisposeContents runs before Dispose so
        /// the curves themselves are freed along with each array.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposed == false)
            {
                if (disposing)
                {
                    if(m_selectedFaceIds != null)
                    {
                        m_selectedFaceIds.Dispose();
                    }

                    if(OldCurves != null)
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

        #endregion

        #region Commands

        /// <summary>
        /// Create a copy of this command that can be run without tampering with the original.  
        /// NOTE: It is imperative that all parameters be copied from the old command to the new one. 
        /// For instance, give an edge set and a number of divisions, an EdgeDivide command must copy both, 
        /// not just the edge set. Check the base command object for a CopyValues method before overriding 
        /// this one to avoid duplicating code and making these copy operations cleaner.
        /// </summary>
        /// <returns>An exact copy of this command.</returns>
        public override AbstractSubObjectCommand Copy()
        {
            // Only RadiusInPixels is copied; the copy's curve arrays start empty from the
            // constructor, and m_onDelete starts false.
            return new PaintOnMeshCmd(MeshExec)
            {
                RadiusInPixels = RadiusInPixels
            };
        }

        #endregion

        /// <summary>
        /// Changes nothing on the model here and reports the same update flags that ExecuteInternal
        /// returns.
        /// </summary>
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            return GeomOperationTypes.ControlAndSubD | GeomOperationTypes.Geometry;
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            IwTArray<IwTransientPoint> allTransientPoints = new IwTArray<IwTransientPoint>();    //all transient points found
            IwTArray<IwCurveSegment> curveSegs = new IwTArray<IwCurveSegment>();

            // Example: two old curves of lengths 40 and 60 average to 50, and 50 / 20 gives a step
            // of 2.5 for the resampling.
            double length = 0;
            foreach (var curve in OldCurves)
            {
                var curveLength = curve.ApproximateLength(curve.NaturalInterval, 20);
                length += curveLength;
            }

            length = length / OldCurves.Size;
            length = length / 20;
            if (!m_onDelete)
            {
                CreateNewBSplineCurveOnSurface(length, NewCurves);
            }

            // Read after the possible append, so the freshly fitted curve is included in the
            // intersection passes.
            int curcount = NewCurves.Size;
            for (int i = 0; i < curcount; i++)
            {
                IwTArray<double> paramStack = new IwTArray<double>();
                IwBSplineCurve curCurve = NewCurves[i];
                // Each pair overwrites this with 1% of the two curves' summed lengths, for example
                // 30 + 70 gives 1.0. The value from the last pair becomes the merge distance for
                // this curve's points. With a single curve the inner loop never pairs, and 0.05 is
                // used.
                double nTol = .05;
                for (int j = 0; j < curcount; j++)
                {

                    if (i != j)
                    {
                        IwBSplineCurve tmpCurve = NewCurves[j];
                        IwExtent1d prng = new IwExtent1d(0f, 1f);
                        double l1 = curCurve.ApproximateLength(curCurve.NaturalInterval, 20);
                        double param = 0f;
                        double l2 = tmpCurve.ApproximateLength(tmpCurve.NaturalInterval, 20);
                        nTol = (l1 + l2) / 100;
                        IwSolutionArray solutions = new IwSolutionArray(4);
                        // Both curves are searched over the parameter range 0 to 1 with the pair's
                        // tolerance.
                        curCurve.GlobalCurveIntersect(prng, tmpCurve, prng, nTol, solutions);

                        // Only the first solution per pair is kept, as a split parameter on
                        // curCurve. Further crossings of the same pair do not split it.
                        if (solutions.Size > 0)
                        {
                            IwSolution soln0 = solutions[0];
                            param = soln0.m_vStart[0];
                            paramStack.Add(param);
                        }
                    }
                }

                // Every curve is split, even one with no crossings, which becomes a single segment
                // from parameter 0 to 1.
                CreateTransientPointObjectsAndCurveSegments(curCurve, paramStack, curveSegs, allTransientPoints, nTol);
            }

            // Runs after every curve is split, so each shared point already lists its segments
            // from all curves.
            ClassifyPointsAndSegments(allTransientPoints, curveSegs);

            var execution_result = new GeomCommandExecutionResult();
            execution_result.FlagsToUpdate = GeomOperationTypes.ControlAndSubD | GeomOperationTypes.Geometry;

            return execution_result;

        }

        /// <summary>
        /// A point with exactly one adjacent segment is an open end that no other curve reached,
        /// and is marked done first. Each segment then becomes done if either of its ends is done.
        /// Its timesVisited rises by at most one per call: when a segment of a different curve at
        /// its start point, or failing that at its end point, has a done end.
        /// </summary>
        protected void ClassifyPointsAndSegments(IwTArray<IwTransientPoint> allTransientPoints, IwTArray<IwCurveSegment> curveSegs)
        {
            int count = allTransientPoints.Size;
            for (int i = 0; i < count; i++)
            {
                IwTransientPoint tp = allTransientPoints[i];
                if (tp.adjCurveSegments.Size == 1)
                {
                    tp.isDone = true;
                }
            }

            count = curveSegs.Size;
            for (int i = 0; i < count; i++)
            {
                bool keepGoing = false;
                IwCurveSegment iCurveSeg = curveSegs[i];
                var startPt = iCurveSeg.GetStartPoint();
                var endPt = iCurveSeg.GetEndPoint();

                if (startPt.isDone || endPt.isDone)
                {
                    iCurveSeg.isDone = true;
                }

                // The start point is checked first. A hit there sets keepGoing, so the end point
                // is not examined.
                foreach (IwCurveSegment jCurveSeg in startPt.adjCurveSegments)
                {
                    if (iCurveSeg.bSCurve != jCurveSeg.bSCurve)
                    {
                        if (jCurveSeg.GetStartPoint().isDone)
                        {
                            iCurveSeg.timesVisited++;
                            keepGoing = true;
                            break;
                        }

                        if (jCurveSeg.GetEndPoint().isDone)
                        {
                            iCurveSeg.timesVisited++;
                            keepGoing = true;
                            break;
                        }
                    }
                }

                if (!keepGoing)
                {
                    foreach (IwCurveSegment jCurveSeg in endPt.adjCurveSegments)
                    {
                        if (iCurveSeg.bSCurve != jCurveSeg.bSCurve)
                        {
                            if (jCurveSeg.GetStartPoint().isDone)
                            {
                                iCurveSeg.timesVisited++;
                                keepGoing = true;
                                break;
                            }

                            if (jCurveSeg.GetEndPoint().isDone)
                            {
                                iCurveSeg.timesVisited++;
                                keepGoing = true;
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Inserts before the first larger parameter and uses the same index in both arrays, so
        /// points stay paired with their parameters in ascending order. Example: inserting 0.25
        /// into [0, 0.5, 1] stops at k = 1 and gives [0, 0.25, 0.5, 1]. An equal value goes after
        /// the existing equal ones.
        /// </summary>
        protected void ModifiedInsertionSort(
            IwVector3d vectToInsert,
                double paramToInsert,
                    ref IwTArray<IwVector3d> ptsToInterpolate,
                    ref IwTArray<double> parameters)
        {
            int k = 0;
            for (k = 0; k < parameters.Size; ++k)
            {
                double paramInArray = parameters[k];

                if (paramToInsert < paramInArray)
                {
                    break;
                }
            }

            parameters.InsertAt(k, paramToInsert);
            ptsToInterpolate.InsertAt(k, vectToInsert);
        }
        protected void CreateNewBSplineCurveOnSurface(double tol, IwTArray<IwBSplineCurve> newCurves)
        {

            // The curve built here is replaced by the fitted result on the next line.
            IwBSplineCurve bspline = new IwBSplineCurve(3);
            bspline = CreateNewBSplineCurvesOnSurface(OldCurves.LastElement, tol);
            newCurves.Add(bspline);
        }
        /// <summary>
        /// Scans the shared list and returns the first existing point closer than distForCurves.
        /// Only when none is found does it create a point and append it. Example: with distance
        /// 1.0, a point 0.4 away from a stored one reuses that stored point.
        /// </summary>
        private void CreatePolyVertAndTransientPt(IwVector3d point, out IwTransientPoint tp, IwTArray<IwTransientPoint> allTransientPoints, double distForCurves)
        {
            tp = null;
            for (int i = 0; i < allTransientPoints.Size; i++)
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
        /// The parameters are sorted and then 0 and 1 are added at the ends, so n crossings give n
        /// + 1 segments. Example: crossings 0.7 and 0.3 become [0, 0.3, 0.7, 1], giving three
        /// segments.
        /// </summary>
        private void CreateTransientPointObjectsAndCurveSegments(IwBSplineCurve curve, IwTArray<double> parameters, IwTArray<IwCurveSegment> curveSegs, IwTArray<IwTransientPoint> allTransientPoints, double distForCurves)
        {
            IwTArray<IwTransientPoint> tpStack = new IwTArray<IwTransientPoint>();

            IwGeometryUtilities.BubbleSortDoubleArray(parameters);
            parameters.AddToStart(0f);
            parameters.Add(1f);
            //We need to create the poly verts and place these points. Create the new line using the adjacent arr.
            int count = parameters.Size;
            for (int i = 0; i < count; i++)
            {
                double param = parameters[i];
                IwVector3d point = new IwVector3d();
                //We have to evaluate the pointat each parameter after we've created the new lines
                curve.EvaluatePoint(param, ref point);
                IwTransientPoint tp;
                CreatePolyVertAndTransientPt(point, out tp, allTransientPoints, distForCurves);
                tpStack.Add(tp);
                // tpStack acts as a two-point window. Each new point closes a segment with the
                // previous one, and the window then shifts so the new point starts the next
                // segment.
                if (tpStack.Size == 2)
                {
                    IwCurveSegment curSeg = new IwCurveSegment(tpStack[0], tpStack[1]);
                    curSeg.bSCurve = curve;
                    curveSegs.Add(curSeg);
                    // If both ends merged into the same point, this check keeps the segment from
                    // being listed twice on that point.
                    if (!tpStack[0].adjCurveSegments.DoesContainElement(curSeg))
                    {
                        tpStack[0].adjCurveSegments.Add(curSeg);
                    }
                    if (!tpStack[1].adjCurveSegments.DoesContainElement(curSeg))
                    {
                        tpStack[1].adjCurveSegments.Add(curSeg);
                    }
                    tpStack[0] = tpStack[1];
                    tpStack.RemoveLast();
                }
            }             
        }



        /// <summary>
        /// Samples the curve by repeated bisection of its 0 to 1 parameter range. Every popped
        /// interval contributes its midpoint, kept in parameter order by ModifiedInsertionSort. A
        /// cubic is then fitted through all samples.
        /// </summary>
        protected IwBSplineCurve CreateNewBSplineCurvesOnSurface(IwBSplineCurve bspline, double tol)
        {
            IwExtent1d mainPrng = new IwExtent1d(0f, 1f);
            IwTArray<IwExtent1d> paramArr = new IwTArray<IwExtent1d>();
            IwTArray<IwVector3d> pointArr = new IwTArray<IwVector3d>();
            IwTArray<double> paramArr2 = new IwTArray<double>();
            IwVector3d point0 = new IwVector3d();
            bspline.EvaluatePoint(0, ref point0);
            IwVector3d point1 = new IwVector3d();
            bspline.EvaluatePoint(1, ref point1);
            pointArr.Add(point0);
            pointArr.Add(point1);
            paramArr2.Add(0);
            paramArr2.Add(1);
            paramArr.Add(mainPrng);
            int count = 0;
            double L = bspline.ApproximateLength(bspline.NaturalInterval, 20);
            // Caps the number of intervals allowed to split. Example: length 60 with step 2.5
            // gives 24, then 8, so only intervals popped while count is below 8 can add children.
            double Qmax = (L / tol);
            Qmax /= 3;

            while (paramArr.Size > 0)
            {
                count++;
                //Pull paramater stack
                IwExtent1d prng = paramArr.LastElement;
                paramArr.RemoveLast();
                double middleParam = (prng.Min + prng.Max) / 2.0;
                IwVector3d pts = new IwVector3d();
                bspline.EvaluatePoint(middleParam, ref pts);
                ModifiedInsertionSort(pts, middleParam, ref pointArr, ref paramArr2);
                IwExtent1d tmpPrng = new IwExtent1d(prng.Min, middleParam);
                IwExtent1d tmpPrng2 = new IwExtent1d(middleParam, prng.Max);
                // Splitting also stops once an interval's approximate length falls below 1% of the
                // full length.
                if (count < Qmax)
                {
                    double paramLength = bspline.ApproximateLength(prng, 20);
                    double maxLengthChange = L / 100;

                    if (paramLength >= maxLengthChange)
                    {
                        // Children go to the front while intervals are popped from the end, so
                        // coarser intervals are handled before finer ones.
                        paramArr.InsertAt(0, tmpPrng);
                        paramArr.InsertAt(0, tmpPrng2);
                    }
                }
            }
            IwBSplineCurve tempBSplineCurve = new IwBSplineCurve(3);
            // The fit uses chord-length parameterization with degree 3 over every sampled point,
            // including the two endpoints added up front.
            IwBSplineCurve.CreateApproximatingCurve(pointArr.Size, IwCurveParameterizationType.ChordLength, 3, 3, pointArr, null, null, null, ref tempBSplineCurve, false);
            return tempBSplineCurve;
        }
        public override string GetName()
        {
            return CommandLabels.PaintOnMesh;
        }

        /// <summary>
        /// Reuses the existing id array by resetting it, otherwise creates it. It then records the
        /// UniqueId of each face in the current face selection.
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
            IwTArray<IwMeshFace> faces = (MeshExec.CurrentSelection as MeshFaceSelection).GetMeshFaces();
            for (int i =0; i < faces.Size; i++)
            {
               m_selectedFaceIds.Add(faces[i].UniqueId);
            }
        }
   
    }
}
