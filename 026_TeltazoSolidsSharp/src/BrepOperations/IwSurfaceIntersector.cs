/*
 * Traces the intersection curves of two parametric surfaces, each limited to a UV domain, and
 * turns the traced points into one 3D and two per-surface UV B-spline curves. DoIntersection
 * rejects separated surfaces using the surfaces' cached bounding trees. It then seeds start points
 * from each surface's iso-boundary curves, marches from each seed with Line_ptsOnSurfacesTrace,
 * and looks for closed interior loops in CleanupPointIntersection. DoPointIntersection and
 * DoOffsetIntersection instead build a single curve from points the caller supplies. The tracing
 * state lives in instance fields: the ordered m_vCurvePoints of the curve being built, the
 * m_vStartPoints queue, the m_vThroughPoints that clip a trace, the trace direction sign, and the
 * closure and seam flags. After each successful trace, CleanupUp drains m_vCurvePoints into
 * curves.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Surface;
using System;

namespace Teltazo.SolidsSharp.BrepOperations
{
    /// <summary>
    /// Intersects two surfaces through the inherited global solver, which is set up in the
    /// constructor for two trees and four unknowns: the (u,v) pair on each surface. Index 0 of
    /// every per-surface array refers to the first surface and index 1 to the second.
    /// </summary>
    public class IwSurfaceIntersector : IwGlobalSolverRef
    {
        /// <summary>
        /// Largest angle, in radians, allowed between the tangents of consecutive trace points;
        /// computeAngle rejects a step above it. DoIntersection and DoPointIntersection can
        /// overwrite it, and the new value stays for later calls.
        /// </summary>
        public double m_dAngleTolRadians;

        /// <summary>
        /// Distance tolerance used for every 3D test: point coincidence, step acceptance, curve
        /// dropping and duplicate detection. The constructor derives it from the size of the first
        /// surface, and the Do* entry points can override it.
        /// </summary>
        public double m_d3DApproximationTol;

        public double m_dNodeConverganceTol;

        /// <summary>
        /// Either +1 or -1. evaluateIntersectionPoint multiplies the cross product of the two
        /// normals by it, so flipping the sign reverses the direction in which new points are
        /// marched.
        /// </summary>
        public double m_dCurveTraceDirection;

        /// <summary>
        /// Curve parameter of the last through point consumed while extension clipping is on.
        /// checkThroughPoint ends the trace once a point passes it by more than
        /// m_dExtensionDistance. reverseCurvePoints resets it to the new last parameter.
        /// </summary>
        public double m_dLastThroughParmeter;

        /// <summary>
        /// Extra curve length allowed past the last through point when DoPointIntersection extends
        /// a curve. Zero disables extension clipping.
        /// </summary>
        public double m_dExtensionDistance;

        public bool m_bDoingExtensionClipping;

        /// <summary>
        /// Set when a trace returns to m_pStartPoint, or when a lone tangent or coincidence point
        /// is recorded as a one-point curve. Callers skip the reverse-direction trace when it is
        /// set.
        /// </summary>
        public bool m_bCurveIsClosed;

        public bool m_bCheckForInteriorCurves;

        /// <summary>
        /// True when both constructor arguments are the same surface object; boundary seeding is
        /// then skipped.
        /// </summary>
        public bool m_bDoingSelfIntersection;

        /// <summary>
        /// Set by checkThroughPoint when a through point trimmed the new trace point. It stops the
        /// step-growing loop in Line_ptsOnSurfacesTrace and is cleared after every step.
        /// </summary>
        public bool m_bClippedByThroughPoint;

        /// <summary>
        /// When false, DoIntersection first tries the bounding-plane coincidence shortcut, and
        /// checkThroughPoint skips its final test that snaps nearby through points or the end point
        /// onto the tangent line.
        /// </summary>
        public bool m_bDoBoundaryPointOnCurveTest;

        /// <summary>
        /// While true, evaluateIntersectionPoint does not re-solve near-tangent crossing points, so
        /// the point's UVs stay where they were given. checkForClosedCurveEnds sets it temporarily.
        /// </summary>
        public bool m_bDontAllowRefinementToMovePoint;

        /// <summary>
        /// Lets a trace wrap from one edge of a periodic direction to the opposite edge.
        /// DoPointIntersection clears it when neither surface has a periodic direction.
        /// </summary>
        public bool m_bAllowCurveCrossSeam;

        /// <summary>
        /// Set whenever a UV coordinate is wrapped across a periodic seam. CleanupUp then builds no
        /// UV curves, because the UV points jump, and DoPointIntersection returns before trying any
        /// continuation.
        /// </summary>
        public bool m_bCurveCrossedSeam;

        /// <summary>
        /// Point whose re-encounter closes the curve (checked in checkThroughPoint). It is null
        /// when no closure is expected.
        /// </summary>
        public IwTsectPnt m_pStartPoint;

        /// <summary>
        /// Point at which a point-driven trace must stop. checkThroughPoint clears it once the
        /// trace has reached it smoothly.
        /// </summary>
        public IwTsectPnt m_pEndPoint;

        /// <summary>
        /// Per-surface state, indexed 0 and 1: the surfaces, their UV domains, whether their edges
        /// seed start points, and whether they are periodic in u or v. The periodic flags are only
        /// ever set to true, in DoPointIntersection.
        /// </summary>
        public IwSurface[] m_cpSurface = new IwSurface[2];

        public IwExtent2d[] m_vUVDomain = new IwExtent2d[2];

        public bool[] m_bUseSurfaceEdges = new bool[2];

        public bool[] m_bIsPeriodicU = new bool[2];

        public bool[] m_bIsPeriodicV = new bool[2];

        /// <summary>
        /// Static, so it is shared by every instance. It is true only while DoPointIntersection
        /// runs its one recursive continuation, which prevents a second level of recursion.
        /// </summary>
        public static bool bInsideMe;

        /// <summary>
        /// Points of the curve being traced. appendCurvePoint keeps them in nondecreasing
        /// m_dCurveParameter order; CleanupUp empties the list.
        /// </summary>
        public IwTList<IwTsectPnt> m_vCurvePoints = new IwTList<IwTsectPnt>();

        /// <summary>
        /// Seeds for tracing. appendStartPoint puts crossing points at the tail and all other point
        /// types at the head. Consumers pop from the tail, so crossing seeds are traced first.
        /// </summary>
        public IwTList<IwTsectPnt> m_vStartPoints = new IwTList<IwTsectPnt>();

        /// <summary>
        /// Points that a trace must pass through. checkThroughPoint trims the trace onto each one
        /// it meets and then removes it.
        /// </summary>
        public IwTList<IwTsectPnt> m_vThroughPoints = new IwTList<IwTsectPnt>();

        /// <summary>
        /// Selects the wider thresholds in evaluateIntersectionPoint for zeroing a near-degenerate
        /// tangent (0.3 degrees between normals instead of 0.05).
        /// </summary>
        public bool m_bLoosePointDerivative;

        /// <summary>
        /// Only the first surface is sampled for the default tolerance, at the Min, middle and Max
        /// of its UV domain. Solver fields start at zero, and the angle tolerance defaults to about
        /// 0.35 radians.
        /// </summary>
        public IwSurfaceIntersector(IwSurface crSurface1, IwExtent2d crUVDomain1, IwSurface crSurface2, IwExtent2d crUVDomain2)
        {
            m_dAngleTolRadians = 0.34906585039886591;
            m_pStartPoint = null;
            m_pEndPoint = null;
            m_dCurveTraceDirection = 1.0;
            m_bCurveIsClosed = false;
            m_bCheckForInteriorCurves = true;
            m_bClippedByThroughPoint = false;
            m_bDoBoundaryPointOnCurveTest = true;
            m_bDontAllowRefinementToMovePoint = false;
            m_cpSurface[0] = crSurface1;
            m_vUVDomain[0] = crUVDomain1;
            m_cpSurface[1] = crSurface2;
            m_vUVDomain[1] = crUVDomain2;
            m_bUseSurfaceEdges[0] = true;
            m_bUseSurfaceEdges[1] = true;
            IwVector3d vMidPoint = default(IwVector3d);
            IwVector3d vMinPoint = default(IwVector3d);
            IwVector3d vMaxPoint = default(IwVector3d);
            crSurface1.EvaluatePoint(crUVDomain1.Min, out vMinPoint);
            crSurface1.EvaluatePoint(crUVDomain1.Evaluate(0.5, 0.5), out vMidPoint);
            crSurface1.EvaluatePoint(crUVDomain1.Max, out vMaxPoint);
            // The tolerance is the length of the two-segment polyline from Min to the middle to
            // Max, divided by 1000. For example, points (0,0,0), (3,4,0) and (6,8,0) give 5 + 5 =
            // 10, so the tolerance is 0.01.
            double dLength = vMinPoint.DistanceBetween(vMidPoint) + vMidPoint.DistanceBetween(vMaxPoint);
            m_d3DApproximationTol = dLength / 1000.0;
            m_eSolverOperation = IwSolverOperationType.Intersect;
            m_eSolutionRequested = IwSolutionRequestedType.Nodes;
            m_lNumTrees = 2;
            m_dBestAnswerSoFarSq = 0.0;
            m_dAtDistance = 0.0;
            m_dAtDistanceSq = 0.0;
            m_lNumVariables = 4;
            m_d3dTolerance = 0.0;
            m_dLastThroughParmeter = 0.0;
            m_dExtensionDistance = 0.0;
            m_bDoingExtensionClipping = false;
            // This is a reference comparison, so two distinct objects describing the same geometry
            // are still treated as two surfaces.
            if (crSurface1 == crSurface2)
            {
                m_bDoingSelfIntersection = true;
            }
            else
            {
                m_bDoingSelfIntersection = false;
            }
            m_bLoosePointDerivative = false;
        }

        public void SetLoosePointDerivative(bool bCheckPointDerivative)
        {
            m_bLoosePointDerivative = bCheckPointDerivative;
        }

        /// <summary>
        /// Classifies an overlap at the midpoint of two UV curves as Crossing, Tangent or
        /// Coincident. The normals there must be parallel within |dot| &gt; 0.999999 to get past
        /// Crossing. Coincident then also requires the principal curvatures and their directions to
        /// match. dSign flips surface 2's curvatures when the normals are opposite: curvatures 0.5
        /// and -0.5 under opposite normals compare as |0.5 - (-1)(-0.5)| = 0, which is a match.
        /// </summary>
        internal static IwTsectCurveType checkCurvesAreTangent(IwSurface pSurface1, IwSurface pSurface2, IwCurve pUVCurve1, IwCurve pUVCurve2)
        {
            IwTsectCurveType result = IwTsectCurveType.Crossing;
            IwVector3d vMidUV1 = default(IwVector3d);
            IwVector3d vMidUV2 = default(IwVector3d);
            IwExtent1d naturalInterval1 = pUVCurve1.NaturalInterval;
            IwExtent1d naturalInterval2 = pUVCurve2.NaturalInterval;
            pUVCurve1.EvaluatePoint(naturalInterval1.Evaluate(0.5), out vMidUV1);
            pUVCurve2.EvaluatePoint(naturalInterval2.Evaluate(0.5), out vMidUV2);
            IwVector3d vNormal1 = default(IwVector3d);
            IwVector3d vNormal2 = default(IwVector3d);
            IwVector2d crUV1 = new IwVector2d(vMidUV1.x, vMidUV1.y);
            IwVector2d crUV2 = new IwVector2d(vMidUV2.x, vMidUV2.y);
            pSurface1.EvaluateNormal(crUV1, true, true, out vNormal1);
            pSurface2.EvaluateNormal(crUV2, true, true, out vNormal2);
            double dSign = 1.0;
            if (vNormal1.Dot(vNormal2) < 0.0)
            {
                dSign = -1.0;
            }
            if (Math.Abs(vNormal1.Dot(vNormal2)) > 0.999999)
            {
                result = IwTsectCurveType.Tangent;
                double dValue1A, dValue1B, dCurvature1A, dCurvature1B;
                IwVector3d vVector1A = default(IwVector3d);
                IwVector3d vVector1B = default(IwVector3d);
                IwVector3d vDirection1A = default(IwVector3d);
                IwVector3d vDirection1B = default(IwVector3d);
                pSurface1.EvaluateGeometric(crUV1, true, true, out dValue1A, out dValue1B, out dCurvature1A, out dCurvature1B, out vVector1A, out vVector1B, out vDirection1A, out vDirection1B);
                double dValue2A, dValue2B, dCurvature2A, dCurvature2B;
                IwVector3d vVector2A = default(IwVector3d);
                IwVector3d vVector2B = default(IwVector3d);
                IwVector3d vDirection2A = default(IwVector3d);
                IwVector3d vDirection2B = default(IwVector3d);
                pSurface2.EvaluateGeometric(crUV2, true, true, out dValue2A, out dValue2B, out dCurvature2A, out dCurvature2B, out vVector2A, out vVector2B, out vDirection2A, out vDirection2B);
                // The curvature tolerance is relative: 1e-6 times (1 + |first curvature of surface
                // 1|). A curvature of 100 therefore allows a difference of about 1e-4.
                double dScale = 1.0 + Math.Abs(dCurvature1A);
                // If surface 1 is umbilic here (equal principal curvatures, with no defined
                // directions), the result is Coincident only if surface 2 is umbilic too and has
                // the same signed curvature.
                if (Math.Abs(dCurvature1A - dCurvature1B) < 1E-06 * dScale)
                {
                    if (Math.Abs(dCurvature2A - dCurvature2B) > 1E-06 * dScale)
                    {
                        return result;
                    }
                    if (Math.Abs(dCurvature1A - dSign * dCurvature2A) > 1E-06 * dScale)
                    {
                        return result;
                    }
                    result = IwTsectCurveType.Coincident;
                    return result;
                }
                else if (Math.Abs(dCurvature2A - dCurvature2B) < 1E-06 * dScale)
                {
                    return result;
                }
                else
                {
                    // Surface 1 has distinct principal curvatures. If surface 2 is umbilic the
                    // result is Tangent. Otherwise the principal directions are compared either
                    // aligned (A with A) or swapped (A with B), and both curvature pairs must
                    // match for Coincident.
                    if (Math.Abs(vDirection1A.Dot(vDirection2A)) > 0.999999)
                    {
                        if (Math.Abs(dCurvature1A - dSign * dCurvature2A) > 1E-06 * dScale)
                        {
                            return result;
                        }
                        double dScaleB = 1.0 + Math.Abs(dCurvature1B);
                        if (Math.Abs(dCurvature1B - dSign * dCurvature2B) > 1E-06 * dScaleB)
                        {
                            return result;
                        }
                        result = IwTsectCurveType.Coincident;
                    }
                    if (Math.Abs(vDirection1A.Dot(vDirection2B)) > 0.999999)
                    {
                        if (Math.Abs(dCurvature1A - dSign * dCurvature2B) > 1E-06 * dScale)
                        {
                            return result;
                        }
                        double dScaleB = 1.0 + Math.Abs(dCurvature1B);
                        if (Math.Abs(dCurvature1B - dSign * dCurvature2A) > 1E-06 * dScaleB)
                        {
                            return result;
                        }
                        result = IwTsectCurveType.Coincident;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Places pPoint on the intersection of the two offset surfaces at guide parameter
        /// dCurveParameter, and builds a probe point dDirection further along the guide curve. The
        /// plane of each solve passes through the guide curve point, with the guide tangent as its
        /// normal. A false result from getTangentPoint ends the search; otherwise the probe offset
        /// grows tenfold. With the 1e-8 step used by callers, the six tries probe offsets from 1e-8
        /// up to 1e-3.
        /// </summary>
        internal void getPointOrigin(double dCurveParameter, IwVector2d crUV1, IwVector2d crUV2, double dDirection, IwVector3d[] vStart3DCurvePV, bool bBlendTangents, IwLawCurve p3DCurveExtensionLaw, bool bNaturalInterval, IwCurve p3DCurve, IwExtent1d crCurveExtent, double[] aDist3DTo2D, bool bCheckForSurfaceCluster, IwTsectPnt pPoint)
        {
            for (int iAttempt = 0; iAttempt < 6; iAttempt++)
            {
                IwVector3d[] aCurvePV = new IwVector3d[2];
                IwVector3d[] aNextCurvePV = new IwVector3d[2];
                p3DCurve.Evaluate(dCurveParameter, 1, true, aCurvePV);
                double dNextParameter = dCurveParameter + dDirection;
                p3DCurve.Evaluate(dNextParameter, 1, true, aNextCurvePV);
                // With blending, the plane normal is not the guide curve's own tangent. It is a
                // linear mix of the two end tangents, weighted by the parameter's fraction of
                // crCurveExtent: a fraction of 0.25 gives 0.75·start + 0.25·end.
                if (bBlendTangents)
                {
                    double dRatio;
                    crCurveExtent.Inversion(dCurveParameter, out dRatio);
                    aCurvePV[1] = (1.0 - dRatio) * vStart3DCurvePV[0] + dRatio * vStart3DCurvePV[1];
                    crCurveExtent.Inversion(dNextParameter, out dRatio);
                    aNextCurvePV[1] = (1.0 - dRatio) * vStart3DCurvePV[0] + dRatio * vStart3DCurvePV[1];
                }
                aCurvePV[1].Unitize();
                aNextCurvePV[1].Unitize();
                IwVector2d[] aEnds2D = new IwVector2d[2];
                IwVector2d[] aNextEnds2D = new IwVector2d[2];
                // When clustering is requested, the point's existing UVs are reused, and its
                // stored distance in user slot 0 is left unchanged.
                if (bCheckForSurfaceCluster)
                {
                    aEnds2D[0] = pPoint.m_vUVCurvePV[0, 0];
                    aEnds2D[1] = pPoint.m_vUVCurvePV[1, 0];
                }
                else
                {
                    getDist3DTo2D(dCurveParameter, crUV1, crUV2, p3DCurveExtensionLaw, bNaturalInterval, crCurveExtent, aDist3DTo2D, aCurvePV[0], aCurvePV[1], out double dDist3DTo2D, aEnds2D);
                    pPoint.m_adUserDoubles[0] = dDist3DTo2D;
                }
                getDist3DTo2D(dNextParameter, crUV1, crUV2, p3DCurveExtensionLaw, bNaturalInterval, crCurveExtent, aDist3DTo2D, aNextCurvePV[0], aNextCurvePV[1], out double dNextDist3DTo2D, aNextEnds2D);
                IwTsectPnt nextPoint = new IwTsectPnt();
                nextPoint.m_dCurveParameter = pPoint.m_dCurveParameter + dDirection;
                nextPoint.m_adUserDoubles[0] = dNextDist3DTo2D;
                nextPoint.m_adUserDoubles[1] = dNextParameter;
                if (!getTangentPoint(aEnds2D, aNextEnds2D, pPoint, nextPoint))
                {
                    return;
                }
                dDirection *= 10.0;
            }
            IwAssert.Fails();
        }

        internal virtual bool getTangentPoint(IwVector2d[] avEnds2D, IwVector2d[] avEnds2DNext, IwTsectPnt crStartPoint, IwTsectPnt pCurvePoint)
        {
            IwAssert.Fails();
            return true;
        }

        /// <summary>
        /// Main entry point. In order it runs a quick overlap test, a bounding-box rejection,
        /// optional coincidence splitting, boundary seeding, tracing of every seed, and then an
        /// interior-loop search. The caller's arrays are reset and refilled only on the paths that
        /// reach the copy-out steps. The early returns leave them as they were.
        /// </summary>
        public void DoIntersection(double? pdOpt3DApproximationTol, double? pdOptAngleTolRadians, IwTArray<IwCurve> p3DCurves, IwTArray<IwCurve> pSurface1UVCurves, IwTArray<IwCurve> pSurface2UVCurves, IwTArray<IwTsectCurveType> pCurveTypes, IwTArray<double> pDeviations)
        {
            // The optional overrides replace the fields themselves, so they also apply to later
            // calls on this instance.
            if (pdOpt3DApproximationTol.HasValue)
            {
                m_d3DApproximationTol = pdOpt3DApproximationTol.Value;
            }
            if (pdOptAngleTolRadians.HasValue)
            {
                m_dAngleTolRadians = pdOptAngleTolRadians.Value;
            }
            // The surfaces' cached bounding trees become the solver's two trees. SolveIt uses them
            // here, and CleanupPointIntersection later reads node data from them.
            IwSurfaceCacheRef surfaceCacheRef = IwSurface.GetSurfaceCacheRef(m_cpSurface[0]);
            IwAssert.NotNull(surfaceCacheRef);
            IwSurfaceCacheRef surfaceCacheRef2 = IwSurface.GetSurfaceCacheRef(m_cpSurface[1]);
            IwAssert.NotNull(surfaceCacheRef2);
            IwTreeRef<int> tree = surfaceCacheRef.Tree;
            IwAssert.NotNull(tree);
            IwTreeRef<int> tree2 = surfaceCacheRef2.Tree;
            IwAssert.NotNull(tree2);
            m_apTrees[0] = tree;
            m_apTrees[1] = tree2;
            IwSolutionArray aSolutions = IwSolutionArray.RecycleSolution();
            try
            {
                // This is an intersection test with an effectively unlimited distance bound. No
                // solution means the trees do not come within tolerance, so there is nothing to
                // trace.
                SolveIt(IwSolverOperationType.IntersectionTest, IwSolutionRequestedType.All, m_d3DApproximationTol, 1.7976931348623158E+307, null, aSolutions);
                if (aSolutions.Size == 0)
                {
                    return;
                }
                IwSolution testSolution = aSolutions[0];
                // Only the first solution is inspected. Slots 0–5 of m_vStart hold the corners of
                // a 3D overlap box, and m_vEnd slots 0–7 hold one UV box per surface. These boxes
                // are used only when slot 6 is below 2.
                if (testSolution.m_vStart[6] < 2.0)
                {
                    IwExtent3d overlapBox = new IwExtent3d(new IwVector3d(testSolution.m_vStart[0], testSolution.m_vStart[1], testSolution.m_vStart[2]), new IwVector3d(testSolution.m_vStart[3], testSolution.m_vStart[4], testSolution.m_vStart[5]));
                    IwVector3d diagonalVector = overlapBox.DiagonalVector;
                    // Counts the axes along which the overlap box is thinner than twice the
                    // tolerance. With a tolerance of 0.01, a box of 0.015 × 3 × 3 gives a count of
                    // 1, which is enough to run the corner analysis.
                    int iThinCount = 0;
                    if (diagonalVector.x < 2.0 * m_d3DApproximationTol)
                    {
                        iThinCount++;
                    }
                    if (diagonalVector.y < 2.0 * m_d3DApproximationTol)
                    {
                        iThinCount++;
                    }
                    if (diagonalVector.z < 2.0 * m_d3DApproximationTol)
                    {
                        iThinCount++;
                    }
                    if (iThinCount >= 1)
                    {
                        IwExtent2d extent2d = new IwExtent2d(new IwVector2d(testSolution.m_vEnd[0], testSolution.m_vEnd[1]), new IwVector2d(testSolution.m_vEnd[2], testSolution.m_vEnd[3]));
                        IwExtent2d extent2d2 = new IwExtent2d(new IwVector2d(testSolution.m_vEnd[4], testSolution.m_vEnd[5]), new IwVector2d(testSolution.m_vEnd[6], testSolution.m_vEnd[7]));
                        // A true result means the surfaces only meet at coincident domain corners,
                        // with surface 2's edges leaving outside surface 1's corner sector. No
                        // curves are produced in that case.
                        checkForDegenerateShrunkenCrossingSurfaceSurface(overlapBox, extent2d, extent2d2, out bool bOverlaped);
                        if (bOverlaped)
                        {
                            return;
                        }
                    }
                }
            }
            finally
            {
                IwSolutionArray.RecycleSolution(aSolutions);
            }
            // The top-node boxes are compared with surface 1's box grown by the tolerance. Their
            // intersection, grown once more, becomes the region in which boundary iso curves are
            // worth intersecting.
            int topNode = tree.TopNode;
            int topNode2 = tree2.TopNode;
            IwExtent3d nodeBBox = tree.GetNodeBBox(topNode);
            nodeBBox.ExpandAbsolute(m_d3DApproximationTol);
            if (nodeBBox.AreDisjoint(tree2.GetNodeBBox(topNode2)))
            {
                return;
            }
            nodeBBox.Intersect(tree2.GetNodeBBox(topNode2), ref nodeBBox);
            nodeBBox.ExpandAbsolute(m_d3DApproximationTol);
            IwContinuityType surfaceContinuity = surfaceCacheRef.GetSurfaceContinuity(m_vUVDomain[0]);
            IwContinuityType surfaceContinuity2 = surfaceCacheRef2.GetSurfaceContinuity(m_vUVDomain[1]);
            // Point testing and boundary-curve processing are switched off for the whole trace,
            // and both caches are checked out. The finally block restores the flags and checks the
            // caches back in on every exit path, including the early returns inside the try.
            bool pointTestEnabled = surfaceCacheRef.PointTestEnabled;
            bool pointTestEnabled2 = surfaceCacheRef2.PointTestEnabled;
            bool processBoundaryCurvesFlag = surfaceCacheRef.ProcessBoundaryCurvesFlag;
            bool processBoundaryCurvesFlag2 = surfaceCacheRef2.ProcessBoundaryCurvesFlag;
            surfaceCacheRef.PointTestEnabled = false;
            surfaceCacheRef2.PointTestEnabled = false;
            surfaceCacheRef.ProcessBoundaryCurvesFlag = false;
            surfaceCacheRef2.ProcessBoundaryCurvesFlag = false;
            IwCacheMgr.CheckOutCache(surfaceCacheRef);
            IwCacheMgr.CheckOutCache(surfaceCacheRef2);
            try
            {
                IwTArray<IwCurve> a3DCurves = new IwTArray<IwCurve>();
                IwTArray<IwCurve> aUV1Curves = new IwTArray<IwCurve>();
                IwTArray<IwCurve> aUV2Curves = new IwTArray<IwCurve>();
                IwTArray<double> aDeviations = new IwTArray<double>();
                IwTArray<IwTsectCurveType> aCurveTypes = new IwTArray<IwTsectCurveType>();
                // With the boundary point test off, the bounding-plane shortcut runs first. Any
                // result other than Unknown ends the call here.
                if (!m_bDoBoundaryPointOnCurveTest)
                {
                    attemptToSplitSurfaceCoincidence(surfaceCacheRef.GetPatchBoundaryBoundingPlanes(), surfaceCacheRef2.GetPatchBoundaryBoundingPlanes(), a3DCurves, aCurveTypes, aDeviations, out IwBoundaryPlaneTestResult eDisjointResult);
                    // Shortcut curves are copied out only when the result equals the enum's
                    // default value and at least one curve was found. Each 3D curve gets a null UV
                    // curve entry so that all the output arrays stay aligned by index.
                    if (eDisjointResult == default(IwBoundaryPlaneTestResult) && a3DCurves.Size != 0)
                    {
                        if (p3DCurves != null)
                        {
                            p3DCurves.ReSet();
                            p3DCurves.Append(a3DCurves);
                        }
                        if (pCurveTypes != null)
                        {
                            pCurveTypes.ReSet();
                            pCurveTypes.Append(aCurveTypes);
                        }
                        if (pDeviations != null)
                        {
                            pDeviations.ReSet();
                            pDeviations.Append(aDeviations);
                        }
                        for (int i = 0; i < a3DCurves.Size; i++)
                        {
                            if (pSurface1UVCurves != null)
                            {
                                pSurface1UVCurves.Add(null);
                            }
                            if (pSurface2UVCurves != null)
                            {
                                pSurface2UVCurves.Add(null);
                            }
                        }
                    }
                    if (eDisjointResult != IwBoundaryPlaneTestResult.Unknown)
                    {
                        return;
                    }
                }
                // Self intersection has no separate boundary to seed from, so only previously
                // queued start points and the interior-loop search remain.
                if (!m_bDoingSelfIntersection)
                {
                    intersect2SurfaceUVBoundaryCurves(nodeBBox, a3DCurves, aUV1Curves, aUV2Curves, aCurveTypes, aDeviations);
                }
                // When no start point was preset, every seed that lies on a domain edge and runs
                // along it (see checkClosedCurveOnCritalPoint) becomes m_pStartPoint in turn. That
                // lets a trace that comes back to it be recognised as closed.
                bool bFindStartPoint = false;
                if (m_pStartPoint == null)
                {
                    bFindStartPoint = true;
                }
                while (m_vStartPoints.LastNodeInList != null)
                {
                    IwTsectPnt startPoint = m_vStartPoints.LastNodeInList;
                    if (bFindStartPoint)
                    {
                        for (int j = 0; j < 2; j++)
                        {
                            if (checkClosedCurveOnCritalPoint(m_vUVDomain[j], startPoint.m_vUVCurvePV[j, 0], startPoint.m_vUVCurvePV[j, 1]))
                            {
                                m_pStartPoint = startPoint;
                                break;
                            }
                        }
                    }
                    IwAssert.NotNull(startPoint);
                    IwTsectPnt throughCandidate = startPoint;
                    m_vStartPoints.RemoveLast();
                    // The direction is reset for each seed, because the previous trace may have
                    // flipped it while marching or reversing.
                    m_dCurveTraceDirection = 1.0;
                    int iCurveCount = a3DCurves.Size;
                    // A false return is the normal outcome. CleanupUp then turns the traced points
                    // into curves, and skips sets that are too short or collapsed.
                    if (!Line_ptsOnSurfacesTrace(startPoint, a3DCurves))
                    {
                        CleanupUp(a3DCurves, aUV1Curves, aUV2Curves, aCurveTypes, aDeviations);
                    }
                    // A seed that produced no curve becomes a through point, so a later trace
                    // passing it is trimmed there instead of re-seeding the same place.
                    if (iCurveCount == a3DCurves.Size)
                    {
                        m_vThroughPoints.Append(throughCandidate);
                    }
                }
                // Surface pairs with no boundary seeds can still hold closed loops. They are
                // searched for after all boundary-seeded traces, and are skipped where a curve
                // already exists.
                CleanupPointIntersection(a3DCurves, aUV1Curves, aUV2Curves, aCurveTypes, aDeviations);
                if (p3DCurves != null)
                {
                    p3DCurves.ReSet();
                    p3DCurves.Append(a3DCurves);
                }
                if (pSurface1UVCurves != null)
                {
                    pSurface1UVCurves.ReSet();
                    pSurface1UVCurves.Append(aUV1Curves);
                }
                if (pSurface2UVCurves != null)
                {
                    pSurface2UVCurves.ReSet();
                    pSurface2UVCurves.Append(aUV2Curves);
                }
                if (pDeviations != null)
                {
                    pDeviations.ReSet();
                    pDeviations.Append(aDeviations);
                }
                if (pCurveTypes != null)
                {
                    pCurveTypes.ReSet();
                    pCurveTypes.Append(aCurveTypes);
                }
            }
            finally
            {
                surfaceCacheRef.PointTestEnabled = pointTestEnabled;
                surfaceCacheRef2.PointTestEnabled = pointTestEnabled2;
                surfaceCacheRef.ProcessBoundaryCurvesFlag = processBoundaryCurvesFlag;
                surfaceCacheRef2.ProcessBoundaryCurvesFlag = processBoundaryCurvesFlag2;
                IwCacheMgr.CheckInCache(surfaceCacheRef);
                IwCacheMgr.CheckInCache(surfaceCacheRef2);
            }
        }

        /// <summary>
        /// Sets each offset surface's distance to the law value times that surface's base distance,
        /// then intersects the two offsets inside the plane through crPlanePoint with normal
        /// crPlaneNormal. Example: a law value of 0.5 and aDist3DTo2D = [2, -1] give offsets of 1
        /// and -0.5. Both surfaces must be IwOffsetSurface instances, and this call changes their
        /// offset distance.
        /// </summary>
        internal virtual void getDist3DTo2D(double dParameter, IwVector2d crUVGuess1, IwVector2d crUVGuess2, IwLawCurve p3DCurveExtensionLaw, bool bNaturalInterval, IwExtent1d crCurveExtent, double[] aDist3DTo2D, IwVector3d crPlanePoint, IwVector3d crPlaneNormal, out double rdDist3DTo2D, IwVector2d[] vUVs)
        {
            rdDist3DTo2D = 0.0;
            double[] aLawValues = new double[3];
            p3DCurveExtensionLaw.Evaluate(dParameter, crCurveExtent, bNaturalInterval, aLawValues);
            IwOffsetSurface pOffsetSurface1 = m_cpSurface[0] as IwOffsetSurface;
            IwAssert.NotNull(pOffsetSurface1);
            IwOffsetSurface pOffsetSurface2 = m_cpSurface[1] as IwOffsetSurface;
            IwAssert.NotNull(pOffsetSurface2);
            pOffsetSurface1.SetOffsetDistance(aLawValues[0] * aDist3DTo2D[0]);
            pOffsetSurface2.SetOffsetDistance(aLawValues[0] * aDist3DTo2D[1]);
            bool bStatus;
            IwSolution rSolution = default(IwSolution);
            pOffsetSurface1.LocalPlaneSurfaceIntersect(m_vUVDomain[0], pOffsetSurface2, m_vUVDomain[1], m_d3DApproximationTol, crUVGuess1, crUVGuess2, crPlanePoint, crPlaneNormal, out bStatus, ref rSolution);
            if (!bStatus)
            {
                IwAssert.Fails();
            }
            // The solved UVs are clamped into each surface's domain before being handed back in
            // vUVs[0] and vUVs[1].
            vUVs[0] = m_vUVDomain[0].ClampPoint2d(new IwVector2d(rSolution.m_vStart[0], rSolution.m_vStart[1]));
            vUVs[1] = m_vUVDomain[1].ClampPoint2d(new IwVector2d(rSolution.m_vStart[2], rSolution.m_vStart[3]));
        }

        /// <summary>
        /// Builds one curve between two end points on offset surfaces that follow a 3D guide curve.
        /// It does this by adaptive bisection in the guide parameter, not by marching. The points
        /// are then balanced, converted by CleanupUp, and returned only when exactly one curve
        /// results.
        /// </summary>
        internal void DoOffsetIntersection(IwTArray<IwTsectPnt> aEndPoints, IwLawCurve p3DCurveExtensionLaw, bool bNaturalInterval, IwCurve p3DCurve, IwExtent1d crCurveExtent, double[] aDist3DTo2D, bool bBlendTangents, bool bReverseCurves3D, double? pdOpt3DApproximationTol, double? pdOptAngleTolRadians, out IwBSplineCurve rp3DCurve, out IwBSplineCurve rpSurface1UVCurve, out IwBSplineCurve rpSurface2UVCurve, out IwTsectCurveType reCurveType, out double rdDeviation)
        {
            rp3DCurve = null;
            rpSurface1UVCurve = null;
            rpSurface2UVCurve = null;
            reCurveType = IwTsectCurveType.Coincident;
            rdDeviation = 0.0;
            // Exactly two end points are expected: the start and the last element.
            if (aEndPoints.Size != 2)
            {
                IwAssert.Fails();
            }
            // The default tolerance of 0.001 replaces the field whenever no override is given.
            double dTolerance = 0.001;
            if (pdOpt3DApproximationTol.HasValue)
            {
                dTolerance = pdOpt3DApproximationTol.Value;
            }
            m_d3DApproximationTol = dTolerance;
            double dStep = 1E-08;
            IwOffsetSurface pOffsetSurface1 = m_cpSurface[0] as IwOffsetSurface;
            IwOffsetSurface pOffsetSurface2 = m_cpSurface[1] as IwOffsetSurface;
            IwAssert.NotNull(pOffsetSurface1);
            IwAssert.NotNull(pOffsetSurface2);
            IwTsectPnt startPoint = aEndPoints[0];
            IwTsectPnt endPoint = aEndPoints.LastElement;
            IwVector3d[] aEndTangents = new IwVector3d[2];
            // The original end tangents are kept for optional blending. User slot 1 holds each
            // point's guide parameter: the Min of crCurveExtent for the start and the Max for the
            // end.
            aEndTangents[0] = startPoint.m_v3DCurvePV[1];
            aEndTangents[1] = endPoint.m_v3DCurvePV[1];
            startPoint.m_adUserDoubles[0] = startPoint.m_adUserDoubles[1] = crCurveExtent.Min;
            endPoint.m_adUserDoubles[0] = endPoint.m_adUserDoubles[1] = crCurveExtent.Max;
            // The end point probes with -dStep, so both probes stay inside the guide extent.
            getPointOrigin(startPoint.m_adUserDoubles[1], startPoint.m_vUVCurvePV[0, 0], startPoint.m_vUVCurvePV[1, 0], dStep, aEndTangents, bBlendTangents, p3DCurveExtensionLaw, bNaturalInterval, p3DCurve, crCurveExtent, aDist3DTo2D, false, startPoint);
            getPointOrigin(endPoint.m_adUserDoubles[1], endPoint.m_vUVCurvePV[0, 0], endPoint.m_vUVCurvePV[1, 0], -dStep, aEndTangents, bBlendTangents, p3DCurveExtensionLaw, bNaturalInterval, p3DCurve, crCurveExtent, aDist3DTo2D, false, endPoint);
            // Curve parameters are chord lengths: 0 at the start, and the straight distance
            // between the ends for the end point.
            startPoint.m_dCurveParameter = 0.0;
            endPoint.m_dCurveParameter = startPoint.m_v3DCurvePV[0].DistanceBetween(endPoint.m_v3DCurvePV[0]);
            // aPending is a stack whose top is the current "from" point, with its target just
            // below it. A smooth step accepts the target, which then becomes the next "from". A
            // rough step pushes the midpoint and the "from" point back, halving the interval.
            // Trace: [end,start] → rough → [end,mid,start] → smooth accepts mid → [end,mid] →
            // smooth accepts end → [end], and the loop ends.
            IwTArray<IwTsectPnt> aPending = new IwTArray<IwTsectPnt>();
            aPending.Add(endPoint);
            aPending.Add(startPoint);
            IwTArray<IwTsectPnt> aAccepted = new IwTArray<IwTsectPnt>();
            aAccepted.Add(startPoint);
            while (aPending.Size > 1)
            {
                IwTsectPnt fromPoint = aPending.LastElement;
                aPending.RemoveLast();
                IwTsectPnt toPoint = aPending.LastElement;
                // The target's parameter is recomputed from the accepted "from" point, so
                // parameters accumulate chord lengths along the accepted path.
                toPoint.m_dCurveParameter = fromPoint.m_dCurveParameter + fromPoint.m_v3DCurvePV[0].DistanceBetween(toPoint.m_v3DCurvePV[0]);
                IwTsectPnt midPoint;
                splitPoint(fromPoint, toPoint, dStep, aEndTangents, bBlendTangents, p3DCurveExtensionLaw, bNaturalInterval, p3DCurve, crCurveExtent, aDist3DTo2D, out midPoint);
                computeAngle(fromPoint, toPoint, midPoint, out bool bSmooth, out double _, out double _);
                if (bSmooth)
                {
                    aAccepted.Add(toPoint);
                }
                else
                {
                    aPending.Add(midPoint);
                    aPending.Add(fromPoint);
                }
            }
            // Balancing splits any segment longer than 2.7 times a neighbouring segment, and
            // repeats full passes until none is split. Lengths 1 and 3 give 3 > 2.7, so the 3
            // becomes two halves of about 1.5. An inserted midpoint is compared again in the same
            // pass, because the loop index then lands on the second half.
            double dMaxStepRatio = 2.7;
            bool bBalanced = false;
            while (!bBalanced)
            {
                bBalanced = true;
                for (int iPoint = 1; iPoint < aAccepted.Size; iPoint++)
                {
                    IwTsectPnt beforePoint = aAccepted[iPoint - 1];
                    IwTsectPnt afterPoint = aAccepted[iPoint];
                    double dBefore = beforePoint.m_dCurveParameter;
                    double dAfter = afterPoint.m_dCurveParameter;
                    double dLength = dAfter - dBefore;
                    bool bSplit = false;
                    if (iPoint > 1)
                    {
                        double dPreviousLength = dBefore - aAccepted[iPoint - 2].m_dCurveParameter;
                        if (dLength > dPreviousLength * dMaxStepRatio)
                        {
                            bSplit = true;
                        }
                    }
                    if (iPoint + 1 < aAccepted.Size)
                    {
                        double dNextLength = aAccepted[iPoint + 1].m_dCurveParameter - dAfter;
                        if (dLength > dNextLength * dMaxStepRatio)
                        {
                            bSplit = true;
                        }
                    }
                    if (bSplit)
                    {
                        IwTsectPnt midPoint;
                        splitPoint(beforePoint, afterPoint, dStep, aEndTangents, bBlendTangents, p3DCurveExtensionLaw, bNaturalInterval, p3DCurve, crCurveExtent, aDist3DTo2D, out midPoint);
                        aAccepted.InsertAt(iPoint, midPoint);
                        bBalanced = false;
                    }
                }
            }
            // appendCurvePoint requires nondecreasing parameters, which the bisection and
            // balancing both preserve.
            for (int iPoint = 0; iPoint < aAccepted.Size; iPoint++)
            {
                appendCurvePoint(aAccepted[iPoint]);
            }
            IwTArray<IwCurve> a3DCurves = new IwTArray<IwCurve>();
            IwTArray<IwCurve> aUV1Curves = new IwTArray<IwCurve>();
            IwTArray<IwCurve> aUV2Curves = new IwTArray<IwCurve>();
            IwTArray<double> aDeviations = new IwTArray<double>();
            IwTArray<IwTsectCurveType> aCurveTypes = new IwTArray<IwTsectCurveType>();
            // Leftover seeds or through points from an earlier call are cleared so they cannot
            // interfere with this call.
            m_vThroughPoints.Init();
            m_vStartPoints.Init();
            CleanupUp(a3DCurves, aUV1Curves, aUV2Curves, aCurveTypes, aDeviations);
            // Each output is filled only when CleanupUp produced exactly one entry of that kind;
            // otherwise it stays null or at its default.
            if (a3DCurves.Size == 1)
            {
                rp3DCurve = a3DCurves[0] as IwBSplineCurve;
            }
            if (aUV1Curves.Size == 1)
            {
                rpSurface1UVCurve = aUV1Curves[0] as IwBSplineCurve;
            }
            if (aUV2Curves.Size == 1)
            {
                rpSurface2UVCurve = aUV2Curves[0] as IwBSplineCurve;
            }
            if (aDeviations.Size == 1)
            {
                rdDeviation = aDeviations[0];
            }
            if (aCurveTypes.Size == 1)
            {
                reCurveType = aCurveTypes[0];
            }
        }

        /// <summary>
        /// Zeroes each tangent component that would carry the point out of a non-periodic side of
        /// the domain, so the first step slides along the edge. Example: with domain x in [0,1], a
        /// point at x = 1 and tangent (0.3, 0.4), the probe x = 1.000003 is outside, so the tangent
        /// becomes (0, 0.4).
        /// </summary>
        private static void clipTangentAtBoundary(IwExtent2d crDomain, bool bIsPeriodicU, bool bIsPeriodicV, IwVector2d crPoint, ref IwVector2d rTangent, double dTolerance)
        {
            IwVector2d vStepPoint = crPoint + 9.9999999999999991E-06 * rTangent;
            if (!bIsPeriodicU && (vStepPoint.x < crDomain.Min.x || vStepPoint.x > crDomain.Max.x))
            {
                rTangent.x = 0.0;
            }
            if (!bIsPeriodicV && (vStepPoint.y < crDomain.Min.y || vStepPoint.y > crDomain.Max.y))
            {
                rTangent.y = 0.0;
            }
        }

        /// <summary>
        /// Traces one curve through caller-given intersection points, in their order. The first
        /// point is the start, interior points are through points, and the last point is an end
        /// point when a direction is given and the curve is not extended past it. If the trace
        /// stops before the last point, the call recurses once from where it stopped and joins the
        /// two pieces.
        /// </summary>
        public void DoPointIntersection(IwTArray<IwTsectPnt> crTsectPoints, bool bExtendBeforeStart, bool bExtendAfterEnd, IwVector3d? pOptStartDirection, double? pdOpt3DApproximationTol, double? pdOptAngleTolRadians, out IwBSplineCurve rp3DCurve, out IwBSplineCurve rpSurface1UVCurve, out IwBSplineCurve rpSurface2UVCurve, out IwTsectCurveType reCurveType, out double rdDeviation)
        {
            rpSurface2UVCurve = null;
            rpSurface1UVCurve = null;
            rp3DCurve = null;
            reCurveType = IwTsectCurveType.Coincident;
            rdDeviation = 0.0;
            m_dCurveTraceDirection = 1.0;
            if (crTsectPoints.Size == 0)
            {
                IwAssert.Fails();
            }
            // Periodicity is detected only for a directed, unextended call with at least two
            // points. Since the flags are never cleared, a flag set by an earlier call still
            // counts. Without any periodic direction, seam crossing is switched off.
            if (m_bAllowCurveCrossSeam)
            {
                if (!bExtendBeforeStart && !bExtendAfterEnd && pOptStartDirection.HasValue && crTsectPoints.Size >= 2)
                {
                    for (int iSurface = 0; iSurface < 2; iSurface++)
                    {
                        if (m_cpSurface[iSurface].IsPeriodic(m_vUVDomain[iSurface], IwSrfParamType.UDirection, null))
                        {
                            m_bIsPeriodicU[iSurface] = true;
                        }
                        if (m_cpSurface[iSurface].IsPeriodic(m_vUVDomain[iSurface], IwSrfParamType.VDirection, null))
                        {
                            m_bIsPeriodicV[iSurface] = true;
                        }
                    }
                }
                if (!m_bIsPeriodicU[0] && !m_bIsPeriodicU[1] && !m_bIsPeriodicV[0] && !m_bIsPeriodicV[1])
                {
                    m_bAllowCurveCrossSeam = false;
                }
            }
            if (pdOpt3DApproximationTol.HasValue)
            {
                m_d3DApproximationTol = pdOpt3DApproximationTol.Value;
            }
            if (pdOptAngleTolRadians.HasValue)
            {
                m_dAngleTolRadians = pdOptAngleTolRadians.Value;
            }
            IwTArray<IwCurve> a3DCurves = new IwTArray<IwCurve>();
            IwTArray<IwCurve> aUV1Curves = new IwTArray<IwCurve>();
            IwTArray<IwCurve> aUV2Curves = new IwTArray<IwCurve>();
            IwTArray<double> aDeviations = new IwTArray<double>();
            IwTArray<IwTsectCurveType> aCurveTypes = new IwTArray<IwTsectCurveType>();
            m_vThroughPoints.Init();
            m_vStartPoints.Init();
            IwTsectPnt directionPoint = new IwTsectPnt();
            IwTsectPnt pLastPoint = null;
            if (pOptStartDirection.HasValue)
            {
                directionPoint.m_v3DCurvePV[1] = pOptStartDirection.Value;
                pLastPoint = directionPoint;
            }
            IwVector2d[] aUVs = new IwVector2d[2];
            for (int iPoint = 0; iPoint < crTsectPoints.Size; iPoint++)
            {
                IwTsectPnt point = crTsectPoints[iPoint];
                // A curve parameter of -1 means the point has not been reached yet.
                // checkForClosedCurveEnds sets a real value when a trace snaps onto the point, and
                // the continuation test near the end of this method reads it.
                point.m_ePointType = IwIntersectionPointType.IW_IP_UNKNOWN;
                point.m_dCurveParameter = -1.0;
                aUVs[0] = point.m_vUVCurvePV[0, 0];
                aUVs[1] = point.m_vUVCurvePV[1, 0];
                if (iPoint > 0)
                {
                    pLastPoint = null;
                }
                // The looser tangent-zeroing thresholds apply only while the input points are
                // evaluated, and are switched back off before tracing.
                SetLoosePointDerivative(true);
                IwTArray<IwTsectPnt> aSplitPoints = new IwTArray<IwTsectPnt>(4);
                if (evaluateIntersectionPoint(aUVs, point, pLastPoint, null, aSplitPoints))
                {
                    IwAssert.Fails();
                }
                SetLoosePointDerivative(false);
                if (aSplitPoints.Size != 0)
                {
                    IwAssert.Message("Given intersection point produced extra tangent points.");
                }
                // m_pStartPoint is set only for undirected or single-point calls. A directed open
                // curve must therefore not close when it comes back near its first point.
                if (iPoint == 0)
                {
                    IwTsectPnt startPoint = point;
                    appendStartPoint(startPoint);
                    point.m_dCurveParameter = 0.0;
                    if (!pOptStartDirection.HasValue || crTsectPoints.Size <= 1)
                    {
                        m_pStartPoint = startPoint;
                    }
                }
                else if (iPoint == crTsectPoints.Size - 1 && pOptStartDirection.HasValue && !bExtendAfterEnd)
                {
                    m_pEndPoint = point;
                }
                else
                {
                    appendThroughPoint(point);
                }
            }
            // The only seed appended by the loop is the first input point, so this pops it back
            // off for tracing.
            IwTsectPnt firstPoint = m_vStartPoints.LastNodeInList;
            IwAssert.NotNull(firstPoint);
            m_vStartPoints.RemoveLast();
            m_dCurveTraceDirection = 1.0;
            if (m_dExtensionDistance > 0.0 && bExtendAfterEnd && m_pEndPoint == null)
            {
                m_bDoingExtensionClipping = true;
            }
            // If the first point's tangent opposes the requested direction, it is flipped together
            // with both UV tangents, and the trace direction becomes -1 so that later points keep
            // the same orientation.
            if (pOptStartDirection.HasValue)
            {
                IwVector3d vDirection = pOptStartDirection.Value;
                if (vDirection.Dot(firstPoint.m_v3DCurvePV[1]) < -1E-12)
                {
                    vDirection.Unitize();
                    if (vDirection.Dot(firstPoint.m_v3DCurvePV[1]) < -1E-12)
                    {
                        firstPoint.m_v3DCurvePV[1] = -firstPoint.m_v3DCurvePV[1];
                        firstPoint.m_vUVCurvePV[0, 1] = -firstPoint.m_vUVCurvePV[0, 1];
                        firstPoint.m_vUVCurvePV[1, 1] = -firstPoint.m_vUVCurvePV[1, 1];
                        m_dCurveTraceDirection = -1.0;
                    }
                }
                // A first point lying on a domain edge has its UV tangent clipped, so that the
                // first step does not leave that domain.
                if (m_vUVDomain[0].IsPoint2dOnBoundary(firstPoint.m_vUVCurvePV[0, 0], 1E-11))
                {
                    clipTangentAtBoundary(m_vUVDomain[0], m_bIsPeriodicU[0], m_bIsPeriodicV[0], firstPoint.m_vUVCurvePV[0, 0], ref firstPoint.m_vUVCurvePV[0, 1], 1E-11);
                }
                if (m_vUVDomain[1].IsPoint2dOnBoundary(firstPoint.m_vUVCurvePV[1, 0], 1E-11))
                {
                    clipTangentAtBoundary(m_vUVDomain[1], m_bIsPeriodicU[1], m_bIsPeriodicV[1], firstPoint.m_vUVCurvePV[1, 0], ref firstPoint.m_vUVCurvePV[1, 1], 1E-11);
                }
                chkCurveForCrossing(firstPoint);
            }
            if (!Line_ptsOnSurfacesTrace(firstPoint, a3DCurves))
            {
                // To extend before the start, the points are reversed so the start is last, traced
                // in the opposite direction, and then reversed back. The extension thus ends up
                // ahead of the original start.
                if (bExtendBeforeStart && !m_bCurveIsClosed && m_vCurvePoints.LastNodeInList != null)
                {
                    if (m_dExtensionDistance > 0.0 && m_pEndPoint == null)
                    {
                        m_bDoingExtensionClipping = true;
                    }
                    reverseCurvePoints();
                    m_dCurveTraceDirection *= -1.0;
                    Line_ptsOnSurfacesTrace(firstPoint, a3DCurves);
                    reverseCurvePoints();
                    m_dCurveTraceDirection *= -1.0;
                }
                CleanupUp(a3DCurves, aUV1Curves, aUV2Curves, aCurveTypes, aDeviations);
            }
            if (a3DCurves.Size == 1)
            {
                rp3DCurve = a3DCurves[0] as IwBSplineCurve;
            }
            if (aUV1Curves.Size == 1)
            {
                rpSurface1UVCurve = aUV1Curves[0] as IwBSplineCurve;
            }
            if (aUV2Curves.Size == 1)
            {
                rpSurface2UVCurve = aUV2Curves[0] as IwBSplineCurve;
            }
            if (aDeviations.Size == 1)
            {
                rdDeviation = aDeviations[0];
            }
            if (aCurveTypes.Size == 1)
            {
                reCurveType = aCurveTypes[0];
            }
            // A seam-crossing curve has no UV curves to evaluate for a continuation, so the call
            // stops here.
            if (m_bCurveCrossedSeam)
            {
                return;
            }
            IwTsectPnt lastInputPoint = crTsectPoints.LastElement;
            int iPointCount = crTsectPoints.Size;
            // The last input point still has parameter -1, so the trace stopped short of it. A new
            // start is built from where the UV curves end, and only the remaining stretch to the
            // last point is traced, in one nested call.
            if (rp3DCurve != null && lastInputPoint.m_dCurveParameter < 0.0 && !bInsideMe)
            {
                IwTArray<IwTsectPnt> aRemainingPoints = new IwTArray<IwTsectPnt>(8);
                IwTsectPnt endPoint = crTsectPoints[iPointCount - 1];
                IwTsectPnt restartPoint = new IwTsectPnt();
                IwExtent1d curveInterval = rp3DCurve.NaturalInterval;
                IwVector3d vUV = default(IwVector3d);
                aUV1Curves[0].EvaluatePoint(curveInterval.Max, out vUV);
                restartPoint.m_vUVCurvePV[0, 0].x = vUV.x;
                restartPoint.m_vUVCurvePV[0, 0].y = vUV.y;
                aUV2Curves[0].EvaluatePoint(curveInterval.Max, out vUV);
                restartPoint.m_vUVCurvePV[1, 0].x = vUV.x;
                restartPoint.m_vUVCurvePV[1, 0].y = vUV.y;
                aRemainingPoints.Add(restartPoint);
                aRemainingPoints.Add(endPoint);
                // The nested call reuses these lists, so they are emptied first. Resetting
                // bInsideMe in finally keeps the static flag from staying set if the nested call
                // throws.
                m_vCurvePoints.Init();
                m_vStartPoints.Init();
                m_vThroughPoints.Init();
                bInsideMe = true;
                IwBSplineCurve pRest3DCurve, pRestUV1Curve, pRestUV2Curve;
                try
                {
                    DoPointIntersection(aRemainingPoints, bExtendBeforeStart, bExtendAfterEnd, pOptStartDirection, pdOpt3DApproximationTol, pdOptAngleTolRadians, out pRest3DCurve, out pRestUV1Curve, out pRestUV2Curve, out IwTsectCurveType _, out double _);
                }
                finally
                {
                    bInsideMe = false;
                }
                if (pRest3DCurve != null)
                {
                    // A continuation that crossed a seam has no matching UV curves, so all three
                    // outputs are discarded.
                    if (m_bCurveCrossedSeam)
                    {
                        rpSurface2UVCurve = null;
                        rpSurface1UVCurve = null;
                        rp3DCurve = null;
                        IwAssert.Fails();
                    }
                    IwVector3d vCurveEnd = default(IwVector3d);
                    IwVector3d vRestStart = default(IwVector3d);
                    rp3DCurve.EvaluatePoint(curveInterval.Max, out vCurveEnd);
                    IwExtent1d restInterval = pRest3DCurve.NaturalInterval;
                    pRest3DCurve.EvaluatePoint(restInterval.Min, out vRestStart);
                    // The continuation is appended to all three curves only when its start lies
                    // within tolerance of the first curve's end.
                    if (vCurveEnd.DistanceBetween(vRestStart) < m_d3DApproximationTol)
                    {
                        rp3DCurve.JoinWith(1, pRest3DCurve, 0, false);
                        rpSurface1UVCurve.JoinWith(1, pRestUV1Curve, 0, false);
                        rpSurface2UVCurve.JoinWith(1, pRestUV2Curve, 0, false);
                    }
                }
            }
        }

        /// <summary>
        /// Seeds m_vStartPoints by intersecting each enabled surface's four iso-boundary curves
        /// with the other surface. It also records whole boundary stretches that lie on the other
        /// surface as ready-made curves. Isolated hits become start points. Hits on the other
        /// surface's domain edge are held back and queued after all the others.
        /// </summary>
        internal void intersect2SurfaceUVBoundaryCurves(IwExtent3d vMaxBoundingBox, IwTArray<IwCurve> p3DCurves, IwTArray<IwCurve> pS1UVCurves, IwTArray<IwCurve> pS2UVCurves, IwTArray<IwTsectCurveType> pCurveTypes, IwTArray<double> aDeviations)
        {
            IwSurfaceCacheRef[] aCacheRefs = new IwSurfaceCacheRef[2];
            aCacheRefs[0] = IwSurface.GetSurfaceCacheRef(m_cpSurface[0]);
            IwAssert.NotNull(aCacheRefs[0]);
            aCacheRefs[1] = IwSurface.GetSurfaceCacheRef(m_cpSurface[1]);
            IwAssert.NotNull(aCacheRefs[1]);
            // Boundary-curve processing is forced on for both caches during the search, and the
            // finally block restores the caller's settings.
            bool processBoundaryCurvesFlag = aCacheRefs[0].ProcessBoundaryCurvesFlag;
            aCacheRefs[0].ProcessBoundaryCurvesFlag = true;
            bool processBoundaryCurvesFlag2 = aCacheRefs[1].ProcessBoundaryCurvesFlag;
            aCacheRefs[1].ProcessBoundaryCurvesFlag = true;
            IwSolutionArray aSolutions = IwSolutionArray.RecycleSolution();
            try
            {
                IwTArray<IwCurve> aIsoCurves = new IwTArray<IwCurve>(4);
                IwTArray<IwCurve> aDroppedCurves = new IwTArray<IwCurve>();
                IwTArray<IwTsectPnt> aBoundaryPoints = new IwTArray<IwTsectPnt>(8);
                IwVector2d[] aUVs = new IwVector2d[2];
                IwExtent1d isoInterval = default(IwExtent1d);
                for (int iSurface = 0; iSurface <= 1; iSurface++)
                {
                    if (!m_bUseSurfaceEdges[iSurface])
                    {
                        continue;
                    }
                    int iOther = 1 - iSurface;
                    // Iso curves are approximated at a third of the tolerance. The four curves are
                    // indexed side*2 + direction: direction 0 runs in v at u = Min.x (side 0) or
                    // Max.x (side 1); direction 1 runs in u at v = Min.y or Max.y.
                    aCacheRefs[iSurface].GetIsoBoundaryCurves(m_vUVDomain[iSurface], m_d3DApproximationTol / 3.0, out bool _, aIsoCurves);
                    for (int iSide = 0; iSide <= 1; iSide++)
                    {
                        double dSide = iSide;
                        for (int iDirection = 0; iDirection <= 1; iDirection++)
                        {
                            IwCurve pIsoCurve = aIsoCurves[iSide * 2 + iDirection];
                            if (iDirection == 0)
                            {
                                isoInterval.SetMinMax(m_vUVDomain[iSurface].Min.y, m_vUVDomain[iSurface].Max.y);
                            }
                            else
                            {
                                isoInterval.SetMinMax(m_vUVDomain[iSurface].Min.x, m_vUVDomain[iSurface].Max.x);
                            }
                            IwAssert.NotNull(pIsoCurve);
                            // Edges that collapse to a point add nothing and are skipped.
                            if (pIsoCurve.IsDegenerate())
                            {
                                continue;
                            }
                            IwExtent3d isoBox = default(IwExtent3d);
                            pIsoCurve.CalculateBoundingBox(pIsoCurve.NaturalInterval, ref isoBox);
                            isoBox.ExpandAbsolute(m_d3DApproximationTol);
                            // The solutions are reset before the box test, so an edge outside the
                            // overlap region yields no stale solutions.
                            aSolutions.ReSet();
                            if (!isoBox.AreDisjoint(vMaxBoundingBox))
                            {
                                m_cpSurface[iOther].GlobalCurveIntersect(m_vUVDomain[iOther], pIsoCurve, isoInterval, m_d3DApproximationTol, aSolutions, false);
                            }
                            for (int iSolution = 0; iSolution < aSolutions.Size; iSolution++)
                            {
                                IwSolution solution = aSolutions[iSolution];
                                IwTsectPnt point = new IwTsectPnt();
                                point.m_ePointType = IwIntersectionPointType.IW_IP_UNKNOWN;
                                IwSrfParamType eSingularParam;
                                // For an isolated hit, m_vStart[0] is the iso-curve parameter and
                                // [1],[2] are the UV on the other surface. The fixed coordinate on
                                // this surface comes from the edge side.
                                if (solution.m_eSolutionType == IwSolutionType.SingleValue)
                                {
                                    if (iDirection == 0)
                                    {
                                        aUVs[iSurface].x = m_vUVDomain[iSurface].Evaluate(dSide, dSide).x;
                                        aUVs[iSurface].y = solution.m_vStart[0];
                                    }
                                    else
                                    {
                                        aUVs[iSurface].y = m_vUVDomain[iSurface].Evaluate(dSide, dSide).y;
                                        aUVs[iSurface].x = solution.m_vStart[0];
                                    }
                                    aUVs[iOther].x = solution.m_vStart[1];
                                    aUVs[iOther].y = solution.m_vStart[2];
                                    // A hit whose residual exceeds 1% of the tolerance is dropped
                                    // if it sits at the end of the edge. It is also dropped if the
                                    // edge tangent is perpendicular to the other surface's normal
                                    // (|dot| < 1e-6), meaning the edge only grazes the surface.
                                    if (solution.m_vStart.m_dSolutionValue > 0.01 * m_d3DApproximationTol)
                                    {
                                        if (isoInterval.IsValueOnBoundary(solution.m_vStart[0]))
                                        {
                                            continue;
                                        }
                                        IwVector3d vNormal;
                                        m_cpSurface[iOther].EvaluateNormal(aUVs[iOther], true, true, out vNormal);
                                        IwVector3d[] aIsoPV = new IwVector3d[2];
                                        pIsoCurve.Evaluate(solution.m_vStart[0], 1, true, aIsoPV);
                                        vNormal.Unitize();
                                        aIsoPV[1].Unitize();
                                        if (Math.Abs(vNormal.Dot(aIsoPV[1])) < 1E-06)
                                        {
                                            continue;
                                        }
                                    }
                                    // Hits at a singular point of either surface are skipped here.
                                    if (m_cpSurface[iSurface].IsSingularity(aUVs[iSurface], out eSingularParam) || m_cpSurface[iOther].IsSingularity(aUVs[iOther], out eSingularParam))
                                    {
                                        continue;
                                    }
                                    IwTArray<IwTsectPnt> aSplitPoints = new IwTArray<IwTsectPnt>(4);
                                    // A true return means evaluation threw, so the hit is skipped.
                                    if (evaluateIntersectionPoint(aUVs, point, null, null, aSplitPoints))
                                    {
                                        continue;
                                    }
                                    // The point is checked together with any split points. Points
                                    // already on a recorded curve are ignored, and the others take
                                    // the solution residual as their deviation.
                                    aSplitPoints.Add(point);
                                    foreach (IwTsectPnt newPoint in aSplitPoints)
                                    {
                                        if (!IsPointOnCurve(newPoint.m_v3DCurvePV[0], p3DCurves))
                                        {
                                            newPoint.m_dDeviation = solution.m_vStart.m_dSolutionValue;
                                            if (m_vUVDomain[iOther].IsPoint2dOnBoundary(aUVs[iOther], 1E-10))
                                            {
                                                aBoundaryPoints.Add(newPoint);
                                            }
                                            else
                                            {
                                                appendStartPoint(newPoint);
                                            }
                                        }
                                    }
                                }
                                if (solution.m_eSolutionType != IwSolutionType.RangeOfValues)
                                {
                                    continue;
                                }
                                // A range hit means the edge lies on the other surface along a
                                // stretch. If the stretch is longer than 1% of the edge's
                                // interval, it is kept as a coincident boundary curve; otherwise
                                // it is reduced to one refined point.
                                double dRangeLength = solution.m_vEnd[0] - solution.m_vStart[0];
                                double dIsoLength = isoInterval.Max - isoInterval.Min;
                                if (dRangeLength > dIsoLength / 100.0)
                                {
                                    // Residuals are floored at 1e-12 before taking their ratio.
                                    // Ends that disagree by more than 100× are rejected: 1e-5
                                    // against 1e-8 gives 1000, so the stretch is skipped.
                                    if (solution.m_vEnd.m_dSolutionValue < 1E-12)
                                    {
                                        solution.m_vEnd.m_dSolutionValue = 1E-12;
                                    }
                                    if (solution.m_vStart.m_dSolutionValue < 1E-12)
                                    {
                                        solution.m_vStart.m_dSolutionValue = 1E-12;
                                    }
                                    double dRatio = solution.m_vStart.m_dSolutionValue / solution.m_vEnd.m_dSolutionValue;
                                    if (dRatio > 100.0 || dRatio < 0.01)
                                    {
                                        continue;
                                    }
                                    // If the middle of the stretch already lies on a recorded
                                    // curve, the stretch is a duplicate.
                                    double dMidParameter = (solution.m_vStart[0] + solution.m_vEnd[0]) / 2.0;
                                    IwVector3d vMidPoint = default(IwVector3d);
                                    pIsoCurve.EvaluatePoint(dMidParameter, out vMidPoint);
                                    if (IsPointOnCurve(vMidPoint, p3DCurves))
                                    {
                                        continue;
                                    }
                                    // The edge copy, trimmed to the stretch, becomes the 3D curve.
                                    // Every later failure removes it again, which keeps the 3D,
                                    // UV, deviation and type arrays the same length.
                                    pIsoCurve.Copy(out IwCurve pCurveCopy);
                                    IwAssert.NotNull(pCurveCopy);
                                    IwExtent1d trimInterval = new IwExtent1d(solution.m_vStart[0], solution.m_vEnd[0]);
                                    pCurveCopy.Trim(ref trimInterval);
                                    p3DCurves.Add(pCurveCopy);
                                    double dUnused;
                                    // Dropping onto surface 1 gives its UV curve. With two pieces,
                                    // the piece at index iSide is taken; with none, the 3D curve
                                    // is rolled back. A UV curve with a shorter interval trims the
                                    // 3D copy to match.
                                    m_cpSurface[0].DropAndTrimCurve(m_vUVDomain[0], pCurveCopy, pCurveCopy.NaturalInterval, m_d3DApproximationTol, out double dDist3DToCurve1UV, out dUnused, aDroppedCurves, false, false);
                                    if (aDroppedCurves.Size == 2)
                                    {
                                        pS1UVCurves.Add(aDroppedCurves[iSide]);
                                    }
                                    else if (aDroppedCurves.Size == 1)
                                    {
                                        pS1UVCurves.Add(aDroppedCurves[0]);
                                    }
                                    else
                                    {
                                        p3DCurves.RemoveLast();
                                        continue;
                                    }
                                    IwExtent1d uvInterval1 = pS1UVCurves.LastElement.NaturalInterval;
                                    if (!trimInterval.IsContainedBy(uvInterval1))
                                    {
                                        trimInterval = uvInterval1;
                                        pCurveCopy.Trim(ref trimInterval);
                                    }
                                    // Surface 2 is handled the same way. Trimming to a shorter
                                    // surface-2 interval trims the surface-1 UV curve as well, so
                                    // all three curves keep a common interval.
                                    m_cpSurface[1].DropAndTrimCurve(m_vUVDomain[1], pCurveCopy, pCurveCopy.NaturalInterval, m_d3DApproximationTol, out double dDist3DToCurve2UV, out dUnused, aDroppedCurves, false, false);
                                    if (aDroppedCurves.Size == 2)
                                    {
                                        pS2UVCurves.Add(aDroppedCurves[iSide]);
                                    }
                                    else if (aDroppedCurves.Size == 1)
                                    {
                                        pS2UVCurves.Add(aDroppedCurves[0]);
                                    }
                                    else
                                    {
                                        p3DCurves.RemoveLast();
                                        pS1UVCurves.RemoveLast();
                                        continue;
                                    }
                                    IwExtent1d uvInterval2 = pS2UVCurves.LastElement.NaturalInterval;
                                    if (!trimInterval.IsContainedBy(uvInterval2))
                                    {
                                        trimInterval = uvInterval2;
                                        pCurveCopy.Trim(ref trimInterval);
                                        pS1UVCurves.LastElement.Trim(ref trimInterval);
                                    }
                                    // If either drop distance exceeds the tolerance, all three new
                                    // curves are withdrawn. Otherwise the larger distance is
                                    // recorded as the deviation and the stretch is classified at
                                    // its midpoint.
                                    if (dDist3DToCurve1UV > m_d3DApproximationTol || dDist3DToCurve2UV > m_d3DApproximationTol)
                                    {
                                        pS1UVCurves.RemoveLast();
                                        pS2UVCurves.RemoveLast();
                                        p3DCurves.RemoveLast();
                                    }
                                    else
                                    {
                                        aDeviations.Add(Math.Max(dDist3DToCurve1UV, dDist3DToCurve2UV));
                                        // A coincident result clears m_bCheckForInteriorCurves.
                                        IwTsectCurveType eCurveType = checkCurvesAreTangent(m_cpSurface[0], m_cpSurface[1], pS1UVCurves.LastElement, pS2UVCurves.LastElement);
                                        if (eCurveType == IwTsectCurveType.Coincident)
                                        {
                                            m_bCheckForInteriorCurves = false;
                                        }
                                        pCurveTypes.Add(eCurveType);
                                    }
                                }
                                else
                                {
                                    // The guesses come from the start of the range. When the end
                                    // has the smaller residual and the start's UV is not on the
                                    // other surface's edge, the end replaces the start as the
                                    // fallback solution that refinement must beat.
                                    IwSolution refinedSolution = default(IwSolution);
                                    double dGuess = solution.m_vStart[0];
                                    IwVector2d vUVGuess = new IwVector2d(solution.m_vStart[1], solution.m_vStart[2]);
                                    IwExtent1d searchInterval = new IwExtent1d(solution.m_vStart[0], solution.m_vEnd[0]);
                                    searchInterval.ExpandAbsolute(dIsoLength * 1E-06);
                                    searchInterval.Intersect(pIsoCurve.NaturalInterval, ref searchInterval);
                                    if (solution.m_vStart.m_dSolutionValue > solution.m_vEnd.m_dSolutionValue && !m_vUVDomain[iOther].IsPoint2dOnBoundary(vUVGuess, 1E-10))
                                    {
                                        solution.m_vStart = solution.m_vEnd;
                                    }
                                    bool bStatus;
                                    // The search interval is the range grown by 1e-6 of the edge's
                                    // length and clipped to the curve. The refined solution is
                                    // kept only if its residual is lower.
                                    m_cpSurface[iOther].LocalCurveSolve(m_vUVDomain[iOther], pIsoCurve, searchInterval, IwSolverOperationType.Normalize, m_d3DApproximationTol, null, null, vUVGuess, dGuess, out bStatus, ref refinedSolution);
                                    if (bStatus && refinedSolution.m_vStart.m_dSolutionValue < solution.m_vStart.m_dSolutionValue)
                                    {
                                        solution = refinedSolution;
                                    }
                                    if (iDirection == 0)
                                    {
                                        aUVs[iSurface].x = m_vUVDomain[iSurface].Evaluate(dSide, dSide).x;
                                        aUVs[iSurface].y = solution.m_vStart[0];
                                    }
                                    else
                                    {
                                        aUVs[iSurface].y = m_vUVDomain[iSurface].Evaluate(dSide, dSide).y;
                                        aUVs[iSurface].x = solution.m_vStart[0];
                                    }
                                    aUVs[iOther].x = solution.m_vStart[1];
                                    aUVs[iOther].y = solution.m_vStart[2];
                                    if (!m_cpSurface[0].IsSingularity(aUVs[0], out eSingularParam) && !m_cpSurface[1].IsSingularity(aUVs[1], out eSingularParam))
                                    {
                                        IwTArray<IwTsectPnt> aSplitPoints = new IwTArray<IwTsectPnt>(4);
                                        if (!evaluateIntersectionPoint(aUVs, point, null, null, aSplitPoints))
                                        {
                                            aSplitPoints.Add(point);
                                            foreach (IwTsectPnt newPoint in aSplitPoints)
                                            {
                                                if (!IsPointOnCurve(newPoint.m_v3DCurvePV[0], p3DCurves))
                                                {
                                                    newPoint.m_dDeviation = solution.m_vStart.m_dSolutionValue;
                                                    if (m_vUVDomain[iOther].IsPoint2dOnBoundary(aUVs[iOther], 1E-10))
                                                    {
                                                        aBoundaryPoints.Add(newPoint);
                                                    }
                                                    else
                                                    {
                                                        appendStartPoint(newPoint);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // Queued last, these edge-on-edge points go to the tail when they are crossings,
                // and DoIntersection pops the tail first.
                for (int iPoint = 0; iPoint < aBoundaryPoints.Size; iPoint++)
                {
                    appendStartPoint(aBoundaryPoints[iPoint]);
                }
            }
            finally
            {
                aCacheRefs[0].ProcessBoundaryCurvesFlag = processBoundaryCurvesFlag;
                aCacheRefs[1].ProcessBoundaryCurvesFlag = processBoundaryCurvesFlag2;
                IwSolutionArray.RecycleSolution(aSolutions);
            }
        }

        /// <summary>
        /// Quick test on bounding planes, used only when both surfaces are B-spline surfaces; any
        /// other pair returns Unknown. It walks the 4 × 4 pairs of patch-boundary bounding planes
        /// and stops at the first pair that decides the case. When no pair decides, the result is
        /// Unknown.
        /// </summary>
        internal void attemptToSplitSurfaceCoincidence(IwPatchBoundaryBoundingPlanes pSurface1PatchBoundingPlanes, IwPatchBoundaryBoundingPlanes pSurface2PatchBoundingPlanes, IwTArray<IwCurve> pCurves, IwTArray<IwTsectCurveType> pCurveTypes, IwTArray<double> pDeviations, out IwBoundaryPlaneTestResult eDisjointResult)
        {
            double dTolerance = 0.0001;
            IwSurface pSurface1 = m_cpSurface[0];
            IwSurface pSurface2 = m_cpSurface[1];
            IwBSplineSurface pBSplineSurface1 = pSurface1 as IwBSplineSurface;
            IwBSplineSurface pBSplineSurface2 = pSurface2 as IwBSplineSurface;
            if (pBSplineSurface1 == null || pBSplineSurface2 == null)
            {
                eDisjointResult = IwBoundaryPlaneTestResult.Unknown;
                return;
            }
            IwSolutionArray aSolutions = IwSolutionArray.RecycleSolution();
            try
            {
                for (int i = 0; i < 4; i++)
                {
                    for (int j = 0; j < 4; j++)
                    {
                        bool bPlane1 = false;
                        bool bPlane2 = false;
                        bool bFlag1 = false;
                        bool bFlag2 = false;
                        IwVector3d vBase1 = default(IwVector3d);
                        IwVector3d vBase2 = default(IwVector3d);
                        IwVector3d vNormal1 = default(IwVector3d);
                        IwVector3d vNormal2 = default(IwVector3d);
                        double dHalfThickness1 = 0.0;
                        double dHalfThickness2 = 0.0;
                        pSurface1PatchBoundingPlanes.GetNthBoundingPlane(i, bPlane1, bFlag1, vBase1, vNormal1, dHalfThickness1);
                        pSurface2PatchBoundingPlanes.GetNthBoundingPlane(j, bPlane2, bFlag2, vBase2, vNormal2, dHalfThickness2);
                        // A pair qualifies when both planes are reported and their normals are
                        // opposite within 1e-12. The separation is the offset of surface 1's plane
                        // base along surface 2's normal.
                        if (bPlane1 && bPlane2 && !(vNormal1.Dot(vNormal2) > -0.999999999999))
                        {
                            double dSeparation = vNormal2.Dot(vBase1 - vBase2);
                            // A separation larger than the two half-thicknesses combined means the
                            // surfaces cannot touch: Disjoint.
                            if (dSeparation > dHalfThickness1 + dHalfThickness2)
                            {
                                eDisjointResult = IwBoundaryPlaneTestResult.Disjoint;
                                return;
                            }
                            // Within 1e-4 the planes coincide. The two boundary curves are then
                            // intersected, the result is Graze, and each hit becomes a curve typed
                            // Crossing. A point becomes a degenerate cubic; a stretch longer than
                            // 1e-12 becomes a trimmed copy of boundary 1.
                            if (!(Math.Abs(dSeparation) > dTolerance))
                            {
                                pSurface1PatchBoundingPlanes.CreateBoundaryCurveForIndex(i, out IwCurve pBoundary1);
                                pSurface2PatchBoundingPlanes.CreateBoundaryCurveForIndex(j, out IwCurve pBoundary2);
                                pBoundary1.GlobalCurveIntersect(pBoundary1.NaturalInterval, pBoundary2, pBoundary2.NaturalInterval, dTolerance, aSolutions);
                                int iSolutionCount = aSolutions.Size;
                                eDisjointResult = IwBoundaryPlaneTestResult.Graze;
                                if (iSolutionCount == 0)
                                {
                                    return;
                                }
                                for (int k = 0; k < aSolutions.Size; k++)
                                {
                                    IwSolution solution = aSolutions[k];
                                    if (solution.m_eSolutionType == IwSolutionType.SingleValue)
                                    {
                                        IwVector3d vPoint = default(IwVector3d);
                                        pBoundary1.EvaluatePoint(aSolutions[k].m_vStart[0], out vPoint);
                                        IwBSplineCurve pPointCurve;
                                        IwBSplineCurve.CreateDegenerateCurve(3, vPoint, out pPointCurve);
                                        IwAssert.NotNull(pPointCurve);
                                        pCurves.Add(pPointCurve);
                                        pCurveTypes.Add(IwTsectCurveType.Crossing);
                                        pDeviations.Add(aSolutions[k].m_vStart.m_dSolutionValue);
                                    }
                                    else
                                    {
                                        double dStart = aSolutions[k].m_vStart[0];
                                        double dEnd = aSolutions[k].m_vEnd[0];
                                        IwExtent1d overlapInterval = new IwExtent1d(dStart, dEnd);
                                        if (overlapInterval.Length > 1E-12)
                                        {
                                            pBoundary1.Copy(out IwCurve pCurveCopy);
                                            IwAssert.NotNull(pBoundary1);
                                            pCurveCopy.Trim(ref overlapInterval);
                                            pCurves.Add(pCurveCopy);
                                            pCurveTypes.Add(IwTsectCurveType.Crossing);
                                            pDeviations.Add(Math.Max(aSolutions[k].m_vStart.m_dSolutionValue, aSolutions[k].m_vEnd.m_dSolutionValue));
                                        }
                                    }
                                }
                                return;
                            }
                        }
                    }
                }
                eDisjointResult = IwBoundaryPlaneTestResult.Unknown;
            }
            finally
            {
                IwSolutionArray.RecycleSolution(aSolutions);
            }
        }

        /// <summary>
        /// Looks at every pair of UV-domain corners, one from each surface, that lie inside the
        /// given UV boxes and coincide in 3D. At such a pair it tests whether surface 2's edges
        /// point outside the sector spanned by surface 1's edges. The result is true only if at
        /// least one pair points outside and no pair points inside or is degenerate.
        /// </summary>
        internal void checkForDegenerateShrunkenCrossingSurfaceSurface(IwExtent3d crExtent3D, IwExtent2d crExtent2D1, IwExtent2d crExtent2D2, out bool bOverlaped)
        {
            bOverlaped = false;
            double dTolerance = m_d3DApproximationTol;
            for (int i = 0; i < 2; i++)
            {
                for (int j = 0; j < 2; j++)
                {
                    // Corner (i, j) is the domain Min for 0 and Max for 1 along each axis, as
                    // given by Evaluate with fractions 0 or 1.
                    IwVector2d vCorner1 = m_vUVDomain[0].Evaluate(i * 1.0, j * 1.0);
                    if (!crExtent2D1.ContainsPoint2d(vCorner1))
                    {
                        continue;
                    }
                    for (int k = 0; k < 2; k++)
                    {
                        for (int l = 0; l < 2; l++)
                        {
                            IwVector2d vCorner2 = m_vUVDomain[1].Evaluate(k * 1.0, l * 1.0);
                            if (!crExtent2D2.ContainsPoint2d(vCorner2))
                            {
                                continue;
                            }
                            IwVector3d vDerivU1 = default(IwVector3d);
                            IwVector3d vDerivV1 = default(IwVector3d);
                            IwVector3d vDerivU2 = default(IwVector3d);
                            IwVector3d vDerivV2 = default(IwVector3d);
                            IwVector3d vPoint1 = default(IwVector3d);
                            IwVector3d vPoint2 = default(IwVector3d);
                            m_cpSurface[0].Evaluate1stDerivatives(vCorner1, true, true, out vPoint1, out vDerivU1, out vDerivV1);
                            m_cpSurface[1].Evaluate1stDerivatives(vCorner2, true, true, out vPoint2, out vDerivU2, out vDerivV2);
                            // At a Max corner the derivative is negated, so every edge direction
                            // points into its domain.
                            if (i == 1)
                            {
                                vDerivU1 = -vDerivU1;
                            }
                            if (j == 1)
                            {
                                vDerivV1 = -vDerivV1;
                            }
                            if (k == 1)
                            {
                                vDerivU2 = -vDerivU2;
                            }
                            if (l == 1)
                            {
                                vDerivV2 = -vDerivV2;
                            }
                            if (vPoint1.DistanceBetween(vPoint2) >= dTolerance)
                            {
                                continue;
                            }
                            // Corners where any derivative nearly vanishes, or where the
                            // derivatives are parallel, give no usable tangent plane and are
                            // skipped.
                            if (vDerivU1.LengthSquared() < 1E-12 || vDerivV1.LengthSquared() < 1E-12 || vDerivU2.LengthSquared() < 1E-12 || vDerivV2.LengthSquared() < 1E-12)
                            {
                                continue;
                            }
                            vDerivU1.Unitize();
                            vDerivV1.Unitize();
                            vDerivU2.Unitize();
                            vDerivV2.Unitize();
                            // The vector product of the u and v directions gives surface 1's
                            // normal; vInPlane is passed as the third argument of the sector test.
                            IwVector3d vNormal = vDerivU1 * vDerivV1;
                            if (vNormal.LengthSquared() < 1E-12)
                            {
                                continue;
                            }
                            IwVector3d vInPlane = vNormal * vDerivU1;
                            // (n × d) × n projects each of surface 2's edge directions onto
                            // surface 1's tangent plane.
                            IwVector3d vProjectedU2 = vNormal * vDerivU2 * vNormal;
                            IwVector3d vProjectedV2 = vNormal * vDerivV2 * vNormal;
                            bool bUInside = false;
                            bool bVInside = false;
                            // If both projections vanish, surface 2 is perpendicular there, and
                            // the result is false immediately.
                            if (vProjectedU2.LengthSquared() < 1E-24 && vProjectedV2.LengthSquared() < 1E-24)
                            {
                                bOverlaped = false;
                                return;
                            }
                            if (vProjectedU2.LengthSquared() > 1E-24)
                            {
                                bUInside = vProjectedU2.IsInsideSector(vDerivU1, vInPlane, vDerivV1);
                            }
                            if (vProjectedV2.LengthSquared() > 1E-24)
                            {
                                bVInside = vProjectedV2.IsInsideSector(vDerivU1, vInPlane, vDerivV1);
                            }
                            // When neither projected edge lies inside surface 1's corner sector,
                            // this pair points outside. Checking continues, because a later pair
                            // can still make the result false.
                            if (!bUInside && !bVInside)
                            {
                                bOverlaped = true;
                                continue;
                            }
                            bOverlaped = false;
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reverses m_vCurvePoints in place. It negates every 3D and UV tangent and renumbers the
        /// parameters so the new first point is 0 while each step length is kept. Parameters 0, 2,
        /// 5 become 0, 3, 5 in reversed order.
        /// </summary>
        internal void reverseCurvePoints()
        {
            IwAssert.NotNull(m_vCurvePoints.LastNodeInList);
            IwTArray<IwTsectPnt> aPoints = new IwTArray<IwTsectPnt>(400);
            m_vCurvePoints.GetAllNodes(aPoints);
            m_vCurvePoints.Init();
            double dParameter = 0.0;
            for (int iPoint = aPoints.Size; iPoint > 0; iPoint--)
            {
                IwTsectPnt point = aPoints[iPoint - 1];
                point.m_v3DCurvePV[1] = -point.m_v3DCurvePV[1];
                point.m_vUVCurvePV[0, 1] = -point.m_vUVCurvePV[0, 1];
                point.m_vUVCurvePV[1, 1] = -point.m_vUVCurvePV[1, 1];
                // Each point's new parameter is the running sum of the steps that followed it in
                // the old order.
                double dStep = 0.0;
                if (iPoint > 1)
                {
                    dStep = point.m_dCurveParameter - aPoints[iPoint - 2].m_dCurveParameter;
                }
                point.m_dCurveParameter = dParameter;
                dParameter += dStep;
                m_vCurvePoints.Append(point);
            }
            // m_dLastThroughParmeter becomes the total length, which is the parameter of the new
            // last point.
            IwTsectPnt lastPoint = m_vCurvePoints.LastNodeInList;
            if (lastPoint != null)
            {
                m_dLastThroughParmeter = lastPoint.m_dCurveParameter;
            }
        }

        /// <summary>
        /// Marches from the last point of m_vCurvePoints, or from crCrossPoint when the list is
        /// empty, until a step fails or checkThroughPoint ends the curve. Each step is grown after
        /// easy steps and divided by 1.5 after failures. It returns true only when an exception
        /// escaped the loop; every other exit returns false.
        /// </summary>
        internal bool Line_ptsOnSurfacesTrace(IwTsectPnt crCrossPoint, IwTArray<IwCurve> pCurves)
        {
            try
            {
                // UV tolerances scale with the size of the domain coordinates. For the domain
                // [0,10]², this is 1e-12 × (1 + 0 + 10) = 1.1e-11.
                double dUVTol1 = 1E-12 * (1.0 + m_vUVDomain[0].Min.MaxDimension + m_vUVDomain[0].Max.MaxDimension);
                double dUVTol2 = 1E-12 * (1.0 + m_vUVDomain[1].Min.MaxDimension + m_vUVDomain[1].Max.MaxDimension);
                bool bFirstTrace = false;
                if (m_vCurvePoints.LastNodeInList == null)
                {
                    bFirstTrace = true;
                    // A tangent or coincidence seed is not marched. It is recorded as a one-point
                    // closed curve unless it already lies on a recorded curve, and CleanupUp then
                    // turns a tangent point into a Touching curve.
                    if (crCrossPoint.m_ePointType == IwIntersectionPointType.IW_IP_TANGENT_POINT || crCrossPoint.m_ePointType == IwIntersectionPointType.IW_IP_COINCIDENCE)
                    {
                        if (!IsPointOnCurve(crCrossPoint.m_v3DCurvePV[0], pCurves))
                        {
                            crCrossPoint.m_dCurveParameter = 0.0;
                            crCrossPoint.m_dDeviation = 0.0;
                            m_vCurvePoints.Append(crCrossPoint);
                            m_bCurveIsClosed = true;
                        }
                        return false;
                    }
                    crCrossPoint.m_dCurveParameter = 0.0;
                    crCrossPoint.m_dDeviation = 0.0;
                    m_vCurvePoints.Append(crCrossPoint);
                    // If a 1e-5 step along either UV tangent would leave a non-periodic domain,
                    // the direction is flipped and the single point is reversed, so that marching
                    // heads into both domains.
                    bool bLeavesDomain = false;
                    IwVector2d vStep1 = crCrossPoint.m_vUVCurvePV[0, 0] + 9.9999999999999991E-06 * crCrossPoint.m_vUVCurvePV[0, 1];
                    if (!m_bIsPeriodicU[0] && (vStep1.x + dUVTol1 < m_vUVDomain[0].Min.x || vStep1.x - dUVTol1 > m_vUVDomain[0].Max.x))
                    {
                        bLeavesDomain = true;
                    }
                    else if (!m_bIsPeriodicV[0] && (vStep1.y + dUVTol1 < m_vUVDomain[0].Min.y || vStep1.y - dUVTol1 > m_vUVDomain[0].Max.y))
                    {
                        bLeavesDomain = true;
                    }
                    else
                    {
                        IwVector2d vStep2 = crCrossPoint.m_vUVCurvePV[1, 0] + 9.9999999999999991E-06 * crCrossPoint.m_vUVCurvePV[1, 1];
                        if (!m_bIsPeriodicU[1] && (vStep2.x + dUVTol2 < m_vUVDomain[1].Min.x || vStep2.x - dUVTol2 > m_vUVDomain[1].Max.x))
                        {
                            bLeavesDomain = true;
                        }
                        else if (!m_bIsPeriodicV[1] && (vStep2.y + dUVTol2 < m_vUVDomain[1].Min.y || vStep2.y - dUVTol2 > m_vUVDomain[1].Max.y))
                        {
                            bLeavesDomain = true;
                        }
                    }
                    if (bLeavesDomain)
                    {
                        m_dCurveTraceDirection *= -1.0;
                        reverseCurvePoints();
                    }
                }
                // The closure flag is reset for this trace; checkThroughPoint sets it again if the
                // trace comes back to m_pStartPoint.
                m_bCurveIsClosed = false;
                int iCount = 0;
                double dStepLength = 0.0;
                bool bDone = false;
                double dDeviation = 0.0;
                bool bReachedBoundary;
                while (!bDone)
                {
                    IwTsectPnt lastPoint = m_vCurvePoints.LastNodeInList;
                    // The first step is 100 times the tolerance, and later steps start from the
                    // last step length used.
                    computeStepLength(lastPoint, dStepLength, out dStepLength);
                    IwTsectPnt newPoint = new IwTsectPnt();
                    newPoint.m_ePointType = IwIntersectionPointType.IW_IP_UNKNOWN;
                    bool bSuccess;
                    double dAngle;
                    bool bClipped;
                    if (computeAnotherTracePoint(lastPoint, dStepLength, newPoint, out bSuccess, out dDeviation, out dAngle, out bClipped, out bReachedBoundary))
                    {
                        bSuccess = false;
                    }
                    // At a singular point, a turn of more than 2 radians means the step went
                    // backwards. The direction is flipped once, only while it is still positive,
                    // and the step is retried.
                    if (dAngle > 2.0 && lastPoint.m_ePointType == IwIntersectionPointType.IW_IP_SINGULARITY && m_dCurveTraceDirection > 0.0)
                    {
                        m_dCurveTraceDirection *= -1.0;
                        if (computeAnotherTracePoint(lastPoint, dStepLength, newPoint, out bSuccess, out dDeviation, out dAngle, out bClipped, out bReachedBoundary))
                        {
                            bSuccess = false;
                        }
                    }
                    // The boundary was reached with a step under 100 times the tolerance, which
                    // ends the trace.
                    if (bReachedBoundary && dStepLength < m_d3DApproximationTol * 100.0)
                    {
                        break;
                    }
                    if (bSuccess)
                    {
                        if (!m_vUVDomain[0].ContainsPoint2d(newPoint.m_vUVCurvePV[0, 0], dUVTol1))
                        {
                            IwAssert.Fails();
                        }
                        if (!m_vUVDomain[1].ContainsPoint2d(newPoint.m_vUVCurvePV[1, 0], dUVTol2))
                        {
                            IwAssert.Fails();
                        }
                    }
                    bool bReduced = false;
                    // Each failure divides the step by 1.5: 0.1, then about 0.067, then 0.044. The
                    // trace stops once the step falls below 1e-10.
                    while (!bSuccess)
                    {
                        dStepLength /= 1.5;
                        if (dStepLength < 1E-10)
                        {
                            break;
                        }
                        bReduced = true;
                        if (computeAnotherTracePoint(lastPoint, dStepLength, newPoint, out bSuccess, out dDeviation, out dAngle, out bClipped, out bReachedBoundary))
                        {
                            bSuccess = false;
                        }
                        if (bSuccess)
                        {
                            if (!m_vUVDomain[0].ContainsPoint2d(newPoint.m_vUVCurvePV[0, 0], dUVTol1))
                            {
                                IwAssert.Fails();
                            }
                            if (!m_vUVDomain[1].ContainsPoint2d(newPoint.m_vUVCurvePV[1, 0], dUVTol2))
                            {
                                IwAssert.Fails();
                            }
                        }
                    }
                    if (!bSuccess)
                    {
                        break;
                    }
                    bool bThroughChecked = false;
                    // After an easy step (not clipped or reduced, deviation under tol/8, turn
                    // under a quarter of the angle tolerance), the step is multiplied by 1.5
                    // repeatedly until a try fails, is clipped, or is trimmed by a through point.
                    if (!bClipped && !bReduced && dDeviation < m_d3DApproximationTol / 8.0 && dAngle < m_dAngleTolRadians / 4.0 && !bClipped)
                    {
                        double dLastParameter = newPoint.m_dCurveParameter;
                        while (bSuccess && !bClipped && !m_bClippedByThroughPoint)
                        {
                            dStepLength *= 1.5;
                            if (computeAnotherTracePoint(lastPoint, dStepLength, newPoint, out bSuccess, out dDeviation, out dAngle, out bClipped, out bReachedBoundary))
                            {
                                bSuccess = false;
                                break;
                            }
                            if (bSuccess)
                            {
                                if (!m_vUVDomain[0].ContainsPoint2d(newPoint.m_vUVCurvePV[0, 0], dUVTol1))
                                {
                                    IwAssert.Fails();
                                }
                                if (!m_vUVDomain[1].ContainsPoint2d(newPoint.m_vUVCurvePV[1, 0], dUVTol2))
                                {
                                    IwAssert.Fails();
                                }
                                // A grown step must move the parameter forward by more than 1e-12;
                                // otherwise growth stops.
                                if (newPoint.m_dCurveParameter <= dLastParameter + 1E-12)
                                {
                                    bSuccess = false;
                                    break;
                                }
                                dLastParameter = newPoint.m_dCurveParameter;
                                checkThroughPoint(newPoint, out bDone);
                                bThroughChecked = true;
                                // If checkThroughPoint moved the point (its parameter changed)
                                // without ending the curve, growth stops and the trimmed point is
                                // kept. If the curve ended, the point is appended and the trace
                                // returns.
                                if (bDone || newPoint.m_dCurveParameter != dLastParameter)
                                {
                                    if (!bDone)
                                    {
                                        break;
                                    }
                                    appendCurvePoint(newPoint);
                                    return false;
                                }
                            }
                        }
                        // After a failed growth, the step is divided once by 1.5 and recomputed,
                        // so that the last workable size is used again.
                        if (!bSuccess)
                        {
                            dStepLength /= 1.5;
                            computeAnotherTracePoint(lastPoint, dStepLength, newPoint, out bSuccess, out dDeviation, out dAngle, out bClipped, out bReachedBoundary);
                            if (bSuccess)
                            {
                                if (!m_vUVDomain[0].ContainsPoint2d(newPoint.m_vUVCurvePV[0, 0], dUVTol1))
                                {
                                    IwAssert.Fails();
                                }
                                if (!m_vUVDomain[1].ContainsPoint2d(newPoint.m_vUVCurvePV[1, 0], dUVTol2))
                                {
                                    IwAssert.Fails();
                                }
                            }
                        }
                    }
                    m_bClippedByThroughPoint = false;
                    // The trace ends when the step has collapsed, or when the new point moved less
                    // than 1e-10 × (1 + coordinate size) from the last one.
                    if (dStepLength < 1E-10)
                    {
                        bDone = true;
                    }
                    else
                    {
                        double dMoved = newPoint.m_v3DCurvePV[0].DistanceBetween(lastPoint.m_v3DCurvePV[0]);
                        double dMinimumMove = 1E-10 * (1.0 + lastPoint.m_v3DCurvePV[0].MaxDimension);
                        if (dMoved < dMinimumMove)
                        {
                            bDone = true;
                        }
                        else
                        {
                            // On the very first step of a fresh trace, landing on an existing
                            // curve means this trace repeats it. A clipped step counts as a repeat
                            // only if the Hermite midpoint of the step also lies on a curve.
                            if (bFirstTrace && iCount == 0 && newPoint.m_ePointType != IwIntersectionPointType.IW_IP_SINGULARITY && IsPointOnCurve(newPoint.m_v3DCurvePV[0], pCurves))
                            {
                                if (!bClipped)
                                {
                                    bDone = true;
                                }
                                else
                                {
                                    IwHermiteCurve segment = new IwHermiteCurve(lastPoint.m_v3DCurvePV[0], lastPoint.m_v3DCurvePV[1] * dStepLength, newPoint.m_v3DCurvePV[0], newPoint.m_v3DCurvePV[1] * dStepLength, 3);
                                    IwVector3d vMidPoint = default(IwVector3d);
                                    segment.EvaluatePoint(0.5, out vMidPoint);
                                    if (IsPointOnCurve(vMidPoint, pCurves))
                                    {
                                        bDone = true;
                                    }
                                }
                            }
                            // The through-point check runs once per accepted point; the growth
                            // loop may already have run it.
                            if (!bDone)
                            {
                                if (!bThroughChecked)
                                {
                                    checkThroughPoint(newPoint, out bDone);
                                }
                                newPoint.m_dDeviation = dDeviation;
                                appendCurvePoint(newPoint);
                            }
                        }
                    }
                    // Warnings are issued at 1000 and 2000 steps, and an assertion fails at 5000.
                    iCount++;
                    if (iCount == 1000)
                    {
                        IwAssert.Warning("Sanity count hit trying to trace intersection curve.");
                    }
                    if (iCount == 2000)
                    {
                        IwAssert.Warning("1/2 Sanity count hit trying to trace intersection curve.");
                    }
                    if (iCount == 5000)
                    {
                        IwAssert.Warning("Sanity count hit trying to trace intersection curve.");
                        IwAssert.Warning("Tracing saved in file: tracebug.mdl");
                        IwAssert.Fails();
                    }
                }
                return false;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Gives a point at a surface singularity usable derivatives. One point's 3D tangent is
        /// copied onto the other, and a Hermite cubic (tangents scaled by dDeviation) is sampled
        /// near the end being fixed: 0.01 for layer 0, 0.99 for layer 1. The sample is projected
        /// onto the surface, locally from p1's UV and globally if that fails. The derivatives there
        /// replace the point's, and one UV coordinate is replaced too: x when eNormalSrfParam
        /// equals the enum default, y otherwise.
        /// </summary>
        internal void computeTangentPlaneAngleLeftToCurve(IwSrfParamType eNormalSrfParam, int iSrfIndex, int iLayerIndex, IwTsectPnt p1, IwTsectPnt p2, double dDeviation)
        {
            if (iLayerIndex == 0)
            {
                p1.m_v3DCurvePV[1] = p2.m_v3DCurvePV[1];
            }
            else
            {
                p2.m_v3DCurvePV[1] = p1.m_v3DCurvePV[1];
            }
            IwHermiteCurve segment = new IwHermiteCurve(p1.m_v3DCurvePV[0], p1.m_v3DCurvePV[1] * dDeviation, p2.m_v3DCurvePV[0], p2.m_v3DCurvePV[1] * dDeviation, 3);
            IwExtent1d naturalInterval = segment.NaturalInterval;
            IwVector3d rEvalPoint = default(IwVector3d);
            double u = 0.01;
            if (iLayerIndex == 1)
            {
                u = 0.99;
            }
            segment.EvaluatePoint(naturalInterval.Evaluate(u), out rEvalPoint);
            IwSolution rSolution = default(IwSolution);
            bool bStatus = false;
            m_cpSurface[iSrfIndex].LocalPointSolve(m_vUVDomain[iSrfIndex], IwSolverOperationType.Minimize, rEvalPoint, p1.m_vUVCurvePV[iSrfIndex, 0], out bStatus, ref rSolution);
            if (!bStatus)
            {
                IwSolutionArray aSolutions = IwSolutionArray.RecycleSolution();
                try
                {
                    m_cpSurface[iSrfIndex].GlobalPointSolve(m_vUVDomain[iSrfIndex], IwSolverOperationType.Minimize, rEvalPoint, m_d3DApproximationTol, null, IwSolutionRequestedType.All, aSolutions);
                    if (aSolutions.Size > 0)
                    {
                        rSolution = aSolutions[0];
                        bStatus = true;
                    }
                }
                finally
                {
                    IwSolutionArray.RecycleSolution(aSolutions);
                }
            }
            // If neither projection succeeds, both points keep their original derivatives.
            if (!bStatus)
            {
                return;
            }
            IwVector2d crUV = new IwVector2d(rSolution.m_vStart[0], rSolution.m_vStart[1]);
            IwVector3d rUDerivative = default(IwVector3d);
            IwVector3d rVDerivative = default(IwVector3d);
            m_cpSurface[iSrfIndex].Evaluate1stDerivatives(crUV, true, true, out rEvalPoint, out rUDerivative, out rVDerivative);
            if (iLayerIndex == 0)
            {
                p1.m_vSurfacePV[iSrfIndex][1, 0] = rUDerivative;
                p1.m_vSurfacePV[iSrfIndex][0, 1] = rVDerivative;
                if (eNormalSrfParam == default(IwSrfParamType))
                {
                    p1.m_vUVCurvePV[iSrfIndex, 0].x = crUV.x;
                }
                else
                {
                    p1.m_vUVCurvePV[iSrfIndex, 0].y = crUV.y;
                }
            }
            else
            {
                p2.m_vSurfacePV[iSrfIndex][1, 0] = rUDerivative;
                p2.m_vSurfacePV[iSrfIndex][0, 1] = rVDerivative;
                if (eNormalSrfParam == default(IwSrfParamType))
                {
                    p2.m_vUVCurvePV[iSrfIndex, 0].x = crUV.x;
                }
                else
                {
                    p2.m_vUVCurvePV[iSrfIndex, 0].y = crUV.y;
                }
            }
        }

        /// <summary>
        /// Turns m_vCurvePoints into a cubic B-spline in 3D and, unless a seam was crossed, in each
        /// UV space. Each segment becomes a Bezier span built from the end points and their
        /// tangents. One curve type and one deviation (the largest point deviation) are appended
        /// per curve. The point list is always emptied.
        /// </summary>
        internal virtual void CleanupUp(IwTArray<IwCurve> p3DCurves, IwTArray<IwCurve> pS1UVCurves, IwTArray<IwCurve> pS2UVCurves, IwTArray<IwTsectCurveType> pOldCurveTypes, IwTArray<double> aDeviations)
        {
            IwTArray<IwTsectPnt> aPoints = new IwTArray<IwTsectPnt>(130);
            m_vCurvePoints.GetAllNodes(aPoints);
            while (m_vCurvePoints.LastNodeInList != null)
            {
                m_vCurvePoints.RemoveLast();
            }
            // With no points, or a single point that is not a tangent point, nothing is produced.
            if (aPoints.Size < 2)
            {
                if (aPoints.Size == 1)
                {
                    IwTsectPnt point = aPoints[0];
                    if (point.m_ePointType != IwIntersectionPointType.IW_IP_TANGENT_POINT)
                    {
                        return;
                    }
                    // A lone tangent point becomes three degenerate linear curves (degree 1, knots
                    // 0 and 1, each with multiplicity 2) typed Touching. The deviation is the gap
                    // between the two surfaces' points.
                    IwTArray<IwVector3d> aControlPoints = new IwTArray<IwVector3d>(2);
                    aControlPoints.Add(point.m_v3DCurvePV[0]);
                    aControlPoints.Add(point.m_v3DCurvePV[0]);
                    IwTArray<double> aKnots = new IwTArray<double>(2, 2);
                    aKnots[0] = 0.0;
                    aKnots[1] = 1.0;
                    IwTArray<int> aMultiplicities = new IwTArray<int>(2, 2);
                    aMultiplicities[0] = 2;
                    aMultiplicities[1] = 2;
                    IwBSplineCurve pCurve;
                    IwBSplineCurve.CreateCanonical(3, 1, aControlPoints, IwBSplineCurveForm.Unspecified, aMultiplicities, aKnots, IwKnotType.UnspecifiedKnots, null, null, out pCurve);
                    p3DCurves.Add(pCurve);
                    aControlPoints[0] = new IwVector3d(point.m_vUVCurvePV[0, 0]);
                    aControlPoints[1] = new IwVector3d(point.m_vUVCurvePV[0, 0]);
                    IwBSplineCurve.CreateCanonical(2, 1, aControlPoints, IwBSplineCurveForm.Unspecified, aMultiplicities, aKnots, IwKnotType.UnspecifiedKnots, null, null, out pCurve);
                    pS1UVCurves.Add(pCurve);
                    aControlPoints[0] = new IwVector3d(point.m_vUVCurvePV[1, 0]);
                    aControlPoints[1] = new IwVector3d(point.m_vUVCurvePV[1, 0]);
                    IwBSplineCurve.CreateCanonical(2, 1, aControlPoints, IwBSplineCurveForm.Unspecified, aMultiplicities, aKnots, IwKnotType.UnspecifiedKnots, null, null, out pCurve);
                    pS2UVCurves.Add(pCurve);
                    double dDeviation = point.m_vSurfacePV[0][0, 0].DistanceBetween(point.m_vSurfacePV[1][0, 0]);
                    aDeviations.Add(dDeviation);
                    pOldCurveTypes.Add(IwTsectCurveType.Touching);
                }
                return;
            }
            // If every neighbour lies within tolerance of the next, the points are collapsed and
            // no curve is made.
            bool bAllCoincident = true;
            for (int iPoint = 1; iPoint < aPoints.Size; iPoint++)
            {
                IwVector3d vPrevious = aPoints[iPoint - 1].m_v3DCurvePV[0];
                IwVector3d vCurrent = aPoints[iPoint].m_v3DCurvePV[0];
                if (vPrevious.DistanceBetween(vCurrent) > m_d3DApproximationTol)
                {
                    bAllCoincident = false;
                    break;
                }
            }
            if (bAllCoincident)
            {
                return;
            }
            IwTArray<double> aParameters = new IwTArray<double>(100);
            IwTArray<IwVector3d> a3DControlPoints = new IwTArray<IwVector3d>(100);
            IwTArray<IwVector3d> aUV1ControlPoints = new IwTArray<IwVector3d>(100);
            IwTArray<IwVector3d> aUV2ControlPoints = new IwTArray<IwVector3d>(100);
            IwTArray<IwVector3d>[] aUVControlPoints = new IwTArray<IwVector3d>[2];
            aUVControlPoints[0] = aUV1ControlPoints;
            aUVControlPoints[1] = aUV2ControlPoints;
            IwTsectCurveType eCurveType = IwTsectCurveType.Crossing;
            double dMaxDeviation = 0.0;
            double dMaxTangentPlaneAngle = 0.0;
            for (int iPoint = 1; iPoint < aPoints.Size; iPoint++)
            {
                IwTsectPnt previousPoint = aPoints[iPoint - 1];
                IwTsectPnt currentPoint = aPoints[iPoint];
                dMaxTangentPlaneAngle = Math.Max(dMaxTangentPlaneAngle, currentPoint.m_dTangentPlaneAngleRad);
                // If the final step is under 10% of the one before it, the second-to-last point is
                // skipped and the last span absorbs it. Steps of 1.0 then 0.05 give a ratio of
                // 0.05, so the point is skipped.
                if (iPoint == aPoints.Size - 2)
                {
                    IwTsectPnt nextPoint = aPoints[iPoint + 1];
                    double dStep = currentPoint.m_dCurveParameter - previousPoint.m_dCurveParameter;
                    double dNextStep = nextPoint.m_dCurveParameter - currentPoint.m_dCurveParameter;
                    if (dNextStep / dStep < 0.1)
                    {
                        iPoint++;
                        currentPoint = aPoints[iPoint];
                    }
                }
                // A tangent-curve point right after the start makes the whole curve Tangent.
                if (iPoint == 1 && currentPoint.m_ePointType == IwIntersectionPointType.IW_IP_TANGENT_CURVE)
                {
                    eCurveType = IwTsectCurveType.Tangent;
                }
                if (previousPoint.m_dDeviation > dMaxDeviation)
                {
                    dMaxDeviation = previousPoint.m_dDeviation;
                }
                if (currentPoint.m_dDeviation > dMaxDeviation)
                {
                    dMaxDeviation = currentPoint.m_dDeviation;
                }
                double dSegmentLength = currentPoint.m_dCurveParameter - previousPoint.m_dCurveParameter;
                if (aParameters.Size == 0)
                {
                    aParameters.Add(previousPoint.m_dCurveParameter);
                }
                aParameters.Add(currentPoint.m_dCurveParameter);
                IwVector3d vStart = new IwVector3d(previousPoint.m_v3DCurvePV[0]);
                IwVector3d vEnd = new IwVector3d(currentPoint.m_v3DCurvePV[0]);
                // The inner control points sit one third of the scaled tangent from each end. If
                // the first one is not nearer the start than the second (the tangents overshoot),
                // the span is rebuilt once using the chord length. The changed length is also used
                // for the UV spans.
                for (int iTry = 0; iTry < 2; iTry++)
                {
                    IwVector3d vStartTangent = new IwVector3d(previousPoint.m_v3DCurvePV[1] * dSegmentLength);
                    IwVector3d vEndTangent = new IwVector3d(currentPoint.m_v3DCurvePV[1] * dSegmentLength);
                    IwVector3d vControl1 = vStart + vStartTangent / 3.0;
                    IwVector3d vControl2 = vEnd - vEndTangent / 3.0;
                    double dDistance1 = vStart.DistanceBetween(vControl1);
                    double dDistance2 = vStart.DistanceBetween(vControl2);
                    if (dDistance1 < dDistance2 || iTry > 0)
                    {
                        if (a3DControlPoints.Size == 0)
                        {
                            a3DControlPoints.Add(vStart);
                        }
                        a3DControlPoints.Add(vControl1);
                        a3DControlPoints.Add(vControl2);
                        a3DControlPoints.Add(vEnd);
                        break;
                    }
                    dSegmentLength = vStart.DistanceBetween(vEnd);
                }
                // The UV spans use the same segment length. After a seam crossing the UV points
                // jump, so UV curves are skipped.
                if (!m_bCurveCrossedSeam)
                {
                    for (int iSurface = 0; iSurface <= 1; iSurface++)
                    {
                        IwVector2d vUVStart = previousPoint.m_vUVCurvePV[iSurface, 0];
                        IwVector2d vUVEnd = currentPoint.m_vUVCurvePV[iSurface, 0];
                        IwVector2d vUVStartTangent = previousPoint.m_vUVCurvePV[iSurface, 1] * dSegmentLength;
                        IwVector2d vUVEndTangent = currentPoint.m_vUVCurvePV[iSurface, 1] * dSegmentLength;
                        IwVector2d vUVControl1 = vUVStart + vUVStartTangent / 3.0;
                        IwVector2d vUVControl2 = vUVEnd - vUVEndTangent / 3.0;
                        if (aUVControlPoints[iSurface].Size == 0)
                        {
                            aUVControlPoints[iSurface].Add(new IwVector3d(vUVStart));
                        }
                        aUVControlPoints[iSurface].Add(new IwVector3d(vUVControl1));
                        aUVControlPoints[iSurface].Add(new IwVector3d(vUVControl2));
                        aUVControlPoints[iSurface].Add(new IwVector3d(vUVEnd));
                    }
                }
            }
            createBSplines(3, a3DControlPoints, aParameters, p3DCurves);
            if (!m_bCurveCrossedSeam)
            {
                createBSplines(2, aUV1ControlPoints, aParameters, pS1UVCurves);
                createBSplines(2, aUV2ControlPoints, aParameters, pS2UVCurves);
            }
            aDeviations.Add(dMaxDeviation);
            // A crossing curve of at least two spans (more than 4 control points) whose surfaces
            // never meet at more than about 0.087 radians is reported as NearTangent.
            if (dMaxTangentPlaneAngle < 0.08726646259971647 && eCurveType == IwTsectCurveType.Crossing && a3DControlPoints.Size > 4)
            {
                eCurveType = IwTsectCurveType.NearTangent;
            }
            pOldCurveTypes.Add(eCurveType);
        }

        /// <summary>
        /// Finds closed loops that touch no boundary. Each pair of intersecting leaf patches whose
        /// shared box is not crossed by any recorded curve is intersected from the patch centres. A
        /// hit not already on a curve is traced both ways and added through CleanupUp.
        /// </summary>
        internal virtual void CleanupPointIntersection(IwTArray<IwCurve> p3DCurves, IwTArray<IwCurve> pS1UVCurves, IwTArray<IwCurve> pS2UVCurves, IwTArray<IwTsectCurveType> pCurveTypes, IwTArray<double> aDeviations)
        {
            if (m_bDoingSelfIntersection)
            {
                IwAssert.Fails();
            }
            IwSolutionArray aSolutions = new IwSolutionArray(200);
            m_cpSurface[0].GlobalSurfaceSolve(m_vUVDomain[0], m_cpSurface[1], m_vUVDomain[1], IwSolverOperationType.Intersect, m_d3DApproximationTol, null, null, IwSolutionRequestedType.Nodes, aSolutions);
            IwVector2d[] aUVs = new IwVector2d[2];
            for (int i = 0; i < aSolutions.Size; i++)
            {
                IwSolution solution = aSolutions[i];
                // Solution node entries are leaf indices into the two trees, and both must be
                // Bezier surface patches.
                int iNode1 = (int)solution.m_apNodes[0];
                int iNode2 = (int)solution.m_apNodes[1];
                IwAuxDataType nodeAuxDataType = m_apTrees[0].GetNodeAuxDataType(iNode1);
                IwAuxDataType nodeAuxDataType2 = m_apTrees[1].GetNodeAuxDataType(iNode2);
                IwAssert.IsTrue(nodeAuxDataType == IwAuxDataType.BezierSurface);
                IwAssert.IsTrue(nodeAuxDataType2 == IwAuxDataType.BezierSurface);
                IwSurfaceCacheRef owningSurfaceTree = m_apTrees[0].OwningTree as IwSurfaceCacheRef;
                IwSurfaceCacheRef owningSurfaceTree2 = m_apTrees[1].OwningTree as IwSurfaceCacheRef;
                IwExtent2d naturalUVDomain = owningSurfaceTree.GetNodePatch(iNode1).GetSurface(owningSurfaceTree).NaturalUVDomain;
                IwExtent2d naturalUVDomain2 = owningSurfaceTree2.GetNodePatch(iNode2).GetSurface(owningSurfaceTree2).NaturalUVDomain;
                IwExtent3d nodeBBox = m_apTrees[0].GetNodeBBox(iNode1);
                nodeBBox.ExpandAbsolute(m_d3DApproximationTol);
                nodeBBox.Intersect(m_apTrees[1].GetNodeBBox(iNode2), ref nodeBBox);
                bool bNearExistingCurve = false;
                for (int j = 0; j < p3DCurves.Size; j++)
                {
                    IwCurve pCurve = p3DCurves[j];
                    IwCurveCacheRef curveCacheRef = IwCacheMgr.GetOrCreateObjectCache(IwObjectCacheType.Curve, pCurve) as IwCurveCacheRef;
                    IwAssert.NotNull(curveCacheRef);
                    if (curveCacheRef.Tree.IntersectsBox(nodeBBox))
                    {
                        bNearExistingCurve = true;
                        break;
                    }
                }
                if (!bNearExistingCurve)
                {
                    IwSolution rSolution = default(IwSolution);
                    bool bStatus;
                    m_cpSurface[0].LocalSurfaceIntersect(m_vUVDomain[0], m_cpSurface[1], m_vUVDomain[1], m_d3DApproximationTol, naturalUVDomain.Evaluate(0.5, 0.5), naturalUVDomain2.Evaluate(0.5, 0.5), null, null, true, out bStatus, ref rSolution);
                    if (bStatus)
                    {
                        IwVector2d vUV1 = new IwVector2d(rSolution.m_vStart[0], rSolution.m_vStart[1]);
                        IwVector3d vPoint = default(IwVector3d);
                        m_cpSurface[0].EvaluatePoint(vUV1, out vPoint);
                        if (!IsPointOnCurve(vPoint, p3DCurves))
                        {
                            aUVs[0] = vUV1;
                            aUVs[1] = new IwVector2d(rSolution.m_vStart[2], rSolution.m_vStart[3]);
                            IwTsectPnt startPoint = new IwTsectPnt();
                            startPoint.m_ePointType = IwIntersectionPointType.IW_IP_UNKNOWN;
                            IwTArray<IwTsectPnt> aSplitPoints = new IwTArray<IwTsectPnt>(4);
                            if (!evaluateIntersectionPoint(aUVs, startPoint, null, null, aSplitPoints))
                            {
                                IwAssert.IsTrue(aSplitPoints.Size == 0);
                                // Setting m_pStartPoint lets checkThroughPoint close the loop when
                                // the trace comes back; it is cleared again after cleanup.
                                m_pStartPoint = startPoint;
                                m_dCurveTraceDirection = 1.0;
                                Line_ptsOnSurfacesTrace(startPoint, p3DCurves);
                                // An open result means the loop search found a curve with ends, so
                                // the other direction is traced too: points reversed, direction
                                // -1, then both restored.
                                if (!m_bCurveIsClosed)
                                {
                                    reverseCurvePoints();
                                    m_dCurveTraceDirection = -1.0;
                                    Line_ptsOnSurfacesTrace(startPoint, p3DCurves);
                                    m_dCurveTraceDirection = 1.0;
                                    reverseCurvePoints();
                                }
                                CleanupUp(p3DCurves, pS1UVCurves, pS2UVCurves, pCurveTypes, aDeviations);
                                m_pStartPoint = null;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A zero estimate (the first step) becomes 100 times the tolerance: a tolerance of 0.01
        /// gives 1.0. Any other estimate is kept as it is.
        /// </summary>
        internal void computeStepLength(IwTsectPnt crPoint, double dEstimateParameter, out double rdNewParameter)
        {
            if (IwMath.IsZero(dEstimateParameter))
            {
                rdNewParameter = 100.0 * m_d3DApproximationTol;
                return;
            }
            rdNewParameter = dEstimateParameter;
        }

        /// <summary>
        /// Fills pPoint from a UV pair. It stores each surface's derivatives up to second order,
        /// the unit normals at index [2,2], the averaged 3D position, and a tangent equal to the
        /// normals' cross product times the trace direction. Nearly parallel normals zero the
        /// tangent and switch to tangent handling. Split points from computePointsForTangent go
        /// into aPoints. It returns true only when an exception was caught.
        /// </summary>
        internal virtual bool evaluateIntersectionPoint(IwVector2d[] avNewEnds2D, IwTsectPnt pPoint, IwTsectPnt pLastPoint, double? pdExtent3DTo2D, IwTArray<IwTsectPnt> aPoints)
        {
            aPoints.ReSet();
            try
            {
                double dZeroTolSq = 1E-08 * 1E-08;
                for (int i = 0; i <= 1; i++)
                {
                    m_cpSurface[i].Evaluate(avNewEnds2D[i], 2, 2, true, true, true, pPoint.m_vSurfacePV[i]);
                    // A vanishing u × v product (length squared under 1e-24) falls back to the
                    // surface's own normal evaluation.
                    IwVector3d vNormal = pPoint.m_vSurfacePV[i][1, 0] * pPoint.m_vSurfacePV[i][0, 1];
                    if (vNormal.LengthSquared() < 1E-24)
                    {
                        m_cpSurface[i].EvaluateNormal(avNewEnds2D[i], true, true, out vNormal);
                        if (vNormal.LengthSquared() < dZeroTolSq)
                        {
                            IwAssert.Fails();
                        }
                    }
                    vNormal.Unitize();
                    pPoint.m_vSurfacePV[i][2, 2] = vNormal;
                    pPoint.m_vUVCurvePV[i, 0] = avNewEnds2D[i];
                }
                pPoint.m_v3DCurvePV[0] = (pPoint.m_vSurfacePV[0][0, 0] + pPoint.m_vSurfacePV[1][0, 0]) / 2.0;
                IwTArray<IwTsectPnt> aAllPoints = new IwTArray<IwTsectPnt>();
                aAllPoints.Add(pPoint);
                if (pPoint.m_ePointType != IwIntersectionPointType.IW_IP_SINGULARITY)
                {
                    pPoint.m_ePointType = IwIntersectionPointType.IW_IP_CROSSING;
                    pPoint.m_v3DCurvePV[1] = pPoint.m_vSurfacePV[0][2, 2] * pPoint.m_vSurfacePV[1][2, 2] * m_dCurveTraceDirection;
                    double dTangentLengthSq = pPoint.m_v3DCurvePV[1].LengthSquared();
                    IwVector3d vNormal1 = pPoint.m_vSurfacePV[0][2, 2];
                    IwVector3d vNormal2 = pPoint.m_vSurfacePV[1][2, 2];
                    double dNormalAngleDegrees = vNormal1.AngleBetweenInDegrees(vNormal2);
                    // The tangent is zeroed when its length squared is under 1e-9 (length about
                    // 3.2e-5), or when the normals are within 0.05 degrees, or within 0.3 degrees
                    // in loose mode.
                    if (dTangentLengthSq >= dZeroTolSq)
                    {
                        if (m_bLoosePointDerivative)
                        {
                            if (dTangentLengthSq < dZeroTolSq * 1E+07 || dNormalAngleDegrees <= 0.3)
                            {
                                pPoint.m_v3DCurvePV[1].x = 0.0;
                                pPoint.m_v3DCurvePV[1].y = 0.0;
                                pPoint.m_v3DCurvePV[1].z = 0.0;
                            }
                        }
                        else if (dTangentLengthSq < dZeroTolSq * 1E+07 || dNormalAngleDegrees <= 0.05)
                        {
                            pPoint.m_v3DCurvePV[1].x = 0.0;
                            pPoint.m_v3DCurvePV[1].y = 0.0;
                            pPoint.m_v3DCurvePV[1].z = 0.0;
                        }
                    }
                    if (pPoint.m_v3DCurvePV[1].LengthSquared() < dZeroTolSq || (pLastPoint != null && pLastPoint.m_ePointType == IwIntersectionPointType.IW_IP_TANGENT_CURVE))
                    {
                        IwSrfParamType eSrfParam;
                        // At a singular point with a known previous point, the previous tangent
                        // projected onto surface 1's tangent plane, (n × t) × n, becomes the
                        // tangent, and the point is typed TANGENT_CURVE.
                        if ((m_cpSurface[0].IsSingularity(avNewEnds2D[0], out eSrfParam) || m_cpSurface[1].IsSingularity(avNewEnds2D[1], out eSrfParam)) && pLastPoint != null)
                        {
                            IwVector3d vLastTangent = pLastPoint.m_v3DCurvePV[1];
                            pPoint.m_v3DCurvePV[1] = pPoint.m_vSurfacePV[0][2, 2] * vLastTangent * pPoint.m_vSurfacePV[0][2, 2];
                            pPoint.m_ePointType = IwIntersectionPointType.IW_IP_TANGENT_CURVE;
                        }
                        else
                        {
                            computePointsForTangent(avNewEnds2D, pPoint, aPoints);
                            aAllPoints.Append(aPoints);
                            if (pPoint.m_ePointType == IwIntersectionPointType.IW_IP_SINGULARITY && pPoint.m_v3DCurvePV[1].LengthSquared() < 1E-24)
                            {
                                if (pLastPoint != null)
                                {
                                    pPoint.m_v3DCurvePV[1] = pLastPoint.m_v3DCurvePV[1];
                                }
                                else
                                {
                                    return false;
                                }
                            }
                            // Tangents are flipped to agree with the previous point's tangent, so
                            // that the curve keeps its direction.
                            if (pLastPoint != null && pLastPoint.m_v3DCurvePV[1].Dot(pPoint.m_v3DCurvePV[1]) < 0.0)
                            {
                                pPoint.m_v3DCurvePV[1] = -pPoint.m_v3DCurvePV[1];
                            }
                            if (pPoint.m_ePointType == IwIntersectionPointType.IW_IP_TANGENT_POINT || pPoint.m_ePointType == IwIntersectionPointType.IW_IP_COINCIDENCE)
                            {
                                return false;
                            }
                        }
                    }
                }
                // A tangent that is still zero makes this a tangent point, and the method returns
                // early.
                if (pPoint.m_v3DCurvePV[1].LengthSquared() < dZeroTolSq)
                {
                    pPoint.m_ePointType = IwIntersectionPointType.IW_IP_TANGENT_POINT;
                    return false;
                }
                // While tracing (a previous point and a step length are given), a surface whose u
                // or v derivative nearly vanishes at a singularity takes its derivatives from a
                // point slightly back along the step.
                if (pLastPoint != null && pdExtent3DTo2D.HasValue)
                {
                    IwSrfParamType eSingularParam;
                    double dULengthSq1 = pPoint.m_vSurfacePV[0][1, 0].LengthSquared();
                    double dVLengthSq1 = pPoint.m_vSurfacePV[0][0, 1].LengthSquared();
                    if ((dULengthSq1 < 1E-06 || dVLengthSq1 < 1E-06) && m_cpSurface[0].IsSingularity(avNewEnds2D[0], out eSingularParam))
                    {
                        computeTangentPlaneAngleLeftToCurve(eSingularParam, 0, 1, pLastPoint, pPoint, pdExtent3DTo2D.Value);
                    }
                    double dULengthSq2 = pPoint.m_vSurfacePV[1][1, 0].LengthSquared();
                    double dVLengthSq2 = pPoint.m_vSurfacePV[1][0, 1].LengthSquared();
                    if ((dULengthSq2 < 1E-06 || dVLengthSq2 < 1E-06) && m_cpSurface[1].IsSingularity(avNewEnds2D[1], out eSingularParam))
                    {
                        computeTangentPlaneAngleLeftToCurve(eSingularParam, 1, 1, pLastPoint, pPoint, pdExtent3DTo2D.Value);
                    }
                }
                // For the point and each split point: unitize the tangent, fold the angle between
                // the surface normals into [0, π/2], and express the tangent in each surface's (u,
                // v) derivative frame to get the UV tangents.
                foreach (IwTsectPnt point in aAllPoints)
                {
                    point.m_v3DCurvePV[1].Unitize();
                    pPoint.m_vSurfacePV[0][2, 2].AngleBetweenInRadians(pPoint.m_vSurfacePV[1][2, 2], out pPoint.m_dTangentPlaneAngleRad);
                    if (pPoint.m_dTangentPlaneAngleRad > 1.5707963267948966)
                    {
                        pPoint.m_dTangentPlaneAngleRad = 3.141592653589793 - pPoint.m_dTangentPlaneAngleRad;
                    }
                    IwVector3d[] aTangents = new IwVector3d[1];
                    IwVector2d[] aUVTangents = new IwVector2d[1];
                    for (int j = 0; j <= 1; j++)
                    {
                        aTangents[0] = point.m_v3DCurvePV[1];
                        IwSurface.iwsurf_DropVectors(point.m_vSurfacePV[j][1, 0], point.m_vSurfacePV[j][0, 1], 1, aTangents, aUVTangents);
                        point.m_vUVCurvePV[j, 1] = aUVTangents[0];
                    }
                    point.m_vSurfacePV[0][2, 2].AngleBetweenInRadians(point.m_vSurfacePV[1][2, 2], out point.m_dTangentPlaneAngleRad);
                    if (point.m_dTangentPlaneAngleRad > 1.5707963267948966)
                    {
                        point.m_dTangentPlaneAngleRad = 3.141592653589793 - point.m_dTangentPlaneAngleRad;
                    }
                    // A crossing with surfaces within about 0.052 radians, following a previous
                    // point of known, non-singular type, is re-solved at 1e-6. The search runs in
                    // UV boxes spanning from the previous point to one step past this point,
                    // clamped to the domains.
                    if (!m_bDontAllowRefinementToMovePoint && pLastPoint != null && pLastPoint.m_ePointType != default(IwIntersectionPointType) && pLastPoint.m_ePointType != IwIntersectionPointType.IW_IP_SINGULARITY && point.m_ePointType == IwIntersectionPointType.IW_IP_CROSSING && point.m_dTangentPlaneAngleRad < 0.05235987755982988)
                    {
                        IwSolution refinedSolution = default(IwSolution);
                        bool bStatus;
                        IwExtent2d searchBox1 = new IwExtent2d(pLastPoint.m_vUVCurvePV[0, 0]);
                        IwVector2d vDelta1 = point.m_vUVCurvePV[0, 0] - pLastPoint.m_vUVCurvePV[0, 0];
                        IwVector2d vAhead1 = point.m_vUVCurvePV[0, 0] + vDelta1;
                        searchBox1.AddPoint2d(m_vUVDomain[0].ClampPoint2d(vAhead1));
                        IwVector2d vDelta2 = point.m_vUVCurvePV[1, 0] - pLastPoint.m_vUVCurvePV[1, 0];
                        IwExtent2d searchBox2 = new IwExtent2d(pLastPoint.m_vUVCurvePV[1, 0]);
                        IwVector2d vAhead2 = point.m_vUVCurvePV[1, 0] + vDelta2;
                        searchBox2.AddPoint2d(m_vUVDomain[1].ClampPoint2d(vAhead2));
                        m_cpSurface[0].LocalSurfaceSolve(searchBox1, m_cpSurface[1], searchBox2, IwSolverOperationType.Normalize, 1E-06, null, null, searchBox1.Evaluate(0.5, 0.5), searchBox2.Evaluate(0.5, 0.5), out bStatus, ref refinedSolution);
                        if (bStatus)
                        {
                            IwVector2d[] aRefinedUVs = new IwVector2d[2];
                            aRefinedUVs[0] = new IwVector2d(refinedSolution.m_vStart[0], refinedSolution.m_vStart[1]);
                            aRefinedUVs[1] = new IwVector2d(refinedSolution.m_vStart[2], refinedSolution.m_vStart[3]);
                            // The refined UVs are evaluated again as a fresh point, and then
                            // re-oriented against the previous tangent.
                            point.m_ePointType = IwIntersectionPointType.IW_IP_UNKNOWN;
                            aPoints.ReSet();
                            evaluateIntersectionPoint(aRefinedUVs, point, null, null, aPoints);
                            IwAssert.IsTrue(aPoints.Size == 0);
                            if (pLastPoint != null && pLastPoint.m_v3DCurvePV[1].Dot(point.m_v3DCurvePV[1]) < 0.0)
                            {
                                point.m_v3DCurvePV[1] = -point.m_v3DCurvePV[1];
                                for (int k = 0; k <= 1; k++)
                                {
                                    aTangents[0] = point.m_v3DCurvePV[1];
                                    IwSurface.iwsurf_DropVectors(point.m_vSurfacePV[k][1, 0], point.m_vSurfacePV[k][0, 1], 1, aTangents, aUVTangents);
                                    point.m_vUVCurvePV[k, 1] = aUVTangents[0];
                                }
                            }
                        }
                        else if (point.m_ePointType == IwIntersectionPointType.IW_IP_CROSSING && point.m_dTangentPlaneAngleRad < 0.0017453292519943296)
                        {
                            // If refinement fails and the surfaces are within about 0.0017
                            // radians, the previous tangent is reused, because the normals' cross
                            // product is too unreliable there.
                            point.m_v3DCurvePV[1] = pLastPoint.m_v3DCurvePV[1];
                            for (int l = 0; l <= 1; l++)
                            {
                                aTangents[0] = point.m_v3DCurvePV[1];
                                IwSurface.iwsurf_DropVectors(point.m_vSurfacePV[l][1, 0], point.m_vSurfacePV[l][0, 1], 1, aTangents, aUVTangents);
                                point.m_vUVCurvePV[l, 1] = aUVTangents[0];
                            }
                            return false;
                        }
                    }
                }
                return false;
            }
            catch
            {
                return true;
            }
        }

        internal virtual void computePointsForTangent(IwVector2d[] av2DEnds, IwTsectPnt crPoint, IwTArray<IwTsectPnt> aSplitPoints)
        {
            IwAssert.Message("Not implemented");
            IwAssert.Fails();
        }

        /// <summary>
        /// Attempts one step of length dCurveLength from crPreviousPoint. It returns true only when
        /// an exception was caught; the outcome of the step itself is reported through the out
        /// flags. rbClipped means a domain edge shortened the step; rbReachedBoundary means no step
        /// was possible. A successful point gets the previous parameter plus the step length.
        /// </summary>
        internal virtual bool computeAnotherTracePoint(IwTsectPnt crPreviousPoint, double dCurveLength, IwTsectPnt pPoint, out bool rbSuccess, out double rdDeviation, out double rdAngle, out bool rbClipped, out bool rbReachedBoundary)
        {
            rbSuccess = false;
            rdDeviation = 0.0;
            rdAngle = 0.0;
            rbClipped = false;
            rbReachedBoundary = false;
            try
            {
                // Both of the previous point's UVs must lie inside their domains.
                if (!m_vUVDomain[0].ContainsPoint2d(crPreviousPoint.m_vUVCurvePV[0, 0]))
                {
                    IwAssert.Fails();
                }
                if (!m_vUVDomain[1].ContainsPoint2d(crPreviousPoint.m_vUVCurvePV[1, 0]))
                {
                    IwAssert.Fails();
                }
                // The step is clipped to the distance allowed along each surface's UV tangent. If
                // the clip is zero, a tangent component smaller than 1% of the other is zeroed and
                // the clip is repeated, so the step can slide along an edge.
                double dRequestedLength = dCurveLength;
                dCurveLength = m_vUVDomain[0].ClipLine2d(crPreviousPoint.m_vUVCurvePV[0, 0], crPreviousPoint.m_vUVCurvePV[0, 1], dRequestedLength);
                if (dCurveLength < 1E-12)
                {
                    if (Math.Abs(crPreviousPoint.m_vUVCurvePV[0, 1].x) < Math.Abs(crPreviousPoint.m_vUVCurvePV[0, 1].y) * 0.01)
                    {
                        crPreviousPoint.m_vUVCurvePV[0, 1].x = 0.0;
                    }
                    if (Math.Abs(crPreviousPoint.m_vUVCurvePV[0, 1].y) < Math.Abs(crPreviousPoint.m_vUVCurvePV[0, 1].x) * 0.01)
                    {
                        crPreviousPoint.m_vUVCurvePV[0, 1].y = 0.0;
                    }
                    dCurveLength = m_vUVDomain[0].ClipLine2d(crPreviousPoint.m_vUVCurvePV[0, 0], crPreviousPoint.m_vUVCurvePV[0, 1], dRequestedLength);
                }
                if (dCurveLength > 1E-12)
                {
                    dRequestedLength = dCurveLength;
                    dCurveLength = m_vUVDomain[1].ClipLine2d(crPreviousPoint.m_vUVCurvePV[1, 0], crPreviousPoint.m_vUVCurvePV[1, 1], dRequestedLength);
                    if (dCurveLength < 1E-12)
                    {
                        if (Math.Abs(crPreviousPoint.m_vUVCurvePV[1, 1].x) < Math.Abs(crPreviousPoint.m_vUVCurvePV[1, 1].y) * 0.01)
                        {
                            crPreviousPoint.m_vUVCurvePV[1, 1].x = 0.0;
                        }
                        if (Math.Abs(crPreviousPoint.m_vUVCurvePV[1, 1].y) < Math.Abs(crPreviousPoint.m_vUVCurvePV[1, 1].x) * 0.01)
                        {
                            crPreviousPoint.m_vUVCurvePV[1, 1].y = 0.0;
                        }
                        dCurveLength = m_vUVDomain[1].ClipLine2d(crPreviousPoint.m_vUVCurvePV[1, 0], crPreviousPoint.m_vUVCurvePV[1, 1], dRequestedLength);
                    }
                }
                // The step counts as clipped when it came out shorter than requested by more than
                // a relative 1e-12.
                rbClipped = false;
                if (dCurveLength < dRequestedLength - 1E-12 * dRequestedLength)
                {
                    rbClipped = true;
                }
                rbReachedBoundary = false;
                if (IwMath.IsZero(dCurveLength))
                {
                    rbSuccess = false;
                    rbReachedBoundary = true;
                    return false;
                }
                // The guesses are the straight UV steps, clamped into the domains.
                IwVector2d vGuess1 = crPreviousPoint.m_vUVCurvePV[0, 0] + dCurveLength * crPreviousPoint.m_vUVCurvePV[0, 1];
                IwVector2d vGuess2 = crPreviousPoint.m_vUVCurvePV[1, 0] + dCurveLength * crPreviousPoint.m_vUVCurvePV[1, 1];
                vGuess1 = m_vUVDomain[0].ClampPoint2d(vGuess1);
                vGuess2 = m_vUVDomain[1].ClampPoint2d(vGuess2);
                IwSolution rSolution = default(IwSolution);
                bool bStatus;
                // Tangent-curve, singular and crossing points are re-solved with the previous
                // tangent and UV. A crossing that fails is retried without the UV argument. Any
                // other point type except a tangent point fails the step.
                if (crPreviousPoint.m_ePointType == IwIntersectionPointType.IW_IP_TANGENT_CURVE || crPreviousPoint.m_ePointType == IwIntersectionPointType.IW_IP_SINGULARITY)
                {
                    m_cpSurface[0].LocalSurfaceIntersect(m_vUVDomain[0], m_cpSurface[1], m_vUVDomain[1], m_d3DApproximationTol, vGuess1, vGuess2, crPreviousPoint.m_v3DCurvePV[1], crPreviousPoint.m_vUVCurvePV[0, 0], true, out bStatus, ref rSolution);
                    if (!bStatus)
                    {
                        rbSuccess = false;
                        return false;
                    }
                }
                else if (crPreviousPoint.m_ePointType == IwIntersectionPointType.IW_IP_CROSSING)
                {
                    m_cpSurface[0].LocalSurfaceIntersect(m_vUVDomain[0], m_cpSurface[1], m_vUVDomain[1], m_d3DApproximationTol, vGuess1, vGuess2, crPreviousPoint.m_v3DCurvePV[1], crPreviousPoint.m_vUVCurvePV[0, 0], true, out bStatus, ref rSolution);
                    if (!bStatus)
                    {
                        m_cpSurface[0].LocalSurfaceIntersect(m_vUVDomain[0], m_cpSurface[1], m_vUVDomain[1], m_d3DApproximationTol, vGuess1, vGuess2, crPreviousPoint.m_v3DCurvePV[1], null, true, out bStatus, ref rSolution);
                        if (!bStatus)
                        {
                            rbSuccess = false;
                            return false;
                        }
                    }
                }
                else if (crPreviousPoint.m_ePointType != IwIntersectionPointType.IW_IP_TANGENT_POINT)
                {
                    rbSuccess = false;
                    return false;
                }
                IwVector2d[] aUVs = new IwVector2d[2];
                aUVs[0] = m_vUVDomain[0].ClampPoint2d(new IwVector2d(rSolution.m_vStart[0], rSolution.m_vStart[1]));
                aUVs[1] = m_vUVDomain[1].ClampPoint2d(new IwVector2d(rSolution.m_vStart[2], rSolution.m_vStart[3]));
                // The step length is rescaled by how far surface 1's UV actually moved relative to
                // the planned move. A planned move of 0.1 with an actual move of 0.05 halves it.
                IwVector2d vMoved = aUVs[0] - crPreviousPoint.m_vUVCurvePV[0, 0];
                double dMovedLength = vMoved.Length();
                IwVector2d vPlanned = crPreviousPoint.m_vUVCurvePV[0, 0] - vGuess1;
                double dPlannedLength = vPlanned.Length();
                if (dPlannedLength < 1E-12)
                {
                    dPlannedLength = 1.0;
                }
                dCurveLength *= dMovedLength / dPlannedLength;
                // If the solve barely moved (under 1% of the plan), it is repeated with the last
                // flag false, and the length is rescaled from the requested length.
                if (IwMath.IsZero(dCurveLength) || dMovedLength < dPlannedLength / 100.0)
                {
                    m_cpSurface[0].LocalSurfaceIntersect(m_vUVDomain[0], m_cpSurface[1], m_vUVDomain[1], m_d3DApproximationTol, vGuess1, vGuess2, crPreviousPoint.m_v3DCurvePV[1], null, false, out bStatus, ref rSolution);
                    if (bStatus)
                    {
                        aUVs[0] = m_vUVDomain[0].ClampPoint2d(new IwVector2d(rSolution.m_vStart[0], rSolution.m_vStart[1]));
                        aUVs[1] = m_vUVDomain[1].ClampPoint2d(new IwVector2d(rSolution.m_vStart[2], rSolution.m_vStart[3]));
                        vMoved = aUVs[0] - crPreviousPoint.m_vUVCurvePV[0, 0];
                        dMovedLength = vMoved.Length();
                        dPlannedLength = (crPreviousPoint.m_vUVCurvePV[0, 0] - vGuess1).Length();
                        if (dPlannedLength < 1E-12)
                        {
                            dPlannedLength = 1.0;
                        }
                        dCurveLength = dRequestedLength * (dMovedLength / dPlannedLength);
                    }
                    if (IwMath.IsZero(dCurveLength))
                    {
                        rbSuccess = false;
                        rbReachedBoundary = true;
                        return false;
                    }
                }
                IwTArray<IwTsectPnt> aSplitPoints = new IwTArray<IwTsectPnt>(4);
                // An exception while evaluating is treated as reaching the boundary.
                if (evaluateIntersectionPoint(aUVs, pPoint, crPreviousPoint, dCurveLength, aSplitPoints))
                {
                    rbReachedBoundary = true;
                    rbSuccess = false;
                    return false;
                }
                IwAssert.IsTrue(aSplitPoints.Size == 0);
                if (pPoint.m_ePointType == IwIntersectionPointType.IW_IP_TANGENT_POINT || pPoint.m_ePointType == IwIntersectionPointType.IW_IP_COINCIDENCE)
                {
                    rbSuccess = false;
                    return false;
                }
                double dParam;
                // A point behind the previous one along the UV tangent on both surfaces (negative
                // closest-point parameter) is rejected, and a singular type is downgraded to
                // crossing.
                IwGeometryUtilities.LineClosestPoint(new IwVector3d(crPreviousPoint.m_vUVCurvePV[0, 0]), new IwVector3d(crPreviousPoint.m_vUVCurvePV[0, 1]), new IwVector3d(pPoint.m_vUVCurvePV[0, 0]), out dParam);
                if (dParam < 0.0)
                {
                    IwGeometryUtilities.LineClosestPoint(new IwVector3d(crPreviousPoint.m_vUVCurvePV[1, 0]), new IwVector3d(crPreviousPoint.m_vUVCurvePV[1, 1]), new IwVector3d(pPoint.m_vUVCurvePV[1, 0]), out dParam);
                    if (dParam < 0.0)
                    {
                        if (pPoint.m_ePointType == IwIntersectionPointType.IW_IP_SINGULARITY)
                        {
                            pPoint.m_ePointType = IwIntersectionPointType.IW_IP_CROSSING;
                        }
                        rbSuccess = false;
                        return false;
                    }
                }
                pPoint.m_dCurveParameter = crPreviousPoint.m_dCurveParameter + dCurveLength;
                // computeAngle decides whether the step is accepted, and supplies the deviation
                // and turn angle.
                computeAngle(crPreviousPoint, pPoint, null, out rbSuccess, out rdDeviation, out rdAngle);
                return false;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// The new point's parameter must not be below that of the current last point.
        /// </summary>
        internal void appendCurvePoint(IwTsectPnt crPoint)
        {
            if (m_vCurvePoints.FirstNodeInList != null && m_vCurvePoints.LastNodeInList.m_dCurveParameter > crPoint.m_dCurveParameter)
            {
                Console.WriteLine("Bug!");
                IwAssert.Fails();
            }
            m_vCurvePoints.Append(crPoint);
        }

        /// <summary>
        /// Queues a seed unless an equal one is already queued. Equal means both UVs within 1e-12;
        /// singular points must also share both UV tangents, since several branches can leave one
        /// singular point. A non-singular seed within about 1e-3 in UV on both surfaces also counts
        /// as equal when the existing seed's two surface points lie within tolerance.
        /// </summary>
        internal void appendStartPoint(IwTsectPnt crPoint)
        {
            IwTArray<IwTsectPnt> aStartPoints = new IwTArray<IwTsectPnt>(10);
            m_vStartPoints.GetAllNodes(aStartPoints);
            bool bDuplicate = false;
            for (int i = 0; i < aStartPoints.Size; i++)
            {
                IwTsectPnt existingPoint = aStartPoints[i];
                double dDistanceSq1 = crPoint.m_vUVCurvePV[0, 0].DistanceBetweenSquared(existingPoint.m_vUVCurvePV[0, 0]);
                double dDistanceSq2 = crPoint.m_vUVCurvePV[1, 0].DistanceBetweenSquared(existingPoint.m_vUVCurvePV[1, 0]);
                if (dDistanceSq1 < 1E-24 && dDistanceSq2 < 1E-24)
                {
                    if (crPoint.m_ePointType != IwIntersectionPointType.IW_IP_SINGULARITY)
                    {
                        bDuplicate = true;
                        break;
                    }
                    double dTangentDistanceSq1 = crPoint.m_vUVCurvePV[0, 1].DistanceBetweenSquared(existingPoint.m_vUVCurvePV[0, 1]);
                    double dTangentDistanceSq2 = crPoint.m_vUVCurvePV[1, 1].DistanceBetweenSquared(existingPoint.m_vUVCurvePV[1, 1]);
                    if (dTangentDistanceSq1 < 1E-24 && dTangentDistanceSq2 < 1E-24)
                    {
                        bDuplicate = true;
                        break;
                    }
                }
                if (dDistanceSq1 < 1E-06 && dDistanceSq2 < 1E-06 && crPoint.m_ePointType != IwIntersectionPointType.IW_IP_SINGULARITY)
                {
                    IwVector3d vPoint1 = default(IwVector3d);
                    IwVector3d vPoint2 = default(IwVector3d);
                    m_cpSurface[0].EvaluatePoint(existingPoint.m_vUVCurvePV[0, 0], out vPoint1);
                    m_cpSurface[1].EvaluatePoint(existingPoint.m_vUVCurvePV[1, 0], out vPoint2);
                    if (vPoint1.DistanceBetween(vPoint2) < m_d3DApproximationTol)
                    {
                        bDuplicate = true;
                        break;
                    }
                }
            }
            // Crossing seeds go to the tail, which is popped first; all others go to the head.
            if (!bDuplicate)
            {
                if (crPoint.m_ePointType == IwIntersectionPointType.IW_IP_CROSSING)
                {
                    m_vStartPoints.Append(crPoint);
                    return;
                }
                m_vStartPoints.Prepend(crPoint);
            }
        }

        /// <summary>
        /// Drops a through point whose UVs on both surfaces match an existing one within 1e-12.
        /// </summary>
        internal void appendThroughPoint(IwTsectPnt crPoint)
        {
            IwTArray<IwTsectPnt> aThroughPoints = new IwTArray<IwTsectPnt>(10);
            m_vThroughPoints.GetAllNodes(aThroughPoints);
            bool bDuplicate = false;
            for (int i = 0; i < aThroughPoints.Size; i++)
            {
                IwTsectPnt existingPoint = aThroughPoints[i];
                double dDistanceSq1 = crPoint.m_vUVCurvePV[0, 0].DistanceBetweenSquared(existingPoint.m_vUVCurvePV[0, 0]);
                double dDistanceSq2 = crPoint.m_vUVCurvePV[1, 0].DistanceBetweenSquared(existingPoint.m_vUVCurvePV[1, 0]);
                if (dDistanceSq1 < 1E-24 && dDistanceSq2 < 1E-24)
                {
                    bDuplicate = true;
                    break;
                }
            }
            if (!bDuplicate)
            {
                m_vThroughPoints.Append(crPoint);
            }
        }

        public void SetAllowCurveCrossSeam(bool bAllowCurveCrossSeam)
        {
            m_bAllowCurveCrossSeam = bAllowCurveCrossSeam;
        }

        public void SetExtensionDistance(double dExtensionDistance)
        {
            m_dExtensionDistance = dExtensionDistance;
        }

        /// <summary>
        /// Creates the crossing point halfway between two points in guide parameter (user slot 1),
        /// with the averaged UVs as guesses. The averaged curve parameter is replaced by pBefore's
        /// parameter plus the chord, unless the chord is at most 1e-5 times the guide span.
        /// </summary>
        internal void splitPoint(IwTsectPnt pBefore, IwTsectPnt pAfter, double dDirection, IwVector3d[] vStart3DCurvePV, bool bBlendTangents, IwLawCurve p3DCurveExtensionLaw, bool bNaturalInterval, IwCurve p3DCurve, IwExtent1d crCurveExtent, double[] aDist3DTo2D, out IwTsectPnt rpNewPoint)
        {
            IwTsectPnt newPoint = new IwTsectPnt();
            newPoint.m_ePointType = IwIntersectionPointType.IW_IP_CROSSING;
            double dBeforeParameter = pBefore.m_adUserDoubles[1];
            double dAfterParameter = pAfter.m_adUserDoubles[1];
            double dMidParameter = (dBeforeParameter + dAfterParameter) / 2.0;
            newPoint.m_adUserDoubles[1] = dMidParameter;
            IwVector2d vMidUV1 = (pBefore.m_vUVCurvePV[0, 0] + pAfter.m_vUVCurvePV[0, 0]) / 2.0;
            IwVector2d vMidUV2 = (pBefore.m_vUVCurvePV[1, 0] + pAfter.m_vUVCurvePV[1, 0]) / 2.0;
            newPoint.m_dCurveParameter = (pBefore.m_dCurveParameter + pAfter.m_dCurveParameter) / 2.0;
            getPointOrigin(dMidParameter, vMidUV1, vMidUV2, dDirection, vStart3DCurvePV, bBlendTangents, p3DCurveExtensionLaw, bNaturalInterval, p3DCurve, crCurveExtent, aDist3DTo2D, false, newPoint);
            double dDistance = pBefore.m_v3DCurvePV[0].DistanceBetween(newPoint.m_v3DCurvePV[0]);
            if (dDistance > 1E-05 * (dAfterParameter - dBeforeParameter))
            {
                newPoint.m_dCurveParameter = pBefore.m_dCurveParameter + dDistance;
            }
            rpNewPoint = newPoint;
        }

        /// <summary>
        /// Wraps a point across a periodic seam when a step along its UV tangent would leave the
        /// domain. The step is 0.1% of the domain diagonal: for a diagonal of (4,3), a step of
        /// length 0.005. The wrap needs the point to sit on the Min or Max edge and to have a
        /// tangent component of meaningful size across that edge.
        /// </summary>
        internal void chkCurveForCrossing(IwTsectPnt pCurvePoint)
        {
            if (!m_bAllowCurveCrossSeam)
            {
                return;
            }
            for (int i = 0; i <= 1; i++)
            {
                IwVector2d vProbe = 0.001 * m_vUVDomain[i].DiagonalVector;
                double dScale = vProbe.Length() / pCurvePoint.m_vUVCurvePV[i, 1].Length();
                IwVector2d crPoint = pCurvePoint.m_vUVCurvePV[i, 0] + dScale * pCurvePoint.m_vUVCurvePV[i, 1];
                if (m_vUVDomain[i].ContainsPoint2d(crPoint))
                {
                    continue;
                }
                // Both tolerances scale with the largest domain coordinate: the position tolerance
                // is 1e-10 × (1 + max) and the tangent tolerance is 1e-5 × (1 + max).
                double dMaxCoordinate = Math.Abs(m_vUVDomain[i].Min.x);
                dMaxCoordinate = Math.Max(dMaxCoordinate, Math.Abs(m_vUVDomain[i].Min.y));
                dMaxCoordinate = Math.Max(dMaxCoordinate, Math.Abs(m_vUVDomain[i].Max.x));
                dMaxCoordinate = Math.Max(dMaxCoordinate, Math.Abs(m_vUVDomain[i].Max.y));
                double dPositionTol = 1E-12 * (1.0 + dMaxCoordinate) * 100.0;
                double dTangentTol = 1E-06 * (1.0 + dMaxCoordinate) * 10.0;
                if (m_bIsPeriodicU[i] && Math.Abs(pCurvePoint.m_vUVCurvePV[i, 1].x) > dTangentTol)
                {
                    if (Math.Abs(m_vUVDomain[i].Min.x - pCurvePoint.m_vUVCurvePV[i, 0].x) < dPositionTol)
                    {
                        pCurvePoint.m_vUVCurvePV[i, 0].x = m_vUVDomain[i].Max.x;
                        m_bCurveCrossedSeam = true;
                    }
                    else if (Math.Abs(m_vUVDomain[i].Max.x - pCurvePoint.m_vUVCurvePV[i, 0].x) < dPositionTol)
                    {
                        pCurvePoint.m_vUVCurvePV[i, 0].x = m_vUVDomain[i].Min.x;
                        m_bCurveCrossedSeam = true;
                    }
                }
                if (m_bIsPeriodicV[i] && Math.Abs(pCurvePoint.m_vUVCurvePV[i, 1].y) > dTangentTol)
                {
                    if (Math.Abs(m_vUVDomain[i].Min.y - pCurvePoint.m_vUVCurvePV[i, 0].y) < dPositionTol)
                    {
                        pCurvePoint.m_vUVCurvePV[i, 0].y = m_vUVDomain[i].Max.y;
                        m_bCurveCrossedSeam = true;
                    }
                    else if (Math.Abs(m_vUVDomain[i].Max.y - pCurvePoint.m_vUVCurvePV[i, 0].y) < dPositionTol)
                    {
                        pCurvePoint.m_vUVCurvePV[i, 0].y = m_vUVDomain[i].Min.y;
                        m_bCurveCrossedSeam = true;
                    }
                }
            }
        }

        /// <summary>
        /// Decides whether the new trace point pPoint ends the curve or must be trimmed. In order
        /// it checks: through points, queued seeds, the curve's own start, the end point, the
        /// extension limit, singularity, domain exit or seam wrap, and finally the
        /// through-point-on-tangent-line test. A match is snapped onto pPoint through
        /// checkForClosedCurveEnds.
        /// </summary>
        internal void checkThroughPoint(IwTsectPnt pPoint, out bool rbEndOfCurve)
        {
            rbEndOfCurve = false;
            bool bOverlapped = false;
            IwTArray<IwTsectPnt> aPoints = new IwTArray<IwTsectPnt>(10);
            m_vThroughPoints.GetAllNodes(aPoints);
            for (int i = 0; i < aPoints.Size; i++)
            {
                IwTsectPnt throughPoint = aPoints[i];
                IwTsectPnt lastPoint = m_vCurvePoints.LastNodeInList;
                // A through point trims the trace without ending it: the point is consumed, the
                // extension reference is updated, and the clip flag is set.
                if (trimCurveToPoint(throughPoint, lastPoint, pPoint, m_d3DApproximationTol, m_cpSurface, out bOverlapped))
                {
                    m_vThroughPoints.Remove(throughPoint);
                    checkForClosedCurveEnds(lastPoint, pPoint, throughPoint, this, bOverlapped);
                    if (m_bDoingExtensionClipping && m_vThroughPoints.LastNodeInList == null)
                    {
                        m_dLastThroughParmeter = throughPoint.m_dCurveParameter;
                    }
                    m_bClippedByThroughPoint = true;
                    chkCurveForCrossing(pPoint);
                    return;
                }
            }
            m_vStartPoints.GetAllNodes(aPoints);
            for (int j = 0; j < aPoints.Size; j++)
            {
                // Seeds are scanned from the tail. Meeting one ends the curve, but a nearly
                // tangent seed (plane angle at most about 0.0087 rad) met by a non-crossing point
                // stays queued, so other branches from it can still be traced.
                IwTsectPnt startPoint = aPoints[aPoints.Size - j - 1];
                IwTsectPnt lastPoint = m_vCurvePoints.LastNodeInList;
                if (lastPoint != m_pStartPoint && trimCurveToPoint(startPoint, lastPoint, pPoint, m_d3DApproximationTol, m_cpSurface, out bOverlapped))
                {
                    checkForClosedCurveEnds(lastPoint, pPoint, startPoint, this, bOverlapped);
                    if (startPoint.m_dTangentPlaneAngleRad > 0.008726646259971648 || pPoint.m_ePointType == IwIntersectionPointType.IW_IP_CROSSING)
                    {
                        m_vStartPoints.Remove(startPoint);
                    }
                    rbEndOfCurve = true;
                    return;
                }
            }
            if (m_pStartPoint != null)
            {
                IwTsectPnt lastPoint = m_vCurvePoints.LastNodeInList;
                // The start closes the curve only once the last point and the one before it are
                // both past the start, so that the first steps do not close immediately.
                if (lastPoint != m_pStartPoint && m_vCurvePoints.GetPrevNode(lastPoint) != m_pStartPoint && trimCurveToPoint(m_pStartPoint, lastPoint, pPoint, m_d3DApproximationTol, m_cpSurface, out bOverlapped))
                {
                    checkForClosedCurveEnds(lastPoint, pPoint, m_pStartPoint, this, bOverlapped);
                    m_bCurveIsClosed = true;
                    rbEndOfCurve = true;
                    return;
                }
            }
            if (m_pEndPoint != null)
            {
                IwTsectPnt lastPoint = m_vCurvePoints.LastNodeInList;
                if (trimCurveToPoint(m_pEndPoint, lastPoint, pPoint, m_d3DApproximationTol, m_cpSurface, out bOverlapped))
                {
                    double dDistance = lastPoint.m_v3DCurvePV[0].DistanceBetween(m_pEndPoint.m_v3DCurvePV[0]);
                    bool bAtFirstPoint = false;
                    if (lastPoint == m_vCurvePoints.FirstNodeInList && dDistance < m_d3DApproximationTol)
                    {
                        bAtFirstPoint = true;
                    }
                    if (!bAtFirstPoint)
                    {
                        pPoint.m_ePointType = m_pEndPoint.m_ePointType;
                        checkForClosedCurveEnds(lastPoint, pPoint, m_pEndPoint, this, bOverlapped);
                        // Reaching the end point is accepted only when the final step passes
                        // computeAngle at four times the tolerance, or when a half step from the
                        // last point succeeds. The tolerance is restored in finally.
                        double dSavedTolerance = m_d3DApproximationTol;
                        m_d3DApproximationTol *= 4.0;
                        bool bSmooth = true;
                        try
                        {
                            computeAngle(lastPoint, pPoint, null, out bSmooth, out double _, out double _);
                        }
                        catch
                        {
                        }
                        finally
                        {
                            m_d3DApproximationTol = dSavedTolerance;
                        }
                        if (!bSmooth)
                        {
                            double dHalfStep = pPoint.m_dCurveParameter - lastPoint.m_dCurveParameter;
                            dHalfStep /= 2.0;
                            bool bFailed = computeAnotherTracePoint(lastPoint, dHalfStep, pPoint, out bool bSuccess, out double _, out double _, out bool _, out bool _);
                            if (bFailed || !bSuccess)
                            {
                                IwAssert.Message("Error in processing last through if trace reached end Point.");
                                bSmooth = false;
                            }
                        }
                        if (bSmooth)
                        {
                            m_pEndPoint = null;
                            rbEndOfCurve = true;
                            return;
                        }
                    }
                }
            }
            else if (m_bDoingExtensionClipping && m_dLastThroughParmeter != 0.0 && pPoint.m_dCurveParameter > m_dLastThroughParmeter + m_dExtensionDistance)
            {
                // While extension clipping is on, the trace stops once it has run
                // m_dExtensionDistance past the last through point.
                rbEndOfCurve = true;
                return;
            }
            if (pPoint.m_ePointType == IwIntersectionPointType.IW_IP_SINGULARITY)
            {
                rbEndOfCurve = true;
                return;
            }
            // On either surface, a point on a domain edge with a tangent component across that
            // edge either wraps to the opposite edge (periodic) or has left the domain, which ends
            // the curve.
            bool bLeftDomain = false;
            for (int l = 0; l <= 1; l++)
            {
                double dMaxCoordinate = Math.Abs(m_vUVDomain[l].Min.x);
                dMaxCoordinate = Math.Max(dMaxCoordinate, Math.Abs(m_vUVDomain[l].Min.y));
                dMaxCoordinate = Math.Max(dMaxCoordinate, Math.Abs(m_vUVDomain[l].Max.x));
                dMaxCoordinate = Math.Max(dMaxCoordinate, Math.Abs(m_vUVDomain[l].Max.y));
                double dPositionTol = 1E-12 * (1.0 + dMaxCoordinate) * 100.0;
                double dTangentTol = 1E-06 * (1.0 + dMaxCoordinate) * 10.0;
                if (Math.Abs(m_vUVDomain[l].Min.x - pPoint.m_vUVCurvePV[l, 0].x) < dPositionTol)
                {
                    if (Math.Abs(pPoint.m_vUVCurvePV[l, 1].x) > dTangentTol)
                    {
                        if (m_bIsPeriodicU[l])
                        {
                            pPoint.m_vUVCurvePV[l, 0].x = m_vUVDomain[l].Max.x;
                            m_bCurveCrossedSeam = true;
                        }
                        else
                        {
                            bLeftDomain = true;
                        }
                    }
                }
                else if (Math.Abs(m_vUVDomain[l].Max.x - pPoint.m_vUVCurvePV[l, 0].x) < dPositionTol && Math.Abs(pPoint.m_vUVCurvePV[l, 1].x) > dTangentTol)
                {
                    if (m_bIsPeriodicU[l])
                    {
                        pPoint.m_vUVCurvePV[l, 0].x = m_vUVDomain[l].Min.x;
                        m_bCurveCrossedSeam = true;
                    }
                    else
                    {
                        bLeftDomain = true;
                    }
                }
                if (Math.Abs(m_vUVDomain[l].Min.y - pPoint.m_vUVCurvePV[l, 0].y) < dPositionTol)
                {
                    if (Math.Abs(pPoint.m_vUVCurvePV[l, 1].y) > dTangentTol)
                    {
                        if (m_bIsPeriodicV[l])
                        {
                            pPoint.m_vUVCurvePV[l, 0].y = m_vUVDomain[l].Max.y;
                            m_bCurveCrossedSeam = true;
                        }
                        else
                        {
                            bLeftDomain = true;
                        }
                    }
                }
                else if (Math.Abs(m_vUVDomain[l].Max.y - pPoint.m_vUVCurvePV[l, 0].y) < dPositionTol && Math.Abs(pPoint.m_vUVCurvePV[l, 1].y) > dTangentTol)
                {
                    if (m_bIsPeriodicV[l])
                    {
                        m_bCurveCrossedSeam = true;
                        pPoint.m_vUVCurvePV[l, 0].y = m_vUVDomain[l].Min.y;
                    }
                    else
                    {
                        bLeftDomain = true;
                    }
                }
                if (bLeftDomain)
                {
                    break;
                }
            }
            if (!bLeftDomain)
            {
                rbEndOfCurve = false;
                return;
            }
            // Seeds at this exit point are removed, so the same exit is not traced again later.
            rbEndOfCurve = true;
            IwTArray<IwTsectPnt> aStartPoints = new IwTArray<IwTsectPnt>(10);
            m_vStartPoints.GetAllNodes(aStartPoints);
            for (int m = 0; m < aStartPoints.Size; m++)
            {
                IwTsectPnt startPoint = aStartPoints[m];
                bool bSamePoint = true;
                for (int n = 0; n <= 1; n++)
                {
                    double dMaxCoordinate = Math.Abs(m_vUVDomain[n].Min.x);
                    dMaxCoordinate = Math.Max(dMaxCoordinate, Math.Abs(m_vUVDomain[n].Min.y));
                    dMaxCoordinate = Math.Max(dMaxCoordinate, Math.Abs(m_vUVDomain[n].Max.x));
                    dMaxCoordinate = Math.Max(dMaxCoordinate, Math.Abs(m_vUVDomain[n].Max.y));
                    double dPositionTol = 1E-12 * (1.0 + dMaxCoordinate) * 100.0;
                    if (startPoint.m_vUVCurvePV[n, 0].DistanceBetweenSquared(pPoint.m_vUVCurvePV[n, 0]) > dPositionTol)
                    {
                        bSamePoint = false;
                    }
                }
                if (bSamePoint)
                {
                    m_vStartPoints.Remove(startPoint);
                }
            }
            if (!m_bDoBoundaryPointOnCurveTest)
            {
                return;
            }
            // Through points, and the end point, that lie within one step of pPoint and within 10
            // tolerances of its tangent line are snapped onto it. Through points are then
            // consumed.
            aPoints.ReSet();
            m_vThroughPoints.GetAllNodes(aPoints);
            if (m_pEndPoint != null)
            {
                aPoints.Add(m_pEndPoint);
            }
            IwVector3d vPoint = pPoint.m_v3DCurvePV[0];
            IwVector3d vTangent = pPoint.m_v3DCurvePV[1];
            IwTsectPnt previousPoint = m_vCurvePoints.LastNodeInList;
            double dStepDistance = previousPoint.m_v3DCurvePV[0].DistanceBetween(vPoint);
            for (int iPoint = 0; iPoint < aPoints.Size; iPoint++)
            {
                IwTsectPnt candidatePoint = aPoints[iPoint];
                IwVector3d crLinePoint = candidatePoint.m_v3DCurvePV[0];
                if (crLinePoint.DistanceBetween(vPoint) > dStepDistance)
                {
                    continue;
                }
                double dParam;
                IwGeometryUtilities.LineClosestPoint(vPoint, vTangent, crLinePoint, out dParam);
                IwVector3d vClosest = vPoint + vTangent * dParam;
                if (!(crLinePoint.DistanceBetween(vClosest) < 10.0 * m_d3DApproximationTol))
                {
                    continue;
                }
                checkForClosedCurveEnds(previousPoint, pPoint, candidatePoint, this, false);
                if (candidatePoint != m_pEndPoint)
                {
                    if (m_vThroughPoints.FirstNodeInList != null)
                    {
                        m_vThroughPoints.Remove(candidatePoint);
                    }
                    if (m_bDoingExtensionClipping && m_vThroughPoints.LastNodeInList == null)
                    {
                        m_dLastThroughParmeter = candidatePoint.m_dCurveParameter;
                    }
                    m_bClippedByThroughPoint = true;
                }
            }
        }

        /// <summary>
        /// Decides whether the step from crPreviousPoint to pPoint is smooth. The turn must not
        /// exceed the angle tolerance, and at five samples (0.5, 0.125, 0.875, 0.25, 0.75) the UV
        /// Hermite spans mapped onto both surfaces and the 3D Hermite span must agree within half
        /// the tolerance. Steps shorter than 1e-10 skip both limits. rdDeviation is the largest
        /// sampled gap.
        /// </summary>
        internal virtual void computeAngle(IwTsectPnt crPreviousPoint, IwTsectPnt pPoint, IwTsectPnt pLastPoint, out bool rbSmooth, out double rdDeviation, out double rdAngle)
        {
            rdDeviation = 0.0;
            rbSmooth = false;
            rdAngle = 0.0;
            double dStep = pPoint.m_dCurveParameter - crPreviousPoint.m_dCurveParameter;
            // A near-zero tangent is scaled by 1000 once; if it is still zero, the step is not
            // smooth.
            if (pPoint.m_v3DCurvePV[1].LengthSquared() < 1E-24)
            {
                pPoint.m_v3DCurvePV[1] = pPoint.m_v3DCurvePV[1] * 1000.0;
                if (pPoint.m_v3DCurvePV[1].LengthSquared() < 1E-24)
                {
                    return;
                }
            }
            crPreviousPoint.m_v3DCurvePV[1].AngleBetweenInRadians(pPoint.m_v3DCurvePV[1], out rdAngle);
            if (rdAngle > m_dAngleTolRadians && dStep > 1E-10)
            {
                if (pPoint.m_ePointType == IwIntersectionPointType.IW_IP_SINGULARITY)
                {
                    pPoint.m_ePointType = IwIntersectionPointType.IW_IP_CROSSING;
                }
                rbSmooth = false;
                return;
            }
            IwHermiteCurve uvSegment1 = new IwHermiteCurve(crPreviousPoint.m_vUVCurvePV[0, 0], crPreviousPoint.m_vUVCurvePV[0, 1] * dStep, pPoint.m_vUVCurvePV[0, 0], pPoint.m_vUVCurvePV[0, 1] * dStep, 2);
            IwHermiteCurve uvSegment2 = new IwHermiteCurve(crPreviousPoint.m_vUVCurvePV[1, 0], crPreviousPoint.m_vUVCurvePV[1, 1] * dStep, pPoint.m_vUVCurvePV[1, 0], pPoint.m_vUVCurvePV[1, 1] * dStep, 2);
            IwHermiteCurve segment3D = new IwHermiteCurve(crPreviousPoint.m_v3DCurvePV[0], crPreviousPoint.m_v3DCurvePV[1] * dStep, pPoint.m_v3DCurvePV[0], pPoint.m_v3DCurvePV[1] * dStep, 3);
            int iSampleCount = 5;
            double[] aSamples = new double[5]
            {
                0.5,
                0.125,
                0.875,
                0.25,
                0.75
            };
            double dMaxDistanceSq = 0.0;
            double dMinPlaneAngle = Math.Min(crPreviousPoint.m_dTangentPlaneAngleRad, pPoint.m_dTangentPlaneAngleRad);
            // The clamps bound the sine term to exactly the tolerance, which is then halved: a
            // tolerance of 0.01 accepts gaps up to 0.005 (squared 2.5e-5).
            double dTolerance = 2.0 * m_d3DApproximationTol * Math.Sin(dMinPlaneAngle / 2.0);
            dTolerance = Math.Max(dTolerance, m_d3DApproximationTol / 1.0);
            dTolerance = Math.Min(m_d3DApproximationTol, dTolerance);
            dTolerance /= 2.0;
            double dToleranceSq = dTolerance * dTolerance;
            IwVector3d vUVPoint1 = default(IwVector3d);
            IwVector3d vUVPoint2 = default(IwVector3d);
            IwVector2d crUV1 = new IwVector2d(vUVPoint1.x, vUVPoint1.y);
            IwVector2d crUV2 = new IwVector2d(vUVPoint2.x, vUVPoint2.y);
            for (int i = 0; i < iSampleCount; i++)
            {
                double u = aSamples[i];
                uvSegment1.EvaluatePoint(u, out vUVPoint1);
                uvSegment2.EvaluatePoint(u, out vUVPoint2);
                crUV1.Set(vUVPoint1.x, vUVPoint1.y);
                crUV2.Set(vUVPoint2.x, vUVPoint2.y);
                crUV1 = m_vUVDomain[0].ClampPoint2d(crUV1);
                crUV2 = m_vUVDomain[1].ClampPoint2d(crUV2);
                m_cpSurface[0].EvaluatePoint(crUV1, out IwVector3d vSurfacePoint1);
                m_cpSurface[1].EvaluatePoint(crUV2, out IwVector3d vSurfacePoint2);
                segment3D.EvaluatePoint(u, out IwVector3d vCurvePoint);
                // The gap is the largest of the three distances: surface 1 to surface 2, and each
                // surface to the 3D span.
                double dDistanceSq = vSurfacePoint1.DistanceBetweenSquared(vSurfacePoint2);
                double dDistanceSq1 = vSurfacePoint1.DistanceBetweenSquared(vCurvePoint);
                double dDistanceSq2 = vSurfacePoint2.DistanceBetweenSquared(vCurvePoint);
                dDistanceSq = Math.Max(dDistanceSq, Math.Max(dDistanceSq1, dDistanceSq2));
                // A singular point that fails is downgraded to crossing before the step is
                // rejected.
                if (dDistanceSq > dToleranceSq && dStep > 1E-10)
                {
                    if (pPoint.m_ePointType == IwIntersectionPointType.IW_IP_SINGULARITY)
                    {
                        pPoint.m_ePointType = IwIntersectionPointType.IW_IP_CROSSING;
                    }
                    rbSmooth = false;
                    return;
                }
                if (dDistanceSq > dMaxDistanceSq)
                {
                    dMaxDistanceSq = dDistanceSq;
                }
            }
            rdDeviation = IwMath.Sqrt(dMaxDistanceSq);
            rbSmooth = true;
        }

        /// <summary>
        /// A degenerate curve matches within 4 tolerances of its point. Any other curve matches if
        /// a drop with a 10-tolerance limit succeeds strictly inside its interval, or succeeds at
        /// an interval end within one tolerance.
        /// </summary>
        public bool IsPointOnCurve(IwVector3d crPointToTest, IwTArray<IwCurve> cr3DCurves)
        {
            bool result = false;
            for (int i = 0; i < cr3DCurves.Size; i++)
            {
                IwCurve pCurve = cr3DCurves[i];
                if (pCurve.IsDegenerate())
                {
                    IwExtent1d naturalInterval = pCurve.NaturalInterval;
                    IwVector3d rEvalPoint = default(IwVector3d);
                    pCurve.EvaluatePoint(naturalInterval.Min, out rEvalPoint);
                    if (rEvalPoint.DistanceBetween(crPointToTest) < m_d3DApproximationTol * 4.0)
                    {
                        result = true;
                        break;
                    }
                    continue;
                }
                IwExtent1d naturalInterval2 = pCurve.NaturalInterval;
                pCurve.DropPoint(naturalInterval2, crPointToTest, null, 10.0 * m_d3DApproximationTol, null, out bool bSuccessOut, out double rP, out double rdDistanceAtP);
                if (bSuccessOut && !naturalInterval2.IsValueOnBoundary(rP, 1E-06))
                {
                    result = true;
                    break;
                }
                if (bSuccessOut && rdDistanceAtP < m_d3DApproximationTol)
                {
                    result = true;
                    break;
                }
            }
            return result;
        }

        public void SetUseSurfaceEdges(bool bUseSurface1Edges, bool bUseSurface2Edges)
        {
            m_bUseSurfaceEdges[0] = bUseSurface1Edges;
            m_bUseSurfaceEdges[1] = bUseSurface2Edges;
        }

        /// <summary>
        /// Projects crStart onto the whole surface. The search radius starts at 1% of
        /// dDistanceToLookFor and grows tenfold up to five times (0.01d, 0.1d, d, 10d, 100d),
        /// stopping at the first radius with any solutions. The cache is checked out with point
        /// testing off and boundary processing on, and restored in finally.
        /// </summary>
        private static void doPointSolve(IwSurface pSurface1, IwVector3d crStart, double dDistanceToLookFor, IwSolutionArray aSolutionArray)
        {
            IwSurfaceCacheRef surfaceCacheRef = IwSurface.GetSurfaceCacheRef(pSurface1);
            IwAssert.NotNull(surfaceCacheRef);
            IwCacheMgr.CheckOutCache(surfaceCacheRef);
            bool pointTestEnabled = surfaceCacheRef.PointTestEnabled;
            surfaceCacheRef.PointTestEnabled = false;
            bool processBoundaryCurvesFlag = surfaceCacheRef.ProcessBoundaryCurvesFlag;
            surfaceCacheRef.ProcessBoundaryCurvesFlag = true;
            try
            {
                aSolutionArray.ReSet();
                IwExtent2d naturalUVDomain = pSurface1.NaturalUVDomain;
                double dMaxDistanceToLookFor = 0.01 * dDistanceToLookFor;
                for (int i = 0; i < 5; i++)
                {
                    pSurface1.GlobalPointSolve(naturalUVDomain, IwSolverOperationType.Minimize, crStart, dMaxDistanceToLookFor, null, IwSolutionRequestedType.All, aSolutionArray);
                    if (aSolutionArray.Size > 0)
                    {
                        return;
                    }
                    dMaxDistanceToLookFor *= 10.0;
                }
            }
            finally
            {
                surfaceCacheRef.PointTestEnabled = pointTestEnabled;
                surfaceCacheRef.ProcessBoundaryCurvesFlag = processBoundaryCurvesFlag;
                IwCacheMgr.CheckInCache(surfaceCacheRef);
            }
            IwAssert.Fails();
        }

        /// <summary>
        /// Builds one intersection curve from a start point (plus an optional end point) and a
        /// direction, using the surfaces' full natural domains. The tolerance is 1e-5 times the
        /// larger bounding-box extent, and the angle tolerance is 30 degrees.
        /// </summary>
        public static void TwoPointsIntersection(IwVector3d sStartPnt, IwVector3d? sOptEndPnt, IwVector3d pDirection, IwSurface pSurf1, IwSurface pSurf2, out IwBSplineCurve rp3DCurve, out IwBSplineCurve rpUVCurve1, out IwBSplineCurve rpUVCurve2)
        {
            IwAssert.NotNull(pSurf1);
            IwAssert.NotNull(pSurf2);
            rpUVCurve2 = null;
            rp3DCurve = (rpUVCurve1 = null);
            IwExtent2d naturalUVDomain = pSurf1.NaturalUVDomain;
            IwExtent2d naturalUVDomain2 = pSurf2.NaturalUVDomain;
            IwExtent3d bound_box = default(IwExtent3d);
            IwExtent3d bound_box2 = default(IwExtent3d);
            pSurf1.CalculateBoundingBox(naturalUVDomain, ref bound_box);
            pSurf2.CalculateBoundingBox(naturalUVDomain2, ref bound_box2);
            double dSize1 = bound_box.DiagonalVector.MaxDimension;
            double dSize2 = bound_box2.DiagonalVector.MaxDimension;
            double dTolerance = 1E-05 * Math.Max(dSize1, dSize2);
            double dAngleTolerance = IwMath.DegreesToRadians(30.0);
            double dSearchDistance = dTolerance;
            IwTArray<IwVector2d> aSurface1UVs = new IwTArray<IwVector2d>();
            IwTArray<IwVector2d> aSurface2UVs = new IwTArray<IwVector2d>();
            IwSolutionArray aPointSolutions = new IwSolutionArray(16);
            doPointSolve(pSurf1, sStartPnt, dSearchDistance, aPointSolutions);
            int iChoice1 = 0;
            // Two projections (as at a seam) are resolved by stepping from the first along the
            // dropped direction. If that leaves the domain, the second projection is used.
            if (aPointSolutions.Size == 2)
            {
                IwVector2d vUV = new IwVector2d(aPointSolutions[0].m_vStart[0], aPointSolutions[0].m_vStart[1]);
                IwVector2d vUVDirection = default(IwVector2d);
                pSurf1.DropVector(vUV, true, true, pDirection, out vUVDirection);
                if (!naturalUVDomain.ContainsPoint2d(vUV + vUVDirection))
                {
                    iChoice1 = 1;
                }
            }
            IwVector2d vStartUV1 = new IwVector2d(aPointSolutions[iChoice1].m_vStart[0], aPointSolutions[iChoice1].m_vStart[1]);
            doPointSolve(pSurf2, sStartPnt, dSearchDistance, aPointSolutions);
            int iChoice2 = 0;
            if (aPointSolutions.Size == 2)
            {
                IwVector2d vUV = new IwVector2d(aPointSolutions[0].m_vStart[0], aPointSolutions[0].m_vStart[1]);
                IwVector2d vUVDirection = default(IwVector2d);
                pSurf2.DropVector(vUV, true, true, pDirection, out vUVDirection);
                if (!naturalUVDomain2.ContainsPoint2d(vUV + vUVDirection))
                {
                    iChoice2 = 1;
                }
            }
            IwVector2d vStartUV2 = new IwVector2d(aPointSolutions[iChoice2].m_vStart[0], aPointSolutions[iChoice2].m_vStart[1]);
            aSurface1UVs.Add(vStartUV1);
            aSurface2UVs.Add(vStartUV2);
            if (sOptEndPnt.HasValue)
            {
                IwVector3d vEndPoint = sOptEndPnt.Value;
                doPointSolve(pSurf1, vEndPoint, dSearchDistance, aPointSolutions);
                int iEndChoice1 = 0;
                // For the end point, if either projection's dropped direction points back toward
                // the start UV (negative dot), the second projection is chosen.
                if (aPointSolutions.Size == 2)
                {
                    for (int i = 0; i < 2; i++)
                    {
                        IwVector2d vUV = new IwVector2d(aPointSolutions[i].m_vStart[0], aPointSolutions[i].m_vStart[1]);
                        IwVector2d vUVDirection = default(IwVector2d);
                        pSurf1.DropVector(vUV, true, true, pDirection, out vUVDirection);
                        if (vUVDirection.Dot(vUV - vStartUV1) < 0.0)
                        {
                            iEndChoice1 = 1;
                            break;
                        }
                    }
                }
                IwVector2d vEndUV1 = new IwVector2d(aPointSolutions[iEndChoice1].m_vStart[0], aPointSolutions[iEndChoice1].m_vStart[1]);
                doPointSolve(pSurf2, vEndPoint, dSearchDistance, aPointSolutions);
                int iEndChoice2 = 0;
                if (aPointSolutions.Size == 2)
                {
                    for (int j = 0; j < 2; j++)
                    {
                        IwVector2d vUV = new IwVector2d(aPointSolutions[j].m_vStart[0], aPointSolutions[j].m_vStart[1]);
                        IwVector2d vUVDirection = default(IwVector2d);
                        pSurf2.DropVector(vUV, true, true, pDirection, out vUVDirection);
                        if (vUVDirection.Dot(vUV - vStartUV2) < 0.0)
                        {
                            iEndChoice2 = 1;
                        }
                    }
                }
                IwVector2d vEndUV2 = new IwVector2d(aPointSolutions[iEndChoice2].m_vStart[0], aPointSolutions[iEndChoice2].m_vStart[1]);
                aSurface1UVs.Add(vEndUV1);
                aSurface2UVs.Add(vEndUV2);
            }
            pDirection.Unitize();
            // Up to six attempts, doubling the tolerance each time (1× to 32×), until a 3D curve
            // is returned.
            for (int k = 0; k < 6 && rp3DCurve == null; k++)
            {
                pSurf1.PointBasedSurfaceIntersect(naturalUVDomain, pSurf2, naturalUVDomain2, aSurface1UVs, aSurface2UVs, false, false, pDirection, dTolerance, dAngleTolerance, false, out rp3DCurve, out rpUVCurve1, out rpUVCurve2, out IwTsectCurveType _, out double _);
                dTolerance *= 2.0;
            }
        }

        /// <summary>
        /// Snaps crPoint onto crNewPoint. crPoint takes crNewPoint's UVs (or, when overlapped, UVs
        /// projected onto each surface starting from the last point's UV) and its user data, and is
        /// re-evaluated with refinement disabled. Its parameter is then rescaled by the previous
        /// ratio of parameter to chord: a step of 2.2 over chord 2 gives 1.1, so a new chord of 1.5
        /// becomes 1.65. An unreached target (negative parameter) takes crPoint's parameter.
        /// </summary>
        internal static void checkForClosedCurveEnds(IwTsectPnt crLastPoint, IwTsectPnt crPoint, IwTsectPnt crNewPoint, IwSurfaceIntersector pIntersector, bool bOverlapped)
        {
            double dOldDistance = crLastPoint.m_v3DCurvePV[0].DistanceBetween(crPoint.m_v3DCurvePV[0]);
            double dOldParameterLength = crPoint.m_dCurveParameter - crLastPoint.m_dCurveParameter;
            IwVector2d[] aUVEnds = new IwVector2d[2];
            aUVEnds[0] = crNewPoint.m_vUVCurvePV[0, 0];
            aUVEnds[1] = crNewPoint.m_vUVCurvePV[1, 0];
            if (bOverlapped)
            {
                for (int i = 0; i < 2; i++)
                {
                    IwSurface pSurface = pIntersector.m_cpSurface[i];
                    IwExtent2d crParamExtent = pIntersector.m_vUVDomain[i];
                    bool bStatus;
                    IwSolution rSolution = default(IwSolution);
                    pSurface.LocalPointSolve(crParamExtent, IwSolverOperationType.Minimize, crNewPoint.m_v3DCurvePV[0], crLastPoint.m_vUVCurvePV[i, 0], out bStatus, ref rSolution);
                    if (bStatus)
                    {
                        aUVEnds[i].x = rSolution.m_vStart[0];
                        aUVEnds[i].y = rSolution.m_vStart[1];
                    }
                }
            }
            for (int j = 0; j < IwTsectPnt.IW_MAX_USER_DOUBLES; j++)
            {
                crPoint.m_adUserDoubles[j] = crNewPoint.m_adUserDoubles[j];
            }
            crPoint.m_apUserPointer[0] = crNewPoint.m_apUserPointer[0];
            crPoint.m_apUserPointer[1] = crNewPoint.m_apUserPointer[1];
            // Refinement is disabled so the snapped point stays on the target UVs; the caller's
            // setting is restored in finally.
            bool bDontAllowRefinementToMovePoint = pIntersector.m_bDontAllowRefinementToMovePoint;
            pIntersector.m_bDontAllowRefinementToMovePoint = true;
            try
            {
                IwTArray<IwTsectPnt> aTsectPoints = new IwTArray<IwTsectPnt>(4);
                pIntersector.evaluateIntersectionPoint(aUVEnds, crPoint, crLastPoint, null, aTsectPoints);
                double dNewDistance = crLastPoint.m_v3DCurvePV[0].DistanceBetween(crPoint.m_v3DCurvePV[0]);
                double dScale = 1.0;
                if (dOldDistance > 1E-12)
                {
                    dScale = dOldParameterLength / dOldDistance;
                }
                else if (dOldParameterLength > 1E-12)
                {
                    IwAssert.Fails();
                }
                double dNewParameterLength = dNewDistance * dScale;
                crPoint.m_dCurveParameter = crLastPoint.m_dCurveParameter + dNewParameterLength;
                if (crNewPoint.m_dCurveParameter < 0.0)
                {
                    crNewPoint.m_dCurveParameter = crPoint.m_dCurveParameter;
                }
            }
            finally
            {
                pIntersector.m_bDontAllowRefinementToMovePoint = bDontAllowRefinementToMovePoint;
            }
        }

        /// <summary>
        /// Tests whether pSplitPoint lies on the Hermite span from pLastPoint to pCrossingPoint, or
        /// just past its end. The 3D tolerance is multiplied by 10 for each threshold the plane
        /// angle falls under (2, 0.2 and 0.02 degrees), then capped at a twentieth of the step.
        /// With tolerance 0.01 and an angle of 0.1 degree, it becomes 1.0; with a step of 5, it is
        /// capped at 0.25.
        /// </summary>
        internal static bool trimCurveToPoint(IwTsectPnt pSplitPoint, IwTsectPnt pLastPoint, IwTsectPnt pCrossingPoint, double dThreeDTolerance, IwSurface[] acSurface, out bool bOverlapped)
        {
            bOverlapped = false;
            double dAngleDegrees = pCrossingPoint.m_dTangentPlaneAngleRad * 180.0 / Math.PI;
            if (dAngleDegrees < 2.0)
            {
                dThreeDTolerance *= 10.0;
                if (dAngleDegrees < 0.2)
                {
                    dThreeDTolerance *= 10.0;
                    if (dAngleDegrees < 0.02)
                    {
                        dThreeDTolerance *= 10.0;
                    }
                }
            }
            double dStepLength = pCrossingPoint.m_dCurveParameter - pLastPoint.m_dCurveParameter;
            if (dThreeDTolerance > dStepLength / 20.0)
            {
                dThreeDTolerance = dStepLength / 20.0;
            }
            double dTangentScale = pCrossingPoint.m_dCurveParameter - pLastPoint.m_dCurveParameter;
            bool bAtCurveStart = false;
            // A last point at parameter 0 marks the start of the curve, where the tests are
            // stricter.
            if (pLastPoint.m_dCurveParameter == 0.0)
            {
                bAtCurveStart = true;
            }
            IwVector3d vStartPoint = pLastPoint.m_v3DCurvePV[0];
            IwVector3d rvEndPoint3d = pCrossingPoint.m_v3DCurvePV[0];
            IwHermiteCurve segment = new IwHermiteCurve(vStartPoint, pLastPoint.m_v3DCurvePV[1] * dTangentScale, rvEndPoint3d, pCrossingPoint.m_v3DCurvePV[1] * dTangentScale, 3);
            double dMaxDelta = Math.Max(Math.Abs(vStartPoint.x - rvEndPoint3d.x), Math.Abs(vStartPoint.y - rvEndPoint3d.y));
            dMaxDelta = Math.Max(Math.Abs(vStartPoint.z - rvEndPoint3d.z), dMaxDelta);
            double dQuarterDelta = dMaxDelta / 4.0;
            double dMinTolerance = dMaxDelta / 100.0;
            IwExtent3d bound_box = default(IwExtent3d);
            segment.CalculateBoundingBox(segment.NaturalInterval, ref bound_box);
            // Quick reject: the split point's box (half-size twice the tolerance plus a quarter of
            // the span's largest coordinate change) must meet the span's box. The split UV on both
            // surfaces must lie inside that surface's UV span box grown by its own diagonal.
            IwExtent3d splitBox = new IwExtent3d(pSplitPoint.m_v3DCurvePV[0]);
            splitBox.ExpandAbsolute(dThreeDTolerance * 2.0 + dQuarterDelta);
            if (!bound_box.AreDisjoint(splitBox))
            {
                for (int i = 0; i < 2; i++)
                {
                    IwHermiteCurve uvSegment = new IwHermiteCurve(pLastPoint.m_vUVCurvePV[i, 0], pLastPoint.m_vUVCurvePV[i, 1] * dTangentScale, pCrossingPoint.m_vUVCurvePV[i, 0], pCrossingPoint.m_vUVCurvePV[i, 1] * dTangentScale, 2);
                    IwExtent3d bound_box2 = default(IwExtent3d);
                    uvSegment.CalculateBoundingBox(uvSegment.NaturalInterval, ref bound_box2);
                    bound_box2.ExpandAbsolute(bound_box2.DiagonalVector.Length());
                    IwVector3d vSplitUV = new IwVector3d(pSplitPoint.m_vUVCurvePV[i, 0]);
                    if (!bound_box2.ContainsPoint3d(vSplitUV, 1E-12))
                    {
                        return false;
                    }
                }
                double dParam;
                // A point just ahead of the crossing point along its tangent, close to that line
                // and within a quarter of the span, is accepted.
                IwGeometryUtilities.LineClosestPoint(rvEndPoint3d, pCrossingPoint.m_v3DCurvePV[1], pSplitPoint.m_v3DCurvePV[0], out dParam);
                if (dParam > 0.0)
                {
                    double dDistance;
                    IwGeometryUtilities.LinePointDistance(rvEndPoint3d, pCrossingPoint.m_v3DCurvePV[1], pSplitPoint.m_v3DCurvePV[0], out dDistance);
                    if (dDistance < dMaxDelta / 10.0 && dDistance < dThreeDTolerance * 20.0 && pSplitPoint.m_v3DCurvePV[0].DistanceBetween(rvEndPoint3d) < dQuarterDelta)
                    {
                        return true;
                    }
                }
                double dMidParameter = segment.NaturalInterval.Evaluate(0.5);
                IwSolution rSolution = default(IwSolution);
                bool bStatus;
                segment.LocalPointSolve(segment.NaturalInterval, IwSolverOperationType.Minimize, pSplitPoint.m_v3DCurvePV[0], null, null, null, dMidParameter, out bStatus, ref rSolution);
                // The allowance factor runs from 10 at mid-span to 3 at either end: a projection
                // at parameter 0.25 gives an off-centre value of 0.5 and a factor of 6.5. Near the
                // start of the curve the factor is 1, and the allowance never falls below 1% of
                // the span.
                double dOffCenter = 2.0 * Math.Abs(0.5 - rSolution.m_vStart[0]);
                double dFactor = 3.0 * dOffCenter + 10.0 * (1.0 - dOffCenter);
                if (bAtCurveStart && rSolution.m_vStart[0] < 0.25)
                {
                    dFactor = 1.0;
                }
                double dAcceptDistance = Math.Max(dFactor * dThreeDTolerance, dMinTolerance);
                if (bStatus && rSolution.m_vStart.m_dSolutionValue < dAcceptDistance)
                {
                    // A split point whose parameter has been set must also have a tangent parallel
                    // to the span's tangent at the projection. At the start of the curve, it must
                    // not lie within tolerance of the start point.
                    if (pSplitPoint.m_dCurveParameter >= 0.0)
                    {
                        IwVector3d[] aSegmentPV = new IwVector3d[2];
                        segment.Evaluate(rSolution.m_vStart[0], 1, true, aSegmentPV);
                        if (!aSegmentPV[1].IsParallelTo(pSplitPoint.m_v3DCurvePV[1], 2.0))
                        {
                            return false;
                        }
                        if (bAtCurveStart && pSplitPoint.m_v3DCurvePV[0].DistanceBetween(vStartPoint) < dThreeDTolerance)
                        {
                            return false;
                        }
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Joins the Bezier spans into one B-spline. With one knot per segment end, multiplicities
        /// 4, 3, …, 3, 4 and degree 3, n spans need 3n + 1 control points and 3n + 5 knots, which
        /// is what CleanupUp supplies. Nothing is added when there are no parameters.
        /// </summary>
        internal static void createBSplines(int iDimension, IwTArray<IwVector3d> avControlPoints, IwTArray<double> aParameters, IwTArray<IwCurve> paCurveList)
        {
            if (aParameters.Size == 0)
            {
                return;
            }
            IwTArray<int> aMultiplicities = new IwTArray<int>();
            aMultiplicities.SetSize(aParameters.Size);
            aMultiplicities[0] = 4;
            for (int i = 1; i < aMultiplicities.Size - 1; i++)
            {
                aMultiplicities[i] = 3;
            }
            aMultiplicities[aMultiplicities.Size - 1] = 4;
            int iOrder = 3;
            IwBSplineCurve rpCurve;
            IwBSplineCurve.CreateCanonical(iDimension, iOrder, avControlPoints, IwBSplineCurveForm.Unspecified, aMultiplicities, aParameters, IwKnotType.UnspecifiedKnots, null, null, out rpCurve);
            paCurveList.Add(rpCurve);
        }

        /// <summary>
        /// True when the point lies on a domain edge within 1e-12 and its tangent component across
        /// that edge is under 1e-3, that is, when it runs along the edge.
        /// </summary>
        internal static bool checkClosedCurveOnCritalPoint(IwExtent2d cr2DDomain, IwVector2d POnCurve, IwVector2d TForPos)
        {
            double dPositionTol = 1E-12;
            double dTangentTol = 0.001;
            bool result = false;
            IwVector2d min = cr2DDomain.Min;
            IwVector2d max = cr2DDomain.Max;
            if (Math.Abs(POnCurve.x - min.x) < dPositionTol && Math.Abs(TForPos.x) < dTangentTol)
            {
                result = true;
            }
            else if (Math.Abs(POnCurve.y - min.y) < dPositionTol && Math.Abs(TForPos.y) < dTangentTol)
            {
                result = true;
            }
            else if (Math.Abs(POnCurve.x - max.x) < dPositionTol && Math.Abs(TForPos.x) < dTangentTol)
            {
                result = true;
            }
            else if (Math.Abs(POnCurve.y - max.y) < dPositionTol && Math.Abs(TForPos.y) < dTangentTol)
            {
                result = true;
            }
            return result;
        }
    }
}
