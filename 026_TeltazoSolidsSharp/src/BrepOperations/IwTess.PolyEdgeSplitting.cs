/*
 * Splits, merges and refines the poly edges of a tessellation mesh while keeping each poly edge's
 * TessAux data consistent with its B-rep edge: the parameter interval, the edgeuse and the linked
 * UV poly edge. Every split goes through MakeVertexSplitPolyEdge3D, whether it comes from a list
 * of curve parameters (ClampAndSplitPolyEdge, DoSplitMT), from a midpoint, or from the
 * cache-driven subdivision loops. That method cuts the 3D edge and each of its radials and divides
 * their normalized intervals at the split. The cache-driven loops rely on per-face IwTessSrfCache
 * objects that CreateFaceTessCache builds and stores in m_faceCaches under a lock, so caches must
 * exist before SubdividePolyEdges or SubdividePolyEdgeUsingCaches runs. FindInsideOutTopoVertices
 * is a separate 2D test between two segments.
 */
using System;
using System.Collections.Generic;

namespace Teltazo.SolidsSharp.BrepOperations
{
	using Core;
	using Performance;
	using Brep;
	using Curve;
	using Polygon;
	using Surface;
	using Task = System.Threading.Tasks.Task;

    public partial class IwTess : IwAObject
    {
        /// <summary>
        /// Drops leading and trailing parameters that lie outside the edgeuse's span or too close
        /// to an end vertex, then splits the poly edge at each parameter that remains, one after
        /// another. The loops never test the last entry from the front or the first entry from the
        /// back, and the front pass always removes at least rParameters[0].
        /// </summary>
        public virtual void ClampAndSplitPolyEdge(IwPolyEdge pPolyEdge, IwTArray<double> rParameters, HashSet<IwPolyEdge> processedEdges)
        {
            if (rParameters.Size == 0) { return; }
            IwEdge pBrepEdge = GetEdgeuseFromShadowPE(pPolyEdge).Edge;
            IwCurve pCurve = pBrepEdge.Curve; IwAssert.NotNull(pCurve);
            IwPolyVertex pVertex = pPolyEdge.StartVertex;
            IwVector3d pVertexPoint = pVertex.Point; double dVertextTol = pVertex.Tolerance;
            IwExtent1d curveU = pBrepEdge.Interval;
            IwExtent1d xInterval = GetNormalizedEUIntervalFromShadowPE(pPolyEdge);
            // Maps the edgeuse's normalized interval onto curve parameters, so the clamping
            // compares values in the same space as rParameters.
            IwExtent1d intersectionU = new IwExtent1d(curveU.Evaluate(xInterval.Min), curveU.Evaluate(xInterval.Max));
            // i counts how many entries to remove. It starts at 1, so the first entry is dropped
            // even when nothing else is skipped.
            int i = 1; int k = 1;
            while (k < rParameters.Size - 1)
            {
                // Example: parameters [0, 0.1, 0.2, 0.5, 1] with intersectionU.Min = 0.15. Here
                // 0.1 is skipped, making i = 2, and 0.2 stops the loop if its point lies at least
                // 3 tolerances from the start vertex, which leaves [0.2, 0.5, 1].
                if (rParameters[k] < intersectionU.Min) { i++; k++; continue; }
                IwVector3d p; pCurve.EvaluatePoint(rParameters[k], out p);
                // A split within three vertex tolerances of the vertex would leave a
                // near-degenerate piece, so such parameters are skipped as well.
                if (p.DistanceBetween(pVertexPoint) < dVertextTol * 3.0) { i++; k++; continue; }
                break;
            }
            double dAngle = rParameters[0];
            if (rParameters.Size > i) { double dAngleBegin = rParameters[0]; rParameters.RemoveAt(0, i); }
            i = 1; pVertex = pPolyEdge.EndVertex;
            pVertexPoint = pVertex.Point; dVertextTol = pVertex.Tolerance;
            k = 1; int j;
            // Mirrors the front pass from the end of the array against intersectionU.Max and the
            // end vertex, indexing backwards through j - 1 - k.
            while (k < rParameters.Size - 1)
            {
                j = rParameters.Size; if (rParameters[j - 1 - k] > intersectionU.Max) { i++; k++; continue; }
                IwVector3d p; pCurve.EvaluatePoint(rParameters[j - 1 - k], out p);
                if (p.DistanceBetween(pVertexPoint) < dVertextTol * 3.0) { i++; k++; continue; }
                break;
            }
            if (rParameters.Size > 0)
            {
                double dAngle2 = rParameters.LastElement;
                // With i at its starting value of 1, this still removes the last entry.
                if (rParameters.Size >= i) { double dAngle2End = rParameters.LastElement; rParameters.RemoveAt(rParameters.Size - i, i); }
            }
            if (0 == NumberThreads)
            {
                // Each split continues on newPolyEdge2, so the next parameter is applied to the
                // piece beyond the previous split. A rejected split (null piece) or an exception
                // skips that parameter and keeps the current edge.
                for (int l = 0; l < rParameters.Size; l++)
                {
                    try
                    {
                        MakeVertexSplitPolyEdge3D(processedEdges, m_pShadowPolyBrep, pPolyEdge, rParameters[l], out IwPolyEdge newPolyEdge1, out IwPolyEdge newPolyEdge2, out IwPolyVertex newPolyVertex, null);
                        if (newPolyEdge2 == null) { continue; }
                        pPolyEdge = newPolyEdge2;
                    }
                    catch { continue; }
                }
            }
            else
            {
                for (int l = 0; l < rParameters.Size; l++)
                {
                    try
                    {
                        MakeVertexSplitPolyEdge3D(processedEdges, m_pShadowPolyBrep, pPolyEdge, rParameters[l], out IwPolyEdge newPolyEdge1, out IwPolyEdge newPolyEdge2, out IwPolyVertex newPolyVertex, null);
                        if (newPolyEdge2 == null) { continue; }
                        pPolyEdge = newPolyEdge2;
                    }
                    catch { continue; }
                }
            }
        }
        /// <summary>
        /// Splits at the middle index of [lMin, lMax], then hands the lower indices to newPolyEdge1
        /// and the higher ones to newPolyEdge2 as two parallel tasks, and waits for both. Example:
        /// indices 0..4 split at 2, then 0..1 go to the first piece and 3..4 to the second. This
        /// matches the pieces only if the parameters ascend along the curve.
        /// </summary>
        public void DoSplitMT(IwPolyEdge pPolyEdge, IwTArray<double> rParameters, int lMin, int lMax, int lMark)
        {
            if (lMax < lMin) { return; }
            // Every recursive call, including those on pool threads, sets the same list-node mark
            // before touching the mesh.
            IwListNode.SetCurrentMark(lMark); int l = (lMax + lMin) / 2;
            try
            {
                MakeVertexSplitPolyEdge3D(null, pPolyEdge.PolyBrep, pPolyEdge, rParameters[l], out IwPolyEdge newPolyEdge1, out IwPolyEdge newPolyEdge2, out IwPolyVertex newPolyVertex, null);
                // A rejected split stops the whole subtree, and any exception below is swallowed,
                // so the remaining parameters in that range stay unsplit.
                if (newPolyEdge2 == null) { return; }
                var t1 = Task.Factory.StartNew(() => { DoSplitMT(newPolyEdge1, rParameters, lMin, l - 1, lMark); }); var t2 = Task.Factory.StartNew(() => { DoSplitMT(newPolyEdge2, rParameters, l + 1, lMax, lMark); }); Task.WaitAll(t1, t2);
            }
            catch { }
        }
        public void MakeVertexMidPointSplitPolyEdge3D(IwPolyBrep polyBrep, IwPolyEdge polyEdgeToSplit, out IwPolyEdge newPolyEdge1, out IwPolyEdge newPolyEdge2, out IwPolyVertex newPolyVertex)
        {
            // Normalized 0.5 is converted to a curve parameter through the edge's TessAux, so the
            // split lands at the middle of the edgeuse's span rather than of the whole curve.
            TessAux pTessAux = GetTessAuxFromShadowPE(polyEdgeToSplit); double dSplitParameter = pTessAux.Get3DParameter(.5);
            MakeVertexSplitPolyEdge3D(null, polyBrep, polyEdgeToSplit, dSplitParameter, out newPolyEdge1, out newPolyEdge2, out newPolyVertex);
        }
        /// <summary>
        /// Collapses polyEdgeToSqueeze onto survivingVertex, then squeezes the matching UV poly
        /// edge of every radial so the UV meshes stay in step with the 3D one.
        /// </summary>
        public void SqueezePolyEdge3D(IwPolyBrep polyBrep, IwPolyEdge polyEdgeToSqueeze, IwPolyVertex survivingVertex)
        {
            IwTArray<IwPolyEdge> rRadialPolyEdges = new IwTArray<IwPolyEdge>();
            IwPolyEdge survivingPolyEdge = null;
            bool bSVEIsStartVertex = polyEdgeToSqueeze.StartVertex == survivingVertex;
            // The neighbour that survives the collapse is the CCW edge when the start vertex is
            // kept, and the CW edge otherwise. The radials of that neighbour are revisited after
            // the squeeze.
            if (bSVEIsStartVertex) { survivingPolyEdge = polyEdgeToSqueeze.CCWPolyEdge; } else { survivingPolyEdge = polyEdgeToSqueeze.CWPolyEdge; }
            polyEdgeToSqueeze.GetAllRadials(rRadialPolyEdges);
            IwExtent1d[] xUVIntervals = new IwExtent1d[rRadialPolyEdges.Size];
            // The intervals are saved before the squeeze, because the squeezed edges and their aux
            // data are no longer reachable afterwards. They are read back by index, so the radial
            // order of the surviving edge must match.
            for (int j = 0; j < rRadialPolyEdges.Size; j++) { TessAux pEdgeData = rRadialPolyEdges[j].m_pAuxData as TessAux; xUVIntervals[j] = pEdgeData.interval; }
            polyBrep.SqueezeEdge(polyEdgeToSqueeze, survivingVertex, false, false);
            survivingPolyEdge.GetAllRadials(rRadialPolyEdges);
            for (int i = 0; i < rRadialPolyEdges.Size; i++)
            {
                IwPolyEdge pEdge = rRadialPolyEdges[i]; TessAux pEdgeData = pEdge.m_pAuxData as TessAux;
                IwPolyEdge peUVRad = pEdgeData.uvPolyEdge; IwPolyEdge peUVToSqueeze = null; IwPolyVertex pvUVSV = null;
                // Decides which UV neighbour of the radial's UV edge collapses, and which of its
                // vertices survives, from which end of the 3D radial holds the surviving vertex.
                if ((bSVEIsStartVertex && survivingVertex == pEdge.EndVertex) ||
                    (!bSVEIsStartVertex && survivingVertex == pEdge.StartVertex))
                {
                    peUVToSqueeze = peUVRad.CCWPolyEdge; pvUVSV = peUVToSqueeze.EndVertex;
                }
                else
                {
                    peUVToSqueeze = peUVRad.CWPolyEdge; pvUVSV = peUVToSqueeze.StartVertex;
                }
                peUVRad.PolyBrep.SqueezeEdge(peUVToSqueeze, pvUVSV, false, false);
                // The surviving UV edge takes over the squeezed edge's end parameter, so its
                // interval grows to cover the span that was removed.
                if (peUVRad.StartVertex == pvUVSV) { pEdgeData.interval.Min = xUVIntervals[i].Min; }
                else if (peUVRad.EndVertex == pvUVSV) { pEdgeData.interval.Max = xUVIntervals[i].Max; }
            }
        }
        public static void MakeVertexSplitPolyEdge3D(HashSet<IwPolyEdge> optProcessedEdges, IwPolyBrep polyBrep, IwPolyEdge polyEdgeToSplit, double splitParameter,
                                                     out IwPolyEdge newPolyEdge1, out IwPolyEdge newPolyEdge2, out IwPolyVertex newPolyVertex, IwVector3d? optSplitPoint = null)
        {
            // The outputs stay null whenever the split is rejected, and callers test for null.
            newPolyEdge1 = null; newPolyEdge2 = null; newPolyVertex = null;
            IwPolyFace pPolyFace = polyEdgeToSplit.PolyFace; IwEdge pBrepEdge = GetTessAuxFromShadowPE(polyEdgeToSplit).edgeuse.Edge;
            pBrepEdge.Curve.EvaluatePoint(splitParameter, out IwVector3d p3DPointAtSplitParam);
            IwVector3d startP3D = polyEdgeToSplit.StartPoint; IwVector3d endP3D = polyEdgeToSplit.EndPoint;
            double dD3DSP = startP3D.DistanceBetween(p3DPointAtSplitParam); double dD3DSE = endP3D.DistanceBetween(p3DPointAtSplitParam);
            IwExtent1d rEdgeInterval = pBrepEdge.Interval;
            // A split is rejected if its point is within tolerance of either end vertex, or if the
            // parameter lies on or outside the edge's curve interval.
            if (dD3DSP < polyEdgeToSplit.StartVertex.Tolerance || dD3DSE < polyEdgeToSplit.EndVertex.Tolerance || rEdgeInterval.IsValueOnBoundary(splitParameter) || !rEdgeInterval.ContainsValue(splitParameter)) { return; }
            // dLowSplitP is the split's normalized position in the curve interval, and dHighSplitP
            // is its mirror, used for reversed edgeuses. For example, an interval of [2, 6] with a
            // split at 3 gives 0.25 and 0.75.
            rEdgeInterval.Inversion(splitParameter, out double dLowSplitP); double dHighSplitP = 1.0 - dLowSplitP;
            // A closed edge (start and end vertex are the same) counts as self-closing only when a
            // distinct radial uses the edge with the same orientation. The flag is passed to the
            // poly brep split.
            bool bSelfClosing = false; if (polyEdgeToSplit.StartVertex == polyEdgeToSplit.EndVertex)
            {
                IwPolyEdge pPolyEdgeRadial = polyEdgeToSplit.Radial;
                if (pPolyEdgeRadial != null && pPolyEdgeRadial != polyEdgeToSplit)
                {
                    TessAux pSPETessAux = GetTessAuxFromShadowPE(polyEdgeToSplit);
                    TessAux pRPETessAux = GetTessAuxFromShadowPE(pPolyEdgeRadial);
                    if (pSPETessAux != null & pRPETessAux != null)
                    {
                        if (pSPETessAux.edgeuse.Orientation == pRPETessAux.edgeuse.Orientation) { bSelfClosing = true; }
                    }
                }
            }
            IwPolyEdge newPolyEdge2_s;
            // The topology change is made under a lock on the poly brep, because DoSplitMT can
            // split edges of one brep from several tasks at once.
            lock(polyBrep)
            {
                // The override point replaces the curve point only for placing the new vertex. The
                // tolerance checks above still used the evaluated point.
                if (optSplitPoint.HasValue) { p3DPointAtSplitParam = optSplitPoint.Value; }
                polyBrep.MakeVertexSplitPolyEdge(polyEdgeToSplit, p3DPointAtSplitParam, bSelfClosing, out newPolyEdge2_s, out newPolyVertex);
            }
            // These arrays come from a recycle bin and are returned in finally, including on each
            // early return below.
            IwTArray<IwPolyEdge> pSplitPolyEdgeRadials = IwPolyEdge.Bin.RecycleArray(); IwTArray<IwPolyEdge> pRadialPolyEdges = IwPolyEdge.Bin.RecycleArray();
            try
            {
                polyEdgeToSplit.GetAllRadials(pSplitPolyEdgeRadials); newPolyEdge2_s.GetAllRadials(pRadialPolyEdges);
                newPolyEdge1 = polyEdgeToSplit; newPolyEdge2 = newPolyEdge2_s;
                // Entry i of each radial list is treated as the two halves of the same original
                // radial. Each piece that lacks aux data is given a copy of its partner's edgeuse
                // and interval, and its UV edge is split at the trim-curve point.
                for (int i = 0; i < pSplitPolyEdgeRadials.Size; i++)
                {
                    IwPolyEdge pPolyEdge1Radial = pSplitPolyEdgeRadials[i];
                    IwPolyEdge pPolyEdge2Radial = pRadialPolyEdges[i];
                    if (optProcessedEdges != null) { bool bAdded = optProcessedEdges.Add(pPolyEdge1Radial); bAdded = optProcessedEdges.Add(pPolyEdge2Radial); }
                    TessAux pPE1Data = GetTessAuxFromShadowPE(pPolyEdge1Radial);
                    TessAux pPE2Data;
                    if (pPE1Data != null)
                    {
                        // If the normalized split falls outside this radial's interval, the method
                        // returns at once, and the remaining radials keep their old intervals.
                        if (pPE1Data.edgeuse.Orientation == IwOrientationType.SameOrientation) { if (!pPE1Data.interval.ContainsValue(dLowSplitP)) { return; } }
                        else { if (!pPE1Data.interval.ContainsValue(dHighSplitP)) { return; } }
                        pPE2Data = new TessAux(); pPE2Data.edgeuse = pPE1Data.edgeuse; pPE2Data.interval = pPE1Data.interval; pPolyEdge2Radial.m_pAuxData = pPE2Data;
                        IwPolyEdge pPE1uv = pPE1Data.uvPolyEdge;
                        if (pPE1uv != null)
                        {
                            IwCurve pTrimCurve = pPE1Data.edgeuse.UVTrimCurve;
                            if (pTrimCurve != null)
                            {
                                pTrimCurve.EvaluatePoint(splitParameter, out IwVector3d pTrimPointUVAtSplitParam);
                                IwPolyEdge pUV2;
                                lock(pPE1uv.PolyBrep) { pPE1uv.PolyFace.MakeVertexSplitPolyEdge(pPE1uv, pTrimPointUVAtSplitParam, out pUV2, out IwPolyVertex pVertex2); }
                                Link3DAndUVPolyEdges(pPolyEdge2Radial, pUV2);
                            }
                        }
                    }
                    else
                    {
                        pPE2Data = GetTessAuxFromShadowPE(pPolyEdge2Radial); if (pPE2Data == null) { return; }
                        if (pPE2Data.edgeuse.Orientation == IwOrientationType.SameOrientation) { if (!pPE2Data.interval.ContainsValue(dLowSplitP)) { return; } }
                        else { if (!pPE2Data.interval.ContainsValue(dHighSplitP)) { return; } }
                        pPE1Data = new TessAux(); pPE1Data.edgeuse = pPE2Data.edgeuse; pPE1Data.interval = pPE2Data.interval; pPolyEdge1Radial.m_pAuxData = pPE1Data;
                        IwPolyEdge pPE2uv = pPE2Data.uvPolyEdge;
                        if (pPE2uv != null)
                        {
                            pPE2Data.edgeuse.UVTrimCurve.EvaluatePoint(splitParameter, out IwVector3d pTrimPointUVAtSplitParam);
                            IwPolyEdge pUV2;
                            lock(pPE2uv.PolyBrep) { pPE2uv.PolyFace.MakeVertexSplitPolyEdge(pPE2uv, pTrimPointUVAtSplitParam, out pUV2, out IwPolyVertex pVertex2); }
                            Link3DAndUVPolyEdges(pPolyEdge1Radial, pUV2);
                        }
                    }
                    // When the second piece starts at the new vertex, it follows the first one
                    // along the poly edge. For a same-oriented edgeuse with low = 0.25, the first
                    // piece gets [min, 0.25] and the second [0.25, max].
                    if (pPolyEdge2Radial.StartVertex == newPolyVertex)
                    {
                        if (pPE1Data.edgeuse.Orientation == IwOrientationType.SameOrientation)
                        {
                            pPE1Data.interval.SetMinMax(pPE1Data.interval.Min, dLowSplitP);
                            pPE2Data.interval.SetMinMax(dLowSplitP, pPE2Data.interval.Max);
                        }
                        else
                        {
                            // Edge case check. newPolyEdge2 is return pointer
                            if (i == 0) { newPolyEdge1 = newPolyEdge2_s; newPolyEdge2 = polyEdgeToSplit; }
                            // Example: low 0.25 gives high 0.75, so the first piece gets [min,
                            // 0.75] and the second [0.75, max].
                            pPE1Data.interval.SetMinMax(pPE1Data.interval.Min, dHighSplitP);
                            pPE2Data.interval.SetMinMax(dHighSplitP, pPE2Data.interval.Max);
                        }
                    }
                    else
                    {
                        // Here the second piece comes before the first along the poly edge, so the
                        // interval bounds are assigned the other way round.
                        if (pPE2Data.edgeuse.Orientation == IwOrientationType.SameOrientation)
                        {
                            pPE2Data.interval.SetMinMax(pPE2Data.interval.Min, dLowSplitP);
                            pPE1Data.interval.SetMinMax(dLowSplitP, pPE1Data.interval.Max);
                        }
                        else
                        {
                            // Edge case check. newPolyEdge2 is return pointer
                            if (i == 0) { newPolyEdge1 = newPolyEdge2_s; newPolyEdge2 = polyEdgeToSplit; }
                            pPE1Data.interval.SetMinMax(dHighSplitP, pPE1Data.interval.Max);
                            pPE2Data.interval.SetMinMax(pPE2Data.interval.Min, dHighSplitP);
                        }
                    }
                }
            }
            finally
            {
                IwPolyEdge.Bin.RecycleArray(pSplitPolyEdgeRadials); IwPolyEdge.Bin.RecycleArray(pRadialPolyEdges);
            }
        }
        public void CreateFaceTessCacheTest(IwFace pFace, IwTArray<IwSurface> copies)
        {
            copies.ReSet();
            IwSurface pSurface = pFace.Surface;
            // Fills copies with 500 copies of the face's surface after clearing it.
            for (int i = 0; i < 500; i++) { pSurface.Copy(out IwSurface pSrfCopy); copies.Add(pSrfCopy); }
        }
        public void CreateFaceTessCache(IwFace pFace)
        {
            IwSurface pSurface = pFace.Surface;
            // The angle tolerance is converted from degrees to radians. For example, 15 degrees
            // becomes about 0.2618.
            IwTessSrfCache pTessSrfCache = new IwTessSrfCache(pFace, null, m_rSurfaceTess, m_rSurfaceTess.m_dChordHeight,
                m_rSurfaceTess.m_dAngleToleranceDegrees * Math.PI / 180.0, m_rSurfaceTess.m_dMaxEdgeLength3D, m_rSurfaceTess.m_dMinEdgeLength3D,
                m_rSurfaceTess.m_dMinEdgeLengthRatioUV, m_rSurfaceTess.m_dMaxAspectRatio, TessellationPerformance);
            if (IwTessPerformanceType.Quality == TessellationPerformance) { pTessSrfCache.m_dStartFastSubdivisionAngleDeg = 10.0; }
            // Surfaces below degree 3 in both directions get 20 degrees, even in Quality mode,
            // which would otherwise have set 10.
            if (pSurface.GetDegree(IwSrfParamType.UDirection) < 3) { if (pSurface.GetDegree(IwSrfParamType.VDirection) < 3) { pTessSrfCache.m_dStartFastSubdivisionAngleDeg = 20.0; } }
            if (pFace.IsNaturallyTrimmed())
            {
                if (IwTessPerformanceType.Quality == TessellationPerformance)
                {
                    // In Quality mode a naturally trimmed face gets a huge threshold, and this
                    // path registers the cache before building its tree.
                    pTessSrfCache.m_dStartFastSubdivisionAngleDeg = 1.7976931348623158e+307;
                    lock(m_faceCaches) { m_faceCaches.Add(pFace, pTessSrfCache); }
                    pTessSrfCache.BuildTree(); return;
                }
            }
            IwAssert.NotNull(pTessSrfCache);
            pTessSrfCache.BuildTree();
            lock(m_faceCaches) { m_faceCaches.Add(pFace, pTessSrfCache); }
        }
        /// <summary>
        /// Works through a stack that starts with one edge. For each popped edge, it splits the
        /// first radial whose face cache reports more than one interval between the radial's ends,
        /// then pushes both halves, so each half is checked again until the cache is satisfied.
        /// </summary>
        public IwStatus SubdividePolyEdgeUsingCaches(HashSet<IwPolyEdge> proessedEdges, IwPolyEdge polyEdgeToSubdivide, double subdivisionRatio, IwTArray<IwPolyEdge> polyEdges, IwTArray<IwPolyEdge> radials)
        {
            try
            {
                polyEdges.ReSet(); polyEdges.Add(polyEdgeToSubdivide);
                IwPolyBrep pPolyBrep = polyEdgeToSubdivide.PolyBrep;
                while (polyEdges.Size > 0)
                {
                    IwPolyEdge pNextPolyEdge = polyEdges.LastElement; polyEdges.RemoveLast();
                    // The radials are fetched again for each popped edge, because earlier splits
                    // change the topology.
                    pNextPolyEdge.GetAllRadials(radials);
                    foreach (var r in radials)
                    {
                        TessAux pEdgeData = GetTessAuxFromShadowPE(r);
                        if (pEdgeData != null)
                        {
                            pEdgeData.NormalizedEvaluate(0.0, true, out IwVector3d xPoint1);
                            pEdgeData.NormalizedEvaluate(1.0, true, out IwVector3d xPoint2);
                            IwEdgeuse pEdgeUse = GetEdgeuseFromShadowPE(r);
                            if (pEdgeUse != null)
                            {
                                IwFace pFace = pEdgeUse.Face;
                                IwTessSrfCache ptessSrfCache = m_faceCaches[pFace];
                                if (ptessSrfCache != null)
                                {
                                    CheckAgainstSurfaceCache(ptessSrfCache, xPoint1, xPoint2, subdivisionRatio, false, out int nNumIntervals);
                                    if (nNumIntervals > 1)
                                    {
                                        if (TessellationAlgorithm == IwTessAlgorithmType.CornerCutting)
                                        {
                                            // The loop breaks right after a split so the now-stale
                                            // radial list is no longer iterated. A rejected split
                                            // also breaks without pushing anything, which ends the
                                            // work for that edge.
                                            try { MakeVertexSplitPolyEdge3D(proessedEdges, pPolyBrep, r, pEdgeData.Get3DParameter(0.5), out IwPolyEdge newPE1, out IwPolyEdge newPE2, out IwPolyVertex newPV); if (newPE1 == null) { break; } polyEdges.Add(newPE1); polyEdges.Add(newPE2); break; }
                                            catch { continue; }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch { IwAssert.Message("will not throw"); }
            return IwStatus.Success;
        }
        /// <summary>
        /// Works like SubdividePolyEdgesUsingCaches, but against a single face cache and without
        /// visiting radials. An edge is halved only when the cache reports more than three
        /// intervals. The array is consumed as a stack, so it is empty on return.
        /// </summary>
        public IwStatus SubdividePolyEdges(IwTArray<IwPolyEdge> polyEdges, double subdivisionRatio, IwFace pFace, IwPolyBrep polyBrep)
        {
            IwTessSrfCache ptessSrfCache = m_faceCaches[pFace]; IwAssert.NotNull(ptessSrfCache);
            while (polyEdges.Size > 0)
            {
                IwPolyEdge pNextPolyEdge = polyEdges.LastElement; polyEdges.RemoveLast();
                TessAux pEdgeData = GetTessAuxFromShadowPE(pNextPolyEdge);
                if (pEdgeData != null)
                {
                    pEdgeData.NormalizedEvaluate(0.0, true, out IwVector3d xPoint1);
                    pEdgeData.NormalizedEvaluate(1.0, true, out IwVector3d xPoint2);
                    CheckAgainstSurfaceCache(ptessSrfCache, xPoint1, xPoint2, subdivisionRatio, false, out int nNumIntervals);
                    if (nNumIntervals > 3)
                    {
                        if (TessellationAlgorithm == IwTessAlgorithmType.CornerCutting)
                        {
                            // Only pieces from a successful split are pushed back, so the loop
                            // ends once no edge exceeds the threshold or every remaining split is
                            // rejected.
                            try { MakeVertexSplitPolyEdge3D(null, polyBrep, pNextPolyEdge, pEdgeData.Get3DParameter(0.5), out IwPolyEdge newPE1, out IwPolyEdge newPE2, out IwPolyVertex newPV); if (newPE1 != null) { polyEdges.Add(newPE1); polyEdges.Add(newPE2); } }
                            catch { continue; }
                        }
                    }
                }
            }
            return IwStatus.Success;
        }
        public IwStatus CreateFaceUVSegments(IwFace pFace, IwPolyBrep polyBrep, IwPolyFace polyFace)
        {
            try
            {
                IwTArray<IwPolyEdge> rPolyEdgesUV = new IwTArray<IwPolyEdge>(256);
                polyFace.GetPolyEdges(rPolyEdgesUV);
                double dSubdivisionRatio = 1.1;
                // SubdividePolyEdges pops from the end, so the array is reversed first, which
                // makes the face's edges processed in their original order.
                rPolyEdgesUV.ReverseArray();
                if (IwStatus.Success != SubdividePolyEdges(rPolyEdgesUV, dSubdivisionRatio, pFace, polyBrep)) { return IwStatus.Error; }
            }
            catch
            {
                return IwStatus.Error;
            }
            return IwStatus.Success;
        }
        /// <summary>
        /// Collects the endpoints of each segment for which SegmentPoint2DSide reports location 2
        /// against the other segment. An endpoint is kept only when it maps to a topological B-rep
        /// vertex, and each output is cleared first.
        /// </summary>
        public static void FindInsideOutTopoVertices(IwPolyEdge cpSeg1, IwPolyEdge cpSeg2, IwTArray<IwPolyVertex> rSeg1BadVerts, IwTArray<IwPolyVertex> rSeg2BadVerts)
        {
            rSeg1BadVerts.ReSet(); rSeg2BadVerts.ReSet();
            IwVector3d seg1Start = cpSeg1.StartPoint; IwVector3d seg1End = cpSeg1.EndPoint;
            IwVector3d seg2Start = cpSeg2.StartPoint; IwVector3d seg2End = cpSeg2.EndPoint;
            IwGeometryUtilities.SegmentPoint2DSide(seg1Start, seg1End, seg2Start, out int nLoc);
            if (nLoc == 2)
            {
                IwPolyVertex vi = cpSeg2.StartVertex; IwVertexuse pVertexUse = GetPolyEdgeVU(cpSeg2);
                if (pVertexUse != null) { IwVertex pVertex = pVertexUse.Vertex; if (pVertex != null) { if (pVertex.IsTopologicalVertex()) { rSeg2BadVerts.Add(vi); } } }
            }
            IwGeometryUtilities.SegmentPoint2DSide(seg1Start, seg1End, seg2End, out nLoc);
            if (nLoc == 2)
            {
                // An end vertex is looked up through the CCW neighbour, just as a start vertex is
                // looked up through the segment itself.
                IwPolyVertex vi = cpSeg2.EndVertex; IwVertexuse pVertexUse = GetPolyEdgeVU(cpSeg2.CCWPolyEdge);
                if (pVertexUse != null) { IwVertex pVertex = pVertexUse.Vertex; if (pVertex != null) { if (pVertex.IsTopologicalVertex()) { rSeg2BadVerts.Add(vi); } } }
            }
            IwGeometryUtilities.SegmentPoint2DSide(seg2Start, seg2End, seg1Start, out nLoc);
            if (nLoc == 2)
            {
                IwPolyVertex vi = cpSeg1.StartVertex; IwVertexuse pVertexUse = GetPolyEdgeVU(cpSeg1);
                if (pVertexUse != null) { IwVertex pVertex = pVertexUse.Vertex; if (pVertex != null) { if (pVertex.IsTopologicalVertex()) { rSeg1BadVerts.Add(vi); } } }
            }
            IwGeometryUtilities.SegmentPoint2DSide(seg2Start, seg2End, seg1End, out nLoc);
            if (nLoc == 2)
            {
                IwPolyVertex vi = cpSeg1.EndVertex; IwVertexuse pVertexUse = GetPolyEdgeVU(cpSeg1.CCWPolyEdge);
                if (pVertexUse != null) { IwVertex pVertex = pVertexUse.Vertex; if (pVertex != null) { if (pVertex.IsTopologicalVertex()) { rSeg1BadVerts.Add(vi); } } }
            }
        }
    }
}
