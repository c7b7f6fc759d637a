using System;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Fillet
{
    /// <summary>
    /// Edge of the fillet pseudo brep: a rail, cross section, corner edge or side edge of a
    /// fillet, with the original face/edge it lies on and the edges of the final fillet brep
    /// that were made from it. Its primary edgeuse carries the uv curve on the fillet surface,
    /// the mate the uv curve on the original face.
    /// </summary>
    public class IwFilletEdge : IwEdge
    {
        IwFilletEdgeType m_eFilletEdgeType = IwFilletEdgeType.IW_FE_UNKNOWN;

        IwFilStatus m_eStatus = IwFilStatus.Unprocessed;

        IwFace m_pOriginalFace;

        IwEdge m_pOriginalEdge;

        IwCurveClass m_pCurveClass;

        IwFilletCorner m_pFilletCorner;

        //!<   Edges of the fillet brep made from this edge.
        IwTArray<IwEdge> m_vFilletBrepEdges = new IwTArray<IwEdge>();

        //!<  Constructor: the edge goes into the pseudo brep's edge list.
        //!
        //!     IN      pPseudoBrep:    The brep holding the fillet topology.
        //!     IN      pOptCorner:     The corner this edge belongs to, if any.
        //!
        public IwFilletEdge(IwFilletBrep pPseudoBrep, IwFilletCorner pOptCorner)
        {
            m_pFilletCorner = pOptCorner;
            if (pPseudoBrep != null)
                pPseudoBrep.AddEdge(this);
        }

        //!<  Makes an edge with two edgeuses between two fillet vertices; the primary edgeuse
        //!   starts at pVertex1.
        public static void MakeFilletEdge(IwFilletBrep pPseudoBrep, IwFilletVertex pVertex1, IwFilletVertex pVertex2,
                                          out IwFilletEdge rpNewEdge, IwFilletCorner pOptCorner)
        {
            IwFilletEdge newEdge = new IwFilletEdge(pPseudoBrep, pOptCorner);

            IwFilletEdgeuse newEU1 = new IwFilletEdgeuse(pPseudoBrep);
            IwFilletEdgeuse newEU2 = new IwFilletEdgeuse(pPseudoBrep);

            IwFilletVertexuse newFVU1 = new IwFilletVertexuse();
            newFVU1.SetProperty(newEU1);
            IwFilletVertexuse newFVU2 = new IwFilletVertexuse();
            newFVU2.SetProperty(newEU2);

            pVertex1.PostInsert(newFVU1);
            pVertex2.PostInsert(newFVU2);

            newEU1.SetOrientation(IwOrientationType.SameOrientation);
            newEU2.SetOrientation(IwOrientationType.OppositeOrientation);

            newEdge.PreInsert(newEU1);
            newEdge.PostInsert(newEU2);

            newEU1.FilletVertexuse = newFVU1;
            newEU2.FilletVertexuse = newFVU2;

            rpNewEdge = newEdge;
        }

        public IwFilletEdgeType FilletEdgeType
        {
            get { return m_eFilletEdgeType; }
        }

        public void SetFilletEdgeType(IwFilletEdgeType eType)
        {
            m_eFilletEdgeType = eType;
        }

        public IwFilStatus GetStatus()
        {
            return m_eStatus;
        }

        public void SetStatus(IwFilStatus eStatus)
        {
            m_eStatus = eStatus;
        }

        //!<  Face of the body that this edge lies on, if any.
        public IwFace OriginalFace
        {
            get { return m_pOriginalFace; }
        }

        public void SetOriginalFace(IwFace pFace)
        {
            m_pOriginalFace = pFace;
        }

        //!<  Edge of the body that this edge lies on, if any.
        public IwEdge GetOriginalEdge()
        {
            return m_pOriginalEdge;
        }

        public void SetOriginalEdge(IwEdge pEdge)
        {
            m_pOriginalEdge = pEdge;
        }

        //!<  Uv curve of this edge on its original face: the mate edgeuse's trim curve.
        public IwCurve GetOriginalUVCurve()
        {
            IwEdgeuse pMate = PrimaryEdgeuse?.Mate;
            return pMate?.UVTrimCurvePointer;
        }

        public IwCurveClass CurveClass
        {
            get { return m_pCurveClass; }
        }

        public void SetCurveClass(IwCurveClass pCurveClass)
        {
            m_pCurveClass = pCurveClass;
        }

        public IwFilletCorner FilletCorner
        {
            get { return m_pFilletCorner; }
        }

        public void SetFilletCorner(IwFilletCorner pCorner)
        {
            m_pFilletCorner = pCorner;
        }

        //!<  The first fillet brep edge found for this edge, or null.
        public IwEdge GetFilletBrepEdge()
        {
            return m_vFilletBrepEdges.Size > 0 ? m_vFilletBrepEdges[0] : null;
        }

        public void GetFilletBrepEdges(IwTArray<IwEdge> rEdges)
        {
            rEdges.ReSet();
            rEdges.Append(m_vFilletBrepEdges);
        }

        //!<  Finds the edges of the fillet brep that lie on this edge's curve.
        //!
        //!     IN      vEdges:         The edges of the fillet brep.
        //!     IN      bNeedSetBack:   The corner was set back, so the fillet brep edges may
        //!                             cover only part of this edge: one whose middle lies on
        //!                             this curve is taken. Otherwise both ends must match too.
        //!
        public void FindFilletBrepEdge(IwTArray<IwEdge> vEdges, bool bNeedSetBack)
        {
            m_vFilletBrepEdges.ReSet();
            IwCurve pCurve = Curve;
            if (pCurve == null)
                return;

            IwVector3d vStart, vEnd;
            pCurve.EvaluatePoint(Interval.Min, out vStart);
            pCurve.EvaluatePoint(Interval.Max, out vEnd);

            for (int i = 0; i < vEdges.Size; i++)
            {
                IwEdge pEdge = vEdges[i];
                if (pEdge == null || pEdge == this || pEdge.Curve == null)
                    continue;
                double dTol = Math.Max(pEdge.Tolerance, Tolerance) + IwMath.ZeroTolerance;

                if (!bNeedSetBack)
                {
                    IwVector3d vP0 = pEdge.Vertex.Point;
                    IwVector3d vP1 = pEdge.GetOtherVertex(pEdge.Vertex).Point;
                    bool bSame = vP0.DistanceBetween(vStart) <= dTol && vP1.DistanceBetween(vEnd) <= dTol;
                    bool bReversed = vP0.DistanceBetween(vEnd) <= dTol && vP1.DistanceBetween(vStart) <= dTol;
                    if (!bSame && !bReversed)
                        continue;
                }

                IwVector3d vMid;
                pEdge.Curve.EvaluatePoint(pEdge.Interval.Evaluate(0.5), out vMid);
                pCurve.DropPoint(Interval, vMid, null, dTol, null, out bool bFound, out double dParam, out double dDist);
                if (bFound && dDist <= dTol)
                    m_vFilletBrepEdges.Add(pEdge);
            }
        }

        //!<  Data for a blending section along this edge: its 3D curve, its uv curve and the
        //!   surface holding that uv curve (the original face, else the fillet surface).
        public void GetBlendingSectionData(out IwCurve rp3DCurve, out IwCurve rpUVCurve, out IwSurface rpSurface)
        {
            rp3DCurve = Curve;
            rpUVCurve = null;
            rpSurface = null;
            if (m_pOriginalFace != null)
            {
                rpUVCurve = GetOriginalUVCurve();
                rpSurface = m_pOriginalFace.Surface;
                return;
            }
            IwFilletEdgeuse pEU = (IwFilletEdgeuse)PrimaryEdgeuse;
            if (pEU.FilletGeom == null)
                pEU = (IwFilletEdgeuse)pEU.Mate;
            IwAssert.NotNull(pEU.FilletGeom);
            rpUVCurve = pEU.UVTrimCurvePointer;
            rpSurface = pEU.FilletGeom.FilletSurface;
        }

        //!<  Fillet geometry on either side of this edge; the argument, when given, comes first.
        IwFilletGeom FindFilletGeom(IwFilletGeom pOptFilletGeom)
        {
            if (pOptFilletGeom != null)
                return pOptFilletGeom;
            IwFilletEdgeuse pEU = (IwFilletEdgeuse)PrimaryEdgeuse;
            if (pEU.FilletGeom != null)
                return pEU.FilletGeom;
            return ((IwFilletEdgeuse)pEU.Mate)?.FilletGeom;
        }

        //!<  Sets the 3D curve, owned by this edge, and the interval it uses.
        void SetOwnedCurve(IwCurve pCurve)
        {
            Curve = pCurve;
            pCurve.SetOwner(this);
            Interval = pCurve.NaturalInterval;
        }

        //!<  Cross section of a fillet between its two end vertices: the curve on the fillet
        //!   surface between the vertices' surface points. Its uv line goes to the edgeuse on
        //!   the fillet surface.
        public void CalcCrossSection(IwFilletGeom pOptFilletGeom)
        {
            IwFilletGeom pFG = FindFilletGeom(pOptFilletGeom);
            IwAssert.NotNull(pFG);
            IwSurface pSurface = pFG.FilletSurface;
            IwAssert.NotNull(pSurface);

            IwVertex pV0 = Vertex;
            IwVertex pV1 = GetOtherVertex(pV0);
            IwVector2d uv0, uv1;
            pSurface.DropPoint(pV0.Point, out uv0);
            pSurface.DropPoint(pV1.Point, out uv1);

            if (Math.Abs(uv1.x - uv0.x) <= IwMath.ZeroTolerance)
            {
                // Across the fillet (its sections are the surface's iso-u curves): that iso curve
                // between the two points, as exact as the surface (a corner sphere is fitted to
                // these arcs).
                pSurface.CreateIsoParametricCurve(IwSrfParamType.UDirection, uv0.x, 0.0, out IwCurve pIsoCurve);
                IwExtent1d sTrim = new IwExtent1d(Math.Min(uv0.y, uv1.y), Math.Max(uv0.y, uv1.y));
                pIsoCurve.Trim(ref sTrim);
                if (uv0.y > uv1.y)
                    pIsoCurve.ReverseParameterization();
                SetOwnedCurve(pIsoCurve);
            }
            else
            {
                IwTArray<IwVector3d> vPoints = new IwTArray<IwVector3d>();
                const int lNum = 9;
                for (int i = 0; i < lNum; i++)
                {
                    double t = (double)i / (lNum - 1);
                    IwVector3d vPnt;
                    pSurface.EvaluatePoint(new IwVector2d(uv0.x + t * (uv1.x - uv0.x), uv0.y + t * (uv1.y - uv0.y)), out vPnt);
                    vPoints.Add(vPnt);
                }
                IwBSplineCurve p3DCurve;
                IwBSplineCurve.InterpolatePoints(vPoints, null, 3, null, null, false, IwCurveParameterizationType.ChordLength, out p3DCurve);
                IwAssert.NotNull(p3DCurve);
                SetOwnedCurve(p3DCurve);
            }

            IwBSplineCurve pUVLine;
            IwBSplineCurve.CreateLineSegment(2, new IwVector3d(uv0), new IwVector3d(uv1), out pUVLine);
            IwAssert.NotNull(pUVLine);
            pUVLine.EditParameterization(Interval);

            IwFilletEdgeuse pEU = (IwFilletEdgeuse)PrimaryEdgeuse;
            if (pEU.FilletGeom != null && pEU.FilletGeom != pFG)
                pEU = (IwFilletEdgeuse)pEU.Mate;
            pEU.CurveUV = pUVLine;
            m_eStatus = IwFilStatus.Processed;
        }

        //!<  Stretches the cross section between its ends: a cubic through its end points
        //!   with its end tangents, the tangent at pConvexVertex scaled by dScaleFactor.
        public void AdjustCrossSection(double d3DTol, double dScaleFactor, IwFilletVertex pConvexVertex)
        {
            IwCurve pCurve = Curve;
            IwAssert.NotNull(pCurve);
            IwExtent1d interval = Interval;
            IwVector3d[] vStart = new IwVector3d[2];
            IwVector3d[] vEnd = new IwVector3d[2];
            pCurve.Evaluate(interval.Min, 1, false, vStart);
            pCurve.Evaluate(interval.Max, 1, true, vEnd);
            IwVector3d vStartTan = vStart[1] * interval.Length;
            IwVector3d vEndTan = vEnd[1] * interval.Length;
            if (StartVertex == pConvexVertex)
                vStartTan = vStartTan * dScaleFactor;
            else if (GetOtherVertex(StartVertex) == pConvexVertex)
                vEndTan = vEndTan * dScaleFactor;

            // The cubic Bezier over [0, 1] with these end points and end derivatives
            // (InterpolatePoints makes no curve through two points).
            IwTArray<IwVector3d> vPoints = new IwTArray<IwVector3d>();
            vPoints.Add(vStart[0]);
            vPoints.Add(vStart[0] + vStartTan / 3.0);
            vPoints.Add(vEnd[0] - vEndTan / 3.0);
            vPoints.Add(vEnd[0]);
            IwBSplineCurve pNewCurve;
            IwBSplineCurve.CreateControlPointCurve(3, 3, vPoints, null, false, out pNewCurve);
            IwAssert.NotNull(pNewCurve);
            pNewCurve.EditParameterization(interval);
            Curve = pNewCurve;
            pNewCurve.SetOwner(this);
            Tolerance = d3DTol;
        }

        //!<  A rail running on an original edge: that edge's curve between the two vertices.
        public void CalcEdgeOnEdge()
        {
            IwAssert.NotNull(m_pOriginalEdge);
            IwCurve pEdgeCurve = m_pOriginalEdge.Curve;
            IwExtent1d edgeInterval = m_pOriginalEdge.Interval;
            double dTol = Math.Max(m_pOriginalEdge.Tolerance, IwMath.ZeroTolerance);

            IwVertex pV0 = Vertex;
            IwVertex pV1 = GetOtherVertex(pV0);
            pEdgeCurve.DropPoint(edgeInterval, pV0.Point, null, dTol, null, out bool bFound0, out double t0, out double dDist0);
            pEdgeCurve.DropPoint(edgeInterval, pV1.Point, null, dTol, null, out bool bFound1, out double t1, out double dDist1);
            if (!bFound0 || !bFound1)
            {
                m_eStatus = IwFilStatus.EndPointDropFailure;
                IwAssert.Fails();
            }

            IwCurve pCopy;
            pEdgeCurve.Copy(out pCopy);
            IwExtent1d trimInterval = new IwExtent1d(Math.Min(t0, t1), Math.Max(t0, t1));
            pCopy.Trim(ref trimInterval);
            Curve = pCopy;
            pCopy.SetOwner(this);
            Interval = trimInterval;
            if (t0 > t1)
                ((IwFilletEdgeuse)PrimaryEdgeuse).SetOrientation(IwOrientationType.OppositeOrientation);
            m_eStatus = IwFilStatus.Processed;
        }

        //!<  A rail interpolating between two rails: the cubic joining its end vertices.
        public void CalcRailRailInterpolation(IwFilletGeom pOptFilletGeom)
        {
            IwVertex pV0 = Vertex;
            IwVertex pV1 = GetOtherVertex(pV0);
            IwBSplineCurve pLine;
            IwBSplineCurve.CreateLineSegment(3, pV0.Point, pV1.Point, out pLine);
            IwAssert.NotNull(pLine);
            SetOwnedCurve(pLine);
            m_eStatus = IwFilStatus.CubicRailRailInterpolate;
        }

        //!<  Geometry of an edge of a fillet corner, by its type.
        public void CalcCornerEdgeGeom(double d3DApproximationTol)
        {
            switch (m_eFilletEdgeType)
            {
                case IwFilletEdgeType.IW_FE_CROSS_SECTION:
                    CalcCrossSection(null);
                    break;
                case IwFilletEdgeType.IW_FE_ON_EDGE:
                    CalcEdgeOnEdge();
                    break;
                case IwFilletEdgeType.IW_FE_RAIL_RAIL_INTERPOLATION:
                    CalcRailRailInterpolation(null);
                    break;
                case IwFilletEdgeType.IW_FE_FILLET_X_FILLET:
                case IwFilletEdgeType.IW_FE_FILLET_X_SIDE_FACE:
                    {
                        IwFilletEdgeuse pEU = (IwFilletEdgeuse)PrimaryEdgeuse;
                        IwFilletEdgeuse pMate = (IwFilletEdgeuse)pEU.Mate;
                        IwSurface pSurface1 = pEU.FilletGeom?.FilletSurface;
                        IwSurface pSurface2 = m_eFilletEdgeType == IwFilletEdgeType.IW_FE_FILLET_X_SIDE_FACE
                            ? m_pOriginalFace?.Surface : pMate.FilletGeom?.FilletSurface;
                        if (pSurface1 == null || pSurface2 == null)
                        {
                            m_eStatus = IwFilStatus.SurfaceIntersectionFailure;
                            IwAssert.Fails();
                        }
                        IwVertex pV0 = Vertex;
                        IwVertex pV1 = GetOtherVertex(pV0);
                        my_srf_srf_intersection(pV0, pV1, pV1.Point - pV0.Point, pSurface1, pSurface2,
                                                d3DApproximationTol, 0.3490658503988659,
                                                out IwCurve p3DCurve, out IwCurve pUV1, out IwCurve pUV2, false);
                        if (p3DCurve == null)
                        {
                            m_eStatus = IwFilStatus.SurfaceIntersectionFailure;
                            IwAssert.Fails();
                        }
                        SetOwnedCurve(p3DCurve);
                        pEU.CurveUV = pUV1;
                        pMate.CurveUV = pUV2;
                    }
                    break;
                default:
                    if (Curve == null)
                        CalcRailRailInterpolation(null);
                    break;
            }
        }

        //!<  Points of the surface nearest a point.
        public static void my_surface_drop_point(IwSurface pSurface, IwVector3d vPoint, double dTolerance, IwSolutionArray rSolutions)
        {
            rSolutions.ReSet();
            pSurface.GlobalPointSolve(pSurface.NaturalUVDomain, IwSolverOperationType.Minimize, vPoint, dTolerance,
                                      null, IwSolutionRequestedType.Single, rSolutions);
        }

        //!<  Intersection curve of two surfaces from one vertex to another.
        //!
        //!     Points taken along the chord from pStart to pEnd are moved, each in its plane normal
        //!   to the chord, onto both surfaces until they lie on both within dTolerance; a cubic
        //!   through them gives the 3D curve and, on the same parameters, the uv curves.
        //!     IN      vSeedVector:    The direction of the intersection at pStart (none when null); the points
        //!                             taken at pStart go along it before bending to pEnd.
        //!     IN      dAngleTolerance: Most angle turned between two points; sets their number.
        //!     IN      bReserved:      Every caller passes false.
        //!
        public static void my_srf_srf_intersection(IwVertex pStart, IwVertex pEnd, IwVector3d? vSeedVector,
                                                   IwSurface pSurface1, IwSurface pSurface2,
                                                   double dTolerance, double dAngleTolerance,
                                                   out IwCurve rp3DCurve, out IwCurve rpUVCurve1, out IwCurve rpUVCurve2,
                                                   bool bReserved)
        {
            rp3DCurve = null;
            rpUVCurve1 = null;
            rpUVCurve2 = null;

            IwVector3d vP0 = pStart.Point;
            IwVector3d vP1 = pEnd.Point;
            IwVector3d vChord = vP1 - vP0;
            double dLength = vChord.Length();
            if (dLength <= dTolerance)
                return;

            // The seed gives a parabola leaving pStart along it and arriving at pEnd.
            IwVector3d vSeed = vSeedVector ?? new IwVector3d(0.0, 0.0, 0.0);
            bool bUseSeed = vSeed.Length() > IwMath.ZeroTolerance;
            if (bUseSeed)
            {
                vSeed.Unitize();
                vSeed = vSeed * dLength;
            }

            int lNum = Math.Max(5, Math.Min(65, (int)Math.Ceiling(Math.PI / Math.Max(dAngleTolerance, 0.01)) + 1));

            IwTArray<IwVector3d> v3DPoints = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> vUV1Points = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> vUV2Points = new IwTArray<IwVector3d>();
            IwVector2d uv1, uv2;
            pSurface1.DropPoint(vP0, out uv1);
            pSurface2.DropPoint(vP0, out uv2);

            for (int i = 0; i < lNum; i++)
            {
                double t = (double)i / (lNum - 1);
                IwVector3d vPnt = vP0 + vChord * t;
                if (bUseSeed)
                    vPnt = vPnt + (vSeed - vChord) * (t * (1.0 - t));

                // Newton steps on both surfaces at once, held to the plane through the point
                // normal to the chord: dropping on each surface in turn barely moves where the
                // surfaces meet almost tangentially.
                uv1 = pSurface1.DropPointLocally(vPnt, uv1, out double d1);
                uv2 = pSurface2.DropPointLocally(vPnt, uv2, out double d2);
                IwVector3d vOn1 = vPnt, vOn2 = vPnt;
                for (int lIter = 0; lIter < 50; lIter++)
                {
                    pSurface1.Evaluate1stDerivatives(uv1, true, true, out vOn1, out IwVector3d vU1, out IwVector3d vV1);
                    pSurface2.Evaluate1stDerivatives(uv2, true, true, out vOn2, out IwVector3d vU2, out IwVector3d vV2);
                    IwVector3d vGap = vOn1 - vOn2;
                    double dOff = vChord.Dot(vOn1 - vPnt) / dLength;
                    if (vGap.Length() <= 0.1 * dTolerance && Math.Abs(dOff) <= 0.1 * dTolerance)
                        break;
                    IwMatrix sJacobian = new IwMatrix(4, 4);
                    double[][] aRows = { new[] { vU1.x, vV1.x, -vU2.x, -vV2.x }, new[] { vU1.y, vV1.y, -vU2.y, -vV2.y },
                                         new[] { vU1.z, vV1.z, -vU2.z, -vV2.z },
                                         new[] { vChord.Dot(vU1) / dLength, vChord.Dot(vV1) / dLength, 0.0, 0.0 } };
                    for (int r = 0; r < 4; r++)
                        for (int c = 0; c < 4; c++)
                            sJacobian.SetAt(r, c, aRows[r][c]);
                    IwTArray<double> vRHS = new IwTArray<double> { -vGap.x, -vGap.y, -vGap.z, -dOff };
                    IwTArray<double> vStep = new IwTArray<double>();
                    if (sJacobian.SolveLinearSystem(vRHS, vStep) != IwStatus.Success)
                        break;
                    uv1 = new IwVector2d(uv1.x + vStep[0], uv1.y + vStep[1]);
                    uv2 = new IwVector2d(uv2.x + vStep[2], uv2.y + vStep[3]);
                }
                pSurface1.EvaluatePoint(uv1, out vOn1);
                pSurface2.EvaluatePoint(uv2, out vOn2);
                if (vOn1.DistanceBetween(vOn2) > dTolerance)
                    return;
                vPnt = (vOn1 + vOn2) * 0.5;

                v3DPoints.Add(vPnt);
                vUV1Points.Add(new IwVector3d(uv1));
                vUV2Points.Add(new IwVector3d(uv2));
            }

            // The chord-length parameters of the uv points on the first surface serve all three
            // curves, so that where those points run along an iso line their curve is that line.
            IwTArray<double> vParams = new IwTArray<double>();
            double dSum = 0.0;
            vParams.Add(0.0);
            for (int i = 1; i < v3DPoints.Size; i++)
            {
                dSum += vUV1Points[i].DistanceBetween(vUV1Points[i - 1]);
                vParams.Add(dSum);
            }
            if (dSum <= 0.0)
                return;

            IwBSplineCurve p3D, pUV1, pUV2;
            IwBSplineCurve.CreateInterpolatingCurve(IwCurveParameterizationType.ChordLength, 3, 3, v3DPoints, vParams, null, null, false, out p3D);
            IwBSplineCurve.InterpolatePoints(vUV1Points, vParams, 3, null, null, false, IwCurveParameterizationType.ChordLength, out pUV1);
            pUV1.EditParameterization(new IwExtent1d(0.0, dSum));
            IwBSplineCurve.CreateInterpolatingCurve(IwCurveParameterizationType.ChordLength, 3, 3, vUV2Points, vParams, null, null, false, out pUV2);
            rp3DCurve = p3D;
            rpUVCurve1 = pUV1;
            rpUVCurve2 = pUV2;
        }
    }
}
