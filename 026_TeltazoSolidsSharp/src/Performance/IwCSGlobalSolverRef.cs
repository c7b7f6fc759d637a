/*
 * Searches for answers between a tree of curve spans and a tree of surface patches, limited to a
 * curve parameter interval and a UV rectangle. BranchMayContainAnswers adds a perpendicularity cut
 * for Normalize before the base test. For each surviving node pair, LocalSolve clips the span
 * interval and patch domain to those limits and marks clipped ends as discontinuous. It then drops
 * pairs through box and cone tests that depend on the operation, runs the local solver, and adds
 * each result that lies inside the patch to the shared sorted solution list.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Performance
{
	/// <summary>
	/// Represents a global solver that compares a curve tree containing
	/// all the edges of an IwBrep, with a surface tree containing
	/// all the faces of an <code>IwBrep</code>.</summary>
    public class IwCSGlobalSolverRef : IwGlobalSolverRef
    {
        /// <summary>
        /// Curve parameter limits for every span. A span lying outside them is skipped, and a span
        /// lying partly outside them is clipped.
        /// </summary>
        private IwExtent1d m_curveInterval;
        /// <summary>
        /// UV rectangle that limits every surface patch, in the same way as m_curveInterval limits
        /// spans.
        /// </summary>
        private IwExtent2d m_uvDomain;

        /// <summary>
        /// Passes both trees to the base with a count of 3, which matches the three values each
        /// solution holds: the curve parameter, then u and v.
        /// </summary>
        public IwCSGlobalSolverRef(IwTreeRef<int> pCurveTree, IwTreeRef<int> pSurfaceTree, IwExtent1d crInterval, IwExtent2d crUVDomain)
            : base(pCurveTree, pSurfaceTree, 3)
        {
            m_curveInterval = crInterval;
            m_uvDomain = crUVDomain;
        }
        /// <summary>
        /// For Normalize only, a node pair that my_cs_are_perpen_disjoint_ref reports as disjoint
        /// is dropped with false, without reaching the base test. Every other operation goes
        /// straight to the base test.
        /// </summary>
        public override bool BranchMayContainAnswers(int tree0Node, int tree1Node, int tree2Node)
        {
            if(m_eSolverOperation == IwSolverOperationType.Normalize)
            {
                IwTreeNodeRef<int> pCurveNode = m_apTrees[0].GetTreeNode(tree0Node);
                if(IwSurface.my_cs_are_perpen_disjoint_ref(pCurveNode, tree1Node, m_apTrees[1].GetTreeNode(tree1Node)))
                    return false;
            }
            return base.BranchMayContainAnswers(tree0Node, tree1Node, tree2Node);
        }

        /// <summary>
        /// Clips the pair's domains, prunes by operation, and runs my_sc_local_solve_ref. Found
        /// solutions are added through AddSortedSolution and are not returned.
        /// rbNeedsMoreSubdivision is always left false, so this solve is final for the pair.
        /// </summary>
        public override void LocalSolve(int tree0Node, int tree1Node, int tree2Node, out bool rbNeedsMoreSubdivision)
        {
            rbNeedsMoreSubdivision = false;

            var surfaceNode = m_apTrees[1].GetTreeNode(tree1Node);
            // The cache that owns the node's tree provides patch data, pseudo boxes and polar
            // boxes for tree1Node.
            var pSurfaceCache = (IwSurfaceCacheRef)surfaceNode.m_pTree.OwningTree;

            var curveNode = m_apTrees[0].GetTreeNode(tree0Node);
            var pCurveCache = (IwCurveCacheRef)curveNode.m_pTree.OwningTree;

            IwPatchRef pPatch = pSurfaceCache.GetNodePatch(tree1Node);
            IwAssert.IsTrue(surfaceNode.HasPatchRef());

            IwSpanRef pSpan = pCurveCache.GetSpanRef(curveNode.m_pData);
            IwAssert.IsTrue(curveNode.m_eAuxDataType == IwAuxDataType.BezierCurve
                || curveNode.m_eAuxDataType == IwAuxDataType.AnalyticCurve);

            // Nodes that fail this check end the solve before any domain work is done.
            if(!IwSurface.IsCurveSurfaceSearchNode(surfaceNode))
                return;


            IwSurface pSurface = IwSurface.GetOwningSurface(surfaceNode);
            IwExtent2d pUVDom = pPatch.GetUVDomain(tree1Node, pSurfaceCache);
            IwSurface pXYZSurface = pPatch.GetSurface(pSurfaceCache);
            IwCurve pXYZCurve = pSpan.Curve;
            IwExtent1d uCurDom = pSpan.Interval;

            // A patch domain wholly outside m_uvDomain, or a span wholly outside m_curveInterval,
            // cannot hold an answer, so the pair is skipped.
            if(pUVDom.AreDisjoint(m_uvDomain))
                return;
            if(m_curveInterval.AreDisjoint(uCurDom))
                return;

            // The continuity pairs start as the span's and the patch's own end continuities. The
            // steps below override only the ends that the limits cut.
            IwContinuityPair conts = new IwContinuityPair();
            IwContinuityPair uContsAlt = new IwContinuityPair();
            IwContinuityPair vContsAlt = new IwContinuityPair();

            conts[0] = pSpan.m_eStartContinuity;
            conts[1] = pSpan.m_eEndContinuity;
            uContsAlt[0] = pPatch.m_eUCurveConts0;
            uContsAlt[1] = pPatch.m_eUCurveConts1;
            vContsAlt[0] = pPatch.m_eVCurveConts0;
            vContsAlt[1] = pPatch.m_eVCurveConts1;
        

            // A side is marked Discontinuous when the limit bound reaches or passes the patch
            // bound, because that edge is then a cut and not a smooth join. For example, a patch
            // with u in [0,1] and a limit with u in [0.5,2] marks the low u end only (0.5 >= 0,
            // while 2 <= 1 fails).
            if(m_uvDomain.Min.x >= pUVDom.Min.x)
                uContsAlt[0] = IwContinuityType.Discontinuous;

            if(m_uvDomain.Max.x <= pUVDom.Max.x)
                uContsAlt[1] = IwContinuityType.Discontinuous;

            if(m_uvDomain.Min.y >= pUVDom.Min.y)
                vContsAlt[0] = IwContinuityType.Discontinuous;

            if(m_uvDomain.Max.y <= pUVDom.Max.y)
                vContsAlt[1] = IwContinuityType.Discontinuous;

            // Clips the patch domain to the limit. In the example above this gives [0.5,1]. If the
            // result has collapsed to a line in u or v, within IwMath.AreSame, nothing remains to
            // solve.
            if(!pUVDom.IsContainedBy(m_uvDomain))
            {
                pUVDom.Intersect(m_uvDomain, ref pUVDom);
                if(IwMath.AreSame(pUVDom.Max.x, pUVDom.Min.x)
                    || IwMath.AreSame(pUVDom.Max.y, pUVDom.Min.y))
                    return;
            }

            // Applies the same end marking and clipping to the span's curve interval as was
            // applied to the patch domain.
            if(m_curveInterval.Min >= uCurDom.Min)
                conts[0] = IwContinuityType.Discontinuous;

            if(m_curveInterval.Max <= uCurDom.Max)
                conts[1] = IwContinuityType.Discontinuous;

            if(!uCurDom.IsContainedBy(m_curveInterval))
            {
                uCurDom.Intersect(m_curveInterval, ref uCurDom);
                if(IwMath.AreSame(uCurDom.Max, uCurDom.Min))
                    return;
            }


            if(this.m_eSolverOperation == IwSolverOperationType.Minimize)
            {
                {
                    // Minimize first tries for a direct curve-surface hit, but only when the
                    // node's pseudo box, grown by the tolerance, meets the span's box.
                    IwPseudoBox pPseBox0 = pSurfaceCache.GetNodePseudoBox(tree1Node);
                    pPseBox0.ExpandAbsolute(this.m_d3dTolerance);
                    if(!pPseBox0.AreDisjoint(pSpan.PseudoBox))
                    {
                        double dDummyCurveParam;
                        double dDummyDeviation;
                        bool bIntersect;
                        IwVector2d vDummyUV = default(IwVector2d);
                        // The search starts from the centre of the clipped UV domain and the
                        // centre of the clipped curve interval.
                        IwVector2d uv = pUVDom.Evaluate(0.5, 0.5);
                        double uc = uCurDom.Evaluate(0.5);
                        pSurface.LocalCurveIntersect(pUVDom, pXYZCurve, uCurDom,
                            this.m_d3dTolerance, uv, uc,
                            out bIntersect, ref vDummyUV,
                            out dDummyCurveParam, out dDummyDeviation);
                        // The hit is kept only if its UV point passes the IsInPatch check for this
                        // surface node.
                        if(bIntersect && IwSurface.IsInPatch(surfaceNode, vDummyUV))
                        {
                            // A hit is stored with its deviation as the value: the curve parameter
                            // goes first, then the u and v of the hit.
                            IwSolution sol = new IwSolution();
                            sol.m_lNumVariables = 3;
                            sol.m_vStart[0] = dDummyCurveParam;
                            sol.m_vStart[1] = vDummyUV.x;
                            sol.m_vStart[2] = vDummyUV.y;
                            sol.m_vStart.m_dSolutionValue = dDummyDeviation;
                            sol.m_eSolutionType = IwSolutionType.SingleValue;
                            sol.m_apNodes[0] = tree0Node;
                            sol.m_apNodes[1] = tree1Node;
                            AddSortedSolution(sol, IwSortKeyType.ByValueWithParameter);
                        }
                    }

                    // A best answer below this huge bound means one has been found. Then both
                    // boxes grow by half of (best distance plus tolerance). If they are still
                    // apart, no point pair here can beat the best. For example, best squared 4 and
                    // tolerance 0.01 give 1.005 per box, a gap of 2.01 in total.
                    if(m_dBestAnswerSoFarSq < 1.7976931348623156e+306)
                    {
                        double dDistance = (IwMath.Sqrt(m_dBestAnswerSoFarSq) + m_d3dTolerance) / 2.0;

                        pPseBox0 = pSurfaceCache.GetNodePseudoBox(tree1Node);
                        var pPseBox1 = pSpan.PseudoBox;

                        pPseBox0.ExpandAbsolute(dDistance);
                        pPseBox1.ExpandAbsolute(dDistance);
                        if(pPseBox0.AreDisjoint(pPseBox1))
                            return;
                    }
                }
            }
            if(m_eSolverOperation == IwSolverOperationType.SignedDirectedMinimize3D)
            {
                {
                    // For SignedDirectedMinimize3D, the span box grows by the tolerance and is
                    // tested for separation from the node's box along the first optimisation
                    // vector.
                    IwPseudoBox pPseBox0 = pSpan.PseudoBox;
                    pPseBox0.ExpandAbsolute(this.m_d3dTolerance);
                    IwPseudoBox pPseBox1 = pSurfaceCache.GetNodePseudoBox(tree1Node);

                    if(pPseBox0.AreDisjoint(pPseBox1, m_cpOptVectors[0]))
                        return;

                    IwPolarBox polBox = pSurfaceCache.GetNodePolarBox(tree1Node);
                    IwVector3d pStart = default(IwVector3d);
                    IwVector3d pEnd = default(IwVector3d);
                    IwExtent1d pDummyInterval = default(IwExtent1d);
                    pSpan.GetEnds(pCurveCache, ref pStart, ref pEnd, ref pDummyInterval);
                    // The chord from the span's start to its end gives the axis for the cone test.
                    // A chord whose squared length is 1e-24 or less, so whose length is 1e-12 or
                    // less, has no usable direction, and the test is then skipped.
                    IwVector3d pVector = pEnd - pStart;
                    double tolLengthSq = 1e-24;
                    if(pVector.LengthSquared() > tolLengthSq)
                    {
                        double coneAngle = pSpan.m_dTurningAngleDeg;
                        // The span's m_dTurningAngleDeg value is taken as degrees and converted to radians.
                        // Math.PI / 60 (3 degrees) is then added as a margin before the cone test.
                        coneAngle = coneAngle * Math.PI / 180.0;
                        coneAngle += Math.PI / 60.0;
                        if(polBox.IsPerpendicularDisjointWithCone(pVector, coneAngle))
                            return;
                    }
                }
            }
            // For Maximize and Minimize, a true result from the perpendicularity test is not used
            // to prune. It is passed on as bCoveringPerpsFlag to the local solver.
            bool bCoveringPerpsFlag = false;
            if(m_eSolverOperation== IwSolverOperationType.Maximize || m_eSolverOperation == IwSolverOperationType.Minimize)
            {  
                if(IwSurface.my_cs_are_perpen_disjoint_ref(curveNode, tree1Node, surfaceNode))
                    bCoveringPerpsFlag = true;
            }

     
        // The solution array is taken from a pool. The finally block returns it even when the
        // local solver or a later call throws.
        IwSolutionArray pSolutionArray = IwSolutionArray.RecycleSolution();
        try
        {
            bool bProcessBoundaryCurves = pSurfaceCache.ProcessBoundaryCurvesFlag;
            IwSurface.my_sc_local_solve_ref(surfaceNode, pPatch, pUVDom, uContsAlt,
                vContsAlt, curveNode, pXYZCurve, uCurDom,
                conts,
                m_d3dTolerance, m_cpOptVectors,
                m_eSolverOperation, bCoveringPerpsFlag,
                bProcessBoundaryCurves, m_dBestAnswerSoFarSq,
                pSolutionArray);

            // Each solution read here has the curve parameter at index 0 and the UV point at
            // indices 1 and 2, which are used for the IsInPatch check.
            for(int lLoop = 0; lLoop < pSolutionArray.Size; lLoop++)
            {
                IwSolution pSolution = pSolutionArray[lLoop];
                // Node indices and the variable count are filled in here, because the local solver
                // does not set them. Entries whose UV point fails the IsInPatch check are discarded.
                pSolution.m_lNumVariables = 3;
                pSolution.m_apNodes[0] = tree0Node;
                pSolution.m_apNodes[1] = tree1Node;
                var vU = new IwVector2d(pSolution.m_vStart[1], pSolution.m_vStart[2]);
                if(IwSurface.IsInPatch(surfaceNode,  vU))
                {
                    // The optimisation operations sort solutions by their value with the
                    // parameter. Every other operation, such as Normalize, sorts by the first
                    // parameter, which is the curve parameter.
                    if(m_eSolverOperation== IwSolverOperationType.Minimize
                        || m_eSolverOperation == IwSolverOperationType.Maximize
                        || m_eSolverOperation == IwSolverOperationType.SignedDirectedMinimize3D)
                    {
                        AddSortedSolution(pSolution, IwSortKeyType.ByValueWithParameter);
                    }
                    else
                    {
                        AddSortedSolution(pSolution, IwSortKeyType.ByFirstParameter);
                    }
                }
            }
        }
        finally
        {
            IwSolutionArray.RecycleSolution(pSolutionArray);
        }
        }
    }
}
