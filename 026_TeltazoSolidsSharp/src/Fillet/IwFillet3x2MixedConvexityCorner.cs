/*
 * Builds the fillet topology at a vertex where three edges meet and two of them carry fillets,
 * then simplifies it before the patch is made. MakeCornerTopology finds the third, unfilleted
 * edgeuse and orders the two solver edgeuses by a concavity test. It then adds four fillet
 * vertices and four fillet edges: two cross sections that meet at a vertex on the face both
 * solvers share, and an extend-edge piece and an on-edge piece along the third edge that meet at
 * the model vertex. It also registers an extended copy of the face between the third edge and the
 * second solver edgeuse. CreateCornerPatch needs that four-edge state: it joins the on-edge piece
 * onto the extend-edge curve, deletes the piece and its vertex, and passes the reduced topology to
 * the base class.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Brep;

namespace Teltazo.SolidsSharp.Fillet
{

    /// <summary>
    /// 凸凹が混在する3本のエッジのうち2本にフィレットがかかるコーナー
    /// </summary>
    public class IwFillet3x2MixedConvexityCorner : IwFilletCorner
    {

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="cpVertex">コーナーの頂点</param>
        /// <param name="pSolverEUs">ソルバーのエッジuse</param>
        /// <param name="pAllEUs">頂点に接続する全エッジuse</param>
        /// <param name="pExec">IwFilletの実行クラス</param>
        /// <param name="d3DApproximationTol">3D近似許容誤差</param>
        /// <param name="dTangencyTolRadians">接線許容誤差（ラジアン）</param>
        public IwFillet3x2MixedConvexityCorner(
            IwVertex cpVertex,
            IwTArray<IwEdgeuse> pSolverEUs,
            IwTArray<IwEdgeuse> pAllEUs,
            IwFilletExecutive pExec,
            double d3DApproximationTol,
            double dTangencyTolRadians)
        : base(cpVertex, pSolverEUs, pAllEUs, pExec, d3DApproximationTol, dTangencyTolRadians)
        {

        }

        /// <summary>
        /// 元のエッジ上のエッジを延長エッジへ結合してから、コーナーパッチを作成する。
        /// </summary>
        public override void CreateCornerPatch()
        {
            // Exactly the four edges added by MakeCornerTopology are expected, so that method has
            // to run first.
            if (m_vEdges.Size != 4)
            {
                IwAssert.Fails();
            }

            IwFilletEdge thisEdge = null;
            IwFilletEdge thatEdge = null;
            int iThisEdge = 0;

            // Picks out the IW_FE_ON_EDGE and IW_FE_ON_EXTEND_EDGE edges. If a type occurs twice
            // the later one wins, and iThisEdge records where thisEdge sits so it can be removed
            // later.
            for (int i = 0; i < 4; i++)
            {
                IwFilletEdge pFilletEdge = m_vEdges[i];

                switch (pFilletEdge.FilletEdgeType)
                {
                    case IwFilletEdgeType.IW_FE_ON_EDGE:
                        iThisEdge = i;
                        thisEdge = pFilletEdge;
                        break;

                    case IwFilletEdgeType.IW_FE_ON_EXTEND_EDGE:
                        thatEdge = pFilletEdge;
                        break;

                    default:
                        break;
                }
            }

            IwAssert.NotNull(thisEdge);
            IwAssert.NotNull(thatEdge);

            IwFilletVertex pDeepVtx = (IwFilletVertex)thisEdge.Vertex;
            IwVertex pOtherVtx = thisEdge.GetOtherVertex(pDeepVtx);

            // The on-edge piece must report the vertex placed on the model vertex, and the
            // extend-edge piece must not report that same vertex; any other layout is not the one
            // MakeCornerTopology builds.
            if ((pDeepVtx.TypeOfVertex != IwFilletVertexType.IW_FV_ON_VERTEX)
                || (thatEdge.Vertex == pDeepVtx))
            {
                IwAssert.Fails();
            }

            // A line curve is replaced by an equivalent B-spline segment between its end points so
            // the join works on B-spline curves. Any other non-B-spline curve leaves pThatCrv null
            // and fails the assert below.
            IwBSplineCurve pThatCrv = thatEdge.Curve as IwBSplineCurve;

            if (pThatCrv == null)
            {
                IwCurve pCrv = thatEdge.Curve;

                if (pCrv is IwLine)
                {
                    pCrv = (IwLine)pCrv;
                    pThatCrv = null;

                    IwBSplineCurve.CreateLineSegment(3, pCrv.StartPoint, pCrv.EndPoint, out pThatCrv);
                    
                    IwAssert.NotNull(pThatCrv);

                    // set it so we use the 3D routines to join them
                    thatEdge.Curve = pThatCrv;
                    
                    // The old interval was measured in the line's parameters, so it is reset to
                    // the new curve's natural interval.
                    thatEdge.Interval = pThatCrv.NaturalInterval;

                }
            }

            IwAssert.NotNull(pThatCrv);

            IwCurve pTrimmedCrv = null;
            // The trim and any reversal act on a curve obtained through Copy, cut to thisEdge's
            // interval, while thisEdge itself is disposed further down.
            thisEdge.Curve.Copy(out pTrimmedCrv);
            IwExtent1d pTrimIntval = thisEdge.Interval;

            pTrimmedCrv.Trim(ref pTrimIntval);

            // When the primary edgeuse runs against the curve, the parameter direction of the
            // copied piece is flipped so it runs the way the edgeuse does before the join.
            if (thisEdge.PrimaryEdgeuse.Orientation == IwOrientationType.OppositeOrientation)
            {
                // パラメータの反転
                pTrimmedCrv.ReverseParameterization(pTrimIntval, ref pTrimIntval);
            }

            // The trimmed piece is joined onto the extend-edge curve. The cast requires the copy
            // to be a B-spline curve and throws otherwise.
            pThatCrv.JoinWith(1, (IwBSplineCurve)pTrimmedCrv, 0, true);

            // iThisEdge is still valid here because nothing has been removed from m_vEdges since
            // the search loop.
            m_vEdges.RemoveAt(iThisEdge);

            int iThatCrv;

            // The on-vertex must still be listed in m_vVertices, and it is taken out of the list
            // before it is disposed below.
            if (!m_vVertices.FindElement(pDeepVtx, out iThatCrv))
            {
                IwAssert.Fails();
            }

            m_vVertices.RemoveAt(iThatCrv);
            
            thisEdge.Dispose();

            IwTArray<IwVertexuse> pVertexUses = new IwTArray<IwVertexuse>();
            
            // The vertexuses are collected first, so removing them from pDeepVtx inside the loop
            // does not disturb the array being iterated.
            pDeepVtx.GetVertexuses(pVertexUses);
            
            for (int i = 0; i < pVertexUses.Size; i++)
            {
                IwVertexuse pVU = pVertexUses[i];

                // This is the puppy we want to move to the other vertex
                IwFilletVertexuse pFilletVtxUse = (IwFilletVertexuse)pVU;

                IwFilletEdge pFilEdge = (IwFilletEdge)pFilletVtxUse.Edgeuse.Edge;

                // Each vertexuse moves from the vertex about to be disposed to the far end of the
                // removed on-edge piece, so the edges that met at the model vertex now end there
                // instead.
                pDeepVtx.Remove(pFilletVtxUse);

                pOtherVtx.PostInsert(pFilletVtxUse);
            }

            pDeepVtx.Dispose();

            // The mate side of the extend-edge loses its UV trim curve, which is disposed and
            // cleared, because its 3D curve was just lengthened by the join.
            IwFilletEdgeuse pOtherEU = (IwFilletEdgeuse)thatEdge.PrimaryEdgeuse.Mate;

            IwCurve temp = pOtherEU.UVTrimCurve;
            
            if ( temp != null )
            {
                temp.Dispose();
            }

            pOtherEU.CurveUV = null;

            // The base class builds the patch from the edges and vertices left after the merge.
            base.CreateCornerPatch();
        }

        /// <summary>
        /// コーナーの種類
        /// </summary>
        public override IwFilletCornerType CornerType
        {
            get
            {
                return IwFilletCornerType.IW_FCR_3_x_2_MIXED;
            }
        }

        /// <summary>
        /// コーナー名を設定する。
        /// </summary>
        /// <param name="pcMyName">コーナー名</param>
        public override void GetName(string pcMyName)
        {
            pcMyName = "Convex 3 x 2 Corner";
        }


        /// <summary>
        /// 4つの頂点と4本のエッジからなるコーナーのトポロジーを作成し、延長面を登録する
        /// </summary>
        public override void MakeCornerTopology()
        {
            // m_pAllEUsの数を判定している。

            if (m_pAllEUs.Size != 3)
            {
                // The corner needs exactly three edgeuses at the vertex: the two solver edgeuses
                // and one other.
                IwAssert.Fails();
            }

            IwEdgeuse pDeterminingEU0 = m_pSolverEUs.GetAt(0);
            IwEdgeuse pDeterminingEU1 = m_pSolverEUs.GetAt(1);

            IwEdgeuse pOtherEU = null;

            // SolverEUのどちらでもないエッジuseを探す
            for (int i = 0; i < 3; i++)
            {
                IwEdgeuse pTestEU = m_pAllEUs.GetAt(i);

                // The third edgeuse is the first one that matches neither solver edgeuse by
                // reference. If none matches, pOtherEU stays null and the assert fails.
                if ((pTestEU != pDeterminingEU0) && (pTestEU != pDeterminingEU1))
                {
                    pOtherEU = pTestEU;
                    break;
                }
            }

            IwAssert.NotNull(pOtherEU);

            // Only the pair of EU1 and the third edgeuse is tested. When that pair reports
            // concave, the solver edgeuses swap, so afterwards pDeterminingEU0 is the one that
            // passed the test.
            if (my_check_concavity(m_cpVertex, pDeterminingEU1, pOtherEU, null))
            {
                //入れ替え
                IwMath.Swap(ref pDeterminingEU1, ref pDeterminingEU0);
            }

            IwFilletExecutive pExec = this.FilletExecutive;

            IwFilletSolver pSolver0 = pExec.GetFilletSolverOfEdgeuse(pDeterminingEU0);
            IwFilletSolver pSolver1 = pExec.GetFilletSolverOfEdgeuse(pDeterminingEU1);

            IwFilletGeom pGeom0 = pSolver0.FirstFilletGeom;
            IwFilletGeom pGeom1 = pSolver1.FirstFilletGeom;

            //***********************************		
            // make the rail edgeuse incoming from Solver0 
            // rail is on face bounding side edge
            //***********************************	
            IwFilletVertex pCornerVtx0 = new IwFilletVertex(m_pPseudoBrep, this);

            // The first corner vertex is where a rail of solver 1 crosses the side edgeuse found
            // from EU1 and the third edgeuse, and it is classified as lying on that edgeuse.
            IwEdgeuse pSideEU = my_find_side_edgeuse(pDeterminingEU1, pOtherEU);

            int iRailIndex0 = pSolver1.FindIndexOfRailXSideEdgeuse(pSideEU);

            IwFilletEdgeuse pNewEU1;

            pGeom1.MakeRailEdgeuse(m_pPseudoBrep, iRailIndex0, pCornerVtx0, out pNewEU1, IwOrientationType.UnknownOrientation, null);

            pCornerVtx0.SetPointClass(IwPointClassType.Edgeuse, pSideEU);

            pCornerVtx0.TypeOfVertex = IwFilletVertexType.IW_FV_RAIL_X_EDGEUSE;

            m_vVertices.Add(pCornerVtx0);

            //***********************************
            // make the rail edgeuses on the 2 existing faces
            // note that the order of faces is based
            // soley on the ordering of the solvers
            //***********************************
            IwFace pFace0 = my_get_face_by_two_edgeuses(pDeterminingEU0, pDeterminingEU1, pOtherEU);

            // The second corner vertex sits on the face shared by both solver edgeuses, and a rail
            // of each solver ends here.
            IwFilletVertex pCornerVtx1 = new IwFilletVertex(m_pPseudoBrep, this);

            pCornerVtx1.SetPointClass(IwPointClassType.Face, pFace0);

            pCornerVtx1.TypeOfVertex = IwFilletVertexType.IW_FV_RAIL_X_RAIL;

            m_vVertices.Add(pCornerVtx1);

            iRailIndex0 = pSolver1.FindIndexOfRailOnFace(pFace0);

            pGeom1.MakeRailEdgeuse(m_pPseudoBrep, iRailIndex0, pCornerVtx1, out pNewEU1, IwOrientationType.UnknownOrientation, null);

            int iRailIndex1 = pSolver0.FindIndexOfRailOnFace(pFace0);

            pGeom0.MakeRailEdgeuse(m_pPseudoBrep, iRailIndex1, pCornerVtx1, out pNewEU1, IwOrientationType.UnknownOrientation, null);

            //***********************************
            // make an edge joining the 2 vertices
            //***********************************		
            IwFilletEdge pFilletEdge = null;

            // The first cross section runs from the rail-edgeuse vertex to the rail-rail vertex
            // and carries solver 1's geometry.
            IwFilletEdge.MakeFilletEdge(m_pPseudoBrep, pCornerVtx0, pCornerVtx1, out pFilletEdge, this);

            pFilletEdge.SetFilletEdgeType(IwFilletEdgeType.IW_FE_CROSS_SECTION);

            ((IwFilletEdgeuse)pFilletEdge.PrimaryEdgeuse).FilletGeom = pGeom1;

            m_vEdges.Add(pFilletEdge);

            //***********************************
            // make the other crosssection edge joining the 2 vertices
            //***********************************
            pCornerVtx0 = new IwFilletVertex(m_pPseudoBrep, this);

            // pCornerVtx0 now names a new vertex on the side edgeuse of EU0 and the third edgeuse.
            // The first vertex stays reachable through m_vVertices and the first cross section.
            pCornerVtx0.TypeOfVertex = IwFilletVertexType.IW_FV_RAIL_X_EXTENDED_EDGEUSE;

            // same fetch as before
            pSideEU = my_find_side_edgeuse(pDeterminingEU0, pOtherEU);

            iRailIndex0 = pSolver0.FindIndexOfRailXSideEdgeuse(pSideEU);

            pGeom0.MakeRailEdgeuse(m_pPseudoBrep, iRailIndex0, pCornerVtx0, out pNewEU1, IwOrientationType.UnknownOrientation, null);

            pCornerVtx0.SetPointClass(IwPointClassType.Edgeuse, pSideEU);

            m_vVertices.Add(pCornerVtx0);

            IwFilletEdge pFilletEdge1 = null;
            // The second cross section runs from the rail-rail vertex to this new vertex and
            // carries solver 0's geometry.
            IwFilletEdge.MakeFilletEdge(m_pPseudoBrep, pCornerVtx1, pCornerVtx0, out pFilletEdge1, this);

            pFilletEdge1.SetFilletEdgeType(IwFilletEdgeType.IW_FE_CROSS_SECTION);

            ((IwFilletEdgeuse)pFilletEdge1.PrimaryEdgeuse).FilletGeom = pGeom0;

            m_vEdges.Add(pFilletEdge1);

            //***********************************
            // make the edge joining to the model vertex
            //***********************************
            IwFilletVertex pCornerVtx2 = new IwFilletVertex(m_pPseudoBrep, this);

            // The third vertex lies on the model vertex, and it is the one CreateCornerPatch later
            // removes.
            pCornerVtx2.SetPointClass(IwPointClassType.Vertex, m_cpVertex);

            pCornerVtx2.TypeOfVertex = IwFilletVertexType.IW_FV_ON_VERTEX;

            m_vVertices.Add(pCornerVtx2);

            // pFace1 is the face bounded by the third edgeuse and EU0, and both pieces along the
            // third edge take it as their original face.
            IwFace pFace1 = my_get_face_by_two_edgeuses(pOtherEU, pDeterminingEU0, null);

            IwFilletEdge pFilletEdge2 = null;
            // The extend-edge piece runs from the extended side vertex to the model-vertex vertex,
            // and the on-edge piece continues from there to the rail-rail vertex. Both follow the
            // third edgeuse's model edge.
            IwFilletEdge.MakeFilletEdge(m_pPseudoBrep, pCornerVtx0, pCornerVtx2, out pFilletEdge2, this);

            pFilletEdge2.SetFilletEdgeType(IwFilletEdgeType.IW_FE_ON_EXTEND_EDGE);
            pFilletEdge2.SetOriginalEdge(pOtherEU.Edge);
            pFilletEdge2.SetOriginalFace(pFace1);
            m_vEdges.Add(pFilletEdge2);

            IwFilletEdge pFilletEdge3 = null;
            IwFilletEdge.MakeFilletEdge(m_pPseudoBrep, pCornerVtx2, pCornerVtx1, out pFilletEdge3, this);

            pFilletEdge3.SetFilletEdgeType(IwFilletEdgeType.IW_FE_ON_EDGE);
            pFilletEdge3.SetOriginalEdge(pOtherEU.Edge);
            pFilletEdge3.SetOriginalFace(pFace1);
            m_vEdges.Add(pFilletEdge3);

            //***********************************
            // make the pretend surface
            //***********************************
            double d3DApproximationTol = my_find_surface_extension_dist_at_corner(pDeterminingEU0, pSolver0, m_cpVertex);

            // The face bounded by the third edgeuse and EU1 is the one extended, by the distance
            // found for solver 0 at the model vertex.
            IwFace pExtendableFace = my_get_face_by_two_edgeuses(pOtherEU, pDeterminingEU1, null);

            // A surface that is not a B-spline throws on the cast. A null surface passes the cast
            // and is caught by the assert.
            IwBSplineSurface pSurfPtr = (IwBSplineSurface)pExtendableFace.Surface;

            IwAssert.NotNull(pSurfPtr);

            IwBSplineSurface pExtendedSrf = null;
            // The extension is requested with G1 continuity, and the copy with analytics added is
            // what gets registered for pExtendableFace.
            pSurfPtr.CreateExtendedSurface(d3DApproximationTol, IwContinuityType.GeometricContinuity1, out pExtendedSrf);

            IwSurface pAnaExtendedSrf;
            pExtendedSrf.CopyAndAddAnalytics(out pAnaExtendedSrf);

            this.AddExtendedOriginalSurface(pExtendableFace, pAnaExtendedSrf);
        }
    }
}
