/*
 * Sweeps B-rep vertices, edges and faces about an axis through a center point by a fixed angle in
 * degrees, as a rotational case of IwSweepGeometryCreation. The constructor stores center, unit
 * axis, angle and a tolerance, and every override reads them. A vertex that sweeps "higher"
 * becomes a circular arc, and one that sweeps "same" is rotated or kept. An edge that sweeps
 * higher becomes a surface of revolution or, for a line edge whose ends sit at one height on the
 * axis, a bilinear plane, together with its boundary trim curves. The static helpers classify each
 * edge first: whether it is a line and whether it lies on the axis.
 */
using System;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;

namespace Teltazo.SolidsSharp.Construction
{
    public class IwRotationalSweepGeometry : IwSweepGeometryCreation
    {
        #region Members
        /// <summary>
        /// m_sAxis is unitized in the constructor, so every height and distance taken along it is
        /// in model units.
        /// </summary>
        IwVector3d m_sCenter, m_sAxis;
        /// <summary>
        /// Sweep angle in degrees, between 0 and 360. A value of exactly 360 marks a full
        /// revolution.
        /// </summary>
        private double m_dAngle;
        /// <summary>
        /// Geometric tolerance. Edge sweeps raise it to the B-rep tolerance when that is larger.
        /// </summary>
        private double m_dEps;
        #endregion

        #region Contructors
        public IwRotationalSweepGeometry(IwVector3d crCenter, IwVector3d crAxis, double dAngle, double dEps)
        {
            m_sCenter = crCenter;
            m_sAxis = crAxis;
            m_dAngle = dAngle;
            m_dEps = dEps;
            m_sAxis.Unitize();
            // Angles strictly between 0 and 1e-4 of either end are rejected. For example, 0.00005
            // and 359.99995 both assert, while 0, 0.001 and 360 pass.
            IwAssert.IsTrue(0.0 <= dAngle && dAngle <= 360.0);
            double d = 1e-4;
            if (dAngle != 0.0)
                IwAssert.IsTrue(dAngle > d);
            if (dAngle != 360.0)
                IwAssert.IsTrue(Math.Abs(360.0 - dAngle) > d);

            return;
        }
        #endregion

        /// <summary>
        /// Reports whether the edge's curve, over interval rIV, is a straight segment within dEps.
        /// The segment end points that IsSegmentLine returns are not used.
        /// </summary>
        static public void my_check_edge_curve_line(IwCurve pCurve, IwExtent1d rIV, double dEps, out bool brIsLine)
        {
            IwCurve pFixCurve = pCurve;
            int nMaxDim = 5;
            IwVector3d sStart = new IwVector3d(), sEnd = new IwVector3d();
            if (pFixCurve.IsSegmentLine(rIV, nMaxDim, dEps, out sStart, out sEnd) == true)
            {
                brIsLine = true;
                return;
            }
            else
            {
                brIsLine = false;
            }
            return;
        }

        /// <summary>
        /// Classifies an edge against the axis line. bStartOn and bEndOn mean the vertex is closer
        /// than dEps to the axis. bParallel and bPerp are evaluated only for line edges. For
        /// example, with the axis along z through the origin, vertices (1,0,2) and (3,0,2) give
        /// equal axial parameters, so bPerp is true, and radial distances 1 and 3, so bParallel is
        /// false.
        /// </summary>
        static public void my_check_edge_vertices_on_axis(
            IwVector3d rBasePt, IwVector3d rAxis,
            IwEdge pEdge, bool bEdgeIsLine, double dEps, 
            out bool bStartOn, out bool bEndOn, out bool bParallel, out bool bPerp)
        {

            IwVertex pStartVtx = pEdge.StartVertex;
            IwVertex pEndVtx = pEdge.GetOtherVertex(pStartVtx);
            IwVector3d sStart = pStartVtx.Point;
            IwVector3d sEnd = pEndVtx.Point;
            double dStartDist, dEndDist;
            IwGeometryUtilities.LinePointDistance(rBasePt, rAxis, sStart, out dStartDist);
            IwGeometryUtilities.LinePointDistance(rBasePt, rAxis, sEnd, out dEndDist);
            bStartOn = false;
            bEndOn = false;
            bParallel = false;
            bPerp = false;
            if (dStartDist < dEps)
            {
                bStartOn = true;
            }
            if (dEndDist < dEps)
            {
                bEndOn = true;
            }
            if (bEdgeIsLine == true)
            {
                // Equal radial distances at both ends mean a line edge runs parallel to the axis.
                if (Math.Abs(dStartDist - dEndDist) < dEps)
                    bParallel = true;
                double dStart, dEnd;
                IwGeometryUtilities.LineClosestPoint(rBasePt, rAxis, sStart, out dStart);
                IwGeometryUtilities.LineClosestPoint(rBasePt, rAxis, sEnd, out dEnd);
                // Equal axial parameters at both ends mean a line edge lies in a plane
                // perpendicular to the axis.
                if (Math.Abs(dStart - dEnd) < dEps)
                    bPerp = true;
            }
        }

        /// <summary>
        /// Decides whether the whole edge lies on the axis. Both vertices must be within dEps of
        /// it. A line edge then qualifies at once. A curved edge qualifies only if its intersection
        /// with the axis line is a single overlapping range that covers the vertices' axial span.
        /// </summary>
        static public void my_check_edge_on_axis(
            IwVector3d rBasePt, IwVector3d rAxis,
            IwEdge pEdge, bool bEdgeIsLine, double dEps, out bool bOnEdge)
        {
            bOnEdge = false;
            IwCurve pCurve = pEdge.Curve;
            bool bStOn, bEnOn, bPara, bPerp;
            my_check_edge_vertices_on_axis(
                rBasePt, rAxis, pEdge, bEdgeIsLine, dEps,
                out bStOn, out bEnOn, out bPara, out bPerp);
            if (bStOn == false || bEnOn == false)
            {
                bOnEdge = false;
                return;
            }
            if (bEdgeIsLine == true)
            {
                if (bStOn == true && bEnOn == true)
                {
                    bOnEdge = true;
                    return;
                }
                else
                {
                    bOnEdge = false;
                    return;
                }
            }
            // The axial parameters of the two vertices are ordered so that [dStart, dEnd] is a
            // valid interval on the axis line for the intersection.
            IwVertex pStartVtx = pEdge.Vertex;
            IwVertex pEndVtx = pEdge.GetOtherVertex(pStartVtx);
            IwVector3d sStart = pStartVtx.Point;
            IwVector3d sEnd = pEndVtx.Point;
            double dStart, dEnd;
            IwGeometryUtilities.LineClosestPoint(rBasePt, rAxis, sStart, out dStart);
            IwGeometryUtilities.LineClosestPoint(rBasePt, rAxis, sEnd, out dEnd);
            if (dEnd < dStart)
            {
                IwMath.Swap(ref dEnd, ref dStart);
            }
            IwLine pLine = new IwLine(rBasePt, rAxis, 3);
            // The solution array comes from a shared pool. The finally block returns it on every
            // exit path, including the early returns.
            IwSolutionArray raSols = IwSolutionArray.RecycleSolution();
            try
            {
                IwExtent1d rIval = pEdge.Interval;
                pCurve.GlobalCurveIntersect(rIval, pLine, new IwExtent1d(dStart, dEnd), dEps, raSols);
                int nSols = raSols.Size;
                // Zero solutions, several separate pieces, or an isolated touch point
                // (SingleValue) all mean the curve only meets the axis rather than lying along it.
                if (nSols == 0)
                {
                    bOnEdge = false;
                    return;
                }
                if (nSols > 1)
                {
                    bOnEdge = false;
                    return;
                }
                // Reached only when nSols is 1, so this reads the one solution held.
                IwSolution rSol = raSols[0];
                if (rSol.m_eSolutionType == IwSolutionType.SingleValue)
                {
                    bOnEdge = false;
                    return;
                }
                IwSolution rSol0 = raSols[0];
                IwAssert.IsTrue(rSol0.m_eSolutionType == IwSolutionType.RangeOfValues);
                double dTermStart, dTermEnd;
                // Index 1 reads the parameter on the axis line, the second curve in the
                // intersection. The overlap must cover [dStart, dEnd] within dEps. For example,
                // with dStart 2, dEnd 5 and dEps 0.01, an overlap from 2.005 to 4.995 passes, but
                // one starting at 2.1 does not, and the method returns with bOnEdge still false.
                dTermStart = raSols[0].m_vStart[1];
                dTermEnd = raSols[0].m_vEnd[1];
                if (dTermStart > dStart + dEps || dTermEnd < dEnd - dEps)
                {
                    IwAssert.Fails();
                    IwAssert.Fails();
                    return;
                }
                bOnEdge = true;
                return;
            }
            finally
            {
                IwSolutionArray.RecycleSolution(raSols);
            }
        }

        #region IwSweepGeometryCreation overrides
        /// <summary>
        /// Turns a vertex into the arc it traces. The vertex is projected onto the axis to get the
        /// arc center sBasePt. For example, center at the origin, axis z and point (3,0,4) give
        /// height 4, base (0,0,4) and arm (3,0,0), so the result is a radius-3 arc from 0 to
        /// m_dAngle degrees. A vertex within m_dEps of the axis yields a null curve.
        /// </summary>
        public override void VertexSweepHigher(IwVertex pOriginalVertex, out IwCurve rpNewCurve, out double rdNewEdgeTolerance)
        {
            rpNewCurve = null;
            rdNewEdgeTolerance = 0.0;

            IwVector3d sPt = new IwVector3d(pOriginalVertex.Point);
            double dVertTol = pOriginalVertex.Tolerance;
            double dHeight = m_sAxis.Dot(sPt - m_sCenter);
            IwVector3d sBasePt = new IwVector3d(m_sCenter + dHeight * m_sAxis);
            IwVector3d sArm1 = new IwVector3d(sPt - sBasePt);
            double dLen1 = sArm1.Length();
            if (dLen1 < m_dEps)
            {
                rpNewCurve = null;
                return;
            }
            sArm1.Unitize();
            // Second in-plane direction, built from the arm and the axis with the vector *
            // operator. If it is too short to unitize, no curve is made.
            IwVector3d sArm2 = new IwVector3d(sArm1 * m_sAxis);
            double dLen2 = sArm2.Length();
            if (dLen2 < m_dEps)
            {
                rpNewCurve = null;
                return;
            }
            sArm2.Unitize();
            IwVector3d sNWhat = new IwVector3d(sArm1 * sArm2);
            // Flips sArm2 when the product of the two arms points against the axis. This keeps the
            // arc's orientation consistent with the direction of m_sAxis.
            if (sNWhat.Dot(m_sAxis) < 0.0)
                sArm2 = -sArm2;

            double dPt2BasePt = (sBasePt - sPt).Length();
            IwAxis2Placement sP2 = new IwAxis2Placement(false);
            sP2.SetCanonical(sBasePt, sArm1, sArm2);
            IwNurbCircleParam eParam = IwNurbCircleParam.Quadric;
            IwBSplineCurve pCurve;
            IwBSplineCurve.CreateCircleSegment(3, sP2, dPt2BasePt, 0.0, m_dAngle, eParam, 
                out pCurve, null);
            IwAssert.NotNull(pCurve);
            rpNewCurve = pCurve;
            // The arc inherits the vertex tolerance as its edge tolerance.
            rdNewEdgeTolerance = dVertTol;
        }

        /// <summary>
        /// Gives where a vertex lands after the sweep. For a closed sweep (one repeat reaching 360
        /// degrees) the point is the original. Otherwise it is rotated by m_dAngle about the axis.
        /// A rotated point still within the vertex tolerance of the original triggers an assertion.
        /// </summary>
        public override void VertexSweepSame(IwVertex pOriginalVertex, out IwVector3d rPoint, out double rdNewPointTolerance)
        {
            rdNewPointTolerance = 0.0;
            bool bClosed;
            IsSweepClosed(1, out bClosed);
            rdNewPointTolerance = pOriginalVertex.Tolerance;
            if (bClosed == true)
            {
                rPoint = pOriginalVertex.Point;
                return;
            }
            IwVector3d sStartPt = new IwVector3d(pOriginalVertex.Point);
            IwVector3d sNewPt = new IwVector3d(sStartPt);
            IwAxis2Placement sRot = new IwAxis2Placement(false);
            sRot.RotateAboutAxisAtPointDegrees(m_dAngle, m_sCenter, m_sAxis);
            sRot.TransformPoint(sNewPt, out sNewPt);
            rPoint = sNewPt;
            if ((rPoint - pOriginalVertex.Point).Length() < pOriginalVertex.Tolerance)
            {
                IwAssert.Fails();
            }
        }

        /// <summary>
        /// Converts the curve to NURBS and revolves it by dAngle about rBasePt/rAxis. The start
        /// trim curve is always reported as running in the U direction.
        /// </summary>
        public static void my_create_rot_surf(IwCurve pCurve, IwVector3d rBasePt, IwVector3d rAxis, double dAngle,
            double dEps, IwRotationalSweepGeometry pGeomCreator,IwVertex pStartVtx, IwVertex pEndVtx,
            out IwBSplineSurface pNewSurf, out IwSrfParamType eStartTrimCurveParam)
        {
            IwBSplineCurve pGeom = pCurve.GetNURBS(true);
            IwAssert.NotNull(pGeom);
            pNewSurf = null;
            IwBSplineSurface.CreateSurfOfRevolution(pGeom, rBasePt, rAxis, dAngle, out pNewSurf, false);
            eStartTrimCurveParam = IwSrfParamType.UDirection;
        }

        // this version modifies the face normal if it sweeps to a line
        public override void EdgeSweepHigher(IwEdge pOriginalEdge, out IwSurface rpNewSurface, out double rdNewFaceTolerance, out IwCurve rpStartCurve, 
            out double rdStartCurveTolerance, out IwCurve rpStartVertexCurve, out double rdNewSVEdgeTolerance, out IwCurve rpEndVertexCurve, 
            out double rdNewEVEdgeTolerance, out IwCurve rpNewEdgeCurve, out double rdNewEdgeTolerance, IwTArray<IwCurve> r3DTrimmingCurves, 
            IwTArray<IwCurve> rUVTrimmingCurves, IwTArray<IwOrientationType> rOrients, IwVector3d rsSurfNormalStVtx)
        {
            // All outputs and the three caller-supplied trim arrays are reset first. That way
            // every early return leaves them empty or null.
            rpNewSurface = null;
            rdNewFaceTolerance = 0.0;
            rdStartCurveTolerance = 0.0;
            rdNewSVEdgeTolerance = 0.0;
            rdNewEVEdgeTolerance = 0.0;
            rdNewEdgeTolerance = 0.0;
            rpStartCurve = null;
            rpNewEdgeCurve = null;
            rpStartVertexCurve = null;
            rpEndVertexCurve = null;
            r3DTrimmingCurves.ReSet();
            rUVTrimmingCurves.ReSet();
            rOrients.ReSet();

            IwAssert.NotNull(pOriginalEdge);
            IwCurve pCurve = pOriginalEdge.Curve;
            IwExtent1d rIV = pOriginalEdge.Interval;
            double dEdgeTol = pOriginalEdge.Brep.Tolerance;
            // Edge classification uses the looser of the sweep tolerance and the B-rep tolerance.
            double dEps = Math.Max(m_dEps, dEdgeTol);

            bool bIsLine;
            my_check_edge_curve_line(pCurve, rIV, dEps, out bIsLine);

            bool bOnEdge;
            my_check_edge_on_axis(m_sCenter, m_sAxis, pOriginalEdge, bIsLine, dEps, out bOnEdge);
            // An edge lying on the axis sweeps to nothing, so no surface is produced.
            if (bOnEdge == true)
            {
                rpNewSurface = null;
                return;
            }
            IwVertex pVertex0 = pOriginalEdge.StartVertex;
            IwVertex pVertex1 = pOriginalEdge.GetOtherVertex(pVertex0);
            IwVector3d sPt0 = pVertex0.Point;
            IwVector3d sPt1 = pVertex1.Point;
            double dTol0 = pVertex0.Tolerance;
            double dTol1 = pVertex1.Tolerance;
            double dEdgeTol2 = pOriginalEdge.Tolerance;
            IwCurve pCurve2;
            // The sweep works on a copy trimmed to the edge interval rather than on the edge's own
            // curve.
            pCurve.Copy(out pCurve2);
            pCurve2.Trim(ref rIV);

            bool bStOnAx, bEnOnAx, bPara, bPerp;
            my_check_edge_vertices_on_axis(
                m_sCenter, m_sAxis, pOriginalEdge, bIsLine, dEps,
                out bStOnAx, out bEnOnAx, out bPara, out bPerp);
            IwBSplineSurface pNwSrf;
            IwBSplineSurface pNwSrf2 = null;
            IwSrfParamType eCurveParam = IwSrfParamType.UDirection;
            bool bCrossingCase = false;
            // A line edge in a plane perpendicular to the axis sweeps to a planar disc or annulus.
            // Here the face surface is a bilinear plane and the revolution surface pNwSrf2 is kept
            // only for trim curves and normal direction.
            if (bIsLine && bPerp)
            {
                my_create_rot_surf(pCurve2, m_sCenter, m_sAxis, m_dAngle,
                    m_dEps, this, pVertex0, pVertex1, out pNwSrf2, out eCurveParam);
                // much simpler in this case
                double dDist0, dDist1;
                IwGeometryUtilities.LinePointDistance(m_sCenter, m_sAxis, sPt0, out dDist0);
                IwGeometryUtilities.LinePointDistance(m_sCenter, m_sAxis, sPt1, out dDist1);
                double dA0, dA1;
                IwGeometryUtilities.LineClosestPoint(m_sCenter, m_sAxis, sPt0, out dA0);
                IwGeometryUtilities.LineClosestPoint(m_sCenter, m_sAxis, sPt1, out dA1);
                IwVector3d sAxPt0 = m_sCenter + m_sAxis * dA0;
                IwVector3d sAxPt1 = m_sCenter + m_sAxis * dA1;
                if ((sAxPt0 - sAxPt1).Length() > m_dEps)
                {
                    IwAssert.Fails();
                }
                // The plane is centered at the axis point between the two vertices' projections.
                // It spans 1.1 times the farther vertex's radial vector in each direction. For
                // example, vertices at radii 1 and 2 give a square of half-width 2.2 about sCen.
                IwVector3d sCen = 0.5 * (sAxPt0 + sAxPt1);
                IwVector3d sN0_1 = new IwVector3d();
                if (dDist0 < dDist1)
                {
                    sN0_1 = sPt1 - sAxPt1;
                }
                else
                {
                    sN0_1 = sPt0 - sAxPt0;
                }
                IwVector3d sN2 = new IwVector3d(m_sAxis);
                sN2.Unitize();
                // sN3 is the second in-plane direction, from the unit axis and the radial vector
                // via the * operator. Its length matches the radial vector's length, so the patch
                // is square.
                IwVector3d sN3 = sN2 * sN0_1;
                sN0_1 = 1.1 * sN0_1;   // expand a bit
                sN3 = 1.1 * sN3;
                IwVector3d sP0 = new IwVector3d(sCen - sN0_1 - sN3);
                IwVector3d sP1 = new IwVector3d(sCen + sN0_1 - sN3);
                IwVector3d sP2 = new IwVector3d(sCen - sN0_1 + sN3);
                IwVector3d sP3 = new IwVector3d(sCen + sN0_1 + sN3);
                IwBSplineSurface.CreateBilinearSurface(sP0, sP2, sP1, sP3, out pNwSrf);
                IwAssert.NotNull(pNwSrf);
                IwAssert.NotNull(pNwSrf2);
                bCrossingCase = true;
            }
            else
            {
                my_create_rot_surf(pCurve2, m_sCenter, m_sAxis, m_dAngle,
                m_dEps, this, pVertex0, pVertex1, out pNwSrf, out eCurveParam);
            }
            if (pNwSrf == null)
            {
                rpNewSurface = null;
                return;
            }
            // compute face normal and check for reversal
            IwExtent2d rPrms = pNwSrf.NaturalUVDomain;
            IwVector2d rS = rPrms.Min;
            try
            {
                pNwSrf.EvaluateNormal(rS, true, true, out rsSurfNormalStVtx);
            }
            catch
            {
                IwAssert.Throw(IwThrowExceptions.ComputationError);
            }
            bool bFaceSide = false;
            // In the plane case, the plane normal is compared with the revolution surface's
            // normal. A dot product below -0.8 or above 0.8 is expected. A negative one means the
            // plane faces the other way, so bFaceSide later reverses the trim loop.
            if (pNwSrf2 != null)
            {
                IwVector3d sSide;
                sSide = new IwVector3d();
                IwExtent2d rPrms2 = pNwSrf2.NaturalUVDomain;
                IwVector2d rS2 = rPrms2.Min;
                pNwSrf2.EvaluateNormal(rS2, true, true, out sSide);
                double dDot = rsSurfNormalStVtx.Dot(sSide);
                if (Math.Abs(dDot) < .8)
                {
                    IwAssert.Fails();
                }
                if (dDot < 0.0)
                {
                    bFaceSide = true;
                }
            }
            if (m_bMakeAnalytics == true)
            {
                // add analytics
                IwSurface pSurf;
                // The analytic copy replaces pNwSrf. It is then read through an `as` cast to
                // IwBSplineSurface.
                pNwSrf.CopyAndAddAnalytics(out pSurf);
                pNwSrf = pSurf as IwBSplineSurface;

            }
            IwTArray<IwCurve> r3DTrimCurves = new IwTArray<IwCurve>();
            IwTArray<IwCurve> rUVTrimCurves = new IwTArray<IwCurve>();
            IwTArray<IwOrientationType> rOr = new IwTArray<IwOrientationType>();
            // Trim curves always come from the revolution surface. UV curves are passed on only
            // when that surface is also the face surface, since in the plane case they belong to
            // the other surface's parameter space.
            IwBSplineSurface pUseSrf = pNwSrf2 == null ? pNwSrf : pNwSrf2;
            pUseSrf.CreateNaturalTrimCurves(
                pUseSrf.NaturalUVDomain, eCurveParam, false,
                r3DTrimCurves, rUVTrimCurves, rOr);
            // must figure which trim curve is closest to the start
            IwCurve pC = r3DTrimCurves[0];
            IwVector3d sCC0 = new IwVector3d(), sCC1 = new IwVector3d();
            pC.EvaluatePoint(pC.NaturalInterval.Min, out sCC0);
            pC.EvaluatePoint(pC.NaturalInterval.Max, out sCC1);
            bool bStrtRv = false;
            double dD0 = (sCC0 - sPt0).Length();
            double dD1 = (sCC0 - sPt1).Length();
            double dD2 = (sCC1 - sPt0).Length();
            double dD3 = (sCC1 - sPt1).Length();
            if (dD1 < dD0)
            {
                bStrtRv = true;
                if (dD1 > dEps)
                {
                    IwAssert.Fails();
                }
                if (dD2 > dEps)
                {
                    IwAssert.Fails();
                }

            }
            else
            {
                if (dD3 > dEps)
                {
                    IwAssert.Fails();
                }
                if (dD0 > dEps)
                {
                    IwAssert.Fails();
                }
            }

            // Reversing the face means flipping all four orientations and swapping trim curves 1
            // and 3. This reverses the loop direction while keeping curve 0 as the start edge and
            // curve 2 as the swept copy.
            if (bFaceSide == true)
            {
                bStrtRv = (bStrtRv == false);
                rOr.SetAt(0, IwMath.ReverseOrientation(rOr[0]));
                rOr.SetAt(1, IwMath.ReverseOrientation(rOr[1]));
                rOr.SetAt(2, IwMath.ReverseOrientation(rOr[2]));
                rOr.SetAt(3, IwMath.ReverseOrientation(rOr[3]));
                IwCurve pCrvTmp = r3DTrimCurves[1];
                r3DTrimCurves.SetAt(1,r3DTrimCurves[3]);
                r3DTrimCurves.SetAt(3, pCrvTmp);
                IwOrientationType eOrTmp = rOr[1];
                rOr.SetAt(1,rOr[3]);
                rOr.SetAt(3, eOrTmp);
                if (pNwSrf2 == null)
                {
                    IwCurve pTmp = rUVTrimCurves[1];
                    rUVTrimCurves.SetAt(1,rUVTrimCurves[3]);
                    rUVTrimCurves.SetAt(3, pTmp);
                }
            }
            bool bCleanupDegenCurves = false;
            // Trim curve 0 is the start curve and takes the original edge's tolerance.
            r3DTrimmingCurves.Add(r3DTrimCurves[0]);
            rOrients.Add(rOr[0]);
            if (pNwSrf2 == null)
            {
                rUVTrimmingCurves.Add(rUVTrimCurves[0]);
            }
            {
                rpStartCurve = r3DTrimmingCurves[0];
                rdStartCurveTolerance = dEdgeTol2;
            }
            IwCurve pC1 = r3DTrimCurves[1];
            IwCurve pU1 = rUVTrimCurves[1];
            // A vertex curve that collapses to a point, as when its vertex is on the axis, is
            // disposed and left out of the outputs instead of being passed on.
            if (pC1.IsDegenerate(rdStartCurveTolerance))
            {
                bCleanupDegenCurves = true;
                pC1.Dispose();
                pU1.Dispose();
                pC1 = null;
                pU1 = null;
                r3DTrimCurves[1] = null;
                rUVTrimCurves[1] = null;
            }
            else
            {
                r3DTrimmingCurves.Add(pC1);
                rOrients.Add(rOr[1]);
                if (pNwSrf2 == null)
                {
                    rUVTrimmingCurves.Add(pU1);
                }
            }
            // Curve 1 is the arc of whichever vertex the start curve begins at: the end vertex
            // when it runs reversed, otherwise the start vertex.
            if (bStrtRv == true)
            {
                {
                    rdNewEVEdgeTolerance = dTol1;
                    rpEndVertexCurve = pC1;
                }
            }
            else
            {
                {
                    rdNewSVEdgeTolerance = dTol0;
                    rpStartVertexCurve = pC1;
                }
            }
            r3DTrimmingCurves.Add(r3DTrimCurves[2]);
            rOrients.Add(rOr[2]);
            if (pNwSrf2 == null)
            {
                rUVTrimmingCurves.Add(rUVTrimCurves[2]);
            }
            {
                rdNewEdgeTolerance = dEdgeTol2;
                    // For a full 360 degree sweep, curve 2 coincides with the start curve, so no
                    // separate new edge curve is reported.
                    if (m_dAngle != 360.0)
                    {
                        rpNewEdgeCurve = r3DTrimCurves[2];
                    }
                    else
                    {
                        rpNewEdgeCurve = null;
                    }

                }
            IwCurve pC2, pU2;
            pC2 = r3DTrimCurves[3];
            pU2 = rUVTrimCurves[3];
            // Curve 3 gets the same degenerate check as curve 1.
            if (pC2.IsDegenerate(rdStartCurveTolerance))
            {
                bCleanupDegenCurves = true;
                pC2.Dispose();
                pU2.Dispose();
                pC2 = null;
                pU2 = null;
                r3DTrimCurves[3] = null;
                rUVTrimCurves[3] = null;
            }
            else
            {
                r3DTrimmingCurves.Add(pC2);
                rOrients.Add(rOr[3]);
                if (pNwSrf2 == null)
                {
                    rUVTrimmingCurves.Add(pU2);
                }
            }
            // A closed edge has a single vertex already covered by curve 1, so curve 3 is assigned
            // only for open edges. It goes to the vertex opposite the one curve 1 took.
            if (pOriginalEdge.IsClosed() == false)
            {
                if (bStrtRv == false)
                {
                    {
                        rdNewEVEdgeTolerance = dTol1;
                        rpEndVertexCurve = pC2;
                    }
                }
                else
                {
                    {
                        rdNewSVEdgeTolerance = dTol0;
                        rpStartVertexCurve = pC2;
                    }
                }
            }

            // In the full-revolution plane case with a collapsed vertex curve, the start curve is
            // dropped. The remaining entry adjacent to the missing vertex curve is also removed:
            // either the new front entry or the last one. The new edge curve is cleared in both
            // branches.
            if (bCleanupDegenCurves == true && bCrossingCase == true && m_dAngle > 359.999999)
            {
                rpStartCurve = null;
                r3DTrimmingCurves.RemoveAt(0);
                if (pNwSrf2 == null)
                    rUVTrimmingCurves.RemoveAt(0);
                rOrients.RemoveAt(0);
                if ((rpStartVertexCurve == null && bStrtRv == false) ||
                    (rpEndVertexCurve == null && bStrtRv == true))
                {
                    r3DTrimmingCurves.RemoveAt(0);
                    if (pNwSrf2 == null)
                        rUVTrimmingCurves.RemoveAt(0);
                    rOrients.RemoveAt(0);
                    rpNewEdgeCurve = null;
                }
                else
                {
                    r3DTrimmingCurves.RemoveLast();
                    if (pNwSrf2 == null)
                        rUVTrimmingCurves.RemoveLast();
                    rOrients.RemoveLast();
                    rpNewEdgeCurve = null;
                }
            }
            rpNewSurface = pNwSrf;
        }

        /// <summary>
        /// Returns the edge's copy at the end of the sweep, trimmed to the edge interval. It is
        /// unrotated when the edge lies on the axis or the sweep is a full turn, and then carries
        /// the looser tolerance. Otherwise it is rotated by m_dAngle and keeps the edge tolerance.
        /// </summary>
        public override void EdgeSweepSame(IwEdge pOriginalEdge, 
            out IwCurve rpNewCurve, out double rdNewEdgeTolerance)
        {

            IwCurve pCurve = pOriginalEdge.Curve;
            IwExtent1d rIV = pOriginalEdge.Interval;
            double dEdgeTol = pOriginalEdge.Tolerance;
            double dOrigTol = pOriginalEdge.Brep.Tolerance;
            double dMaxTol = Math.Max(m_dEps, dOrigTol);
            bool bIsLine;
            my_check_edge_curve_line(pCurve, rIV, dMaxTol, out bIsLine);
            bool bOnEdge;
            my_check_edge_on_axis(
            m_sCenter, m_sAxis, pOriginalEdge, bIsLine,
            Math.Max(m_dEps, dEdgeTol), out bOnEdge);
            IwCurve pTempCurve;
            pCurve.Copy(out pTempCurve);
            IwExtent1d rIV2 = pOriginalEdge.Interval;
            pTempCurve.Trim(ref rIV2);
            if (bOnEdge == true)
            {
                rpNewCurve = pTempCurve;
                rdNewEdgeTolerance = Math.Max(m_dEps, dEdgeTol);
                return;
            }
            if (m_dAngle == 360.0)
            {
                rpNewCurve = pTempCurve;
                rdNewEdgeTolerance = Math.Max(m_dEps, dEdgeTol);
                return;
            }
            IwAxis2Placement sResult = new IwAxis2Placement(false);
            sResult.RotateAboutAxisAtPointDegrees(m_dAngle, m_sCenter, m_sAxis);
            pTempCurve.Transform(sResult);
            rpNewCurve = pTempCurve;
            rdNewEdgeTolerance = dEdgeTol;
        }

        public override void FaceSweepSame(IwFace pOriginalFace, out IwSurface rpNewSurface, out double rdNewFaceTolerance)
        {
            rpNewSurface = null;
            rdNewFaceTolerance = 0.0;
            // For a full revolution (within 1e-12 of 360) no end-cap surface is returned.
            // Otherwise the face surface is copied with analytics and rotated by m_dAngle.
            if (Math.Abs(m_dAngle - 360.0) < 1e-12)
                return;
            double dFaceTol = pOriginalFace.Tolerance;


            IwSurface pNwSrf;
            pOriginalFace.Surface.CopyAndAddAnalytics(out pNwSrf);
            IwAssert.NotNull(pNwSrf);
            IwAxis2Placement sResult = new IwAxis2Placement(false);
            sResult.RotateAboutAxisAtPointDegrees(m_dAngle, m_sCenter, m_sAxis);
            pNwSrf.Transform(sResult, null);
            rpNewSurface = pNwSrf;
            rdNewFaceTolerance = dFaceTol;
        }

        /// <summary>
        /// Tests whether nRepeats sweeps of m_dAngle make exactly one full turn, within 1e-12. For
        /// example, 1 repeat of 360 or 2 repeats of 180 give true. Exceeding 360 by more than the
        /// margin, such as 3 repeats of 180 (540), asserts.
        /// </summary>
        public override void IsSweepClosed(int nRepeats, out bool bRet)
        {
            // The repeat count is converted to double so the product with m_dAngle is taken in
            // floating point.
            double dAngle = nRepeats;
            bRet = false;
            if (359.999999999999 < dAngle * m_dAngle)
            {
                if (dAngle * m_dAngle < 360.000000000001)
                {
                    bRet = true;
                }
            }
            if (dAngle * m_dAngle > 360.000000000001)
            {
                IwAssert.Fails();
            }
        }

        #endregion
    }
}
