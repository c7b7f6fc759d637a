namespace Teltazo.SolidsSharp.Performance
{
    using System;
    using Teltazo.SolidsSharp.Core;
    using Teltazo.SolidsSharp.Surface;

    /// <summary>
    /// Derived class from IwGlobalSolverRef to solve for the closest point on a surface to the (3D) input location.
    /// </summary>
    public class IwSPGlobalSolverRef : IwGlobalSolverRef
    {
        #region Private
        /// <summary>
        /// UV domain in which passed in point should be solved on.
        /// </summary>
        private IwExtent2d m_cUVDomain;

        /// <summary>
        /// An array of 8 3D Vector points.
        /// </summary>
        [ThreadStatic]
        private static IwVector3d[] sm_av3dCornerPoints;

        /// <summary>
        /// An array of 8 3D Vector points.
        /// </summary>
        [ThreadStatic]
        private static IwVector3d[] sm_avResult3dCorners;
        #endregion
        #region Public
        /// <summary>
        /// Constructor used to initialize local solver class for each node of the tree.
        /// </summary>
        /// <param name="rSolverPoint">Point to use when performing a geom op.</param>
        /// <param name="pSurfaceTree">Tree to work with.</param>
        /// <param name="crUVDomain">UV Domain in which input point should be located in.</param>
        public IwSPGlobalSolverRef(IwVector3d rSolverPoint, IwTreeRef<int> pSurfaceTree, IwExtent2d crUVDomain) :
                        base(rSolverPoint, pSurfaceTree, 2)
        {
            m_cUVDomain = crUVDomain;
        }

        /// <summary>
        /// Re-initializes local solver ref class.
        /// </summary>
        /// <param name="rSolverPoint">New solver point.</param>
        /// <param name="pSurfaceTree">Tree to work with.</param>
        /// <param name="crUVDomain">NEw UV Domain in which input point should be located in.</param>
        public void Init(IwVector3d rSolverPoint, IwTreeRef<int> pSurfaceTree, IwExtent2d crUVDomain)
        {
            m_apTrees[0] = pSurfaceTree;
            m_vSolverPoint = rSolverPoint;
            // Init resets the tree and variable counts to fixed values in place of the ones set up
            // by the base constructor.
            m_lNumTrees = 1;
            m_lNumVariables = 2;
            m_cUVDomain = crUVDomain;
        }

        /// <summary>
        /// Used during the search process to check to see if the input branch may contain any solutions in the problem domain.
        /// Derived solver uses test point and a polar box to check for branches that may contain solutions.
        /// All boxes already  are restricted to the solution domain, hence can eliminate branches fully outside of it,
        /// thereby potentially returning after this test since the branch has been found to be uninteresting.
        /// </summary>
        /// <param name="apBranch">Node id to check for solutions.</param>
        /// <returns>True if branch may contain solutions, else false.</returns>
        public override bool BranchMayContainAnswers(int apBranch)
        {
            // The corner buffer is per thread and created lazily, so several solvers on one thread
            // share it and must finish with it before another call reuses it.
            if (sm_av3dCornerPoints == null)
            {
                sm_av3dCornerPoints = new IwVector3d[8];
            }

            // The extra pruning applies only to Normalize; every other operation goes straight to
            // the base test.
            if (m_eSolverOperation == IwSolverOperationType.Normalize)
            {
                IwTreeNodeRef<int> pNode = m_apTrees[0].GetTreeNode(apBranch);
                IwSurfaceCacheRef pSurfaceTree = (IwSurfaceCacheRef)pNode.m_pTree.OwningTree;
                // Only interior nodes with a patch are tested here; leaves and nodes without patch
                // data are left to the base test.
                if (pNode.HasPatchRef() && pNode.m_lChild1 != -1)
                {
                    IwAssert.IsTrue(pNode.m_pData != -1);
                    IwPatchRef pPatch = pSurfaceTree.GetNodePatch(apBranch);
                    if (pPatch == null)
                    {
                        // Without a patch or owning surface there is nothing to prune against, so
                        // the branch is kept.
                        return true;
                    }

                    IwSurface pSurf = pPatch.GetSurface(pSurfaceTree);
                    if (pSurf == null)
                    {
                        //this is not a patch that is part of a surface.
                        return true;
                    }

                    // Branches not exclusive to the surface's UV domain are rejected, so each
                    // region is searched only once.
                    if (!IwSurface.IsBranchExclusiveInUVDomainOfSurface(pNode))
                    {
                        return false;
                    }

                    IwVector3d thisPoint = m_vSolverPoint;

                    IwPseudoBox pPBox = pSurfaceTree.GetNodePseudoBox(apBranch);
                    // A query point inside the box (within 1e-12) can see the patch in any
                    // direction, so the direction test is only meaningful when it lies outside.
                    if (!pPBox.ContainsPoint3d(thisPoint, 1e-12))
                    {
                        pPBox.CalcCorners(sm_av3dCornerPoints);
                        IwPolarBox resultNormalBox = new IwPolarBox();
                        for (int iV = 0; iV < 8; iV++)
                        {
                            IwVector3d vDiff = (sm_av3dCornerPoints[iV] - thisPoint);
                            // Corners that coincide with the query point give a zero vector with
                            // no direction; adding one would not constrain the polar box.
                            if (vDiff.LengthSquared() > 1e-12)
                            {
                                resultNormalBox.AddVector3d(vDiff);
                            }
                        }
                        // For a perpendicular foot, the vector from the point to the surface must
                        // be parallel to a surface normal; if the cone of directions to the box
                        // misses the branch's normal cone, no point in it can qualify.
                        if (resultNormalBox.AreDisjoint(pSurfaceTree.GetNodePolarBox(apBranch)))
                        {
                            return false;
                        }
                    }
                }
            }

            return (base.BranchMayContainAnswers(apBranch));
        }

        /// <summary>
        /// Performs local solve in UV domain for single surface stored in a node of the tree.
        /// </summary>
        /// <param name="apBranch">Node id to check for solutions.</param>
        /// <param name="rbNeedsMoreSubdivision">Flag signifying if local solver needed to check further subdivided children.</param>
        public override void LocalSolveTree(int apBranch, out bool rbNeedsMoreSubdivision)
        {
            // Uses its own per-thread corner buffer, separate from the one used by
            // BranchMayContainAnswers.
            if (sm_avResult3dCorners == null)
            {
                sm_avResult3dCorners = new IwVector3d[8];
            }
            rbNeedsMoreSubdivision = false;
            IwTreeNodeRef<int> pNode = m_apTrees[0].GetTreeNode(apBranch);
            IwSurfaceCacheRef pSurfaceTree = (IwSurfaceCacheRef)pNode.m_pTree.OwningTree;
            IwPatchRef pPatch = pSurfaceTree.GetNodePatch(apBranch);

            IwVector3d thisPoint = m_vSolverPoint;

            if (!IwSurface.IsBranchExclusiveInUVDomainOfSurface(pNode))
            {
                return;
            }
            IwExtent2d patchUVDom = pPatch.GetUVDomain(apBranch, pSurfaceTree);
            if (patchUVDom.AreDisjoint(m_cUVDomain))
            {
                return;//branch misses domain
            }
            IwContinuityPair prumvContinuity;
            prumvContinuity = new IwContinuityPair();
            IwContinuityPair prvmvContinuity;
            prvmvContinuity = new IwContinuityPair();
            prumvContinuity[0] = pPatch.m_eUCurveConts0;
            prumvContinuity[1] = pPatch.m_eUCurveConts1;
            prvmvContinuity[0] = pPatch.m_eVCurveConts0;
            prvmvContinuity[1] = pPatch.m_eVCurveConts1;


            // Where the search domain starts at or inside a patch edge, that edge is a hard
            // boundary of the search, so the patch's own continuity across it is replaced by
            // Discontinuous.
            if (this.m_cUVDomain.Min.x >= patchUVDom.Min.x) prumvContinuity[0] = IwContinuityType.Discontinuous;
            //if constrained domain is larger than patch's domain, then no substitution of continuity is needed.
            if (this.m_cUVDomain.Max.x <= patchUVDom.Max.x) prumvContinuity[1] = IwContinuityType.Discontinuous;
            if (this.m_cUVDomain.Min.y >= patchUVDom.Min.y) prvmvContinuity[0] = IwContinuityType.Discontinuous;
            if (this.m_cUVDomain.Max.y <= patchUVDom.Max.y) prvmvContinuity[1] = IwContinuityType.Discontinuous;

            // A patch that pokes outside the search domain is trimmed to the overlap, and the
            // local solve then runs only on that overlap.
            if (!patchUVDom.IsContainedBy(m_cUVDomain))
            {
                // The overlap is written back through the ref argument into patchUVDom; the return
                // value is not used.
                IwExtent2d intersectBox = patchUVDom.Intersect(m_cUVDomain, ref patchUVDom);
                // A zero-width overlap in u or v means the patch only touches the domain along an
                // edge or corner, leaving no area to solve on.
                if (IwMath.AreSame(patchUVDom.Max.x, patchUVDom.Min.x))
                {
                    return;
                }
                if (IwMath.AreSame(patchUVDom.Max.y, patchUVDom.Min.y))
                {
                    return;
                }
            }

            bool bTestForNegativeDistance;

            if (this.m_eSolverOperation == IwSolverOperationType.Minimize)
            {
                IwVector3d vClosestPoint;
                // The box distance is a lower bound on the distance to the patch; subtracting the
                // tolerance keeps patches that lie within tolerance of beating the best answer.
                // For example, box distance 0.5 with tolerance 0.1 gives 0.4, compared as 0.16
                // against the squared best.
                double closestDistance = pPatch.GetPseudoBox(apBranch, pSurfaceTree).DistanceToPoint(thisPoint, out vClosestPoint) - m_d3dTolerance;

                // A negative bound would turn into a positive square and wrongly prune a patch
                // that touches the point, so it is clamped to zero.
                if (closestDistance < 0)
                {
                    closestDistance = 0;
                }
                // The bound is squared because m_dBestAnswerSoFarSq holds a squared distance.
                if (closestDistance * closestDistance > m_dBestAnswerSoFarSq)
                {
                    return; //branch completely misses current solutions
                }
            }
            if (this.m_eSolverOperation == IwSolverOperationType.Locate)
            {
                //branch may have solutions only if the same or near-by to the solver point
                if (!pPatch.GetPseudoBox(apBranch, pSurfaceTree).ContainsPoint3d(thisPoint, m_d3dTolerance))
                {
                    return;
                }
            }

            // The negative-distance test stays on unless the direction cones below prove that no
            // point of the patch can face the query point along a normal.
            bTestForNegativeDistance = true;

            if ((this.m_eSolverOperation == IwSolverOperationType.Minimize) ||
                      (this.m_eSolverOperation == IwSolverOperationType.Maximize) ||
                      (this.m_eSolverOperation == IwSolverOperationType.Normalize))
            {
                IwPseudoBox pPseudoBox = pPatch.GetPseudoBox(apBranch, pSurfaceTree);
                if (!pPseudoBox.ContainsPoint3d(thisPoint, m_d3dTolerance))
                {
                    IwVector3d[] achCornerPoints = sm_avResult3dCorners;
                    pPseudoBox.CalcCorners(achCornerPoints);
                    IwPolarBox resbox = new IwPolarBox();
                    IwVector3d ptOnBBox;
                    double dist = pPseudoBox.DistanceToPoint(thisPoint, out ptOnBBox);
                    // The nearest point on the box is added along with the eight corners so the
                    // cone covers the whole box as seen from the query point.
                    resbox.AddVector3d(ptOnBBox - thisPoint);
                    for (int jV = 0; jV < 8; jV++)
                    {
                        IwVector3d vDiff = (achCornerPoints[jV] - thisPoint);
                        resbox.AddVector3d(vDiff);
                    }
                    if (resbox.AreDisjoint(pPatch.GetPolarBox(apBranch, pSurfaceTree)))
                    {
                        bTestForNegativeDistance = false;
                    }
                }
            }

            // The scratch array is pooled; the finally block returns it even when the local solve
            // or sorting throws.
            IwSolutionArray pLocalSolutions = IwSolutionArray.RecycleSolution();
            try
            {
                bool bIdentifySeamSolutions = ((IwSurfaceCacheRef)pNode.m_pTree.OwningTree).ProcessBoundaryCurvesFlag;
                IwSurface.my_sp_local_solve_ref(
                    pNode,
                    pPatch,
                    patchUVDom,
                    prumvContinuity,
                    prvmvContinuity,
                    thisPoint,
                    m_d3dTolerance,
                    m_eSolverOperation,
                    bTestForNegativeDistance,
                    bIdentifySeamSolutions,
                    pLocalSolutions
                    );

                int iLocalS = 0;
                while (iLocalS < pLocalSolutions.Size)
                {
                    IwSolution pLocalSolution = pLocalSolutions[iLocalS];
                    // Each local solution records the branch it came from, and its two variables
                    // are the u and v parameters.
                    pLocalSolution.m_apNodes[0] = apBranch;
                    pLocalSolution.m_lNumVariables = 2;
                    IwVector2d param = new IwVector2d(pLocalSolution.m_vStart[0],
                                                pLocalSolution.m_vStart[1]);

                    // Solutions outside the node's own UV domain are dropped, so a point shared by
                    // neighbouring branches is not added twice.
                    if (IwSurface.IsInUVDomain(pNode, param))
                    {
                        // Extremum searches sort by distance value; Normalize and Locate answers
                        // have no value to rank, so they are ordered by their (u, v) parameters.
                        if ((this.m_eSolverOperation == IwSolverOperationType.Minimize) ||
                            (this.m_eSolverOperation == IwSolverOperationType.Maximize))
                        {
                            this.AddSortedSolution(pLocalSolution, IwSortKeyType.ByValueWithParameter);
                        }
                        else
                        {
                            this.AddSortedSolution(pLocalSolution, IwSortKeyType.ByFirstTwoParameters);
                        }
                    }
                    iLocalS++;
                }//end while
            }
            finally
            {
                IwSolutionArray.RecycleSolution(pLocalSolutions);
            }
        }
        #endregion
    }
}
