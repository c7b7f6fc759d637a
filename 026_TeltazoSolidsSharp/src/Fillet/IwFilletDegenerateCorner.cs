/*
 * Builds a degenerate fillet end in which both rails of the single solver close at the model
 * vertex itself. MakeCornerTopology creates one fillet vertex at the model point and solves for
 * that point's UV on each of the solver's two surfaces. It then makes one rail edgeuse into the
 * vertex for each side edgeuse beside the solver edgeuse. The UV pair is written into the
 * intersection point of each new edgeuse's vertexuse, which is marked as a tangent point. No
 * fillet edge is added here.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Performance;

namespace Teltazo.SolidsSharp.Fillet
{
    /// <summary>
    /// 縮退コーナー
    /// </summary>
    /// <remarks>
    /// <p>フィレット頂点はモデルの頂点上に1つだけ作成される。</p>
    /// </remarks>
    public class IwFilletDegenerateCorner : IwFilletCorner
    {

        /// <summary>
        /// Constructor
        /// ディジェネレートの頂点はm_cpVertex、
        /// 面同士の共通の[1つのエッジ]をソルバーはコーナーごとに保持する必要がある、その[1つのエッジ]がpSolverEUs。
        /// </summary>
        /// <param name="cpVertex">コーナーの頂点</param>
        /// <param name="pSolverEUs">面同士の共通のエッジ</param>
        /// <param name="pAllEUs">cpVertexが始点や終点になっているエッジ</param>
        /// <param name="pExec">IwFilletの実行クラス。</param>
        /// <param name="d3DApproximationTol">3D近似許容誤差</param>
        /// <param name="dTangencyTolRadians">接線許容誤差（ラジアン）</param>
        public IwFilletDegenerateCorner(
            IwVertex cpVertex, IwTArray<IwEdgeuse> pSolverEUs, IwTArray<IwEdgeuse> pAllEUs,
            IwFilletExecutive pExec, double d3DApproximationTol, double dTangencyTolRadians)
        : base(cpVertex, pSolverEUs, pAllEUs, pExec, d3DApproximationTol, dTangencyTolRadians)
        {
            // The flag is set in the constructor, so it already holds before MakeCornerTopology
            // runs.
            m_bDegenerate = true;
        }

        /// <summary>
        /// コーナーの種類
        /// </summary>
        public override IwFilletCornerType CornerType
        {
            get
            {
                return IwFilletCornerType.IW_FCR_DEGENERATE;
            }
        }

        /// <summary>
        /// コーナー名を設定する。
        /// </summary>
        /// <param name="pcMyName">コーナー名</param>
        public override void GetName(string pcMyName)
        {
            pcMyName = "Degenerate";
        }

        /// <summary>
        /// 継承元の抽象メソッドを実装する。Degenerateの面を使ったトポロジー。
        /// </summary>
        public override void MakeCornerTopology()
        {
            IwTArray<IwEdge> pEdges = new IwTArray<IwEdge>(); // 初期容量0
            m_cpVertex.GetEdges(pEdges);

            IwEdgeuse cpSolverEU = m_pSolverEUs.GetAt(0); // ソルバーが管理する共通エッジ

            IwEdgeuse[] pDeterminingEUs = new IwEdgeuse[2];

            // The side edgeuses are the clockwise neighbour of the solver edgeuse and the
            // counter-clockwise neighbour of its radial partner. Each is used below to look up
            // which rail crosses it.
            pDeterminingEUs[0] = cpSolverEU.CWEdgeuse; // cpSolverEUのCW方向のエッジuseと
            pDeterminingEUs[1] = cpSolverEU.Radial.CCWEdgeuse; // RadialのCCW方向エッジuse

            IwFilletSolver pSolver = m_pExecutive.GetFilletSolverOfEdgeuse(cpSolverEU);

            //***********************************
            // make the fillet vertex at this corner
            //***********************************

            IwFilletVertex pCornerVtx = new IwFilletVertex(m_pPseudoBrep, this);

            // m_cpVertexの種類をセットする
            pCornerVtx.SetPointClass(IwPointClassType.Vertex, m_cpVertex);

            // pCornerVtxフィレット中の頂点のタイプをあらわす値をセットする
            pCornerVtx.TypeOfVertex = IwFilletVertexType.IW_FV_ON_VERTEX;

            // pCornerVtxフィレット頂点の位置を表す3D座標値をセットする
            IwVector3d pt = m_cpVertex.Point;
            // The fillet vertex takes the model vertex's position directly and is marked
            // Processed.
            pCornerVtx.Point = pt;
            // フィレット中の頂点の処理状況をセットする
            pCornerVtx.StatusOfVertex = IwFilStatus.Processed;

            m_vVertices.Add(pCornerVtx);

            //***********************************
            // find the UV parameters of the MeetPoint on both surfaces going into the vertex
            // for use when we make the UV trim curves
            //***********************************

            IwVector2d[] uv_curve_meet_points = { new IwVector2d(), new IwVector2d() };

            IwFilletGeom pGeom;
            for (int i = 0; i < 2; i++)
            {
                // Index i selects one of the solver's two surfaces, and its result goes into the
                // meet-point slot with the same index.
                IwSurface pSurf = pSolver.m_pSurfaces[i].BaseSurface;

                IwSolutionArray pSolutions = new IwSolutionArray(16);

                IwSurfaceCacheRef pSurfaceCache = IwSurface.GetSurfaceCacheRef(pSurf);

                IwAssert.NotNull(pSurfaceCache);

                // The point test is switched off for the global solve and restored in the finally
                // block, so an exception from the solve still leaves the setting as it was.
                IwCacheMgr.CheckOutCache(pSurfaceCache);

                bool bPointTestEnabled = pSurfaceCache.PointTestEnabled;

                pSurfaceCache.PointTestEnabled = false;

                try
                {
                    // The search covers the whole natural UV domain with ten times the vertex
                    // tolerance; for example, a vertex tolerance of 1e-6 gives 1e-5.
                    pSurf.GlobalPointSolve(pSurf.NaturalUVDomain, IwSolverOperationType.Intersect, pt, m_cpVertex.Tolerance * 10,
                                null, IwSolutionRequestedType.Single, pSolutions);
                }
                finally
                {
                    pSurfaceCache.PointTestEnabled = bPointTestEnabled;
                }

                // Exactly one solution is required, and no hit or several hits fail the assert.
                if (pSolutions.Size != 1)
                {
                    IwAssert.Fails();
                }

                // The start of the single solution supplies the u and v values.
                uv_curve_meet_points[i].x = pSolutions[0].m_vStart[0];
                uv_curve_meet_points[i].y = pSolutions[0].m_vStart[1];
            }

            // We make the rail edgeuses right here, and let the user worry about
            // converting the wires back into sheets.

            pGeom = pSolver.FirstFilletGeom;

            //***********************************
            // make edgeuses going into the vertex
            //***********************************
            for (int i = 0; i < 2; i++)
            {
                // Each side edgeuse yields a rail index, and the rail edgeuse made for it ends at
                // the one corner vertex.
                int iRailIndex = pSolver.FindIndexOfRailXSideEdgeuse(pDeterminingEUs[i]);
                IwFilletEdgeuse pNewEU1;
                pGeom.MakeRailEdgeuse(m_pPseudoBrep, iRailIndex, pCornerVtx, out pNewEU1, IwOrientationType.UnknownOrientation, null);

                // set the intersection point uvs
                IwTsectPnt pTsx = ((IwFilletVertexuse)pNewEU1.Vertexuse).IntersectionPoint;
                // For iRailIndex 0 or 1, slot k receives meet point k. With iRailIndex 1, slot 1
                // gets point 1 and slot 0 gets point 0, so both edgeuses carry the same UV pair.
                pTsx.m_vUVCurvePV[iRailIndex, 0] = uv_curve_meet_points[iRailIndex];
                pTsx.m_vUVCurvePV[1 - iRailIndex, 0] = uv_curve_meet_points[1 - iRailIndex];
                pTsx.m_ePointType = IwIntersectionPointType.IW_IP_TANGENT_POINT;
            }
        }
    }
}
