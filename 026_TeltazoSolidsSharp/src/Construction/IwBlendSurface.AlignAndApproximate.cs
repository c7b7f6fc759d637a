/*
 * Aligns, resamples and synchronizes the curves of blend sections so that a blend surface can be
 * built from matching boundaries. AlignBlendSections walks consecutive section pairs through
 * AlignTwoSections, which can rotate a closed curve to a shared start knot, flip an opposing
 * direction and resynchronize both curves by perpendiculars, replacing each section's m_p3DCurve
 * in place. The ApproximateBoundaryCurves family samples sections at uniform fractions, builds
 * interpolating B-splines and measures deviation at quarter points between samples; the callers
 * double the step count for at most ten passes until m_d3DTolerance is met.
 * ApproximateIsoBoundaryCurve samples where planes cut the UV curve instead, and
 * ArcLengthSyncBoundaries resamples the rails and sections together and drops them back onto their
 * surfaces to rebuild the UV curves.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Construction
{
    /// <summary>
    /// Models a surface of blending
    /// </summary>
    public partial class IwBlendSurface
    {
        /// <summary>
        /// Align two sections.
        /// </summary>
        /// <remarks>
        /// Finds the knot of one section nearest to the start point of the other section. A closed section
        /// is split and rejoined at that knot so that it starts there. The second section is reversed when
        /// its start direction opposes the first one, and both sections are synchronized by perpendiculars
        /// when synchronization divisions are set.
        /// </remarks>
        public void AlignTwoSections(IwBlendSection pFirst, bool bFirstIsFrozen, IwBlendSection pSecond, IwTArray<IwCurve> crGuideCurves)
        {
            IwBSplineCurve pFirstCurve = pFirst.m_p3DCurve;
            IwBSplineCurve pSecondCurve = pSecond.m_p3DCurve;
            double dFirstLength = pFirstCurve.ApproximateLength(pFirstCurve.NaturalInterval, 5);
            double dSecondLength = pSecondCurve.ApproximateLength(pSecondCurve.NaturalInterval, 5);
            double dLength = dFirstLength + dSecondLength;
            const double dFactor = 9.999999999999999e-06;
            // The closedness tolerance grows with the combined curve size: lengths 40 and 60 give
            // dFactor times 101. It is used only by the IsClosed tests further down.
            double epsilon = dFactor * (1.0 + dLength);

            IwTArray<double> dFirstKnots = new IwTArray<double>(32);
            IwTArray<double> dSecondKnots = new IwTArray<double>(32);
            pFirstCurve.GetKnots(dFirstKnots);
            pSecondCurve.GetKnots(dSecondKnots);

            // Equal knot counts with synchronization switched off count as already aligned, so the
            // method returns with no split, reversal or resync. With synchronization on, the
            // method continues even when the counts match.
            if (dFirstKnots.Size == dSecondKnots.Size)
                if (m_lSyncronizeDivisions == 0)
                    return;

            // Acts as a "nothing found yet" sentinel; the condition before the second search
            // compares against this exact value to detect that the first search was skipped.
            double dClosestParameter = 1.7976931348623158e+307;
            int iSplitFirstAt = 0;
            int iSplitSecondAt = 0;

            // A frozen first section was already aligned to its predecessor, so its start must not
            // move; only knots of the second curve are then candidates.
            if ((!bFirstIsFrozen))
            {
                IwTArray<IwVector3d> pFirstKnotPoints = new IwTArray<IwVector3d>();
                // The loop stops before the last knot, so the end knot is never a split candidate.
                // Repeated knot values give repeated points, and the strict comparison below keeps
                // the earliest index.
                for (int i = 0; i < dFirstKnots.Size - 1; i++)
                {
                    IwVector3d v = new IwVector3d();
                    pFirstCurve.EvaluatePoint(dFirstKnots[i], out v);
                    pFirstKnotPoints.Add(v);
                }

                IwVector3d pSecondStartPoint = new IwVector3d();
                pSecondCurve.EvaluatePoint(dSecondKnots[0], out pSecondStartPoint);

                for (int i = 0; i < pFirstKnotPoints.Size; i++)
                {
                    // Squared distance is enough for finding the minimum and avoids a square root
                    // per knot.
                    double dTrimParameterSq = pFirstKnotPoints[i].DistanceBetweenSquared(pSecondStartPoint);
                    if ((dTrimParameterSq < dClosestParameter))
                    {
                        dClosestParameter = dTrimParameterSq;
                        iSplitFirstAt = i;
                        iSplitSecondAt = 0;
                    }
                }
            }

            // The second search runs when the first curve has fewer than twice the second's knots,
            // or when the first search was skipped. Example: 10 and 6 knots search both curves (10
            // < 12); 14 and 6 search only the first. Because it keeps comparing with the current
            // best, a second-curve knot wins only if strictly closer, and it resets iSplitFirstAt
            // so at most one curve gets rotated.
            if (((dFirstKnots.Size < (2.0 * dSecondKnots.Size)) || (dClosestParameter == 1.7976931348623158e+307)))
            {
                IwTArray<IwVector3d> pSecondKnotPoints = new IwTArray<IwVector3d>();
                for (int i = 0; i < dSecondKnots.Size - 1; i++)
                {
                    IwVector3d v = new IwVector3d();
                    pSecondCurve.EvaluatePoint(dSecondKnots[i], out v);
                    pSecondKnotPoints.Add(v);
                }

                IwVector3d pFirstStartPoint = new IwVector3d();
                pFirstCurve.EvaluatePoint(dFirstKnots[0], out pFirstStartPoint);

                for (int i = 0; i < pSecondKnotPoints.Size; i++)
                {
                    double dTrimParameterSq = pSecondKnotPoints[i].DistanceBetweenSquared(pFirstStartPoint);
                    if ((dTrimParameterSq < dClosestParameter))
                    {
                        dClosestParameter = dTrimParameterSq;
                        iSplitFirstAt = 0;
                        iSplitSecondAt = i;
                    }
                }
            }

            // Index 0 means the start is already the closest point. A nonzero index rotates the
            // curve only when it is closed; an open curve keeps its start.
            if ((iSplitFirstAt > 0))
            {
                if (pFirstCurve.IsClosed(pFirstCurve.NaturalInterval, epsilon))
                {
                    IwCurve pResultCurve;
                    // After this, the section field rather than pFirstCurve holds the current
                    // curve, which is why the direction test below reads m_p3DCurve directly.
                    pFirstCurve.CreateBySplitAndJoinClosed(dFirstKnots[iSplitFirstAt], out pResultCurve);
                    pFirst.m_p3DCurve = (IwBSplineCurve)pResultCurve;
                }
            }

            if ((iSplitSecondAt > 0))
            {
                if (pSecondCurve.IsClosed(pSecondCurve.NaturalInterval, epsilon))
                {
                    IwCurve pResultCurve;
                    pSecondCurve.CreateBySplitAndJoinClosed(dSecondKnots[iSplitSecondAt], out pResultCurve);
                    pSecond.m_p3DCurve = (IwBSplineCurve)pResultCurve;
                }
            }
            // In this file, Evaluate with one derivative fills index 0 with the point and index 1
            // with the first derivative.
            IwVector3d[] vFirstDir = new IwVector3d[2];
            IwVector3d[] vSecondDir = new IwVector3d[2];
            pFirst.m_p3DCurve.Evaluate(pFirst.m_p3DCurve.NaturalInterval.Min, 1, true, vFirstDir);
            pSecond.m_p3DCurve.Evaluate(pSecond.m_p3DCurve.NaturalInterval.Min, 1, true, vSecondDir);
            // The test uses the raw derivatives without unitizing them, so only clearly opposing
            // start directions trigger a flip; near-perpendicular ones are left alone.
            if (((vFirstDir[1].Dot(vSecondDir[1])) < -(0.001)))
            {
                IwExtent1d vNewInterval = pSecond.m_p3DCurve.NaturalInterval;
                // Only the second curve is reversed, over its own interval, so the first curve
                // stays the reference direction.
                pSecond.m_p3DCurve.ReverseParameterization(vNewInterval, ref vNewInterval);
            }

            // The frozen curve goes first in the list when the first section is frozen; otherwise
            // the second curve leads. The assignment after synchronization mirrors this order to
            // map each result back to its section.
            if ((m_lSyncronizeDivisions > 0))
            {
                IwTArray<IwBSplineCurve> vCurvesToSynchronize = new IwTArray<IwBSplineCurve>();
                if (bFirstIsFrozen)
                {
                    vCurvesToSynchronize.Add(pFirst.m_p3DCurve);
                    vCurvesToSynchronize.Add(pSecond.m_p3DCurve);
                }
                else
                {
                    vCurvesToSynchronize.Add(pSecond.m_p3DCurve);
                    vCurvesToSynchronize.Add(pFirst.m_p3DCurve);
                }

                IwTArray<IwBSplineCurve> vSynchedCurves = new IwTArray<IwBSplineCurve>();
                IwBSplineCurve.SyncronizeByPurpendiculars(vCurvesToSynchronize, m_lSyncronizeDivisions, vSynchedCurves);

                // Exactly one synchronized curve per input is expected.
                if (vSynchedCurves.Size != 2)
                    IwAssert.Fails();

                if (bFirstIsFrozen)
                {
                    // The old curves are disposed before being replaced, since the sections hold
                    // the only references set here.
                    pFirst.m_p3DCurve.Dispose();
                    pFirst.m_p3DCurve = vSynchedCurves[0];
                    pSecond.m_p3DCurve.Dispose();
                    pSecond.m_p3DCurve = vSynchedCurves[1];
                }
                else
                {
                    pFirst.m_p3DCurve.Dispose();
                    pFirst.m_p3DCurve = vSynchedCurves[1];
                    pSecond.m_p3DCurve.Dispose();
                    pSecond.m_p3DCurve = vSynchedCurves[0];
                }
            }
        }

        /// <summary>
        /// Aligns a blend sections.
        /// </summary>
        /// <param name="crBlendSections">Section where the rail 1 and the rail2 of the blend are described</param>
        /// <param name="crGuideCurves">  Guide curves</param>
        public void AlignBlendSections(IwTArray<IwBlendSection> crBlendSections, IwTArray<IwCurve> crGuideCurves)
        {
            // Pairs are (0,1), (1,2) and so on; fewer than two sections makes the loop a no-op.
            // Only the first pair leaves section 0 unfrozen, so it may be rotated. Every later
            // predecessor was already aligned in the previous pass and is passed as frozen.
            for (int i = 1; (i < crBlendSections.Size); i++)
            {
                IwBlendSection pNextSection = crBlendSections[i];
                IwBlendSection pSec = crBlendSections[i - 1];

                if ((i == 1))
                    AlignTwoSections(pSec, false, pNextSection, crGuideCurves);
                else
                    AlignTwoSections(pSec, true, pNextSection, crGuideCurves);
            }
        }

        /// <summary>
        /// Approximates the boundary curves using standard interpolation
        /// </summary>
        public void ApproximateBoundaryCurves(IwBlendSection pSec1, int lNumberSteps, out IwBSplineCurve rpSec1Curve, out double rdAccuracy)
        {
            // Evaluating at fractions 0 and 1 of the section gives the end points and end
            // tangents; only element 0 of the derivative array is kept as the tangent.
            rpSec1Curve = null;
            IwTArray<IwVector3d> pKnotPoints = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> pKnotTangents = new IwTArray<IwVector3d>();

            IwTArray<IwVector3d> pInterpolationPoints = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> pInterpolationTangents = new IwTArray<IwVector3d>();

            IwVector3d dPoint = new IwVector3d();
            pSec1.Evaluate(0, 2, out dPoint, pInterpolationTangents);
            pKnotPoints.Add(dPoint);
            pKnotTangents.Add(pInterpolationTangents[0]);
            pSec1.Evaluate(1, 2, out dPoint, pInterpolationTangents);
            pKnotPoints.Add(dPoint);
            pKnotTangents.Add(pInterpolationTangents[0]);

            // The knot argument and optional second-derivative list depend on the size of
            // pInterpolationPoints: 3 with no second derivatives by default, 5 for two entries, 7
            // for four.
            int lKnots = 3;
            IwTArray<IwVector3d> pKnotSecondDerivatives = null;
            if ((pInterpolationPoints.Size == 2))
            {
                lKnots = 5;
                pKnotSecondDerivatives = pInterpolationPoints;
            }

            if ((pInterpolationPoints.Size == 4))
            {
                lKnots = 7;
                pKnotSecondDerivatives = pInterpolationPoints;
            }

            // ReSet drops the two end points added above, leaving only the uniform samples, while
            // pKnotTangents keeps the end tangents.
            pKnotPoints.ReSet();
            // lNumberSteps must be positive. A count of n gives n + 1 samples at i/n; n = 4
            // samples 0, 0.25, 0.5, 0.75 and 1.
            for (int i = 0; (i <= lNumberSteps); i++)
            {
                double dFraction = (i * 1.0) / lNumberSteps;
                pSec1.Evaluate(dFraction, 0, out dPoint, pInterpolationTangents);
                pKnotPoints.Add(dPoint);
            }

            // With more than four steps, any second-derivative constraints are dropped and only
            // points and end tangents constrain the curve.
            if ((lNumberSteps > 4))
            {
                pKnotSecondDerivatives = null;
            }

            IwBSplineCurve.CreateInterpolatingCurve(IwCurveParameterizationType.Uniform, 3, lKnots, pKnotPoints,
                pKnotTangents, pKnotSecondDerivatives, false, out rpSec1Curve);

            //Check for accuracy
            double dMaxError = 0;
            // Each span between neighbouring samples is checked at its quarter points. With n = 2,
            // the span [0, 0.5] is tested at 0.125, 0.25 and 0.375.
            for (int i = 1; (i <= lNumberSteps); i++)
            {
                double dFraction = ((i - 1) * 1.0) / lNumberSteps;
                double dNextFraction = (i * 1.0) / lNumberSteps;
                for (int testindex = 1; (testindex < 4); testindex++)
                {
                    double dTest = dFraction + testindex * 1.0 / 4 * (dNextFraction - dFraction);
                    pSec1.Evaluate(dTest, 0, out dPoint, pInterpolationTangents);
                    double dDistance;
                    bool bVerticalIntersection;
                    // DropPoint projects the exact section point onto the new curve over its whole
                    // interval, and the returned distance feeds the maximum. The maximum is
                    // reported as rdAccuracy.
                    rpSec1Curve.DropPoint(rpSec1Curve.NaturalInterval, dPoint, default, 1.7976931348623158e+307, default, out bVerticalIntersection, out double dDropParameter, out dDistance);
                    if ((dDistance > dMaxError))
                    {
                        dMaxError = dDistance;
                    }
                }
            }

            rdAccuracy = dMaxError;
        }

        /// <summary>
        /// Approximates the boundary curves using standard interpolation.
        /// </summary>
        public void ApproximateBoundaryCurves(IwBlendSection pSec1, IwBlendSection pSec2, int lNumberSteps, out IwBSplineCurve rpSec1Curve, out IwBSplineCurve rpSec2Curve)
        {
            rpSec1Curve = null;
            rpSec2Curve = null;

            // Each pass rebuilds both curves from scratch with the current step count. The out
            // parameters end up holding the last pass's curves whether or not the tolerance was
            // met.
            for (int iteration = 0; (iteration < 10); iteration++)
            {
                double dMaxError1;
                ApproximateBoundaryCurves(pSec1, lNumberSteps, out rpSec1Curve, out dMaxError1);
                double dMaxError2;
                ApproximateBoundaryCurves(pSec2, lNumberSteps, out rpSec2Curve, out dMaxError2);

                //Exit the loop when compliant
                if ((!(dMaxError1 > m_d3DTolerance) && !(dMaxError2 > m_d3DTolerance)))
                {
                    // The negated comparisons also count a NaN error as within tolerance.
                    break;
                }

                // Doubling refines quickly: 8 steps become 16, 32, 64 and so on across the ten
                // passes.
                lNumberSteps *= 2;
                // A starting count of zero would stay zero when doubled, so it is raised to 1.
                if ((lNumberSteps == 0))
                {
                    lNumberSteps = 1;
                }
            }
        }

        /// <summary>
        /// Approximates the boundary curves using standard interpolation.
        /// </summary>
        public void ApproximateSectionBoundaryCurves(IwVector3d crSectionPlane, bool bAdjustPlane, IwBlendSection pSec1, IwBlendSection pSec2, int lNumberSteps, 
            out IwBSplineCurve rpSec1Curve, out IwBSplineCurve rpSec2Curve)
        {
            rpSec1Curve = null;

            //Do the usual approximation (higher order derivitives not needed)
            int iteration;
            double dMaxError;
            // Only the first section gets the refine-until-tolerance loop; the second curve is
            // built afterwards from its knots.
            for ( iteration = 0; (iteration < 10); iteration++)
            {
                ApproximateBoundaryCurves(pSec1, lNumberSteps, out rpSec1Curve, out dMaxError);

                //Exit the loop when compliant
                if (!(dMaxError > m_d3DTolerance))
                {
                    break;
                }

                lNumberSteps *= 2;
                if ((lNumberSteps == 0))
                {
                    lNumberSteps = 1;
                }
            }

            //Approximate curve two by dropping into it
            IwTArray<IwVector3d> pInterpPts = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> pInterpDerivs = new IwTArray<IwVector3d>();
            // The first knot always uses the supplied plane normal; later knots may use an
            // adjusted one.
            IwVector3d vFirstPlane = crSectionPlane;
            // The second section is evaluated as its UV curve on its surface, so points come from
            // the surface rather than from its m_p3DCurve.
            IwCrvOnSurf pCurveTwo = new IwCrvOnSurf(pSec2.m_pUVCurve, pSec2.m_pSurface);
            IwExtent1d vCurveTwoDomain = pCurveTwo.NaturalInterval;

            IwTArray<double> dCurveOneFractions = new IwTArray<double>();
            // Every knot of the refined first curve yields one interpolation point on the second
            // curve.
            rpSec1Curve.GetKnots(dCurveOneFractions);

            for (int i = 0; i < dCurveOneFractions.Size; i++)
            {
                double dStartFraction = dCurveOneFractions[i];
                IwVector3d vKnotPoint = new IwVector3d();
                rpSec1Curve.EvaluatePoint(dStartFraction, out vKnotPoint);
                // The plane through the knot point with normal vFirstPlane is n·x + d = 0, so d is
                // minus the dot product.
                double dFirstPlane = (-(vKnotPoint.Dot(vFirstPlane)));
                // The last knot skips the plane search and uses the knot value directly as the
                // parameter on curve two.
                if ((i < (dCurveOneFractions.Size - 1)))
                {
                    IwSolution pSolution = default(IwSolution);
                    // The local search on curve two is seeded with the curve-one knot value.
                    pCurveTwo.LocalPropertyAnalysis(vCurveTwoDomain, IwCurvePropertyType.PlaneIntersection, dStartFraction, dFirstPlane, vFirstPlane, out bool bResult, ref pSolution);

                    if (bResult)
                    {
                        // When no intersection is found, the knot value itself stays the parameter
                        // on curve two.
                        dStartFraction = pSolution.m_vStart[0];
                    }
                }

                IwVector3d[] vCurveTwoDir = new IwVector3d[2];
                IwVector3d[] vCurveOneDir = new IwVector3d[2];
                pCurveTwo.Evaluate(dStartFraction, 1, true, vCurveTwoDir);
                // When adjusted, the normal computed here is used for the next knot's plane. It is
                // built from the gap between matching points and the mean of both unit tangents.
                if (bAdjustPlane)
                {
                    rpSec1Curve.Evaluate(dCurveOneFractions[i], 1, true, vCurveOneDir);

                    //If the plane is not adjusted, you can see distortion on the patch
                    //Adjust the plane to point towards the mean of the tangents, intersect the plane with the line connecting
                    //Both sets of points.
                    IwVector3d vDist = (vCurveTwoDir[0] - vCurveOneDir[0]);
                    // Unitizing first makes both tangents weigh equally in the mean, whatever
                    // their parametric speed.
                    vCurveTwoDir[1].Unitize();
                    vCurveOneDir[1].Unitize();
                    IwVector3d vMeanNormal = (vCurveTwoDir[1] + vCurveOneDir[1]) / 2;
                    IwVector3d vProj = (vDist * vMeanNormal);

                    vFirstPlane = (vProj * vDist);
                }

                pInterpPts.Add(vCurveTwoDir[0]);

                //Only the tangents at the beginning and end are constrained
                if ((i == 0) || (i == (dCurveOneFractions.Size - 1)))
                {
                    // End tangents only, so pInterpDerivs holds two entries whenever curve one has
                    // at least two knots.
                    pInterpDerivs.Add(vCurveTwoDir[1]);
                }
            }

            const int lKnotCount = 3;
            // Curve two gets no accuracy loop; it is interpolated once from the plane-matched
            // points.
            IwBSplineCurve.CreateInterpolatingCurve(IwCurveParameterizationType.Uniform, 3, lKnotCount, pInterpPts, pInterpDerivs, null, false, out rpSec2Curve);
        }

        /// <summary>
        /// Builds a 3D curve and a matching UV curve for one section by sampling where planes cut
        /// the section's UV curve. It returns the largest deviation measured at quarter points
        /// between samples in rdAccuracy.
        /// </summary>
        public void ApproximateIsoBoundaryCurve(IwBlendSection pSec1, int lNumberDivisions, IwBSplineCurve rpSec1Curve, 
            out IwBSplineCurve rpSec1UVCurve, out double rdAccuracy)
        {
            rpSec1Curve = null;
            rdAccuracy = 0;

            //Higher order derivitives will not be needed
            int lSecondOrderDerivativeCount = 1;

            double dCross = 0;
            double dYoungCurvature = 0;
            double dAverageCurvature = 1;
            bool bDashLine;
            int lCrossSectionType;
            IwAxis2Placement pCrossSectionOrigin = default(IwAxis2Placement);
            // Only lCrossSectionType is used below; it selects how many derivatives are read and
            // the interpolation argument.
            pSec1.m_p3DCurve.TestForFilletCrossSection(m_d3DTolerance, out bDashLine, out lCrossSectionType, out dCross, out dYoungCurvature, out dAverageCurvature, ref pCrossSectionOrigin);

            int lRailOneInterpolationOrder = 3;

            // Type 5 reads three derivatives with argument 7, type 4 reads two with argument 5,
            // and any other type keeps one with argument 3.
            if (lCrossSectionType == 5)
            {
                lSecondOrderDerivativeCount = 3;
                lRailOneInterpolationOrder = 7;
            }
            else
            {
                if ((lCrossSectionType == 4))
                {
                    lSecondOrderDerivativeCount = 2;
                    lRailOneInterpolationOrder = 5;
                }
            }

            IwTArray<IwVector3d> pRailOneSampling = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> pUvSampling = new IwTArray<IwVector3d>();

            IwTArray<IwVector3d> pRailOneKnotTangent = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> pRailOneKnotSecondDerivative = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> pUvKnotTangent = new IwTArray<IwVector3d>();
            IwVector3d vPoint = new IwVector3d();
            IwVector3d vUvPoint = new IwVector3d();

            IwTArray<IwVector3d> pStartDeriv = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> pEndDeriv = new IwTArray<IwVector3d>();
            // Start and end are evaluated at fractions 0 and 1; entry 0 of each derivative array
            // is the tangent.
            pSec1.Evaluate(0, lSecondOrderDerivativeCount,  out vPoint, pStartDeriv);
            pRailOneKnotTangent.Add(pStartDeriv[0]);
            pSec1.Evaluate(1, lSecondOrderDerivativeCount,  out vUvPoint, pEndDeriv);
            pRailOneKnotTangent.Add(pEndDeriv[0]);

            // Entries from index 1 on are added as start/end pairs: a count of 3 adds start[1],
            // end[1], start[2], end[2], and a count of 1 adds none.
            for (int i = 1; (i < lSecondOrderDerivativeCount); i++)
            {
                pRailOneKnotSecondDerivative.Add(pStartDeriv[i]);
                pRailOneKnotSecondDerivative.Add(pEndDeriv[i]);
            }

            // The UV end tangents come from separate UV evaluations; the point outputs are
            // overwritten and not used.
            pSec1.EvaluateUV(0, 1, out vPoint, pStartDeriv);
            pUvKnotTangent.Add(pStartDeriv[0]);
            pSec1.EvaluateUV(1, 1, out vUvPoint, pEndDeriv);
            pUvKnotTangent.Add(pEndDeriv[0]);

            IwCurve pSurfCurve = pSec1.m_pUVCurve;

            IwVector3d vStart = new IwVector3d();
            IwVector3d vEnd = new IwVector3d();

            // The box spanned by the UV end points sets the range over which the cutting planes
            // are placed.
            pSurfCurve.GetEnds(out vStart, out vEnd);
            IwExtent3d vResult = new IwExtent3d(vStart);
            vResult.AddPoint3d(vEnd);

            // The normal picks the UV coordinate the planes fix: the first coordinate by default,
            // the second for u-direction parameterization.
            IwVector3d vNormal = new IwVector3d(1, 0, 0);

            //If the parameterization is u
            if ((pSec1.m_eSurfParam == IwSrfParamType.UDirection))
                vNormal.Set(0, 1, 0);

            IwTArray<double> dDropParameters = new IwTArray<double>();
            IwSolutionArray vIntersections = new IwSolutionArray(16);
            IwExtent1d vSurfCurveDomain = pSurfCurve.NaturalInterval;
            // lNumberDivisions must be positive; planes are placed at i/n through the box, so n =
            // 4 gives five planes at 0, 0.25, 0.5, 0.75 and 1.
            for (int i = 0; (i <= lNumberDivisions); i++)
            {
                double dFraction = (i * 1.0) / lNumberDivisions;
                IwVector3d vEval = vResult.Evaluate(dFraction, dFraction, dFraction);
                double dPlaneConstant = (-vEval.Dot(vNormal));
                IwSolution pSolution = default(IwSolution);
                // The local search is seeded at the same fraction of the UV curve's domain as the
                // plane's fraction of the box.
                pSurfCurve.LocalPropertyAnalysis(vSurfCurveDomain, IwCurvePropertyType.PlaneIntersection, vSurfCurveDomain.Evaluate(dFraction), dPlaneConstant, vNormal, out bool bResult, ref pSolution);
                if (bResult)
                {
                    dDropParameters.Add(pSolution.m_vStart[0]);
                }
                else
                {
                    // The global search is the fallback and expects exactly one crossing of the
                    // plane.
                    pSurfCurve.GlobalPropertyAnalysis(vSurfCurveDomain, IwCurvePropertyType.PlaneIntersection, dPlaneConstant, vNormal, m_d3DTolerance, vIntersections);
                    if ((vIntersections.Size != 1))
                    {
                        IwAssert.Fails();
                    }

                    IwSolution pIntersection = vIntersections[0];
                    dDropParameters.Add(pIntersection.m_vStart[0]);
                }
            }

            // If the first drop parameter is larger than the last, the whole list is reversed so
            // it increases from its first to its last entry.
            if ((dDropParameters[0] > dDropParameters.LastElement))
            {
                dDropParameters.ReverseArray(0, dDropParameters.Size);
            }

            pRailOneSampling.ReSet();
            pUvSampling.ReSet();
            for (int i = 0; i < dDropParameters.Size; i++)
            {
                // The sections evaluate at fractions of their interval, not at UV curve parameters.
                vSurfCurveDomain.Inversion(dDropParameters[i], out double dParam);
                pSec1.Evaluate(dParam, 0, out vPoint, pStartDeriv);
                pRailOneSampling.Add(vPoint);
                pSec1.EvaluateUV(dParam, 0, out vUvPoint, pEndDeriv);
                pUvSampling.Add(vUvPoint);
            }

            IwBSplineCurve pSec1Curve;
            IwBSplineCurve pUVCurve;
            // The 3D curve is constrained by rail tangents and any extra derivatives, while the UV
            // curve below uses only its end tangents.
            IwBSplineCurve.CreateInterpolatingCurve(IwCurveParameterizationType.Uniform, 3,
                lRailOneInterpolationOrder, pRailOneSampling, pRailOneKnotTangent,
                pRailOneKnotSecondDerivative, false, out pSec1Curve);

            IwBSplineCurve.CreateInterpolatingCurve(IwCurveParameterizationType.Uniform, 2,
                lRailOneInterpolationOrder, pUvSampling, pUvKnotTangent, null, false,
                out pUVCurve);

            //Check for accuracy
            double dMaxError = 0;
            // The accuracy check uses the same quarter-point scheme as ApproximateBoundaryCurves,
            // but between the inverted drop positions.
            for (int i = 1; (i < dDropParameters.Size); i++)
            {
                vSurfCurveDomain.Inversion(dDropParameters[i - 1], out double dStart);
                vSurfCurveDomain.Inversion(dDropParameters[i], out double dEnd);
                for (int testindex = 1; (testindex < 4); testindex++)
                {
                    double dTest = dStart + testindex * 1.0 / 4 * (dEnd - dStart);
                    pSec1.Evaluate(dTest, 0, out vPoint, pStartDeriv);
                    bool bResult;
                    pSec1Curve.DropPoint(pSec1Curve.NaturalInterval, vPoint, default, 1.7976931348623158e+307,
                        default, out bResult, out double dFoundParameter, out double dSquaredDistance);

                    if ((dSquaredDistance > dMaxError))
                    {
                        dMaxError = dSquaredDistance;
                    }
                }
            }

            rpSec1UVCurve = pUVCurve;
            rpSec1Curve = pSec1Curve;
            rdAccuracy = dMaxError;
        }

        /// <summary>
        /// Approximates the boundary curves using rail sections.
        /// </summary>
        public void ApproximateIsoSteppingBoundaryCurves(IwBlendSection pSec1, IwBlendSection pSec2, int lNumberSteps, IwBSplineCurve rpSec1Curve,
            IwBSplineCurve rpSec2Curve, IwBSplineCurve rpSec1UVCurve, IwBSplineCurve rpSec2UVCurve)
        {
            // Rail divisions grow linearly with m_lNumberRailSteps: 8 becomes 16, then 24. Here
            // lNumberSteps caps the number of passes.
            int lNumberRailDivisions = m_lNumberRailSteps;

            for (int iteration = 0; iteration < lNumberSteps; iteration++)
            {
                ApproximateIsoBoundaryCurve(pSec1, lNumberRailDivisions, rpSec1Curve,
                    out rpSec1UVCurve, out double dSurface1Accuracy);

                ApproximateIsoBoundaryCurve(pSec2, lNumberRailDivisions, rpSec2Curve,
                    out rpSec2UVCurve, out double dSurface2Accuracy);

                //Exit the loop when compliant
                if ((!(dSurface1Accuracy > m_d3DTolerance) && !(dSurface2Accuracy > m_d3DTolerance)))
                    break;

                if (iteration <= 9)
                {
                    // Curves from a pass that missed the tolerance are disposed and cleared before
                    // the next pass rebuilds them.
                    rpSec1Curve.Dispose();
                    rpSec1Curve = null;
                    rpSec2Curve.Dispose();
                    rpSec2Curve = null;
                    rpSec1UVCurve.Dispose();
                    rpSec1UVCurve = null;
                    rpSec2UVCurve.Dispose();
                    rpSec2UVCurve = null;
                }

                lNumberRailDivisions += m_lNumberRailSteps;
                // A zero m_lNumberRailSteps would leave the count at zero, so it is raised to 1.
                if (lNumberRailDivisions == 0)
                    lNumberRailDivisions = 1;
            }
        }

        /// <summary>
        /// Resamples the two rails and two sections together by arc length, puts the results back
        /// into the sections, then drops each new 3D curve onto its surface to replace the
        /// section's UV curve.
        /// </summary>
        public void ArcLengthSyncBoundaries(double d3DTolerance, int lNumSynchPoints)
        {
            //Synchronize the four section curves with each other by arc length

            IwTArray<IwBSplineCurve> calcCurves = new IwTArray<IwBSplineCurve>();
            IwTArray<IwBSplineCurve> pSynchedCurves = new IwTArray<IwBSplineCurve>();
            // The order added here fixes the indices used when the synchronized curves are put
            // back.
            calcCurves.Add(m_pRail1.m_p3DCurve);
            calcCurves.Add(m_pRail2.m_p3DCurve);
            calcCurves.Add(m_pSection.m_p3DCurve);
            calcCurves.Add(m_pTopSection.m_p3DCurve);

            // The four curves share sample positions, so pSynchedCurves follows the order in which
            // the curves were added: m_pRail1, m_pRail2, m_pSection and m_pTopSection.
            IwBSplineCurve.SyncronizeByArcLength(calcCurves, lNumSynchPoints, pSynchedCurves);

            //Swap Sync'd versions of the NURBS curves back in places of altered blend sections
            m_pRail1.m_p3DCurve.SwapNurbsCurves(pSynchedCurves[0]);
            // Each section keeps its curve reference, and SwapNurbsCurves is applied to it with
            // the synchronized curve at the matching index.
            m_pRail2.m_p3DCurve.SwapNurbsCurves(pSynchedCurves[1]);
            m_pSection.m_p3DCurve.SwapNurbsCurves(pSynchedCurves[2]);
            m_pTopSection.m_p3DCurve.SwapNurbsCurves(pSynchedCurves[3]);

            //Next, drop NURBS curves onto the NURBS surfaces
            double dFoundParam;
            double dDist;
            IwTArray<IwCurve> dropBack = new IwTArray<IwCurve>();
            IwExtent2d tempUVDomain = m_pRail1.m_pSurface.NaturalUVDomain;
            // The resampled 3D curve is dropped onto its own surface over the full UV domain, and
            // the UV results are collected in dropBack.
            int lNumFound = m_pRail1.m_pSurface.DropCurve(tempUVDomain, m_pRail1.m_p3DCurve, m_pRail1.m_p3DCurve.NaturalInterval, d3DTolerance, out dDist, out dFoundParam, dropBack);
            // Exactly one UV curve is expected per drop.
            IwAssert.IsTrue(dropBack.Size == 1);
            // The UV curve is replaced so it matches the resampled 3D curve; the other three
            // sections below follow the same steps.
            m_pRail1.m_pUVCurve = dropBack[0];

            tempUVDomain = m_pRail2.m_pSurface.NaturalUVDomain;
            lNumFound = m_pRail2.m_pSurface.DropCurve(tempUVDomain, m_pRail2.m_p3DCurve, m_pRail2.m_p3DCurve.NaturalInterval, d3DTolerance, out dDist, out dFoundParam, dropBack);
            IwAssert.IsTrue(dropBack.Size == 1);
            m_pRail2.m_pUVCurve = dropBack[0];

            tempUVDomain = m_pSection.m_pSurface.NaturalUVDomain;
            lNumFound = m_pSection.m_pSurface.DropCurve(tempUVDomain, m_pSection.m_p3DCurve, m_pSection.m_p3DCurve.NaturalInterval, d3DTolerance, out dDist, out dFoundParam, dropBack);
            IwAssert.IsTrue(dropBack.Size == 1);
            m_pSection.m_pUVCurve = dropBack[0];

            tempUVDomain = m_pTopSection.m_pSurface.NaturalUVDomain;
            lNumFound = m_pTopSection.m_pSurface.DropCurve(tempUVDomain, m_pTopSection.m_p3DCurve, m_pTopSection.m_p3DCurve.NaturalInterval, d3DTolerance, out dDist, out dFoundParam, dropBack);
            IwAssert.IsTrue(dropBack.Size == 1);
            m_pTopSection.m_pUVCurve = dropBack[0];
        }
    }
}
