/*
 * Locates parameters on a curve: the point nearest to, farthest from, or at a set distance from a
 * test point, or where a ray passes within tolerance of it. LocalPointSolve runs a thread-local
 * one-dimensional solver over a shared extrema function object. SimpleCoincidenceChecker chains
 * four LocalPointSolve calls on the two curves' end points to decide whether two curve pieces
 * touch at points or overlap along a range. GetCrossCurvesParameters and SortCrossCurvesAlong use
 * global solves to find where each cross curve meets this curve, then reorder the curves and any
 * parallel arrays by that parameter. Most editing members here are virtual defaults that only fail
 * an assertion, so derived curves must override them.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Surface;
using System;

namespace Teltazo.SolidsSharp.Curve
{
    public abstract partial class IwCurve : IwAObject, ITreeObject, IDisposable
    {
        // Local solver of the point drop below, made on first use; one per thread, like the
        // extrema function object it evaluates.
        [ThreadStatic] private static IwLocalSolve1d s_extremaSolver;
        /// <summary>
        /// Finds one local solution on crInterval starting from dGuessParameter. On success,
        /// rSolution.m_vStart[0] holds the curve parameter and m_dSolutionValue holds a distance or
        /// line parameter, depending on the operation. rbFoundAnswer is true only when a usable
        /// answer was written. Ray-type operations and AtGivenDistance are handled by
        /// LocalPropertyAnalysis. All other operations go through the extrema function object and
        /// s_extremaSolver.
        /// </summary>
        public virtual void LocalPointSolve(IwExtent1d crInterval, IwSolverOperationType eSolverOperation, IwVector3d crTestPoint,
          double? cpdOptDistanceTolerance, double? cpdOptTargetDistance,
          IwVector3d[] cpOptVectors,
          double dGuessParameter, out bool rbFoundAnswer, ref IwSolution rSolution)
        {
            // The outer finally always calls IwFindPCExtremaEFO.Terminate, on every exit including
            // the early returns of the ray and distance branches that never call Init.
            try
            {
                rbFoundAnswer = false;
                IwAssert.IsTrue(eSolverOperation == IwSolverOperationType.Minimize
                    || eSolverOperation == IwSolverOperationType.Maximize
                    || eSolverOperation == IwSolverOperationType.Normalize
                    || eSolverOperation == IwSolverOperationType.RayFire
                    || eSolverOperation == IwSolverOperationType.SignedDirectedMinimize3D
                    || eSolverOperation == IwSolverOperationType.AtGivenDistance
                    || eSolverOperation == IwSolverOperationType.Intersect);
                // The interval must have non-zero length, because the solver needs room to move
                // the parameter.
                IwAssert.IsTrue(!IwMath.AreSame(crInterval.Min, crInterval.Max));
                rbFoundAnswer = false;
                bool bConverged;
                double dParameter;
                // Ray fire and signed directed minimize both need a tolerance and cpOptVectors[0]
                // as the ray direction; the asserts enforce this. Both run the same
                // projected-point minimize.
                if (eSolverOperation == IwSolverOperationType.RayFire || eSolverOperation == IwSolverOperationType.SignedDirectedMinimize3D)
                {
                    IwAssert.NotNull(cpdOptDistanceTolerance);
                    IwAssert.NotNull(cpOptVectors);
                    IwSolution projectedSolution = default(IwSolution);
                    // The pooled array carries the ray origin in slot 0 and the direction in slot
                    // 1 into LocalPropertyAnalysis. The finally returns it to the pool even on the
                    // early return.
                    IwVector3d[] littleVector3dArray = IwVector3d.GetLittleVector3dArray();
                    try
                    {
                        littleVector3dArray[0] = crTestPoint;
                        littleVector3dArray[1] = cpOptVectors[0];
                        bool rFoundAnswer;
                        LocalPropertyAnalysis(crInterval, IwCurvePropertyType.ProjectedPointMinimize, dGuessParameter,
                            cpdOptDistanceTolerance.Value, littleVector3dArray, out rFoundAnswer, ref projectedSolution);
                        // The projection found nothing, so rbFoundAnswer stays false and rSolution
                        // is left untouched.
                        if (!rFoundAnswer)
                            return;
                        double dLineParameter;
                        IwVector3d curvePoint = default(IwVector3d);
                        EvaluatePoint(projectedSolution.m_vStart[0], out curvePoint);
                        // The curve point found by the projection is checked against the true
                        // line. It counts only if the nearest point on the line lies within the
                        // tolerance of it.
                        IwGeometryUtilities.LineClosestPoint(littleVector3dArray[0], littleVector3dArray[1], curvePoint,
                            out dLineParameter);
                        if ((littleVector3dArray[0] + dLineParameter * littleVector3dArray[1]).DistanceBetween(curvePoint) <
                            cpdOptDistanceTolerance.Value)
                        {
                            rbFoundAnswer = true;
                            // For ray operations, the solution value is replaced by the parameter
                            // along the line, so callers read how far along the ray the hit lies,
                            // not a distance.
                            projectedSolution.m_vStart.m_dSolutionValue = dLineParameter;
                            rSolution.CopyDataFrom(projectedSolution);
                        }

                        return;
                    }
                    finally
                    {
                        IwVector3d.RecycleLittleVector3dArray(littleVector3dArray);
                    }
                }

                // This branch searches the whole NaturalInterval rather than crInterval. It reads
                // cpdOptTargetDistance.Value, so a null target throws here.
                if (eSolverOperation == IwSolverOperationType.AtGivenDistance)
                {
                    // The square root of the supplied value is the distance handed to the analysis
                    // and compared against below.
                    double dTargetDistance = IwMath.Sqrt(cpdOptTargetDistance.Value);
                    IwVector3d[] testPoints = new IwVector3d[1] { crTestPoint };
                    IwSolution distanceSolution = default(IwSolution);
                    bool bFoundDistance = false;
                    LocalPropertyAnalysis(NaturalInterval, IwCurvePropertyType.AtGivenDistance, dGuessParameter,
                        dTargetDistance, testPoints, out bFoundDistance, ref distanceSolution);
                    if (bFoundDistance)
                    {
                        rbFoundAnswer = true;
                        rSolution.m_eSolutionType = IwSolutionType.SingleValue;
                        rSolution.m_vStart[0] = distanceSolution.m_vStart[0];
                        IwVector3d point;
                        EvaluatePoint(distanceSolution.m_vStart[0], out point);
                        double dDistance = point.DistanceBetween(crTestPoint);
                        // The solution value is the leftover error, |actual distance − target|.
                        // For example, a point 3.02 away with a target of 3 gives 0.02.
                        rSolution.m_vStart.m_dSolutionValue = Math.Abs(dDistance - dTargetDistance);
                    }

                    return;
                }

                // Init binds this curve, the test point and the operation into the shared function
                // object. The solver below evaluates that object, so Init must run before SolveIt
                // and Terminate after it.
                IwFindPCExtremaEFO.Init(this, crTestPoint, 1E-24, eSolverOperation);
                // The solver is built once per thread around the function object's singleton and
                // then reused. Only its interval is reset on each call.
                if (s_extremaSolver == null)
                    s_extremaSolver = new IwLocalSolve1d(IwFindPCExtremaEFO.Instance, default(IwExtent1d), false);
                s_extremaSolver.SetSolutionInterval(crInterval);
                // A non-zero return from SolveIt means the solve failed; a zero return means a
                // parameter was produced in dParameter.
                if (s_extremaSolver.SolveIt(dGuessParameter, 1E-08, out bConverged, out dParameter) != 0)
                {
                    if (eSolverOperation == IwSolverOperationType.Minimize)
                    {
                        // The fallback tolerance scales with the size of the test point. For a
                        // point whose largest coordinate is 99, dScale is 1e-12 × 100 = 1e-10, the
                        // squared tolerance is 1e-20, and dTolerance is 1e-10 × 1e4 = 1e-6.
                        double dScale = 1E-12 * (1.0 + crTestPoint.MaxDimension);
                        double squaredTolerance = dScale * dScale;
                        IwFindPCExtremaEFO.Instance.SetSquaredTolerance(squaredTolerance);
                        double dTolerance = dScale * 1E+4;
                        // Exceptions from the second solve are caught and reported as no answer
                        // instead of being passed to the caller.
                        try
                        {
                            if (s_extremaSolver.SolveIt(dGuessParameter, dTolerance, out bConverged, out dParameter) != 0)
                            {
                                rbFoundAnswer = false;
                                return;
                            }
                        }
                        catch
                        {
                            rbFoundAnswer = false;
                            return;
                        }
                    }

                    rbFoundAnswer = false;
                    return;
                }

                // An unconverged solve is still accepted when it stopped by leaving the interval,
                // which can mark an extremum at an end. Normalize never accepts an unconverged
                // result.
                if (!bConverged && (s_extremaSolver.m_eTerminationReason != IwTerminationReasonType.OutOfBounds ||
                              eSolverOperation == IwSolverOperationType.Normalize))
                    return;
                rbFoundAnswer = true;
                rSolution.m_eSolutionType = IwSolutionType.SingleValue;
                // The distance is measured from the function object's last evaluated point, so it
                // relates to the final parameter the solver tried.
                IwVector3d lastPoint = IwFindPCExtremaEFO.Instance.m_lastPoint;
                rSolution.m_vStart[0] = dParameter;
                rSolution.m_vStart.m_dSolutionValue = lastPoint.DistanceBetween(crTestPoint);
            }
            finally
            {
                IwFindPCExtremaEFO.Terminate();
            }
        }

        public virtual void MakeNurbCurve()
        {
            IwAssert.Fails();
        }

        /// <summary>
        /// Edits before and after a change, and destruction, all drop this curve's cached data, so
        /// no stale cache outlives its geometry. Base notification runs afterwards in every case.
        /// </summary>
        public override void Notify(IwNotifyOperation eNotifyOperation, IwAObject pData1, IwAObject pData2)
        {
            if (eNotifyOperation == IwNotifyOperation.PreEditNotification || eNotifyOperation == IwNotifyOperation.PostEditNotification ||
                eNotifyOperation == IwNotifyOperation.DestructionNotification)
                IwCacheMgr.DeleteObjectsCache(IwObjectCacheType.Curve, this);
            base.Notify(eNotifyOperation, pData1, pData2);
        }

        /// <summary>
        /// Tessellates the interval to the chord-height and angle tolerances, then draws the
        /// resulting points as one polyline.
        /// </summary>
        public void Draw(IwExtent1d crInterval, double dChordHeightTolerance, double dAngleToleranceDeg)
        {
            IwTArray<IwVector3d> to = new IwTArray<IwVector3d>(300);
            IwTArray<double> parameters = new IwTArray<double>();
            Tessellate(crInterval, dChordHeightTolerance, dAngleToleranceDeg, 0, parameters, to);
            if (to.Size > 10000)
                parameters.ReSet();
            Gfx.DrawPolyLine(to);
        }

        /// <summary>
        /// Base curves report every check as passed; reCheckFailed is set only because it is an out
        /// parameter.
        /// </summary>
        public virtual bool PassesValidityCheck(IwValidityCheckType eChecks, out IwValidityCheckType reCheckFailed)
        {
            reCheckFailed = IwValidityCheckType.CheckAll;
            return true;
        }

        /// <summary>
        /// Reverses the curve over its own natural interval, passing that interval as both the old
        /// and the new range.
        /// </summary>
        public void ReverseParameterization()
        {
            IwExtent1d naturalInterval = NaturalInterval;
            ReverseParameterization(naturalInterval, ref naturalInterval);
        }

        public virtual void ReverseParameterization(IwExtent1d crOldInterval, ref IwExtent1d rNewInterval)
        {
            IwAssert.Fails();
        }

        public virtual void EditEndPoint(IwVector3d crNewEndPoint, bool bEditStartPoint, double? pdOptWeight)
        {
            IwAssert.Fails();
        }

        /// <summary>
        /// Forwards with no weight, leaving weight handling to the three-argument override.
        /// </summary>
        public virtual void EditEndPoint(IwVector3d crNewEndPoint, bool bEditStartPoint)
        {
            EditEndPoint(crNewEndPoint, bEditStartPoint, new double?());
        }

        public virtual void EditParameterization(IwExtent1d crNewParameterization)
        {
            IwAssert.Fails();
        }

        /// <summary>
        /// Cuts the curve down to the given interval of its natural parameterization.
        /// </summary>
        public virtual void Trim(ref IwExtent1d crTrimInterval)
        {
            IwAssert.Fails();
        }

        /// <summary>
        /// Moves the curve by a rigid transformation, scaling it first where a scale is given.
        /// </summary>
        public virtual void Transform(IwAxis2Placement crRotateNMove, IwVector3d? cpOptScale)
        {
            IwAssert.Fails();
        }

        /// <summary>
        /// Applies the placement with no scale.
        /// </summary>
        public void Transform(IwAxis2Placement crRotateNMove)
        {
            Transform(crRotateNMove, null);
        }

        public void SetOwner(object pNewOwner)
        {
            this.m_pOwner = pNewOwner;
        }

        /// <summary>
        /// Decides how two curve pieces meet by projecting each piece's end points onto the other.
        /// The four hits are collected in order: this start, other start, other end, this end. Up
        /// to four matches within d3dTolerance are stored as parallel parameter, other-parameter
        /// and distance arrays. Pseudo boxes, when given, skip projections whose point lies too far
        /// from the target piece. Results go into aSolutions: one point, two separate points, or
        /// one or two ranges. aSolutions must hold at least two entries.
        /// </summary>
        public virtual void SimpleCoincidenceChecker(IwExtent1d crInterval, IwCurve crOtherCurve, IwExtent1d crOtherInterval,
          double d3dTolerance, IwPseudoBox? cpOptPseudoBox, IwPseudoBox? cpOptPseudoBoxOther, out int rlNumFound, IwSolution[] aSolutions)
        {
            rlNumFound = 0;
            rlNumFound = 0;
            IwVector3d vStartPoint = new IwVector3d();
            IwVector3d vEndPoint = new IwVector3d();
            IwVector3d vOtherStartPoint = new IwVector3d();
            IwVector3d vOtherEndPoint = new IwVector3d();
            EvaluatePoint(crInterval.Min, out vStartPoint);
            EvaluatePoint(crInterval.Max, out vEndPoint);
            crOtherCurve.EvaluatePoint(crOtherInterval.Min, out vOtherStartPoint);
            crOtherCurve.EvaluatePoint(crOtherInterval.Max, out vOtherEndPoint);
            // Sized for the four possible end-point matches; lCount is how many are filled.
            IwVector3d[] littleVector3dArray = IwVector3d.GetLittleVector3dArray();
            double[] adParameters = new double[4];
            double[] adOtherParameters = new double[4];
            double[] adDistances = new double[4];
            IwSolution rSolution = new IwSolution();
            try
            {
                int lCount = 0;
                bool bFound;
                // This curve's start point is projected onto the other curve, searching from the
                // middle of the other interval.
                if (cpOptPseudoBoxOther == null || cpOptPseudoBoxOther.Value.DistanceToPoint(vStartPoint, out IwVector3d _) < d3dTolerance)
                {
                    double dGuessParameter = crOtherInterval.Evaluate(0.5);
                    crOtherCurve.LocalPointSolve(crOtherInterval, IwSolverOperationType.Minimize, vStartPoint, new double?(),
                        new double?(), null, dGuessParameter, out bFound, ref rSolution);
                    if (bFound && rSolution.m_vStart.m_dSolutionValue < d3dTolerance)
                    {
                        adParameters[lCount] = crInterval.Min;
                        adOtherParameters[lCount] = rSolution.m_vStart[0];
                        adDistances[lCount++] = rSolution.m_vStart.m_dSolutionValue;
                    }
                }

                // The other curve's start point is projected back onto this curve. Its own
                // parameter is the other interval's Min.
                if (cpOptPseudoBox == null || cpOptPseudoBox.Value.DistanceToPoint(vOtherStartPoint, out IwVector3d _) < d3dTolerance)
                {
                    double dGuessParameter = crInterval.Evaluate(0.5);
                    LocalPointSolve(crInterval, IwSolverOperationType.Minimize, vOtherStartPoint, new double?(), new double?(),
                        null, dGuessParameter, out bFound, ref rSolution);
                    if (bFound && rSolution.m_vStart.m_dSolutionValue < d3dTolerance)
                    {
                        adParameters[lCount] = rSolution.m_vStart[0];
                        adOtherParameters[lCount] = crOtherInterval.Min;
                        adDistances[lCount++] = rSolution.m_vStart.m_dSolutionValue;
                    }
                }

                if (cpOptPseudoBox == null || cpOptPseudoBox.Value.DistanceToPoint(vOtherEndPoint, out IwVector3d _) < d3dTolerance)
                {
                    double dGuessParameter = crInterval.Evaluate(0.5);
                    LocalPointSolve(crInterval, IwSolverOperationType.Minimize, vOtherEndPoint, new double?(), new double?(),
                        null, dGuessParameter, out bFound, ref rSolution);
                    if (bFound && rSolution.m_vStart.m_dSolutionValue < d3dTolerance)
                    {
                        // Keeps the arrays ordered by this curve's parameter. If the other end
                        // lands before the last stored hit, that hit moves up one slot and the new
                        // one takes its place. For example, stored parameters [0, 0.8] and a new
                        // hit at 0.5 become [0, 0.5, 0.8].
                        if (lCount > 0 && rSolution.m_vStart[0] < adParameters[lCount - 1])
                        {
                            adParameters[lCount] = adParameters[lCount - 1];
                            adOtherParameters[lCount] = adOtherParameters[lCount - 1];
                            adDistances[lCount] = adDistances[lCount - 1];
                            adParameters[lCount - 1] = rSolution.m_vStart[0];
                            adOtherParameters[lCount - 1] = crOtherInterval.Max;
                            adDistances[lCount - 1] = rSolution.m_vStart.m_dSolutionValue;
                            ++lCount;
                        }
                        else
                        {
                            adParameters[lCount] = rSolution.m_vStart[0];
                            adOtherParameters[lCount] = crOtherInterval.Max;
                            adDistances[lCount++] = rSolution.m_vStart.m_dSolutionValue;
                        }
                    }
                }

                // This curve's end point is appended last, because crInterval.Max is the largest
                // parameter possible here.
                if (cpOptPseudoBoxOther == null || cpOptPseudoBoxOther.Value.DistanceToPoint(vEndPoint, out IwVector3d _) < d3dTolerance)
                {
                    double dGuessParameter = crOtherInterval.Evaluate(0.5);
                    crOtherCurve.LocalPointSolve(crOtherInterval, IwSolverOperationType.Minimize, vEndPoint,
                        new double?(), new double?(), null, dGuessParameter, out bFound, ref rSolution);
                    if (bFound && rSolution.m_vStart.m_dSolutionValue < d3dTolerance)
                    {
                        adParameters[lCount] = crInterval.Max;
                        adOtherParameters[lCount] = rSolution.m_vStart[0];
                        adDistances[lCount++] = rSolution.m_vStart.m_dSolutionValue;
                    }
                }

                // No end point of either piece is near the other, so nothing is reported and
                // rlNumFound stays 0.
                if (lCount == 0)
                    return;
                // A single hit, or first and last hits at the same parameter on either curve,
                // means the pieces only touch. The first hit is reported as a single point.
                if (lCount == 1 || lCount > 1 && (Math.Abs(adParameters[lCount - 1] - adParameters[0]) < 1E-12 ||
                                                Math.Abs(adOtherParameters[lCount - 1] - adOtherParameters[0]) < 1E-12))
                {
                    aSolutions[0].m_lNumVariables = 2;
                    aSolutions[0].m_vStart[0] = adParameters[0];
                    aSolutions[0].m_vStart[1] = adOtherParameters[0];
                    aSolutions[0].m_vStart.m_dSolutionValue = adDistances[0];
                    aSolutions[0].m_eSolutionType = IwSolutionType.SingleValue;
                    rlNumFound = 1;
                }
                else
                {
                    bool bCoincident = true;
                    IwExtent1d rOverlap = new IwExtent1d(adParameters[0], adParameters[lCount - 1]);
                    // The other curve's range is built from both values with AddValue, because its
                    // parameters can run in either direction when the curves are oppositely
                    // oriented.
                    IwExtent1d rOtherOverlap = new IwExtent1d(adOtherParameters[0]);
                    rOtherOverlap.AddValue(adOtherParameters[lCount - 1]);
                    // The maximum distance is sampled along the overlap at the higher degree plus
                    // three points. If any gap exceeds the tolerance, the two end hits are
                    // separate touches rather than an overlap.
                    int lControlPointOrder = Math.Max(Degree, crOtherCurve.Degree);
                    if (IwMath.AreSame(rOverlap.Max, rOverlap.Min))
                    {
                        bCoincident = false;
                    }
                    else if (IwMath.AreSame(rOtherOverlap.Max, rOtherOverlap.Min))
                    {
                        bCoincident = false;
                    }
                    else
                    {
                        CurveMaxDistanceBetween(rOverlap, crOtherCurve, adOtherParameters[0], adOtherParameters[lCount - 1],
                            lControlPointOrder + 3, d3dTolerance, out double dMaxDistance);
                        if (dMaxDistance > d3dTolerance)
                            bCoincident = false;
                    }

                    // Not coincident: the first and last hits are reported as two separate
                    // single-value points.
                    if (!bCoincident)
                    {
                        aSolutions[0].m_lNumVariables = 2;
                        aSolutions[0].m_vStart[0] = adParameters[0];
                        aSolutions[0].m_vStart[1] = adOtherParameters[0];
                        aSolutions[0].m_vStart.m_dSolutionValue = adDistances[0];
                        aSolutions[0].m_eSolutionType = IwSolutionType.SingleValue;
                        aSolutions[1].m_lNumVariables = 2;
                        aSolutions[1].m_vStart[0] = adParameters[lCount - 1];
                        aSolutions[1].m_vStart[1] = adOtherParameters[lCount - 1];
                        aSolutions[1].m_vStart.m_dSolutionValue = adDistances[lCount - 1];
                        aSolutions[1].m_eSolutionType = IwSolutionType.SingleValue;
                        rlNumFound = 2;
                    }
                    else
                    {
                        // Coincident: the curves overlap from the first to the last hit. For
                        // identical curves on [0,1], the four hits are (0,0), (0,0), (1,1), (1,1),
                        // giving a range from 0 to 1.
                        double dMidParameter = 0.0;
                        double dMidOtherParameter = 0.0;
                        double dMidDistance = 0.0;
                        bool bFoundMidPoint = false;
                        IwSolution rMidSolution = new IwSolution();
                        bool bFoundAnswer = false;
                        // The end distances are compared with a tolerance scaled by the size of
                        // the start point. An inner point that fits much more tightly than the
                        // ends splits the range in two.
                        double dScale = 1.0 * vStartPoint.MaxDimension;
                        if (Math.Min(adDistances[0], adDistances[lCount - 1]) > 1E-12 * dScale)
                        {
                            LocalCurveSolve(crInterval, crOtherCurve, crOtherInterval, IwSolverOperationType.Minimize, d3dTolerance,
                                new double?(), null, crInterval.Evaluate(0.5), crOtherInterval.Evaluate(0.5),
                                out bFoundAnswer, ref rMidSolution);
                            // A curve-curve minimum is accepted only if it is less than half the
                            // smaller end distance, so an inner point that is not clearly closer
                            // is ignored.
                            if (bFoundAnswer && rMidSolution.m_vStart.m_dSolutionValue < Math.Min(adDistances[0], adDistances[lCount - 1]) / 2.0)
                            {
                                dMidParameter = rMidSolution.m_vStart[0];
                                dMidOtherParameter = rMidSolution.m_vStart[1];
                                dMidDistance = rMidSolution.m_vStart.m_dSolutionValue;
                                bFoundMidPoint = true;
                            }
                        }

                        // Otherwise, a local intersection is started from whichever end fits
                        // worse, but only when that end is not already exact.
                        if (!bFoundMidPoint && Math.Max(adDistances[0], adDistances[lCount - 1]) > 1E-12 * dScale)
                        {
                            double dBreakParam;
                            double dBreakOtherParam;
                            if (adDistances[0] > adDistances[lCount - 1])
                            {
                                dBreakParam = adParameters[0];
                                dBreakOtherParam = adOtherParameters[0];
                            }
                            else
                            {
                                dBreakParam = adParameters[lCount - 1];
                                dBreakOtherParam = adOtherParameters[lCount - 1];
                            }

                            IwExtent1d rFallbackOverlap = new IwExtent1d(adParameters[0], adParameters[lCount - 1]);
                            IwExtent1d rFallbackOtherOverlap = new IwExtent1d(adOtherParameters[0]);
                            rFallbackOtherOverlap.AddValue(adOtherParameters[lCount - 1]);
                            LocalCurveIntersect(rFallbackOverlap, crOtherCurve, rFallbackOtherOverlap, d3dTolerance, dBreakParam,
                                dBreakOtherParam, out bool bFoundIntersection, out double dParameter, out double dOtherParameter,
                                out double dDistance);
                            // The relative position measures how far the intersection lies from
                            // the nearer end of the overlap, as a fraction of its length. On
                            // [0,1], a hit at 0.03 gives 0.03 and is rejected by the 0.05 limit; a
                            // hit at 0.4 gives min(0.4, 0.6) = 0.4 and is kept.
                            double dRelativePosition = Math.Min(dParameter - rFallbackOverlap.Min, rFallbackOverlap.Max - dParameter) / rFallbackOverlap.Length;
                            if (bFoundIntersection && dDistance < Math.Max(adDistances[0], adDistances[lCount - 1]) / 2.0 && dRelativePosition > 0.05)
                            {
                                dMidParameter = dParameter;
                                dMidOtherParameter = dOtherParameter;
                                dMidDistance = dDistance;
                                bFoundMidPoint = true;
                            }
                        }

                        // With a mid point, the overlap is reported as two ranges joined at it,
                        // each carrying the distances at its ends.
                        if (bFoundMidPoint)
                        {
                            aSolutions[0].m_lNumVariables = 2;
                            aSolutions[0].m_vStart[0] = adParameters[0];
                            aSolutions[0].m_vStart[1] = adOtherParameters[0];
                            aSolutions[0].m_vStart.m_dSolutionValue = adDistances[0];
                            aSolutions[0].m_vEnd[0] = dMidParameter;
                            aSolutions[0].m_vEnd[1] = dMidOtherParameter;
                            aSolutions[0].m_vEnd.m_dSolutionValue = dMidDistance;
                            aSolutions[0].m_eSolutionType = IwSolutionType.RangeOfValues;
                            aSolutions[1].m_vStart[0] = dMidParameter;
                            aSolutions[1].m_vStart[1] = dMidOtherParameter;
                            aSolutions[1].m_vStart.m_dSolutionValue = dMidDistance;
                            aSolutions[1].m_vEnd[0] = adParameters[lCount - 1];
                            aSolutions[1].m_vEnd[1] = adOtherParameters[lCount - 1];
                            aSolutions[1].m_vEnd.m_dSolutionValue = adDistances[lCount - 1];
                            aSolutions[1].m_eSolutionType = IwSolutionType.RangeOfValues;
                            rlNumFound = 2;
                        }
                        else
                        {
                            // Without a mid point, the whole overlap is one range from the first
                            // hit to the last.
                            aSolutions[0].m_lNumVariables = 2;
                            aSolutions[0].m_vStart[0] = adParameters[0];
                            aSolutions[0].m_vStart[1] = adOtherParameters[0];
                            aSolutions[0].m_vStart.m_dSolutionValue = adDistances[0];
                            aSolutions[0].m_vEnd[0] = adParameters[lCount - 1];
                            aSolutions[0].m_vEnd[1] = adOtherParameters[lCount - 1];
                            aSolutions[0].m_vEnd.m_dSolutionValue = adDistances[lCount - 1];
                            aSolutions[0].m_eSolutionType = IwSolutionType.RangeOfValues;
                            rlNumFound = 1;
                        }
                    }
                }
            }
            finally
            {
                // The pooled vector array is returned whatever path the method took.
                IwVector3d.RecycleLittleVector3dArray(littleVector3dArray);
            }
        }

        /// <summary>
        /// Sorts using only the surface and two double side arrays, passing null for every other
        /// optional array.
        /// </summary>
        public void SortCrossCurvesAlong(IwTArray<IwBSplineCurve> rCurves, IwTArray<double> rCurveParameters,
          IwTArray<IwSurface> pOptSurfaces, IwTArray<double> pOptDoubleArray1, IwTArray<double> pOptDoubleArray2)
        {
            SortCrossCurvesAlong(rCurves, rCurveParameters, pOptSurfaces, pOptDoubleArray1, pOptDoubleArray2, null,
                null, null, null, null);
        }

        /// <summary>
        /// For each cross curve, finds the parameter on this curve where it comes closest, and
        /// appends these parameters in input order. Degenerate cross curves are treated as their
        /// start point. Only the first solution of each global solve is used.
        /// </summary>
        public void GetCrossCurvesParameters(IwTArray<IwBSplineCurve> sCurves, IwTArray<double> rCurvesParameters)
        {
            rCurvesParameters.ReSet();
            IwTArray<double> parameters = new IwTArray<double>(64);
            IwSolutionArray rSolutions = new IwSolutionArray(8);
            IwExtent1d naturalInterval = NaturalInterval;
            // The solver tolerance is one millionth of the approximate length, measured with five
            // samples.
            double tolerance = ApproximateLength(naturalInterval, 5) * 1E-06;
            bool bFirstBoundary = true;
            for (int index = 0; index < sCurves.Size; ++index)
            {
                IwCurve iwCurve = sCurves[index];
                IwExtent1d naturalInterval1 = iwCurve.NaturalInterval;
                if (iwCurve.IsDegenerate())
                {
                    IwVector3d tobePoint;
                    iwCurve.EvaluatePoint(naturalInterval1.Min, out tobePoint);
                    GlobalPointSolve(naturalInterval, IwSolverOperationType.Minimize, tobePoint, tolerance, null, null,
                        IwSolutionRequestedType.Single, rSolutions);
                }
                else
                    GlobalCurveSolve(naturalInterval, iwCurve, naturalInterval1, IwSolverOperationType.Minimize, tolerance,
                        null, null, IwSolutionRequestedType.Single, rSolutions);

                if (rSolutions.Size > 0)
                {
                    IwSolution iwSolution = rSolutions[0];
                    double dParameter = iwSolution.m_vStart[0];
                    // Parameters are snapped to knots within one ten-thousandth of the interval
                    // length. For a natural interval of [0,10], that is 1e-3.
                    double dTolerance = naturalInterval.Length * 1E-06 * 100.0;
                    SnapToKnots(dParameter, dTolerance, out dParameter);
                    // On a closed curve, a hit at either end gets an explicit end value. The first
                    // such hit gets Min and every later one gets Max, so two crossings at the seam
                    // sort as start and end.
                    if (naturalInterval.IsValueOnBoundary(dParameter, dTolerance) && IsClosed(naturalInterval))
                    {
                        if (bFirstBoundary)
                        {
                            bFirstBoundary = false;
                            parameters.Add(naturalInterval.Min);
                        }
                        else
                            parameters.Add(naturalInterval.Max);
                    }
                    else
                        parameters.Add(dParameter);
                }
                else
                {
                    // If a cross curve has no solution, the method asserts and returns.
                    // rCurvesParameters was reset at entry and stays empty.
                    IwAssert.Fails();
                    return;
                }
            }

            // If the first and last of several parameters coincide, the last one is pushed to Max so
            // the list spans the whole closed range.
            if (parameters.Size > 1 && IwMath.AreSame(parameters.FirstElement, parameters.LastElement))
                parameters[parameters.Size - 1] = naturalInterval.Max;
            rCurvesParameters.Append(parameters);
        }

        /// <summary>
        /// Sorts rCurves by where each meets this curve, using a pairwise exchange. Every non-null,
        /// non-empty optional array is swapped at the same indexes, so its entries stay paired with
        /// their curves. Each non-empty optional array must therefore be at least as long as the
        /// parameter list. rCurveParameters receives the sorted parameters.
        /// </summary>
        public void SortCrossCurvesAlong(IwTArray<IwBSplineCurve> rCurves, IwTArray<double> rCurveParameters,
          IwTArray<IwSurface> pOptSurfaces, IwTArray<double> pOptDoubleArray1, IwTArray<double> pOptDoubleArray2,
          IwTArray<double> pOptDoubleArray3, IwTArray<int> pOptIntArray1, IwTArray<int> pOptIntArray2,
          IwTArray<int> pOptIntArray3, IwTArray<int> pOptIntArray4)
        {
            rCurveParameters.ReSet();
            IwTArray<double> parameters = new IwTArray<double>(64);
            GetCrossCurvesParameters(rCurves, parameters);
            // The solution array comes from a pool and is handed back in the finally.
            IwSolutionArray rSolutions = IwSolutionArray.RecycleSolution();
            try
            {
                IwExtent1d naturalInterval = NaturalInterval;
                double tolerance = ApproximateLength(naturalInterval, 5) * 1E-06;
                bool bFirstBoundary = true;
                for (int index = 0; index < rCurves.Size; ++index)
                {
                    IwBSplineCurve rCurve = rCurves[index];
                    IwExtent1d curveInterval = rCurve.NaturalInterval;
                    GlobalCurveSolve(naturalInterval, rCurve, curveInterval, IwSolverOperationType.Minimize, tolerance, null,
                        null, IwSolutionRequestedType.Single, rSolutions);
                    if (rSolutions.Size > 0)
                    {
                        IwSolution iwSolution = rSolutions[0];
                        double dParameter = iwSolution.m_vStart[0];
                        double dTolerance = naturalInterval.Length * 1E-06 * 100.0;
                        SnapToKnots(dParameter, dTolerance, out dParameter);
                        // Boundary hits on a closed curve follow the same rule as
                        // GetCrossCurvesParameters: Min for the first, Max for later ones. On an
                        // open curve, the snapped value is kept as is.
                        if (naturalInterval.IsValueOnBoundary(dParameter, dTolerance))
                        {
                            if (IsClosed(naturalInterval))
                            {
                                if (bFirstBoundary)
                                {
                                    bFirstBoundary = false;
                                    parameters.Add(naturalInterval.Min);
                                    continue;
                                }

                                parameters.Add(naturalInterval.Max);
                                continue;
                            }
                        }

                        parameters.Add(dParameter);
                    }
                    else
                        IwAssert.Fails();
                }

                // Each pair is compared and swapped when out of order. After pass index1, the
                // smallest remaining parameter sits at index1, which is quadratic in the number of
                // curves. Equal parameters are never swapped.
                for (int index1 = 0; index1 < parameters.Size; ++index1)
                {
                    for (int index2 = index1 + 1; index2 < parameters.Size; ++index2)
                    {
                        double dFirstParam = parameters[index1];
                        double dSecondParam = parameters[index2];
                        if (dFirstParam > dSecondParam)
                        {
                            IwBSplineCurve rCurve = rCurves[index1];
                            rCurves[index1] = rCurves[index2];
                            rCurves[index2] = rCurve;
                            double dSwap = parameters[index1];
                            parameters[index1] = parameters[index2];
                            parameters[index2] = dSwap;
                            // Side arrays are optional. A null or empty array is skipped rather
                            // than indexed.
                            if (pOptSurfaces != null && pOptSurfaces.Size > 0)
                            {
                                IwSurface srf = pOptSurfaces[index1];
                                pOptSurfaces[index1] = pOptSurfaces[index2];
                                pOptSurfaces[index2] = srf;
                            }

                            if (pOptDoubleArray1 != null && pOptDoubleArray1.Size > 0)
                            {
                                double dTemp = pOptDoubleArray1[index1];
                                pOptDoubleArray1[index1] = pOptDoubleArray1[index2];
                                pOptDoubleArray1[index2] = dTemp;
                            }

                            if (pOptDoubleArray2 != null && pOptDoubleArray2.Size > 0)
                            {
                                double dTemp = pOptDoubleArray2[index1];
                                pOptDoubleArray2[index1] = pOptDoubleArray2[index2];
                                pOptDoubleArray2[index2] = dTemp;
                            }

                            if (pOptDoubleArray3 != null && pOptDoubleArray3.Size > 0)
                            {
                                double dTemp = pOptDoubleArray3[index1];
                                pOptDoubleArray3[index1] = pOptDoubleArray3[index2];
                                pOptDoubleArray3[index2] = dTemp;
                            }

                            if (pOptIntArray1 != null && pOptIntArray1.Size > 0)
                            {
                                int lTemp = pOptIntArray1[index1];
                                pOptIntArray1[index1] = pOptIntArray1[index2];
                                pOptIntArray1[index2] = lTemp;
                            }

                            if (pOptIntArray2 != null && pOptIntArray2.Size > 0)
                            {
                                int lTemp = pOptIntArray2[index1];
                                pOptIntArray2[index1] = pOptIntArray2[index2];
                                pOptIntArray2[index2] = lTemp;
                            }

                            if (pOptIntArray3 != null && pOptIntArray3.Size > 0)
                            {
                                int lTemp = pOptIntArray3[index1];
                                pOptIntArray3[index1] = pOptIntArray3[index2];
                                pOptIntArray3[index2] = lTemp;
                            }

                            if (pOptIntArray4 != null && pOptIntArray4.Size > 0)
                            {
                                int lTemp = pOptIntArray4[index1];
                                pOptIntArray4[index1] = pOptIntArray4[index2];
                                pOptIntArray4[index2] = lTemp;
                            }
                        }
                    }
                }

                // The parameters are appended in the same sorted order as the curves.
                rCurveParameters.Append(parameters);
            }
            finally
            {
                IwSolutionArray.RecycleSolution(rSolutions);
            }
        }
    }
}
