/*
 * Builds the geometry of one fillet between two offset surfaces along an edge, then splits or
 * reverses the resulting pieces as needed. Seed intersection points are first collected from G1
 * knots and rail vertices along the edge and ordered by parameter on a UV trim curve. For two
 * planar base surfaces, exact cylinder, plane or torus/cone builders are tried first. Otherwise
 * IwFilletIntersection traces through the seeds in repeated passes, adding new seeds or splitting
 * the fillet at G1 points until every seed is reached. The passes and the later split, section,
 * blend and reversal steps all read and change m_vFilletGeoms and m_vG1Knots.
 */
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
        /// Main entry for one fillet: seeds, exact builders, tracing passes, then the optional
        /// midpoint split, cross sections, blends and un-reversal. It assumes at least one entry in
        /// m_vFilletGeoms, two edgeuses and two offset surfaces.
        /// </summary>
        public virtual void CalcFilletGeom()
        {
            SetExtensionFlags();
            IwEdge iwEdge = GetEdgeuse(0).Edge;
            IwAssert.NotNull(iwEdge);
            IwCurve curve = iwEdge.Curve;
            IwAssert.NotNull(curve);
            IwExtent1d iwExtent1d = iwEdge.Interval;
            IwVector3d[] startDerivs = new IwVector3d[2];
            IwVector3d[] endDerivs = new IwVector3d[2];
            // Index 1 of each derivative array is the edge tangent at that end; tracing later
            // starts along one of them.
            curve.Evaluate(iwExtent1d.Min, 1, true, startDerivs);
            curve.Evaluate(iwExtent1d.Max, 1, true, endDerivs);
            IwOffsetSurface surface = GetSurface(0);
            IwOffsetSurface surface2 = GetSurface(1);
            IwSurface baseSurface = surface.BaseSurface;
            IwAssert.NotNull(baseSurface);
            IwSurface baseSurface2 = surface2.BaseSurface;
            IwAssert.NotNull(baseSurface2);
            // The first fillet geometry supplies the split flag and the rails whose vertices give
            // the end seeds; later steps split it further.
            IwFilletGeom firstGeom = m_vFilletGeoms[0];
            bool splitFlag = firstGeom.GetSplitFlag();
            IwTsectPnt splitTsectPnt = new IwTsectPnt();
            // tracePoints is refilled for each edgeuse and, after the loop, holds the ordered
            // seeds that drive tracing.
            IwTArray<IwTsectPnt> tracePoints = new IwTArray<IwTsectPnt>(64);
            IwTArray<IwTsectPnt> g1KnotPoints = new IwTArray<IwTsectPnt>(50);
            bool sortByParam = true;
            // Seeds are gathered against edgeuse 0 first and against edgeuse 1 only when the first
            // attempt yields fewer than two seeds.
            for (int i = 0; i <= 1; i++)
            {
                IwEdgeuse edgeuse = GetEdgeuse(i);
                IwAssert.NotNull(edgeuse);
                // The list is emptied for each edgeuse, so seeds from a failed attempt on edgeuse
                // 0 don't carry over to edgeuse 1.
                tracePoints.ReSet();
                IwCurve iwCurve = edgeuse.UVTrimCurve;
                if (iwCurve == null)
                {
                    // A UV trim curve is created on demand and stored back on the edgeuse, so
                    // later calls reuse it.
                    edgeuse.CreateUVTrimCurve(out var tolerance, out iwCurve);
                    IwAssert.NotNull(iwCurve);
                    edgeuse.SetUVTrimCurve(iwCurve, tolerance);
                }
                // A closed trim curve can't order seeds by a single parameter. Edgeuse 0 is then
                // skipped, and on edgeuse 1 sorting is turned off and the gathered seeds are used
                // in the order they were built.
                if (iwCurve.IsClosed(iwExtent1d))
                {
                    if (i == 0)
                    {
                        continue;
                    }
                    sortByParam = false;
                }
                IwTArray<IwTsectPnt> gatheredPoints = new IwTArray<IwTsectPnt>();
                // The split parameter defaults to the edge interval evaluated at 0.5. With
                // existing G1 knots the middle knot is used instead: with 3 knots, index 3/2 = 1;
                // with 4 knots, index 2.
                double splitParam = iwExtent1d.Evaluate(0.5);
                bool usedExistingKnot = false;
                if (splitFlag)
                {
                    int size = m_vG1Knots.Size;
                    if (size > 0)
                    {
                        splitParam = m_vG1Knots[size / 2];
                        usedExistingKnot = true;
                    }
                    else
                    {
                        // With no knots yet, the split parameter is added for this loop only, so
                        // one seed is built at it; it is removed again after the loop.
                        m_vG1Knots.Add(splitParam);
                    }
                }
                // One seed is built at each G1 knot parameter of the edge.
                for (int j = 0; j < m_vG1Knots.Size; j++)
                {
                    double knotParam = m_vG1Knots[j];
                    IwVector3d[] knotDerivs = new IwVector3d[2];
                    curve.Evaluate(knotParam, 1, true, knotDerivs);
                    IwVector3d origin = default(IwVector3d);
                    IwVector3d xAxis = default(IwVector3d);
                    IwVector3d yAxis = default(IwVector3d);
                    IwVector2d vStart = default(IwVector2d);
                    IwVector3d zAxis = default(IwVector3d);
                    // The edgeuse 0 frame at the knot gives a start UV and axes; xAxis is then
                    // scaled to half the absolute offset of surface 1.
                    GetEdgeuse(0).EvaluateBinormal(knotParam, useCrvEval: false, out origin, out xAxis, out yAxis, out zAxis, out vStart);
                    double offsetDist = Math.Abs(GetSurface(1).OffsetDistance);
                    xAxis = xAxis * offsetDist * 0.5;
                    IwVector2d uvDelta = default(IwVector2d);
                    // The scaled xAxis is turned into a UV step on base surface 0, and offset
                    // surface 0 is evaluated at the moved UV to give the search origin.
                    baseSurface.DropVector(vStart, bUFromLeft: true, bVFromLeft: true, xAxis, out uvDelta);
                    vStart += uvDelta;
                    surface.EvaluatePoint(vStart, out origin);
                    IwTsectPnt knotTsectPnt = new IwTsectPnt();
                    try
                    {
                        // my_find_fillet_tsect_pnt searches from origin along yAxis and fills
                        // knotTsectPnt. A failure is reported through IwAssert.Fails.
                        my_find_fillet_tsect_pnt(this, baseSurface, baseSurface2, origin, yAxis, knotTsectPnt);
                        gatheredPoints.Add(knotTsectPnt);
                        g1KnotPoints.Add(knotTsectPnt);
                    }
                    catch
                    {
                        IwAssert.Fails();
                    }
                    // The seed at the split parameter is kept for the final split; 1E-12 only
                    // matches the very knot value that was chosen.
                    if (splitFlag && Math.Abs(knotParam - splitParam) < 1E-12)
                    {
                        splitTsectPnt = knotTsectPnt;
                    }
                }
                // Drops the temporary knot added above, so m_vG1Knots is left as it was when no
                // knots existed before.
                if (splitFlag && !usedExistingKnot)
                {
                    m_vG1Knots.RemoveLast();
                }
                // The rail end vertices of the first geometry add seeds at the fillet ends.
                for (int k = 0; k < 2; k++)
                {
                    IwFilletEdge rail = firstGeom.GetRail(k);
                    IwAssert.NotNull(rail);
                    IwTArray<IwEdgeuse> railEdgeuses = new IwTArray<IwEdgeuse>();
                    rail.GetEdgeuses(railEdgeuses);
                    // Each rail must have exactly two edgeuses; any other count goes to
                    // IwAssert.Fails.
                    if (railEdgeuses.Size != 2)
                    {
                        IwAssert.Fails();
                    }
                    for (int l = 0; l < 2; l++)
                    {
                        IwEdgeuse iwEdgeuse = railEdgeuses[l];
                        IwFilletVertexuse iwFilletVertexuse = (IwFilletVertexuse)iwEdgeuse.Vertexuse;
                        IwFilletVertex iwFilletVertex = (IwFilletVertex)iwFilletVertexuse.Vertex;
                        // Mate vertices and rail-by-extended-edgeuse vertices give no end seed.
                        if (iwFilletVertex.TypeOfVertex == IwFilletVertexType.IW_FV_MATE || iwFilletVertex.TypeOfVertex == IwFilletVertexType.IW_FV_RAIL_X_EXTENDED_EDGEUSE)
                        {
                            continue;
                        }
                        IwTsectPnt intersectionPoint = iwFilletVertexuse.IntersectionPoint;
                        // A same-oriented edgeuse puts its vertex seed before the knot seeds, an
                        // opposite one puts it after, so the end seeds bracket the knot seeds.
                        if (iwEdgeuse.Orientation == IwOrientationType.SameOrientation)
                        {
                            gatheredPoints.InsertAt(0, intersectionPoint);
                        }
                        else
                        {
                            gatheredPoints.Add(intersectionPoint);
                        }
                        // Noise is cleaned from the UV values on both surfaces. IwTsectPnt is a
                        // reference type (it is assigned null further down), so cleaning after
                        // insertion still changes the stored entry.
                        for (int m = 0; m < 2; m++)
                        {
                            intersectionPoint.m_vUVCurvePV[m, 0].x = IwMath.CleanUpNoise(intersectionPoint.m_vUVCurvePV[m, 0].x);
                            intersectionPoint.m_vUVCurvePV[m, 0].y = IwMath.CleanUpNoise(intersectionPoint.m_vUVCurvePV[m, 0].y);
                        }
                    }
                }
                // Each seed is projected onto the trim curve and insertion-sorted by that
                // parameter, with near-duplicates dropped.
                if (sortByParam)
                {
                    // Duplicate threshold scales with the interval: for [-2, 3], paramScale is 2 +
                    // 3 + 1 = 6, so parameters closer than 6e-6 count as one seed.
                    double paramScale = Math.Abs(iwExtent1d.Min) + Math.Abs(iwExtent1d.Max) + 1.0;
                    IwTArray<double> sortedParams = new IwTArray<double>();
                    for (int n = 0; n < gatheredPoints.Size; n++)
                    {
                        IwTsectPnt seedPnt = gatheredPoints[n];
                        IwVector2d seedUV = seedPnt.m_vUVCurvePV[i, 0];
                        IwVector3d seedUV3d = new IwVector3d(seedUV);
                        // Seeds with either UV coordinate equal to this value are skipped and not
                        // sorted.
                        if (seedUV.x != -1.7976931348623158e+307 && seedUV.y != -1.7976931348623158e+307)
                        {
                            IwSolutionArray iwSolutionArray = new IwSolutionArray(8);
                            // The parameter closest to the seed UV comes from a minimizing point
                            // solve on the trim curve, restricted to the edge interval; exactly
                            // one solution is required.
                            iwCurve.GlobalPointSolve(iwExtent1d, IwSolverOperationType.Minimize, seedUV3d, m_dApproximationTol, null, null, IwSolutionRequestedType.Single, iwSolutionArray);
                            if (iwSolutionArray.Size != 1)
                            {
                                IwAssert.Fails();
                            }
                            IwSolution iwSolution = iwSolutionArray[0];
                            double trimParam = iwSolution.m_vStart[0];
                            // A projection that lands on an interval end is moved along the
                            // tangent line at that end by the closest-point offset. A seed lying
                            // beyond the end then sorts outside the interval instead of colliding
                            // with the end parameter.
                            if (iwExtent1d.IsValueOnBoundary(trimParam))
                            {
                                IwVector3d[] trimDerivs = new IwVector3d[2];
                                iwCurve.Evaluate(trimParam, 1, true, trimDerivs);
                                IwGeometryUtilities.LineClosestPoint(trimDerivs[0], trimDerivs[1], seedUV3d, out var result);
                                trimParam += result;
                            }
                            // Insertion sort: with sortedParams [1.0, 4.0] and trimParam 2.5,
                            // count becomes 1 and 2.5 goes between them; a value above all entries
                            // keeps count at Size and is appended.
                            int count = sortedParams.Size;
                            bool isNew = true;
                            int sortedIdx = 0;
                            while (sortedIdx < sortedParams.Size)
                            {
                                if (Math.Abs(trimParam - sortedParams[sortedIdx]) < 1E-06 * paramScale)
                                {
                                    isNew = false;
                                    break;
                                }
                                if (trimParam < sortedParams[sortedIdx])
                                {
                                    count = sortedIdx;
                                    break;
                                }
                                sortedIdx++;
                            }
                            if (isNew)
                            {
                                sortedParams.InsertAt(count, trimParam);
                                // The curve parameter is set to this value for each kept seed;
                                // after a tracing pass, a negative parameter marks a seed the
                                // trace didn't reach.
                                seedPnt.m_dCurveParameter = -1.7976931348623158e+307;
                                tracePoints.InsertAt(count, seedPnt);
                            }
                        }
                    }
                    // Two or more sorted seeds are enough to trace, so edgeuse 1 is not tried;
                    // otherwise the loop moves on to it.
                    if (tracePoints.Size > 1)
                    {
                        break;
                    }
                    continue;
                }
                tracePoints.Append(gatheredPoints);
            }
            int numTracePoints = tracePoints.Size;
            if (numTracePoints == 0)
            {
                IwAssert.Fails();
            }
            // If the last two seeds evaluate to 3D points closer than the approximation tolerance,
            // the last one replaces the second to last. Only done with more than two seeds, so at
            // least two remain.
            if (numTracePoints > 2)
            {
                IwVector3d lastPoint = default(IwVector3d);
                IwVector3d prevPoint = default(IwVector3d);
                surface.EvaluatePoint(tracePoints[numTracePoints - 1].m_vUVCurvePV[0, 0], out lastPoint);
                surface.EvaluatePoint(tracePoints[numTracePoints - 2].m_vUVCurvePV[0, 0], out prevPoint);
                if ((lastPoint - prevPoint).Length() < m_dApproximationTol)
                {
                    tracePoints[numTracePoints - 2] = tracePoints[numTracePoints - 1];
                    tracePoints.RemoveLast();
                    numTracePoints--;
                }
            }
            // Likewise, a second seed too close to the first is dropped and the first is kept.
            if (numTracePoints > 2)
            {
                IwVector3d firstPoint = default(IwVector3d);
                IwVector3d secondPoint = default(IwVector3d);
                surface.EvaluatePoint(tracePoints[0].m_vUVCurvePV[0, 0], out firstPoint);
                surface.EvaluatePoint(tracePoints[1].m_vUVCurvePV[0, 0], out secondPoint);
                if ((firstPoint - secondPoint).Length() < m_dApproximationTol)
                {
                    tracePoints.RemoveAt(1);
                    numTracePoints--;
                }
            }
            if (CanMakeAnalyticFlag)
            {
                // A base surface that is itself an offset surface is unwrapped one level to reach
                // its B-spline.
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
                        if (CalcCylinderFilletGeom(tracePoints, null) == IwStatus.Success)
                        {
                            return;
                        }
                        if (CalcTorusOrConeFilletGeom(tracePoints, null) == IwStatus.Success)
                        {
                            return;
                        }
                    }
                    else if (m_pFSG.FilletSurfaceGeneratorType == IwFilletSurfaceGeneratorType.Linear)
                    {
                        if (CalcPlaneFilletGeom(tracePoints, null) == IwStatus.Success)
                        {
                            return;
                        }
                        if (CalcTorusOrConeFilletGeom(tracePoints, null) == IwStatus.Success)
                        {
                            return;
                        }
                    }
                }
            }
            // The tracing works on the natural UV domains, widened by SurfaceExtensionFactor, so
            // the trace can run past the surface edges.
            IwExtent2d iwExtent2d = baseSurface.NaturalUVDomain;
            IwExtent2d iwExtent2d2 = baseSurface2.NaturalUVDomain;
            SetupOffsetExtension(baseSurface, ref iwExtent2d, SurfaceExtensionFactor);
            SetupOffsetExtension(baseSurface2, ref iwExtent2d2, SurfaceExtensionFactor);
            IwFilletIntersection iwFilletIntersection = new IwFilletIntersection(surface, iwExtent2d, surface2, iwExtent2d2, this, null);
            IwAxis2Placement axis = new IwAxis2Placement(false);
            // When extension is requested and the edge is an arc, the extension distance is five
            // times the absolute offset: an offset of -2 gives 10.
            if ((m_bExtendAfter || m_bExtendBefore) && curve.IsArc(5, m_dApproximationTol, ref axis, out var _, out var _, out var _))
            {
                iwFilletIntersection.SetExtensionDistance(Math.Abs(5.0 * surface.OffsetDistance));
            }
            double approxTol = ApproximationTol;
            double angleTol = AngleTolerance;
            IwVector3d startDir = startDerivs[1];
            startDir.Unitize();
            bool isReversed = false;
            // Tracing must not start at a tangent point. If only the last seed is tangent, the
            // seed list is reversed, the start direction becomes the negated end tangent, and
            // isReversed records that the result must be reversed back at the end.
            if (numTracePoints > 0 && tracePoints[numTracePoints - 1].m_ePointType == IwIntersectionPointType.IW_IP_TANGENT_POINT && tracePoints[0].m_ePointType != IwIntersectionPointType.IW_IP_TANGENT_POINT)
            {
                IwTArray<IwTsectPnt> reversedPoints = new IwTArray<IwTsectPnt>(64);
                for (int fromEnd = 1; fromEnd <= numTracePoints; fromEnd++)
                {
                    reversedPoints.Add(tracePoints[numTracePoints - fromEnd]);
                }
                tracePoints.ReSet();
                tracePoints.Append(reversedPoints);
                startDir = -endDerivs[1];
                isReversed = true;
            }
            // The before and after flags are swapped here and swapped back when isReversed is set,
            // because the seed list is reversed in that case.
            bool extendEnd = m_bExtendBefore;
            bool extendBefore = m_bExtendAfter;
            // Tracing is repeated until every seed after the first has a non-negative curve
            // parameter. After 10 passes IwAssert.Fails is called.
            bool allReached = false;
            int maxPasses = 10;
            int passCount = 0;
            while (!allReached)
            {
                passCount++;
                if (passCount > maxPasses)
                {
                    IwAssert.Fails();
                }
                // When isReversed is set, both flags are reassigned at the start of every pass, so
                // in that case extendEnd doesn't keep changes made in the previous pass.
                if (isReversed)
                {
                    extendEnd = m_bExtendAfter;
                    extendBefore = m_bExtendBefore;
                }
                IwBSplineCurve leftTrimCurve = null;
                IwBSplineCurve rightTrimCurve = null;
                try
                {
                    iwFilletIntersection.DoPointIntersection(tracePoints, extendEnd, extendBefore, startDir, approxTol, angleTol, out var curve2, out leftTrimCurve, out rightTrimCurve, out var _, out var _);
                }
                catch
                {
                    // A failed trace sets SurfTracingFailure only if no status was set yet. The
                    // seed check below still runs.
                    if (m_eStatus == IwFilStatus.Unprocessed)
                    {
                        SetStatus(IwFilStatus.SurfTracingFailure);
                    }
                }
                allReached = true;
                // Index 0 is the start seed and is not checked. The first unreached seed starts
                // the next pass: RemoveAt(0, pointIdx) cuts the front of the list there, and
                // extension at that end is turned on.
                for (int pointIdx = 1; pointIdx < tracePoints.Size; pointIdx++)
                {
                    if (tracePoints[pointIdx].m_dCurveParameter < 0.0)
                    {
                        allReached = false;
                        extendEnd = true;
                        tracePoints.RemoveAt(0, pointIdx);
                        break;
                    }
                }
                if (allReached)
                {
                    break;
                }
                IwTsectPnt pTsectPnt = null;
                // Where the trace stopped decides how the next pass is set up.
                IwTerminalPointType terminalPointType = iwFilletIntersection.GetTerminalPointType(out pTsectPnt);
                switch (terminalPointType)
                {
                    case IwTerminalPointType.IW_TP_SURFACE_BOUNDAY_POINT:
                        iwFilletIntersection.SetSelfIntersect(bIsSelfIntersect: false);
                        // At a surface boundary the trace can't go on, so extension is turned off;
                        // with m_bExtendAfter set this is treated as a failure.
                        if (m_bExtendAfter)
                        {
                            IwAssert.Fails();
                        }
                        extendEnd = false;
                        break;
                    case IwTerminalPointType.IW_TP_G1_POINT:
                        {
                            // At a G1 point the trace restarts from that point along its 3D
                            // tangent, and the last fillet geometry is split there into a new
                            // piece.
                            iwFilletIntersection.SetSelfIntersect(bIsSelfIntersect: false);
                            extendEnd = false;
                            tracePoints.InsertAt(0, pTsectPnt);
                            startDir = pTsectPnt.m_v3DCurvePV[1];
                            startDir.Unitize();
                            IwFilletGeom lastFilletGeom = LastFilletGeom;
                            lastFilletGeom.TopologySplit(IwFilletGeomType.IW_FG_DEFAULT, out var pNextFilletGeom);
                            m_vFilletGeoms.Add(pNextFilletGeom);
                            for (int g1RailIdx = 0; g1RailIdx < 2; g1RailIdx++)
                            {
                                // The new piece's rail vertices are placed on base surfaces 0 and
                                // 1 at the G1 point's UVs and marked Processed.
                                IwFilletVertex iwFilletVertex = (IwFilletVertex)pNextFilletGeom.GetRail(g1RailIdx).Vertex;
                                IwVector2d g1RailUV = pTsectPnt.m_vUVCurvePV[g1RailIdx, 0];
                                IwVector3d origin = default(IwVector3d);
                                if (g1RailIdx == 0)
                                {
                                    baseSurface.EvaluatePoint(g1RailUV, out origin);
                                }
                                else
                                {
                                    baseSurface2.EvaluatePoint(g1RailUV, out origin);
                                }
                                iwFilletVertex.Point = origin;
                                iwFilletVertex.SetOriginalUV(g1RailUV);
                                iwFilletVertex.StatusOfVertex = IwFilStatus.Processed;
                            }
                            break;
                        }
                    default:
                        {
                            // Any other stop turns on self-intersection handling and looks for a
                            // fresh seed past the end of the last traced center line.
                            iwFilletIntersection.SetSelfIntersect(bIsSelfIntersect: true);
                            IwCurve lastCenterLine = LastFilletGeom.CenterLineCurve;
                            IwAssert.NotNull(lastCenterLine);
                            IwExtent1d centerLineInterval = lastCenterLine.NaturalInterval;
                            IwVector3d point = default(IwVector3d);
                            lastCenterLine.EvaluatePoint(centerLineInterval.Max, out point);
                            IwSolutionArray edgeSolutions = new IwSolutionArray(16);
                            // The center line end is projected onto the edge curve to find where
                            // tracing stopped along the edge.
                            curve.GlobalPointSolve(iwExtent1d, IwSolverOperationType.Minimize, point, approxTol, null, null, IwSolutionRequestedType.Single, edgeSolutions);
                            if (edgeSolutions.Size != 1)
                            {
                                IwAssert.Fails();
                            }
                            IwSolution edgeSolution = edgeSolutions[0];
                            double edgeParam = edgeSolution.m_vStart[0];
                            // Trial steps grow from 10% of the edge length. For a length of 20 the
                            // offsets are 2, 2.2, and so on up to 5.8 over the 20 trials; the step
                            // is negated when the seeds were reversed.
                            double paramStep = 0.1 * iwExtent1d.Length;
                            if (isReversed)
                            {
                                paramStep *= -1.0;
                            }
                            IwTsectPnt newSeed = new IwTsectPnt();
                            for (int stepIdx = 0; stepIdx < 20; stepIdx++)
                            {
                                double trialParam = edgeParam + paramStep * (1.0 + 0.1 * stepIdx);
                                if (!iwExtent1d.ContainsValue(trialParam))
                                {
                                    continue;
                                }
                                IwVector3d trialOrigin = default(IwVector3d);
                                IwVector3d trialXAxis = default(IwVector3d);
                                IwVector3d trialYAxis = default(IwVector3d);
                                IwVector2d trialUV = default(IwVector2d);
                                IwVector3d zAxis = default(IwVector3d);
                                // Same frame-and-offset construction as the knot seeds, but xAxis
                                // is scaled by the full absolute offset of surface 1.
                                GetEdgeuse(0).EvaluateBinormal(trialParam, useCrvEval: false, out trialOrigin, out trialXAxis, out trialYAxis, out zAxis, out trialUV);
                                double trialOffset = Math.Abs(GetSurface(1).OffsetDistance);
                                trialXAxis *= trialOffset;
                                IwVector2d uvDelta = default(IwVector2d);
                                baseSurface.DropVector(trialUV, bUFromLeft: true, bVFromLeft: true, trialXAxis, out uvDelta);
                                trialUV += uvDelta;
                                GetSurface(0).EvaluatePoint(trialUV, out trialOrigin);
                                startDir = trialYAxis;
                                try
                                {
                                    my_find_fillet_tsect_pnt(this, baseSurface, baseSurface2, trialOrigin, trialYAxis, newSeed);
                                    IwTArray<IwCurve> centerLines = new IwTArray<IwCurve>();
                                    for (int geomIdx = 0; geomIdx < m_vFilletGeoms.Size; geomIdx++)
                                    {
                                        IwCurve centerLineCurve = m_vFilletGeoms[geomIdx].CenterLineCurve;
                                        if (centerLineCurve != null)
                                        {
                                            centerLines.Add(centerLineCurve);
                                        }
                                    }
                                    // The new seed is inserted only if its origin is not on any
                                    // existing center line, so a region already traced is not
                                    // seeded again.
                                    if (!iwFilletIntersection.IsPointOnCurve(trialOrigin, centerLines))
                                    {
                                        tracePoints.InsertAt(0, newSeed);
                                    }
                                }
                                catch
                                {
                                    continue;
                                }
                                // The first trial whose search succeeds ends the stepping, whether
                                // or not its seed was inserted. If every trial throws, no seed is
                                // added.
                                break;
                            }
                            break;
                        }
                }
            }
            // The midpoint split is done here only if tracing produced a single piece; a G1 split
            // during tracing already made more pieces.
            if (m_vFilletGeoms.Size == 1 && splitFlag)
            {
                IwFilletGeom secondGeom = null;
                firstGeom.TopologySplit(IwFilletGeomType.IW_FG_DEFAULT, out secondGeom);
                m_vFilletGeoms.Add(secondGeom);
                double splitRailParam = 0.0;
                for (int splitRailIdx = 0; splitRailIdx < 2; splitRailIdx++)
                {
                    IwFilletEdge origRail = firstGeom.GetRail(splitRailIdx);
                    IwCurve origRailCurve = origRail.Curve;
                    IwAssert.NotNull(origRailCurve);
                    IwCurve pCurve = null;
                    // The second piece gets its own copies of the rail curve and of the mate's UV
                    // trim curve; each is trimmed to its own half below.
                    origRailCurve.Copy(out pCurve);
                    IwFilletEdge newRail = secondGeom.GetRail(splitRailIdx);
                    newRail.Curve = pCurve;
                    pCurve.SetOwner(newRail);
                    newRail.Tolerance = origRail.Tolerance;
                    IwCurve uVTrimCurvePointer = origRail.PrimaryEdgeuse.Mate.UVTrimCurvePointer;
                    IwAssert.NotNull(uVTrimCurvePointer);
                    IwCurve newUVTrimCurve = null;
                    uVTrimCurvePointer.Copy(out newUVTrimCurve);
                    ((IwFilletEdgeuse)newRail.PrimaryEdgeuse.Mate).CurveUV = newUVTrimCurve as IwBSplineCurve;
                    IwExtent1d firstPartInterval = origRailCurve.NaturalInterval;
                    IwExtent1d secondPartInterval = firstPartInterval;
                    IwVector2d splitUV = splitTsectPnt.m_vUVCurvePV[splitRailIdx, 0];
                    IwVector3d splitPoint = default(IwVector3d);
                    double t;
                    if (splitRailIdx == 0)
                    {
                        baseSurface.EvaluatePoint(splitUV, out splitPoint);
                        double dropTol = approxTol;
                        bool bOnRail = false;
                        // Drops the split point onto the first rail with tolerances of approxTol,
                        // then 10 times and 20 times approxTol, stopping at the first that lands
                        // on the rail.
                        for (double tolFactor = 10.0; tolFactor < 39.0; tolFactor += 10.0)
                        {
                            origRailCurve.DropPoint(firstPartInterval, splitPoint, null, dropTol, null, out bOnRail, out splitRailParam, out t);
                            dropTol = approxTol * tolFactor;
                            if (bOnRail)
                            {
                                break;
                            }
                        }
                        if (!bOnRail)
                        {
                            IwAssert.Fails();
                        }
                    }
                    else
                    {
                        baseSurface2.EvaluatePoint(splitUV, out splitPoint);
                    }
                    // splitRailParam is only computed for the first rail, so the second rail is cut at the
                    // same parameter. This assumes both rails share one parameterization.
                    firstPartInterval.SetMinMax(firstPartInterval.Min, splitRailParam);
                    // The original rail keeps [Min, split] and the copy keeps [split, Max].
                    origRailCurve.Trim(ref firstPartInterval);
                    secondPartInterval.SetMinMax(splitRailParam, secondPartInterval.Max);
                    pCurve.Trim(ref secondPartInterval);
                    // The second piece starts at the split point, and its rail vertexuses take the
                    // split seed as their intersection point.
                    IwFilletVertex newStartVertex = (IwFilletVertex)newRail.StartVertex;
                    newStartVertex.Point = splitPoint;
                    newStartVertex.StatusOfVertex = IwFilStatus.Processed;
                    IwTArray<IwVertexuse> vertexuses = new IwTArray<IwVertexuse>();
                    newStartVertex.GetVertexuses(vertexuses);
                    for (int vuIdx = 0; vuIdx < vertexuses.Size; vuIdx++)
                    {
                        IwFilletVertexuse railVertexuse = (IwFilletVertexuse)vertexuses[vuIdx];
                        if (((IwFilletEdge)railVertexuse.Edgeuse.Edge).FilletEdgeType == IwFilletEdgeType.IW_FE_RAIL)
                        {
                            railVertexuse.IntersectionPoint = splitTsectPnt;
                        }
                    }
                }
                IwBSplineSurface splitSurface = firstGeom.FilletSurface;
                IwAssert.NotNull(splitSurface);
                IwSurface pFirst = null;
                IwSurface pSecond = null;
                // The fillet surface is cut in U at the same rail parameter, and the first piece
                // gets the first half.
                splitSurface.SplitAt(splitRailParam, IwSrfParamType.UDirection, out pFirst, out pSecond);
                firstGeom.m_pFilletSurface = (IwBSplineSurface)pFirst;
                secondGeom.m_pFilletSurface = (IwBSplineSurface)pSecond;
            }
            // With several pieces, cross sections of every default piece are computed before any
            // blend piece builds its geometry.
            if (m_vFilletGeoms.Size > 1)
            {
                for (int sectionGeomIdx = 0; sectionGeomIdx < m_vFilletGeoms.Size; sectionGeomIdx++)
                {
                    IwFilletGeom defaultGeom = m_vFilletGeoms[sectionGeomIdx];
                    if (defaultGeom.FilletGeomType == IwFilletGeomType.IW_FG_DEFAULT)
                    {
                        IwTArray<IwFilletEdge> filletEdges = new IwTArray<IwFilletEdge>();
                        defaultGeom.GetFilletEdges(filletEdges);
                        for (int edgeIdx = 0; edgeIdx < filletEdges.Size; edgeIdx++)
                        {
                            IwFilletEdge iwFilletEdge = filletEdges[edgeIdx];
                            if (iwFilletEdge.FilletEdgeType == IwFilletEdgeType.IW_FE_CROSS_SECTION)
                            {
                                iwFilletEdge.CalcCrossSection(null);
                            }
                        }
                    }
                }
                for (int blendGeomIdx = 0; blendGeomIdx < m_vFilletGeoms.Size; blendGeomIdx++)
                {
                    IwFilletGeom blendGeom = m_vFilletGeoms[blendGeomIdx];
                    if (blendGeom.FilletGeomType == IwFilletGeomType.IW_FG_BLENDS)
                    {
                        blendGeom.CalcBlendingGeom();
                    }
                }
            }
            // Seeds were traced in reversed order, so every piece's rail curves, mate UV trim
            // curves, center line and fillet surface in U are reversed to match the edge direction
            // again.
            if (isReversed)
            {
                for (int revGeomIdx = 0; revGeomIdx < m_vFilletGeoms.Size; revGeomIdx++)
                {
                    IwFilletGeom reversedGeom = m_vFilletGeoms[revGeomIdx];
                    for (int revRailIdx = 0; revRailIdx < 2; revRailIdx++)
                    {
                        IwFilletEdge reversedRail = reversedGeom.GetRail(revRailIdx);
                        IwBSplineCurve iwBSplineCurve = (IwBSplineCurve)reversedRail.Curve;
                        IwAssert.NotNull(iwBSplineCurve);
                        IwCurve uVTrimCurve = reversedRail.PrimaryEdgeuse.Mate.UVTrimCurve;
                        IwAssert.NotNull(uVTrimCurve);
                        IwExtent1d railInterval = iwBSplineCurve.NaturalInterval;
                        iwBSplineCurve.ReverseParameterization(railInterval, ref railInterval);
                        uVTrimCurve.ReverseParameterization(railInterval, ref railInterval);
                    }
                    IwCurve reversedCenterLine = reversedGeom.CenterLineCurve;
                    IwAssert.NotNull(reversedCenterLine);
                    IwExtent1d centerLineDomain = reversedCenterLine.NaturalInterval;
                    reversedCenterLine.ReverseParameterization(centerLineDomain, ref centerLineDomain);
                    IwBSplineSurface filletSurface = reversedGeom.FilletSurface;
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
            // A normal with squared length below 1e-24 (length below 1e-12) gives no usable plane,
            // so the surface is not treated as planar.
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
                    // Distance from the plane is measured along the unit normal. With a tolerance
                    // of 1e-3, a control point 0.002 off the plane makes the result false.
                    if (Math.Abs((vControlPoint - vOrigin).Dot(vNormal)) > m_dApproximationTol)
                        return false;
                }
            }
            return true;
        }
    }
}
