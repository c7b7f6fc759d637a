using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.BrepOperations
{
    public partial class IwTess : IwAObject
    {
        /// <summary>
        /// Generate a 2D polygon from a face of a brep.  The tolerance used is the face tolerance.
        /// </summary>
        /// <param name="pFace"> The face </param>
        /// <param name="polyBrep3d">The triangulated 3D polybrep of this face, from the 3D tessellation
        /// of the advanced topology brep that this 2D polybrep will belong to.</param>
        public IwStatus MakePolygon(IwFace pFace, IwPolyBrep polyBrep3d, IwPolyFace polyFace3d, double dTolerance, out IwPolyBrep rpPolyBrep, out IwPolyFace rpPolyFace)
        {
            // Any exception thrown below is caught at the end of the method, which nulls both
            // outputs and returns Error. Only the two lookups that find no TessAux return Error
            // without reaching that handler.
            try
            {
                IwPolyBrep pPolyBrep = new IwPolyBrep(dTolerance);
                // The flag marks this polybrep as a parameter-space polybrep, so its points are
                // read as (u, v) in x and y.
                pPolyBrep.Is2DPolyBrep = true;

                // Both outputs are nulled before any return that can occur inside the try, so a
                // caller that receives Error never sees a half-built result.
                rpPolyFace = null;
                rpPolyBrep = null;

                // Get the cache associated with this brep face.
                IwTessSrfCache pSrfCache = m_faceCaches[pFace];
                // Every face processed here needs a surface cache, because the iso-line split pass
                // below reads it for each boundary edge it examines.
                IwAssert.NotNull(pSrfCache);

                IwPolyFace pPolyFace = new IwPolyFace(dTolerance, pPolyBrep, null, null);

                // Set Face pointer for later traversal. 
                pPolyFace.m_pFace = pFace;

                IwTArray<IwPolyEdge> pPolyEdges = new IwTArray<IwPolyEdge>(256);
                IwTArray<IwPolyLoop> pPolyLoops = new IwTArray<IwPolyLoop>();
                IwTArray<IwPolyEdge> pTessellationBoundaryEdges = new IwTArray<IwPolyEdge>(64);

                polyFace3d.GetPolyLoops(pPolyLoops);

                // Loop 0 is treated as the outer loop and every later loop as a hole, as the
                // orientation assignment further down shows. This relies on the order in which
                // GetPolyLoops returns the loops.
                int loopCount = pPolyLoops.Size;
                for (int loop = 0; loop < loopCount; ++loop)
                {
                    IwPolyLoop pPolyLoop = pPolyLoops[loop];

                    // While stitching polygon boundaries, all PolyVertices should already be associated with their counterpart edgeuses. 

                    if (pPolyLoop.IsVertexLoop())
                    {
                        IwPolyEdge pPolyEdge = pPolyLoop.FirstPolyEdge;
                    }
                    else // we have a regular polyedge loop
                    {
                        // Use the visible edges of the trimmed polygons, because if we let the tessellation
                        // use its internal data for trimmed polygons it can do weird things.  The 2D polybrep
                        // of a trimmed surface (e.g. trimmed cylinder) during tessellation may contain triangles
                        // that fold over each other, even though the trim boundaries look fine.  The weird thing
                        // is that these triangles cannot be detected in 3D.

                        pPolyLoop.GetPolyEdges(pPolyEdges);

                        // Example of how the following assert can be triggered:
                        // A trimmed cylinder may have a 3d triangle edge that lies exactly along the transition
                        // between two surface patches, coinciding exactly with the 2d trimming curve.
                        // In such a case the 3d triangle edge will show up as a redundant vertex in the 2d 
                        // triangulation boundary.  (Ugly assumption: the patches for a natural or cylindrical surface 
                        // will have breaks at the end of Pi).  This can be fixed by simply dissecting the 2D polyedge
                        // in two before adding it to the 2D polybrep (so this assert should be taken out).  (Problem: it 
                        // is not obvious if this is OK in all cases.)

                        if (pPolyEdges.Size == 2)
                        {
                            // A loop of only two edges would enclose no area in 2D. Splitting each
                            // edge at its midpoint in the 3D polybrep turns it into a four-edge
                            // loop, and the edge list is then fetched again to pick up the new
                            // edges.
                            MakeVertexMidPointSplitPolyEdge3D(polyBrep3d,
                                pPolyEdges[0], out IwPolyEdge pNewPolyEdge1, out IwPolyEdge pNewPolyEdge2, out IwPolyVertex pNewPolyVertex);
                            MakeVertexMidPointSplitPolyEdge3D(polyBrep3d, 
                                pPolyEdges[1], out pNewPolyEdge1, out pNewPolyEdge2, out pNewPolyVertex);
                            pPolyLoop.GetPolyEdges(pPolyEdges);
                        }

                        // After the midpoint splits this assert should hold. If it still fails,
                        // the loop is skipped rather than producing a degenerate polygon.
                        IwAssert.Assert(pPolyEdges.Size != 2, 
                            "In constructing the trimmed polygon, a PolyLoop has a redundant PolyVertex");

                        if (pPolyEdges.Size != 2)
                        {
                            // Start a new loop in the 2D PolyBrep
                            pPolyFace.StartEdgeLoop(out IwPolyLoop pNewPolyLoop);

                            // The orientation is recorded on the new 2D loop.
                            if (loop > 0)
                            {
                                // Setting this to opposite for the time being.
                                pNewPolyLoop.m_eOrientation = IwOrientationType.OppositeOrientation;
                            }
                            else
                            {
                                // Setting this to same for the time being.
                                pNewPolyLoop.m_eOrientation = IwOrientationType.SameOrientation;
                            }

                            // The last edge's end point becomes the running "previous point" for
                            // the first edge. Because the loop is closed, the first 2D edge then
                            // starts where the last one ends.
                            IwPolyEdge pAux = pPolyEdges.LastElement;
                            IwVector3d rVertex3 = new IwVector3d();

                            // error look up.
                            TessAux tessAux = GetTessAuxFromShadowPE(pAux);
                            if (tessAux == null)
                            {
                                return IwStatus.Error;
                            }

                            // NormalizedEvaluate with parameter 1.0 gives the end of the edge's
                            // parameter curve, and with 0.0 gives its start. The points are in UV,
                            // with u in x and v in y.
                            tessAux.NormalizedEvaluate(1.0, true, out rVertex3);
                            // Track if any non-tolerant points have been skipped
                            IwVector3d skippedPoint = new IwVector3d();
                            IwPolyVertex skippedPolyVertex = null;

                            int polyEdgeCount = pPolyEdges.Size;
                            for (int polyEdge = 0; polyEdge < polyEdgeCount; ++polyEdge)
                            {
                                // Build the 2D PolyBrep from the trimmed 3D tessellation.
                                IwPolyEdge pBorderEdge = pPolyEdges[polyEdge];
                                // The lock on the 3D border edge serializes the creation of this
                                // edge's UV counterpart and its linking. A 3D border edge can be
                                // shared with a neighbouring face processed on another thread.
                                lock (pBorderEdge)
                                {
                                    TessAux pTessAux = GetTessAuxFromShadowPE(pBorderEdge);
                                    // error lookup
                                    if (pTessAux == null)
                                    {
                                        return IwStatus.Error;
                                    }

                                    pTessAux.NormalizedEvaluate(0.0, true, out IwVector3d startPoint);
                                    pTessAux.NormalizedEvaluate(1.0, true, out IwVector3d endPoint);

                                    // Check for isoline pollution: this happens sometimes when a trim curve exactly
                                    // lines up with an edge becasue the 3D tessellation is constructed first.  To fix
                                    // the edge, we could dissect the edge again.

                                    IwPeriodicUVDomain pUVDomain = pFace.Surface.PeriodicUVDomain;

                                    // A boundary segment whose two ends fall on opposite sides of
                                    // a periodic seam would wrap across the whole domain. Only an
                                    // assert flags this case, and processing carries on.
                                    if (pUVDomain.IsLineCrossingUPeriod(startPoint.x, endPoint.x))
                                    {
                                        IwAssert.Fails();
                                    }

                                    if (pUVDomain.IsLineCrossingVPeriod(startPoint.y, endPoint.y))
                                    {
                                        IwAssert.Fails();
                                    }

                                    // Check for non-tolerant points on the boundary.
                                    //
                                    // In certain cases we can have three collinear points, such as:
                                    //    (A)       a   (C)      b
                                    //    ------*-------*---------*----
                                    // . If B and C are independent points, chances are that the point B
                                    // was generated by the tessellator, in which case we can remove B safely.
                                    double separation = startPoint.DistanceBetween(rVertex3);
                                    bool bOK = true;
                                    // A gap is only bridged once the running point is more than
                                    // 10000 × tolerance away from this edge's start. For example,
                                    // with tolerance 1e-6 the gap must exceed 0.01 in UV.
                                    if (separation > dTolerance * 10000)
                                    {
                                        IwVector3d diff = rVertex3 - startPoint;

                                        // Check whether the new point is outside the  segment on the 
                                        // left (A & C are bad candidates)
                                        IwGeometryUtilities.SegmentPointDistance(startPoint, rVertex3, endPoint, out double xFall, out double dummy);

                                        // If the previous point lies within tolerance of the line
                                        // through this edge, or this edge's end lies within
                                        // tolerance of the line from start to the previous point,
                                        // the three points are nearly collinear. In that case no
                                        // bridging edge is inserted.
                                        if (xFall < dTolerance)
                                        {
                                            bOK = false;
                                        }
                                        else
                                        {
                                            IwGeometryUtilities.SegmentPointDistance(startPoint, endPoint, rVertex3, out xFall, out dummy);
                                            if (xFall < dTolerance)
                                            {
                                                bOK = false;
                                            }
                                        }

                                        // The Natural algorithm never inserts bridging edges. The
                                        // gap is left for AddEdge to join directly.
                                        if (TessellationAlgorithm == IwTessAlgorithmType.Natural)
                                        {
                                            bOK = false;
                                        }

                                        if (bOK)
                                        {
                                            pNewPolyLoop.AddEdge(dTolerance, rVertex3, startPoint, null, null, pPolyBrep, out IwPolyEdge pTempEdge, ref skippedPoint, skippedPolyVertex, out skippedPolyVertex);
                                            pTessellationBoundaryEdges.Add(pTempEdge);
                                            // After bridging, the running point moves to this
                                            // edge's start, so the edge added below begins exactly
                                            // where the bridge ended.
                                            rVertex3 = startPoint;
                                        }
                                    }

                                    // The running point advances before AddEdge runs, so the next
                                    // edge still chains from this end point even if AddEdge throws
                                    // and this edge is dropped.
                                    IwVector3d pOldStartPoint = rVertex3;
                                    rVertex3 = endPoint;
                                    try
                                    {
                                        pNewPolyLoop.AddEdge(dTolerance, pOldStartPoint, endPoint, null, null, pPolyBrep, out IwPolyEdge pNewPolyEdge, ref skippedPoint, skippedPolyVertex, out skippedPolyVertex);

                                        if (TessellationAlgorithm == IwTessAlgorithmType.Natural)
                                        {
                                            // For the natural tessellation, we need all the boundary polyedges to check
                                            // for line-up with vertices inside the patch.
                                            pTessellationBoundaryEdges.Add(pNewPolyEdge);
                                        }

                                        // This records the correspondence between the 3D border
                                        // edge and its new UV edge. The seam split pass below
                                        // relies on it when it reads m_pAuxData to split the
                                        // matching 3D edge as well.
                                        Link3DAndUVPolyEdges(pBorderEdge, pNewPolyEdge);
                                    }
                                    catch
                                    {
                                        // Ignore exceptions on this edge, e.g. coincident vertices or failure to make the polygon.
                                    }
                                }
                            }

                            // Finish the polygon loop.
                            pNewPolyLoop.FinishEdgeLoop(pPolyBrep, skippedPoint);
                        }
                    }
                }   // end of for loop

                // Force some vertices on SBUV seam edges if necessary
                IwVector3d tol = new IwVector3d(1.0, 1.0, 1.0);

                // Only edges in this list are examined. For the Natural algorithm that means all
                // trim edges, but for the other algorithms only the bridging edges are examined.
                int k = 0;
                while (k < pTessellationBoundaryEdges.Size)
                {
                    IwPolyEdge pEdge = pTessellationBoundaryEdges[k];
                    IwVector3d start = pEdge.StartPoint;
                    IwVector3d end = pEdge.EndPoint;

                    // Only axis-parallel edges, that is edges of constant u or constant v, are
                    // checked against iso-lines. Any other edge is only subdivided when the
                    // CornerCutting algorithm is used.
                    if (IwMath.AreSame(end.x, start.x) || IwMath.AreSame(end.y, start.y))
                    {
                        IwExtent1d pt = new IwExtent1d(0.0, 1.0);
                        pEdge.GetLine(out IwVector3d vsat, out IwVector3d vsdu);

                        IwTArray<double> rIsoSplits = new IwTArray<double>(256);

                        if (TessellationAlgorithm == IwTessAlgorithmType.Natural)
                        {
                            if (GetEdgeuseOfUVPolyEdge(pEdge) == null)
                            {
                                // Under Natural, edges that already belong to a brep edgeuse are
                                // not split along iso-lines.
                                FindIsoLineSplits(pEdge, pSrfCache, vsat, vsdu, pt, rIsoSplits);
                            }
                        }
                        else
                        {
                            FindIsoLineSplits(pEdge, pSrfCache, vsat, vsdu, pt, rIsoSplits);
                        }
                        IwPolyEdge pSplitter = pEdge;

                        // Skip start and end.
                        for (int j = 1; j + 1 < rIsoSplits.Size; ++j)
                        {
                            // vsat is the edge's start and vsdu the vector from start to end. For
                            // example, with a start of (0,0), a direction of (0,2) and a split at
                            // 0.25, the split point is (0,0.5).
                            IwVector3d vsplit = vsat + rIsoSplits[j] * vsdu;
                            IwPolyEdge pDummy = pSplitter.m_pAuxData as IwPolyEdge;
                            if (pDummy != null)
                            {
                                // The matching 3D edge is split at the same parameter, so the 2D
                                // boundary and the 3D mesh border keep identical vertex sequences.
                                MakeVertexSplitPolyEdge3D(null, polyBrep3d, pDummy, rIsoSplits[j],
                                    out IwPolyEdge pTempPolyEdgeStart, out IwPolyEdge pTempPolyEdgeEnd, out IwPolyVertex pVertex);
                                pSplitter.PolyFace.MakeVertexSplitPolyEdge(pSplitter, vsplit, out IwPolyEdge pPolyInner, out IwPolyVertex rpVertex);

                                // Splitting continues on the inner piece only when it actually
                                // starts at the split point. Otherwise the same edge is split
                                // again at the next parameter.
                                if (pPolyInner.StartPoint.DistanceBetween(vsplit) < pPolyInner.Tolerance)
                                {
                                    pSplitter = pPolyInner;
                                }
                            }
                            else
                            {
                                // A split closer than 1e-12 to either end, which is 1e-24 when
                                // squared, would create a zero-length edge, so it is skipped.
                                if (vsplit.DistanceBetweenSquared(vsat) < 1.0e-24)
                                {
                                    continue;
                                }

                                if (vsplit.DistanceBetweenSquared(vsat + vsdu) < 1.0e-24)
                                {
                                    continue;
                                }

                                // Make the boundary split
                                pSplitter.PolyFace.MakeVertexSplitPolyEdge(pSplitter, vsplit, out IwPolyEdge pPolyInner, out IwPolyVertex rpVertex);

                                pSplitter = pPolyInner;
                            }
                        }
                    }
                    else if (TessellationAlgorithm == IwTessAlgorithmType.CornerCutting)
                    {
                        TrySubdivideManifoldEdge(pEdge, tol, pSrfCache, null);
                    }
                    k++;
                }

                // The outputs are only assigned once every loop and every split has completed
                // without throwing.
                rpPolyBrep = pPolyBrep;
                rpPolyFace = pPolyFace;
            }
            catch
            {
                rpPolyBrep = null;
                rpPolyFace = null;
                IwAssert.Message("Failure in trimmed polygon construction.  Consider increasing linear scene tolerance.");
                return IwStatus.Error;
            }

            return IwStatus.Success;
        }


        
        /// <summary>
        /// Generate a 2D polygon from a face of a brep using the composite UV curves.  Tolerance used is face tolerance.
        /// </summary>
        /// <param name="pFace"> Face to construct 2D polybrep for</param>
        /// <param name="polyBrep3d">The triangulated 3D polybrep of this face, from the 3D tessellation
        /// of the advanced topology brep that this 2D polybrep will belong to.</param>
        public IwStatus MakePolygonWithUVComposites(IwFace pFace, IwPolyBrep polyBrep3d, IwPolyFace polyFace3d, double dTolerance, out IwPolyBrep rpPolyBrep, IwTArray<IwPolyFace> rpPolyFaces)
        {
            //Create a new 2d polybrep
            IwPolyBrep pPolyBrep = new IwPolyBrep(dTolerance);
            pPolyBrep.Is2DPolyBrep = true;

            // Set output pointer to null.
            rpPolyBrep = null;

            // Get the cache associated with this brep face.
            IwTessSrfCache pSrfCache = m_faceCaches[pFace];
            IwAssert.NotNull(pSrfCache);

            IwTArray<IwPolyEdge> rPolyEdges = new IwTArray<IwPolyEdge>(256);
            IwTArray<IwPolyLoop> rPolyLoops = new IwTArray<IwPolyLoop>();
            IwTArray<IwPolyEdge> pTessellationBoundaryEdges = new IwTArray<IwPolyEdge>(64);
            IwTArray<IwUVCompositeCurve> pTrimBoundaryCurves;

            // Generate uv composite trim boundary curves if need be
            if(pFace.TrimBoundary == null)
            {
                try
                {
                    // Cause composite curves to be created, if they don't already exist.
                    pFace.CreateTrimBoundary();
                }
                catch
                {
                    return IwStatus.Error;
                }
            }
            pTrimBoundaryCurves = pFace.TrimBoundary;

            // Split composites which need to be split - those that contain components of different edgeuses
            int k = 0;
            while(k < pTrimBoundaryCurves.Size)
            {
                // Each composite is replaced by a copy, so the splits and insertions below change
                // the copy and not the composite the face originally held.
                pTrimBoundaryCurves[k] = new IwUVCompositeCurve(pTrimBoundaryCurves[k]);
                k++;
            }

            polyFace3d.GetPolyEdges(rPolyEdges);

            // Used for edge replacements in the event that they are not within tolerance
            IwVector3d tol = new IwVector3d(1.0, 1.0, 1.0);
            HashSet<IwEdgeuse> edgeuseSet = new HashSet<IwEdgeuse>();
            HashSet<IwPolyEdge> associatedEdgesSet = new HashSet<IwPolyEdge>();
            // For every composite...
            foreach(IwUVCompositeCurve pComposite in pTrimBoundaryCurves)
            {
                edgeuseSet.Clear();
                associatedEdgesSet.Clear();
                List<IwEdgeuse> pCompositesEdgeuses = new List<IwEdgeuse>();
                Dictionary<IwEdgeuse, List<IwUVComponentCurve>> pEdgeuseHashToComponentsHash = new Dictionary<IwEdgeuse, List<IwUVComponentCurve>>();

                foreach (IwUVComponentCurve pComponent in pComposite.Components)
                {
                    // A component without a TessAux is left out of the edgeuse grouping. It still
                    // adds an edge to the loop below, but it is never linked to a 3D edge.
                    TessAux pTessAux = pComponent.AuxData as TessAux;

                    // UVComponentCurve may not have associated TessAux due to a split on one of the composite's curves during a model
                    // repair process. Only use UV curves with associated TessAux.
                    

                    if (pTessAux != null)
                    {
                        IwEdgeuse pEdgeuse = pTessAux.edgeuse;

                        // See if we've already found components associated with this edgeuse.
                        if (!edgeuseSet.Contains(pEdgeuse))
                        {
                            pCompositesEdgeuses.Add(pEdgeuse);
                            List<IwUVComponentCurve> rComponentCurves = new List<IwUVComponentCurve>();
                            rComponentCurves.Add(pComponent);
                            pEdgeuseHashToComponentsHash.Add(pEdgeuse, rComponentCurves);
                            bool hashWasAdded = edgeuseSet.Add(pEdgeuse);
                            IwAssert.Assert(hashWasAdded, "Hash added to Hashset<IwEdgeuse> somehow when it should have been there already.");
                        }
                        else // Add the componenet we're looking at to this edgeuse's list of components.
                        {
                            pEdgeuseHashToComponentsHash[pEdgeuse].Add(pComponent);
                        }

                    }
                    else
                    {
                        // No TessAux, so not visible.
                        continue;
                    }

                }

                // The composite is closed, so its end point is where the first component starts.
                // It therefore seeds the running point of the loop.
                IwVector3d startPoint = pComposite.EndPoint; // The trimming curves will be all C0, so last.Xyz == first.Xyz

                foreach(IwEdgeuse pCompositeEdgeuse in pCompositesEdgeuses)
                {
                    foreach (IwPolyEdge pTessBoundaryPolyEdge in rPolyEdges)
                    {
                        // Is this PolyEdge associated with this edgeuse?
                        // If so, assure  that the trim boundaries and polybrep border Polyedges are split identically and in the right order!
                        if (!associatedEdgesSet.Contains(pTessBoundaryPolyEdge))
                        {
                            TessAux pTessAux = GetTessAuxFromShadowPE(pTessBoundaryPolyEdge);

                            // Make sure it's associated with the edgeuse we're looking at and isn't just a point, etc.
                            if (pTessAux == null || pTessAux.edgeuse != pCompositeEdgeuse)
                            {
                                continue;
                            }


                            // Start and end are taken deliberately from Max and Min of the 3D
                            // interval, because border edges run opposite to the component curves.
                            double start = pTessAux.interval.Max;
                            double end = pTessAux.interval.Min;

                            foreach (IwUVComponentCurve pComponentCurve in pEdgeuseHashToComponentsHash[pCompositeEdgeuse])
                            {
                                TessAux compAux = pComponentCurve.AuxData as TessAux;
                                if (compAux == null)
                                {
                                    IwAssert.Fails();
                                }

                                // The epsilon scales with the interval's upper bound and is never
                                // smaller than 1e-11. For example, a maximum of 500 gives 5e-10.
                                double endEpsilon = Math.Max(compAux.interval.Max, 10.00) * 1.0e-12;

                                if (compAux.interval.ContainsValue(start - endEpsilon))
                                {
                                    // If the start lies strictly inside the component interval,
                                    // the border edge ends partway along the component, so the
                                    // component is cut at the matching 3D parameter.
                                    if (compAux.interval.ContainsValue(start + endEpsilon))
                                    {
                                        // We have an edge-overlapping curve that needs to be split. The 3D tessellation boundary curve
                                        // doesn't line up with the edge, so the UV curve must be split.

                                        double pLineup3d = pTessAux.Get3DParameter(1.0);

                                        IwExtent1d pHigherExt = new IwExtent1d(pLineup3d, pComponentCurve.CurveInterval.Max);

                                        // The current component is shortened to [Min, lineup] and
                                        // the new component covers [lineup, old Max]. Both receive
                                        // a fresh TessAux so that no interval ends up with Min
                                        // greater than Max.
                                        pComponentCurve.CurveInterval.Max = pLineup3d;

                                        // Modify components accordingly, because they don't work if the min > max. 
                                        pComponentCurve.AuxData = new TessAux(compAux.edgeuse, pComponentCurve.CurveInterval);

                                        TessAux pHigherInterval = new TessAux(compAux.edgeuse, pHigherExt);

                                        // Find the correct components in the composite curve and insert this new one.
                                        int curIndex, nextIndex;

                                        // Is the component curve oriented the same as the tessellation boundary polyedge? If so, the
                                        // next component has a lesser index (since the polyedges are stored in loops opposite of their
                                        // orientation, we'll do this to keep things sensible for now.
                                        if (pComponentCurve.Orientation == IwOrientationType.OppositeOrientation)
                                        {
                                            curIndex = pComponentCurve.Index;
                                            nextIndex = curIndex + 1;
                                        }
                                        else
                                        {
                                            nextIndex = pComponentCurve.Index;
                                            curIndex = nextIndex + 1;
                                        }

                                        // Make sure curIndex isn't out of bounds
                                        if (curIndex < pComposite.NumComponents)
                                        {
                                            pComposite.InsertUVComponent(curIndex, pComponentCurve.Curve, pHigherExt, pComponentCurve.LiesOnBoundary,
                                                0, 0, pComponentCurve.Orientation, pComponentCurve.Tolerance, pHigherInterval);
                                        }
                                        else
                                        {
                                            pComposite.AddUVComponent(pComponentCurve.Curve, pHigherExt, pComponentCurve.LiesOnBoundary,
                                                0, 0, pComponentCurve.Orientation, pComponentCurve.Tolerance, pHigherInterval);
                                        }

                                        // Get the lower component that was just split, and associate it with the polyEdge
                                        IwUVComponentCurve pLowerComp = pComposite.Components[Math.Min(curIndex, nextIndex)];

                                        // Make the correct PolyVertex association upper component
                                        IwUVComponentCurve pUpperComponent = pComposite.Components[Math.Max(curIndex, nextIndex)];

                                        // Remove the component if this moved it to a different place in the list
                                        if (pComponentCurve != pUpperComponent)
                                        {
                                            // If the insertion made the upper piece a different
                                            // object, the list is updated to hold that piece, so
                                            // that the next border edge of this edgeuse is matched
                                            // against it.
                                            bool pTempComponentWasRemoved = pEdgeuseHashToComponentsHash[pCompositeEdgeuse].Remove(pComponentCurve);

                                            // Update the list
                                            pEdgeuseHashToComponentsHash[pCompositeEdgeuse].Add(pUpperComponent);
                                        }

                                        // We've associated it, now let's just confirm.
                                        IwAssert.Assert((pLowerComp.Orientation == pComponentCurve.Orientation) ==
                                            (pLowerComp.AuxData == compAux), "Lower component not associated with split edge as expected.");

                                        // Make sure vertex position gets associated
                                        pLowerComp.AuxData = pTessBoundaryPolyEdge;

                                        // Since we don't have to find the corresponding component anymore, break and look at the next
                                        // tessellation polyedge
                                        break;
                                    }
                                }

                                // So now we know that the polyedge and the component are associated, just check to see if they line up without a split
                                if (compAux.interval.IsValueOnBoundary(end, endEpsilon) && compAux.interval.IsValueOnBoundary(start, endEpsilon))
                                {
                                    pComponentCurve.AuxData = pTessBoundaryPolyEdge;
                                    bool pTempComponentWasRemoved = pEdgeuseHashToComponentsHash[pCompositeEdgeuse].Remove(pComponentCurve);
                                    break;
                                    // Won't replace the curve to make sure components are aligned with end of edge. Shouldn't be a problem.
                                }
                            }

                            // All components should be associated with polyedges. If not, it's possible that the removal of components
                            // from the list in the loop above may have caused it to skip special cases. Currently no special cases have been
                            // found, and the data has appeared to be OK in testing.
                            if (pEdgeuseHashToComponentsHash[pCompositeEdgeuse].Count == 0)
                            {
                                break; // Should be done.
                            }

                            // Now the components that will make this edgeuse's part of the boundary have been split.Add association to list
                            // to avoid fixing the same vertices.
                            bool pTemp = associatedEdgesSet.Add(pTessBoundaryPolyEdge);
                        }
                    }
                }

                // Now that the composite has been split in the right places, make the polyloop.
                IwPolyFace pPolyFace;

                // Each exterior composite begins a new poly face. Every other composite is added
                // to the first face only, so rpPolyFaces must already hold a face before any hole
                // composite arrives.
                if (pComposite.Orientation == IwOrientationType.Exterior)
                {
                    // Start the 2D PolyBrep
                    pPolyFace = new IwPolyFace(dTolerance, pPolyBrep, null, null);
                    pPolyFace.m_pFace = pFace;
                    rpPolyFaces.Add(pPolyFace);
                }
                else
                {
                    // Use the existing one.
                    pPolyFace = rpPolyFaces[0];
                }

                // Set up loop for polyedges.
                pPolyFace.StartEdgeLoop(out IwPolyLoop pPolyLoop);

                IwVector3d skippedPoint = new IwVector3d();
                IwPolyVertex skippedPolyVertex = null;

                foreach (IwUVComponentCurve pComponent in pComposite.Components)
                {
                    pComponent.GetEnds(out IwVector3d pUVStart, out IwVector3d pUVEnd);

                    // Each edge runs from the previous component's end to this component's end, so
                    // the chain of points stays continuous even when a component's own start point
                    // differs slightly.
                    IwVector3d pPreviousEnd = startPoint;

                    startPoint = pUVEnd;
                    // Add the associated polyedge to the 2D PolyBrep.
                    try
                    {
                        // Add polyedge to polyloop.
                        pPolyLoop.AddEdge(dTolerance, pPreviousEnd, pUVEnd, null, null, pPolyBrep, out IwPolyEdge pTempEdge, ref skippedPoint, skippedPolyVertex, out skippedPolyVertex);

                        if (TessellationAlgorithm == IwTessAlgorithmType.Natural)
                        {
                            pTessellationBoundaryEdges.Add(pTempEdge);
                        }

                        // The AuxData holds a border edge only for components that were matched
                        // above. Unmatched components keep a TessAux or have none.
                        if (pComponent.AuxData as IwPolyEdge != null)
                        {
                            IwPolyEdge pTempPolyEdge = pComponent.AuxData as IwPolyEdge;
                            Link3DAndUVPolyEdges(pTempPolyEdge, pTempEdge);
                        }
                        else if (TessellationAlgorithm == IwTessAlgorithmType.CornerCutting)
                        {
                            pTessellationBoundaryEdges.Add(pTempEdge);
                        }
                    }
                    catch
                    {
                        // Ignore exceptions on this edge, e.g. coincident vertices or failure to make the polygon.
                    }
                }

                pPolyLoop.FinishEdgeLoop(pPolyBrep, skippedPoint);
                // The loop takes its orientation from the composite, unlike MakePolygon, which
                // uses the index of the loop.
                pPolyLoop.SetOrientation(pComposite.Orientation);
            }

            int i = 0;
            while (i < pTessellationBoundaryEdges.Size)
            {
                IwPolyEdge pEdge = pTessellationBoundaryEdges[i];
                IwVector3d start = pEdge.StartPoint;
                IwVector3d end = pEdge.EndPoint;

                // An explicit tolerance of 1e-6 decides whether an edge is axis-parallel here,
                // where MakePolygon uses the default of AreSame.
                if (IwMath.AreSame(end.x, start.x, 0.000001) || IwMath.AreSame(end.y, start.y, 0.000001))
                {
                    IwExtent1d pt = new IwExtent1d(0.0, 1.0);
                    pEdge.GetLine(out IwVector3d vsat, out IwVector3d vsdu);

                    IwTArray<double> rIsoSplits = new IwTArray<double>(256);

                    if (TessellationAlgorithm == IwTessAlgorithmType.Natural)
                    {
                        if (GetEdgeuseOfUVPolyEdge(pEdge) == null)
                        {
                            FindIsoLineSplits(pEdge, pSrfCache, vsat, vsdu, pt, rIsoSplits);
                        }
                    }
                    else
                    {
                        FindIsoLineSplits(pEdge, pSrfCache, vsat, vsdu, pt, rIsoSplits);
                    }
                    IwPolyEdge pSplitter = pEdge;

                    // Skip start and end.
                    for (int j = 1; j + 1 < rIsoSplits.Size; ++j)
                    {
                        IwVector3d vsplit = vsat + rIsoSplits[j] * vsdu;
                        IwPolyEdge pDummy = pSplitter.m_pAuxData as IwPolyEdge;
                        if (pDummy != null)
                        {
                            MakeVertexSplitPolyEdge3D(null, polyBrep3d, pDummy, rIsoSplits[j],
                                out IwPolyEdge pTempPolyEdgeStart, out IwPolyEdge pTempPolyEdgeEnd, out IwPolyVertex pVertex);
                            pSplitter.PolyFace.MakeVertexSplitPolyEdge(pSplitter, vsplit, out IwPolyEdge pPolyInner, out IwPolyVertex rpVertex);

                            if (pPolyInner.StartPoint.DistanceBetween(vsplit) < pPolyInner.Tolerance)
                            {
                                pSplitter = pPolyInner;
                            }
                        }
                        else
                        {
                            if (vsplit.DistanceBetweenSquared(vsat) < 1.0e-24)
                            {
                                continue;
                            }

                            if (vsplit.DistanceBetweenSquared(vsat + vsdu) < 1.0e-24)
                            {
                                continue;
                            }

                            // Make the boundary split
                            pSplitter.PolyFace.MakeVertexSplitPolyEdge(pSplitter, vsplit, out IwPolyEdge pPolyInner, out IwPolyVertex rpVertex);

                            pSplitter = pPolyInner;
                        }

                    }
                }
                else if (TessellationAlgorithm == IwTessAlgorithmType.CornerCutting)
                {
                    TrySubdivideManifoldEdge(pEdge, tol, pSrfCache, null);
                }
                i++;
            }

            rpPolyBrep = pPolyBrep;

            return IwStatus.Success;
        }

        /// <summary>
        /// Each face is output in turn, and the completion call is always made afterwards. The
        /// status of each face is not checked, so a face that fails does not stop the remaining
        /// faces from being output.
        /// </summary>
        public void OutputPolygons(IwPolygonOutputCallback rPolygonOutput)
        {
            IwTArray<IwFace> rFaces = new IwTArray<IwFace>(64);

            m_pBrep.GetFaces(rFaces);

            int i = 0;
            while (i < rFaces.Size)
            {
                IwStatus eStatus = OutputFacePolygons(rFaces[i], rPolygonOutput);
                i++;
            }

            rPolygonOutput.CompletedPolygonOutput();
        }
    }
}
