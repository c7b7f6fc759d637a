using System;
using System.Linq;
using System.Drawing;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;

namespace Teltazo.SolidsSharp.Fillet
{
    public abstract partial class IwFilletSolver : IwAObject
    {
        /// <summary>
        /// Builds the blend along the edge: gathers seed intersection points of the two offset
        /// faces, tries an exact plane, cylinder, torus or cone shape when both faces are flat, and
        /// otherwise traces the offset intersection, splitting and reversing the result as needed.
        /// </summary>
        public virtual void CalcFilletGeom()
        {
            SetExtensionFlags();
            IwEdge iwEdge = GetEdgeuse(0).Edge;
            IwAssert.NotNull(iwEdge);
            IwCurve curve = iwEdge.Curve;
            IwAssert.NotNull(curve);
            IwExtent1d iwExtent1d = iwEdge.Interval;
            IwVector3d[] array = new IwVector3d[2];
            IwVector3d[] array2 = new IwVector3d[2];
            curve.Evaluate(iwExtent1d.Min, 1, true, array);
            curve.Evaluate(iwExtent1d.Max, 1, true, array2);
            IwOffsetSurface surface = GetSurface(0);
            IwOffsetSurface surface2 = GetSurface(1);
            IwSurface baseSurface = surface.BaseSurface;
            IwAssert.NotNull(baseSurface);
            IwSurface baseSurface2 = surface2.BaseSurface;
            IwAssert.NotNull(baseSurface2);
            IwFilletGeom iwFilletGeom = m_vFilletGeoms[0];
            bool splitFlag = iwFilletGeom.GetSplitFlag();
            IwTsectPnt iwTsectPnt = new IwTsectPnt();
            IwTArray<IwTsectPnt> iwTArray = new IwTArray<IwTsectPnt>(64);
            IwTArray<IwTsectPnt> iwTArray2 = new IwTArray<IwTsectPnt>(50);
            bool flag = true;
            for (int i = 0; i <= 1; i++)
            {
                IwEdgeuse edgeuse = GetEdgeuse(i);
                IwAssert.NotNull(edgeuse);
                iwTArray.ReSet();
                IwCurve iwCurve = edgeuse.UVTrimCurve;
                if (iwCurve == null)
                {
                    edgeuse.CreateUVTrimCurve(out var tolerance, out iwCurve);
                    IwAssert.NotNull(iwCurve);
                    edgeuse.SetUVTrimCurve(iwCurve, tolerance);
                }
                // A closed trim curve cannot order points by parameter. On the first edgeuse the
                // second edgeuse is tried instead; on the second, the points are appended in
                // gathered order without sorting.
                if (iwCurve.IsClosed(iwExtent1d))
                {
                    if (i == 0)
                    {
                        continue;
                    }
                    flag = false;
                }
                IwTArray<IwTsectPnt> iwTArray3 = new IwTArray<IwTsectPnt>();
                double num = iwExtent1d.Evaluate(0.5);
                bool flag2 = false;
                // For a split, the middle G1 knot is used as the split parameter. With no knots,
                // the interval midpoint is added for this pass only and removed again after the
                // loop, so m_vG1Knots is left as it was.
                if (splitFlag)
                {
                    int size = m_vG1Knots.Size;
                    if (size > 0)
                    {
                        num = m_vG1Knots[size / 2];
                        flag2 = true;
                    }
                    else
                    {
                        m_vG1Knots.Add(num);
                    }
                }
                for (int j = 0; j < m_vG1Knots.Size; j++)
                {
                    double num2 = m_vG1Knots[j];
                    IwVector3d[] array3 = new IwVector3d[2];
                    curve.Evaluate(num2, 1, true, array3);
                    IwVector3d origin = default(IwVector3d);
                    IwVector3d xAxis = default(IwVector3d);
                    IwVector3d yAxis = default(IwVector3d);
                    IwVector2d vStart = default(IwVector2d);
                    IwVector3d zAxis = default(IwVector3d);
                    GetEdgeuse(0).EvaluateBinormal(num2, useCrvEval: false, out origin, out xAxis, out yAxis, out zAxis, out vStart);
                    double num3 = Math.Abs(GetSurface(1).OffsetDistance);
                    // The start point is stepped half the offset distance along the binormal,
                    // staying inside the first face, so the seed search begins between the two
                    // offset surfaces.
                    xAxis = xAxis * num3 * 0.5;
                    IwVector2d vec4 = default(IwVector2d);
                    baseSurface.DropVector(vStart, bUFromLeft: true, bVFromLeft: true, xAxis, out vec4);
                    vStart += vec4;
                    surface.EvaluatePoint(vStart, out origin);
                    IwTsectPnt iwTsectPnt2 = new IwTsectPnt();
                    try
                    {
                        my_find_fillet_tsect_pnt(this, baseSurface, baseSurface2, origin, yAxis, iwTsectPnt2);
                        iwTArray3.Add(iwTsectPnt2);
                        iwTArray2.Add(iwTsectPnt2);
                    }
                    catch
                    {
                        IwAssert.Fails();
                    }
                    // The intersection point at the split parameter is kept for later use as the
                    // shared start vertex of the second fillet piece.
                    if (splitFlag && Math.Abs(num2 - num) < 1E-12)
                    {
                        iwTsectPnt = iwTsectPnt2;
                    }
                }
                if (splitFlag && !flag2)
                {
                    m_vG1Knots.RemoveLast();
                }
                for (int k = 0; k < 2; k++)
                {
                    IwFilletEdge rail = iwFilletGeom.GetRail(k);
                    IwAssert.NotNull(rail);
                    IwTArray<IwEdgeuse> iwTArray4 = new IwTArray<IwEdgeuse>();
                    rail.GetEdgeuses(iwTArray4);
                    if (iwTArray4.Size != 2)
                    {
                        IwAssert.Fails();
                    }
                    for (int l = 0; l < 2; l++)
                    {
                        IwEdgeuse iwEdgeuse = iwTArray4[l];
                        IwFilletVertexuse iwFilletVertexuse = (IwFilletVertexuse)iwEdgeuse.Vertexuse;
                        IwFilletVertex iwFilletVertex = (IwFilletVertex)iwFilletVertexuse.Vertex;
                        // Mate vertices and vertices where a rail meets an extended edgeuse have
                        // no own intersection point to seed tracing.
                        if (iwFilletVertex.TypeOfVertex == IwFilletVertexType.IW_FV_MATE || iwFilletVertex.TypeOfVertex == IwFilletVertexType.IW_FV_RAIL_X_EXTENDED_EDGEUSE)
                        {
                            continue;
                        }
                        IwTsectPnt intersectionPoint = iwFilletVertexuse.IntersectionPoint;
                        // Forward edgeuses start the rail, so their end point goes at the front;
                        // reversed ones go at the back, keeping seeds in edge order.
                        if (iwEdgeuse.Orientation == IwOrientationType.SameOrientation)
                        {
                            iwTArray3.InsertAt(0, intersectionPoint);
                        }
                        else
                        {
                            iwTArray3.Add(intersectionPoint);
                        }
                        for (int m = 0; m < 2; m++)
                        {
                            // Only the UV points of the rail end points are rounded to remove tiny
                            // floating-point noise before they are used as seeds.
                            intersectionPoint.m_vUVCurvePV[m, 0].x = IwMath.CleanUpNoise(intersectionPoint.m_vUVCurvePV[m, 0].x);
                            intersectionPoint.m_vUVCurvePV[m, 0].y = IwMath.CleanUpNoise(intersectionPoint.m_vUVCurvePV[m, 0].y);
                        }
                    }
                }
                if (flag)
                {
                    // The added 1.0 keeps the tolerance above zero when both interval ends are
                    // zero.
                    double num4 = Math.Abs(iwExtent1d.Min) + Math.Abs(iwExtent1d.Max) + 1.0;
                    IwTArray<double> iwTArray5 = new IwTArray<double>();
                    for (int n = 0; n < iwTArray3.Size; n++)
                    {
                        IwTsectPnt iwTsectPnt3 = iwTArray3[n];
                        IwVector2d vStart2 = iwTsectPnt3.m_vUVCurvePV[i, 0];
                        IwVector3d iwVector3d = new IwVector3d(vStart2);
                        // A coordinate of -1.7976931348623158e+307 marks an unset UV point; such
                        // points are skipped rather than projected onto the trim curve.
                        if (vStart2.x != -1.7976931348623158e+307 && vStart2.y != -1.7976931348623158e+307)
                        {
                            IwSolutionArray iwSolutionArray = new IwSolutionArray(8);
                            iwCurve.GlobalPointSolve(iwExtent1d, IwSolverOperationType.Minimize, iwVector3d, m_dApproximationTol, null, null, IwSolutionRequestedType.Single, iwSolutionArray);
                            if (iwSolutionArray.Size != 1)
                            {
                                IwAssert.Fails();
                            }
                            IwSolution iwSolution = iwSolutionArray[0];
                            double num5 = iwSolution.m_vStart[0];
                            // A solve that lands on the interval boundary is pushed past it along
                            // the tangent line, so points beyond the trim curve's ends still get
                            // distinct, ordered parameters.
                            if (iwExtent1d.IsValueOnBoundary(num5))
                            {
                                IwVector3d[] array4 = new IwVector3d[2];
                                iwCurve.Evaluate(num5, 1, true, array4);
                                IwGeometryUtilities.LineClosestPoint(array4[0], array4[1], iwVector3d, out var result);
                                num5 += result;
                            }
                            int count = iwTArray5.Size;
                            bool flag3 = true;
                            int num6 = 0;
                            while (num6 < iwTArray5.Size)
                            {
                                // Parameters closer than 1e-6 times the interval scale count as
                                // duplicates. With an edge interval of [-2, 3], the scale is 2 + 3
                                // + 1 = 6, so points within 6e-6 are merged.
                                if (Math.Abs(num5 - iwTArray5[num6]) < 1E-06 * num4)
                                {
                                    flag3 = false;
                                    break;
                                }
                                // The list is kept sorted by trim-curve parameter, so the seeds
                                // reach the tracer in order along the edge.
                                if (num5 < iwTArray5[num6])
                                {
                                    count = num6;
                                    break;
                                }
                                num6++;
                            }
                            if (flag3)
                            {
                                iwTArray5.InsertAt(count, num5);
                                // The curve parameter is set to the unset marker so the tracer
                                // treats the point as a seed not yet reached; after tracing, a
                                // negative parameter on a later point means tracing stopped before
                                // it.
                                iwTsectPnt3.m_dCurveParameter = -1.7976931348623158e+307;
                                iwTArray.InsertAt(count, iwTsectPnt3);
                            }
                        }
                    }
                    // One sorted pass yielding at least two points is enough; otherwise the second
                    // edgeuse is tried.
                    if (iwTArray.Size > 1)
                    {
                        break;
                    }
                    continue;
                }
                iwTArray.Append(iwTArray3);
            }
            int size2 = iwTArray.Size;
            if (size2 == 0)
            {
                IwAssert.Fails();
            }
            // When the last two, or the first two, seeds evaluate to the same 3D point within
            // tolerance, one is dropped so the tracer is not given a zero-length step. The end
            // point is kept in place of the one before it.
            if (size2 > 2)
            {
                IwVector3d origin2 = default(IwVector3d);
                IwVector3d origin3 = default(IwVector3d);
                surface.EvaluatePoint(iwTArray[size2 - 1].m_vUVCurvePV[0, 0], out origin2);
                surface.EvaluatePoint(iwTArray[size2 - 2].m_vUVCurvePV[0, 0], out origin3);
                if ((origin2 - origin3).Length() < m_dApproximationTol)
                {
                    iwTArray[size2 - 2] = iwTArray[size2 - 1];
                    iwTArray.RemoveLast();
                    size2--;
                }
            }
            // The first point is kept and the one after it removed, so the start seed stays as it
            // was.
            if (size2 > 2)
            {
                IwVector3d origin4 = default(IwVector3d);
                IwVector3d origin5 = default(IwVector3d);
                surface.EvaluatePoint(iwTArray[0].m_vUVCurvePV[0, 0], out origin4);
                surface.EvaluatePoint(iwTArray[1].m_vUVCurvePV[0, 0], out origin5);
                if ((origin4 - origin5).Length() < m_dApproximationTol)
                {
                    iwTArray.RemoveAt(1);
                    size2--;
                }
            }
            if (CanMakeAnalyticFlag)
            {
                // An offset base surface is unwrapped once to reach the B-spline beneath; the
                // exact-shape path needs B-spline faces on both sides.
                IwBSplineSurface iwBSplineSurface = baseSurface is IwOffsetSurface iwOffsetSurface ? (IwBSplineSurface)iwOffsetSurface.BaseSurface : baseSurface as IwBSplineSurface;
                IwAssert.NotNull(iwBSplineSurface);
                IwBSplineSurface iwBSplineSurface2 = baseSurface2 is IwOffsetSurface iwOffsetSurface2 ? (IwBSplineSurface)iwOffsetSurface2.BaseSurface : baseSurface2 as IwBSplineSurface;
                IwAssert.NotNull(iwBSplineSurface2);
                if (IsPlanarSurface(iwBSplineSurface) && IsPlanarSurface(iwBSplineSurface2))
                {
                    if (m_pFSG.FilletSurfaceGeneratorType == IwFilletSurfaceGeneratorType.Circular)
                    {
                        // Each exact builder returns Success only when it fully handled the
                        // blend. Otherwise the next one is tried, and then the general tracing
                        // below.
                        if (CalcCylinderFilletGeom(iwTArray, null) == IwStatus.Success)
                        {
                            return;
                        }
                        if (CalcTorusOrConeFilletGeom(iwTArray, null) == IwStatus.Success)
                        {
                            return;
                        }
                    }
                    else if (m_pFSG.FilletSurfaceGeneratorType == IwFilletSurfaceGeneratorType.Linear)
                    {
                        if (CalcPlaneFilletGeom(iwTArray, null) == IwStatus.Success)
                        {
                            return;
                        }
                        if (CalcTorusOrConeFilletGeom(iwTArray, null) == IwStatus.Success)
                        {
                            return;
                        }
                    }
                }
            }
            IwExtent2d iwExtent2d = baseSurface.NaturalUVDomain;
            IwExtent2d iwExtent2d2 = baseSurface2.NaturalUVDomain;
            SetupOffsetExtension(baseSurface, ref iwExtent2d, SurfaceExtensionFactor);
            SetupOffsetExtension(baseSurface2, ref iwExtent2d2, SurfaceExtensionFactor);
            IwFilletIntersection iwFilletIntersection = new IwFilletIntersection(surface, iwExtent2d, surface2, iwExtent2d2, this, null);
            IwAxis2Placement axis = new IwAxis2Placement(false);
            // When extending along an arc-shaped edge, the trace is allowed to run on for five
            // times the offset distance.
            if ((m_bExtendAfter || m_bExtendBefore) && curve.IsArc(5, m_dApproximationTol, ref axis, out var _, out var _, out var _))
            {
                iwFilletIntersection.SetExtensionDistance(Math.Abs(5.0 * surface.OffsetDistance));
            }
            double tolerance2 = ApproximationTol;
            double tolerance3 = AngleTolerance;
            IwVector3d iwVector3d2 = array[1];
            iwVector3d2.Unitize();
            bool flag4 = false;
            // Tracing must not start at a tangent point. If only the last seed is tangent, the
            // seed list is reversed, the start direction becomes the negated end tangent, and
            // flag4 records that the result must be reversed back at the end.
            if (size2 > 0 && iwTArray[size2 - 1].m_ePointType == IwIntersectionPointType.IW_IP_TANGENT_POINT && iwTArray[0].m_ePointType != IwIntersectionPointType.IW_IP_TANGENT_POINT)
            {
                IwTArray<IwTsectPnt> iwTArray6 = new IwTArray<IwTsectPnt>(64);
                for (int num7 = 1; num7 <= size2; num7++)
                {
                    iwTArray6.Add(iwTArray[size2 - num7]);
                }
                iwTArray.ReSet();
                iwTArray.Append(iwTArray6);
                iwVector3d2 = -array2[1];
                flag4 = true;
            }
            // The before and after flags are swapped here and swapped back when flag4 is set,
            // because the seed list is reversed in that case.
            bool extendEnd = m_bExtendBefore;
            bool extendBefore = m_bExtendAfter;
            bool flag5 = false;
            int num8 = 10;
            int num9 = 0;
            // Each pass traces from the first seed. If a later seed was never reached, the seeds
            // before it are dropped and the trace restarts from the point where it stopped. At
            // most ten passes are allowed.
            while (!flag5)
            {
                num9++;
                if (num9 > num8)
                {
                    IwAssert.Fails();
                }
                if (flag4)
                {
                    extendEnd = m_bExtendAfter;
                    extendBefore = m_bExtendBefore;
                }
                IwBSplineCurve leftTrimCurve = null;
                IwBSplineCurve rightTrimCurve = null;
                try
                {
                    iwFilletIntersection.DoPointIntersection(iwTArray, extendEnd, extendBefore, iwVector3d2, tolerance2, tolerance3, out var curve2, out leftTrimCurve, out rightTrimCurve, out var _, out var _);
                }
                catch
                {
                    // A failed trace only sets the status when no earlier status has been
                    // recorded, so an earlier failure reason is kept.
                    if (m_eStatus == IwFilStatus.Unprocessed)
                    {
                        SetStatus(IwFilStatus.SurfTracingFailure);
                    }
                }
                flag5 = true;
                for (int num10 = 1; num10 < iwTArray.Size; num10++)
                {
                    if (iwTArray[num10].m_dCurveParameter < 0.0)
                    {
                        flag5 = false;
                        extendEnd = true;
                        iwTArray.RemoveAt(0, num10);
                        break;
                    }
                }
                if (flag5)
                {
                    break;
                }
                IwTsectPnt pTsectPnt = null;
                IwTerminalPointType terminalPointType = iwFilletIntersection.GetTerminalPointType(out pTsectPnt);
                switch (terminalPointType)
                {
                    case IwTerminalPointType.IW_TP_SURFACE_BOUNDAY_POINT:
                        iwFilletIntersection.SetSelfIntersect(bIsSelfIntersect: false);
                        if (m_bExtendAfter)
                        {
                            IwAssert.Fails();
                        }
                        extendEnd = false;
                        break;
                    // At a G1 break the blend is split: a new fillet piece starts at the break
                    // point, and its rail vertices are placed on the base surfaces at that point.
                    case IwTerminalPointType.IW_TP_G1_POINT:
                        {
                            iwFilletIntersection.SetSelfIntersect(bIsSelfIntersect: false);
                            extendEnd = false;
                            iwTArray.InsertAt(0, pTsectPnt);
                            iwVector3d2 = pTsectPnt.m_v3DCurvePV[1];
                            iwVector3d2.Unitize();
                            IwFilletGeom lastFilletGeom = LastFilletGeom;
                            lastFilletGeom.TopologySplit(IwFilletGeomType.IW_FG_DEFAULT, out var pNextFilletGeom);
                            m_vFilletGeoms.Add(pNextFilletGeom);
                            for (int num11 = 0; num11 < 2; num11++)
                            {
                                IwFilletVertex iwFilletVertex = (IwFilletVertex)pNextFilletGeom.GetRail(num11).Vertex;
                                IwVector2d iwVector2d = pTsectPnt.m_vUVCurvePV[num11, 0];
                                IwVector3d origin = default(IwVector3d);
                                if (num11 == 0)
                                {
                                    baseSurface.EvaluatePoint(iwVector2d, out origin);
                                }
                                else
                                {
                                    baseSurface2.EvaluatePoint(iwVector2d, out origin);
                                }
                                iwFilletVertex.Point = origin;
                                iwFilletVertex.SetOriginalUV(iwVector2d);
                                iwFilletVertex.StatusOfVertex = IwFilStatus.Processed;
                            }
                            break;
                        }
                    // In the remaining cases a new seed is searched a little ahead of where the
                    // last center line ended, at steps of 10% to 29% of the edge length. The steps
                    // point backwards when the seed list was reversed.
                    default:
                        {
                            iwFilletIntersection.SetSelfIntersect(bIsSelfIntersect: true);
                            IwCurve iwCurve3 = LastFilletGeom.CenterLineCurve;
                            IwAssert.NotNull(iwCurve3);
                            IwExtent1d iwExtent1d2 = iwCurve3.NaturalInterval;
                            IwVector3d point = default(IwVector3d);
                            iwCurve3.EvaluatePoint(iwExtent1d2.Max, out point);
                            IwSolutionArray iwSolutionArray2 = new IwSolutionArray(16);
                            curve.GlobalPointSolve(iwExtent1d, IwSolverOperationType.Minimize, point, tolerance2, null, null, IwSolutionRequestedType.Single, iwSolutionArray2);
                            if (iwSolutionArray2.Size != 1)
                            {
                                IwAssert.Fails();
                            }
                            IwSolution iwSolution2 = iwSolutionArray2[0];
                            double num12 = iwSolution2.m_vStart[0];
                            double num13 = 0.1 * iwExtent1d.Length;
                            if (flag4)
                            {
                                num13 *= -1.0;
                            }
                            IwTsectPnt iwTsectPnt4 = new IwTsectPnt();
                            for (int num14 = 0; num14 < 20; num14++)
                            {
                                double num15 = num12 + num13 * (1.0 + 0.1 * num14);
                                if (!iwExtent1d.ContainsValue(num15))
                                {
                                    continue;
                                }
                                IwVector3d origin12 = default(IwVector3d);
                                IwVector3d origin13 = default(IwVector3d);
                                IwVector3d origin14 = default(IwVector3d);
                                IwVector2d vStart4 = default(IwVector2d);
                                IwVector3d zAxis = default(IwVector3d);
                                GetEdgeuse(0).EvaluateBinormal(num15, useCrvEval: false, out origin12, out origin13, out origin14, out zAxis, out vStart4);
                                double num16 = Math.Abs(GetSurface(1).OffsetDistance);
                                origin13 *= num16;
                                IwVector2d vec4 = default(IwVector2d);
                                baseSurface.DropVector(vStart4, bUFromLeft: true, bVFromLeft: true, origin13, out vec4);
                                vStart4 += vec4;
                                GetSurface(0).EvaluatePoint(vStart4, out origin12);
                                iwVector3d2 = origin14;
                                try
                                {
                                    my_find_fillet_tsect_pnt(this, baseSurface, baseSurface2, origin12, origin14, iwTsectPnt4);
                                    IwTArray<IwCurve> iwTArray7 = new IwTArray<IwCurve>();
                                    for (int num17 = 0; num17 < m_vFilletGeoms.Size; num17++)
                                    {
                                        IwCurve centerLineCurve = m_vFilletGeoms[num17].CenterLineCurve;
                                        if (centerLineCurve != null)
                                        {
                                            iwTArray7.Add(centerLineCurve);
                                        }
                                    }
                                    // A seed already on a traced center line would retrace old
                                    // ground, so it is not inserted.
                                    if (!iwFilletIntersection.IsPointOnCurve(origin12, iwTArray7))
                                    {
                                        iwTArray.InsertAt(0, iwTsectPnt4);
                                    }
                                }
                                catch
                                {
                                    continue;
                                }
                                break;
                            }
                            break;
                        }
                }
            }
            // A split was requested but no G1 break produced one, so the single piece is cut at
            // the split parameter. Rails and UV trim curves are copied to the new piece, then both
            // are trimmed at the same parameter.
            if (m_vFilletGeoms.Size == 1 && splitFlag)
            {
                IwFilletGeom pNextFilletGeom2 = null;
                iwFilletGeom.TopologySplit(IwFilletGeomType.IW_FG_DEFAULT, out pNextFilletGeom2);
                m_vFilletGeoms.Add(pNextFilletGeom2);
                double num18 = 0.0;
                for (int num19 = 0; num19 < 2; num19++)
                {
                    IwFilletEdge rail2 = iwFilletGeom.GetRail(num19);
                    IwCurve curve3 = rail2.Curve;
                    IwAssert.NotNull(curve3);
                    IwCurve pCurve = null;
                    curve3.Copy(out pCurve);
                    IwFilletEdge rail3 = pNextFilletGeom2.GetRail(num19);
                    rail3.Curve = pCurve;
                    pCurve.SetOwner(rail3);
                    rail3.Tolerance = rail2.Tolerance;
                    IwCurve uVTrimCurvePointer = rail2.PrimaryEdgeuse.Mate.UVTrimCurvePointer;
                    IwAssert.NotNull(uVTrimCurvePointer);
                    IwCurve pCurve2 = null;
                    uVTrimCurvePointer.Copy(out pCurve2);
                    ((IwFilletEdgeuse)rail3.PrimaryEdgeuse.Mate).CurveUV = pCurve2 as IwBSplineCurve;
                    IwExtent1d iwExtent1d3 = curve3.NaturalInterval;
                    IwExtent1d iwExtent1d4 = iwExtent1d3;
                    IwVector2d iwVector2d2 = iwTsectPnt.m_vUVCurvePV[num19, 0];
                    IwVector3d origin15 = default(IwVector3d);
                    double t;
                    if (num19 == 0)
                    {
                        baseSurface.EvaluatePoint(iwVector2d2, out origin15);
                        double num20 = tolerance2;
                        bool flag6 = false;
                        // The drop tolerance grows to 10, 20 and then 30 times the approximation
                        // tolerance until the point projects onto the rail.
                        for (double num21 = 10.0; num21 < 39.0; num21 += 10.0)
                        {
                            curve3.DropPoint(iwExtent1d3, origin15, null, num20, null, out flag6, out num18, out t);
                            num20 = tolerance2 * num21;
                            if (flag6)
                            {
                                break;
                            }
                        }
                        if (!flag6)
                        {
                            IwAssert.Fails();
                        }
                    }
                    else
                    {
                        baseSurface2.EvaluatePoint(iwVector2d2, out origin15);
                    }
                    // num18 is only computed for the first rail, so the second rail is cut at the
                    // same parameter. This assumes both rails share one parameterization.
                    iwExtent1d3.SetMinMax(iwExtent1d3.Min, num18);
                    curve3.Trim(ref iwExtent1d3);
                    iwExtent1d4.SetMinMax(num18, iwExtent1d4.Max);
                    pCurve.Trim(ref iwExtent1d4);
                    IwFilletVertex iwFilletVertex2 = (IwFilletVertex)rail3.StartVertex;
                    iwFilletVertex2.Point = origin15;
                    iwFilletVertex2.StatusOfVertex = IwFilStatus.Processed;
                    IwTArray<IwVertexuse> iwTArray8 = new IwTArray<IwVertexuse>();
                    iwFilletVertex2.GetVertexuses(iwTArray8);
                    for (int num22 = 0; num22 < iwTArray8.Size; num22++)
                    {
                        IwFilletVertexuse iwFilletVertexuse2 = (IwFilletVertexuse)iwTArray8[num22];
                        if (((IwFilletEdge)iwFilletVertexuse2.Edgeuse.Edge).FilletEdgeType == IwFilletEdgeType.IW_FE_RAIL)
                        {
                            iwFilletVertexuse2.IntersectionPoint = iwTsectPnt;
                        }
                    }
                }
                IwBSplineSurface iwBSplineSurface3 = iwFilletGeom.FilletSurface;
                IwAssert.NotNull(iwBSplineSurface3);
                IwSurface pFirst = null;
                IwSurface pSecond = null;
                // The fillet surface is split in U at the same parameter as the rails, so each
                // piece's surface matches its trimmed rails.
                iwBSplineSurface3.SplitAt(num18, IwSrfParamType.UDirection, out pFirst, out pSecond);
                iwFilletGeom.m_pFilletSurface = (IwBSplineSurface)pFirst;
                pNextFilletGeom2.m_pFilletSurface = (IwBSplineSurface)pSecond;
            }
            // Cross sections are computed before blends because the blend pieces are built between
            // neighbouring default pieces.
            if (m_vFilletGeoms.Size > 1)
            {
                for (int num23 = 0; num23 < m_vFilletGeoms.Size; num23++)
                {
                    IwFilletGeom iwFilletGeom2 = m_vFilletGeoms[num23];
                    if (iwFilletGeom2.FilletGeomType == IwFilletGeomType.IW_FG_DEFAULT)
                    {
                        IwTArray<IwFilletEdge> iwTArray9 = new IwTArray<IwFilletEdge>();
                        iwFilletGeom2.GetFilletEdges(iwTArray9);
                        for (int num24 = 0; num24 < iwTArray9.Size; num24++)
                        {
                            IwFilletEdge iwFilletEdge = iwTArray9[num24];
                            if (iwFilletEdge.FilletEdgeType == IwFilletEdgeType.IW_FE_CROSS_SECTION)
                            {
                                iwFilletEdge.CalcCrossSection(null);
                            }
                        }
                    }
                }
                for (int num25 = 0; num25 < m_vFilletGeoms.Size; num25++)
                {
                    IwFilletGeom iwFilletGeom3 = m_vFilletGeoms[num25];
                    if (iwFilletGeom3.FilletGeomType == IwFilletGeomType.IW_FG_BLENDS)
                    {
                        iwFilletGeom3.CalcBlendingGeom();
                    }
                }
            }
            // Reverses rails, UV trims, center lines and surfaces so the result follows the edge's
            // own direction after the seeds were reversed.
            if (flag4)
            {
                for (int num26 = 0; num26 < m_vFilletGeoms.Size; num26++)
                {
                    IwFilletGeom iwFilletGeom4 = m_vFilletGeoms[num26];
                    for (int num27 = 0; num27 < 2; num27++)
                    {
                        IwFilletEdge rail4 = iwFilletGeom4.GetRail(num27);
                        IwBSplineCurve iwBSplineCurve = (IwBSplineCurve)rail4.Curve;
                        IwAssert.NotNull(iwBSplineCurve);
                        IwCurve uVTrimCurve = rail4.PrimaryEdgeuse.Mate.UVTrimCurve;
                        IwAssert.NotNull(uVTrimCurve);
                        IwExtent1d iwExtent1d5 = iwBSplineCurve.NaturalInterval;
                        iwBSplineCurve.ReverseParameterization(iwExtent1d5, ref iwExtent1d5);
                        uVTrimCurve.ReverseParameterization(iwExtent1d5, ref iwExtent1d5);
                    }
                    IwCurve centerLineCurve2 = iwFilletGeom4.CenterLineCurve;
                    IwAssert.NotNull(centerLineCurve2);
                    IwExtent1d iwExtent1d6 = centerLineCurve2.NaturalInterval;
                    centerLineCurve2.ReverseParameterization(iwExtent1d6, ref iwExtent1d6);
                    IwBSplineSurface filletSurface = iwFilletGeom4.FilletSurface;
                    IwAssert.NotNull(filletSurface);
                    filletSurface.Reverse(IwSrfParamType.UDirection);
                }
            }
        }

        /// <summary>
        /// True when every control point of pSurface lies within the approximation tolerance of the plane
        /// through its first control point, normal to the surface at the middle of its domain.
        /// </summary>
        private bool IsPlanarSurface(IwBSplineSurface pSurface)
        {
            pSurface.EvaluateNormal(pSurface.NaturalUVDomain.Evaluate(0.5, 0.5), true, true, out IwVector3d vPoint, out IwVector3d vNormal);
            if (vNormal.LengthSquared() < 1e-24)
                return false;
            vNormal.Unitize();
            int lNumU = pSurface.GetNumberControlPoints(IwSrfParamType.UDirection);
            int lNumV = pSurface.GetNumberControlPoints(IwSrfParamType.VDirection);
            pSurface.GetControlPoint(IwControlPointFormType.EuclidianRational, 0, 0, out IwVector3d vOrigin, out double dWeight);
            for (int i = 0; i < lNumU; i++)
            {
                for (int j = 0; j < lNumV; j++)
                {
                    pSurface.GetControlPoint(IwControlPointFormType.EuclidianRational, i, j, out IwVector3d vControlPoint, out dWeight);
                    if (Math.Abs((vControlPoint - vOrigin).Dot(vNormal)) > m_dApproximationTol)
                        return false;
                }
            }
            return true;
        }
    }
}
