using System;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Performance
{
    /// <summary>
    /// Global solver for processing between range vs surface.
    /// This class was specifically created to handled the following
    /// two possibilities:
    /// 1) process all intersections on the surface side of the
    /// tree (as we sweep along the range);
    /// 2) process all intersections on the range side
    /// (as sweep along the surface).
    /// </summary>
    public class IwCSIGlobalSolverRef : IwGlobalSolverRef
    {
        /// <summary>
        /// When set, the point-guess solves and the end-point checks are skipped, and only the
        /// boundary checks run.
        /// </summary>
        bool m_bFoundCoincidence;
        /// <summary>
        /// The allowed curve parameter interval. Nodes beyond it are culled or clipped.
        /// </summary>
        IwExtent1d m_interval;
        /// <summary>
        /// The allowed surface UV domain. Nodes beyond it are culled or clipped.
        /// </summary>
        IwExtent2d m_uvDomain;
        /// <summary>
        /// Constructor for special handling of surface coincidence
        /// cases at the global solve level. It basically looks for
        /// tangent solution and any point solutions which are proximal
        /// to the coincidence curve. The coincidence curve search
        /// is then controlled through the tree level coincidence
        /// solver.
        /// </summary>
        public IwCSIGlobalSolverRef(IwTreeRef<int> pCurveTree, IwTreeRef<int> pSurfaceTree,
            bool bFoundCoincidence, IwExtent1d crInterval, IwExtent2d crUVDomain)
            : base(pCurveTree, pSurfaceTree, 3)
        {
            // The tree count passed to the base is 3, and solutions are stored with three
            // variables (t, u, v).
            m_bFoundCoincidence = bFoundCoincidence;
            m_interval = crInterval;
            m_uvDomain = crUVDomain;
        }
        /// <summary>
        /// Finds point, tangent, end-point and boundary solutions for one curve node and surface
        /// node pair. It sets rbNeedsMoreSubdivision to false on every path.
        /// </summary>
        public override void LocalSolve(int tree0Node, int tree1Node, int tree2Node, out bool rbNeedsMoreSubdivision)
        {
            rbNeedsMoreSubdivision = false;
            rbNeedsMoreSubdivision = false;
            //
            // Cache all the necessary info.
            //
            IwTreeNodeRef<int> surfaceNode = m_apTrees[1].GetTreeNode(tree1Node);
            //
            // Surface = tree 1 node
            //
            IwSurfaceCacheRef surfaceCache = (IwSurfaceCacheRef)surfaceNode.m_pTree.OwningTree;
            //
            // Curve = tree 0 node
            //
            IwTreeNodeRef<int> curveNode = m_apTrees[0].GetTreeNode(tree0Node);
            IwCurveCacheRef curveCache = (IwCurveCacheRef)curveNode.m_pTree.OwningTree;
            //
            // Spans data are stored in the patches.
            //
            IwPatchRef patch = surfaceCache.GetNodePatch(tree1Node);
            // The node must carry a patch, since the patch supplies the UV domain and the edge
            // continuities.
            IwAssert.IsTrue(surfaceNode.HasPatchRef());
            IwSpanRef span = curveCache.GetSpanRef(curveNode.m_pData);
            //
            // These nodes MUST contain analytic or
            // Bezier curves. Only the canned functions can work
            // with general Nurbs curves.
            //
            IwAssert.IsTrue(curveNode.m_eAuxDataType == IwAuxDataType.BezierCurve ||
               curveNode.m_eAuxDataType == IwAuxDataType.AnalyticCurve);
            //
            // No guarantees that it's a good surface
            // node pair, but it's more of a test for linear curve or
            // linear surface nodes. There are much more efficient
            // tests that can be done here.
            //
            if (!IwSurface.IsCurveSurfaceSearchNode(surfaceNode))
            {
                return;
            }
            IwSurface surface = IwSurface.GetOwningSurface(surfaceNode);
            IwExtent2d uvDomain = patch.GetUVDomain(tree1Node, surfaceCache);
            IwCurve curve = span.Curve;
            IwExtent1d interval = span.Interval;
            // The node's UV domain does not overlap the allowed domain, so no solution here can be
            // kept.
            if (uvDomain.AreDisjoint(m_uvDomain))
            {
                return;
            }
            // The curve span lies wholly outside the allowed curve interval.
            if (m_interval.AreDisjoint(interval))
            {
                return;
            }
            IwPseudoBox surfaceBox = surfaceCache.GetNodePseudoBox(tree1Node);
            IwPseudoBox curveBox = span.PseudoBox;
            // The curve box is grown by the 3D tolerance so that pairs closer than tolerance are
            // not culled. The end-point test below measures against this grown box.
            curveBox.ExpandAbsolute(m_d3dTolerance);
            if (curveBox.AreDisjoint(surfaceBox))
            {
                return;
            }
            //
            // Subdivide along the long axis for the intersection
            // solver based on size of the curve segment vs the size of the
            // surface segment.
            //
            IwVector3d curveDiagonal = curveNode.m_sBBox.DiagonalVector;
            IwVector3d surfaceDiagonal = surfaceNode.m_sBBox.DiagonalVector;
            // Scales 1e-12 with model size so the test stays meaningful far from the origin. A max
            // dimension of 0 gives 1e-12, and 1000 gives about 1.001e-9.
            double zeroTolerance = 1e-12 * (1d + curveNode.m_sBBox.Max.MaxDimension);
            bool curveIsLonger = false;
            // The curve counts as the longer piece only when its box diagonal exceeds twice the
            // surface diagonal. For example, 10 against 4 qualifies, but 8 against 4 does not.
            if (curveDiagonal.Length() > surfaceDiagonal.Length() * 2d)
            {
                curveIsLonger = true;
            }
            IwContinuityPair curveConts;
            curveConts = default(IwContinuityPair);
            IwContinuityPair uConts;
            uConts = default(IwContinuityPair);
            IwContinuityPair vConts;
            vConts = default(IwContinuityPair);
            curveConts[0] = span.m_eStartContinuity;
            curveConts[1] = span.m_eEndContinuity;
            uConts[0] = patch.m_eUCurveConts0;
            uConts[1] = patch.m_eUCurveConts1;
            vConts[0] = patch.m_eVCurveConts0;
            vConts[1] = patch.m_eVCurveConts1;
            //
            // If the surface/curve intervals don't match, then we have
            // to make them discontinuous at the match, but still run
            // the same check.
            //
            IwVector2d limitMinForU = m_uvDomain.Min;
            double limitUMin = limitMinForU.x;
            IwVector2d nodeMinForU = uvDomain.Min;
            // A node that reaches or passes the lower U limit of the allowed domain has that side
            // marked discontinuous. The filter then treats the clipped edge as a hard boundary,
            // and the boundary checks below skip it.
            if (limitUMin >= nodeMinForU.x)
            {
                uConts[0] = IwContinuityType.Discontinuous;
            }
            IwVector2d limitMaxForU = m_uvDomain.Max;
            double limitUMax = limitMaxForU.x;
            IwVector2d nodeMaxForU = uvDomain.Max;
            if (limitUMax <= nodeMaxForU.x)
            {
                uConts[1] = IwContinuityType.Discontinuous;
            }
            IwVector2d limitMinForV = m_uvDomain.Min;
            double limitVMin = limitMinForV.y;
            IwVector2d nodeMinForV = uvDomain.Min;
            if (limitVMin >= nodeMinForV.y)
            {
                vConts[0] = IwContinuityType.Discontinuous;
            }
            IwVector2d limitMaxForV = m_uvDomain.Max;
            double limitVMax = limitMaxForV.y;
            IwVector2d nodeMaxForV = uvDomain.Max;
            if (limitVMax <= nodeMaxForV.y)
            {
                vConts[1] = IwContinuityType.Discontinuous;
            }
            // The node domain is clipped to the allowed domain. A clip that collapses to zero
            // width in U or V leaves nothing to search, so the method returns.
            if (!uvDomain.IsContainedBy(m_uvDomain))
            {
                uvDomain.Intersect(m_uvDomain, ref uvDomain);
                IwVector2d clippedMaxForU = uvDomain.Max;
                double clippedUMax = clippedMaxForU.x;
                IwVector2d clippedMinForU = uvDomain.Min;
                if (IwMath.AreSame(clippedUMax, clippedMinForU.x))
                {
                    return;
                }
                IwVector2d clippedMaxForV = uvDomain.Max;
                double clippedVMax = clippedMaxForV.y;
                IwVector2d clippedMinForV = uvDomain.Min;
                if (IwMath.AreSame(clippedVMax, clippedMinForV.y))
                {
                    return;
                }
            }
            // The same rule applies to the curve ends: reaching or passing the allowed interval
            // makes that end discontinuous.
            if (m_interval.Min >= interval.Min)
            {
                curveConts[0] = IwContinuityType.Discontinuous;
            }
            if (m_interval.Max <= interval.Max)
            {
                curveConts[1] = IwContinuityType.Discontinuous;
            }
            // If clipping the curve interval collapses it to a single value, no segment is left to
            // intersect.
            if (!interval.IsContainedBy(m_interval))
            {
                interval.Intersect(m_interval, ref interval);
                if (IwMath.AreSame(interval.Max, interval.Min))
                {
                    return;
                }
            }
            //
            // These are the special case cross sample evaluations. They can be used to look at points that
            // are not represented as part of the normal convergence loop. The sample points should be
            // chosen so that they retain important point solutions.
            //
            IwVector2d[] uvGuesses = new IwVector2d[6];
            double[] tGuesses = new double[6];
            int guessCount = 0;
            // The first seed is always the centre of the patch paired with the middle of the curve
            // span.
            uvGuesses[guessCount] = uvDomain.Evaluate(0.5, 0.5);
            tGuesses[guessCount++] = interval.Evaluate(0.5);
            IwVector3d point;
            point = default(IwVector3d);
            bool found;
            IwVector2d uvSolution;
            double tSolution, distance;
            //
            // Run a special case here to pre-conditon the t value.
            //
            if (curveIsLonger)
            {
                surface.EvaluatePoint(uvGuesses[0], out point);
                IwSolution curveSolution;
                curveSolution = default(IwSolution);
                bool curveSolved;
                // When the curve is much longer than the patch, t is first moved to the curve
                // point closest to the patch centre, so the seed is not far away along the curve.
                curve.LocalPointSolve(interval, IwSolverOperationType.Minimize, point, null, null, null, tGuesses[0], out curveSolved, ref curveSolution);
                if (curveSolved)
                {
                    tGuesses[0] = curveSolution.m_vStart[0];
                }
            }
            //
            // Run the drop to tangent plane check to pre-condition the UV value.
            //
            curve.EvaluatePoint(tGuesses[0], out point);
            // Dropping the curve point onto the tangent plane refines the UV seed to lie under the
            // current t.
            surface.DropPointToTangentPlane(uvGuesses[0], true, true, point, out uvGuesses[0]);
            //
            // If it runs off, run a special case, this second special case reflects the
            // fact that projection can reverse mapping the surface normal across the parameter
            // direction. Once the surface normal is sufficiently flipped we have to adjust
            // the solution.
            //
            if (curveIsLonger)
            {
                // The tangent-plane drop can land outside the node domain. The seed is then
                // clamped, and a second (t, uv) pair is built from the clamped point and added as
                // guess 1.
                if (!uvDomain.ContainsPoint2d(uvGuesses[0]))
                {
                    uvGuesses[0] = uvDomain.ClampPoint2d(uvGuesses[0]);
                    surface.EvaluatePoint(uvGuesses[0], out point);
                    IwSolution curveSolution;
                    curveSolution = default(IwSolution);
                    tGuesses[1] = interval.Evaluate(0.5);
                    bool curveSolved;
                    curve.LocalPointSolve(interval, IwSolverOperationType.Minimize, point, null, null, null, tGuesses[1], out curveSolved, ref curveSolution);
                    if (curveSolved)
                    {
                        tGuesses[1] = curveSolution.m_vStart[0];
                        curve.EvaluatePoint(tGuesses[1], out point);
                        surface.DropPointToTangentPlane(uvGuesses[0], true, true, point, out uvGuesses[1]);
                        uvGuesses[1] = uvDomain.ClampPoint2d(uvGuesses[1]);
                        guessCount++;
                    }
                }
            }
            //
            // When the surface elements are subdivided along the long axis, then
            // we have to apply a set of additional tests to seed the subdivision.
            //
            // This special case approach allows us to turn off specific numbers
            // of tests when we are really only interested in the coincidence
            // or the non-coincidence case.
            //
            if (!curveIsLonger)
            {
                // The fallback order is curve start, then curve end, then the centre with a
                // clamped seed plus three extra seeds. Each step runs only if the previous drop
                // left the domain.
                if (!uvDomain.ContainsPoint2d(uvGuesses[0]))
                {
                    uvGuesses[0] = uvDomain.Evaluate(0.5, 0.5);
                    // guessCount is 1 on this path, so this overwrites the first t guess with the
                    // start of the interval.
                    tGuesses[guessCount - 1] = interval.Min;
                    curve.EvaluatePoint(interval.Min, out point);
                    surface.DropPointToTangentPlane(uvGuesses[0], true, true, point, out uvGuesses[0]);
                    if (!uvDomain.ContainsPoint2d(uvGuesses[0]))
                    {
                        uvGuesses[0] = uvDomain.Evaluate(0.5, 0.5);
                        tGuesses[guessCount - 1] = interval.Max;
                        curve.EvaluatePoint(interval.Max, out point);
                        surface.DropPointToTangentPlane(uvGuesses[0], true, true, point, out uvGuesses[0]);
                        if (!uvDomain.ContainsPoint2d(uvGuesses[0]))
                        {
                            tGuesses[0] = interval.Evaluate(0.5);
                            uvGuesses[0] = uvDomain.Evaluate(0.5, 0.5);
                            curve.EvaluatePoint(tGuesses[0], out point);
                            surface.DropPointToTangentPlane(uvGuesses[0], true, true, point, out uvGuesses[0]);
                            uvGuesses[0] = uvDomain.ClampPoint2d(uvGuesses[0]);
                            // These three extra guesses use the patch centre with the curve
                            // middle, start and end, so the loop tries each of them as a seed.
                            uvGuesses[guessCount] = uvDomain.Evaluate(0.5, 0.5);
                            tGuesses[guessCount++] = interval.Evaluate(0.5);
                            uvGuesses[guessCount] = uvDomain.Evaluate(0.5, 0.5);
                            tGuesses[guessCount++] = interval.Evaluate(0.0);
                            uvGuesses[guessCount] = uvDomain.Evaluate(0.5, 0.5);
                            tGuesses[guessCount++] = interval.Evaluate(1.0);
                        }
                    }
                }
            }
            //
            // When a coincidence was already found, the convergence points
            // are not processed.
            //
            if (m_bFoundCoincidence)
            {
                // With a known coincidence no point solve runs. The end-point checks below are
                // skipped as well, but the boundary iso-curve checks still run.
                guessCount = 0;
            }
            found = false;
            uvSolution = default(IwVector2d);
            distance = 0.0;
            //
            // Loop over all the convergence points.
            //
            for (int guessIndex = 0; guessIndex < guessCount; guessIndex++)
            {
                surface.LocalCurveIntersect(uvDomain, curve, interval, m_d3dTolerance, uvGuesses[guessIndex], tGuesses[guessIndex], out found, ref uvSolution, out tSolution, out distance);
                if (found)
                {
                    IwSolution solution;
                    solution = default(IwSolution);
                    solution.m_lNumVariables = 3;
                    solution.m_vStart[0] = tSolution;
                    solution.m_vStart[1] = uvSolution.x;
                    solution.m_vStart[2] = uvSolution.y;
                    solution.m_vStart.m_dSolutionValue = distance;
                    solution.m_eSolutionType = IwSolutionType.SingleValue;
                    solution.m_apNodes[0] = tree0Node;
                    solution.m_apNodes[1] = tree1Node;
                    bool keep;
                    IwSurface.my_filter_solution(surface, uvDomain, curve, interval, uConts, vConts, curveConts, solution, out keep);
                    if (keep)
                    {
                        //
                        // If we're up against the real UV domain, then
                        // and only then, take the real solution as determined by float fuzz
                        // taking us to the simple boundary solution. This allows us to
                        // control the degenerate solution setup without
                        // vioaling this condition.
                        //
                        if (IwSurface.IsInPatch(surfaceNode, uvSolution))
                        {
                            AddSortedSolution(solution, IwSortKeyType.ByAllParameters);
                        }
                        // This return skips every remaining guess and the end-point and boundary
                        // checks for this node pair.
                        if (IwSurface.my_cs_are_perpen_disjoint_ref(curveNode, tree1Node, surfaceNode))
                        {
                            return;
                        }
                        // Only the first guess may spawn an extra tangent guess, so at most one
                        // guess is appended. The loop bound rereads guessCount, so the appended
                        // guess is solved in this same loop.
                        if (guessIndex < 1)
                        {
                            IwVector2d newUVGuess;
                            newUVGuess = default(IwVector2d);
                            double newTGuess;
                            bool foundGuess;
                            //
                            // Have to protect against false tangent solutions
                            // in the space.
                            //
                            my_find_additional_tangent_guess(surface, uvDomain, curve, interval, uvSolution, tSolution, out foundGuess, ref newUVGuess, out newTGuess);
                            if (foundGuess)
                            {
                                uvGuesses[guessCount] = newUVGuess;
                                tGuesses[guessCount++] = newTGuess;
                            }
                        }
                    }
                }
            }
            //
            // Check the curve end points against the surface, and the curve against
            // the boundary iso curves of the surface element. Otherwise close-by or
            // exactly coincident solutions at the end points of the curve and along
            // the boundaries would never be seen.
            //
            for (int side = 0; side < 2; side++)
            {
                // End points are checked only at ends that are at most G1 and when no coincidence
                // was found.
                if (curveConts[side] <= IwContinuityType.G1 && !m_bFoundCoincidence)
                {
                    double endT = interval.Min;
                    if (side == 1)
                    {
                        endT = interval.Max;
                    }
                    IwVector3d endPoint;
                    endPoint = default(IwVector3d);
                    curve.EvaluatePoint(endT, out endPoint);
                    IwVector3d closestPoint;
                    // The end point must lie within 1e-12 of the grown curve box before a surface
                    // point solve is tried.
                    if (curveBox.DistanceToPoint(endPoint, out closestPoint) < 1e-12)
                    {
                        IwSurface fullSurface = surfaceCache.Surface;
                        IwSolution endSolution;
                        endSolution = default(IwSolution);
                        bool endSolved;
                        // The solve uses the full cached surface but is limited to this node's UV
                        // domain, seeded at its centre. It is accepted only within the 3D
                        // tolerance.
                        fullSurface.LocalPointSolve(uvDomain, IwSolverOperationType.Minimize, endPoint, uvDomain.Evaluate(0.5, 0.5), out endSolved, ref endSolution);
                        if (endSolved && endSolution.m_vStart.m_dSolutionValue < m_d3dTolerance)
                        {
                            endSolution.m_lNumVariables = 3;
                            // Slot 1 must be copied to slot 2 before slot 0 is copied into slot 1.
                            // The point solve returns (u, v) in slots 0 and 1, and this solver
                            // stores (t, u, v), so swapping the order would lose v.
                            endSolution.m_vStart[2] = endSolution.m_vStart[1];
                            endSolution.m_vStart[1] = endSolution.m_vStart[0];
                            endSolution.m_vStart[0] = endT;
                            endSolution.m_eSolutionType = IwSolutionType.SingleValue;
                            endSolution.m_apNodes[0] = tree0Node;
                            endSolution.m_apNodes[1] = tree1Node;
                            bool keepEnd;
                            // This filter uses the full surface's natural UV domain, whereas the
                            // other filters in this method use the node domain.
                            IwSurface.my_filter_solution(fullSurface, fullSurface.NaturalUVDomain, curve, interval, uConts, vConts, curveConts, endSolution, out keepEnd);
                            if (keepEnd)
                            {
                                IwVector2d endUV = new IwVector2d(endSolution.m_vStart[1], endSolution.m_vStart[2]);
                                if (IwSurface.IsInPatch(surfaceNode, endUV))
                                {
                                    AddSortedSolution(endSolution, IwSortKeyType.ByAllParameters);
                                }
                            }
                        }
                    }
                }
                // Boundary iso curves are processed only when the surface cache enables it, and
                // only on sides whose continuity is at most G1.
                if (surfaceCache.ProcessBoundaryCurvesFlag)
                {
                    //
                    // Boundary iso curve at constant U.
                    //
                    if (uConts[side] <= IwContinuityType.G1)
                    {
                        IwVector2d boundaryMinForU = uvDomain.Min;
                        double isoU = boundaryMinForU.x;
                        bool isoUAtMin = true;
                        if (side == 1)
                        {
                            IwVector2d boundaryMaxForU = uvDomain.Max;
                            isoU = boundaryMaxForU.x;
                            isoUAtMin = false;
                        }
                        IwIsoCurve uIsoCurve = new IwIsoCurve(surface, IwSrfParamType.UDirection, isoU, isoUAtMin);
                        // A degenerate boundary, such as a collapsed edge, is skipped.
                        if (!uIsoCurve.IsDegenerate())
                        {
                            IwVector2d rangeMinForV = uvDomain.Min;
                            double rangeVMin = rangeMinForV.y;
                            IwVector2d rangeMaxForV = uvDomain.Max;
                            IwExtent1d vRange = new IwExtent1d(rangeVMin, rangeMaxForV.y);
                            int uSolutionCount;
                            double maxUDistance = 0.0;
                            IwSolution[] uSolutions = new IwSolution[2];
                            // Each checker call returns at most two solutions, matching the array
                            // size.
                            curve.SimpleCoincidenceChecker(interval, uIsoCurve, vRange, m_d3dTolerance, span.PseudoBox, surfaceCache.GetNodePseudoBox(tree1Node), out uSolutionCount, uSolutions);
                            bool uHasRange = false;
                            double uTolerance;
                            for (int uIndex = 0; uIndex < uSolutionCount; uIndex++)
                            {
                                uSolutions[uIndex].m_lNumVariables = 3;
                                uSolutions[uIndex].m_apNodes[0] = tree0Node;
                                uSolutions[uIndex].m_apNodes[1] = tree1Node;
                                // The coincidence checker returns the iso-curve parameter, which
                                // is v here, in slot 1. It is moved to slot 2 before the fixed
                                // isoU is written into slot 1, giving the (t, u, v) layout.
                                uSolutions[uIndex].m_vStart[2] = uSolutions[uIndex].m_vStart[1];
                                uSolutions[uIndex].m_vStart[1] = isoU;
                                // A boundary solution is kept only if it is no farther than the
                                // point solution distance plus 1e-12. When no point solution was
                                // found, every boundary solution passes. Here "distance" is the
                                // value from the last guess tried in the loop above.
                                if (!found || !(uSolutions[uIndex].m_vStart.m_dSolutionValue > distance + 1e-12))
                                {
                                    maxUDistance = Math.Max(maxUDistance, uSolutions[uIndex].m_vStart.m_dSolutionValue);
                                    if (uSolutions[uIndex].m_eSolutionType == IwSolutionType.RangeOfValues)
                                    {
                                        uHasRange = true;
                                        uSolutions[uIndex].m_vEnd[2] = uSolutions[uIndex].m_vEnd[1];
                                        uSolutions[uIndex].m_vEnd[1] = isoU;
                                        AddSortedSolution(uSolutions[uIndex], IwSortKeyType.ByAllParameters);
                                    }
                                    else
                                    {
                                        bool keepU;
                                        IwSurface.my_filter_solution(surface, uvDomain, curve, interval, uConts, vConts, curveConts, uSolutions[uIndex], out keepU);
                                        if (keepU)
                                        {
                                            IwVector2d uSolutionUV = new IwVector2d(uSolutions[uIndex].m_vStart[1], uSolutions[uIndex].m_vStart[2]);
                                            if (IwSurface.IsInPatch(surfaceNode, uSolutionUV))
                                            {
                                                AddSortedSolution(uSolutions[uIndex], IwSortKeyType.ByAllParameters);
                                            }
                                        }
                                    }
                                }
                            }
                            // A range-of-values overlap along this boundary ends the whole method.
                            // Remaining sides and the V boundary are not examined for this node
                            // pair.
                            if (uHasRange)
                            {
                                return;
                            }
                            uTolerance = 1e-12;
                            // The local iso-curve intersect runs only when the checker found
                            // nothing, or when one of its accepted results is farther than 1e-12.
                            // This threshold is absolute, unlike the scaled zeroTolerance used for
                            // the V boundary.
                            if (maxUDistance > uTolerance || uSolutionCount == 0)
                            {
                                bool uIsoFound;
                                double uIsoParam, uIsoT, uIsoDistance;
                                // The local intersect is seeded at the middle of the boundary
                                // range and the middle of the curve interval.
                                uIsoCurve.LocalCurveIntersect(vRange, curve, interval, m_d3dTolerance, vRange.Evaluate(0.5), interval.Evaluate(0.5), out uIsoFound, out uIsoParam, out uIsoT, out uIsoDistance);
                                if (uIsoFound)
                                {
                                    IwSolution uIsoSolution;
                                    uIsoSolution = default(IwSolution);
                                    uIsoSolution.m_lNumVariables = 3;
                                    uIsoSolution.m_vStart.m_dSolutionValue = uIsoDistance;
                                    uIsoSolution.m_vStart[0] = uIsoT;
                                    uIsoSolution.m_vStart[1] = isoU;
                                    uIsoSolution.m_vStart[2] = uIsoParam;
                                    uIsoSolution.m_eSolutionType = IwSolutionType.SingleValue;
                                    uIsoSolution.m_apNodes[0] = tree0Node;
                                    uIsoSolution.m_apNodes[1] = tree1Node;
                                    bool keepUIso;
                                    IwSurface.my_filter_solution(surface, uvDomain, curve, interval, uConts, vConts, curveConts, uIsoSolution, out keepUIso);
                                    if (keepUIso)
                                    {
                                        IwVector2d uIsoUV = new IwVector2d(uIsoSolution.m_vStart[1], uIsoSolution.m_vStart[2]);
                                        if (IwSurface.IsInPatch(surfaceNode, uIsoUV))
                                        {
                                            AddSortedSolution(uIsoSolution, IwSortKeyType.ByAllParameters);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    //
                    // Boundary iso curve at constant V.
                    //
                    if (vConts[side] <= IwContinuityType.G1)
                    {
                        IwVector2d boundaryMinForV = uvDomain.Min;
                        double isoV = boundaryMinForV.y;
                        bool isoVAtMin = true;
                        if (side == 1)
                        {
                            IwVector2d boundaryMaxForV = uvDomain.Max;
                            isoV = boundaryMaxForV.y;
                            isoVAtMin = false;
                        }
                        IwIsoCurve vIsoCurve = new IwIsoCurve(surface, IwSrfParamType.VDirection, isoV, isoVAtMin);
                        if (!vIsoCurve.IsDegenerate())
                        {
                            IwVector2d rangeMinForU = uvDomain.Min;
                            double rangeUMin = rangeMinForU.x;
                            IwVector2d rangeMaxForU = uvDomain.Max;
                            IwExtent1d uRange = new IwExtent1d(rangeUMin, rangeMaxForU.x);
                            int vSolutionCount;
                            double maxVDistance = 0.0;
                            IwSolution[] vSolutions = new IwSolution[2];
                            curve.SimpleCoincidenceChecker(interval, vIsoCurve, uRange, m_d3dTolerance, span.PseudoBox, surfaceCache.GetNodePseudoBox(tree1Node), out vSolutionCount, vSolutions);
                            bool vHasRange = false;
                            for (int vIndex = 0; vIndex < vSolutionCount; vIndex++)
                            {
                                vSolutions[vIndex].m_lNumVariables = 3;
                                vSolutions[vIndex].m_apNodes[0] = tree0Node;
                                vSolutions[vIndex].m_apNodes[1] = tree1Node;
                                // For the constant-V boundary, the iso-curve parameter is u and
                                // already sits in slot 1, so only the fixed isoV is written into
                                // slot 2.
                                vSolutions[vIndex].m_vStart[2] = isoV;
                                if (!found || !(vSolutions[vIndex].m_vStart.m_dSolutionValue > distance + 1e-12))
                                {
                                    maxVDistance = Math.Max(maxVDistance, vSolutions[vIndex].m_vStart.m_dSolutionValue);
                                    if (vSolutions[vIndex].m_eSolutionType == IwSolutionType.RangeOfValues)
                                    {
                                        vHasRange = true;
                                        vSolutions[vIndex].m_vEnd[2] = isoV;
                                        AddSortedSolution(vSolutions[vIndex], IwSortKeyType.ByAllParameters);
                                    }
                                    else
                                    {
                                        bool keepV;
                                        IwSurface.my_filter_solution(surface, uvDomain, curve, interval, uConts, vConts, curveConts, vSolutions[vIndex], out keepV);
                                        if (keepV)
                                        {
                                            IwVector2d vSolutionUV = new IwVector2d(vSolutions[vIndex].m_vStart[1], vSolutions[vIndex].m_vStart[2]);
                                            if (IwSurface.IsInPatch(surfaceNode, vSolutionUV))
                                            {
                                                AddSortedSolution(vSolutions[vIndex], IwSortKeyType.ByAllParameters);
                                            }
                                        }
                                    }
                                }
                            }
                            // As with U, a range-of-values overlap ends all remaining processing
                            // for this node pair.
                            if (vHasRange)
                            {
                                return;
                            }
                            // The threshold here is zeroTolerance, which grows with the curve box
                            // size. For example, a max dimension of 1000 gives about 1.001e-9.
                            if (maxVDistance > zeroTolerance || vSolutionCount == 0)
                            {
                                bool vIsoFound;
                                double vIsoParam, vIsoT, vIsoDistance;
                                vIsoCurve.LocalCurveIntersect(uRange, curve, interval, m_d3dTolerance, uRange.Evaluate(0.5), interval.Evaluate(0.5), out vIsoFound, out vIsoParam, out vIsoT, out vIsoDistance);
                                if (vIsoFound)
                                {
                                    IwSolution vIsoSolution;
                                    vIsoSolution = default(IwSolution);
                                    vIsoSolution.m_lNumVariables = 3;
                                    vIsoSolution.m_vStart.m_dSolutionValue = vIsoDistance;
                                    vIsoSolution.m_vStart[0] = vIsoT;
                                    vIsoSolution.m_vStart[1] = vIsoParam;
                                    vIsoSolution.m_vStart[2] = isoV;
                                    vIsoSolution.m_eSolutionType = IwSolutionType.SingleValue;
                                    vIsoSolution.m_apNodes[0] = tree0Node;
                                    vIsoSolution.m_apNodes[1] = tree1Node;
                                    bool keepVIso;
                                    IwSurface.my_filter_solution(surface, uvDomain, curve, interval, uConts, vConts, curveConts, vIsoSolution, out keepVIso);
                                    if (keepVIso)
                                    {
                                        IwVector2d vIsoUV = new IwVector2d(vIsoSolution.m_vStart[1], vIsoSolution.m_vStart[2]);
                                        if (IwSurface.IsInPatch(surfaceNode, vIsoUV))
                                        {
                                            AddSortedSolution(vIsoSolution, IwSortKeyType.ByAllParameters);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Converts a 3D step into a parameter step along one derivative direction. A near-zero
        /// derivative yields 0.
        /// </summary>
        public static double my_convert_to_parameter_delta(IwVector3d crTangentVector, IwVector3d crDeltaVector)
        {
            //
            // Routine to map from a delta vector to a parameter delta.
            //
            double tangentLength = crTangentVector.Length();
            // A zero-length tangent gives no parameter rate, so 0 leaves the parameter unchanged
            // instead of dividing by zero.
            if (tangentLength < 1e-12)
            {
                return 0;
            }
            // The delta is projected onto the unit tangent, then divided by the tangent length
            // again to turn distance into parameter units. For example, with a tangent of length 2
            // and a delta of length 1 along it, the result is 0.5.
            return (crTangentVector / tangentLength).Dot(crDeltaVector) / tangentLength;
        }
        /// <summary>
        /// Given a tangent solution, estimates a second nearby (t, uv) seed where the curve
        /// recrosses the surface. The seed comes from intersecting circle and line models of the
        /// curve and the surface normal section.
        /// </summary>
        public static void my_find_additional_tangent_guess(IwSurface crSurface, IwExtent2d crUVDomain,
           IwCurve crCurve, IwExtent1d crInterval, IwVector2d crCurrentUV, double dCurrentT,
           out bool rbFoundGuess, ref IwVector2d rNewUVGuess, out double rdNewTGuess)
        {
            rbFoundGuess = false;
            rdNewTGuess = 0.0;
            //
            // Should only be called for surface tangent solutions.
            //
            IwVector3d surfaceNormal;
            surfaceNormal = default(IwVector3d);
            // The guess is built only for a tangent contact, where the curve tangent is
            // perpendicular to the surface normal.
            crSurface.EvaluateNormal(crCurrentUV, true, true, out surfaceNormal);
            IwVector3d[] curveDerivatives = new IwVector3d[2];
            crCurve.Evaluate(dCurrentT, 1, true, curveDerivatives);
            //
            // Test the normal components of the curve and surface.
            //
            if (!surfaceNormal.IsPerpendicularTo(curveDerivatives[1], 20d))
            {
                //
                // Requires a full space intersection to solve the next step of this
                // configuration. Just punt.
                //
                return;
            }
            double sectionCurvature;
            IwVector3d sectionNormal;
            sectionNormal = default(IwVector3d);
            //
            // Solve for the section normal and the section radius of curvature.
            //
            crSurface.EvaluateNormalSection(crCurrentUV, true, true, curveDerivatives[1], out sectionNormal, out sectionCurvature, out surfaceNormal);
            //
            // Evaluate the point. The section normal and surface normal are evaluated
            // at the surface point, so they need not necessarily lie in the space defined
            // by the curve tangent, surface normal, or section normal.
            //
            IwVector3d surfacePoint;
            surfacePoint = default(IwVector3d);
            crSurface.EvaluatePoint(crCurrentUV, out surfacePoint);
            IwVector3d[] curveGeometric = new IwVector3d[4];
            crCurve.EvaluateGeometric(dCurrentT, 2, true, curveGeometric);
            IwVector3d curveNormal = curveGeometric[2];
            double curveCurvature = curveNormal.Length();
            if (curveCurvature > 1e-12)
            {
                //
                // Normalize if possible.
                //
                curveNormal.Unitize();
            }
            // The product of the section normal and the surface normal gives the normal of the
            // section plane.
            IwVector3d sectionPlaneNormal = sectionNormal * surfaceNormal;
            sectionPlaneNormal.Unitize();
            bool useLine = false;
            //
            // Two distinct radii, and many different ways to cross them.
            //
            double radius = 0;
            double curveRadius = 0;
            IwVector3d linePoint;
            linePoint = default(IwVector3d);
            IwVector3d center;
            center = default(IwVector3d);
            IwVector3d curveCenter;
            curveCenter = default(IwVector3d);
            IwVector3d lineDirection;
            lineDirection = default(IwVector3d);
            IwVector3d planeNormal;
            planeNormal = default(IwVector3d);
            IwVector3d curvePlaneNormal;
            curvePlaneNormal = default(IwVector3d);
            IwVector3d delta;
            delta = default(IwVector3d);
            //
            // Examine the various possible cases. There is a non-degenerate
            // set of solutions when the surface is planar. In the special case
            // of a planar surface, we need to test if the curve normal
            // is planar to the surface normal.
            //
            if (Math.Abs(sectionCurvature) < 1e-12)
            {
                //
                // This is a straight line tangent on the surface. Limits of the valid
                // geometry are spanned by ps (local normal) and the radius and
                // center based on the normal and the second derivative vectors
                // of the space curve.
                //
                if (Math.Abs(curveCurvature) < 1e-12)
                {
                    //
                    // Problem case.
                    //
                    return;
                }
                // In that straight case, a line along the section normal through the surface point
                // is intersected with the curve's osculating circle. A straight curve as well
                // gives no guess.
                radius = Math.Abs(1.0 / curveCurvature);
                center = curveDerivatives[0] + curveNormal * radius;
                planeNormal = curveDerivatives[1] * curveNormal;
                if (planeNormal.LengthSquared() < 1e-24)
                {
                    //
                    // Problem case.
                    //
                    return;
                }
                planeNormal.Unitize();
                linePoint = surfacePoint;
                lineDirection = sectionNormal;
                lineDirection.Unitize();
                useLine = true;
            }
            else
            {
                radius = Math.Abs(1.0 / sectionCurvature);
                surfaceNormal.Unitize();
                // The signed curvature puts the centre on the concave side along the unit surface
                // normal.
                center = surfacePoint + surfaceNormal * (1.0 / sectionCurvature);
                planeNormal = sectionPlaneNormal;
                // If the curve is straight, or its radius is more than twice the section radius,
                // the curve is treated as its tangent line against the section circle. For
                // example, a section radius of 1 and a curve radius of 3 takes this line case.
                if (Math.Abs(curveCurvature) < 1e-12 || Math.Abs(1.0 / curveCurvature) > 2.0 * radius)
                {
                    linePoint = curveDerivatives[0];
                    lineDirection = curveDerivatives[1];
                    lineDirection.Unitize();
                    useLine = true;
                }
                else
                {
                    //
                    // This is not a degenerate configuration, but rather means
                    // that surface is not well representative of a quarter circle, in
                    // which case the problem becomes one of ascertaining if the
                    // curve and surface intersect. If this is ever really needed, then this won't be
                    // done as part of solving for the tangent solution, but rather as
                    // part of the broader recursive curve/surface intersetion.
                    //
                    curveRadius = Math.Abs(1.0 / curveCurvature);
                    // If the section radius is more than twice the curve radius, the roles are
                    // swapped. The circle becomes the curve's osculating circle and the line runs
                    // along the section normal.
                    if (radius > 2.0 * curveRadius)
                    {
                        radius = curveRadius;
                        center = curveDerivatives[0] + curveNormal * curveRadius;
                        curvePlaneNormal = curveDerivatives[1] * curveNormal;
                        if (curvePlaneNormal.LengthSquared() < 1e-24)
                        {
                            //
                            // Problem case.
                            //
                            return;
                        }
                        curvePlaneNormal.Unitize();
                        linePoint = surfacePoint;
                        lineDirection = sectionNormal;
                        lineDirection.Unitize();
                        useLine = true;
                    }
                    else
                    {
                        curveNormal.Unitize();
                        curveCenter = curveDerivatives[0] + curveNormal * curveRadius;
                        curvePlaneNormal = curveDerivatives[1] * curveNormal;
                        if (curvePlaneNormal.LengthSquared() < 1e-24)
                        {
                            //
                            // Problem case.
                            //
                            return;
                        }
                        curvePlaneNormal.Unitize();
                    }
                }
            }
            //
            // Now how does this translate into the intersection which does not represent
            // the degeneracy condition.
            //
            IwVector3d uDerivative, vDerivative;
            if (useLine)
            {
                int intersectionCount;
                double[] lineParameters = new double[2];
                // A line tangent to or missing the circle gives fewer than two roots, and then no
                // guess is made.
                IwGeometryUtilities.LineCoPlanarCircleIntersect(linePoint, lineDirection, center, planeNormal, radius, 1e-12, out intersectionCount, lineParameters);
                if (intersectionCount != 2)
                {
                    return;
                }
                double lineParameter = lineParameters[0];
                // The root with the larger magnitude is used, which is the crossing farther from
                // the line point.
                if (Math.Abs(lineParameters[1]) > Math.Abs(lineParameters[0]))
                {
                    lineParameter = lineParameters[1];
                }
                delta = lineParameter * lineDirection;
            }
            else
            {
                int intersectionCount;
                IwVector3d[] circlePoints = new IwVector3d[2];
                // The larger circle is always passed first.
                if (radius > curveRadius)
                {
                    IwGeometryUtilities.CircleCoPlanarCircleIntersect(planeNormal, center, radius, curveCenter, curveRadius, 1e-12, out intersectionCount, circlePoints);
                }
                else
                {
                    IwGeometryUtilities.CircleCoPlanarCircleIntersect(curvePlaneNormal, curveCenter, curveRadius, center, radius, 1e-12, out intersectionCount, circlePoints);
                }
                if (intersectionCount != 2)
                {
                    return;
                }
                // The crossing farther from the surface point becomes the step.
                delta = (circlePoints[0] - surfacePoint);
                if (delta.Length() < circlePoints[1].DistanceBetween(surfacePoint))
                {
                    delta = (circlePoints[1] - surfacePoint);
                }
            }
            uDerivative = default(IwVector3d);
            vDerivative = default(IwVector3d);
            // surfacePoint is overwritten here. That is harmless only because delta has already
            // been computed from it.
            crSurface.Evaluate1stDerivatives(crCurrentUV, true, true, out surfacePoint, out uDerivative, out vDerivative);
            //
            // And finally output the guess.
            //
            rbFoundGuess = true;
            // The 3D step is mapped to parameter steps through the curve tangent and the surface U
            // and V derivatives.
            rdNewTGuess = dCurrentT + my_convert_to_parameter_delta(curveDerivatives[1], delta);
            rNewUVGuess.x = crCurrentUV.x + my_convert_to_parameter_delta(uDerivative, delta);
            rNewUVGuess.y = crCurrentUV.y + my_convert_to_parameter_delta(vDerivative, delta);
            //
            // Check for being within the legitimate limits.
            //
            if (!crInterval.ContainsValue(rdNewTGuess))
            {
                if (!crUVDomain.ContainsPoint2d(rNewUVGuess))
                {
                    //
                    // No point solving for a target outside the valid
                    // interval.
                    //
                    rbFoundGuess = false;
                    //
                    // Arguably could make some effort here to clamp the
                    // answers to the perpendicular projection point.
                    //
                    return;
                }
            }
            rdNewTGuess = crInterval.ClampValue(rdNewTGuess);
            rNewUVGuess = crUVDomain.ClampPoint2d(rNewUVGuess);
        }
    }
}
