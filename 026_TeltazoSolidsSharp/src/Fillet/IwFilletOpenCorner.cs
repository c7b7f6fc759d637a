/*
 * Ends a fillet without closing it. At the vertex, each of the two side edgeuses beside the solver
 * edgeuse gets a fillet vertex where a solver rail crosses it. A rail edgeuse of the solver's
 * first geometry is made into each of those vertices. A single fillet-end edge then joins the two
 * vertices and records the same geometry.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
namespace Teltazo.SolidsSharp.Fillet
{
    /// <summary>
    /// フィレットの端が開いたまま終わるコーナー。
    /// </summary>
    /// <remarks>
    /// <p>基底クラスIwFilletNx1Cornerのコンストラクタをそのまま呼び出している</p>
    /// </remarks>
    public class IwFilletOpenCorner : IwFilletNx1Corner
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="cpVertex">コーナーの頂点</param>
        /// <param name="pSolverEUs">面同士の共通のエッジ</param>
        /// <param name="pAllEUs">cpVertexが始点や終点になっているエッジ</param>
        /// <param name="pExec">IwFilletの実行クラス。</param>
        /// <param name="d3DApproximationTol">3D近似許容誤差</param>
        /// <param name="dTangencyTolRadians">接線許容誤差（ラジアン）</param>
        public IwFilletOpenCorner(IwVertex cpVertex, IwTArray<IwEdgeuse> pSolverEUs, IwTArray<IwEdgeuse> pAllEUs,
            IwFilletExecutive pExec, double d3DApproximationTol, double dTangencyTolRadians)
            : base(
                cpVertex,
                pSolverEUs,
                pAllEUs,
                pExec,
                d3DApproximationTol,
                dTangencyTolRadians)
        {
        }

        /// <summary>
        /// コーナーの種類
        /// </summary>
        public override IwFilletCornerType CornerType
        {
            get
            {
                return IwFilletCornerType.IW_FCR_OPEN;
            }
        }

        /// <summary>
        /// コーナー名を設定する。
        /// </summary>
        /// <param name="pcMyName">コーナー名</param>
        public override void GetName(string pcMyName)
        {
            pcMyName = "Open Corner";
        }


        /// <summary>
        /// 2つのレール頂点とそれを結ぶフィレット端エッジを作成する。
        /// </summary>
        public override void MakeCornerTopology()
        {
            IwTArray<IwEdge> pEdges = new IwTArray<IwEdge>(); // pEdges配列作成
            m_cpVertex.GetEdges(pEdges); // 頂点からpEdgesエッジを取得している。

            IwEdgeuse cpSolverEU = m_pSolverEUs.GetAt(0);

            IwEdgeuse[] pDeterminingEUs = new IwEdgeuse[2];

            // The two side edgeuses are the clockwise neighbour of the solver edgeuse and the
            // counter-clockwise neighbour of its radial partner.
            pDeterminingEUs[0] = cpSolverEU.CWEdgeuse;
            pDeterminingEUs[1] = cpSolverEU.Radial.CCWEdgeuse;

            IwFilletSolver pSolver = m_pExecutive.GetFilletSolverOfEdgeuse(cpSolverEU);
            // A solver must exist for the solver edgeuse. Its first geometry supplies both rail
            // edgeuses and the end edge below.
            IwAssert.NotNull(pSolver);

            //***********************************		
            // fetch the solver geometry
            //***********************************
            IwFilletGeom pGeom = pSolver.FirstFilletGeom;
            //***********************************		
            // make the rail edgeuses going into the vertex
            //***********************************		

            for (int i = 0; i < 2; i++)
            {
                // フィレット形状を作るためのバーテックスを作成している。
                IwFilletVertex pCornerVtx = new IwFilletVertex(m_pPseudoBrep, this);
                // Each new vertex is classified as lying on its own side edgeuse.
                pCornerVtx.SetPointClass(IwPointClassType.Edgeuse, pDeterminingEUs[i]);

                // pCornerVtxフィレット中の頂点のタイプをあらわす値をセットする
                pCornerVtx.TypeOfVertex = IwFilletVertexType.IW_FV_RAIL_X_EDGEUSE;

                m_vVertices.Add(pCornerVtx);

                //***********************************
                // make the new fillet-specific edgeuse
                //***********************************

                int iRailIndex = pSolver.FindIndexOfRailXSideEdgeuse(pDeterminingEUs[i]);

                IwFilletEdgeuse pNewEU2; 
                // The rail index is looked up per side edgeuse, so each vertex receives the rail
                // that crosses its edgeuse.
                pGeom.MakeRailEdgeuse(m_pPseudoBrep, iRailIndex, pCornerVtx, out pNewEU2, IwOrientationType.UnknownOrientation, null);
            }

            // this edge is only used to hold the 2 verts we created
            // and the fillet geom
            // make this here to prevent it being deleted
            IwFilletEdge pFilletEdge = null;
            // The edge is built from entries 0 and 1 of m_vVertices, which are expected to be the
            // two vertices added by the loop, in that order.
            IwFilletEdge.MakeFilletEdge(m_pPseudoBrep, m_vVertices[0], m_vVertices[1], out pFilletEdge, this);
            // The edge is typed IW_FE_FILLET_END and carries the same geometry as the two rails.
            pFilletEdge.SetFilletEdgeType(IwFilletEdgeType.IW_FE_FILLET_END);
            
            ((IwFilletEdgeuse)pFilletEdge.PrimaryEdgeuse).FilletGeom = pGeom;

            m_vEdges.Add(pFilletEdge);
        }
    }
}
