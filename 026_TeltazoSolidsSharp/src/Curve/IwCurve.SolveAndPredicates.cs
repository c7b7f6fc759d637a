/*
 * Solves distance problems between this curve and another curve or a point, tests whether the
 * curve is closed, degenerate or periodic, and gives base answers to shape queries.
 * GlobalCurveSolve and GlobalPointSolve first check the requested operation and then fetch
 * per-curve caches from IwCacheMgr. They then either take a direct shortcut for analytic curves or
 * pass the cached trees to a shared global solver instance, which Init must set up before Instance
 * is read. Target distances are squared, keeping the sign where needed, before they reach SolveIt.
 * The predicates sample end points, midpoints and first derivatives against tolerances scaled from
 * coordinate size or approximate length.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Performance;

namespace Teltazo.SolidsSharp.Curve
{
    public abstract partial class IwCurve : IwAObject, ITreeObject, IDisposable
    {
        /// <summary>
        /// Fills rSolutions with solutions between crInterval of this curve and crOtherInterval of
        /// crOtherCurve. ProjectedIntersect between two lines is solved directly, and other
        /// ProjectedIntersect cases go to the CCI solver. SignedAngleMinimize goes to
        /// my_solve_min_signed_angle, and every other accepted operation goes through the CC
        /// solver.
        /// </summary>
        public virtual void GlobalCurveSolve(IwExtent1d crInterval, IwCurve crOtherCurve, IwExtent1d crOtherInterval, IwSolverOperationType eSolverOperation, double dDistanceTolerance, double? cpdOptTargetDistance, IwVector3d[] cpOptVectors, IwSolutionRequestedType eSolutionRequested, IwSolutionArray rSolutions)
        {
            // Only these fifteen operations are accepted; Closest and RayFire, which
            // GlobalPointSolve accepts, are rejected here.
            IwAssert.IsTrue((eSolverOperation == IwSolverOperationType.Minimize || eSolverOperation == IwSolverOperationType.Maximize || eSolverOperation == IwSolverOperationType.Normalize || eSolverOperation == IwSolverOperationType.AtGivenDistance || eSolverOperation == IwSolverOperationType.SignedDirectedMinimize3D || eSolverOperation == IwSolverOperationType.SignedDirectedMinimize || eSolverOperation == IwSolverOperationType.SignedAngleMinimize || eSolverOperation == IwSolverOperationType.DirectedMinimize || eSolverOperation == IwSolverOperationType.DirectedMaximize || eSolverOperation == IwSolverOperationType.ProjectedMinimize || eSolverOperation == IwSolverOperationType.ProjectedMaximize || eSolverOperation == IwSolverOperationType.ProjectedIntersect || eSolverOperation == IwSolverOperationType.ProjectedTangency || eSolverOperation == IwSolverOperationType.FilletSolve || eSolverOperation == IwSolverOperationType.SignedPivotMinimize));
            // These directional and projected operations need direction vectors. The line shortcut
            // reads cpOptVectors[0], so the array must also hold at least one entry there.
            if (eSolverOperation == IwSolverOperationType.SignedDirectedMinimize || eSolverOperation == IwSolverOperationType.SignedDirectedMinimize3D || eSolverOperation == IwSolverOperationType.DirectedMinimize || eSolverOperation == IwSolverOperationType.DirectedMaximize || eSolverOperation == IwSolverOperationType.SignedAngleMinimize || eSolverOperation == IwSolverOperationType.ProjectedMinimize || eSolverOperation == IwSolverOperationType.ProjectedMaximize || eSolverOperation == IwSolverOperationType.ProjectedIntersect || eSolverOperation == IwSolverOperationType.ProjectedTangency || eSolverOperation == IwSolverOperationType.SignedPivotMinimize)
            {
                IwAssert.IsTrue(cpOptVectors != null);
            }
            // Results are cleared before any path runs, so an early return with no intersection
            // leaves rSolutions empty.
            rSolutions.ReSet();
            // Each cache supplies the tree that the global solvers walk and, when one is held, the
            // curve's analytic form.
            IwCurveCacheRef iwCurveCacheRef = (IwCurveCacheRef)IwCacheMgr.GetOrCreateObjectCache(IwObjectCacheType.Curve, this);
            IwAssert.NotNull(iwCurveCacheRef);
            IwCurveCacheRef iwCurveCacheRef2 = (IwCurveCacheRef)IwCacheMgr.GetOrCreateObjectCache(IwObjectCacheType.Curve, crOtherCurve);
            IwAssert.NotNull(iwCurveCacheRef2);
            IwTreeRef<int> tree = iwCurveCacheRef.Tree;
            IwAssert.NotNull(tree);
            IwTreeRef<int> tree2 = iwCurveCacheRef2.Tree;
            IwAssert.NotNull(tree2);
            if (eSolverOperation == IwSolverOperationType.ProjectedIntersect)
            {
                var analyticCurve = iwCurveCacheRef.AnalyticCurve;
                var analyticCurve2 = iwCurveCacheRef2.AnalyticCurve;
                // The closed-form path is taken only when both caches hold an analytic form and
                // both forms are IwLine. In every other case control falls through to the CCI
                // solver.
                if (analyticCurve != null && analyticCurve2 != null)
                {
                    var iwLine = analyticCurve as IwLine;
                    var iwLine2 = analyticCurve2 as IwLine;
                    if (iwLine != null && iwLine2 != null)
                    {
                        var rPoint = default(IwVector3d);
                        var rPoint2 = default(IwVector3d);
                        var rPoint3 = default(IwVector3d);
                        var rPoint4 = default(IwVector3d);
                        // The four points are the segment ends at each interval's Min and Max,
                        // which the projected intersection routine tests along crVector.
                        iwLine.EvaluatePoint(crInterval.Min, out rPoint);
                        iwLine.EvaluatePoint(crInterval.Max, out rPoint2);
                        iwLine2.EvaluatePoint(crOtherInterval.Min, out rPoint3);
                        iwLine2.EvaluatePoint(crOtherInterval.Max, out rPoint4);
                        var crVector = cpOptVectors[0];
                        var curveParams = new double[2];
                        var otherParams = new double[2];
                        var distances = new double[2];
                        int intersectionCount;
                        // The output arrays hold two entries, and intersectionCount decides how
                        // many of them are read below.
                        IwGeometryUtilities.SegmentSegmentProjectedIntersect(rPoint, rPoint2, rPoint3, rPoint4, crVector, dDistanceTolerance, out intersectionCount, curveParams, otherParams, distances);
                        if (intersectionCount == 0)
                        {
                            return;
                        }
                        // The solution has two variables: slot 0 holds this curve's parameter and
                        // slot 1 the other curve's, each mapped through its own interval's
                        // Evaluate.
                        var solution = default(IwSolution);
                        solution.m_lNumObjects = 0;
                        solution.m_lNumVariables = 2;
                        solution.m_eSolutionType = IwSolutionType.SingleValue;
                        solution.m_vStart.m_dSolutionValue = distances[0];
                        solution.m_vStart[0] = crInterval.Evaluate(curveParams[0]);
                        solution.m_vStart[1] = crOtherInterval.Evaluate(otherParams[0]);
                        // A second hit turns the single value into a range, with the first hit as
                        // its start and the second as its end.
                        if (intersectionCount > 1)
                        {
                            solution.m_eSolutionType = IwSolutionType.RangeOfValues;
                            solution.m_vEnd.m_dSolutionValue = distances[1];
                            solution.m_vEnd[0] = crInterval.Evaluate(curveParams[1]);
                            solution.m_vEnd[1] = crOtherInterval.Evaluate(otherParams[1]);
                        }
                        rSolutions.Add(solution);
                        return;
                    }
                }
                // The value passed in the target slot is the same large value that the other paths
                // keep when no target is set.
                IwCCIGlobalSolverRef.Init(tree, tree2, crInterval, crOtherInterval, true);
                IwCCIGlobalSolverRef.Instance.SolveIt(eSolverOperation, eSolutionRequested, dDistanceTolerance, 1.7976931348623158E+307, cpOptVectors, rSolutions);
                return;
            }
            // Init and Instance must be called in this order, because Init loads both trees and
            // intervals into the shared solver that Instance returns.
            IwCCGlobalSolverRef.Init(tree, tree2, crInterval, crOtherInterval);
            var instance = IwCCGlobalSolverRef.Instance;
            if (eSolverOperation == IwSolverOperationType.SignedAngleMinimize)
            {
                // Both curves are cast to IwBSplineCurve, so the call throws InvalidCastException
                // if either curve is some other subclass.
                my_solve_min_signed_angle(instance, (IwBSplineCurve)this, crInterval, (IwBSplineCurve)crOtherCurve, crOtherInterval, dDistanceTolerance, cpOptVectors, eSolutionRequested, rSolutions);
                return;
            }
            // This value holds unless one of the operation branches below replaces it.
            var dTargetValue = 1.7976931348623158E+307;
            // AtGivenDistance and FilletSolve require a target, which is handed to the solver
            // through SetAtDistance rather than through dTargetValue.
            if (eSolverOperation == IwSolverOperationType.AtGivenDistance || eSolverOperation == IwSolverOperationType.FilletSolve)
            {
                IwAssert.NotNull(cpdOptTargetDistance);
                instance.SetAtDistance(cpdOptTargetDistance.Value);
            }
            if (eSolverOperation == IwSolverOperationType.SignedDirectedMinimize || eSolverOperation == IwSolverOperationType.SignedDirectedMinimize3D)
            {
                // The target's size is squared and its sign kept: a target of -2 gives -4, and a
                // target of 3 gives 9.
                if (cpdOptTargetDistance.HasValue)
                {
                    dTargetValue = cpdOptTargetDistance.Value * Math.Abs(cpdOptTargetDistance.Value);
                }
            }
            if (eSolverOperation == IwSolverOperationType.Minimize || eSolverOperation == IwSolverOperationType.DirectedMinimize || eSolverOperation == IwSolverOperationType.ProjectedMinimize)
            {
                // The target is squared without its sign, so a target of -0.5 or 0.5 both give
                // 0.25.
                if (cpdOptTargetDistance.HasValue)
                {
                    dTargetValue = cpdOptTargetDistance.Value * cpdOptTargetDistance.Value;
                }
            }
            if (eSolverOperation == IwSolverOperationType.Maximize || eSolverOperation == IwSolverOperationType.DirectedMaximize || eSolverOperation == IwSolverOperationType.ProjectedMaximize)
            {
                // Maximizing operations pass 0 when no target is given, not the large default;
                // with a target they pass its square.
                dTargetValue = 0.0;
                if (cpdOptTargetDistance.HasValue)
                {
                    dTargetValue = cpdOptTargetDistance.Value * cpdOptTargetDistance.Value;
                }
            }
            instance.SolveIt(eSolverOperation, eSolutionRequested, dDistanceTolerance, dTargetValue, cpOptVectors, rSolutions);
        }
        /// <summary>
        /// Wraps the single direction in a one-element array and delegates to the array overload.
        /// </summary>
        public virtual void GlobalPointSolve(IwExtent1d crInterval, IwSolverOperationType eSolverOperation, IwVector3d crTestPoint, double dDistanceTolerance, double? cpdOptTargetDistance, IwVector3d crVector, IwSolutionRequestedType eSolutionRequested, IwSolutionArray rSolutions)
        {
            var cpOptVectors = new[]
            {
                crVector
            };
            GlobalPointSolve(crInterval, eSolverOperation, crTestPoint, dDistanceTolerance, cpdOptTargetDistance, cpOptVectors, eSolutionRequested, rSolutions);
        }
        /// <summary>
        /// For Minimize, Closest and RayFire this method first tries DropPointFast and returns as
        /// soon as that reports success. Otherwise it tries the analytic form's fast drop, refined
        /// by a local solve, and finally falls back to the CP global solver.
        /// </summary>
        public virtual void GlobalPointSolve(IwExtent1d crInterval, IwSolverOperationType eSolverOperation, IwVector3d crTestPoint, double dDistanceTolerance, double? cpdOptTargetDistance, IwVector3d[] cpOptVectors, IwSolutionRequestedType eSolutionRequested, IwSolutionArray rSolutions)
        {
            // Twelve operations are accepted here, including Closest and RayFire; the projected
            // intersection, tangency, fillet, angle and pivot operations are not.
            IwAssert.IsTrue(eSolverOperation == IwSolverOperationType.Minimize || eSolverOperation == IwSolverOperationType.Maximize || eSolverOperation == IwSolverOperationType.Normalize || eSolverOperation == IwSolverOperationType.Closest || eSolverOperation == IwSolverOperationType.AtGivenDistance || eSolverOperation == IwSolverOperationType.RayFire || eSolverOperation == IwSolverOperationType.SignedDirectedMinimize || eSolverOperation == IwSolverOperationType.SignedDirectedMinimize3D || eSolverOperation == IwSolverOperationType.DirectedMinimize || eSolverOperation == IwSolverOperationType.DirectedMaximize || eSolverOperation == IwSolverOperationType.ProjectedMinimize || eSolverOperation == IwSolverOperationType.ProjectedMaximize);
            if (eSolverOperation == IwSolverOperationType.RayFire || eSolverOperation == IwSolverOperationType.SignedDirectedMinimize3D || eSolverOperation == IwSolverOperationType.SignedDirectedMinimize || eSolverOperation == IwSolverOperationType.DirectedMinimize || eSolverOperation == IwSolverOperationType.DirectedMaximize || eSolverOperation == IwSolverOperationType.ProjectedMinimize || eSolverOperation == IwSolverOperationType.ProjectedMaximize)
            {
                IwAssert.IsTrue(cpOptVectors != null);
            }
            if (eSolverOperation == IwSolverOperationType.Minimize || eSolverOperation == IwSolverOperationType.Closest)
            {
                // rSolutions is not cleared before this attempt. The reset below happens only
                // after the fast path has declined.
                if (DropPointFast(crInterval, eSolverOperation, crTestPoint, null, dDistanceTolerance, cpdOptTargetDistance, eSolutionRequested, rSolutions))
                {
                    return;
                }
            }
            if (eSolverOperation == IwSolverOperationType.RayFire)
            {
                // RayFire passes the first direction vector as the ray direction, which is why
                // cpOptVectors was required above.
                if (DropPointFast(crInterval, eSolverOperation, crTestPoint, cpOptVectors[0], dDistanceTolerance, cpdOptTargetDistance, eSolutionRequested, rSolutions))
                {
                    return;
                }
            }
            rSolutions.ReSet();
            IwCurveCacheRef iwCurveCacheRef = (IwCurveCacheRef)IwCacheMgr.GetOrCreateObjectCache(IwObjectCacheType.Curve, this);
            IwAssert.NotNull(iwCurveCacheRef);
            // dParameter is used only inside the analytic branch, where it records the parameter
            // of the kept solution.
            var dParameter = 1.7976931348623158E+307;
            var analyticCurve = iwCurveCacheRef.AnalyticCurve;
            if (analyticCurve != null)
            {
                if (eSolverOperation == IwSolverOperationType.Minimize || eSolverOperation == IwSolverOperationType.Closest)
                {
                    // The analytic form gives a first answer. A local solve on this curve, started
                    // from that answer's parameter, may then improve it.
                    if (analyticCurve.DropPointFast(crInterval, eSolverOperation, crTestPoint, null, dDistanceTolerance, cpdOptTargetDistance, eSolutionRequested, rSolutions))
                    {
                        if (rSolutions.Size > 0)
                        {
                            var bFound = false;
                            var rSolution = default(IwSolution);
                            dParameter = rSolutions[0].m_vStart[0];
                            var dSolutionValue = rSolutions[0].m_vStart.m_dSolutionValue;
                            LocalPointSolve(crInterval, eSolverOperation, crTestPoint, null, null, null, dParameter, out bFound, ref rSolution);
                            // The local result replaces the first solution only if one was found
                            // and its solution value is strictly smaller. Whether or not
                            // rSolutions holds anything, the method returns once the analytic fast
                            // drop has reported success.
                            if (bFound && rSolution.m_vStart.m_dSolutionValue < dSolutionValue)
                            {
                                rSolutions[0] = rSolution;
                                dParameter = rSolution.m_vStart[0];
                            }
                        }
                        return;
                    }
                }
            }
            var tree = iwCurveCacheRef.Tree;
            IwAssert.NotNull(tree);
            // Init loads the test point, tree and interval into the shared CP solver before
            // Instance is read.
            IwCPGlobalSolverRef.Init(crTestPoint, tree, crInterval);
            var instance = IwCPGlobalSolverRef.Instance;
            var dTargetValue = 1.7976931348623158E+307;
            if (eSolverOperation == IwSolverOperationType.AtGivenDistance)
            {
                IwAssert.NotNull(cpdOptTargetDistance);
                instance.SetAtDistance(cpdOptTargetDistance.Value);
            }
            // Unlike GlobalCurveSolve, every minimizing operation here, plain Minimize and RayFire
            // included, keeps the target's sign: -2 gives -4, and 2 gives 4.
            if (eSolverOperation == IwSolverOperationType.Minimize || eSolverOperation == IwSolverOperationType.SignedDirectedMinimize || eSolverOperation == IwSolverOperationType.SignedDirectedMinimize3D || eSolverOperation == IwSolverOperationType.RayFire || eSolverOperation == IwSolverOperationType.DirectedMinimize || eSolverOperation == IwSolverOperationType.ProjectedMinimize)
            {
                var dSign = 1.0;
                if (cpdOptTargetDistance.HasValue)
                {
                    if (cpdOptTargetDistance.Value < 0.0)
                    {
                        dSign = -1.0;
                    }
                }
                if (cpdOptTargetDistance.HasValue)
                {
                    dTargetValue = cpdOptTargetDistance.Value * cpdOptTargetDistance.Value * dSign;
                }
            }
            if (eSolverOperation == IwSolverOperationType.Maximize || eSolverOperation == IwSolverOperationType.DirectedMaximize || eSolverOperation == IwSolverOperationType.ProjectedMaximize)
            {
                // For maximizing without a target, 0 is passed rather than the large default.
                dTargetValue = 0.0;
                if (cpdOptTargetDistance.HasValue)
                {
                    dTargetValue = cpdOptTargetDistance.Value * cpdOptTargetDistance.Value;
                }
            }
            instance.SolveIt(eSolverOperation, eSolutionRequested, dDistanceTolerance, dTargetValue, cpOptVectors, rSolutions);
        }
        /// <summary>
        /// The arguments are passed through unchanged, so crSTEPInterval is used as an ordinary
        /// parameter interval.
        /// </summary>
        public virtual void GlobalPointSolveSTEP(IwExtent1d crSTEPInterval, IwSolverOperationType eSolverOperation, IwVector3d crPointToDrop, double dDistanceTolerance, double? cpdOptTargetDistance, IwVector3d[] cpOptVectors, IwSolutionRequestedType eSolutionRequested, IwSolutionArray rSolutions)
        {
            GlobalPointSolve(crSTEPInterval, eSolverOperation, crPointToDrop, dDistanceTolerance, cpdOptTargetDistance, cpOptVectors, eSolutionRequested, rSolutions);
        }
        /// <summary>
        /// The base curve reports no null segments: the list is cleared, and HasNullSegments
        /// returns false.
        /// </summary>
        public virtual void GetNullSegments(IwTArray<double> rSegments)
        {
            rSegments.ReSet();
        }
        public virtual bool HasNullSegments()
        {
            return false;
        }
        /// <summary>
        /// The base version finds nothing: it clears rSolutions and sets rbNeedsMoreIntersections
        /// to true. The IwEllipse and IwLine overloads below behave the same way.
        /// </summary>
        public virtual void IntersectWithEllipse(IwExtent1d crInterval, IwBSEllipse crOtherCurve, IwExtent1d crOtherInterval, double dDistanceTolerance, out bool rbNeedsMoreIntersections, IwSolutionArray rSolutions)
        {
            rSolutions.ReSet();
            rbNeedsMoreIntersections = true;
        }
        public virtual void IntersectWithEllipse(IwExtent1d crInterval, IwEllipse crOtherCurve, IwExtent1d crOtherInterval, double dDistanceTolerance, out bool rbNeedsMoreIntersections, IwSolutionArray rSolutions)
        {
            rSolutions.ReSet();
            rbNeedsMoreIntersections = true;
        }
        public virtual void IntersectWithLine(IwExtent1d crInterval, IwLine crOtherCurve, IwExtent1d crOtherInterval, double dDistanceTolerance, out bool rbNeedsMoreIntersections, IwSolutionArray rSolutions)
        {
            rSolutions.ReSet();
            rbNeedsMoreIntersections = true;
        }
        /// <summary>
        /// Base defaults: not analytic, bounded, and (below) not rational.
        /// </summary>
        public virtual bool IsAnalytic => false;

        /// <summary>
        /// The base answer is false with radius and angles zeroed; rReferenceFrame is left as
        /// passed.
        /// </summary>
        public virtual bool IsArc(int lNumberOfSamplePoints, double dTol, ref IwAxis2Placement rReferenceFrame, out double rdRadius, out double rdStartAng, out double rdEndAng)
        {
            rdRadius = 0.0;
            rdStartAng = 0.0;
            rdEndAng = 0.0;
            return false;
        }
        public virtual bool IsBounded => true;

        /// <summary>
        /// The curve counts as closed when its ends lie within the tolerance of each other and its
        /// midpoint does not, so a curve collapsed to one point is not closed.
        /// </summary>
        public virtual bool IsClosed(IwExtent1d crInterval, double dTolerance)
        {
            var rPoint = default(IwVector3d);
            var rPoint2 = default(IwVector3d);
            var rPoint3 = default(IwVector3d);
            EvaluatePoint(crInterval.Min, out rPoint);
            EvaluatePoint(crInterval.Max, out rPoint2);
            EvaluatePoint(crInterval.Evaluate(0.5), out rPoint3);
            var dScale = 1.0 + rPoint.MaxDimension;
            var dTol = 1E-12 * dScale;
            // A tolerance of exactly 0 keeps the scaled default of 1e-12 × (1 + MaxDimension): a
            // MaxDimension of 299 gives 3e-10.
            if (dTolerance != 0.0)
            {
                dTol = dTolerance;
            }
            if (rPoint.DistanceBetween(rPoint2) < dTol && rPoint3.DistanceBetween(rPoint) > dTol)
            {
                return true;
            }
            return false;
        }
        public virtual bool IsClosed(IwExtent1d crInterval)
        {
            // The tolerance comes from a 5-sample approximate length: a length of 99 gives 1e-12 ×
            // 100 = 1e-10. It is nonzero for any nonnegative length, so the scaled default in the
            // two-argument overload is not reached here.
            var dLength = ApproximateLength(crInterval, 5);
            var dDistanceTolerance = 1E-12 * (1.0 + dLength);
            return IsClosed(crInterval, dDistanceTolerance);
        }
        public virtual bool IsClosed()
        {
            // The natural interval is used, so closedness is judged over the whole curve.
            IwExtent1d naturalInterval = NaturalInterval;
            return IsClosed(naturalInterval);
        }
        public bool IsDegenerate()
        {
            // The tolerance is 1e-12 times the approximate length; the overload may still raise it
            // to its own scaled floor.
            IwExtent1d naturalInterval = NaturalInterval;
            var dLength = ApproximateLength(naturalInterval, 5);
            return IsDegenerate(dLength * 1E-12);
        }
        /// <summary>
        /// A curve is degenerate when its ends coincide, its first derivative is short at both ends
        /// and at the middle, and its midpoint lies near the start. A NURBS point check runs first
        /// and can return true early.
        /// </summary>
        public virtual bool IsDegenerate(double d3DTolerance)
        {
            var iwBSplineCurve = this as IwBSplineCurve;
            if (iwBSplineCurve != null)
            {
                var nurbsCurvePointer = iwBSplineCurve.NurbsCurve;
                // A B-spline with NURBS data gets a first check through IsPoint; if that check does
                // not report degenerate, the general test below still runs.
                if (nurbsCurvePointer != null && nurbsCurvePointer.IsPoint(d3DTolerance))
                {
                    return true;
                }
            }
            var rPoint = default(IwVector3d);
            var rPoint2 = default(IwVector3d);
            IwExtent1d naturalInterval = NaturalInterval;
            EvaluatePoint(naturalInterval.Min, out rPoint);
            EvaluatePoint(naturalInterval.Max, out rPoint2);
            var dScale = 1000.0 * (1.0 + rPoint.MaxDimension);
            // The floor is 1e-9 × (1 + MaxDimension): for a MaxDimension of 9 it is 1e-8, and a
            // smaller d3DTolerance is raised to that.
            var dTol = Math.Max(d3DTolerance, 1E-12 * dScale);
            if (rPoint.DistanceBetween(rPoint2) < dTol)
            {
                // The pooled array is recycled in finally, so every return path gives it back.
                // Entry 0 is read as the evaluated point and entry 1 as the first derivative.
                var littleVector3dArray = IwVector3d.GetLittleVector3dArray();
                try
                {
                    Evaluate(naturalInterval.Min, 1, true, littleVector3dArray);
                    if (littleVector3dArray[1].Length() > dTol)
                    {
                        return false;
                    }
                    Evaluate(naturalInterval.Max, 1, true, littleVector3dArray);
                    if (littleVector3dArray[1].Length() > dTol)
                    {
                        return false;
                    }
                    Evaluate(naturalInterval.Evaluate(0.5), 1, true, littleVector3dArray);
                    // The squared distance is compared with dTol squared, which gives the same
                    // test as comparing distances without taking a square root.
                    if (littleVector3dArray[1].Length() > dTol || littleVector3dArray[0].DistanceBetweenSquared(rPoint) > dTol * dTol)
                    {
                        return false;
                    }
                    return true;
                }
                finally
                {
                    IwVector3d.RecycleLittleVector3dArray(littleVector3dArray);
                }
            }
            return false;
        }
        public virtual bool IsLine(int lNumberOfSamplePoints, double dTol, out IwVector3d rLinePoint, out IwVector3d rLineVector)
        {
            rLinePoint = default(IwVector3d);
            rLineVector = default(IwVector3d);
            return false;
        }
        public virtual bool IsPeriodic()
        {
            return IsPeriodic(NaturalInterval);
        }
        /// <summary>
        /// A curve is periodic when it is closed over crInterval and its first derivatives at the
        /// two ends point within one degree of each other.
        /// </summary>
        public virtual bool IsPeriodic(IwExtent1d crInterval)
        {
            var dAngleToleranceDegrees = 1.0;
            if (IsClosed(crInterval))
            {
                var littleVector3dArray = IwVector3d.GetLittleVector3dArray();
                var littleVector3dArray2 = IwVector3d.GetLittleVector3dArray();
                try
                {
                    Evaluate(crInterval.Min, 1, true, littleVector3dArray);
                    Evaluate(crInterval.Max, 1, true, littleVector3dArray2);
                    double dAngle;
                    try
                    {
                        // Any exception from the angle computation makes the curve non-periodic
                        // rather than reaching the caller.
                        littleVector3dArray[1].AngleBetweenInRadians(littleVector3dArray2[1], out dAngle);
                    }
                    catch
                    {
                        return false;
                    }
                    if (dAngle < IwMath.DegreesToRadians(dAngleToleranceDegrees))
                    {
                        return true;
                    }
                    return false;
                }
                finally
                {
                    IwVector3d.RecycleLittleVector3dArray(littleVector3dArray);
                    IwVector3d.RecycleLittleVector3dArray(littleVector3dArray2);
                }
            }
            return false;
        }
        /// <summary>
        /// The base answer is not planar, whatever the tolerance.
        /// </summary>
        public virtual bool IsPlanar(double d3DTolerance)
        {
            return false;
        }
        public virtual bool IsRational => false;

        /// <summary>
        /// The base version hits IwAssert.Fails after zeroing the outputs, so a curve type that can
        /// receive this call needs its own version.
        /// </summary>
        public virtual bool IsSegmentLine(IwExtent1d crIntervalArg, int lSamplePointCountArg, double dToleranceArg, out IwVector3d rLinePointArg, out IwVector3d rLineVectorArg)
        {
            rLinePointArg = default(IwVector3d);
            rLineVectorArg = default(IwVector3d);
            IwAssert.Fails();
            return false;
        }
        /// <summary>
        /// The base answer is not on the plane, with a reported maximum distance of 0.
        /// </summary>
        public virtual bool IsOnPlane(IwVector3d crPlanePointArg, IwVector3d crPlaneNormalArg, double d3DToleranceArg, out double rdMaxDistToPlaneArg)
        {
            rdMaxDistToPlaneArg = 0.0;
            return false;
        }
    }
}
