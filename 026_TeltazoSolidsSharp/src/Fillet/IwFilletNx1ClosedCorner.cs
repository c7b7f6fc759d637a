namespace Teltazo.SolidsSharp.Fillet
{

    using Teltazo.SolidsSharp.Brep;
    using Teltazo.SolidsSharp.Core;
    using Teltazo.SolidsSharp.Curve;
    using Teltazo.SolidsSharp.Surface;

    /// <summary>
    /// Class for defining and building Nx1 closed corner.
    /// </summary>
    public class IwFilletNx1ClosedCorner : IwFilletCorner
    {
        /// <summary>
        /// Indicates if this is the deprecated G1 case, in which
        /// case different handling is needed.
        /// </summary>
        public bool m_bG1Case;

        /// <summary>
        /// Constructor for Nx1 Closed fillet corner.
        /// </summary>
        /// <param name="cpVertex">The vertex is the vertex at which
        /// the fillet corner is being built.</param>
        /// <param name="pSolverEUs">The list of edgeuses to
        /// the right of the corner. For Nx1 Closed it should consist
        /// of exactly one.</param>
        /// <param name="pAllEUs">The list of all edgeuses 
        /// incident upon a vertex in cyclic order about
        /// the vertex.</param>
        /// <param name="pExec">The handle to the executive object.</param>
        /// <param name="d3DApproximationTol">For computing fillet edge
        /// bounding boxes, the approximation tolerance to use in 3D.</param>
        /// <param name="dTangencyTolRadians">Any two neighboring edgeuses that
        /// are tangent up to this tolerance are considered tangent. The tolerance
        /// is in radians.</param>
        public IwFilletNx1ClosedCorner(IwVertex cpVertex, IwTArray<IwEdgeuse> pSolverEUs, IwTArray<IwEdgeuse> pAllEUs, IwFilletExecutive pExec, double d3DApproximationTol, double dTangencyTolRadians)
            : base(cpVertex, pSolverEUs, pAllEUs, pExec, d3DApproximationTol, dTangencyTolRadians)
        {
            // The G1 flag starts false.
            m_bG1Case = false;
        }

        /// <summary>
        /// Gets the type of the corner.
        /// </summary>
        /// <value>The type of the corner.</value>
        public override IwFilletCornerType CornerType
        {
            get
            {
                return IwFilletCornerType.IW_FCR_N_x_1_CLOSED;
            }
        }

        /// <summary>
        /// Fills the string pcMyName with the name of the corner type.
        /// </summary>
        /// <param name="pcMyName">The receiving argument for the name.</param>
        public override void GetName(string pcMyName)
        {
            pcMyName = "Nx1 Closed";
        }

        /// <summary>
        /// Makes the corner topology.
        /// </summary>
        public override void MakeCornerTopology()
        {
            // Only the first solver edgeuse is used, so exactly one is expected.
            var cpFilEdgeuse = m_pSolverEUs.GetAt(0);
            var pFilSolver = FilletExecutive.GetFilletSolverOfEdgeuse(cpFilEdgeuse);
            var pDefiningGeom = pFilSolver.FirstFilletGeom;    // should only be one filletGeom...not sharing, but must have one

            var numAll = m_pAllEUs.Size;
            IwEdgeuse pOtherFilEdgeuse = null;

            var cpFilEdge = cpFilEdgeuse.Edge;

            double dRadius;
            // The same edge is passed twice, so the test checks the fillet edge against itself at
            // this vertex. The result decides between a mated cross-section and a fillet-by-fillet
            // split further down.
            var isG1Case = my_test_G1_continuity(m_cpVertex, cpFilEdge, cpFilEdge, m_dTangencyTolRadians, out dRadius);

            // find the XF edgeuse
            for (var ii = 0; ii < numAll; ii++)
            {
                var ceu = m_pAllEUs.GetAt(ii);

                if (ceu != cpFilEdgeuse)
                {
                    pOtherFilEdgeuse = ceu;

                    // create vertex for the side facing edge
                    IwVector3d curveDir, normal;
                    curveDir = new IwVector3d();
                    var cpCurveExt = pOtherFilEdgeuse.Edge.Interval;
                    // This picks the end of the other edge's interval that matches its
                    // orientation, and the fillet edge's end is chosen the same way below.
                    var fuckTheDog = cpCurveExt.Min;
                    if (pOtherFilEdgeuse.Orientation == IwOrientationType.SameOrientation)
                        fuckTheDog = cpCurveExt.Max;

                    pOtherFilEdgeuse.EvaluateBinormal(fuckTheDog, true, out curveDir, out normal);

                    var cpCurveExt2 = cpFilEdgeuse.Edge.Interval;
                    var fuckTheDog2 = cpCurveExt2.Min;
                    if (cpFilEdgeuse.Orientation == IwOrientationType.SameOrientation)
                        fuckTheDog2 = cpCurveExt2.Max;

                    var pt_crv2 = new IwVector3d[2];
                    cpFilEdgeuse.Edge.Curve.Evaluate(fuckTheDog2, 1, true, pt_crv2);

                    // When the fillet curve's tangent points against the binormal, the radial
                    // edgeuse is used instead, so the vertex lies on the side whose normal faces
                    // outward.
                    if (pt_crv2[1].Dot(normal) < 0.0)
                    {
                        pOtherFilEdgeuse = pOtherFilEdgeuse.Radial;		// make sure positive normals are facing out
                    }

                    IwAssert.NotNull(pOtherFilEdgeuse);

                    var pFilXFVertex = new IwFilletVertex(m_pPseudoBrep, this);
                    pFilXFVertex.SetPointClass(IwPointClassType.Edgeuse, pOtherFilEdgeuse);
                    pFilXFVertex.TypeOfVertex = IwFilletVertexType.IW_FV_RAIL_X_EDGEUSE;
                    m_vVertices.Add(pFilXFVertex);

                    // also make a rail edgeuse on it
                    var edgeuseIndex = pFilSolver.FindIndexOfRailXSideEdgeuse(pOtherFilEdgeuse);
                    IwFilletEdgeuse pRailEU;

                    pDefiningGeom.MakeRailEdgeuse(m_pPseudoBrep, edgeuseIndex, pFilXFVertex, out pRailEU, IwOrientationType.SameOrientation, null);
                    pDefiningGeom.MakeRailEdgeuse(m_pPseudoBrep, edgeuseIndex, pFilXFVertex, out pRailEU, IwOrientationType.OppositeOrientation, null);
                }
            }

            // The first vertex made in the loop becomes one end of the cross edge.
            var pFilXF1Vertex = m_vVertices[0];
            // With only two incident edgeuses, the loop adds one vertex, so a second one is made
            // on a face. With more, the loop has already added at least two.
            if (numAll == 2)	// have to make a vertex for the cross-section then
            {
                var pFilXF2Vertex = new IwFilletVertex(m_pPseudoBrep, this);
                var cpCrossFace = cpFilEdgeuse.Face;
                // If the other edgeuse already lies on the solver's face, the radial face is used,
                // so the two vertices do not share a face.
                if (cpCrossFace == pOtherFilEdgeuse.Face) // get the radial
                {
                    cpCrossFace = cpFilEdgeuse.Radial.Face;
                }
                pFilXF2Vertex.SetPointClass(IwPointClassType.Face, cpCrossFace);
                if (isG1Case)	// build a mate
                {
                    pFilXF2Vertex.TypeOfVertex = IwFilletVertexType.IW_FV_MATE;
                    pFilXF2Vertex.SetMate(0, pFilXF1Vertex);
                    pFilXF1Vertex.SetMate(0, pFilXF2Vertex);
                }
                else
                {
                    pFilXF2Vertex.TypeOfVertex = IwFilletVertexType.IW_FV_FILLET_X_FILLET;
                }

                m_vVertices.Add(pFilXF2Vertex);

                var edgeuseIndex = pFilSolver.FindIndexOfRailOnFace(cpCrossFace);
                IwFilletEdgeuse pRailEU;

                pDefiningGeom.MakeRailEdgeuse(m_pPseudoBrep, edgeuseIndex, pFilXF2Vertex, out pRailEU, IwOrientationType.SameOrientation, null);
                pDefiningGeom.MakeRailEdgeuse(m_pPseudoBrep, edgeuseIndex, pFilXF2Vertex, out pRailEU, IwOrientationType.OppositeOrientation, null);
            }

            // Index 1 is either the vertex just made or the second vertex from the loop.
            var pFilXF2Vertex2 = m_vVertices[1];

            IwFilletEdge pFilXFEdge = null;

            IwFilletEdge.MakeFilletEdge(m_pPseudoBrep, pFilXF1Vertex, pFilXF2Vertex2, out pFilXFEdge, this);
            // In the G1 case the edge is a plain blended cross-section. Otherwise the fillet
            // geometry is marked for splitting and the edge runs fillet to fillet.
            if (isG1Case)
            {
                pFilXFEdge.SetFilletEdgeType(IwFilletEdgeType.IW_FE_CROSS_SECTION);
                m_bBlending = true;	// must be set for g1 case

            }
            else
            {
                pDefiningGeom.SetSplitFlag(true);
                pFilXFEdge.SetFilletEdgeType(IwFilletEdgeType.IW_FE_FILLET_X_FILLET);
                // Blending stays off when the continuity test fails, because the comment at this
                // line ties it to self-intersection.
                m_bBlending = false;	// cannot be set for not g1 case or we get self-intersection
            }

            // find the XF edgeuse - redundant with above, but doesn't need list param
            var pFEUseList = new IwTArray<IwEdgeuse>();
            pFilXFEdge.GetEdgeuses(pFEUseList);

            // The edge is expected to carry exactly two edgeuses.
            if (pFEUseList.Size != 2)
            {
                IwAssert.Fails();
            }

            var pPrimaryEdgeuse = (IwFilletEdgeuse)pFilXFEdge.PrimaryEdgeuse;

            pPrimaryEdgeuse.FilletGeom = pDefiningGeom;
            var radialEU = (IwFilletEdgeuse)pPrimaryEdgeuse.Mate;	// need the mate so the edgeuses will be in cyclic order around edge

            radialEU.FilletGeom = pDefiningGeom;

            // add it to the list of edges to cap later
            m_vEdges.Add(pFilXFEdge);
        }
    }
}
