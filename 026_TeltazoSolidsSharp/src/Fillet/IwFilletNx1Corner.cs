namespace Teltazo.SolidsSharp.Fillet
{
    using System;

    using Teltazo.SolidsSharp.Brep;
    using Teltazo.SolidsSharp.Core;
    using Teltazo.SolidsSharp.Curve;
    using Teltazo.SolidsSharp.Surface;

    /// <summary>
    /// Class for creating Nx1 corners.
    /// </summary>
    public class IwFilletNx1Corner : IwFilletCorner
    {
        // Methods
        /// <summary>
        /// Determines whether there is a degenerate Nx1 corner 
        /// and it requires special treatment.
        /// Degeneracy is defined to exist when the two laterals at the end
        /// of the solver edge are not parallel AND the two laterals at the
        /// opposite end of the edge (the ones involved in the concave surface) are tangent.
        ///
        /// A good way to set this up is to have a rounded slice into a box.
        /// </summary>
        /// <param name="pCornerVert">The corner vertex</param>
        /// <param name="pFilEdgeuse">The solver (filleted) edgeuse</param>
        /// <returns>bool</returns>
        public static bool CheckNx1Degeneracy(IwVertex pCornerVert, IwEdgeuse pFilEdgeuse)
        {
            // assumes solver edgeuses are always canonical
            var pCornerEdgeuse = pFilEdgeuse.CWEdgeuse;
            // When the clockwise and counterclockwise neighbours are the same edgeuse, its mate is
            // used, so the two lateral evaluations come from different sides.
            var pOtherCornerEdgeuse = pFilEdgeuse.Radial.CCWEdgeuse;
            if (pCornerEdgeuse == pOtherCornerEdgeuse)
                pOtherCornerEdgeuse = pCornerEdgeuse.Mate;

            var pVert = pCornerEdgeuse.Vertexuse.Vertex;
            var cornerEdgeInt = pCornerEdgeuse.Edge.Interval;
            var dParam = cornerEdgeInt.Max;
            // This picks the interval end that lies at the corner vertex. For example, interval
            // [0, 5] with the corner at the start and same orientation gives 0, otherwise 5. The
            // same choice is made for the other lateral.
            if (pVert == pCornerVert && pCornerEdgeuse.Orientation == IwOrientationType.SameOrientation ||
                pVert != pCornerVert && pCornerEdgeuse.Orientation == IwOrientationType.OppositeOrientation)
            {
                dParam = cornerEdgeInt.Min;
            }

            var pOtherVert = pOtherCornerEdgeuse.Vertexuse.Vertex;
            var otherCornerEdgeInt = pOtherCornerEdgeuse.Edge.Interval;
            var dOtherParam = otherCornerEdgeInt.Max;
            if (pOtherVert == pCornerVert && pOtherCornerEdgeuse.Orientation == IwOrientationType.SameOrientation ||
                pOtherVert != pCornerVert && pOtherCornerEdgeuse.Orientation == IwOrientationType.OppositeOrientation)
            {
                dOtherParam = otherCornerEdgeInt.Min;
            }

            IwVector3d pt, pt2, dir, dir2, dirFace, dirFace2, normal, normal2, normalToFace, normalToFace2;
            pt = new IwVector3d();
            pt2 = new IwVector3d();
            dir = new IwVector3d();
            dir2 = new IwVector3d();
            dirFace = new IwVector3d();
            dirFace2 = new IwVector3d();
            normal = new IwVector3d();
            normal2 = new IwVector3d();
            normalToFace = new IwVector3d();
            normalToFace2 = new IwVector3d();

            pCornerEdgeuse.EvaluateBinormal(dParam, true, out pt, out dirFace, out normalToFace, out normal);
            pOtherCornerEdgeuse.EvaluateBinormal(dOtherParam, true, out pt2, out dirFace2, out normalToFace2, out normal2);

            if (normal.IsParallelTo(normal2, 1e-06))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Constructor for Nx1 fillet corner.
        /// </summary>
        /// <param name="cpVertex">The vertex is the vertex at which
        /// the fillet corner is being built.</param>
        /// <param name="pSolverEUs">The list of edgeuses to
        /// the right of the corner. For this corner,
        /// pSolverEUs should consist of exactly one
        /// edgeuse.</param>
        /// <param name="pAllEUs">The list of all edgeuses
        /// incident upon a vertex in cyclic order about
        /// the vertex.</param>
        /// <param name="pExec">The handle to the executive object.</param>
        /// <param name="d3DApproximationTol">For computing fillet edge
        /// bounding boxes, the approximation tolerance to use in 3D.</param>
        /// <param name="dTangencyTolRadians">Any two neighboring edgeuses that
        /// are tangent up to this tolerance are considered tangent. The tolerance
        /// is in radians.</param>
        public IwFilletNx1Corner(IwVertex cpVertex, IwTArray<IwEdgeuse> pSolverEUs, IwTArray<IwEdgeuse> pAllEUs, IwFilletExecutive pExec, double d3DApproximationTol, double dTangencyTolRadians)
            : base(cpVertex, pSolverEUs, pAllEUs, pExec, d3DApproximationTol, dTangencyTolRadians)
        {
        }

        /// <summary>
        /// Creates an exta k-surface for this corner.
        /// </summary>
        public override void CreateCornerPatch()
        {
            // The end patch is built only when topology produced three edges: the cross edge plus
            // two extension edges from the concave branch.
            if (m_vEdges.Size == 3)
            {
                CreateEndPatch();
            }
        }

        /// <summary>
        /// Gets the type of the corner.
        /// </summary>
        /// <value>The type of the corner.</value>
        public override IwFilletCornerType CornerType
        {
            get
            {
                return IwFilletCornerType.IW_FCR_N_x_1;
            }
        }

        /// <summary>
        /// Fills the string pcMyName with the name of the corner type.
        /// </summary>
        /// <param name="pcMyName">The receiving argument for the name.</param>
        public override void GetName(string pcMyName)
        {
            pcMyName = "Nx1";
        }

        /// <summary>
        /// Makes the corner topology.
        /// </summary>
        public override void MakeCornerTopology()
        {
            /*
             * The way this works is to build the rail edgeuses opposite both sides of the fillet
             * (fillet lats) and one or both of the lateral edge of the edge taking
             * the corner (edge lats). If the lateral edges are tangent, then the side is extended slightly
             * so that it intersects the tangent lateral edges and there is a rail edge built there, too.
             * If there are two tangent lateral edges, there will be three rail edges. If there is only
             * one tangent lateral edge then there will only be two rail edges. If the fillet lats are 
             * tangent, those are treated the same as the lateral edges and extended slightly
             * so that they intersect the two tangent edge laterals.
             *
             * Once this process is done, the rule of thumb is: if there are more than two laterals,
             * build the cross edges and build the end patch which will be the extension of the surface
             * into the tangent laterals. M&S will cap the end because the edges will no longer be naked.
             */

            var cpFilEdgeuse = m_pSolverEUs.GetAt(0);
            var pFilSolver = FilletExecutive.GetFilletSolverOfEdgeuse(cpFilEdgeuse);
            IwAssert.NotNull(pFilSolver);

            var numAll = m_pAllEUs.Size;
            // More than four incident edgeuses are not handled by this corner type.
            if (numAll > 4)
            {
                IwAssert.Fails();
            }

            // 99999999 marks "not found" and is asserted against after the search.
            var filIndex = 99999999;
            for (var jj = 0; jj < numAll; jj++)
            {
                if (m_pAllEUs.GetAt(jj) == cpFilEdgeuse)
                {
                    filIndex = jj;
                    break;
                }
            }
            //get the lats and look for a tangent face
            IwAssert.IsTrue(filIndex != 99999999);
            var pLatEdgeuse = new IwEdgeuse[2];

            // lats next and previous to solver edge (in radial list)
            pLatEdgeuse[0] = m_pAllEUs.GetAt((filIndex - 1 + numAll) % numAll);
            pLatEdgeuse[1] = m_pAllEUs.GetAt((filIndex + 1) % numAll);

            var degreeFour = false;
            // Both neighbours are the same edgeuse only when the solver edge closes on itself
            // around the vertex. Sides are then matched by index rather than by searching.
            if (pLatEdgeuse[1] == pLatEdgeuse[0])	// degenerate O-ring case = same edgeuse twice
            {
                degreeFour = true;
            }

            var pDefiningGeom = pFilSolver.FirstFilletGeom;    // should only be one filletGeom...not sharing, but must have one

            // use either lat - they will either be tangent to each other too, or they will have
            // been extended and both point to the same face
            IwFace pParallelFace = null;
            var bLatsConcave = false;

            var cornerTangent = new bool[2];

            IwFace pTempFace = null;

            // The continue statement does not stop the loop, so both laterals are tested. If both
            // are tangent, the later face wins, but that result is discarded below anyway.
            for (var jj = 0; jj < 2; jj++)
            {
                // check if the lats are tangent at this end
                if (my_is_latedge_tangent(pFilSolver, pLatEdgeuse[jj], out pTempFace)) // the xside edges
                {
                    pParallelFace = pTempFace;
                    cornerTangent[jj] = true;
                    continue;
                }
            }

            // check if it's a concave case
            IwEdgeuse pLatEdge = null;
            var bOnTangentFace = false;

            if (numAll == 4)
            {
                // With four edgeuses, the entry opposite the solver edgeuse is the far lateral,
                // used in the concavity test and the angle comparison.
                pLatEdge = m_pAllEUs.GetAt((filIndex + 2) % numAll);
            }

            // When both ends are tangent or the laterals are concave, tangency is cleared and the
            // corner is treated as concave with no parallel face.
            if (cornerTangent[0] && cornerTangent[1] ||
                IwFilletCorner.my_check_concavity(m_cpVertex, pLatEdgeuse[0], pLatEdgeuse[1], pLatEdge))
            {
                cornerTangent[0] = cornerTangent[1] = false;
                pParallelFace = null;
                bLatsConcave = true;
            }
            else
            {
                // Exactly one tangent end means the fillet runs onto a tangent face, which will be
                // extended below.
                if (cornerTangent[0] != cornerTangent[1])
                {
                    bOnTangentFace = true;
                    bLatsConcave = true;
                }
            }

            for (var ii = 0; ii < 2; ii++)			// vertex with rail on both sides of this edgeuse
            {
                var fzVertex = new IwFilletVertex(m_pPseudoBrep, this);
                m_vVertices.Add(fzVertex);
                IwEdgeuse pXSectionEU = null;
                int sideFaceIndex;
                if (degreeFour)
                {
                    sideFaceIndex = ii;	// need to mate the opposite one to the cross section
                    pXSectionEU = IwFilletCorner.my_find_closed_side_edgeuse(sideFaceIndex, pFilSolver, pLatEdgeuse[ii]);
                }
                else
                {
                    pXSectionEU = IwFilletCorner.my_find_side_edgeuse(cpFilEdgeuse, pLatEdgeuse[ii]);
                    sideFaceIndex = pFilSolver.FindIndexOfRailXSideEdgeuse(pXSectionEU);
                }
                IwFilletEdgeuse pRailEU;
                pDefiningGeom.MakeRailEdgeuse(m_pPseudoBrep, sideFaceIndex, fzVertex, out pRailEU, IwOrientationType.UnknownOrientation, null);

                var pLatFace = pLatEdgeuse[ii].Face;
                // The vertex goes on the extended parallel face when the opposite lateral is
                // tangent; otherwise it goes on the side edgeuse.
                if (cornerTangent[1 - ii])	// like where the cross section and or the lat is parallel with the other
                {
                    fzVertex.TypeOfVertex = IwFilletVertexType.IW_FV_RAIL_X_EXTENDED_EDGEUSE;
                    fzVertex.SetPointClass(IwPointClassType.Face, pParallelFace);
                    // Laterals not on either fillet face are flipped to their radial only in the
                    // extended case. In the edgeuse case the flip happens only for laterals that
                    // are on a fillet face. The later calls on pLatEdgeuse depend on this.
                    if (pLatFace != cpFilEdgeuse.Face && pLatFace != cpFilEdgeuse.Radial.Face)
                    {
                        pLatEdgeuse[ii] = pLatEdgeuse[ii].Radial;	// gotta point the right way
                        continue;
                    }
                }
                else
                {
                    fzVertex.SetPointClass(IwPointClassType.Edgeuse, pXSectionEU);
                    fzVertex.TypeOfVertex = IwFilletVertexType.IW_FV_RAIL_X_EDGEUSE;
                    if (pLatFace != cpFilEdgeuse.Face && pLatFace != cpFilEdgeuse.Radial.Face)
                    {
                        continue;
                    }
                    pLatEdgeuse[ii] = pLatEdgeuse[ii].Radial;	// gotta point the right way
                }
            }

            // if there are more n the 3 edges being concaved, make a global merge
            if (numAll <= 3 || bLatsConcave)			// just make a single norm edge - M&S will cap it
            {
                IwFilletEdge pFilXFEdge = null;
                IwFilletEdge.MakeFilletEdge(m_pPseudoBrep, m_vVertices[0], m_vVertices[1], out pFilXFEdge, this);
                pFilXFEdge.SetFilletEdgeType(IwFilletEdgeType.IW_FE_FILLET_X_SIDE_FACE);
                var pPrimaryEdgeuse = (IwFilletEdgeuse)pFilXFEdge.PrimaryEdgeuse;
                pPrimaryEdgeuse.FilletGeom = pDefiningGeom;
                pDefiningGeom.AddSideFilletEdgeuse(pPrimaryEdgeuse);

                // CAUTION: You can NEVER have the same face for both original faces!
                // In this strange nx1 case, the normal faces were originally the two
                // latterals, they were blended into 180 degrees, and the end patch was
                // made fom the bad quilt surface. Failing that, we will use the side face
                // of whichever lateral is the deepest into the face
                if (pParallelFace == null)
                {
                    pParallelFace = IwFilletCorner.my_get_face_by_two_edgeuses(pLatEdgeuse[0], pLatEdgeuse[1], null);
                }

                // With no face shared by the two laterals, four edgeuses are required so that the
                // far lateral can pick the face with the larger angle.
                if (pParallelFace == null)
                {
                    if (numAll <= 3)
                    {
                        IwAssert.Fails();
                    }

                    bOnTangentFace = true;
                    // get Lateral face with deepest angle

                    var dAngle = IwFilletCorner.my_find_angle_between_edgeuses(m_cpVertex, pLatEdge, pLatEdgeuse[0]);
                    var dAngle2 = IwFilletCorner.my_find_angle_between_edgeuses(m_cpVertex, pLatEdge, pLatEdgeuse[1]);
                    if (dAngle > dAngle2)
                    {
                        pParallelFace = IwFilletCorner.my_get_face_by_two_edgeuses(pLatEdge, pLatEdgeuse[1], null);
                    }
                    else
                    {
                        pParallelFace = IwFilletCorner.my_get_face_by_two_edgeuses(pLatEdge, pLatEdgeuse[0], null);
                    }

                }

                pFilXFEdge.SetOriginalFace(pParallelFace);
                m_vEdges.Add(pFilXFEdge);

                // The tangent face is extended by the distance computed at the corner. B-spline
                // faces get an extended copy with G1 and G2 continuity. Offset surfaces, the only
                // other kind accepted here, are allowed to extend in place.
                if (bOnTangentFace)
                {
                    var dDist = IwFilletCorner.my_find_surface_extension_dist_at_corner(cpFilEdgeuse, pFilSolver, m_cpVertex);

                    var pOuterBSpline = pParallelFace.Surface as IwBSplineSurface;
                    if (pOuterBSpline == null)
                    {
                        var pOffset = pParallelFace.Surface as IwOffsetSurface;
                        IwAssert.NotNull(pOffset);
                        pOffset.SetAllowExtension(true);
                    }
                    else
                    {
                        IwBSplineSurface pExtended = null;
                        pOuterBSpline.CreateExtendedSurface(dDist, IwContinuityType.GeometricContinuity1And2, out pExtended);

                        IwSurface pCopy = null;
                        pExtended.CopyAndAddAnalytics(out pCopy);
                        AddExtendedOriginalSurface(pParallelFace, pCopy);
                    }
                }

                if (bLatsConcave)
                {
                    // The third vertex sits on the corner vertex itself, and two edges run from
                    // the rail vertices to it, closing a three-edge loop that triggers the end
                    // patch.
                    var fzVertex = new IwFilletVertex(m_pPseudoBrep, this);
                    fzVertex.SetPointClass(IwPointClassType.Vertex, m_cpVertex);
                    fzVertex.TypeOfVertex = IwFilletVertexType.IW_FV_ON_VERTEX;
                    m_vVertices.Add(fzVertex);

                    IwFilletEdge pFilXFExtEdge = null;
                    IwFilletEdge.MakeFilletEdge(m_pPseudoBrep, m_vVertices[1], m_vVertices[2], out pFilXFExtEdge, this);
                    // it is possible that the extend edge will be the last vertex of this edge,
                    // so do not specify it is on an edge if it is extended
                    if (m_vVertices[1].TypeOfVertex == IwFilletVertexType.IW_FV_RAIL_X_EXTENDED_EDGEUSE)
                    {
                        pFilXFExtEdge.SetFilletEdgeType(IwFilletEdgeType.IW_FE_ON_EXTEND_EDGE);
                    }
                    else
                    {
                        pFilXFExtEdge.SetFilletEdgeType(IwFilletEdgeType.IW_FE_ON_EDGE);
                        // The edge is registered as a topology edge only when its lateral lies on
                        // the parallel face.
                        if (pLatEdgeuse[1].Face == pParallelFace)
                            m_pExecutive.AddTopoEdges(pFilXFExtEdge);
                        pFilXFExtEdge.SetOriginalEdge(pLatEdgeuse[1].Edge);
                    }

                    pFilXFExtEdge.SetOriginalFace(pLatEdgeuse[1].Face);

                    m_vEdges.Add(pFilXFExtEdge);

                    pFilXFExtEdge = null;
                    IwFilletEdge.MakeFilletEdge(m_pPseudoBrep, m_vVertices[2], m_vVertices[0], out pFilXFExtEdge, this);
                    if (m_vVertices[0].TypeOfVertex == IwFilletVertexType.IW_FV_RAIL_X_EXTENDED_EDGEUSE)
                    {
                        pFilXFExtEdge.SetFilletEdgeType(IwFilletEdgeType.IW_FE_ON_EXTEND_EDGE);
                    }
                    else
                    {
                        pFilXFExtEdge.SetFilletEdgeType(IwFilletEdgeType.IW_FE_ON_EDGE);
                        if (pLatEdgeuse[0].Face == pParallelFace)
                            m_pExecutive.AddTopoEdges(pFilXFExtEdge);
                        pFilXFExtEdge.SetOriginalEdge(pLatEdgeuse[0].Edge);
                    }

                    pFilXFExtEdge.SetOriginalFace(pLatEdgeuse[0].Face);

                    m_vEdges.Add(pFilXFExtEdge);
                }
            }
            else
            {
                //Here, there are more than three edges concaving into the face
                //but the lats are not concave, intersecting eachother.
                //So we need to do a bunch of normal cross section edges.
                m_pExecutive.SetDoGlobalMerge(true);
            }
        }

        /// <summary>
        /// Determines if the lateral prececeeding the fillet edgeuse is tangent to it.
        /// </summary>
        /// <param name="pFilSolver">The fillet solver</param>
        /// <param name="pFEUse">The specified lateral</param>
        /// <param name="pFace">The face</param>
        /// <returns>bool</returns>
        private static bool my_is_latedge_tangent(IwFilletSolver pFilSolver, IwEdgeuse pFEUse, out IwFace pFace)
        {
            pFace = null;
            var pTestEUse = pFEUse;

            var pLatMate = pFEUse.Radial;

            // fillet side is face 0 / edgeuse 0, fillet side is face 1 / edgeuse 1
            var dSinTol = Math.Sin(pFilSolver.TangencyTolerance);

            for (var ii = 0; ii < 2; ii++)	// only consider the first two faceuses (the fillet sides) for a parallel check
            {									// because extensions will also reside on subsequent faceuses
                // Only the two fillet side faces are checked. The lateral pair is swapped so that
                // the test edgeuse lies on the fillet face and its radial lies on the lateral
                // face.
                var cpFilFace = pFilSolver.GetEdgeuse(ii).Face;
                if (pLatMate.Face == cpFilFace)
                {
                    IwMath.Swap<IwEdgeuse>(ref pTestEUse, ref pLatMate);
                }
                else if (pTestEUse.Face != cpFilFace)
                {
                    continue;
                }

                var cpLatExt = pTestEUse.Edge.Interval;
                IwVector3d normal;
                normal = new IwVector3d();
                IwVector3d filNormal;
                filNormal = new IwVector3d();
                IwVector3d curveDir;
                curveDir = new IwVector3d();
                IwVector3d faceNormalEdge;
                faceNormalEdge = new IwVector3d();
                IwVector3d faceNormalEdge_fil;
                faceNormalEdge_fil = new IwVector3d();
                // Tangency is sampled at the middle of the lateral's interval.
                var dParam = cpLatExt.Evaluate(0.5);
                pLatMate.EvaluateBinormal(dParam, true, out normal, out filNormal);
                pTestEUse.EvaluateBinormal(dParam, true, out curveDir, out normal, out faceNormalEdge_fil, out faceNormalEdge);

                // The face normal is flipped for opposite faceuse orientation, then scaled by the
                // solver's side orientation, so both normals point consistently.
                if (pTestEUse.Faceuse.Orientation == IwOrientationType.OppositeOrientation)
                {
                    faceNormalEdge = -faceNormalEdge;
                }

                faceNormalEdge *= pFilSolver.GetOrientation(ii);

                // The threshold is the sine of the tangency tolerance, compared against a dot
                // product, so only a negative value beyond that tolerance counts as tangent.
                if (filNormal.Dot(faceNormalEdge) < -dSinTol)
                {
                    pFace = pLatMate.Face;	// got the face we're tangent to
                    return true;
                }

                // The loop stops after the first fillet face that matches, so at most one side is
                // tested.
                break;
            }

            return false;
        }
    }
}
