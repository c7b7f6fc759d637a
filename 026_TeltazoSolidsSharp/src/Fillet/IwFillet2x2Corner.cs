namespace Teltazo.SolidsSharp.Fillet
{

    using Teltazo.SolidsSharp.Brep;
    using Teltazo.SolidsSharp.Core;
    using Teltazo.SolidsSharp.Curve;
    using Teltazo.SolidsSharp.Surface;

    /// <summary>
    /// Class which creates 2x2 corners and defines
    /// all necessary methods and abstract methods.
    /// </summary>
    public class IwFillet2x2Corner : IwFillet1x1Corner
    {
        /// <summary>
        /// Constructor for 2x2 fillet corner.
        /// </summary>
        /// <param name="cpVertex">The vertex is the vertex at which
        /// the fillet corner is being built.</param>
        /// <param name="pSolverEUs">The list of edgeuses to
        /// the right of the corner are pSolverEUs, which must consist
        /// of two edgeuses exactly.</param>
        /// <param name="pAllEUs">The list of all edgeuses 
        /// incident upon a vertex in cyclic order about
        /// the vertex.</param>
        /// <param name="pExec">The handle to the executive object.</param>
        /// <param name="d3DApproximationTol">For computing fillet edge
        /// bounding boxes, the approximation tolerance to use in 3D.</param>
        /// <param name="dTangencyTolRadians">Any two neighboring edgeuses that
        /// are tangent up to this tolerance are considered tangent. The tolerance
        /// is in radians.</param>
        public IwFillet2x2Corner(IwVertex cpVertex, IwTArray<IwEdgeuse> pSolverEUs, IwTArray<IwEdgeuse> pAllEUs, IwFilletExecutive pExec, double d3DApproximationTol, double dTangencyTolRadians)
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
                return IwFilletCornerType.IW_FCR_2_x_2;
            }
        }

        /// <summary>
        /// Fills the string pcMyName with the name of the corner type.
        /// </summary>
        /// <param name="pcMyName">The receiving argument for the name.</param>
        public override void GetName(string pcMyName)
        {
            pcMyName = "2x2 Corner";
        }

        /// <summary>
        /// Makes the corner topology.
        /// </summary>
        public override void MakeCornerTopology()
        {
            // The 2x2 corner reads the first two solver edgeuses, one for each fillet that meets
            // here.
            var cpFilEdgeuse = m_pSolverEUs.GetAt(0);
            var cpOtherFilEdgeuse = m_pSolverEUs.GetAt(1);
            var pFilSolver = FilletExecutive.GetFilletSolverOfEdgeuse(cpFilEdgeuse);
            var pOtherFilSolver = FilletExecutive.GetFilletSolverOfEdgeuse(cpOtherFilEdgeuse);
            // Both solvers must exist, because each side of the shared cross-section takes
            // geometry from a different fillet.
            IwAssert.NotNull(pFilSolver);
            IwAssert.NotNull(pOtherFilSolver);

            // first, on filletX face vertex
            var pFilXF1Vertex = new IwFilletVertex(m_pPseudoBrep, this);
            var cpCrossFace = cpFilEdgeuse.Face;
            pFilXF1Vertex.SetPointClass(IwPointClassType.Face, cpCrossFace);
            pFilXF1Vertex.TypeOfVertex = IwFilletVertexType.IW_FV_ON_CROSS_SECTION;
            m_vVertices.Add(pFilXF1Vertex);

            // then the XF mate
            var pFilXF2Vertex = new IwFilletVertex(m_pPseudoBrep, this);
            // The mate vertex sits on the radial face of the first solver edgeuse, across from the
            // first vertex.
            var cpRadialCrossFace = cpFilEdgeuse.Radial.Face;
            pFilXF2Vertex.SetPointClass(IwPointClassType.Face, cpRadialCrossFace);

            pFilXF2Vertex.TypeOfVertex = IwFilletVertexType.IW_FV_MATE;
            // Mating is set in both directions so that each vertex can reach the other.
            pFilXF2Vertex.SetMate(0, pFilXF1Vertex);
            pFilXF1Vertex.SetMate(0, pFilXF2Vertex);

            m_vVertices.Add(pFilXF2Vertex);

            // then the edge
            IwFilletEdge pFilXFEdge = null;
            IwFilletEdge.MakeFilletEdge(m_pPseudoBrep, pFilXF1Vertex, pFilXF2Vertex, out pFilXFEdge, this);
            pFilXFEdge.SetFilletEdgeType(IwFilletEdgeType.IW_FE_CROSS_SECTION);
            var pPrimaryEdgeuse = (IwFilletEdgeuse)pFilXFEdge.PrimaryEdgeuse;

            var pDefiningGeom = pFilSolver.FirstFilletGeom;    // should only be one filletGeom...not sharing, but must have one
            // Unlike the 1x1 case, the primary edgeuse takes the first fillet's geometry and its
            // mate takes the second's, so the one cross-section edge joins the two fillets.
            pPrimaryEdgeuse.FilletGeom = pDefiningGeom;
            var radialEU = (IwFilletEdgeuse)pPrimaryEdgeuse.Mate;

            var pDefOtherGeom = pOtherFilSolver.FirstFilletGeom;    // should only be one filletGeom...not sharing, but must have one
            radialEU.FilletGeom = pDefOtherGeom;

            // add it to the list of edges to cap later
            m_vEdges.Add(pFilXFEdge);

            // now the rail that goes with it
            IwFilletEdgeuse pRailEU;
            // The rail index is looked up separately for each solver, because the cross face can
            // be rail 0 for one fillet and rail 1 for the other.
            var sideFaceIndex = pFilSolver.FindIndexOfRailOnFace(cpCrossFace);
            // Orientation is left unknown here, and only one rail edgeuse is made per vertex and
            // fillet, unlike the paired orientations in the 1x1 corner.
            pDefiningGeom.MakeRailEdgeuse(m_pPseudoBrep, sideFaceIndex, pFilXF1Vertex, out pRailEU, IwOrientationType.UnknownOrientation, null);
            var otherIdx = 1 - sideFaceIndex;
            pDefiningGeom.MakeRailEdgeuse(m_pPseudoBrep, otherIdx, pFilXF2Vertex, out pRailEU, IwOrientationType.UnknownOrientation, null);

            // The same cross face is reused for the second fillet, so both fillets get rails at
            // both shared vertices.
            sideFaceIndex = pOtherFilSolver.FindIndexOfRailOnFace(cpCrossFace);
            pDefOtherGeom.MakeRailEdgeuse(m_pPseudoBrep, sideFaceIndex, pFilXF1Vertex, out pRailEU, IwOrientationType.UnknownOrientation, null);
            otherIdx = 1 - sideFaceIndex;
            pDefOtherGeom.MakeRailEdgeuse(m_pPseudoBrep, otherIdx, pFilXF2Vertex, out pRailEU, IwOrientationType.UnknownOrientation, null);

            // Blending is always enabled for this corner type.
            m_bBlending = true;	// must be set for 1x1; other set where necessary
        }
    }
}
