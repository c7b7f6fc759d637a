/*
 * Finds where two parametric surfaces meet by pairing nodes of two subdivision trees, one built
 * over each surface. SolveBranch walks the node pairs recursively and hands each pair that can't
 * be split further to LocalSolve, which either records a starting guess and its 3D gap or, for an
 * intersection test, grows one summary solution. CleanupPointIntersection re-runs that search and
 * checks each guess far from any existing curve, refining it and tracing any new branch in both
 * directions. computePointsForTangent, ComputeIndicatrixConics and AddDistinctDirection choose
 * tracing directions where the surfaces touch tangentially. The min-distance fields carry the
 * closest pair from LocalSolve back to SolveBranch.
 */
using System;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.BrepOperations
{
    /// <summary>
    /// Extends IwSurfaceIntersector with patch-level seeding, a pass that recovers missed curve
    /// branches, and classification of tangent contact points. Index 0 of the trees, domains and
    /// surfaces always refers to the first surface and index 1 to the second.
    /// </summary>
    public class IwAdvSurfaceIntersection : IwSurfaceIntersector
    {
        /// <summary>
        /// UV parameters on surface 0 and surface 1 of the closest pair recorded by LocalSolve
        /// since SolveBranch last reset m_dMinDistance.
        /// </summary>
        private IwVector2d[] m_vMinDistanceUVs = new IwVector2d[2];
        /// <summary>
        /// Smallest 3D midpoint gap seen by LocalSolve. SolveBranch sets it to the sentinel
        /// 1.7976931348623158E+307 before a local solve, and a value below that sentinel means a
        /// pair was recorded.
        /// </summary>
        private double m_dMinDistance;
        /// <summary>
        /// Tree nodes of the closest pair; only entries 0 and 1 are written.
        /// </summary>
        private IwInt3d m_vMinDistanceNodes;
        /// <summary>
        /// Gates the polar-box test in SolveBranch, which calls TestPolarBoxes only when this is
        /// false. It is saved and restored around each local solve.
        /// </summary>
        private bool m_bSkipPolarBoxTest;

        /// <summary>
        /// Passes both surfaces and their UV domains to the base intersector, which owns
        /// m_cpSurface, m_vUVDomain and the trees that the rest of this class indexes.
        /// </summary>
        public IwAdvSurfaceIntersection(IwSurface crSurface1, IwExtent2d crUVDomain1, IwSurface crSurface2, IwExtent2d crUVDomain2)
            : base(crSurface1, crUVDomain1, crSurface2, crUVDomain2)
        {
        }

        /// <summary>
        /// Seeds new curves from node pairs whose surface normals are clearly apart and whose
        /// overlap box touches no curve in existingCurves. For each such pair it projects back and
        /// forth between the surfaces, runs a tight local intersection, traces the branch both
        /// ways, and passes the result to CleanupUp along with the result arrays.
        /// </summary>
        internal override void CleanupPointIntersection(IwTArray<Curve.IwCurve> existingCurves, IwTArray<Curve.IwCurve> resultCurves1, IwTArray<Curve.IwCurve> resultCurves2, IwTArray<IwTsectCurveType> resultCurveTypes, IwTArray<double> resultValues)
        {
            // The pooled array is handed back in the finally block, so an exception inside the
            // loop can't keep it out of the pool.
            IwSolutionArray solutions = IwSolutionArray.RecycleSolution();
            try
            {
                // Collects every candidate pair using the 3D approximation tolerance and a very
                // large bound. Through LocalSolve, each solution holds UV guesses in
                // m_vStart[0..3] and node indices in m_apNodes.
                SolveIt(IwSolverOperationType.Intersect, IwSolutionRequestedType.All, this.m_d3DApproximationTol, 1.7976931348623158E+307, null, solutions);
                int solutionIndex = 0;
                while (solutionIndex < solutions.Size)
                {
                    IwSolution solution = solutions[solutionIndex];
                    // m_vStart packs the guesses as (u0, v0, u1, v1). Entries 0–1 belong to
                    // surface 0 and entries 2–3 to surface 1.
                    IwVector2d uv0 = new IwVector2d(solution.m_vStart[0], solution.m_vStart[1]);
                    IwVector2d uv1 = new IwVector2d(solution.m_vStart[2], solution.m_vStart[3]);
                    // Node indices stored as numbers in the solution are cast back to ints so they
                    // can address each tree's m_pNodes array.
                    int node0 = (int)solution.m_apNodes[0];
                    int node1 = (int)solution.m_apNodes[1];
                    // Both nodes must carry a patch reference, because GetNodePatch below reads
                    // it.
                    if (!this.m_apTrees[0].m_pNodes[node0].HasPatchRef())
                    {
                        IwAssert.IsTrue(this.m_apTrees[0].m_pNodes[node0].HasPatchRef());
                    }
                    if (!this.m_apTrees[1].m_pNodes[node1].HasPatchRef())
                    {
                        IwAssert.IsTrue(this.m_apTrees[1].m_pNodes[node1].HasPatchRef());
                    }
                    // The owning tree of each subdivision tree is the surface cache that maps a
                    // node to its patch, its surface and its UV sub-domain.
                    IwSurfaceCacheRef cache0 = this.m_apTrees[0].OwningTree as IwSurfaceCacheRef;
                    IwSurfaceCacheRef cache1 = this.m_apTrees[1].OwningTree as IwSurfaceCacheRef;
                    IwPatchRef patch0 = cache0.GetNodePatch(node0);
                    IwPatchRef patch1 = cache1.GetNodePatch(node1);
                    IwSurface surface0 = patch0.GetSurface(cache0);
                    IwExtent2d domain0 = patch0.GetUVDomain(node0, cache0);
                    IwSurface surface1 = patch1.GetSurface(cache1);
                    IwExtent2d domain1 = patch1.GetUVDomain(node1, cache1);
                    IwVector3d normal0 = new IwVector3d();
                    IwVector3d normal1 = new IwVector3d();
                    // Normals are taken on the patch surfaces at the seed UVs, which compare the
                    // local orientation of the two sheets.
                    surface0.EvaluateNormal(uv0, true, true, out normal0);
                    surface1.EvaluateNormal(uv1, true, true, out normal1);
                    double angle;
                    normal0.AngleBetweenInRadians(normal1, out angle);
                    // Folds the angle into [0, π/2] so opposite normals count as parallel. For
                    // example, 170° becomes 10°.
                    if (angle > 1.5707963267948966E+000)
                    {
                        angle = 3.1415926535897931E+000 - angle;
                    }
                    // Only pairs whose folded normal angle is at least 5 degrees go on. Nearly
                    // tangent pairs are left out of this pass.
                    if (!(IwMath.RadiansToDegrees(angle) < 5))
                    {
                        // Overlap region: node 0's box grown by the tolerance, then intersected in
                        // place with node 1's box.
                        IwExtent3d overlapBox = this.m_apTrees[0].GetNodeBBox(node0);
                        overlapBox.ExpandAbsolute(this.m_d3DApproximationTol);
                        overlapBox.Intersect(this.m_apTrees[1].GetNodeBBox(node1), ref overlapBox);
                        bool nearExistingCurve = false;
                        int curveIndex = 0;
                        // If any existing curve's cached tree reaches into the overlap box, the
                        // pair is treated as already covered and no new trace starts from it.
                        while (curveIndex < existingCurves.Size)
                        {
                            IwCurve curve = existingCurves[curveIndex];
                            IwCurveCacheRef curveCache = IwCacheMgr.GetOrCreateObjectCache(IwObjectCacheType.Curve, curve) as IwCurveCacheRef;
                            IwAssert.NotNull(curveCache);
                            if (curveCache.Tree.IntersectsBox(overlapBox))
                            {
                                nearExistingCurve = true;
                                break;
                            }
                            curveIndex++;
                        }
                        if (!nearExistingCurve)
                        {
                            // Grows each patch domain by half its diagonal on every side, which
                            // triples its width. A [0,1]×[0,1] patch becomes
                            // [-0.5,1.5]×[-0.5,1.5], and that result is then clipped to the full
                            // domain.
                            IwVector2d diagonal0 = domain0.DiagonalVector;
                            domain0.AddPoint2d(domain0.Min - ((double)0.5 * diagonal0));
                            domain0.AddPoint2d(domain0.Max + ((double)0.5 * diagonal0));
                            // The clipped result is written back through ref into domain0.
                            // domain0, not the returned copy, is what the containment test and
                            // LocalSurfaceIntersect use.
                            IwExtent2d clippedDomain0 = domain0.Intersect(this.m_vUVDomain[0], ref domain0);
                            IwVector2d diagonal1 = domain1.DiagonalVector;
                            domain1.AddPoint2d(domain1.Min - ((double)0.5 * diagonal1));
                            domain1.AddPoint2d(domain1.Max + ((double)0.5 * diagonal1));
                            IwExtent2d clippedDomain1 = domain1.Intersect(this.m_vUVDomain[1], ref domain1);
                            IwVector3d point0 = new IwVector3d();
                            IwVector3d point1 = new IwVector3d();
                            // One round of alternating projection. The point on surface 1 is
                            // dropped onto surface 0's tangent plane, then the new surface-0 point
                            // is dropped onto surface 1's tangent plane, and each UV is clamped to
                            // the full domain in between.
                            this.m_cpSurface[1].EvaluatePoint(uv1, out point1);
                            this.m_cpSurface[0].DropPointToTangentPlane(uv0, true, true, point1, out uv0);
                            uv0 = this.m_vUVDomain[0].ClampPoint2d(uv0);
                            this.m_cpSurface[0].EvaluatePoint(uv0, out point0);
                            this.m_cpSurface[1].DropPointToTangentPlane(uv1, true, true, point0, out uv1);
                            uv1 = this.m_vUVDomain[1].ClampPoint2d(uv1);
                            // The projected UVs must stay inside both enlarged patch domains.
                            // Otherwise the guess has wandered off this pair and is dropped.
                            if (domain0.ContainsPoint2d(uv0))
                            {
                                if (domain1.ContainsPoint2d(uv1))
                                {
                                    IwSolution localSolution = new IwSolution();
                                    bool found;
                                    // The local intersection runs on the full surfaces but is
                                    // limited to the enlarged domains. Its tolerance is 100 times
                                    // tighter than the 3D approximation tolerance, so the start
                                    // point is more accurate than the trace tolerance.
                                    this.m_cpSurface[0].LocalSurfaceIntersect(domain0, this.m_cpSurface[1], domain1, this.m_d3DApproximationTol / 100, uv0, uv1, null, null, false, out found, ref localSolution);
                                    if (found)
                                    {
                                        // The converged UVs come back in the same (u0, v0, u1, v1)
                                        // layout as the seed solutions.
                                        IwVector2d startUV0 = new IwVector2d(localSolution.m_vStart[0], localSolution.m_vStart[1]);
                                        IwVector3d startPoint = new IwVector3d();
                                        this.m_cpSurface[0].EvaluatePoint(startUV0, out startPoint);
                                        IwVector2d startUV1 = new IwVector2d(localSolution.m_vStart[2], localSolution.m_vStart[3]);
                                        IwVector3d startNormal0 = new IwVector3d();
                                        IwVector3d startNormal1 = new IwVector3d();
                                        this.m_cpSurface[0].EvaluateNormal(startUV0, true, true, out startNormal0);
                                        this.m_cpSurface[1].EvaluateNormal(startUV1, true, true, out startNormal1);
                                        double startAngle;
                                        // Repeats the folded normal-angle check at the converged
                                        // point, this time requiring at least 2 degrees. A seed
                                        // can pass the 5-degree test yet converge onto a
                                        // near-tangent spot.
                                        startNormal0.AngleBetweenInRadians(startNormal1, out startAngle);
                                        if (startAngle > 1.5707963267948966E+000)
                                        {
                                            startAngle = 3.1415926535897931E+000 - startAngle;
                                        }
                                        if (!(IwMath.RadiansToDegrees(startAngle) < 2))
                                        {
                                            // A point that already lies on an existing curve would
                                            // only reproduce that curve, so it is skipped.
                                            if (!this.IsPointOnCurve(startPoint, existingCurves))
                                            {
                                                // Pairs the converged UVs on surface 0 and surface 1
                                                // as the input to evaluateIntersectionPoint.
                                                IwVector2d[] startUVs = new IwVector2d[2]
                                                {
                                                    startUV0,
                                                    new IwVector2d(localSolution.m_vStart[2], localSolution.m_vStart[3])
                                                };
                                                IwTsectPnt tsectPoint = new IwTsectPnt();
                                                IwTArray<IwTsectPnt> extraPoints = new IwTArray<IwTsectPnt>(4);
                                                // Tracing goes ahead only when
                                                // evaluateIntersectionPoint returns false, and in
                                                // that case it must not have produced extra branch
                                                // points.
                                                if (!this.evaluateIntersectionPoint(startUVs, tsectPoint, null, null, extraPoints))
                                                {
                                                    IwAssert.IsTrue(extraPoints.Size == 0);
                                                    // m_pStartPoint and m_dCurveTraceDirection are
                                                    // shared state that the tracer reads. They have to
                                                    // be set before Line_ptsOnSurfacesTrace runs.
                                                    this.m_pStartPoint = tsectPoint;
                                                    this.m_dCurveTraceDirection = 1;
                                                    bool tracedForward = this.Line_ptsOnSurfacesTrace(tsectPoint, existingCurves);
                                                    // An open curve is traced a second time with
                                                    // direction -1 from the same start point. The stored
                                                    // points are reversed before that trace and reversed
                                                    // again after it, so the final list runs in the
                                                    // forward direction with the start point inside it.
                                                    if (!this.m_bCurveIsClosed)
                                                    {
                                                        this.reverseCurvePoints();
                                                        this.m_dCurveTraceDirection = -((double)1);
                                                        bool tracedBackward = this.Line_ptsOnSurfacesTrace(tsectPoint, existingCurves);
                                                        // The direction goes back to +1 so later code that
                                                        // scales tangents by m_dCurveTraceDirection sees the
                                                        // forward sense.
                                                        this.m_dCurveTraceDirection = 1;
                                                        this.reverseCurvePoints();
                                                    }
                                                    // CleanupUp turns the traced points into curves in
                                                    // the result arrays. Clearing m_pStartPoint
                                                    // afterwards keeps the next seed from reusing this
                                                    // start.
                                                    this.CleanupUp(existingCurves, resultCurves1, resultCurves2, resultCurveTypes, resultValues);
                                                    this.m_pStartPoint = null;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    solutionIndex++;
                }
            }
            finally
            {
                IwSolutionArray.RecycleSolution(solutions);
            }
        }

        /// <summary>
        /// Chooses the tracing tangent at a point where the surfaces touch, and stores it in
        /// point.m_v3DCurvePV[1] and the point type in m_ePointType. If one surface is planar at
        /// the point, the other surface's principal curvatures decide the result. Otherwise the
        /// curvature conics of both surfaces are compared and intersected to find shared
        /// directions. Extra branch directions at a singular start point go into extraPoints as
        /// copies of point.
        /// </summary>
        internal override void computePointsForTangent(IwVector2d[] uvPoints, IwTsectPnt point, IwTArray<IwTsectPnt> extraPoints)
        {
            // extraPoints is cleared on entry, so it only ever holds branches found by this call.
            extraPoints.ReSet();
            // 99 marks "no planar surface". Otherwise it holds the index of the planar surface.
            int planarSurface = 99;
            IwSurfaceSideType sideType1;
            IwSurfaceSideType sideType2;
            // In a self-intersection the two UV points lie on one surface. When they are within
            // 1e-6 of each other the point is marked singular with a zero tangent, and the method
            // returns either way without any curvature analysis.
            if (this.m_bDoingSelfIntersection)
            {
                double uvDistance = point.m_vUVCurvePV[0, 0].DistanceBetween(point.m_vUVCurvePV[1, 0]);
                double uvTolerance = ((double)1) / 1000000;
                if (uvDistance < uvTolerance)
                {
                    point.m_ePointType = IwIntersectionPointType.IW_IP_SINGULARITY;
                    point.m_v3DCurvePV[1].Set(0, 0, 0);
                }
                return;
            }
            // Each surface's local shape is classified from its [2,2], [0,2] and [2,0] entries.
            // Both calls write the same side-type outputs, so only the returned types are used.
            IwLocalSurfaceType localType0 = IwSurface.iwsurf_ComputeSurfacePointType(point.m_vSurfacePV[0][2, 2], point.m_vSurfacePV[0][0, 2], point.m_vSurfacePV[0][2, 0], out sideType1, out sideType2);
            IwLocalSurfaceType localType1 = IwSurface.iwsurf_ComputeSurfacePointType(point.m_vSurfacePV[1][2, 2], point.m_vSurfacePV[1][0, 2], point.m_vSurfacePV[1][2, 0], out sideType1, out sideType2);
            // Surface 0 is checked first, so when both surfaces are planar it is the one treated
            // as the plane.
            if (localType0 == IwLocalSurfaceType.Planar)
            {
                planarSurface = 0;
            }
            else if (localType1 == IwLocalSurfaceType.Planar)
            {
                planarSurface = 1;
            }
            int directionCount = 0;
            IwVector3d[] directions = new IwVector3d[8];
            // Planar case. The intersection direction follows from the principal curvatures of the
            // non-planar surface alone.
            if (planarSurface != 99)
            {
                int otherSurface = 1 - planarSurface;
                double geomValue1;
                double geomValue2;
                double curvature1;
                double curvature2;
                IwVector3d geomVector1 = new IwVector3d();
                IwVector3d geomVector2 = new IwVector3d();
                IwVector3d principalDir1 = new IwVector3d();
                IwVector3d principalDir2 = new IwVector3d();
                // Yields the principal curvatures curvature1 and curvature2 of the other surface
                // and their principal directions.
                IwSurface.iwsurf_EvaluateGeometric(point.m_vSurfacePV[otherSurface], out geomValue1, out geomValue2, out curvature1, out curvature2, out geomVector1, out geomVector2, out principalDir1, out principalDir2);
                bool flipped = false;
                // When the [2,2] vectors of the two surfaces point apart (dot product below
                // 1e-12), the principal directions are negated so they stay consistent with the
                // planar surface's side.
                if (point.m_vSurfacePV[otherSurface][2, 2].Dot(point.m_vSurfacePV[planarSurface][2, 2]) < 1.0000000000000001E-012)
                {
                    flipped = true;
                    principalDir1 = -principalDir1;
                    principalDir2 = -principalDir2;
                }
                // If only curvature1 is near zero (|k| < 1e-6), the surface is straight along
                // principalDir1, and the contact follows that direction as a tangent curve. For
                // example, k1 = 0 and k2 = 0.5 give principalDir1.
                if (Math.Abs(curvature1) < ((double)1) / 1000000)
                {
                    if (Math.Abs(curvature2) > ((double)1) / 1000000)
                    {
                        point.m_v3DCurvePV[1] = principalDir1 * this.m_dCurveTraceDirection;
                        point.m_ePointType = IwIntersectionPointType.IW_IP_TANGENT_CURVE;
                        return;
                    }
                }
                // This is the mirror case: only curvature2 is near zero, and the contact curve
                // runs along principalDir2.
                if (Math.Abs(curvature2) < ((double)1) / 1000000)
                {
                    if (Math.Abs(curvature1) > ((double)1) / 1000000)
                    {
                        point.m_v3DCurvePV[1] = principalDir2 * this.m_dCurveTraceDirection;
                        point.m_ePointType = IwIntersectionPointType.IW_IP_TANGENT_CURVE;
                        return;
                    }
                }
                // Curvatures of opposite sign make a saddle, so the plane cuts it along two
                // crossing branches. The point becomes singular with four directions, ±dirA and
                // ±dirB.
                if (curvature1 * curvature2 < 0)
                {
                    point.m_ePointType = IwIntersectionPointType.IW_IP_SINGULARITY;
                    double scale = 1.0E+004;
                    double squared = (1.0 - (curvature1 * scale) * scale) / curvature2;
                    // A negative radicand is clamped to zero before the square root. dirA and dirB
                    // then both equal the scaled principalDir1.
                    if (squared < 0)
                    {
                        squared = 0;
                    }
                    double root = IwMath.Sqrt(squared);
                    IwVector3d dirA = scale * principalDir1 + root * principalDir2;
                    IwVector3d dirB = scale * principalDir1 - root * principalDir2;
                    // dirA and dirB swap when the principal directions were negated above, so
                    // their order stays tied to the orientation.
                    if (flipped)
                    {
                        IwVector3d swap = dirA;
                        dirA = dirB;
                        dirB = swap;
                    }
                    dirA.Unitize();
                    IwVector3d dirANeg = -dirA;
                    dirB.Unitize();
                    IwVector3d dirBNeg = -dirB;
                    // In this branch the four directions are scaled by the trace direction.
                    // Execution then falls through to the shared direction-count logic below.
                    directionCount = 4;
                    directions[0] = dirA * this.m_dCurveTraceDirection;
                    directions[1] = dirANeg * this.m_dCurveTraceDirection;
                    directions[2] = dirB * this.m_dCurveTraceDirection;
                    directions[3] = dirBNeg * this.m_dCurveTraceDirection;
                }
                else
                {
                    // In every other case (for example, both curvatures of the same sign) the
                    // plane touches at an isolated point, so there is no curve to trace.
                    point.m_ePointType = IwIntersectionPointType.IW_IP_TANGENT_POINT;
                    return;
                }
            }
            else
            {
                IwTArray<IwConic> positiveConics0 = new IwTArray<Curve.IwConic>();
                IwTArray<IwConic> negativeConics0 = new IwTArray<Curve.IwConic>();
                IwTArray<IwConic> positiveConics1 = new IwTArray<Curve.IwConic>();
                IwTArray<IwConic> negativeConics1 = new IwTArray<Curve.IwConic>();
                double curvatureA0;
                double curvatureB0;
                IwVector3d directionA0 = new IwVector3d();
                IwVector3d directionB0 = new IwVector3d();
                // The conics describe each surface's curvature in its own principal frame
                // (directionA, directionB).
                this.ComputeIndicatrixConics(point.m_vSurfacePV[0], point.m_vSurfacePV[0][2, 2], positiveConics0, negativeConics0, out directionA0, out directionB0, out curvatureA0, out curvatureB0);
                double curvatureA1;
                double curvatureB1;
                IwVector3d directionA1 = new IwVector3d();
                IwVector3d directionB1 = new IwVector3d();
                // Surface 0's [2,2] vector is the reference here too, so surface 1's curvature
                // signs are measured on the same side as surface 0's and the conics are
                // comparable.
                this.ComputeIndicatrixConics(point.m_vSurfacePV[1], point.m_vSurfacePV[0][2, 2], positiveConics1, negativeConics1, out directionA1, out directionB1, out curvatureA1, out curvatureB1);
                // The tolerance is relative, 1e-12·(1 + |kA0|). When kA0 ≈ kB0, surface 0 bends
                // equally in every direction, so only the curvature values of the two surfaces are
                // compared, not their directions.
                double tolerance = 1.0000000000000001E-012 * (1 + Math.Abs(curvatureA0));
                if (Math.Abs(curvatureA0 - curvatureB0) < tolerance)
                {
                    if (Math.Abs(curvatureA0 - curvatureA1) < ((double)1) / 1000000)
                    {
                        if (Math.Abs(curvatureB0 - curvatureB1) < ((double)1) / 1000000)
                        {
                            // Both curvature pairs agree, so the surfaces match to second order
                            // and the point counts as coincidence.
                            point.m_ePointType = IwIntersectionPointType.IW_IP_COINCIDENCE;
                            return;
                        }
                        // Only the A curvatures agree. The shared bending direction comes from
                        // surface 1's frame, because surface 0 has no preferred direction.
                        point.m_v3DCurvePV[1] = directionA1 * this.m_dCurveTraceDirection;
                        point.m_ePointType = IwIntersectionPointType.IW_IP_TANGENT_CURVE;
                        return;
                    }
                    else
                    {
                        if (Math.Abs(curvatureB0 - curvatureB1) < ((double)1) / 1000000)
                        {
                            point.m_v3DCurvePV[1] = directionB1 * this.m_dCurveTraceDirection;
                            point.m_ePointType = IwIntersectionPointType.IW_IP_TANGENT_CURVE;
                            return;
                        }
                    }
                }
                // This is the same umbilic test for surface 1. Any direction it picks comes from
                // surface 0's frame.
                tolerance = 1.0000000000000001E-012 * (1 + Math.Abs(curvatureA1));
                if (Math.Abs(curvatureA1 - curvatureB1) < tolerance)
                {
                    if (Math.Abs(curvatureA0 - curvatureA1) < ((double)1) / 1000000)
                    {
                        if (Math.Abs(curvatureB0 - curvatureB1) < ((double)1) / 1000000)
                        {
                            point.m_ePointType = IwIntersectionPointType.IW_IP_COINCIDENCE;
                            return;
                        }
                        point.m_v3DCurvePV[1] = directionA0 * this.m_dCurveTraceDirection;
                        point.m_ePointType = IwIntersectionPointType.IW_IP_TANGENT_CURVE;
                        return;
                    }
                    else
                    {
                        if (Math.Abs(curvatureB0 - curvatureB1) < ((double)1) / 1000000)
                        {
                            point.m_v3DCurvePV[1] = directionB0 * this.m_dCurveTraceDirection;
                            point.m_ePointType = IwIntersectionPointType.IW_IP_TANGENT_CURVE;
                            return;
                        }
                    }
                }
                // Product of the two A principal directions. When its length is under 1e-4, the
                // frames are treated as aligned, and the curvatures are compared A with A and B
                // with B.
                IwVector3d crossAA = directionA0 * directionA1;
                IwVector3d crossAB;
                if (crossAA.Length() < 9.999999999999999E-05)
                {
                    if (Math.Abs(curvatureA0 - curvatureA1) < ((double)1) / 1000000)
                    {
                        if (Math.Abs(curvatureB0 - curvatureB1) < ((double)1) / 1000000)
                        {
                            // Both pairs agree with aligned frames, so all four principal
                            // directions are candidates.
                            directionCount = 4;
                            directions[0] = directionA0;
                            directions[1] = -directionA0;
                            directions[2] = directionB0;
                            directions[3] = -directionB0;
                            point.m_v3DCurvePV[1] = directions[0];
                            // While a curve is being traced, the candidate closest in angle to the
                            // previous point's tangent is kept, so the trace continues smoothly
                            // through the point.
                            IwTsectPnt lastPoint = this.m_vCurvePoints.LastNodeInList;
                            if (lastPoint != null)
                            {
                                double bestAngle;
                                lastPoint.m_v3DCurvePV[1].AngleBetweenInRadians(directions[0], out bestAngle);
                                for (int dirIndex = 1; dirIndex < directionCount; dirIndex++)
                                {
                                    double dirAngle;
                                    lastPoint.m_v3DCurvePV[1].AngleBetweenInRadians(directions[dirIndex], out dirAngle);
                                    if (dirAngle < bestAngle)
                                    {
                                        bestAngle = dirAngle;
                                        point.m_v3DCurvePV[1] = directions[dirIndex];
                                    }
                                }
                                point.m_ePointType = IwIntersectionPointType.IW_IP_SINGULARITY;
                                return;
                            }
                            else
                            {
                                // With no previous point, the principal direction of smaller
                                // curvature magnitude is taken. For example, kA0 = 2 and kB0 = 0.5
                                // give directionB0.
                                point.m_v3DCurvePV[1] = directionA0 * this.m_dCurveTraceDirection;
                                if (Math.Abs(curvatureB0) < Math.Abs(curvatureA0))
                                {
                                    point.m_v3DCurvePV[1] = directionB0 * this.m_dCurveTraceDirection;
                                }
                                point.m_ePointType = IwIntersectionPointType.IW_IP_COINCIDENCE;
                                return;
                            }
                        }
                        else
                        {
                            // Only the A curvatures match, so the contact curve follows
                            // directionA0.
                            point.m_v3DCurvePV[1] = directionA0 * this.m_dCurveTraceDirection;
                            point.m_ePointType = IwIntersectionPointType.IW_IP_TANGENT_CURVE;
                            return;
                        }
                    }
                    else
                    {
                        // Only the B curvatures match, so the contact curve follows directionB0.
                        if (Math.Abs(curvatureB0 - curvatureB1) < ((double)1) / 1000000)
                        {
                            point.m_v3DCurvePV[1] = directionB0 * this.m_dCurveTraceDirection;
                            point.m_ePointType = IwIntersectionPointType.IW_IP_TANGENT_CURVE;
                            return;
                        }
                    }
                }
                // This tests the crossed alignment, where surface 0's A direction lines up with
                // surface 1's B direction, so the curvatures are compared A0 with B1 and B0 with
                // A1.
                crossAB = directionA0 * directionB1;
                if (crossAB.Length() < 9.999999999999999E-05)
                {
                    if (Math.Abs(curvatureA0 - curvatureB1) < ((double)1) / 1000000)
                    {
                        if (Math.Abs(curvatureB0 - curvatureA1) < ((double)1) / 1000000)
                        {
                            // This keeps the same result as the aligned case, with directionA0
                            // taken when both crossed pairs agree.
                            point.m_v3DCurvePV[1] = directionA0 * this.m_dCurveTraceDirection;
                            point.m_ePointType = IwIntersectionPointType.IW_IP_COINCIDENCE;
                            return;
                        }
                        point.m_v3DCurvePV[1] = directionA0 * this.m_dCurveTraceDirection;
                        point.m_ePointType = IwIntersectionPointType.IW_IP_TANGENT_CURVE;
                        return;
                    }
                    else
                    {
                        if (Math.Abs(curvatureB0 - curvatureA1) < ((double)1) / 1000000)
                        {
                            point.m_v3DCurvePV[1] = directionB0 * this.m_dCurveTraceDirection;
                            point.m_ePointType = IwIntersectionPointType.IW_IP_TANGENT_CURVE;
                            return;
                        }
                    }
                }
                double rotation;
                // Angle about surface 0's [2,2] vector from directionA0 to directionA1. It is used
                // to turn surface 1's conics into surface 0's frame.
                point.m_vSurfacePV[0][2, 2].CCWAngleBetweenInRadians(directionA0, directionA1, out rotation);
                // Rotating every conic of surface 1 about the origin by that angle puts both sets
                // of conics in one plane frame, where they can be intersected directly.
                for (int positiveIndex = 0; positiveIndex < positiveConics1.Size; positiveIndex++)
                {
                    positiveConics1[positiveIndex].Transform2D(rotation, new IwVector2d(0, 0));
                }
                for (int negativeIndex = 0; negativeIndex < negativeConics1.Size; negativeIndex++)
                {
                    negativeConics1[negativeIndex].Transform2D(rotation, new IwVector2d(0, 0));
                }
                // One pooled solution array is reused for every conic pair and returned in
                // finally.
                IwSolutionArray conicSolutions = IwSolutionArray.RecycleSolution();
                try
                {
                    for (int conicIndex0 = 0; conicIndex0 < positiveConics0.Size; conicIndex0++)
                    {
                        for (int conicIndex1 = 0; conicIndex1 < positiveConics1.Size; conicIndex1++)
                        {
                            // Only conics of the same sign are intersected. A shared point marks a
                            // direction in which both surfaces bend equally, and the intersection
                            // uses a tolerance of 1e-4.
                            positiveConics0[conicIndex0].IntersectConic(positiveConics0[conicIndex0].NaturalInterval, positiveConics1[conicIndex1], positiveConics1[conicIndex1].NaturalInterval, 9.999999999999999E-05, conicSolutions);
                            for (int solutionIndex = 0; solutionIndex < conicSolutions.Size; solutionIndex++)
                            {
                                IwSolution conicSolution = conicSolutions[solutionIndex];
                                double param = conicSolution.m_vStart[0];
                                IwVector3d conicPoint = new IwVector3d();
                                positiveConics0[conicIndex0].EvaluatePoint(param, out conicPoint);
                                conicPoint.Unitize();
                                // The unitized 2D intersection point (x, y) maps back to 3D as
                                // x·directionA0 + y·directionB0 in surface 0's principal frame.
                                IwVector3d direction = conicPoint.x * directionA0 + conicPoint.y * directionB0;
                                direction.Unitize();
                                // Directions within about 26 degrees of one already found are
                                // dropped, so one crossing isn't counted several times.
                                IwAdvSurfaceIntersection.AddDistinctDirection(direction, ref directionCount, directions);
                            }
                        }
                    }
                    // The same search repeats for the negative-curvature conics.
                    for (int negIndex0 = 0; negIndex0 < negativeConics0.Size; negIndex0++)
                    {
                        for (int negIndex1 = 0; negIndex1 < negativeConics1.Size; negIndex1++)
                        {
                            negativeConics0[negIndex0].IntersectConic(negativeConics0[negIndex0].NaturalInterval, negativeConics1[negIndex1], negativeConics1[negIndex1].NaturalInterval, 9.999999999999999E-05, conicSolutions);
                            for (int negSolutionIndex = 0; negSolutionIndex < conicSolutions.Size; negSolutionIndex++)
                            {
                                IwSolution negSolution = conicSolutions[negSolutionIndex];
                                double negParam = negSolution.m_vStart[0];
                                IwVector3d negPoint = new IwVector3d();
                                negativeConics0[negIndex0].EvaluatePoint(negParam, out negPoint);
                                negPoint.Unitize();
                                IwVector3d negDirection = negPoint.x * directionA0 + negPoint.y * directionB0;
                                negDirection.Unitize();
                                IwAdvSurfaceIntersection.AddDistinctDirection(negDirection, ref directionCount, directions);
                            }
                        }
                    }
                }
                finally
                {
                    IwSolutionArray.RecycleSolution(conicSolutions);
                }
            }
            // Two directions mean a single curve passes through. A tangent-curve point keeps
            // directions[0], unless the previous traced point's tangent is closer in angle to
            // directions[1].
            if (directionCount == 2)
            {
                point.m_v3DCurvePV[1] = directions[0];
                point.m_ePointType = IwIntersectionPointType.IW_IP_TANGENT_CURVE;
                IwTsectPnt previousPoint = this.m_vCurvePoints.LastNodeInList;
                if (previousPoint != null)
                {
                    double angle0;
                    double angle1;
                    previousPoint.m_v3DCurvePV[1].AngleBetweenInRadians(directions[0], out angle0);
                    previousPoint.m_v3DCurvePV[1].AngleBetweenInRadians(directions[1], out angle1);
                    if (angle0 > angle1)
                    {
                        point.m_v3DCurvePV[1] = directions[1];
                    }
                    return;
                }
                else
                {
                    return;
                }
            }
            // No direction at all means the surfaces touch only at this point.
            if (directionCount == 0)
            {
                point.m_ePointType = IwIntersectionPointType.IW_IP_TANGENT_POINT;
                return;
            }
            // Three or more directions mean branches cross here. Only the first four are used, and
            // the point is marked singular.
            if ((directionCount == 4) || (directionCount == 3) || (directionCount > 4))
            {
                if (directionCount > 4)
                {
                    directionCount = 4;
                }
                point.m_ePointType = IwIntersectionPointType.IW_IP_SINGULARITY;
                // Without a previous point this is the start of a trace. Every branch whose first
                // step stays inside both domains is kept.
                IwTsectPnt priorPoint = this.m_vCurvePoints.LastNodeInList;
                if (priorPoint == null)
                {
                    IwVector2d[] uvDirections0 = new IwVector2d[4];
                    IwVector2d[] uvDirections1 = new IwVector2d[4];
                    // Each 3D direction is expressed as a UV direction on each surface using that
                    // surface's [1,0] and [0,1] vectors.
                    IwStatus status0 = IwSurface.iwsurf_DropVectors(point.m_vSurfacePV[0][1, 0], point.m_vSurfacePV[0][0, 1], directionCount, directions, uvDirections0);
                    IwStatus status1 = IwSurface.iwsurf_DropVectors(point.m_vSurfacePV[1][1, 0], point.m_vSurfacePV[1][0, 1], directionCount, directions, uvDirections1);
                    point.m_v3DCurvePV[1] = directions[0];
                    int acceptedCount = 0;
                    for (int dirIndex = 0; dirIndex < directionCount; dirIndex++)
                    {
                        // A step of 1e-6 in UV along the dropped direction, tested against the
                        // domain with a 1e-11 margin, rules out branches that leave the parameter
                        // domain at once. This matters at edges and corners.
                        IwVector2d stepUV0 = point.m_vUVCurvePV[0, 0] + ((double)1) / 1000000 * uvDirections0[dirIndex];
                        if (this.m_vUVDomain[0].ContainsPoint2d(stepUV0, 1.0E-11))
                        {
                            IwVector2d stepUV1 = point.m_vUVCurvePV[1, 0] + ((double)1) / 1000000 * uvDirections1[dirIndex];
                            if (this.m_vUVDomain[1].ContainsPoint2d(stepUV1, 1.0E-11))
                            {
                                // The first branch that passes becomes this point's tangent. Later
                                // ones are copied into extraPoints with their own tangents. If
                                // none passes, directions[0] stays.
                                if (acceptedCount++ == 0)
                                {
                                    point.m_v3DCurvePV[1] = directions[dirIndex];
                                }
                                else
                                {
                                    IwTsectPnt extraPoint = new IwTsectPnt(point);
                                    extraPoint.m_v3DCurvePV[1] = directions[dirIndex];
                                    extraPoints.Add(extraPoint);
                                }
                            }
                        }
                    }
                }
                else
                {
                    // During a trace only one branch is followed: the candidate closest in angle
                    // to the previous tangent.
                    point.m_v3DCurvePV[1] = directions[0];
                    double minAngle;
                    priorPoint.m_v3DCurvePV[1].AngleBetweenInRadians(directions[0], out minAngle);
                    for (int candidateIndex = 1; candidateIndex < directionCount; candidateIndex++)
                    {
                        double candidateAngle;
                        priorPoint.m_v3DCurvePV[1].AngleBetweenInRadians(directions[candidateIndex], out candidateAngle);
                        if (candidateAngle < minAngle)
                        {
                            minAngle = candidateAngle;
                            point.m_v3DCurvePV[1] = directions[candidateIndex];
                        }
                    }
                }
                return;
            }
            else
            {
                // Only a count of one reaches this branch, and it asserts.
                IwAssert.Fails();
                IwAssert.Fails();
                return;
            }
        }

        /// <summary>
        /// Handles one leaf pair of patches. With the Intersect operation it stores a 4-variable
        /// seed solution (uv0, uv1) with its 3D midpoint gap and updates the closest-pair fields.
        /// With IntersectionTest it merges the pair into the single summary solution at index 0.
        /// Any other operation adds nothing.
        /// </summary>
        public override void LocalSolve(int tree0Node, int tree1Node, int tree2Node, out bool rbNeedsMoreSubdivision)
        {
            // LocalSolve always reports false for rbNeedsMoreSubdivision. SolveBranch decides on
            // splitting before calling it.
            rbNeedsMoreSubdivision = false;
            int node0 = tree0Node;
            IwSurfaceCacheRef cache0 = this.m_apTrees[0].OwningTree as IwSurfaceCacheRef;
            if (!this.m_apTrees[0].m_pNodes[node0].HasPatchRef())
            {
                IwAssert.IsTrue(this.m_apTrees[0].m_pNodes[node0].HasPatchRef());
            }
            IwPatchRef patch0 = cache0.GetNodePatch(node0);
            IwAssert.NotNull(patch0);
            int node1 = tree1Node;
            IwSurfaceCacheRef cache1 = this.m_apTrees[1].OwningTree as IwSurfaceCacheRef;
            if (!this.m_apTrees[1].m_pNodes[node1].HasPatchRef())
            {
                IwAssert.IsTrue(this.m_apTrees[1].m_pNodes[node1].HasPatchRef());
            }
            IwPatchRef patch1 = cache1.GetNodePatch(node1);
            IwAssert.NotNull(patch1);
            IwSurface surface0 = patch0.GetSurface(cache0);
            IwExtent2d domain0 = patch0.GetUVDomain(node0, cache0);
            IwSurface surface1 = patch1.GetSurface(cache1);
            IwExtent2d domain1 = patch1.GetUVDomain(node1, cache1);
            // A patch whose domain lies fully outside the active domain of its surface can't add
            // anything, so it is skipped.
            if (domain0.AreDisjoint(this.m_vUVDomain[0]))
            {
                return;
            }
            else if (domain1.AreDisjoint(this.m_vUVDomain[1]))
            {
                return;
            }
            else
            {
                // In a self-intersection both trees cover one surface. Patch pairs with
                // overlapping UV domains are skipped, so a patch is never matched with itself or a
                // region it shares.
                if (this.m_bDoingSelfIntersection)
                {
                    if (!domain0.AreDisjoint(domain1))
                    {
                        return;
                    }
                }
                if (this.m_eSolverOperation == IwSolverOperationType.Intersect)
                {
                    // Patch 0's pseudo box is grown by the 3D tolerance before the overlap test,
                    // so pairs that touch within the tolerance still count.
                    IwPseudoBox pseudoBox = patch0.GetPseudoBox(node0, cache0);
                    pseudoBox.ExpandAbsolute(this.m_d3dTolerance);
                    if (!pseudoBox.AreDisjoint(patch1.GetPseudoBox(node1, cache1)))
                    {
                        IwVector3d diagonal0 = this.m_apTrees[0].GetNodeBBox(node0).DiagonalVector;
                        IwVector3d diagonal1 = this.m_apTrees[1].GetNodeBBox(node1).DiagonalVector;
                        IwVector3d midPoint0 = new IwVector3d();
                        IwVector3d midPoint1 = new IwVector3d();
                        // The seed starts at the UV centre of each patch. Its value is the 3D
                        // distance between the two centre points.
                        surface0.EvaluatePoint(domain0.Evaluate(0.5, 0.5), out midPoint0);
                        surface1.EvaluatePoint(domain1.Evaluate(0.5, 0.5), out midPoint1);
                        IwVector2d uv0 = domain0.Evaluate(0.5, 0.5);
                        IwVector2d uv1 = domain1.Evaluate(0.5, 0.5);
                        double distance = midPoint0.DistanceBetween(midPoint1);
                        // When patch 0 is more than four times the size of patch 1 (by box
                        // diagonal), the small patch's centre is projected onto the large one,
                        // because the large patch's centre can be far from the contact. The
                        // projected UV is kept only if it lowers the distance.
                        if (diagonal0.Length() > 4 * diagonal1.Length())
                        {
                            IwVector2d droppedUV0 = new IwVector2d();
                            surface0.DropPointToTangentPlane(uv0, true, true, midPoint1, out droppedUV0);
                            IwVector2d clampedUV0 = domain0.ClampPoint2d(droppedUV0);
                            IwVector3d point0 = new IwVector3d();
                            surface0.EvaluatePoint(clampedUV0, out point0);
                            double distance0 = point0.DistanceBetween(midPoint1);
                            if (distance0 < distance)
                            {
                                uv0 = clampedUV0;
                                distance = distance0;
                            }
                        }
                        else
                        {
                            // This is the mirror case, where patch 1 is the larger one.
                            if (diagonal1.Length() > 4 * diagonal0.Length())
                            {
                                IwVector2d droppedUV1 = new IwVector2d();
                                surface1.DropPointToTangentPlane(uv1, true, true, midPoint0, out droppedUV1);
                                IwVector2d clampedUV1 = domain1.ClampPoint2d(droppedUV1);
                                IwVector3d point1 = new IwVector3d();
                                surface1.EvaluatePoint(clampedUV1, out point1);
                                double distance1 = point1.DistanceBetween(midPoint0);
                                if (distance1 < distance)
                                {
                                    uv1 = clampedUV1;
                                    distance = distance1;
                                }
                            }
                        }
                        // Solution layout: m_apNodes holds the node pair, m_vStart[0..3] holds
                        // (u0, v0, u1, v1), and m_dSolutionValue holds the gap.
                        // CleanupPointIntersection reads this layout.
                        IwSolution solution = new IwSolution();
                        solution.m_apNodes[0] = tree0Node;
                        solution.m_apNodes[1] = tree1Node;
                        solution.m_lNumVariables = 0;
                        solution.m_eSolutionType = IwSolutionType.SingleValue;
                        solution.m_lNumVariables = 4;
                        solution.m_vStart[0] = uv0.x;
                        solution.m_vStart[1] = uv0.y;
                        solution.m_vStart[2] = uv1.x;
                        solution.m_vStart[3] = uv1.y;
                        solution.m_vStart.m_dSolutionValue = distance;
                        this.m_pSolutions.Add(solution);
                        // Keeps the closest pair since the last reset in SolveBranch. SolveBranch
                        // later adds it as one extra solution.
                        if (distance < this.m_dMinDistance)
                        {
                            this.m_dMinDistance = distance;
                            this.m_vMinDistanceUVs[0] = uv0;
                            this.m_vMinDistanceUVs[1] = uv1;
                            this.m_vMinDistanceNodes[0] = tree0Node;
                            this.m_vMinDistanceNodes[1] = tree1Node;
                        }
                    }
                }
                else
                {
                    // An intersection test only needs to know whether any pair overlaps and where.
                    // Everything accumulates in one solution at index 0.
                    if (this.m_eSolverOperation == IwSolverOperationType.IntersectionTest)
                    {
                        IwPseudoBox testBox = patch0.GetPseudoBox(node0, cache0);
                        testBox.ExpandAbsolute(this.m_d3dTolerance);
                        if (!testBox.AreDisjoint(patch1.GetPseudoBox(node1, cache1)))
                        {
                            IwExtent3d box0 = this.m_apTrees[0].GetNodeBBox(node0);
                            box0.ExpandAbsolute(this.m_d3dTolerance);
                            IwExtent3d overlapBox = new IwExtent3d();
                            box0.Intersect(this.m_apTrees[1].GetNodeBBox(node1), ref overlapBox);
                            IwSolution testSolution;
                            // The first overlapping pair creates the summary. m_vStart[0..5] holds
                            // the overlap box min and max, m_vStart[6] holds a hit count starting
                            // at 1, and m_vEnd[0..7] holds both patch domains as (min.x, min.y,
                            // max.x, max.y).
                            if (this.m_pSolutions.Size == 0)
                            {
                                testSolution = new IwSolution();
                                testSolution.m_apNodes[0] = tree0Node;
                                testSolution.m_apNodes[1] = tree1Node;
                                testSolution.m_lNumVariables = 7;
                                testSolution.m_eSolutionType = IwSolutionType.SingleValue;
                                testSolution.m_vStart[6] = 1.0;
                                testSolution.m_vStart[0] = overlapBox.Min.x;
                                testSolution.m_vStart[1] = overlapBox.Min.y;
                                testSolution.m_vStart[2] = overlapBox.Min.z;
                                testSolution.m_vStart[3] = overlapBox.Max.x;
                                testSolution.m_vStart[4] = overlapBox.Max.y;
                                testSolution.m_vStart[5] = overlapBox.Max.z;
                                testSolution.m_vEnd[0] = domain0.Min.x;
                                testSolution.m_vEnd[1] = domain0.Min.y;
                                testSolution.m_vEnd[2] = domain0.Max.x;
                                testSolution.m_vEnd[3] = domain0.Max.y;
                                testSolution.m_vEnd[4] = domain1.Min.x;
                                testSolution.m_vEnd[5] = domain1.Min.y;
                                testSolution.m_vEnd[6] = domain1.Max.x;
                                testSolution.m_vEnd[7] = domain1.Max.y;
                                this.m_pSolutions.Add(testSolution);
                            }
                            else
                            {
                                // Later pairs add 1 to the count and union their boxes and domains
                                // into the stored ones. After three overlapping pairs, m_vStart[6]
                                // is 3 and the stored box covers all three overlaps.
                                testSolution = this.m_pSolutions[0];
                                testSolution.m_vStart[6] = testSolution.m_vStart[6] + 1.0;
                                // Rebuilds the stored box from the flat array so Union can combine
                                // it with this pair's overlap.
                                IwExtent3d storedBox = new IwExtent3d(new IwVector3d(testSolution.m_vStart[0], testSolution.m_vStart[1], testSolution.m_vStart[2]), new IwVector3d(testSolution.m_vStart[3], testSolution.m_vStart[4], testSolution.m_vStart[5]));
                                overlapBox.Union(storedBox, ref overlapBox);
                                testSolution.m_vStart[0] = overlapBox.Min.x;
                                testSolution.m_vStart[1] = overlapBox.Min.y;
                                testSolution.m_vStart[2] = overlapBox.Min.z;
                                testSolution.m_vStart[3] = overlapBox.Max.x;
                                testSolution.m_vStart[4] = overlapBox.Max.y;
                                testSolution.m_vStart[5] = overlapBox.Max.z;
                                IwExtent2d storedDomain0 = new IwExtent2d(new IwVector2d(testSolution.m_vEnd[0], testSolution.m_vEnd[1]), new IwVector2d(testSolution.m_vEnd[2], testSolution.m_vEnd[3]));
                                IwExtent2d storedDomain1 = new IwExtent2d(new IwVector2d(testSolution.m_vEnd[4], testSolution.m_vEnd[5]), new IwVector2d(testSolution.m_vEnd[6], testSolution.m_vEnd[7]));
                                // The union result is written into domain0 and domain1 through
                                // ref, and these are then flattened back into m_vEnd.
                                storedDomain0.Union(domain0, ref domain0);
                                storedDomain1.Union(domain1, ref domain1);
                                testSolution.m_vEnd[0] = domain0.Min.x;
                                testSolution.m_vEnd[1] = domain0.Min.y;
                                testSolution.m_vEnd[2] = domain0.Max.x;
                                testSolution.m_vEnd[3] = domain0.Max.y;
                                testSolution.m_vEnd[4] = domain1.Min.x;
                                testSolution.m_vEnd[5] = domain1.Min.y;
                                testSolution.m_vEnd[6] = domain1.Max.x;
                                testSolution.m_vEnd[7] = domain1.Max.y;
                                this.m_pSolutions[0] = testSolution;
                            }
                        }
                    }
                }
                return;
            }
        }

        /// <summary>
        /// Builds the conics that describe a surface's curvature in its principal frame. Ellipses,
        /// hyperbolas or line pairs are sorted into positive and negative lists by curvature sign,
        /// and the principal directions and signed curvatures are returned. Both lists stay empty
        /// when the surface is flat at the point.
        /// </summary>
        internal void ComputeIndicatrixConics(IwVector3d[,] surfacePV, IwVector3d referenceNormal, IwTArray<IwConic> positiveConics, IwTArray<IwConic> negativeConics, out IwVector3d direction1, out IwVector3d direction2, out double curvature1, out double curvature2)
        {
            // The lists are cleared first, so they only hold this call's conics even when a caller
            // reuses them.
            positiveConics.ReSet();
            negativeConics.ReSet();
            double gaussianCurvature;
            double normalCurvature;
            IwVector3d firstFundForm = new IwVector3d();
            IwVector3d secondFundForm = new IwVector3d();
            IwSurface.iwsurf_EvaluateGeometric(surfacePV, out gaussianCurvature, out normalCurvature, out curvature1, out curvature2, out firstFundForm, out secondFundForm, out direction1, out direction2);
            // When the surface's [2,2] vector opposes the reference, the curvature signs are
            // flipped. Conics from two surfaces then share one sign convention.
            if (referenceNormal.Dot(surfacePV[2, 2]) < 0)
            {
                curvature1 = -curvature1;
                curvature2 = -curvature2;
            }
            // Both curvatures below 1e-12 mean a flat point. No conic is made, and the outputs
            // still hold the principal data.
            if (Math.Abs(curvature1) < 1.0000000000000001E-012)
            {
                if (Math.Abs(curvature2) < 1.0000000000000001E-012)
                {
                    return;
                }
            }
            // A curvature under a thousandth of the other is treated as zero. For example, k1 =
            // 0.0005 and k2 = 1 set k1 to 0, which turns a thin ellipse or hyperbola into a pair
            // of lines.
            if (Math.Abs(curvature1) < Math.Abs(curvature2) / 1000)
            {
                curvature1 = 0;
            }
            if (Math.Abs(curvature2) < Math.Abs(curvature1) / 1000)
            {
                curvature2 = 0;
            }
            // With one curvature zero, the conic is a pair of parallel lines at distance
            // 1/sqrt(|k|), built from the nonzero curvature.
            if (Math.Abs(curvature1) < 1.0000000000000001E-012 || Math.Abs(curvature2) < 1.0000000000000001E-012)
            {
                double curvature = curvature1;
                // The lines lie at π/2 when curvature1 is the nonzero one and at 0 when curvature2
                // is. For k = 4 the value is 1/sqrt(4) = 0.5.
                double angle = 1.5707963267948966E+000;
                if (Math.Abs(curvature) < 1.0000000000000001E-012)
                {
                    curvature = curvature2;
                    angle = 0;
                }
                IwConic line1 = new IwConic(IwConicType.Line, 1 / IwMath.Sqrt(Math.Abs(curvature)), 0);
                IwAssert.NotNull(line1);
                line1.Transform2D(angle, new IwVector2d(0, 0));
                IwConic line2 = new IwConic(IwConicType.Line, 1 / IwMath.Sqrt(Math.Abs(curvature)), 0);
                IwAssert.NotNull(line2);
                // The second line is the first turned by π about the origin, which places it on
                // the opposite side.
                line2.Transform2D(3.1415926535897931E+000 + angle, new IwVector2d(0, 0));
                // The list is chosen by the sign of the nonzero curvature, so only conics of the
                // same sign are intersected later.
                if (curvature > 0)
                {
                    positiveConics.Add(line1);
                    positiveConics.Add(line2);
                }
                else
                {
                    negativeConics.Add(line1);
                    negativeConics.Add(line2);
                }
                return;
            }
            // Same-sign curvatures give one ellipse with values 1/sqrt(|k1|) and 1/sqrt(|k2|). For
            // k1 = 4 and k2 = 1 these are 0.5 and 1.
            if (curvature1 * curvature2 > 0)
            {
                IwConic ellipse = new IwConic(IwConicType.Ellipse, 1 / IwMath.Sqrt(Math.Abs(curvature1)), 1 / IwMath.Sqrt(Math.Abs(curvature2)));
                IwAssert.NotNull(ellipse);
                if (curvature1 > 0)
                {
                    positiveConics.Add(ellipse);
                }
                else
                {
                    negativeConics.Add(ellipse);
                }
            }
            else
            {
                // Opposite-sign curvatures give four hyperbola pieces. Two are built from
                // curvature1 first and listed by its sign, and two from curvature2 first and
                // listed by its sign.
                if (curvature1 * curvature2 < 0)
                {
                    // This first piece has no rotation.
                    IwConic hyperbola = new IwConic(IwConicType.Hyperbola, 1 / IwMath.Sqrt(Math.Abs(curvature1)), 1 / IwMath.Sqrt(Math.Abs(curvature2)));
                    IwAssert.NotNull(hyperbola);
                    if (curvature1 > 0)
                    {
                        positiveConics.Add(hyperbola);
                    }
                    else
                    {
                        negativeConics.Add(hyperbola);
                    }
                    // This piece is turned by π so it covers the opposite side.
                    hyperbola = new IwConic(IwConicType.Hyperbola, 1 / IwMath.Sqrt(Math.Abs(curvature1)), 1 / IwMath.Sqrt(Math.Abs(curvature2)));
                    IwAssert.NotNull(hyperbola);
                    hyperbola.Transform2D(3.1415926535897931E+000, new IwVector2d(0, 0));
                    if (curvature1 > 0)
                    {
                        positiveConics.Add(hyperbola);
                    }
                    else
                    {
                        negativeConics.Add(hyperbola);
                    }
                    // The values are swapped and the piece is turned by π/2, so its axis runs
                    // along curvature2's direction.
                    hyperbola = new IwConic(IwConicType.Hyperbola, 1 / IwMath.Sqrt(Math.Abs(curvature2)), 1 / IwMath.Sqrt(Math.Abs(curvature1)));
                    IwAssert.NotNull(hyperbola);
                    hyperbola.Transform2D(1.5707963267948966E+000, new IwVector2d(0, 0));
                    if (curvature2 > 0)
                    {
                        positiveConics.Add(hyperbola);
                    }
                    else
                    {
                        negativeConics.Add(hyperbola);
                    }
                    // This last piece is turned by 3π/2, opposite the previous one.
                    hyperbola = new IwConic(IwConicType.Hyperbola, 1 / IwMath.Sqrt(Math.Abs(curvature2)), 1 / IwMath.Sqrt(Math.Abs(curvature1)));
                    IwAssert.NotNull(hyperbola);
                    hyperbola.Transform2D(4.7123889803846897E+000, new IwVector2d(0, 0));
                    if (curvature2 > 0)
                    {
                        positiveConics.Add(hyperbola);
                    }
                    else
                    {
                        negativeConics.Add(hyperbola);
                    }
                }
            }
        }

        /// <summary>
        /// Recursive driver for one node pair. Pairs that can't hold answers are dropped,
        /// operations other than Intersect go to the base class, and Intersect pairs are split
        /// until they are ready for LocalSolve. After each local solve, the closest pair found is
        /// added as a further solution.
        /// </summary>
        public override void SolveBranch(int[] alBranch)
        {
            int tree0Node = alBranch[0];
            int tree1Node = alBranch[1];
            // The flag is set before the test below, and TestPolarBoxes runs only when the flag is
            // false at that point.
            this.m_bSkipPolarBoxTest = true;
            // A pair that BranchMayContainAnswers rules out is dropped along with its whole
            // subtree.
            if (this.BranchMayContainAnswers(tree0Node, tree1Node, 0))
            {
                if (this.m_eSolverOperation != IwSolverOperationType.Intersect)
                {
                    base.SolveBranch(alBranch);
                    return;
                }
                else
                {
                    if (this.m_eSolverOperation == IwSolverOperationType.Intersect)
                    {
                        bool solvedLocally = false;
                        bool polarBoxesDisjoint = false;
                        // polarBoxesDisjoint stays false unless the polar-box test runs and finds
                        // the boxes disjoint.
                        if (!this.m_bSkipPolarBoxTest)
                        {
                            this.TestPolarBoxes(tree0Node, tree1Node, out polarBoxesDisjoint);
                        }
                        if (polarBoxesDisjoint)
                        {
                            int node0 = tree0Node;
                            int node1 = tree1Node;
                            // The disjoint-polar-box path runs only when at least one node has a
                            // parent. When both nodes are tree roots nothing more happens for the
                            // pair.
                            if (this.m_apTrees[0].GetParentOfNode(node0) != -1 || this.m_apTrees[1].GetParentOfNode(node1) != -1)
                            {
                                // The flag is saved and restored in finally, so a nested
                                // SolveBranch can't leave it changed for the caller.
                                bool savedSkipFlag = this.m_bSkipPolarBoxTest;
                                try
                                {
                                    this.m_bSkipPolarBoxTest = true;
                                    // Resetting to the sentinel starts a new closest-pair search
                                    // for this solve. Nested SolveBranch calls do the same reset.
                                    this.m_dMinDistance = 1.7976931348623158E+307;
                                    solvedLocally = true;
                                    bool needsMoreSubdivision;
                                    // If the pair can't be split any further it goes straight to
                                    // LocalSolve. Otherwise the chosen tree is split and both
                                    // children are solved.
                                    if (this.AreReadyForLocalSolve(tree0Node, tree1Node, 0))
                                    {
                                        this.LocalSolve(tree0Node, tree1Node, 0, out needsMoreSubdivision);
                                    }
                                    else
                                    {
                                        IwInt3d child1 = new IwInt3d();
                                        IwInt3d child2 = new IwInt3d();
                                        IwInt3d branch = new IwInt3d(tree0Node, tree1Node, 0);
                                        this.Subdivide(branch, ref child1, ref child2);
                                        this.SolveBranch(child1);
                                        this.SolveBranch(child2);
                                    }
                                }
                                finally
                                {
                                    this.m_bSkipPolarBoxTest = savedSkipFlag;
                                }
                            }
                        }
                        else
                        {
                            // In the usual path, a pair is solved locally only when neither tree
                            // can be split.
                            if (this.AreReadyForLocalSolve(tree0Node, tree1Node, 0))
                            {
                                bool savedFlag = this.m_bSkipPolarBoxTest;
                                try
                                {
                                    this.m_bSkipPolarBoxTest = true;
                                    // Sentinel reset, so only this LocalSolve call can set the
                                    // closest pair reported below.
                                    this.m_dMinDistance = 1.7976931348623158E+307;
                                    solvedLocally = true;
                                    bool needsSubdivision;
                                    this.LocalSolve(tree0Node, tree1Node, 0, out needsSubdivision);
                                }
                                finally
                                {
                                    this.m_bSkipPolarBoxTest = savedFlag;
                                }
                            }
                            else
                            {
                                // Splitting one tree's node gives two child pairs. A child of -1
                                // is skipped by SolveBranch(IwInt3d).
                                IwInt3d firstChild = new IwInt3d();
                                IwInt3d secondChild = new IwInt3d();
                                IwInt3d parentBranch = new IwInt3d(tree0Node, tree1Node, 0);
                                this.Subdivide(parentBranch, ref firstChild, ref secondChild);
                                this.SolveBranch(firstChild);
                                this.SolveBranch(secondChild);
                            }
                        }
                        // After the local solve, a closest distance below the sentinel means a
                        // pair was recorded. It is added as one more 4-variable solution on top of
                        // the seeds LocalSolve already stored.
                        if (solvedLocally)
                        {
                            if (this.m_dMinDistance < 1.7976931348623158E+307)
                            {
                                // This solution has no m_dSolutionValue set, unlike the seeds from
                                // LocalSolve.
                                IwSolution best = new IwSolution();
                                best.m_eSolutionType = IwSolutionType.SingleValue;
                                best.m_lNumVariables = 4;
                                best.m_apNodes[0] = this.m_vMinDistanceNodes[0];
                                best.m_apNodes[1] = this.m_vMinDistanceNodes[1];
                                best.m_vStart[0] = this.m_vMinDistanceUVs[0].x;
                                best.m_vStart[1] = this.m_vMinDistanceUVs[0].y;
                                best.m_vStart[2] = this.m_vMinDistanceUVs[1].x;
                                best.m_vStart[3] = this.m_vMinDistanceUVs[1].y;
                                this.m_pSolutions.Add(best);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets rbDisjoint to true only when the polar boxes of the two nodes, taken from their
        /// surface caches, are disjoint. Otherwise it is false.
        /// </summary>
        internal void TestPolarBoxes(int tree0Node, int tree1Node, out bool rbDisjoint)
        {
            int node0 = tree0Node;
            int node1 = tree1Node;
            IwAuxDataType auxType0 = this.m_apTrees[0].GetNodeAuxDataType(node0);
            IwAuxDataType auxType1 = this.m_apTrees[1].GetNodeAuxDataType(node1);
            rbDisjoint = false;
            IwSurfaceCacheRef cache0 = this.m_apTrees[0].OwningTree as IwSurfaceCacheRef;
            IwSurfaceCacheRef cache1 = this.m_apTrees[1].OwningTree as IwSurfaceCacheRef;
            IwPolarBox polarBox0 = cache0.GetNodePolarBox(node0);
            if (polarBox0.AreDisjoint(cache1.GetNodePolarBox(node1)))
            {
                rbDisjoint = true;
            }
        }

        /// <summary>
        /// done is always false. The choice of tree comes from SelectTreeToSubdivide using the two
        /// tree nodes, and tree2Node plays no part.
        /// </summary>
        internal void FindTreeToSubdivide(int tree0Node, int tree1Node, int tree2Node, out int treeToSubdivide, out bool done)
        {
            done = false;
            treeToSubdivide = IwAdvSurfaceIntersection.SelectTreeToSubdivide(this.m_lNumTrees, tree0Node, tree1Node, this.m_apTrees);
        }

        /// <summary>
        /// A pair is ready for a local solve when neither tree can be split further.
        /// </summary>
        private bool AreReadyForLocalSolve(int tree0Node, int tree1Node, int tree2Node)
        {
            // tree2Node plays no part. Only the two-tree pair is checked.
            return this.ChooseTreeToSplit(new int[] { tree0Node, tree1Node }) == -1;
        }

        /// <summary>
        /// The node of the tree chosen by FindTreeToSubdivide is replaced by its first and second child; a
        /// missing child is -1.
        /// </summary>
        private void Subdivide(IwInt3d branch, ref IwInt3d child1, ref IwInt3d child2)
        {
            // done is ignored. Both children start as copies of the branch, and only the chosen
            // tree's entry is swapped for a child index.
            this.FindTreeToSubdivide(branch[0], branch[1], branch[2], out int tree, out bool done);
            child1 = branch;
            child2 = branch;
            child1[tree] = this.m_apTrees[tree].GetChild1OfNode(branch[tree]);
            child2[tree] = this.m_apTrees[tree].GetChild2OfNode(branch[tree]);
        }

        /// <summary>
        /// Solves a two-tree branch; a branch with a missing child node is skipped.
        /// </summary>
        private void SolveBranch(IwInt3d branch)
        {
            if (branch[0] != -1 && branch[1] != -1)
            {
                this.SolveBranch(new int[] { branch[0], branch[1] });
            }
        }

        /// <summary>
        /// Appends direction to directions[count] and increments count, unless an earlier entry is
        /// already close to it. The caller's array must have room for one more entry.
        /// </summary>
        internal static void AddDistinctDirection(IwVector3d direction, ref int count, IwVector3d[] directions)
        {
            bool duplicate = false;
            for (int index = 0; index < count; index++)
            {
                // A dot product above 0.9 counts as a duplicate, which is about 26 degrees between
                // unit vectors. Opposite directions (dot -1) are kept as separate entries, as are
                // perpendicular ones.
                if (directions[index].Dot(direction) > 0.90000000000000002)
                {
                    duplicate = true;
                }
            }
            if (!duplicate)
            {
                directions[count] = direction;
                count++;
            }
        }

        /// <summary>
        /// Picks which tree's node to split. Tree 0 is split unless its node is treated as a leaf,
        /// in which case tree 1 is chosen.
        /// </summary>
        internal static int SelectTreeToSubdivide(int numTrees, int tree0Node, int tree1Node, IwTreeRef<int>[] trees)
        {
            int node0 = tree0Node;
            int node1 = tree1Node;
            IwAuxDataType auxType0 = trees[0].GetNodeAuxDataType(node0);
            IwAuxDataType auxType1 = trees[1].GetNodeAuxDataType(node1);
            int child0 = trees[0].GetChild1OfNode(node0);
            int child1 = trees[1].GetChild1OfNode(node1);
            bool leaf0 = false;
            bool leaf1 = false;
            // A node with no first child is a leaf.
            if (child0 == -1)
            {
                leaf0 = true;
            }
            else
            {
                IwAuxDataType childAuxType0 = trees[0].GetNodeAuxDataType(child0);
                // A Bézier-surface node whose child is no longer a Bézier surface also counts as a
                // leaf. Splitting stops at the Bézier level.
                if (auxType0 == IwAuxDataType.BezierSurface && childAuxType0 != IwAuxDataType.BezierSurface)
                {
                    leaf0 = true;
                }
            }
            if (child1 == -1)
            {
                leaf1 = true;
            }
            else
            {
                IwAuxDataType childAuxType1 = trees[1].GetNodeAuxDataType(child1);
                if (auxType1 == IwAuxDataType.BezierSurface && childAuxType1 != IwAuxDataType.BezierSurface)
                {
                    leaf1 = true;
                }
            }
            // Only tree 0's leaf status decides the result: 1 when it is a leaf, 0 otherwise.
            if (leaf0)
            {
                return 1;
            }
            else
            {
                return 0;
            }
        }
    }
}
