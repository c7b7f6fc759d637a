/*
 * Builds the topology of a concave corner whose edgeuses outnumber its solver edgeuses by one. One
 * vertex is made per solver edgeuse, then consecutive edgeuse pairs are walked cyclically. Each
 * pair ending at a solver edgeuse places the current vertex and adds a cross-section edge to the
 * next vertex, carrying that solver's first geometry.
 */
using System;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;


namespace Teltazo.SolidsSharp.Fillet
{
    // This corner is for concave corner which has 4 edgeuses and 3 solver edgeusees
    public class IwFillet4x3Corner : IwFilletCorner
    {
        // Initializeation Constructor
        public IwFillet4x3Corner(IwVertex                      cpVertex,    
                                          IwTArray<IwEdgeuse>   pSolverEUs,  
                                          IwTArray<IwEdgeuse>   pAllEUs,      
                                          IwFilletExecutive     pExec,        
                                          double                d3DApproximationTol,  
                                          double                dTangencyTolRadians)
            :base(cpVertex, pSolverEUs, pAllEUs, pExec, d3DApproximationTol, dTangencyTolRadians)
        {
        }
        // Adjust Topology routine. The empty implementation in this case.
        public override void    AdjustTopology() {; }

        // This corner is 4x3 type.
        public override IwFilletCornerType     CornerType
        { get { return IwFilletCornerType.IW_FCR_4_x_3; } }
        // Name of corner
        public override void         GetName( String pcMyName)
        {
            pcMyName = "IwFillet4x3Corner";
        }
        // Makes topology
        public override void    MakeCornerTopology()
        {
            int nEUs = m_pAllEUs.Size;
            int nCrossEUs = m_pSolverEUs.Size;
            // Number of edgeuses is always one more than corresposning solver edgeuses. If not, something is wrong.
            IwAssert.IsTrue(nEUs == nCrossEUs + 1);
            for (int i = 0; i < nCrossEUs; ++i)
            {
                // Prepare one vertex for each solver edgeuse.
                IwFilletVertex v1 = new IwFilletVertex(m_pPseudoBrep, this);
                m_vVertices.Add(v1);
            }

            IwFilletExecutive pFilExec = FilletExecutive;
            // pSLVR1 is null when edgeuse 0 has no solver.
            IwEdgeuse pCrossEU1 = m_pAllEUs.GetAt(0);
            IwFilletSolver pSLVR1 = pFilExec.GetFilletSolverOfEdgeuse(pCrossEU1);
            int j = 0;
            IwFilletVertex v2 = m_vVertices[j];
            for (int i = 0; i < nEUs; ++i)
            {
                // Pair (i, i+1) wraps with modulo, so the last pair joins the final edgeuse back
                // to edgeuse 0.
                IwEdgeuse pCrossEU2 = m_pAllEUs.GetAt((i + 1) % nEUs);
                IwFilletSolver pSLVR2 = pFilExec.GetFilletSolverOfEdgeuse(pCrossEU2);
                // The next edgeuse has no solver: no vertex or edge is made for this pair, and the
                // state is moved onto it.
                if (pSLVR2 == null)
                {
                    pSLVR1 = null;
                    pCrossEU1 = pCrossEU2;
                    continue;
                }
                IwFilletGeom pFirstFilGeom2 = pSLVR2.FirstFilletGeom;

                // The current edgeuse has no solver: the vertex goes on the side edgeuse between
                // the previous solver edgeuse and it, and the previous and next geometries end
                // their rails there.
                if (pSLVR1 == null)
                {
                    IwEdgeuse pCrossPrevEU = m_pAllEUs.GetAt((i - 1 + nEUs) % nEUs);
                    IwFilletSolver pSLVR0 = pFilExec.GetFilletSolverOfEdgeuse(pCrossPrevEU);
                    IwAssert.NotNull(pSLVR0);
                    IwAssert.NotNull(pSLVR2);
                    IwFilletGeom pFirstFilGeom0 = pSLVR0.FirstFilletGeom;
                    IwEdgeuse pSideRailEU = my_find_side_edgeuse(pCrossPrevEU, pCrossEU1);
                    v2.SetPointClass(IwPointClassType.Edgeuse, pSideRailEU);
                    v2.TypeOfVertex = IwFilletVertexType.IW_FV_RAIL_X_EDGEUSE;
                    IwFilletEdgeuse vOutFeu2;
                    int nRailIndex0 = pSLVR0.FindIndexOfRailXSideEdgeuse(pSideRailEU);
                    int nRailIndex2 = pSLVR2.FindIndexOfRailXSideEdgeuse(pSideRailEU.Radial);
                    pFirstFilGeom0.MakeRailEdgeuse(m_pPseudoBrep, nRailIndex0, v2, out vOutFeu2);
                    pFirstFilGeom2.MakeRailEdgeuse(m_pPseudoBrep, nRailIndex2, v2, out vOutFeu2);
                }
                else
                {
                    // Both edgeuses have solvers: the vertex goes on their shared face, where both
                    // geometries' rails on that face meet.
                    IwFace pCommonFace = my_get_face_by_two_edgeuses(pCrossEU1, pCrossEU2, null);
                    IwAssert.NotNull(pCommonFace);
                    v2.SetPointClass(IwPointClassType.Face, pCommonFace);
                    v2.TypeOfVertex = IwFilletVertexType.IW_FV_RAIL_X_RAIL;
                    IwFilletGeom vFilGeom1 = pSLVR1.FirstFilletGeom;
                    IwFilletEdgeuse vOutFeu3;
                    int nRailIndex1 = pSLVR1.FindIndexOfRailOnFace(pCommonFace);
                    int nRailIndex2 = pSLVR2.FindIndexOfRailOnFace(pCommonFace);
                    vFilGeom1.MakeRailEdgeuse(m_pPseudoBrep, nRailIndex1, v2, out vOutFeu3);
                    pFirstFilGeom2.MakeRailEdgeuse(m_pPseudoBrep, nRailIndex2, v2, out vOutFeu3);
                }
                // Advances to the next vertex, wrapping to vertex 0 after the last, e.g. j = 3
                // with three solver edgeuses.
                ++j;
                IwFilletVertex v1 = m_vVertices[j % nCrossEUs];
                IwFilletEdge vCrossSec = null;
                IwFilletEdge.MakeFilletEdge(m_pPseudoBrep, v2, v1, out vCrossSec, this);
                vCrossSec.SetFilletEdgeType(IwFilletEdgeType.IW_FE_CROSS_SECTION);
                IwFilletEdgeuse pFeu = (IwFilletEdgeuse)vCrossSec.PrimaryEdgeuse;
                pFeu.FilletGeom = pFirstFilGeom2;
                //Add edge to Common Fillet Geometry
                m_vEdges.Add(vCrossSec);
                // The next edgeuse, its solver and its vertex become the current ones for the
                // following pair.
                pSLVR1 = pSLVR2;
                pCrossEU1 = pCrossEU2;
                v2 = v1;
            }
        }
    }
}
