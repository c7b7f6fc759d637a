using System;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Fillet
{
    /// <summary>
    /// Vertex of the fillet pseudo brep: where a rail ends, meets an edge, a vertex or another
    /// rail. It keeps what it is anchored to on the body (its point class: the face, edge,
    /// edgeuse or vertex, with the curve parameter or surface uv there), its mates on the other
    /// side of the fillet and the corner it belongs to.
    /// </summary>
    public class IwFilletVertex : IwVertex
    {
        IwFilletVertexType m_eTypeOfVertex = IwFilletVertexType.IW_FV_UNKNOWN;

        IwFilStatus m_eStatusOfVertex = IwFilStatus.Unprocessed;

        IwPointClass m_sPointClass = new IwPointClass();

        IwFilletVertex[] m_pMates = new IwFilletVertex[2];

        IwFilletCorner m_pFilletCorner;

        //!<  Constructor: the vertex goes into the pseudo brep's vertex list.
        //!
        //!     IN      pPseudoBrep:    The brep holding the fillet topology.
        //!     IN      pOptCorner:     The corner this vertex belongs to, if any.
        //!
        public IwFilletVertex(IwFilletBrep pPseudoBrep, IwFilletCorner pOptCorner)
        {
            m_pFilletCorner = pOptCorner;
            if (pPseudoBrep != null)
                pPseudoBrep.AddVertex(this);
        }

        public IwFilletVertexType TypeOfVertex
        {
            get { return m_eTypeOfVertex; }
            set { m_eTypeOfVertex = value; }
        }

        public IwFilStatus StatusOfVertex
        {
            get { return m_eStatusOfVertex; }
            set { m_eStatusOfVertex = value; }
        }

        public bool IsProcessed()
        {
            return m_eStatusOfVertex == IwFilStatus.Processed;
        }

        public IwFilletCorner FilletCorner
        {
            get { return m_pFilletCorner; }
        }

        public void SetFilletCorner(IwFilletCorner pCorner)
        {
            m_pFilletCorner = pCorner;
        }

        //!<  The vertex on the other side of the fillet (index 0) or of the second fillet (1).
        public IwFilletVertex GetMate(int lIndex)
        {
            return m_pMates[lIndex];
        }

        public void SetMate(int lIndex, IwFilletVertex pMate)
        {
            m_pMates[lIndex] = pMate;
        }

        //!<  Anchors this vertex to an object of the body.
        public void SetPointClass(IwPointClassType eType, IwTopology pObject)
        {
            m_sPointClass.PointClass = eType;
            m_sPointClass.ObjectUsed = pObject;
        }

        public void CopyPointClass(IwPointClass sPointClass)
        {
            m_sPointClass = sPointClass;
        }

        public object PointClassObject
        {
            get { return m_sPointClass.ObjectUsed; }
        }

        public IwPointClassType PointClassType
        {
            get { return m_sPointClass.PointClass; }
        }

        public void SetOriginalUV(IwVector2d vUV)
        {
            m_sPointClass.SurfUVParameter = vUV;
        }

        public void SetOriginalTParam(double dParam)
        {
            m_sPointClass.CrvParameter = dParam;
        }

        //!<  Uv of this vertex on the face it is anchored to.
        public IwVector2d OriginalSurfaceUV
        {
            get { return m_sPointClass.SurfUVParameter; }
        }

        //!<  Parameter of this vertex on the edge it is anchored to.
        public double OriginalCurveParameter
        {
            get { return m_sPointClass.CrvParameter; }
        }

        //!<  The fillet geoms whose rails end here, each once.
        public void GetFilletGeoms(IwTArray<IwFilletGeom> rFilletGeoms)
        {
            rFilletGeoms.ReSet();
            IwTArray<IwVertexuse> vUses = new IwTArray<IwVertexuse>();
            GetVertexuses(vUses);
            for (int i = 0; i < vUses.Size; i++)
            {
                IwFilletEdgeuse pEU = vUses[i].Edgeuse as IwFilletEdgeuse;
                if (pEU != null && pEU.FilletGeom != null)
                    rFilletGeoms.AddUnique(pEU.FilletGeom);
            }
        }

        //!<  The vertexuse here of a rail edgeuse of pFilletGeom, other than pOptExclude.
        public IwFilletVertexuse GetVUAtRailEnd(IwFilletGeom pFilletGeom, IwFilletVertexuse pOptExclude)
        {
            IwTArray<IwVertexuse> vUses = new IwTArray<IwVertexuse>();
            GetVertexuses(vUses);
            for (int i = 0; i < vUses.Size; i++)
            {
                IwFilletVertexuse pVU = vUses[i] as IwFilletVertexuse;
                if (pVU == null || pVU == pOptExclude)
                    continue;
                IwFilletEdgeuse pEU = pVU.Edgeuse as IwFilletEdgeuse;
                if (pEU == null)
                    continue;
                IwFilletEdge pEdge = pEU.Edge as IwFilletEdge;
                if (pEU.FilletGeom == pFilletGeom ||
                    pEdge != null && (pFilletGeom.m_vRails[0] == pEdge || pFilletGeom.m_vRails[1] == pEdge ||
                                      pFilletGeom.m_vOtherRails1.FindElement(pEdge, out int l1) ||
                                      pFilletGeom.m_vOtherRails2.FindElement(pEdge, out int l2)))
                    return pVU;
            }
            return null;
        }

        //!<  The edge curve this vertex is anchored to (through an edge or an edgeuse).
        IwEdge AnchorEdge()
        {
            IwEdge pEdge = m_sPointClass.ObjectUsed as IwEdge;
            if (pEdge == null && m_sPointClass.ObjectUsed is IwEdgeuse pEU)
                pEdge = pEU.Edge;
            return pEdge;
        }

        //!<  Puts this vertex where the anchor edge's curve meets the surface.
        void IntersectAnchorEdge(IwSurface pSurface, double dTolerance, IwFilletVertexuse pOptVU)
        {
            IwEdge pEdge = AnchorEdge();
            IwAssert.NotNull(pEdge);
            IwSolutionArray vSolutions = new IwSolutionArray(4);
            pSurface.GlobalCurveSolve(pSurface.NaturalUVDomain, pEdge.Curve, pEdge.Interval,
                                      IwSolverOperationType.Minimize, dTolerance, null, null,
                                      IwSolutionRequestedType.Single, vSolutions);
            if (vSolutions.Size == 0 || vSolutions[0].m_vStart.m_dSolutionValue > dTolerance)
            {
                m_eStatusOfVertex = IwFilStatus.SurfaceIntersectionFailure;
                IwAssert.Fails();
            }
            double dParam = vSolutions[0].m_vStart[0];
            IwVector3d vPoint;
            pEdge.Curve.EvaluatePoint(dParam, out vPoint);
            Point = vPoint;
            m_sPointClass.CrvParameter = dParam;
            if (pOptVU != null)
            {
                pOptVU.PointInUV = new IwVector2d(vSolutions[0].m_vStart[1], vSolutions[0].m_vStart[2]);
                pOptVU.IntersectionPoint.m_dCurveParameter = dParam;
            }
            m_eStatusOfVertex = IwFilStatus.Processed;
        }

        //!<  A cliff rail ending on an edge: where the edge meets the fillet surface.
        public void CalcCliffRailIntEdge(IwBSplineSurface pFilletSurface, double dTolerance)
        {
            IntersectAnchorEdge(pFilletSurface, dTolerance, null);
        }

        //!<  A rail ending on an edgeuse: where its edge meets the fillet geom's surface.
        public void CalcRailIntEdgeuse(IwFilletGeom pFilletGeom)
        {
            IwSurface pSurface = pFilletGeom.FilletSurface;
            IwAssert.NotNull(pSurface);
            double dTolerance = pFilletGeom.m_pFilletSolver.ApproximationTol;
            IntersectAnchorEdge(pSurface, dTolerance, GetVUAtRailEnd(pFilletGeom, null));
        }

        //!<  Two rails crossing here: the middle of their nearest points. Left unprocessed while
        //!   the rails have no curves yet.
        public void CalcRailIntRail()
        {
            IwTArray<IwEdge> vEdges = new IwTArray<IwEdge>();
            GetEdges(vEdges);
            IwFilletEdge pRail1 = null, pRail2 = null;
            for (int i = 0; i < vEdges.Size; i++)
            {
                IwFilletEdge pFE = vEdges[i] as IwFilletEdge;
                if (pFE == null || pFE.Curve == null)
                    continue;
                if (pRail1 == null)
                    pRail1 = pFE;
                else if (pRail2 == null)
                    pRail2 = pFE;
            }
            if (pRail2 == null)
                return;

            IwSolutionArray vSolutions = new IwSolutionArray(4);
            pRail1.Curve.GlobalCurveSolve(pRail1.Interval, pRail2.Curve, pRail2.Interval,
                                          IwSolverOperationType.Minimize, IwMath.ZeroTolerance, null, null,
                                          IwSolutionRequestedType.Single, vSolutions);
            if (vSolutions.Size == 0)
            {
                m_eStatusOfVertex = IwFilStatus.SolverNotConverge;
                IwAssert.Fails();
            }
            IwVector3d vP1, vP2;
            pRail1.Curve.EvaluatePoint(vSolutions[0].m_vStart[0], out vP1);
            pRail2.Curve.EvaluatePoint(vSolutions[0].m_vStart[1], out vP2);
            Point = (vP1 + vP2) * 0.5;
            m_eStatusOfVertex = IwFilStatus.Processed;
        }

        //!<  The cross section of pVU's fillet in the plane through vPlanePoint normal to its
        //!   filleted edge at the corner: the seed the solver traces from, set on pVU. Gives the
        //!   contact point on the rail face of pVU and the edge's direction at the corner.
        IwVector3d CalcCrossSectionAtCorner(IwFilletVertexuse pVU, IwFilletGeom pFG, IwVector3d vPlanePoint, out IwVector3d vEdgeDir)
        {
            IwVertex pCornerVertex = m_pFilletCorner.FilletedVertex;
            IwFilletSolver pSolver = pFG.FilletSolver;
            IwEdge pFilletedEdge = pSolver.GetEdgeuse(0).Edge;
            IwExtent1d sInterval = pFilletedEdge.Interval;
            IwVector3d[] aDerivs = new IwVector3d[2];
            pFilletedEdge.Curve.Evaluate(pFilletedEdge.StartVertex == pCornerVertex ? sInterval.Min : sInterval.Max, 1, true, aDerivs);
            vEdgeDir = aDerivs[1];
            IwTsectPnt pTsect = new IwTsectPnt();
            IwFilletSolver.my_find_fillet_tsect_pnt(pSolver, pSolver.GetSurface(0).BaseSurface, pSolver.GetSurface(1).BaseSurface,
                                                    vPlanePoint, vEdgeDir, pTsect);
            pVU.IntersectionPoint = pTsect;
            int lRail = pFG.GetRail(0) == pVU.Edgeuse.Edge ? 0 : 1;
            IwVector3d vPoint;
            pSolver.GetSurface(lRail).BaseSurface.EvaluatePoint(pTsect.m_vUVCurvePV[lRail, 0], out vPoint);
            return vPoint;
        }

        //!<  A rail ending on a side edgeuse at a corner: the fillet cross section in the plane
        //!   normal to the filleted edge through the point where the rail meets the side edge gives
        //!   the uv on both faces (the seed the solver traces from), for each fillet whose rail ends
        //!   here; the vertex is the contact point on the first one's rail face.
        void CalcRailEndAtCorner()
        {
            IwTArray<IwVertexuse> vUses = new IwTArray<IwVertexuse>();
            GetVertexuses(vUses);
            for (int i = vUses.Size - 1; i >= 0; i--)
            {
                IwFilletVertexuse pVU = vUses[i] as IwFilletVertexuse;
                IwFilletGeom pFG = (pVU?.Edgeuse as IwFilletEdgeuse)?.FilletGeom;
                if (pFG == null)
                    continue;
                IwVector3d vPoint = CalcCrossSectionAtCorner(pVU, pFG, m_pFilletCorner.FilletedVertex.Point, out IwVector3d vDir);
                IwEdge pEdge = AnchorEdge();
                // The rail runs from that point along the filleted edge and ends where it meets the
                // side edge (which need not lie in that plane, e.g. an earlier fillet's edge), at the
                // meeting nearest that point (a curved side edge, such as the circle bounding a cut
                // cylinder's top, meets the rail at both ends of the fillet): the cross section
                // through that point is the seed. A curved rail leaves the line, so that section's
                // contact point starts the line again until it is on the side edge.
                vDir.Unitize();
                double dLen = pEdge.Vertex.Point.DistanceBetween(vPoint) + pEdge.GetOtherVertex(pEdge.Vertex).Point.DistanceBetween(vPoint);
                IwVector3d? vNearest;
                int lPass = 0;
                do
                {
                    IwBSplineCurve.CreateLineSegment(1, vPoint - vDir * dLen, vPoint + vDir * dLen, out IwBSplineCurve pRailLine);
                    IwSolutionArray vSolutions = new IwSolutionArray(4);
                    pEdge.Curve.GlobalCurveIntersect(pEdge.Interval, pRailLine, pRailLine.NaturalInterval, pFG.FilletSolver.ApproximationTol, vSolutions);
                    vNearest = null;
                    for (int j = 0; j < vSolutions.Size; j++)
                    {
                        pEdge.Curve.EvaluatePoint(vSolutions[j].m_vStart[0], out IwVector3d vOnEdge);
                        if (vNearest == null || vOnEdge.DistanceBetween(vPoint) < vNearest.Value.DistanceBetween(vPoint))
                            vNearest = vOnEdge;
                    }
                    if (vNearest != null)
                        vPoint = CalcCrossSectionAtCorner(pVU, pFG, vNearest.Value, out _);
                } while (vNearest != null && vNearest.Value.DistanceBetween(vPoint) > pFG.FilletSolver.ApproximationTol && ++lPass < 8);
                // Round a closed filleted edge the rail starts and ends here and is traced from its
                // start to its end through this one cross section: the end's seed (the vertexuse of
                // the rail's reversed edgeuse) goes across the seam of a surface closed here, where
                // the trace arrives, and not back at the start's uv.
                IwEdge pFilletedEdge = pFG.FilletSolver.GetEdgeuse(0).Edge;
                if (pVU.Edgeuse.Orientation == IwOrientationType.OppositeOrientation && pFilletedEdge.GetOtherVertex(pFilletedEdge.Vertex) == pFilletedEdge.Vertex)
                {
                    for (int lSurf = 0; lSurf < 2; lSurf++)
                    {
                        IwSurface pSurface = pFG.FilletSolver.GetSurface(lSurf).BaseSurface;
                        IwExtent2d sDomain = pSurface.NaturalUVDomain;
                        IwVector2d vUV = pVU.IntersectionPoint.m_vUVCurvePV[lSurf, 0];
                        if (pSurface.IsClosed(sDomain, IwSrfParamType.UDirection) && sDomain.GetXInterval().IsValueOnBoundary(vUV.x, pFG.FilletSolver.ApproximationTol))
                            vUV.x = sDomain.Min.x + sDomain.Max.x - vUV.x;
                        if (pSurface.IsClosed(sDomain, IwSrfParamType.VDirection) && sDomain.GetYInterval().IsValueOnBoundary(vUV.y, pFG.FilletSolver.ApproximationTol))
                            vUV.y = sDomain.Min.y + sDomain.Max.y - vUV.y;
                        pVU.IntersectionPoint.m_vUVCurvePV[lSurf, 0] = vUV;
                    }
                }
                Point = vPoint;
                pEdge.Curve.DropPoint(pEdge.Interval, vPoint, null, pFG.FilletSolver.ApproximationTol, null, out bool bFound, out double dParam, out double dDist);
                if (bFound)
                    m_sPointClass.CrvParameter = dParam;
                m_eStatusOfVertex = IwFilStatus.Processed;
            }
            if (!IsProcessed())
            {
                m_eStatusOfVertex = IwFilStatus.SolverNotConverge;
                IwAssert.Fails();
            }
        }

        //!<  Two rails crossing at a convex corner, before they have curves (nothing else seeds
        //!   the corner ends of its fillets): each fillet's cross section in the plane through the
        //!   corner vertex gives a point of its rail on this face, the rail running along the
        //!   filleted edge; the vertex is where these two lines meet, and the cross sections
        //!   through it are the seeds.
        void CalcRailXRailAtCorner()
        {
            IwTArray<IwVertexuse> vUses = new IwTArray<IwVertexuse>();
            GetVertexuses(vUses);
            IwTArray<IwFilletVertexuse> vRailEnds = new IwTArray<IwFilletVertexuse>();
            IwTArray<IwVector3d> vPoints = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> vDirs = new IwTArray<IwVector3d>();
            for (int i = 0; i < vUses.Size; i++)
            {
                IwFilletVertexuse pVU = vUses[i] as IwFilletVertexuse;
                IwFilletGeom pFG = (pVU?.Edgeuse as IwFilletEdgeuse)?.FilletGeom;
                if (pFG == null)
                    continue;
                vRailEnds.Add(pVU);
                vPoints.Add(CalcCrossSectionAtCorner(pVU, pFG, m_pFilletCorner.FilletedVertex.Point, out IwVector3d vDir));
                vDirs.Add(vDir);
            }
            if (vRailEnds.Size != 2)
            {
                m_eStatusOfVertex = IwFilStatus.SolverNotConverge;
                IwAssert.Fails();
            }
            // Midway between the nearest points of the lines p0 + s d0 and p1 + t d1.
            IwGeometryUtilities.LineLineClosestPoint(vPoints[0], vDirs[0], vPoints[1], vDirs[1], out double s, out double t);
            IwVector3d vPoint = (vPoints[0] + vDirs[0] * s + vPoints[1] + vDirs[1] * t) * 0.5;
            for (int i = 0; i < vRailEnds.Size; i++)
            {
                IwFilletGeom pFG = ((IwFilletEdgeuse)vRailEnds[i].Edgeuse).FilletGeom;
                CalcCrossSectionAtCorner(vRailEnds[i], pFG, vPoint, out _);
            }
            Point = vPoint;
            m_eStatusOfVertex = IwFilStatus.Processed;
        }

        //!<  Point of a corner vertex from what it is anchored to.
        public void CalcCornerVertGeom()
        {
            if (IsProcessed())
                return;
            switch (m_sPointClass.PointClass)
            {
                case IwPointClassType.Vertex:
                    Point = ((IwVertex)m_sPointClass.ObjectUsed).Point;
                    break;
                case IwPointClassType.Edge:
                case IwPointClassType.Edgeuse:
                    if (m_eTypeOfVertex == IwFilletVertexType.IW_FV_RAIL_X_EDGEUSE && m_pFilletCorner != null)
                    {
                        CalcRailEndAtCorner();
                        return;
                    }
                    {
                        IwVector3d vPoint;
                        AnchorEdge().Curve.EvaluatePoint(m_sPointClass.CrvParameter, out vPoint);
                        Point = vPoint;
                    }
                    break;
                case IwPointClassType.Face:
                    if (m_eTypeOfVertex == IwFilletVertexType.IW_FV_RAIL_X_RAIL)
                    {
                        CalcRailIntRail();
                        if (!IsProcessed() && m_pFilletCorner?.CornerType == IwFilletCornerType.IW_FCR_N_x_N_CONVEX)
                            CalcRailXRailAtCorner();
                        return;
                    }
                    {
                        IwVector3d vPoint;
                        ((IwFace)m_sPointClass.ObjectUsed).Surface.EvaluatePoint(m_sPointClass.SurfUVParameter, out vPoint);
                        Point = vPoint;
                    }
                    break;
            }
            m_eStatusOfVertex = IwFilStatus.Processed;
        }
    }
}
