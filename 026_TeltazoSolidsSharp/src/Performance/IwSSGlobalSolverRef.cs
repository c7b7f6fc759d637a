/*
 * Finds answers such as closest or farthest points between two surface trees, with each surface
 * restricted to its own UV window. The base solver walks node pairs from both trees. It calls
 * BranchMayContainAnswers to prune pairs, then LocalSolve on leaf pairs; LocalSolve passes results
 * back through AddSortedSolution. For Minimize and Maximize, LocalSolve also searches the boundary
 * iso-curves of each clipped patch against the other patch, then runs an interior surface–surface
 * solve from the patch midpoints. Interior hits must pass OnsToShareNormal and lie inside both
 * patches. The windows pn and po are fixed at construction and are only read afterwards.
 */
namespace Teltazo.SolidsSharp.Performance
{
    using System;
    using Teltazo.SolidsSharp.Core;
    using Teltazo.SolidsSharp.Curve;
    using Teltazo.SolidsSharp.Surface;

    /// <summary>
    /// Global solver for problems between two surface trees, restricted to given UV domains.
    /// </summary>
    public class IwSSGlobalSolverRef : IwGlobalSolverRef
    {
        /// <summary>
        /// UV window for the surface in tree 0; LocalSolve drops patches disjoint from it and clips
        /// the rest to it.
        /// </summary>
        Core.IwExtent2d pn;
        /// <summary>
        /// UV window for the surface in tree 1, used the same way as pn for the second patch.
        /// </summary>
        Core.IwExtent2d po;

        /// <summary>
        /// Stores the two windows as given and passes both trees and the constant 4 to the base.
        /// The windows are not checked or ordered here, so a caller must give extents with Min not
        /// above Max.
        /// </summary>
        public IwSSGlobalSolverRef ( IwTreeRef<int> pSurfaceTree, IwTreeRef<int> pSurfaceTree2, Core.IwExtent2d crUVDomain1, Core.IwExtent2d crUVDomain2 )
            : base ( pSurfaceTree, pSurfaceTree2, 4 )
        {
            pn = crUVDomain1;
            po = crUVDomain2;
        }

        /// <summary>
        /// Default action to say whether a result may be possible for a given branch of the object trees.
        /// </summary>
        public override bool BranchMayContainAnswers ( int tree0Node, int tree1Node, int tree2Node )
        {
            // Extra pruning applies only to the Normalize operation; every other operation gets
            // exactly the base answer.
            if ( m_eSolverOperation != IwSolverOperationType.Normalize )
            {
                return ( base.BranchMayContainAnswers ( tree0Node, tree1Node, tree2Node ) );
            }

            IwTreeNodeRef<int> pNode0 = m_apTrees [ 0 ].GetTreeNode ( tree0Node );
            // The explicit cast throws if the node's owning tree is not an IwSurfaceCacheRef, so
            // both trees must be built from surface caches.
            Surface.IwSurfaceCacheRef pTree0 = (Surface.IwSurfaceCacheRef) pNode0.m_pTree.OwningTree;

            IwTreeNodeRef<int> pNode1 = m_apTrees [ 1 ].GetTreeNode ( tree1Node );
            Surface.IwSurfaceCacheRef pTree1 = (Surface.IwSurfaceCacheRef) pNode1.m_pTree.OwningTree;

            // Nodes without a patch reference cannot supply polar boxes, so the decision is left
            // to the base.
            if ( !pNode0.HasPatchRef () || !pNode1.HasPatchRef () )
            {
                return ( base.BranchMayContainAnswers ( tree0Node, tree1Node, tree2Node ) );
            }
            // A node that fails IsLineOrSurfaceSearch cannot hold an answer, and its whole branch
            // is pruned.
            if ( !Surface.IwSurface.IsLineOrSurfaceSearch ( pNode0 ) )
            {
                return false;
            }
            if ( !Surface.IwSurface.IsLineOrSurfaceSearch ( pNode1 ) )
            {
                return false;
            }

            Core.IwVector3d sConeDirection = new Core.IwVector3d();
            double dConeDotProduct;
            // Builds a cone, given as an axis and a dot-product cutoff, that bounds the directions
            // from node 0's box to node 1's box. The polar box tests below reuse it.
            pNode0.m_sBBox.ComputeConeBoundTo ( pNode1.m_sBBox, out sConeDirection, out dConeDotProduct );

            IwPolarBox pbox0 = pTree0.GetNodePolarBox ( tree0Node );

            // If either node's polar box falls wholly outside that cone, no pair of points in
            // these branches can qualify, so the branch is rejected before the base is asked.
            if ( pbox0.IsDisjointWithCone ( sConeDirection, dConeDotProduct ) )
            {
                return ( false );
            }

            IwPolarBox pbox1 = pTree1.GetNodePolarBox ( tree1Node );

            if ( pbox1.IsDisjointWithCone ( sConeDirection, dConeDotProduct ) )
            {
                return ( false );
            }

            // Polar boxes that do not overlap each other also rule out the branch; only pairs
            // passing all three tests reach the base check.
            if ( pbox0.AreDisjoint ( pbox1 ) )
            {
                return false;
            }

            return ( base.BranchMayContainAnswers ( tree0Node, tree1Node, tree2Node ) );
        }

        /// <summary>
        /// Solves a solid modeling problem at the lowest level in any tree.
        /// </summary>
        /// <param name="tree0Node">Current tree 0 node.</param>
        /// <param name="tree1Node">Current tree 1 node.</param>
        /// <param name="tree2Node">Current tree 2 node.</param>
        /// <param name="rbNeedsMoreSubdivision">Receives true if answer is indeterminate at this level and the tree nodes should be more subdivided.</param>
        public override void LocalSolve ( int tree0Node, int tree1Node, int tree2Node, out bool rbNeedsMoreSubdivision )
        {
            // Set first so that every early return below reports no further subdivision.
            rbNeedsMoreSubdivision = false;

            IwTreeNodeRef<int> pNode0 = m_apTrees [ 0 ].GetTreeNode ( tree0Node );
            Surface.IwSurfaceCacheRef pTree0 = (Surface.IwSurfaceCacheRef) pNode0.m_pTree.OwningTree;
            IwTreeNodeRef<int> pNode1 = m_apTrees [ 1 ].GetTreeNode ( tree1Node );
            Surface.IwSurfaceCacheRef pTree1 = (Surface.IwSurfaceCacheRef) pNode1.m_pTree.OwningTree;
            // LocalSolve expects leaf pairs that carry patches; BranchMayContainAnswers defers to
            // the base rather than asserting.
            IwAssert.IsTrue ( pNode0.HasPatchRef () );
            IwAssert.IsTrue ( pNode1.HasPatchRef () );

            if ( !Surface.IwSurface.IsLineOrSurfaceSearch ( pNode0 ) )
            {
                return;
            }
            if ( !Surface.IwSurface.IsLineOrSurfaceSearch ( pNode1 ) )
            {
                return;
            }

            // Two surfaces are taken per side. The node surface (pSurface0, pSurface1) is used
            // only by the Minimize intersection shortcut. The patch surface (pSurface0a,
            // pSurface1a) is used by the iso-curve searches, the interior solve and the normal
            // test.
            Surface.IwSurface pSurface0 = Surface.IwSurface.GetNodeSurface ( pNode0 );
            Surface.IwPatchRef pPatch0 = pTree0.GetNodePatch ( tree0Node );
            Surface.IwSurface pSurface0a = pPatch0.GetSurface ( pTree0 );
            // The patch UV domain is a local copy that is clipped to pn further down, so the patch
            // itself is not changed.
            Core.IwExtent2d sParameterRange = pPatch0.GetUVDomain ( tree0Node, pTree0 );
            Surface.IwSurface pSurface1 = Surface.IwSurface.GetNodeSurface ( pNode1 );
            Surface.IwPatchRef pPatch1 = pTree1.GetNodePatch ( tree1Node );
            Surface.IwSurface pSurface1a = pPatch1.GetSurface ( pTree1 );
            Core.IwExtent2d sParameterRange1 = pPatch1.GetUVDomain ( tree1Node, pTree1 );

            // A patch lying wholly outside its window contributes nothing; the same holds for
            // patch 1 against po.
            if ( sParameterRange.AreDisjoint ( pn ) )
            {
                return;
            }
            if ( sParameterRange1.AreDisjoint ( po ) )
            {
                return;
            }

            Core.IwContinuityPair sUContinuity0;
            Core.IwContinuityPair sVContinuity0;
            Core.IwContinuityPair sUContinuity1;
            Core.IwContinuityPair sVContinuity1;

            // AreDisjointFast only asks whether the two patches come within tolerance. It records
            // at most one marker solution and returns on both branches, so no curve or surface
            // solve runs for it.
            if ( m_eSolverOperation == IwSolverOperationType.AreDisjointFast )
            {
                Core.IwPseudoBox pb0 = pTree0.GetNodePseudoBox ( tree0Node );
                // Growing only box 0 by the 3D tolerance makes boxes that touch within tolerance
                // count as overlapping.
                pb0.ExpandAbsolute ( m_d3dTolerance );
                if ( !pb0.AreDisjoint ( pTree1.GetNodePseudoBox ( tree1Node ) ) )
                {
                    // Marker result for an overlapping pair: value 0, no variables, and both node
                    // ids stored as the nodes and as the two objects.
                    Core.IwSolution solution = new Core.IwSolution ();

                    solution.m_apNodes [ 0 ] = tree0Node;
                    solution.m_apNodes [ 1 ] = tree1Node;
                    solution.m_vStart.m_dSolutionValue = 0.0;
                    solution.m_eSolutionType = IwSolutionType.SingleValue;
                    solution.m_lNumObjects = 2;
                    solution.m_apObjects [ 0 ] = tree0Node;
                    solution.m_apObjects [ 1 ] = tree1Node;
                    solution.m_lNumVariables = 0;
                    AddSortedSolution ( solution, IwSortKeyType.BySolutionValue );

                    return;
                }
                return;
            }

            // Copies the continuity of each patch edge: index 0 is the low edge and index 1 the
            // high edge in U or V. The copies are then adjusted for the windows, and the patch
            // itself is not changed.
            sUContinuity0 = new Core.IwContinuityPair ();
            sVContinuity0 = new Core.IwContinuityPair ();
            sUContinuity0 [ 0 ] = pPatch0.m_eUCurveConts0;
            sUContinuity0 [ 1 ] = pPatch0.m_eUCurveConts1;
            sVContinuity0 [ 0 ] = pPatch0.m_eVCurveConts0;
            sVContinuity0 [ 1 ] = pPatch0.m_eVCurveConts1;

            sUContinuity1 = new Core.IwContinuityPair ();
            sVContinuity1 = new Core.IwContinuityPair ();
            sUContinuity1 [ 0 ] = pPatch1.m_eUCurveConts0;
            sUContinuity1 [ 1 ] = pPatch1.m_eUCurveConts1;
            sVContinuity1 [ 0 ] = pPatch1.m_eVCurveConts0;
            sVContinuity1 [ 1 ] = pPatch1.m_eVCurveConts1;

            // Where the window edge lies on or inside the patch edge, the clipped patch gets a cut
            // edge there, so that edge is marked Discontinuous and is then searched as a boundary.
            // Example: patch U [0.2, 0.5] with pn U [0.3, 0.9]: 0.3 >= 0.2 marks the low U edge,
            // while 0.9 <= 0.5 fails, so the high U edge keeps its patch continuity.
            if ( pn.Min.x >= sParameterRange.Min.x )
            {
                sUContinuity0 [ 0 ] = IwContinuityType.Discontinuous;
            }
            if ( pn.Max.x <= sParameterRange.Max.x )
            {
                sUContinuity0 [ 1 ] = IwContinuityType.Discontinuous;
            }
            if ( pn.Min.y >= sParameterRange.Min.y )
            {
                sVContinuity0 [ 0 ] = IwContinuityType.Discontinuous;
            }
            if ( pn.Max.y <= sParameterRange.Max.y )
            {
                sVContinuity0 [ 1 ] = IwContinuityType.Discontinuous;
            }

            // Clips the patch domain to the window in place. In the example above U becomes [0.3,
            // 0.5]. If the clip leaves zero width in U or V, checked with AreSame, there is
            // nothing to search and the method returns.
            if ( !sParameterRange.IsContainedBy ( pn ) )
            {
                sParameterRange.Intersect ( pn, ref sParameterRange );
                if ( Core.IwMath.AreSame ( sParameterRange.Max.x, sParameterRange.Min.x ) )
                {
                    return;
                }
                if ( Core.IwMath.AreSame ( sParameterRange.Max.y, sParameterRange.Min.y ) )
                {
                    return;
                }
            }

            // Same edge marking and clipping for patch 1 against po. After this both
            // sParameterRange values are the clipped domains used by every solve below.
            if ( po.Min.x >= sParameterRange1.Min.x )
            {
                sUContinuity1 [ 0 ] = IwContinuityType.Discontinuous;
            }
            if ( po.Max.x <= sParameterRange1.Max.x )
            {
                sUContinuity1 [ 1 ] = IwContinuityType.Discontinuous;
            }
            if ( po.Min.y >= sParameterRange1.Min.y )
            {
                sVContinuity1 [ 0 ] = IwContinuityType.Discontinuous;
            }
            if ( po.Max.y <= sParameterRange1.Max.y )
            {
                sVContinuity1 [ 1 ] = IwContinuityType.Discontinuous;
            }

            if ( !sParameterRange1.IsContainedBy ( po ) )
            {
                sParameterRange1.Intersect ( po, ref sParameterRange1 );
                if ( Core.IwMath.AreSame ( sParameterRange1.Max.x, sParameterRange1.Min.x ) )
                {
                    return;
                }
                if ( Core.IwMath.AreSame ( sParameterRange1.Max.y, sParameterRange1.Min.y ) )
                {
                    return;
                }
            }

            // Minimize shortcut: if the patches come within tolerance, try to find an intersection
            // point. A crossing gives the smallest possible distance.
            if ( m_eSolverOperation == IwSolverOperationType.Minimize )
            {
                Core.IwPseudoBox pboxx = pTree0.GetNodePseudoBox ( tree0Node );
                pboxx.ExpandAbsolute ( m_d3dTolerance );
                if ( !pboxx.AreDisjoint ( pTree1.GetNodePseudoBox ( tree1Node ) ) )
                {
                    // Starts from the midpoints of the clipped domains. The intersection itself
                    // runs over each surface's full natural UV domain, so its result is kept only
                    // when it falls inside both patches.
                    Core.IwVector2d domainMid = sParameterRange.Evaluate ( 0.5, 0.5 );
                    Core.IwVector2d restrictMid = sParameterRange1.Evaluate ( 0.5, 0.5 );
                    bool tookBestAction = false;
                    Core.IwSolution mostRecentResult = new Core.IwSolution ();
                    pSurface0.LocalSurfaceIntersect ( pSurface0.NaturalUVDomain,
                                                      pSurface1, pSurface1.NaturalUVDomain,
                                                      m_d3dTolerance,
                                                      domainMid, restrictMid,
                                                      null, null, true,
                                                      out tookBestAction, ref mostRecentResult
                                                      );

                    if ( tookBestAction )
                    {
                        // By this solution layout, m_vStart[0..1] holds the UV on surface 0 and
                        // m_vStart[2..3] the UV on surface 1.
                        Core.IwVector2d uv0 = new Core.IwVector2d ( mostRecentResult.m_vStart [ 0 ], mostRecentResult.m_vStart [ 1 ] );
                        Core.IwVector2d uv1 = new Core.IwVector2d ( mostRecentResult.m_vStart [ 2 ], mostRecentResult.m_vStart [ 3 ] );

                        if ( Surface.IwSurface.IsPatchInterior ( pNode0, uv0 ) )
                        {
                            if ( Surface.IwSurface.IsPatchInterior ( pNode1, uv1 ) )
                            {
                                mostRecentResult.m_apNodes [ 0 ]
                                    = tree0Node;
                                mostRecentResult.m_apNodes [ 1 ]
                                    = tree1Node;
                                AddSortedSolution ( mostRecentResult, IwSortKeyType.ByValueWithParameter );
                            }
                        }
                    }
                }

                // Once m_dBestAnswerSoFarSq has dropped below this fixed ceiling, a pair of boxes
                // that stays apart after growing by the best distance plus tolerance cannot
                // improve on it. Each box grows by half of that amount, so the combined growth is
                // the full distance. Example: best squared 4 and tolerance 0.01 grow each box by
                // (2 + 0.01) / 2 = 1.005, which is 2.01 in total.
                if ( m_dBestAnswerSoFarSq < 1.7976931348623156e+306 )
                {
                    Core.IwPseudoBox pbox0 = pTree0.GetNodePseudoBox ( tree0Node );
                    Core.IwPseudoBox pbox1 = pTree1.GetNodePseudoBox ( tree1Node );
                    pbox0.ExpandAbsolute ( ( Core.IwMath.Sqrt ( m_dBestAnswerSoFarSq ) + m_d3dTolerance ) / 2.0 );
                    pbox1.ExpandAbsolute ( ( Core.IwMath.Sqrt ( m_dBestAnswerSoFarSq ) + m_d3dTolerance ) / 2.0 );
                    if ( pbox0.AreDisjoint ( pbox1 ) )
                    {
                        return;
                    }
                }
            }

            // The boundary-curve flag is read from tree 0 only and decides for both patches
            // whether edge searches run.
            bool bCurveOptimize = pTree0.ProcessBoundaryCurvesFlag;

            // Pass 0 handles the low edges (Min) and pass 1 the high edges (Max) of both patches,
            // in U and V. Each edge is searched only when its continuity is at most
            // MathContinuity0.
            for ( int ll = 0; ll < 2; ll++ )
            {
                if ( ( m_eSolverOperation == IwSolverOperationType.Minimize )
                    || ( m_eSolverOperation == IwSolverOperationType.Maximize ) )
                {
                    if ( bCurveOptimize )
                    {
                        if ( sUContinuity0 [ ll ] <= IwContinuityType.MathContinuity0 )
                        {
                            // Low edges are always searched. A high edge is searched only when it
                            // is Discontinuous. A high edge that is C0 but not Discontinuous hits
                            // the else branch, whose continue ends this pass and skips the
                            // remaining edge checks for the high end.
                            if ( ( ll != 1 ) || ( sUContinuity0 [ ll ] == IwContinuityType.Discontinuous ) )
                            {
                                double loc1 = sParameterRange.Min.x;
                                bool min_end = true;
                                if ( ll == 1 )
                                {
                                    loc1 = sParameterRange.Max.x;
                                    min_end = false;
                                }

                                // Iso-curve on surface 0 at fixed U = loc1. min_end tells the
                                // curve which end of the domain it sits on.
                                IwIsoCurve curve0 = new IwIsoCurve ( pSurface0a,
                                                                     Surface.IwSrfParamType.UDirection,
                                                                     loc1,
                                                                     min_end );

                                // A degenerate iso-curve, for example one that collapses to a
                                // point, is not searched.
                                if ( !curve0.IsDegenerate () )
                                {
                                    // The curve runs over the clipped V range of patch 0, and its
                                    // end continuities are that patch's V continuities.
                                    Core.IwExtent1d crYDomain = new Core.IwExtent1d ( sParameterRange.Min.y, sParameterRange.Max.y );

                                    // Answers come from a shared pool and go back to it in the
                                    // finally block, even when the solve throws.
                                    IwSolutionArray answers = IwSolutionArray.RecycleSolution ();

                                    try
                                    {
                                        // Solves curve-versus-patch between this edge curve and
                                        // patch 1 over its clipped domain. The current best
                                        // squared answer is passed in so the solver can skip worse
                                        // results.
                                        Surface.IwSurface.my_sc_local_solve_ref ( pNode1, pPatch1, sParameterRange1,
                                                                                  sUContinuity1, sVContinuity1,
                                                                                  null,
                                                                                  curve0, crYDomain, sVContinuity0,
                                                                                  m_d3dTolerance,
                                                                                  m_cpOptVectors,
                                                                                  m_eSolverOperation,
                                                                                  false, bCurveOptimize,
                                                                                  m_dBestAnswerSoFarSq,
                                                                                  answers );

                                        for ( int ii = 0; ii < answers.Size; ii++ )
                                        {
                                            Core.IwSolution solution = answers [ ii ];
                                            solution.m_lNumVariables = 4;
                                            solution.m_apNodes [ 0 ] = tree0Node;
                                            solution.m_apNodes [ 1 ] = tree1Node;
                                            // Rebuilds four UV values from the three returned.
                                            // Returned (s0, s1, s2) becomes (loc1, s0, s1, s2), so
                                            // surface 0 gets (loc1, s0) and surface 1 gets (s1,
                                            // s2).
                                            solution.m_vStart [ 3 ] = solution.m_vStart [ 2 ];
                                            solution.m_vStart [ 2 ] = solution.m_vStart [ 1 ];
                                            solution.m_vStart [ 1 ] = solution.m_vStart [ 0 ];
                                            solution.m_vStart [ 0 ] = loc1;
                                            solution.m_eSolutionType = IwSolutionType.SingleValue;
                                            AddSortedSolution ( solution, IwSortKeyType.ByValueWithParameter );
                                        }
                                    }
                                    finally
                                    {
                                        IwSolutionArray.RecycleSolution ( answers );
                                    }
                                }
                            }
                            else
                            {
                                continue;
                            }
                        }
                        // Same edge search for the V edges of patch 0. The pass-1 continue above
                        // can skip it.
                        if ( sVContinuity0 [ ll ] <= IwContinuityType.MathContinuity0 )
                        {
                            if ( ( ll != 1 ) || ( sVContinuity0 [ ll ] == IwContinuityType.Discontinuous ) )
                            {
                                double loc2 = sParameterRange.Min.y;
                                bool min_end = true;
                                if ( ll == 1 )
                                {
                                    loc2 = sParameterRange.Max.y;
                                    min_end = false;
                                }

                                // Iso-curve on surface 0 at fixed V = loc2, spanning the clipped U
                                // range of patch 0.
                                IwIsoCurve curve0 = new IwIsoCurve ( pSurface0a,
                                                                     Surface.IwSrfParamType.VDirection,
                                                                     loc2,
                                                                     min_end );

                                if ( !curve0.IsDegenerate () )
                                {
                                    Core.IwExtent1d crXDomain = new Core.IwExtent1d ( sParameterRange.Min.x, sParameterRange.Max.x );

                                    IwSolutionArray answers = IwSolutionArray.RecycleSolution ();

                                    try
                                    {
                                        Surface.IwSurface.my_sc_local_solve_ref ( pNode1, pPatch1, sParameterRange1,
                                                                                  sUContinuity1, sVContinuity1,
                                                                                  null,
                                                                                  curve0, crXDomain, sUContinuity0,
                                                                                  m_d3dTolerance,
                                                                                  m_cpOptVectors,
                                                                                  m_eSolverOperation,
                                                                                  false, bCurveOptimize,
                                                                                  m_dBestAnswerSoFarSq,
                                                                                  answers );

                                        for ( int ii = 0; ii < answers.Size; ii++ )
                                        {
                                            Core.IwSolution solution = answers [ ii ];
                                            solution.m_apNodes [ 0 ] = tree0Node;
                                            solution.m_apNodes [ 1 ] = tree1Node;
                                            solution.m_lNumVariables = 4;
                                            // Returned (s0, s1, s2) becomes (s0, loc2, s1, s2). s0
                                            // stays in slot 0 as surface 0's U, and loc2 fills its
                                            // V.
                                            solution.m_vStart [ 3 ] = solution.m_vStart [ 2 ];
                                            solution.m_vStart [ 2 ] = solution.m_vStart [ 1 ];
                                            solution.m_vStart [ 1 ] = loc2;
                                            solution.m_eSolutionType = IwSolutionType.SingleValue;
                                            AddSortedSolution ( solution, IwSortKeyType.ByValueWithParameter );
                                        }
                                    }
                                    finally
                                    {
                                        IwSolutionArray.RecycleSolution ( answers );
                                    }
                                }
                            }
                            else
                            {
                                continue;
                            }
                        }
                        // Edges of patch 1: curves now come from surface 1 and are solved against
                        // patch 0.
                        if ( sUContinuity1 [ ll ] <= IwContinuityType.MathContinuity0 )
                        {
                            if ( ( ll != 1 ) || ( sUContinuity1 [ ll ] == IwContinuityType.Discontinuous ) )
                            {
                                double loc3 = sParameterRange1.Min.x;
                                bool min_end = true;
                                if ( ll == 1 )
                                {
                                    loc3 = sParameterRange1.Max.x;
                                    min_end = false;
                                }

                                IwIsoCurve curve1 = new IwIsoCurve ( pSurface1a,
                                                                     Surface.IwSrfParamType.UDirection,
                                                                     loc3,
                                                                     min_end );

                                if ( !curve1.IsDegenerate () )
                                {
                                    Core.IwExtent1d crYDomain = new Core.IwExtent1d ( sParameterRange1.Min.y, sParameterRange1.Max.y );

                                    IwSolutionArray answers = IwSolutionArray.RecycleSolution ();

                                    // Patch 0's edges are given as C1 and C2 continuous in this
                                    // call instead of their own continuities. Patch 0's own edges
                                    // were already handled by the searches above.
                                    Core.IwContinuityPair contn = new Core.IwContinuityPair ();
                                    contn [ 0 ] = IwContinuityType.MathContinuity1And2;
                                    contn [ 1 ] = IwContinuityType.MathContinuity1And2;

                                    try
                                    {
                                        Surface.IwSurface.my_sc_local_solve_ref ( pNode0, pPatch0, sParameterRange,
                                                                                  contn, contn,
                                                                                  null,
                                                                                  curve1, crYDomain, sVContinuity1,
                                                                                  m_d3dTolerance,
                                                                                  m_cpOptVectors,
                                                                                  m_eSolverOperation,
                                                                                  false, bCurveOptimize,
                                                                                  m_dBestAnswerSoFarSq,
                                                                                  answers );

                                        for ( int ii = 0; ii < answers.Size; ii++ )
                                        {
                                            Core.IwSolution solution = answers [ ii ];
                                            solution.m_apNodes [ 0 ] = tree0Node;
                                            solution.m_apNodes [ 1 ] = tree1Node;
                                            solution.m_lNumVariables = 4;
                                            // Returned (s0, s1, s2) becomes (s1, s2, loc3, s0).
                                            // Surface 0 gets (s1, s2) and surface 1 gets (loc3,
                                            // s0), with loc3 as its fixed U.
                                            solution.m_vStart [ 3 ] = solution.m_vStart [ 0 ];
                                            solution.m_vStart [ 0 ] = solution.m_vStart [ 1 ];
                                            solution.m_vStart [ 1 ] = solution.m_vStart [ 2 ];
                                            solution.m_vStart [ 2 ] = loc3;
                                            solution.m_eSolutionType = IwSolutionType.SingleValue;
                                            AddSortedSolution ( solution, IwSortKeyType.ByValueWithParameter );
                                        }
                                    }
                                    finally
                                    {
                                        IwSolutionArray.RecycleSolution ( answers );
                                    }
                                }
                            }
                            else
                            {
                                continue;
                            }
                        }
                        // Last edge search: V edges of patch 1 at fixed V = loc4, against patch 0.
                        if ( sVContinuity1 [ ll ] <= IwContinuityType.MathContinuity0 )
                        {
                            if ( ( ll != 1 ) || ( sVContinuity1 [ ll ] == IwContinuityType.Discontinuous ) )
                            {
                                double loc4 = sParameterRange1.Min.y;
                                bool min_end = true;
                                if ( ll == 1 )
                                {
                                    loc4 = sParameterRange1.Max.y;
                                    min_end = false;
                                }

                                IwIsoCurve curve1 = new IwIsoCurve ( pSurface1a,
                                                                     Surface.IwSrfParamType.VDirection,
                                                                     loc4,
                                                                     min_end );

                                if ( !curve1.IsDegenerate () )
                                {
                                    Core.IwExtent1d crXDomain = new Core.IwExtent1d ( sParameterRange1.Min.x, sParameterRange1.Max.x );

                                    IwSolutionArray answers = IwSolutionArray.RecycleSolution ();

                                    Core.IwContinuityPair contn = new Core.IwContinuityPair ();
                                    contn [ 0 ] = IwContinuityType.MathContinuity1And2;
                                    contn [ 1 ] = IwContinuityType.MathContinuity1And2;

                                    try
                                    {
                                        Surface.IwSurface.my_sc_local_solve_ref ( pNode0, pPatch0, sParameterRange,
                                                                                  contn, contn,
                                                                                  null,
                                                                                  curve1, crXDomain, sUContinuity1,
                                                                                  m_d3dTolerance,
                                                                                  m_cpOptVectors,
                                                                                  m_eSolverOperation,
                                                                                  false, bCurveOptimize,
                                                                                  m_dBestAnswerSoFarSq,
                                                                                  answers );

                                        for ( int ii = 0; ii < answers.Size; ii++ )
                                        {
                                            Core.IwSolution solution = answers [ ii ];
                                            solution.m_lNumVariables = 4;
                                            solution.m_apNodes [ 0 ] = tree0Node;
                                            solution.m_apNodes [ 1 ] = tree1Node;
                                            // Returned (s0, s1, s2) becomes (s1, s2, s0, loc4).
                                            // The temporary keeps s2 while slot 2 is overwritten.
                                            double dTemp = solution.m_vStart [ 2 ];
                                            solution.m_vStart [ 2 ] = solution.m_vStart [ 0 ];
                                            solution.m_vStart [ 0 ] = solution.m_vStart [ 1 ];
                                            solution.m_vStart [ 1 ] = dTemp;
                                            solution.m_vStart [ 3 ] = loc4;
                                            solution.m_eSolutionType = IwSolutionType.SingleValue;
                                            AddSortedSolution ( solution, IwSortKeyType.ByValueWithParameter );
                                        }
                                    }
                                    finally
                                    {
                                        IwSolutionArray.RecycleSolution ( answers );
                                    }
                                }
                            }
                            else
                            {
                                continue;
                            }
                        }
                    }
                }
            }

            // Before the interior solve, a last pruning. SignedDirectedMinimize3D uses a box test
            // along the first optimisation vector, together with a polar box overlap test.
            if ( m_eSolverOperation == IwSolverOperationType.SignedDirectedMinimize3D )
            {
                Core.IwPseudoBox pbox0 = pTree0.GetNodePseudoBox ( tree0Node );
                pbox0.ExpandAbsolute ( m_d3dTolerance );
                // The direction-aware AreDisjoint overload uses m_cpOptVectors[0], so that array
                // must hold at least one vector for this operation.
                if ( pbox0.AreDisjoint ( pTree1.GetNodePseudoBox ( tree1Node ), m_cpOptVectors [ 0 ] ) )
                {
                    return;
                }

                Core.IwPolarBox pbox = pTree0.GetNodePolarBox ( tree0Node );
                Core.IwPolarBox pbox2 = pTree1.GetNodePolarBox ( tree1Node );
                if ( pbox.AreDisjoint ( pbox2 ) )
                {
                    return;
                }
            }
            else
            {
                // All other operations repeat the cone and polar box tests from
                // BranchMayContainAnswers. Here they apply to every operation, not just Normalize.
                Core.IwVector3d pvDirection = new Core.IwVector3d ();
                double pdCosCutoffAngle;
                pNode0.m_sBBox.ComputeConeBoundTo ( pNode1.m_sBBox, out pvDirection, out pdCosCutoffAngle );

                Core.IwPolarBox pbox0 = pTree0.GetNodePolarBox ( tree0Node );
                Core.IwPolarBox pbox1 = pTree1.GetNodePolarBox ( tree1Node );

                if ( pbox0.IsDisjointWithCone ( pvDirection, pdCosCutoffAngle ) )
                {
                    return;
                }

                if ( pbox1.IsDisjointWithCone ( pvDirection, pdCosCutoffAngle ) )
                {
                    return;
                }

                if ( pbox0.AreDisjoint ( pbox1 ) )
                {
                    return;
                }
            }

            Core.IwVector2d [] adStartCoords = new Core.IwVector2d [ 6 ];
            Core.IwVector2d [] adStartCoords1 = new Core.IwVector2d [ 6 ];

            int lNumStartCoords = 0;
            // Only one start pair is filled, the midpoints of the two clipped domains, so the loop
            // below runs once.
            adStartCoords [ lNumStartCoords ] = sParameterRange.Evaluate ( 0.5, 0.5 );
            adStartCoords1 [ lNumStartCoords++ ] = sParameterRange1.Evaluate ( 0.5, 0.5 );

            for ( int ll = 0; ll < lNumStartCoords; ll++ )
            {
                bool bSolutionFound;

                Core.IwSolution solution = new Core.IwSolution ();

                // Interior solve between the two patch surfaces within their clipped domains. It
                // reports through bSolutionFound and fills the solution passed by reference.
                pSurface0a.LocalSurfaceSolve ( sParameterRange,
                                               pSurface1a, sParameterRange1,
                                               m_eSolverOperation,
                                               m_d3dTolerance,
                    /* distToTarget*/
                                               null,
                                               m_cpOptVectors,
                                               adStartCoords [ ll ],
                                               adStartCoords1 [ ll ],
                                               out bSolutionFound, ref solution );
                // Outside SignedDirectedMinimize3D, an interior answer is kept only if the segment
                // between the two points is perpendicular to all four tangents, as checked by
                // OnsToShareNormal.
                if ( bSolutionFound && ( m_eSolverOperation != IwSolverOperationType.SignedDirectedMinimize3D ) )
                {
                    Core.IwVector2d uv0 = new Core.IwVector2d ( solution.m_vStart [ 0 ], solution.m_vStart [ 1 ] );
                    Core.IwVector2d uv1 = new Core.IwVector2d ( solution.m_vStart [ 2 ], solution.m_vStart [ 3 ] );
                    if ( !( OnsToShareNormal ( pSurface0a, uv0, pSurface1a, uv1 ) ) )
                    {
                        bSolutionFound = false;
                    }
                }

                if ( bSolutionFound )
                {
                    solution.m_lNumVariables = 4;
                    solution.m_apNodes [ 0 ] = tree0Node;
                    solution.m_apNodes [ 1 ] = tree1Node;

                    Core.IwVector2d param1 = new Core.IwVector2d ( solution.m_vStart [ 0 ], solution.m_vStart [ 1 ] );
                    Core.IwVector2d param2 = new Core.IwVector2d ( solution.m_vStart [ 2 ], solution.m_vStart [ 3 ] );
                    // The result must lie inside both patches. Points outside them belong to
                    // neighbouring leaf pairs or are found by the edge searches.
                    if ( Surface.IwSurface.IsPatchInterior ( pNode0, param1 ) )
                    {
                        if ( Surface.IwSurface.IsPatchInterior ( pNode1, param2 ) )
                        {
                            // Minimize and Maximize results are sorted by value. Other operations
                            // sort by the first two parameters.
                            if ( ( m_eSolverOperation == IwSolverOperationType.Minimize )
                                || ( m_eSolverOperation == IwSolverOperationType.Maximize ) )
                            {
                                AddSortedSolution ( solution, IwSortKeyType.ByValueWithParameter );
                            }
                            else
                            {
                                AddSortedSolution ( solution, IwSortKeyType.ByFirstTwoParameters );
                            }
                        }
                    }
                }
            }

            return;
        }

        /// <summary>
        /// Returns true when the vector from the point on surface 1 to the point on surface 0 is
        /// perpendicular, within 1e-12, to both first derivatives of each surface. The first check
        /// uses raw dot products. If any raw dot is too large, the vectors are unitized and checked
        /// again, so scale alone does not cause a rejection.
        /// </summary>
        private bool OnsToShareNormal ( Surface.IwSurface pSrf0, Core.IwVector2d uv0,
                                                Surface.IwSurface pSrf1, Core.IwVector2d uv1 )
        {
            IwVector3d pnt0 = new IwVector3d ();
            IwVector3d d1a = new IwVector3d (), d2a = new IwVector3d ();
            // The two true flags ask for both first partial derivatives. d1a and d2a are taken as
            // the U and V tangents of surface 0.
            pSrf0.Evaluate1stDerivatives ( uv0, true, true, out pnt0, out d1a, out d2a );

            IwVector3d pnt1 = new IwVector3d ();
            IwVector3d d1b = new IwVector3d (), d2b = new IwVector3d ();
            pSrf1.Evaluate1stDerivatives ( uv1, true, true, out pnt1, out d1b, out d2b );

            // If the two points coincide, prod is zero, every dot product is zero, and the method
            // returns true.
            IwVector3d prod = pnt0 - pnt1;

            if ( ( Math.Abs ( d1a.Dot ( prod ) ) > 1e-12 )
                || ( Math.Abs ( d2a.Dot ( prod ) ) > 1e-12 )
                || ( Math.Abs ( d1b.Dot ( prod ) ) > 1e-12 )
                || ( Math.Abs ( d2b.Dot ( prod ) ) > 1e-12 )
               )
            {
                // The separation is unitized only when its squared length exceeds 1e-24. A
                // near-zero prod keeps its tiny raw value, which then passes the checks below.
                if ( prod.LengthSquared () > 1e-24 )
                {
                    prod.Unitize ();
                }
                // A tangent with squared length at or below 1e-24 is treated as degenerate and
                // skipped, so it cannot reject the pair.
                if ( d1a.LengthSquared () > 1e-24 )
                {
                    d1a.Unitize ();
                    if ( Math.Abs ( d1a.Dot ( prod ) ) > 1e-12 )
                    {
                        return ( false );
                    }
                }
                if ( d2a.LengthSquared () > 1e-24 )
                {
                    d2a.Unitize ();
                    if ( Math.Abs ( d2a.Dot ( prod ) ) > 1e-12 )
                    {
                        return ( false );
                    }
                }
                if ( d1b.LengthSquared () > 1e-24 )
                {
                    d1b.Unitize ();
                    if ( Math.Abs ( d1b.Dot ( prod ) ) > 1e-12 )
                    {
                        return ( false );
                    }
                }
                if ( d2b.LengthSquared () > 1e-24 )
                {
                    d2b.Unitize ();
                    if ( Math.Abs ( d2b.Dot ( prod ) ) > 1e-12 )
                    {
                        return ( false );
                    }
                }
            }
            // Reached when the raw dots all pass, or when every non-degenerate unit tangent is
            // perpendicular to the unit separation.
            return ( true );
        }
    }
}
