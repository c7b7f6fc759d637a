/*
 * Finds where a straight line, optionally limited to a ray or to a parameter interval, meets a
 * surface stored in a subdivision tree, working inside a requested UV rectangle.
 * BranchMayContainAnswers culls tree branches with a bounding-sphere test against the line.
 * LocalSolveTree then works on each surviving node: it clips the node's UV domain to the requested
 * one and rejects the node if the line misses its expanded pseudo-box. It then seeds start
 * guesses, runs a local line-surface intersection, and finally checks the line end points and the
 * node's boundary isocurves. Every accepted solution holds three variables (line parameter, u, v)
 * and is passed to AddSortedSolution. The constructor's fields are read by both methods, and the
 * scratch arrays are instance fields reused on every LocalSolveTree call.
 */
using System;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Performance
{
    /// <summary>
    /// Line-surface intersection solver on top of the global tree solver; the base constructor gets
    /// the surface tree and the value 2.
    /// </summary>
    public class IwLSIGlobalSolverRef : IwGlobalSolverRef
    {
        /// <summary>
        /// UV rectangle the search is limited to; nodes whose domain is disjoint from it are
        /// skipped, and its edges decide which node sides count as boundaries.
        /// </summary>
        public IwExtent2d m_crUVDomain;
        /// <summary>
        /// Base point of the line; a line parameter t means m_vLinePoint + t * m_vLineVector, so t
        /// is scaled by the length of m_vLineVector, which is never unitized in place.
        /// </summary>
        public IwVector3d m_vLinePoint;
        public IwVector3d m_vLineVector;
        /// <summary>
        /// True only when the constructor got a non-null interval; m_crLineInterval is read only
        /// when this is set.
        /// </summary>
        public Boolean m_bHasLineInterval;
        public IwExtent1d m_crLineInterval;
        /// <summary>
        /// When set, only the half of the line with t &gt;= 0 counts, apart from a tiny negative
        /// slack allowed for accuracy in LocalSolveTree.
        /// </summary>
        public Boolean m_bRayFire;
        /// <summary>
        /// Absolute tolerance used to inflate both the bounding sphere in BranchMayContainAnswers
        /// and the pseudo-box in LocalSolveTree.
        /// </summary>
        public Double m_dDistanceTolerance;

        /// <summary>
        /// Construct a new GlobalSolverRef.
        /// </summary>
        public IwLSIGlobalSolverRef() { }
        /// <summary>
        /// Full constructor.
        /// </summary>
        public IwLSIGlobalSolverRef(IwTreeRef<int> pSurfaceTree,
                                    IwExtent2d crUVDomain,
                                    IwVector3d crLinePoint,
                                    IwVector3d crLineVector,
                                    IwExtent1d? cpLineInterval,
                                    Boolean bRayFire,
                                    Double dDistanceTolerance) :
               base(pSurfaceTree, 2)
        {
            m_crUVDomain = crUVDomain;
            m_vLinePoint = crLinePoint;
            m_vLineVector = crLineVector;
            // The nullable interval is split into a presence flag and a plain value so the hot
            // paths test a Boolean instead of unwrapping the nullable each time.
            if (cpLineInterval != null)
            {
                m_bHasLineInterval = true;
                m_crLineInterval = cpLineInterval.Value;
            }
            else m_bHasLineInterval = false;
            m_bRayFire = bRayFire;
            m_dDistanceTolerance = dDistanceTolerance;
        }

        /// <summary>
        /// Do the points of the PseudoBox (expanded by some tolerance) include the line?
        /// Used to cull a branch from the solve.
        /// </summary>
        public override Boolean BranchMayContainAnswers(Int32 apBranch)
        {
            // Branch index refers to a node of the first tree; only its bounding box is needed for
            // this conservative test.
            IwTreeNodeRef<Int32> lpBranch = m_apTrees[0].GetTreeNode(apBranch);
            IwSurfaceCacheRef lpTree = (IwSurfaceCacheRef)(lpBranch.m_pTree.OwningTree);
            IwVector3d lvCenter = new IwVector3d();
            Double ldRadius;
            // Replaces the node's box with an enclosing sphere so the line test is one
            // point-to-line distance.
            lpBranch.m_sBBox.ComputeSphereBound(out lvCenter, out ldRadius);
            // Squared inflated radius, compared with squared distances to avoid square roots;
            // radius 2 and tolerance 0.5 give 2.5 squared, which is 6.25.
            Double ldRad2 = ldRadius + m_dDistanceTolerance;
            ldRad2 *= ldRad2;
            Double ldParam;

            // ldParam is the parameter of the foot of the perpendicular from the sphere centre to
            // the infinite line.
            IwGeometryUtilities.LineClosestPoint(m_vLinePoint, m_vLineVector, lvCenter, out ldParam);
            IwVector3d lvClosePoint = m_vLinePoint + (ldParam * m_vLineVector);

            // If even the infinite line stays outside the inflated sphere, no ray or interval part
            // of it can come closer, so the branch is culled.
            if (lvClosePoint.DistanceBetweenSquared(lvCenter) > ldRad2) return false;

            // For a ray whose perpendicular foot lies behind the start, the ray's nearest point to
            // the centre is the start point itself. Example: point (0,0,0), vector (1,0,0), centre
            // (-5,1,0) gives ldParam -5, so the start is tested at squared distance 26.
            if (m_bRayFire && (ldParam < 0.0))
            {
                if (m_vLinePoint.DistanceBetweenSquared(lvCenter) > ldRad2) return false;
            }
            // The interval case uses the same idea: when the foot falls outside the interval, the
            // nearest allowed point is the interval end on that side. The ray and interval tests
            // both apply when both are set.
            if (m_bHasLineInterval)
            {
                //
                //  if ldParam is within the interval, then we already know we have an intersection
                //  otherwise, we want to test the end points for being too far away
                //
                if (ldParam < m_crLineInterval.Min)
                {
                    IwVector3d lvStart = m_vLinePoint + (m_crLineInterval.Min * m_vLineVector);
                    if (lvStart.DistanceBetweenSquared(lvCenter) > ldRad2) return false;
                }
                if (ldParam > m_crLineInterval.Max)
                {
                    IwVector3d lvStart = m_vLinePoint + (m_crLineInterval.Max * m_vLineVector);
                    if (lvStart.DistanceBetweenSquared(lvCenter) > ldRad2) return false;
                }
            }

            // Returning true only means the branch may hold answers; false positives are expected
            // and resolved by the local solve.
            return true;
        }
        /// <summary>
        /// Scratch storage reused across LocalSolveTree calls. pu and pv receive the six pseudo-box
        /// planes, and pw and px hold paired UV and line-parameter start guesses. At most five
        /// guesses are used: 1 initial, 3 fallback, and 1 tangent guess.
        /// </summary>
        IwVector3d[] pu = new IwVector3d[6];
        IwVector3d[] pv = new IwVector3d[6];
        IwVector2d[] pw = new IwVector2d[6];
        Double[] px = new Double[6];

        /// <summary>
        /// Local line solver.
        /// </summary>
        public override void LocalSolveTree(Int32 apBranch,
                                            out Boolean rbNeedsMoreSubdivision)
        {
            // This method never sets the flag to true, so callers always see that no further
            // subdivision is requested from here.
            rbNeedsMoreSubdivision = false;
            IwTreeNodeRef<Int32> lpBranch = m_apTrees[0].GetTreeNode(apBranch);
            // The node must carry a data index and a patch reference before its patch and UV
            // domain can be looked up.
            IwAssert.IsTrue(lpBranch.m_pData != -1);
            IwSurfaceCacheRef lpTree = (IwSurfaceCacheRef)(lpBranch.m_pTree.OwningTree);
            IwAssert.IsTrue((lpBranch.HasPatchRef()));
            // Nodes not marked for curve-surface search produce no solutions.
            if (!IwSurface.IsCurveSurfaceSearchNode(lpBranch)) return;
            IwPatchRef lpPatchRef;
            lpPatchRef = lpTree.GetNodePatch(apBranch);
            IwSurface lpResidencySurface;
            lpResidencySurface = lpTree.Surface;
            IwExtent2d lcUVDomain;
            // UV domain of this node's patch before clipping; lpTrimSurface is the surface the
            // solve and isocurves run on.
            lcUVDomain = lpPatchRef.GetUVDomain(apBranch, lpTree);
            IwSurface lpTrimSurface;
            lpTrimSurface = lpPatchRef.GetSurface(lpTree);

            //
            //  overlap of subdivided patch and ourselves
            //
            if (lcUVDomain.AreDisjoint(m_crUVDomain)) return;

            //
            //  update continuity for end conditions if we are the end condition,
            //      and do not want to overlap the neighbor
            //

            IwContinuityPair lpUCont = new IwContinuityPair(), lpVCont = new IwContinuityPair(), lpTempCont = new IwContinuityPair();
            // Continuity used for the two line ends; both are set to Discontinuous so that each
            // end is checked in the boundary-point loop below.
            lpTempCont[0] = IwContinuityType.Discontinuous;
            lpTempCont[1] = IwContinuityType.Discontinuous;

            // Patch continuity on each UV side, later passed to my_filter_solution and used to
            // choose which isocurves to test.
            lpUCont[0] = lpPatchRef.m_eUCurveConts0;
            lpUCont[1] = lpPatchRef.m_eUCurveConts1;
            lpVCont[0] = lpPatchRef.m_eVCurveConts0;
            lpVCont[1] = lpPatchRef.m_eVCurveConts1;
            // Compared against the unclipped node domain: a side is forced Discontinuous where the
            // requested domain edge lies at or inside it. Example: requested min u 0.3 and node
            // min u 0.25 force U side 0, because after clipping that side becomes the requested
            // edge at 0.3.
            if (m_crUVDomain.Min.x >= lcUVDomain.Min.x)
                lpUCont[0] = IwContinuityType.Discontinuous;
            if (m_crUVDomain.Max.x <= lcUVDomain.Max.x)
                lpUCont[1] = IwContinuityType.Discontinuous;
            if (m_crUVDomain.Min.y >= lcUVDomain.Min.y)
                lpVCont[0] = IwContinuityType.Discontinuous;
            if (m_crUVDomain.Max.y <= lcUVDomain.Max.y)
                lpVCont[1] = IwContinuityType.Discontinuous;

            //
            //  get sub-patch of interest if we are not the whole patch
            //

            if (!lcUVDomain.IsContainedBy(m_crUVDomain))
            {
                // Clips the node domain in place to its overlap with the requested domain.
                lcUVDomain.Intersect(m_crUVDomain, ref lcUVDomain);

                // A clipped domain of zero width in u or v, within AreSame tolerance, has no area
                // to search.
                if (IwMath.AreSame(lcUVDomain.Max.x, lcUVDomain.Min.x)) return;
                if (IwMath.AreSame(lcUVDomain.Max.y, lcUVDomain.Min.y)) return;
            }

            //
            //  see if the line passes in close proximity to box of the patch
            //  if we pass this test, then we get start solutions
            //

            IwPseudoBox lcPseudoBox = lpTree.GetNodePseudoBox(apBranch); // local copy to expand
            // Expands by the distance tolerance so near misses within tolerance still pass the
            // test below.
            lcPseudoBox.ExpandAbsolute(m_dDistanceTolerance);

            // Fills six entries each of pu and pv, one for each face plane of the expanded box.
            lcPseudoBox.CalcPlanes(ref pu, ref pv);
            Double ldParam = 0.0;
            Boolean lbBreakOut = false;
            // Each face plane is cut by the line, and the hit parameter is clamped to the ray or
            // interval. If the clamped point lies in the expanded box, the line reaches the box;
            // the loop stops at the first such face and keeps its ldParam as a start guess.
            for (Int32 li = 0; li < 6; li++)
            {
                if (IwGeometryUtilities.LinePlaneIntersect(m_vLinePoint, m_vLineVector,
                                                           pu[li], pv[li],
                                                           out ldParam, out Boolean lbIsCoincident))
                {
                    if (lbIsCoincident)
                    {
                        // A line lying in a face plane is asserted against and skipped rather than
                        // used.
                        IwAssert.Fails();
                        continue;
                    }
                    if (m_bRayFire && (ldParam < 0.0))
                        ldParam = 0.0;
                    if (m_bHasLineInterval)
                    {
                        if (ldParam < m_crLineInterval.Min)
                            ldParam = m_crLineInterval.Min;
                        else if (ldParam > m_crLineInterval.Max)
                            ldParam = m_crLineInterval.Max;
                    }

                    IwVector3d lvPoint = m_vLinePoint + (ldParam * m_vLineVector);

                    if (lcPseudoBox.ContainsPoint3d(lvPoint, m_dDistanceTolerance))
                    {
                        lbBreakOut = true;
                        break;
                    }
                }
            }

            // No clamped face hit lay inside the box, so the line does not come near this patch.
            if (!lbBreakOut) return; // this branch doesn't have an intersection

            // First start guess: the line parameter from the face hit, paired with the centre of
            // the clipped UV domain.
            Int32 liSize = 0;
            px[liSize] = ldParam;
            pw[liSize] = lcUVDomain.Evaluate(0.5, 0.5);
            liSize = 1;

            // Fallback range of line parameters, from 0 to twice the magnitude of the face hit;
            // ldParam -3 gives [0, 6]. The line interval replaces it when one is set.
            IwExtent1d lcMaxDomain = new IwExtent1d(0.0, (Math.Abs(ldParam * 2.0)));
            if (m_bHasLineInterval)
                lcMaxDomain.SetMinMax(m_crLineInterval.Min, m_crLineInterval.Max);

            IwVector3d[] lpvPoints = new IwVector3d[1];
            lpvPoints[0] = m_vLinePoint + (px[0] * m_vLineVector);
            // Refines the UV guess in pw[0] by dropping the line point onto the tangent plane at
            // the domain centre.
            lpTrimSurface.DropPointsToTangentPlane(pw[0], true, true, 1, lpvPoints, pw);
            // A refined UV outside the clipped domain is a poor seed, so the line guess is moved
            // to the start and then the end of lcMaxDomain. With [0, 6] that is t = 0, then t = 6.
            if (!lcUVDomain.ContainsPoint2d(pw[0]))
            {
                //
                //  try second start point of middle of box
                //
                pw[0] = lcUVDomain.Evaluate(0.5, 0.5);
                // liSize is still 1 here, so this writes px[0], the guess evaluated on the next
                // line.
                px[liSize - 1] = lcMaxDomain.Evaluate(0.0);
                lpvPoints[0] = m_vLinePoint + (px[0] * m_vLineVector);
                lpTrimSurface.DropPointsToTangentPlane(pw[0], true, true, 1, lpvPoints, pw);
                if (!lcUVDomain.ContainsPoint2d(pw[0]))
                {
                    //
                    //  try third start point of middle of box
                    //
                    pw[0] = lcUVDomain.Evaluate(0.5, 0.5);
                    px[liSize - 1] = lcMaxDomain.Evaluate(1.0);
                    lpvPoints[0] = m_vLinePoint + (px[0] * m_vLineVector);
                    lpTrimSurface.DropPointsToTangentPlane(pw[0], true, true, 1, lpvPoints, pw);
                    if (!lcUVDomain.ContainsPoint2d(pw[0]))
                    {
                        //
                        //  try drop guess to surface, and then project guesses to finish
                        //
                        px[0] = px[0];
                        // Last resort: the dropped UV is clamped into the domain instead of
                        // rejected. Three more guesses at the domain centre are then appended,
                        // with line parameters at the middle, start and end of lcMaxDomain ([0, 6]
                        // gives 3, 0 and 6), raising liSize to 4.
                        pw[0] = lcUVDomain.Evaluate(0.5, 0.5);
                        lpvPoints[0] = m_vLinePoint + (px[0] * m_vLineVector);
                        lpTrimSurface.DropPointsToTangentPlane(pw[0], true, true, 1, lpvPoints, pw);
                        pw[0] = lcUVDomain.ClampPoint2d(pw[0]);

                        pw[liSize] = lcUVDomain.Evaluate(0.5, 0.5);
                        px[liSize++] = lcMaxDomain.Evaluate(0.5);
                        pw[liSize] = lcUVDomain.Evaluate(0.5, 0.5);
                        px[liSize++] = lcMaxDomain.Evaluate(0.0);
                        pw[liSize] = lcUVDomain.Evaluate(0.5, 0.5);
                        px[liSize++] = lcMaxDomain.Evaluate(1.0);
                    }
                }
            }

            IwLine lpLine = new IwLine(m_vLinePoint, m_vLineVector, 3);
            // use line paramterization but work with parametric space
            IwExtent1d lcLineDomain = lpLine.NaturalInterval;
            // Limits the line's parameter range for the local solves: a ray starts at 0, and an
            // explicit interval replaces both limits.
            if (m_bRayFire)
                lcLineDomain.SetMinMax(0.0, lcLineDomain.Max);
            if (m_bHasLineInterval)
                lcLineDomain.SetMinMax(m_crLineInterval.Min, m_crLineInterval.Max);

            // liSize is re-read on each pass, so a tangent guess appended inside the loop is
            // solved in a later iteration.
            for (Int32 li = 0; li < liSize; li++)
            {
                Boolean lbConverged;
                IwVector2d lvUV = new IwVector2d();
                // Local intersection seeded from guess li and kept within the clipped UV domain
                // and line domain, with the base solver's 3D tolerance. On convergence it gives
                // the line parameter, the UV point and their 3D distance.
                lpTrimSurface.LocalCurveIntersect(lcUVDomain, lpLine, lcLineDomain,
                                                  m_d3dTolerance,
                                                  pw[li], px[li],
                                                  out lbConverged, ref lvUV,
                                                  out Double ldLnPrm, out Double ldUV3dDist);
                if (lbConverged)
                {

                    // Solution layout used throughout: index 0 holds the line parameter, 1 holds u
                    // and 2 holds v; the solution value is the 3D gap and the node index is
                    // recorded.
                    IwSolution lcSolution = new IwSolution();
                    lcSolution.m_lNumVariables = 3;
                    lcSolution.m_vStart[0] = ldLnPrm;
                    lcSolution.m_vStart[1] = lvUV.x;
                    lcSolution.m_vStart[2] = lvUV.y;
                    lcSolution.m_vStart.m_dSolutionValue = ldUV3dDist;
                    lcSolution.m_eSolutionType = IwSolutionType.SingleValue;
                    lcSolution.m_apNodes[0] = apBranch;

                    if (m_bRayFire)
                    {
                        //
                        //  positive is allowed; negative is shifting for accuracy, but wrong side
                        //  so just the small amount is allowed
                        //
                        Double ldMag = m_vLinePoint.MaxDimension + 1.0;
                        if (ldLnPrm < -(1.0e-12) * ldMag)
                            continue;
                    }

                    // my_filter_solution decides from the domain, line range and side continuities
                    // whether the point is a legitimate answer.
                    IwSurface.my_filter_solution(lpTrimSurface, lcUVDomain,
                                         lpLine, lcLineDomain,
                                         lpUCont, lpVCont, lpTempCont,
                                         lcSolution, out Boolean lbIsLegit);
                    if (lbIsLegit)
                    {
                        //
                        //  uv we passed in is from integer coordinates, so
                        //  not necessarily the same as 2D solve would retunr, even though same true box
                        //
                        if (IwSurface.IsInPatch(lpBranch, lvUV))
                        {
                            AddSortedSolution(lcSolution, IwSortKeyType.ByAllParameters);
                        }

                        // 
                        //  needed for edges, not faces 
                        //
                        IwVector3d lvLineVec = m_vLineVector;
                        lvLineVec.Unitize();
                        // If no normal direction in the node's polar box is perpendicular to the
                        // line, no tangential second root is expected. The return then leaves the
                        // whole method, so the end-point and isocurve checks below are skipped for
                        // this node.
                        if (!lpTree.GetNodePolarBox(apBranch).HasPerpendicularToVector(lvLineVec))
                            return; // no need to consider additional guess this patch

                        //
                        //  this is a perp pass, try to get tangent guess
                        //
                        if (li < 1)// need to use first pass for tangent guess
                        {
                            IwVector2d lvUV2 = new IwVector2d();
                            Double ldPt2;
                            IwCSIGlobalSolverRef.my_find_additional_tangent_guess(lpTrimSurface, lcUVDomain,
                                                             lpLine, lcLineDomain,
                                                             lvUV, ldLnPrm,
                                                             out Boolean lbFoundOne, ref lvUV2, out ldPt2);
                            if (lbFoundOne)
                            {
                                pw[liSize] = lvUV2;
                                px[liSize++] = ldPt2;
                            }
                        }
                    }
                }
            }

            //
            //  find any end points, isoline collisions
            //  if ISO and LL are coincident, we probably got a LL (line - line) result
            //
            //  if neither was converged to we get an ironclad isolated min
            //

            //
            // boundary points
            //
            for (Int32 li = 0; li < 2; li++)
            {
                // Each pass handles one side: li 0 is the line domain start and u/v minimum, li 1
                // is the line domain end and u/v maximum.
                if (lpTempCont[li] <= IwContinuityType.G1)
                {
                    Double ldParamT = lcLineDomain.Min;
                    if (li == 1)
                        ldParamT = lcLineDomain.Max;
                    IwVector3d lvPoint = new IwVector3d();
                    lpLine.EvaluatePoint(ldParamT, out lvPoint);

                    // A line end point counts only if it lies in the expanded pseudo-box; a
                    // distance below 1e-12 treats it as inside.
                    if (lcPseudoBox.DistanceToPoint(lvPoint, out _) < 1.0e-12)
                    {
                        IwSurfaceCacheRef lpPtRef;
                        lpPtRef = lpBranch.m_pTree.OwningTree as IwSurfaceCacheRef;
                        IwAssert.NotNull(lpPtRef);
                        IwSurface lpPtSurface = lpPtRef.Surface;
                        IwSolution lcSolution = new IwSolution();

                        // Finds the surface point nearest to the end point over the surface's
                        // whole natural domain, starting from the centre of the clipped domain; a
                        // gap below the 3D tolerance means the line ends on the surface.
                        lpPtSurface.LocalPointSolve(lpPtSurface.NaturalUVDomain,
                                              IwSolverOperationType.Minimize,
                                              lvPoint, lcUVDomain.Evaluate(0.5, 0.5),
                                              out Boolean lbConverged, ref lcSolution);
                        if (lbConverged && lcSolution.m_vStart.m_dSolutionValue < m_d3dTolerance)
                        {
                            lcSolution.m_lNumVariables = 3;
                            // The point solve returns (u, v) in slots 0 and 1; these are shifted
                            // up and the end parameter is put first. Example: (0.4, 0.7) becomes
                            // (t, 0.4, 0.7).
                            lcSolution.m_vStart[2] = lcSolution.m_vStart[1];
                            lcSolution.m_vStart[1] = lcSolution.m_vStart[0];
                            lcSolution.m_vStart[0] = ldParamT;
                            lcSolution.m_eSolutionType = IwSolutionType.SingleValue;
                            lcSolution.m_apNodes[0] = apBranch;

                            IwSurface.my_filter_solution(lpPtSurface, lpPtSurface.NaturalUVDomain,
                                                   lpLine, lcLineDomain,
                                                   lpUCont, lpVCont, lpTempCont,
                                                   lcSolution, out Boolean lbIsLegit);
                            if (lbIsLegit)
                            {
                                IwVector2d lvUV = new IwVector2d(lcSolution.m_vStart[1],
                                                                 lcSolution.m_vStart[2]);
                                if (IwSurface.IsInPatch(lpBranch, lvUV))
                                {
                                    AddSortedSolution(lcSolution, IwSortKeyType.ByAllParameters);
                                }
                            }
                        }
                    }
                }

                //
                //  isoline intersections
                //

                if (lpTree.ProcessBoundaryCurvesFlag)
                {
                    // A u-side that is not smoother than G1 is tested as an isocurve at the
                    // clipped domain's min or max u.
                    if (lpUCont[li] <= IwContinuityType.G1)
                    {
                        Double ldUParam = lcUVDomain.Min.x;
                        Boolean lbMinFlag = true;
                        if (li == 1)
                        {
                            ldUParam = lcUVDomain.Max.x;
                            lbMinFlag = false;
                        }
                        IwIsoCurve lpIC;
                        lpIC = new IwIsoCurve(lpTrimSurface, IwSrfParamType.UDirection,
                                              ldUParam, lbMinFlag);
                        // A collapsed isocurve cannot be meaningfully intersected, so it is
                        // skipped.
                        if (!lpIC.IsDegenerate())
                        {
                            IwExtent1d lcVDomain;
                            lcVDomain = new IwExtent1d(lcUVDomain.Min.y, lcUVDomain.Max.y);
                            IwSolution[] lcSolutions = new IwSolution[2];
                            // Looks for point or segment coincidence between the line and the
                            // isocurve over the clipped v range, filling up to two solutions.
                            lpLine.SimpleCoincidenceChecker(lcLineDomain, lpIC, lcVDomain,
                                                            m_d3dTolerance, null, lpTree.GetNodePseudoBox(apBranch),
                                                            out Int32 liNumSolutions, lcSolutions);
                            Boolean lbNonLimit = false;
                            for (Int32 lj = 0; lj < liNumSolutions; lj++)
                            {
                                lcSolutions[lj].m_lNumVariables = 3;
                                lcSolutions[lj].m_apNodes[0] = apBranch;
                                // insert constant parameters into solution
                                lcSolutions[lj].m_vStart[2] = lcSolutions[lj].m_vStart[1];
                                lcSolutions[lj].m_vStart[1] = ldUParam;
                                // A range solution means the line runs along the isocurve; its end
                                // is remapped the same way, and it is stored without filtering.
                                if (lcSolutions[lj].m_eSolutionType == IwSolutionType.RangeOfValues)
                                {
                                    lbNonLimit = true;
                                    lcSolutions[lj].m_vEnd[2] = lcSolutions[lj].m_vEnd[1];
                                    lcSolutions[lj].m_vEnd[1] = ldUParam;
                                    AddSortedSolution(lcSolutions[lj],
                                                      IwSortKeyType.ByAllParameters);
                                }
                                else
                                {
                                    IwSurface.my_filter_solution(lpTrimSurface, lcUVDomain,
                                     lpLine, lcLineDomain,
                                     lpUCont, lpVCont, lpTempCont,
                                     lcSolutions[lj], out Boolean lbIsLegitT);
                                    if (lbIsLegitT)
                                    {
                                        IwVector2d lvUV = new IwVector2d(lcSolutions[lj].m_vStart[1],
                                                                         lcSolutions[lj].m_vStart[2]);
                                        if (IwSurface.IsInPatch(lpBranch, lvUV))
                                        {
                                            AddSortedSolution(lcSolutions[lj],
                                                              IwSortKeyType.ByAllParameters);
                                        }
                                    }
                                }
                            }

                            // finding a range of values means its a linear edge
                            if (lbNonLimit) return;

                            // With no coincidence found, a local curve-curve intersection is
                            // seeded at the midpoints of both parameter ranges.
                            if (liNumSolutions == 0)
                            {
                                // no segment or point coincidence, try line segment intersect
                                lpIC.LocalCurveIntersect(lcVDomain, lpLine, lcLineDomain, m_d3dTolerance,
                                                         lcVDomain.Evaluate(0.5), lcLineDomain.Evaluate(0.5),
                                                         out Boolean lbConverg, out Double ldSfPrm,
                                                         out Double ldLnPrm, out Double ldUV3dDist);
                                if (lbConverg)
                                {
                                    IwSolution lcSolution = new IwSolution();
                                    lcSolution.m_lNumVariables = 3;
                                    lcSolution.m_vStart.m_dSolutionValue = ldUV3dDist;
                                    lcSolution.m_vStart[0] = ldLnPrm;
                                    lcSolution.m_vStart[1] = ldUParam;
                                    lcSolution.m_vStart[2] = ldSfPrm;
                                    lcSolution.m_eSolutionType = IwSolutionType.SingleValue;
                                    lcSolution.m_apNodes[0] = apBranch;
                                    IwSurface.my_filter_solution(lpTrimSurface, lcUVDomain,
                                     lpLine, lcLineDomain,
                                     lpUCont, lpVCont, lpTempCont,
                                     lcSolution, out bool lbIsLegit);
                                    if (lbIsLegit)
                                    {
                                        IwVector2d lvUV = new IwVector2d(lcSolution.m_vStart[1],
                                                                         lcSolution.m_vStart[2]);
                                        if (IwSurface.IsInPatch(lpBranch, lvUV))
                                        {
                                            AddSortedSolution(lcSolution, IwSortKeyType.ByAllParameters);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // The v-side isocurves use the same steps as the u-sides, with the fixed v in
                    // slot 2.
                    if (lpVCont[li] <= IwContinuityType.G1)
                    {
                        Double ldVParam = lcUVDomain.Min.y;
                        Boolean lbMinFlag = true;
                        if (li == 1)
                        {
                            ldVParam = lcUVDomain.Max.y;
                            lbMinFlag = false;
                        }
                        IwIsoCurve lpIC;
                        lpIC = new IwIsoCurve(lpTrimSurface, IwSrfParamType.VDirection,
                                              ldVParam, lbMinFlag);
                        if (!lpIC.IsDegenerate())
                        {
                            IwExtent1d lcUDomain;
                            lcUDomain = new IwExtent1d(lcUVDomain.Min.x, lcUVDomain.Max.x);
                            IwSolution[] lcSolutions = new IwSolution[2];
                            lpLine.SimpleCoincidenceChecker(lcLineDomain, lpIC, lcUDomain,
                                                            m_d3dTolerance, null, lpTree.GetNodePseudoBox(apBranch),
                                                            out int liNumSolutions, lcSolutions);
                            Boolean lbNonLimit = false;
                            for (Int32 lj = 0; lj < liNumSolutions; lj++)
                            {
                                lcSolutions[lj].m_lNumVariables = 3;
                                lcSolutions[lj].m_apNodes[0] = apBranch;
                                // insert constant parameters into solution
                                lcSolutions[lj].m_vStart[2] = ldVParam;
                                if (lcSolutions[lj].m_eSolutionType == IwSolutionType.RangeOfValues)
                                {
                                    lbNonLimit = true;
                                    lcSolutions[lj].m_vEnd[2] = ldVParam;
                                    AddSortedSolution(lcSolutions[lj],
                                                      IwSortKeyType.ByAllParameters);
                                }
                                else
                                {
                                    IwSurface.my_filter_solution(lpTrimSurface, lcUVDomain,
                                     lpLine, lcLineDomain,
                                     lpUCont, lpVCont, lpTempCont,
                                     lcSolutions[lj], out bool lbIsLegitT);
                                    if (lbIsLegitT)
                                    {
                                        IwVector2d lvUV = new IwVector2d(lcSolutions[lj].m_vStart[1],
                                                                         lcSolutions[lj].m_vStart[2]);
                                        if (IwSurface.IsInPatch(lpBranch, lvUV))
                                        {
                                            AddSortedSolution(lcSolutions[lj],
                                                              IwSortKeyType.ByAllParameters);
                                        }
                                    }
                                }
                            }

                            // finding a range of values means its a linear edge
                            if (lbNonLimit) return;

                            if (liNumSolutions == 0)
                            {
                                // no segment or point coincidence, try line segment intersect
                                lpIC.LocalCurveIntersect(lcUDomain, lpLine, lcLineDomain, m_d3dTolerance,
                                                         lcUDomain.Evaluate(0.5), lcLineDomain.Evaluate(0.5),
                                                         out Boolean lbConverged, out Double ldSfPrm,
                                                         out Double ldLnPrm, out Double ldUV3dDist);
                                if (lbConverged)
                                {
                                    IwSolution lcSolution = new IwSolution();
                                    lcSolution.m_lNumVariables = 3;
                                    lcSolution.m_vStart.m_dSolutionValue = ldUV3dDist;
                                    lcSolution.m_vStart[0] = ldLnPrm;
                                    // Here the isocurve parameter is u and goes to slot 1, while
                                    // the fixed v fills slot 2.
                                    lcSolution.m_vStart[1] = ldSfPrm;
                                    lcSolution.m_vStart[2] = ldVParam;
                                    lcSolution.m_eSolutionType = IwSolutionType.SingleValue;
                                    lcSolution.m_apNodes[0] = apBranch;
                                    IwSurface.my_filter_solution(lpTrimSurface, lcUVDomain,
                                     lpLine, lcLineDomain,
                                     lpUCont, lpVCont, lpTempCont,
                                     lcSolution, out bool lbIsLegit);

                                    if (lbIsLegit)
                                    {
                                        IwVector2d lvUV = new IwVector2d(lcSolution.m_vStart[1],
                                                                         lcSolution.m_vStart[2]);
                                        if (IwSurface.IsInPatch(lpBranch, lvUV))
                                        {
                                            AddSortedSolution(lcSolution, IwSortKeyType.ByAllParameters);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        } // end LocalSolveTree()
    } // end class IwLSIGlobalSolverRef
}
