/*
 * Analyses curves by numeric solving. It merges tangent-continuous line pieces in place, measures
 * arc length by tessellating into Bezier spans and integrating each span, and finds local extrema
 * or target values of one curve property from a guess parameter. It also solves two-curve problems
 * near a pair of guesses: intersection, fillet centre, distances and tangency. Each solve
 * initialises a static evaluator instance (CurvePropertyEFO, IwFindCCNormalENFO or
 * IwCCIntersectENFO), builds a local solver on its Instance, and calls Terminate in a finally
 * block, so every Init is paired with a Terminate. Answers come back through an out flag plus an
 * IwSolution whose m_vStart holds the parameters and m_dSolutionValue.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Performance;
using D = Teltazo.SolidsSharp.Core.IwMath;
namespace Teltazo.SolidsSharp.Curve
{
    public partial class IwCurve
    {
        /// <summary>
        /// Rewrites rCurvesToJoin in place. Each pair of curves meeting end to end within
        /// d3DTolerance, turning by less than dAngleToleranceDeg and both passing IsLine, is
        /// replaced by one line segment. Merged-away curves disappear from the array, and surviving
        /// B-splines get knot cleanup.
        /// </summary>
        public static void JoinTangentCurves(IwTArray<IwCurve> rCurvesToJoin,
                                             double d3DTolerance,
                                             double dAngleToleranceDeg,
                                             double d2ndDerivTolerance)
        {
            // Collects the survivors in order; the input array is only cleared and refilled after
            // every pair has been tried.
            IwTArray<IwCurve> joinedCurves = new IwTArray<IwCurve>();
            for (int i = 0; i < rCurvesToJoin.Size; i++)
            {
                // j selects the start (0) or end (1) of curve i as a fraction of its natural
                // interval, mapped through Evaluate.
                for (int j = 0; j < 2; j++) //both ends of first curve
                {
                    double dFirstCurParam = 0.0;
                    if (j == 1)
                        dFirstCurParam = 1.0;
                    // Only later curves are tried, so each unordered pair is examined once from
                    // the lower index.
                    for (int k = i + 1; k < rCurvesToJoin.Size; k++)
                    {
                        IwVector3d vFirstCurEndPoint;
                        // Re-read on every k because a merge below replaces slot i. A later k is
                        // then compared against the merged line, letting a chain of collinear
                        // pieces collapse into one segment.
                        var firstCur = rCurvesToJoin[i];
                        // Slots are set to null once merged into an earlier curve; those are
                        // skipped.
                        if (firstCur == null) continue;
                        IwExtent1d firstCurInterval1 = firstCur.NaturalInterval;
                        firstCur.EvaluatePoint(firstCurInterval1.Evaluate(dFirstCurParam), out vFirstCurEndPoint);//last or first part

                        var secondCur = rCurvesToJoin[k];
                        if (secondCur == null) continue;
                        IwExtent1d secondCurInterval = secondCur.NaturalInterval;
                        for (int l = 0; l < 2; l++) //both ends of second curve
                        {
                            double dSecondCurParam = 0.0;
                            if (l == 1)
                                dSecondCurParam = 1.0;
                            IwVector3d vSecondCurEndPoint;
                            secondCur.EvaluatePoint(secondCurInterval.Evaluate(dSecondCurParam), out vSecondCurEndPoint);
                            // Ends farther apart than d3DTolerance (or exactly at it) cannot join.
                            if (!(vSecondCurEndPoint.DistanceBetween(vFirstCurEndPoint) < d3DTolerance)) continue;
                            IwVector3d[] rgFirst = new IwVector3d[3];
                            IwVector3d[] rgSecond = new IwVector3d[3];
                            firstCur.Evaluate(firstCurInterval1.Evaluate(dFirstCurParam), 2, true, rgFirst);
                            secondCur.Evaluate(secondCurInterval.Evaluate(dSecondCurParam), 2, true, rgSecond);
                            // Negating the start tangent of the first curve makes rgFirst[1] point
                            // out of the first curve at the shared end. Negating the end tangent
                            // of the second curve makes rgSecond[1] point into the second curve.
                            // Two smoothly continuing pieces therefore give an angle near 0 for
                            // every end combination.
                            if (dFirstCurParam == 0)
                                rgFirst[1] = -rgFirst[1];
                            if (dSecondCurParam == 1)
                                rgSecond[1] = -rgSecond[1];
                            rgFirst[1].AngleBetweenInRadians(rgSecond[1], out double dAngle);
                            // The angle is converted to degrees for the comparison, e.g. 0.01 rad
                            // is about 0.573 degrees, which passes a 1-degree tolerance.
                            if (!(dAngle * 180.0 / Math.PI < dAngleToleranceDeg)) continue;
                            // Only pairs where both curves test as lines are merged;
                            // tangent-continuous non-lines are left untouched.
                            if (!(rCurvesToJoin[i].IsLine(10, d3DTolerance, out IwVector3d vFirstLineStart,
                                out IwVector3d v2Dir) &&
                                  rCurvesToJoin[k].IsLine(10, d3DTolerance, out IwVector3d pts, out IwVector3d dir)))
                                continue;
                            // The second line's far point is its start plus its direction vector,
                            // so its two points are pts and pts + dir.
                            IwVector3d vSecondLineStart = pts + dir;
                            // The first line spans t = 0 to 1 along v2Dir. Adding the parameters
                            // of the second line's two points projected onto it gives the covering
                            // range. For example, first line (0,0,0) with dir (1,0,0), and second
                            // from (1,0,0) with dir (2,0,0): the feet are t = 1 and t = 3, the
                            // extent grows to [0, 3], and the merged segment runs (0,0,0) to
                            // (3,0,0).
                            IwExtent1d compoundLinePts = new IwExtent1d(0.0, 1.0);
                            IwGeometryUtilities.LineClosestPoint(vFirstLineStart, v2Dir, pts, out double dAbcist);
                            compoundLinePts.AddValue(dAbcist);
                            IwGeometryUtilities.LineClosestPoint(vFirstLineStart, v2Dir, vSecondLineStart, out dAbcist);
                            compoundLinePts.AddValue(dAbcist);
                            CreateLineSegment(firstCur.Dimension,
                                            false,
                                            vFirstLineStart + compoundLinePts.Min * v2Dir,
                                            vFirstLineStart + compoundLinePts.Max * v2Dir,
                                            out IwCurve compoundLine);
                            // Both originals are disposed before slot i takes the new line and
                            // slot k is emptied, so neither is referenced again.
                            rCurvesToJoin[i].Dispose();
                            rCurvesToJoin[k].Dispose();
                            rCurvesToJoin[i] = compoundLine;
                            rCurvesToJoin[k] = null;
                            // Leaves the loop over the second curve's ends; the loop over further
                            // k continues with the merged curve.
                            break;
                        }
                    }
                }
                if (rCurvesToJoin[i] != null)
                {
                    // Knot removal uses a hundredth of the join tolerance, e.g. 1e-4 for
                    // d3DTolerance 0.01.
                    if (rCurvesToJoin[i] is IwBSplineCurve crv1)
                        crv1.RemoveExtraKnots(d3DTolerance / 100.0);
                    joinedCurves.Add(rCurvesToJoin[i]);
                }
            }
            // The array now holds only non-null curves, with merged lines in the slot of the
            // lower-index piece.
            rCurvesToJoin.ReSet();
            rCurvesToJoin.Append(joinedCurves);
        }
        /// <summary>
        /// Arc length over crInterval. The interval is tessellated into Bezier spans: degree-1
        /// spans add their chord, and others are integrated with Romberg, sharing dDesiredAccuracy
        /// evenly among spans.
        /// </summary>
        public virtual void Length(IwExtent1d crInterval, double dDesiredAccuracy, out double rdLength)
        {
            rdLength = 0.0;
            // Intervals shorter than 1e-12 in parameter are reported as length 0 without
            // evaluating the curve.
            if (crInterval.Length < 1E-12)
            {
                rdLength = 0.0;
                return;
            }
            int iNumCurveSplits = 5;
            // A rough length from 5 splits sets the scale for both the accuracy check and the
            // tessellation tolerance.
            double dFullLinearMeasure = ApproximateLength(crInterval, iNumCurveSplits);
            // Requires the requested accuracy to exceed 1e-10 of the rough length, e.g. at least
            // 1e-9 for a length of 10.
            IwAssert.IsTrue(dDesiredAccuracy / dFullLinearMeasure > 1e-10);
            // The tessellation tolerance is a tenth of the rough length (10 to the power 1).
            double dTolerance = dFullLinearMeasure / Math.Pow(10, 1);
            double dSingularAngleDeg = 90;
            IwCurveCacheRef curveCacheRef;
            curveCacheRef = new IwCurveCacheRef(this, crInterval, true, dTolerance,
                dSingularAngleDeg, 0, 0, true, 0.0, 1e-05);
            try
            {
                curveCacheRef.Tessellate();
            }
            catch
            {
                EvaluatePoint(crInterval.Min, out IwVector3d evalMin);
                EvaluatePoint(crInterval.Max, out IwVector3d evalMax);
                rdLength = evalMin.DistanceBetween(evalMax);
                return;
            }
            double dLength = 0;

            // Each span gets an equal share of the error budget, e.g. 1e-6 over 4 spans allows
            // 2.5e-7 per span.
            double dPropDesiredAccuracy = dDesiredAccuracy / curveCacheRef.GetSpanCount();
            for (int i = 0; i < curveCacheRef.GetSpanCount(); i++)
            {
                var nc = new IwNURBSRefCurve(Dimension, curveCacheRef.GetBezierCurveStruct(i));
                // A degree-1 Bezier span is straight, so its chord is its exact length and no
                // integration is needed.
                if (nc.Degree == 1)
                {
                    IwVector3d v1 = new IwVector3d();
                    IwVector3d v2 = new IwVector3d();
                    nc.GetEndsRef(ref v1, ref v2);
                    dLength += v1.DistanceBetween(v2);

                }
                else
                {
                    IwExtent1d int1 = nc.NaturalInterval;
                    // Integrates the length function of the span across its own natural interval,
                    // not crInterval.
                    IwIntegrator integrator = new IwIntegrator(new IwLengthIFEO(nc));
                    integrator.IntegrateIt(int1.Min, int1.Max, IwIntegratorAlgorithmType.RombergIntegration,
                        dPropDesiredAccuracy, out double integral);
                    dLength += integral;
                }
            }
            rdLength = dLength;
        }
        /// <summary>
        /// Convenience overload: a null property value becomes 0.0, and the single vector is
        /// wrapped in a one-element array before delegating.
        /// </summary>
        public virtual void LocalPropertyAnalysis(IwExtent1d crInterval, IwCurvePropertyType eCurveProperty,
                                                      double dGuessParameter, double? cpdPropertyValue, IwVector3d singleVector,
                                                      out bool rbFoundAnswer, ref IwSolution rSolution)
        {
            double dPropertyValue = 0.0;
            if (cpdPropertyValue.HasValue)
                dPropertyValue = (cpdPropertyValue.Value);
            IwVector3d[] vectors = new IwVector3d[1];
            vectors[0] = singleVector;
            LocalPropertyAnalysis(crInterval, eCurveProperty, dGuessParameter, dPropertyValue, vectors,
                out rbFoundAnswer, ref rSolution);
        }
        /// <summary>
        /// Solves one curve property locally from dGuessParameter inside crInterval. On success,
        /// rSolution holds the parameter in m_vStart[0] and a value in m_dSolutionValue. The value
        /// is the evaluator's function value, or, for the angle and projected-point properties, a
        /// geometric quantity recomputed at the answer.
        /// </summary>
        public virtual void LocalPropertyAnalysis(IwExtent1d crInterval, IwCurvePropertyType eCurveProperty,
                                                    double dGuessParameter, double cpdPropertyValue, IwVector3d[] cpOptVectors,
                                                    out bool rbFoundAnswer, ref IwSolution rSolution)
        {

            try
            {
                rbFoundAnswer = false;
                // The property evaluator is a static shared instance; it must be initialised
                // before the solver is built on it and is terminated in the finally block, even on
                // early return.
                CurvePropertyEFO.Init(this, eCurveProperty, cpdPropertyValue, cpOptVectors, 1e-24);
                IwLocalSolve1d localSolve = new IwLocalSolve1d(CurvePropertyEFO.Instance, crInterval, IsPeriodic(crInterval));
                // Minimising and maximising first derivative or radius of curvature use Brent's
                // method; other properties keep the solver's default algorithm.
                if (eCurveProperty == IwCurvePropertyType.MinimizeFirstDerivative ||
                     eCurveProperty == IwCurvePropertyType.MinimizeRadiusOfCurvature)
                    localSolve.SetSolverAlgorithm(IwLocalSolverAlgorithmType.BrentMinimize);
                if (eCurveProperty == IwCurvePropertyType.MaximizeFirstDerivative ||
                     eCurveProperty == IwCurvePropertyType.MaximizeRadiusOfCurvature)
                    localSolve.SetSolverAlgorithm(IwLocalSolverAlgorithmType.BrentMaximize);
                localSolve.SetDesiredAccuracy(1e-24);
                // A non-success status leaves rbFoundAnswer false and rSolution unchanged.
                if (localSolve.SolveIt(dGuessParameter, 1e-06, out var bFoundAnswer, out double dApproxParameter) != IwStatus.Success)
                    return;

                // For the four Brent-driven extremum types, the solver's parameter is accepted
                // even when it does not flag an answer; every other property requires
                // bFoundAnswer.
                if (!bFoundAnswer && eCurveProperty != IwCurvePropertyType.MinimizeFirstDerivative
                                  && eCurveProperty != IwCurvePropertyType.MaximizeFirstDerivative
                                  && eCurveProperty != IwCurvePropertyType.MinimizeRadiusOfCurvature
                                  && eCurveProperty != IwCurvePropertyType.MaximizeRadiusOfCurvature)
                    return;

                rbFoundAnswer = true;
                rSolution.m_eSolutionType = IwSolutionType.SingleValue;
                rSolution.m_vStart[0] = dApproxParameter;
                // Default solution value: the evaluator's function value at the solver's current
                // point.
                rSolution.m_vStart.m_dSolutionValue = localSolve.m_vCurr.m_dFOfT;
                if (eCurveProperty == IwCurvePropertyType.MinimizeAngleToPlane ||
                    eCurveProperty == IwCurvePropertyType.MinimizeDirectedAngle ||
                    eCurveProperty == IwCurvePropertyType.MinimizeCcwAngle)
                {
                    EvaluatePoint(dApproxParameter, out IwVector3d evalPt);
                    // cpOptVectors[0] is used as an origin; the cross product applied twice, (n ×
                    // p) × n with n = cpOptVectors[1], keeps the part of p perpendicular to n when
                    // n has unit length.
                    IwVector3d ptProjToPlane = evalPt - cpOptVectors[0];
                    ptProjToPlane = cpOptVectors[1] * ptProjToPlane * cpOptVectors[1];
                    // A point whose projection is (near) zero has no direction; the function value
                    // set above is kept.
                    if (ptProjToPlane.LengthSquared() > 1e-24)
                    {
                        ptProjToPlane.Unitize();

                        double dAngle;
                        if (eCurveProperty == IwCurvePropertyType.MinimizeAngleToPlane)
                            dAngle = Math.PI / 2.0 - D.ArcCosine(Math.Abs(ptProjToPlane.Dot(cpOptVectors[2])));
                        else
                        {
                            // Counterclockwise angle from cpOptVectors[2] to the projected
                            // direction, measured about cpOptVectors[1].
                            cpOptVectors[1].CCWAngleBetweenInRadians(cpOptVectors[2], ptProjToPlane, out dAngle);
                            // Directed angles above π are folded back, so the result lies in [0,
                            // π], e.g. 3π/2 becomes π/2.
                            if (eCurveProperty == IwCurvePropertyType.MinimizeDirectedAngle && dAngle > Math.PI)
                                dAngle = 2.0 * Math.PI - dAngle;
                            // Counterclockwise angles below 0 are wrapped into [0, 2π), e.g. −π/2
                            // becomes 3π/2.
                            if (eCurveProperty == IwCurvePropertyType.MinimizeCcwAngle && dAngle < 0.0)
                                dAngle = 2.0 * Math.PI + dAngle;
                        }
                        rSolution.m_vStart.m_dSolutionValue = dAngle;
                    }
                }
                if (eCurveProperty == IwCurvePropertyType.ProjectedPointMinimize ||
                    eCurveProperty == IwCurvePropertyType.ProjectedPointMaximize)
                {
                    EvaluatePoint(dApproxParameter, out IwVector3d evalPt);
                    IwVector3d ptMinusOrigin = evalPt - cpOptVectors[0];
                    // The solution value becomes the length of the point's offset from
                    // cpOptVectors[0] with the cpOptVectors[1] component removed, i.e. its
                    // distance from the axis through that origin when the axis vector is unit
                    // length.
                    IwVector3d ptProjToPlane = cpOptVectors[1] * ptMinusOrigin * cpOptVectors[1];
                    rSolution.m_vStart.m_dSolutionValue = ptProjToPlane.Length();
                }
            }
            finally
            {
                CurvePropertyEFO.Terminate();
            }
        }

        /// <summary>
        /// Forwards to the shared static intersection solver with this curve as the first curve.
        /// </summary>
        public virtual void LocalCurveIntersect(IwExtent1d crInterval, IwCurve crOtherCurve, IwExtent1d crOtherInterval,
                                                  double dDistanceTolerance, double dMyGuessParameter, double dOtherGuessParameter,
                                                  out bool rbFoundIntersection, out double rdMyParameter, out double rdOtherParameter,
                                                  out double rdDeviation)
        {
            SolveLocalCurveIntersect(this, crInterval, crOtherCurve, crOtherInterval, dDistanceTolerance,
                                      dMyGuessParameter, dOtherGuessParameter,
                                      out rbFoundIntersection, out rdMyParameter, out rdOtherParameter,
                                      out rdDeviation);
        }
        /// <summary>
        /// Solves a two-curve problem from a pair of guess parameters. Fillet and 3D
        /// signed-direction cases have their own paths; all other operations go through one 2D
        /// local solve on IwFindCCNormalENFO. The operation then decides how m_dSolutionValue is
        /// derived from the solved points.
        /// </summary>
        public virtual void LocalCurveSolve(IwExtent1d crInterval, IwCurve crOtherCurve, IwExtent1d crOtherInterval,
                                              IwSolverOperationType eSolverOperation, double dDistanceTolerance, double? cpdOptTargetDistance,
                                              IwVector3d[] cpOptVectors, double dMyGuessParameter, double dOtherGuessParameter,
                                              out bool rbFoundAnswer, ref IwSolution rSolution)
        {
            rbFoundAnswer = false;
            try
            {
                IwAssert.IsTrue(eSolverOperation == IwSolverOperationType.Minimize ||
                                eSolverOperation == IwSolverOperationType.ProjectedMinimize ||
                                eSolverOperation == IwSolverOperationType.ProjectedMaximize ||
                                eSolverOperation == IwSolverOperationType.Maximize ||
                                eSolverOperation == IwSolverOperationType.Normalize ||
                                eSolverOperation == IwSolverOperationType.AtGivenDistance ||
                                eSolverOperation == IwSolverOperationType.SignedDirectedMinimize3D ||
                                eSolverOperation == IwSolverOperationType.SignedDirectedMinimize ||
                                eSolverOperation == IwSolverOperationType.DirectedMinimize ||
                                eSolverOperation == IwSolverOperationType.DirectedMaximize ||
                                eSolverOperation == IwSolverOperationType.ProjectedTangency ||
                                eSolverOperation == IwSolverOperationType.FilletSolve ||
                                eSolverOperation == IwSolverOperationType.SignedPivotMinimize);
                // Both parameter intervals must have nonzero width.
                IwAssert.IsTrue(!D.AreSame(crInterval.Min, crInterval.Max));
                IwAssert.IsTrue(!D.AreSame(crOtherInterval.Min, crOtherInterval.Max));
                // Every directed, projected, tangency or pivot operation reads cpOptVectors, so
                // those operations require it to be non-null.
                if (eSolverOperation == IwSolverOperationType.SignedDirectedMinimize ||
                    eSolverOperation == IwSolverOperationType.SignedDirectedMinimize3D ||
                    eSolverOperation == IwSolverOperationType.DirectedMinimize ||
                    eSolverOperation == IwSolverOperationType.DirectedMaximize ||
                    eSolverOperation == IwSolverOperationType.ProjectedMinimize ||
                    eSolverOperation == IwSolverOperationType.ProjectedMaximize ||
                    eSolverOperation == IwSolverOperationType.ProjectedTangency ||
                    eSolverOperation == IwSolverOperationType.SignedPivotMinimize)
                    IwAssert.IsTrue(cpOptVectors != null);

                if (eSolverOperation == IwSolverOperationType.FilletSolve)
                {
                    // Pooled arrays are returned to the pool in the inner finally, including on
                    // the early returns.
                    IwVector3d[] ptFirstCurve = IwVector3d.GetLittleVector3dArray();
                    IwVector3d[] ptSecondCurve = IwVector3d.GetLittleVector3dArray();
                    try
                    {
                        Evaluate(dMyGuessParameter, 1, true, ptFirstCurve);
                        crOtherCurve.Evaluate(dOtherGuessParameter, 1, true, ptSecondCurve);
                        // The cross product of the two tangents is normal to both. Parallel
                        // tangents give no such direction, and the fillet fails with rbFoundAnswer
                        // false.
                        IwVector3d vBisector = ptFirstCurve[1] * ptSecondCurve[1];
                        if (vBisector.LengthSquared() < 1e-24)
                            return;
                        vBisector.Unitize();
                        // Each of these lies in the plane of the two tangents, perpendicular to
                        // its own curve's tangent.
                        IwVector3d vNormalForFirstCurve = ptFirstCurve[1] * vBisector;
                        IwVector3d vNormalForSecondCurve = ptSecondCurve[1] * vBisector;
                        IwVector3d vNormalDirForFirst = ptSecondCurve[0] - ptFirstCurve[0];
                        IwVector3d vNormalDirForSecond = -vNormalDirForFirst;
                        // cpdOptTargetDistance must have a value here, since Value is read
                        // unconditionally.
                        double dTargetOff1 = cpdOptTargetDistance.Value;
                        double dTargetOff2 = cpdOptTargetDistance.Value;
                        // Each offset sign is chosen so its curve moves toward the other curve's
                        // guess point. The two offsets then meet where a circle of the target
                        // radius touches both curves.
                        if (vNormalForFirstCurve.Dot(vNormalDirForFirst) < 0)
                            dTargetOff1 = -dTargetOff1;
                        if (vNormalForSecondCurve.Dot(vNormalDirForSecond) < 0)
                            dTargetOff2 = -dTargetOff2;
                        IwOffsetCurve firstOffsetCurve = new IwOffsetCurve(3, this, crInterval, vBisector, dTargetOff1);
                        IwOffsetCurve secondOffsetCurve = new IwOffsetCurve(3, crOtherCurve, crOtherInterval, vBisector, dTargetOff2);

                        // The fillet centre is where the two offset curves cross, found from the
                        // same guesses.
                        firstOffsetCurve.LocalCurveIntersect(crInterval, secondOffsetCurve, crOtherInterval,
                                                                dDistanceTolerance, dMyGuessParameter, dOtherGuessParameter,
                                                                out bool Xi,
                                                                out double dMyParameterSolution,
                                                                out double dOtherParameterSolution,
                                                                out double dDistanceValue);
                        if (!Xi)
                            return;
                        IwVector3d v1 = new IwVector3d();
                        IwVector3d v2 = new IwVector3d();
                        firstOffsetCurve.EvaluatePoint(dMyParameterSolution, out v1);
                        secondOffsetCurve.EvaluatePoint(dOtherParameterSolution, out v2);
                        // Midpoint of the two offset points, since they may differ by up to the
                        // solver's deviation.
                        IwVector3d vApprox = (v1 + v2) / 2.0;

                        rbFoundAnswer = true;
                        rSolution.m_eSolutionType = IwSolutionType.SingleValue;
                        // Five variables: both curve parameters, then the x, y and z of the
                        // approximate centre.
                        rSolution.m_lNumVariables = 5;
                        rSolution.m_vStart.m_dSolutionValue = dDistanceValue;
                        rSolution.m_vStart[0] = dMyParameterSolution;
                        rSolution.m_vStart[1] = dOtherParameterSolution;
                        rSolution.m_vStart[2] = vApprox.x;
                        rSolution.m_vStart[3] = vApprox.y;
                        rSolution.m_vStart[4] = vApprox.z;
                        rbFoundAnswer = true;
                        return;
                    }
                    finally
                    {
                        IwVector3d.RecycleLittleVector3dArray(ptFirstCurve);
                        IwVector3d.RecycleLittleVector3dArray(ptSecondCurve);
                    }
                }
                // Projects both curves along cpOptVectors[0] onto a plane through the origin and
                // intersects the projections. A crossing there means the 3D points line up along
                // that direction.
                if (eSolverOperation == IwSolverOperationType.SignedDirectedMinimize3D)
                {
                    IwProjectedCurve firstProjectedCurve = new IwProjectedCurve();
                    IwProjectedCurve secondProjectedCurve = new IwProjectedCurve();
                    IwVector3d origin = new IwVector3d(0.0, 0.0, 0.0);
                    firstProjectedCurve.SetCanonical(this, origin, cpOptVectors[0], IwProjectionType.Parallel);
                    secondProjectedCurve.SetCanonical(crOtherCurve, origin, cpOptVectors[0], IwProjectionType.Parallel);
                    firstProjectedCurve.LocalCurveIntersect(crInterval, secondProjectedCurve, crOtherInterval, dDistanceTolerance,
                                                                dMyGuessParameter, dOtherGuessParameter,
                                                                out bool Xi,
                                                                out double dMyParameter,
                                                                out double dOtherParameter,
                                                                out double dDeviation);
                    // No crossing of the projections: this falls back to a 2D
                    // SignedDirectedMinimize. It applies only when the other curve's guess point
                    // and tangent lie in the plane spanned by this curve's tangent and the
                    // direction.
                    if (!Xi)
                    {
                        IwVector3d[] vPts = new IwVector3d[2];
                        IwVector3d[] vOtherPts = new IwVector3d[2];
                        Evaluate(dMyGuessParameter, 1, true, vPts);
                        crOtherCurve.Evaluate(dOtherGuessParameter, 1, true, vOtherPts);
                        // Normal of the plane containing this curve's tangent and the view
                        // direction; it degenerates when they are parallel.
                        IwVector3d vZaxis = vPts[1] * cpOptVectors[0];
                        if (vZaxis.LengthSquared() < 1e-24)
                            return;
                        vZaxis.Unitize();
                        double dPlaneDist = -vZaxis.Dot(vPts[0]);
                        // Equals vZaxis·(other point − my point), the other point's signed height
                        // above that plane.
                        double dOtherPlaneDist = vZaxis.Dot(vOtherPts[0]) + dPlaneDist;
                        // Relative tolerance, e.g. 1e-6 × (100 + 1) ≈ 1.01e-4 for an other point
                        // whose largest coordinate is 100.
                        double dClosenessToTolerance = 1e-06 * (vOtherPts[0].MaxDimension + 1.0);
                        if (Math.Abs(dOtherPlaneDist) > dClosenessToTolerance)
                            return;
                        if (vZaxis.Dot(vOtherPts[1]) > 1e-06)
                            return;
                        // The recursive solve minimises along vZaxis and signs with the original
                        // direction, matching how DirectedMinimize-type operations read
                        // cpOptVectors[0] and [1].
                        IwVector3d[] cpNewOptVectors = new IwVector3d[2];
                        cpNewOptVectors[0] = vZaxis;
                        cpNewOptVectors[1] = cpOptVectors[0];
                        IwSolution rSolutionSigDir = new IwSolution();
                        LocalCurveSolve(crInterval, crOtherCurve, crOtherInterval, IwSolverOperationType.SignedDirectedMinimize,
                                        dDistanceTolerance, cpdOptTargetDistance, cpNewOptVectors,
                                        dMyGuessParameter, dOtherGuessParameter, out var bFoundAnswer,
                                        ref rSolutionSigDir);
                        if (!bFoundAnswer)
                            return;
                        IwVector3d vMyPt = new IwVector3d();
                        IwVector3d vOtherPt = new IwVector3d();
                        EvaluatePoint(rSolutionSigDir.m_vStart[0], out vMyPt);
                        crOtherCurve.EvaluatePoint(rSolutionSigDir.m_vStart[1], out vOtherPt);
                        IwVector3d vLineSeg = vOtherPt - vMyPt;
                        if (vLineSeg.LengthSquared() < 1e-24)
                            return;
                        // The connecting segment must lie within 1 degree of the direction, in
                        // either sense (angles above π/2 are folded), or the fallback answer is
                        // rejected.
                        vLineSeg.AngleBetweenInRadians(cpOptVectors[0], out double dAngle);
                        if (dAngle > Math.PI / 2.0)
                            dAngle = Math.PI - dAngle;
                        if (dAngle > IwMath.DegreesToRadians(1.0))
                            return;
                        rbFoundAnswer = true;
                        rSolution.CopyDataFrom(rSolutionSigDir);
                        return;
                    }
                    IwVector3d vClosePt = new IwVector3d();
                    IwVector3d vCloseOtherPt = new IwVector3d();
                    EvaluatePoint(dMyParameter, out vClosePt);
                    crOtherCurve.EvaluatePoint(dOtherParameter, out vCloseOtherPt);
                    IwVector3d vLineSegment = vCloseOtherPt - vClosePt;
                    // Full 3D distance between the curve points, made negative when the segment
                    // from this curve to the other points against cpOptVectors[0].
                    double dSignedDistance = vLineSegment.Length();
                    if (vLineSegment.Dot(cpOptVectors[0]) < 0.0)
                        dSignedDistance = -dSignedDistance;

                    rSolution.m_eSolutionType = IwSolutionType.SingleValue;
                    rSolution.m_lNumVariables = 2;
                    rSolution.m_vStart.m_dSolutionValue = dSignedDistance;
                    rSolution.m_vStart[0] = dMyParameter;
                    rSolution.m_vStart[1] = dOtherParameter;
                    rbFoundAnswer = true;
                    return;
                }
                IwExtentNd rIwExtent2 = new IwExtentNd(2);
                rIwExtent2[0] = crInterval;
                rIwExtent2[1] = crOtherInterval;

                // Both per-variable flags passed to the solver are false.
                IwTArray<bool> canMove = new IwTArray<bool>(2, 2);
                canMove[0] = false;
                canMove[1] = false;
                IwTArray<double> dParam = new IwTArray<double>(2, 2);
                dParam[0] = dMyGuessParameter;
                dParam[1] = dOtherGuessParameter;
                IwTArray<double> solutons = new IwTArray<double>(2);

                double dTargetDistance = 0.0;
                if (cpdOptTargetDistance.HasValue)
                    dTargetDistance = cpdOptTargetDistance.Value * cpdOptTargetDistance.Value;

                IwFindCCNormalENFO.Init(this, crOtherCurve, 1e-24, dTargetDistance, eSolverOperation,
                    cpOptVectors);
                IwLocalSolveNd localNSolve = new IwLocalSolveNd(IwFindCCNormalENFO.Instance, rIwExtent2, canMove);
                // The boundary handler is configured with TotalBoundaryHits and 8; AtGivenDistance
                // additionally gets a 300-iteration cap.
                localNSolve.SetBoundaryHandler(IwBoundaryHandlerType.TotalBoundaryHits, 8);
                if (eSolverOperation == IwSolverOperationType.AtGivenDistance)
                    localNSolve.SetMaximumItterations(300);

                localNSolve.SolveIt(dParam, dDistanceTolerance, out var bSolved,
                                    solutons);
                // Set before the check: an unsolved run still counts as an answer when it stopped
                // OutOfBounds and the operation is not ProjectedTangency, Normalize or
                // AtGivenDistance. A boundary point is kept as the extremum.
                rbFoundAnswer = true;
                if (!bSolved)
                {
                    if (localNSolve.m_eTerminationReason != IwTerminationReasonType.OutOfBounds ||
                        eSolverOperation == IwSolverOperationType.ProjectedTangency ||
                        eSolverOperation == IwSolverOperationType.Normalize ||
                        eSolverOperation == IwSolverOperationType.AtGivenDistance)
                    {
                        rbFoundAnswer = false;
                        return;
                    }
                }
                rSolution.m_eSolutionType = IwSolutionType.SingleValue;
                EvaluatePoint(solutons[0], out IwVector3d vSol1);
                crOtherCurve.EvaluatePoint(solutons[1], out IwVector3d vSol2);

                // Default value: 3D distance between the two solved points.
                rSolution.m_vStart.m_dSolutionValue = vSol1.DistanceBetween(vSol2);
                if (eSolverOperation == IwSolverOperationType.ProjectedTangency)
                {
                    Evaluate1st(solutons[0], true, out vSol1, out var tanVec1);
                    crOtherCurve.Evaluate1st(solutons[1], true, out vSol2, out var tanVec2);
                    tanVec1 = tanVec1.ProjectToPlane(cpOptVectors[0]);
                    tanVec2 = tanVec2.ProjectToPlane(cpOptVectors[0]);
                    double dAngleBet = tanVec1.AngleBetweenInDegrees(tanVec2);
                    // The projected tangents' angle is folded into [0, 90] so opposite directions
                    // count as tangent, e.g. 170 becomes 10.
                    if (dAngleBet > 90)
                        dAngleBet = 180 - dAngleBet;
                    rSolution.m_vStart.m_dSolutionValue = dAngleBet;
                }
                if (eSolverOperation == IwSolverOperationType.ProjectedMinimize ||
                    eSolverOperation == IwSolverOperationType.ProjectedMaximize ||
                    eSolverOperation == IwSolverOperationType.SignedDirectedMinimize ||
                    eSolverOperation == IwSolverOperationType.DirectedMinimize ||
                    eSolverOperation == IwSolverOperationType.DirectedMaximize ||
                    eSolverOperation == IwSolverOperationType.SignedPivotMinimize)
                {
                    // cpOptVectors[0] is the view direction. The sign axis is also cpOptVectors[0]
                    // for the projected operations, cpOptVectors[1] for the directed ones and
                    // cpOptVectors[2] for SignedPivotMinimize.
                    IwVector3d viewVector = cpOptVectors[0];
                    IwVector3d axisToSignThePlane = cpOptVectors[0];
                    if (eSolverOperation == IwSolverOperationType.SignedDirectedMinimize ||
                        eSolverOperation == IwSolverOperationType.DirectedMinimize ||
                        eSolverOperation == IwSolverOperationType.DirectedMaximize)
                        axisToSignThePlane = cpOptVectors[1];
                    if (eSolverOperation == IwSolverOperationType.SignedPivotMinimize)
                    {
                        axisToSignThePlane = cpOptVectors[2];
                        IwVector3d vOtherPt = new IwVector3d();
                        crOtherCurve.EvaluatePoint(solutons[1], out vOtherPt);
                        rSolution.m_vStart.m_dSolutionValue = GetSignedDistance(vSol1, vOtherPt, cpOptVectors[1], viewVector, axisToSignThePlane);
                    }
                    else
                        rSolution.m_vStart.m_dSolutionValue = GetSignedDistance(crOtherCurve, solutons[1], vSol1, viewVector, true, axisToSignThePlane, eSolverOperation);
                }
                // Parameters are stored last, so every branch that reaches here reports both
                // solved parameters.
                rSolution.m_vStart[0] = solutons[0];
                rSolution.m_vStart[1] = solutons[1];
            }
            finally
            {
                IwFindCCNormalENFO.Terminate();
            }
        }

        /// <summary>
        /// Local curve/curve intersection from the guesses (IwCCIntersectENFO): the intersection is
        /// found when the solved points lie within the distance tolerance; rdDeviation is their
        /// distance.
        /// </summary>
        private static void SolveLocalCurveIntersect(IwCurve crCurve, IwExtent1d crInterval, IwCurve crOtherCurve, IwExtent1d crOtherInterval,
                                                     double dDistanceTolerance, double dGuess, double dOtherGuess,
                                                     out bool rbFoundIntersection, out double rdParameter, out double rdOtherParameter, out double rdDeviation)
        {
            // Failure leaves the outputs at the guesses with zero deviation.
            rbFoundIntersection = false;
            rdParameter = dGuess;
            rdOtherParameter = dOtherGuess;
            rdDeviation = 0.0;
            crCurve.Evaluate1st(dGuess, true, out IwVector3d vPoint, out IwVector3d vTangent);
            // Any orthonormal pair will do to start; the function rebuilds it from the tangents.
            IwVector3d vX = vTangent;
            if (vX.LengthSquared() < 1e-24)
                vX = new IwVector3d(1.0, 0.0, 0.0);
            vX.Unitize();
            // The helper axis is x unless vX is nearly along x (|x| ≥ 0.9), which keeps the cross
            // product well-conditioned; e.g. vX = (1,0,0) uses (0,1,0) and gives vY = (0,0,1).
            IwVector3d vY = vX * (System.Math.Abs(vX.x) < 0.9 ? new IwVector3d(1.0, 0.0, 0.0) : new IwVector3d(0.0, 1.0, 0.0));
            vY.Unitize();
            try
            {
                IwCCIntersectENFO.Init(crCurve, crOtherCurve, 1e-24, vX, vY);
                IwExtentNd vDomain = new IwExtentNd(2);
                vDomain[0] = crInterval;
                vDomain[1] = crOtherInterval;
                IwTArray<bool> vbPeriodic = new IwTArray<bool>(2, 2);
                vbPeriodic[0] = false;
                vbPeriodic[1] = false;
                IwTArray<double> vX0 = new IwTArray<double>(2, 2);
                vX0[0] = dGuess;
                vX0[1] = dOtherGuess;
                IwTArray<double> vAnswer = new IwTArray<double>(2, 2);
                IwLocalSolveNd vSolve = new IwLocalSolveNd(IwCCIntersectENFO.Instance, vDomain, vbPeriodic);
                // The boundary handler is configured with TotalBoundaryHits and 3, and the solve
                // runs with a fixed 1e-10 tolerance instead of dDistanceTolerance.
                vSolve.SetBoundaryHandler(IwBoundaryHandlerType.TotalBoundaryHits, 3);
                vSolve.SolveIt(vX0, 1.0e-10, out bool bSolved, vAnswer);
                // A run that stopped OutOfBounds is still evaluated, so a near-miss at the
                // interval edge reports its parameters and deviation.
                if (!bSolved && vSolve.m_eTerminationReason != IwTerminationReasonType.OutOfBounds)
                    return;
                crCurve.EvaluatePoint(vAnswer[0], out IwVector3d vP1);
                crOtherCurve.EvaluatePoint(vAnswer[1], out IwVector3d vP2);
                rdParameter = vAnswer[0];
                rdOtherParameter = vAnswer[1];
                rdDeviation = vP1.DistanceBetween(vP2);
                // Parameters and deviation are reported even when the deviation is too large, with
                // rbFoundIntersection false.
                rbFoundIntersection = rdDeviation < dDistanceTolerance;
            }
            finally
            {
                IwCCIntersectENFO.Terminate();
            }
        }

        /// <summary>
        /// The distance from crPoint to crOtherPoint measured in the plane normal to crViewVector,
        /// negative when the separation points against crSignAxis. crPivot (the pivot of
        /// SignedPivotMinimize) does not enter the distance.
        /// </summary>
        private static double GetSignedDistance(IwVector3d crPoint, IwVector3d crOtherPoint, IwVector3d crPivot, IwVector3d crViewVector, IwVector3d crSignAxis)
        {
            IwVector3d vSeparation = (crOtherPoint - crPoint).ProjectToPlane(crViewVector);
            double dDistance = vSeparation.Length();
            // A separation perpendicular to crSignAxis, or of zero length, is reported as
            // positive.
            return vSeparation.Dot(crSignAxis) < 0.0 ? -dDistance : dDistance;
        }

        /// <summary>
        /// The distance from crPoint to the point of crOtherCurve at dOtherParameter, measured in the
        /// plane normal to crViewVector when bProjectToViewPlane is set, negative when the
        /// separation points against crSignAxis. The operations differ only in the vectors passed.
        /// </summary>
        private static double GetSignedDistance(IwCurve crOtherCurve, double dOtherParameter, IwVector3d crPoint, IwVector3d crViewVector, bool bProjectToViewPlane,
                                                IwVector3d crSignAxis, IwSolverOperationType eSolverOperation)
        {
            crOtherCurve.EvaluatePoint(dOtherParameter, out IwVector3d vOtherPoint);
            IwVector3d vSeparation = vOtherPoint - crPoint;
            // Without projection the 3D distance is used, e.g. a separation (0, 3, 4) with view
            // (0, 0, 1) gives 3 projected but 5 unprojected.
            if (bProjectToViewPlane)
                vSeparation = vSeparation.ProjectToPlane(crViewVector);
            double dDistance = vSeparation.Length();
            return vSeparation.Dot(crSignAxis) < 0.0 ? -dDistance : dDistance;
        }
    }
}
