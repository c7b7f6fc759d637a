namespace Teltazo.SolidsSharp.Fillet
{

    using Teltazo.SolidsSharp.Brep;
    using Teltazo.SolidsSharp.Core;
    using Teltazo.SolidsSharp.Curve;
    using Teltazo.SolidsSharp.Surface;

    /// <summary>
    /// Class 1x1 Corner.
    /// </summary>
    public class IwFillet1x1Corner : IwFilletCorner
    {
        /// <summary>
        /// Constructor for 1x1 fillet corner.
        /// </summary>
        /// <param name="cpVertex">The vertex is the vertex at which the fillet corner is being built.</param>
        /// <param name="pSolverEUs">The list of edgeuses to
        /// the right of the corner are pSolverEUs, which consists of
        /// one edgeuse.</param>
        /// <param name="pAllEUs">The list of all edgeuses 
        /// incident upon a vertex in cyclic order about
        /// the vertex.</param>
        /// <param name="pExec">The handle to the executive object.</param>
        /// <param name="d3DApproximationTol">For computing fillet edge
        /// bounding boxes, the approximation tolerance to use in 3D.</param>
        /// <param name="dTangencyTolRadians">Any two neighboring edgeuses that
        /// are tangent up to this tolerance are considered tangent. The tolerance
        /// is in radians.</param>
        public IwFillet1x1Corner(IwVertex cpVertex, IwTArray<IwEdgeuse> pSolverEUs, IwTArray<IwEdgeuse> pAllEUs, IwFilletExecutive pExec, double d3DApproximationTol, double dTangencyTolRadians)
            : base(cpVertex, pSolverEUs, pAllEUs, pExec, d3DApproximationTol, dTangencyTolRadians)
        {
        }

        /// <summary>
        /// Gets the corner type.
        /// </summary>
        /// <value>The corner type.</value>
        public override IwFilletCornerType CornerType
        {
            get
            {
                return IwFilletCornerType.IW_FCR_1_x_1;
            }
        }

        /// <summary>
        /// Fills the string pcMyName with the name of the corner type.
        /// </summary>
        /// <param name="pcMyName">The receiving argument for the name.</param>
        public override void GetName(string pcMyName)
        {
            pcMyName = "1x1 Corner";
        }

        /// <summary>
        /// Makes the corner topology.
        /// </summary>
        public override void MakeCornerTopology()
        {
            // The 1x1 corner reads only the first solver edgeuse, so the list is expected to hold
            // exactly one entry.
            var cpFilEdgeuse = m_pSolverEUs.GetAt(0);
            var pFilSolver = FilletExecutive.GetFilletSolverOfEdgeuse(cpFilEdgeuse);
            IwAssert.NotNull(pFilSolver);

            // first, on filletX face vertex
            var pFilXF1Vertex = new IwFilletVertex(m_pPseudoBrep, this);
            // The cross-section starts on the face of the solver edgeuse; its mate below sits on
            // the radial face, so the two vertices bound one cross-section edge across the fillet.
            var cpCrossFace = cpFilEdgeuse.Face;
            pFilXF1Vertex.SetPointClass(IwPointClassType.Face, cpCrossFace);

            pFilXF1Vertex.TypeOfVertex = IwFilletVertexType.IW_FV_ON_CROSS_SECTION;
            m_vVertices.Add(pFilXF1Vertex);

            // then the XF mate
            var pFilXF2Vertex = new IwFilletVertex(m_pPseudoBrep, this);
            var cpRadialCrossFace = cpFilEdgeuse.Radial.Face;
            pFilXF2Vertex.SetPointClass(IwPointClassType.Face, cpRadialCrossFace);

            pFilXF2Vertex.TypeOfVertex = IwFilletVertexType.IW_FV_MATE;
            // Mating is set in both directions so that each vertex can reach the other from either
            // side.
            pFilXF2Vertex.SetMate(0, pFilXF1Vertex);
            pFilXF1Vertex.SetMate(0, pFilXF2Vertex);

            m_vVertices.Add(pFilXF2Vertex);

            // and now the edge
            IwFilletEdge pFilXFEdge = null;
            // The edge must be built after both vertices exist, because it is made from the pair.
            IwFilletEdge.MakeFilletEdge(m_pPseudoBrep, pFilXF1Vertex, pFilXF2Vertex, out pFilXFEdge, this);
            pFilXFEdge.SetFilletEdgeType(IwFilletEdgeType.IW_FE_CROSS_SECTION);
            IwTArray<IwEdgeuse> pFEUseList = new IwTArray<IwEdgeuse>();
            pFilXFEdge.GetEdgeuses(pFEUseList);
            // A cross-section edge is expected to carry exactly two edgeuses, one per side, before
            // fillet geometry is attached to the primary edgeuse and its mate.
            if (pFEUseList.Size != 2)
            {
                IwAssert.Fails();
            }

            var pPrimaryEdgeuse = (IwFilletEdgeuse)pFilXFEdge.PrimaryEdgeuse;
            // Both edgeuses of the cross-section take the same geometry, because only one solver
            // meets this corner.
            var pDefiningGeom = pFilSolver.FirstFilletGeom;    // should only be one filletGeom...not sharing, but must have one
            pPrimaryEdgeuse.FilletGeom = pDefiningGeom;
            var radialEU = (IwFilletEdgeuse)pPrimaryEdgeuse.Mate;
            radialEU.FilletGeom = pDefiningGeom;

            // add it to the list of edges to cap later
            m_vEdges.Add(pFilXFEdge);

            // The rail index is 0 or 1, one per fillet side, so 1 - index selects the rail on the
            // radial face.
            var sideFaceIndex = pFilSolver.FindIndexOfRailOnFace(cpCrossFace);
            IwFilletEdgeuse pRailEU;
            // Each rail gets one edgeuse of each orientation at the same vertex, so both
            // directions of the rail are present at the corner.
            pDefiningGeom.MakeRailEdgeuse(m_pPseudoBrep, sideFaceIndex, pFilXF1Vertex, out pRailEU, IwOrientationType.SameOrientation, null);
            pDefiningGeom.MakeRailEdgeuse(m_pPseudoBrep, sideFaceIndex, pFilXF1Vertex, out pRailEU, IwOrientationType.OppositeOrientation, null);

            var otherIdx = 1 - sideFaceIndex;
            pDefiningGeom.MakeRailEdgeuse(m_pPseudoBrep, otherIdx, pFilXF2Vertex, out pRailEU, IwOrientationType.SameOrientation, null);
            pDefiningGeom.MakeRailEdgeuse(m_pPseudoBrep, otherIdx, pFilXF2Vertex, out pRailEU, IwOrientationType.OppositeOrientation, null);

            // Blending is always enabled for this corner type; other corner types decide it case
            // by case.
            m_bBlending = true;	// must be set for 1x1; other set where necessary
        }
    }
}
