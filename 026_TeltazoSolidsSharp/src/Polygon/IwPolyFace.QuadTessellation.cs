/*
 * Cuts a polygonal face into pieces of about dQuadSize on a side. It repeatedly picks a boundary
 * edge of a pending face, places two corner points inward from that edge's ends, and adds edges
 * that join them to the face. Pending faces sit on a stack named lineOfFaces. Three arrays indexed
 * by each edge's UserIndex1 hold a cached score, a candidacy flag and a cost, which is zero for
 * original edges and the parent's cost plus one for generated ones. A spatial tree of padded edge
 * extents answers the crossing and containment tests. The callback rTessCB supplies normals, 3D
 * lengths, chopping and grid snapping, and new faces whose edges all carry non-zero cost are
 * reported as interior.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Polygon
{
    public partial class IwPolyFace : IwListOwner, ITreeObject, IDisposable, IIdentifiable
    {
        
        /// <summary>
        /// Both output arrays are reset on entry. rNewFaces gains each face that MakeEdgeInFace
        /// splits off, plus any triangles from TriangulatePlanar. rNewInteriorFaces gains the
        /// subset of those faces bounded only by generated edges. This face is cut in place through
        /// its PolyBrep, and the generated edges also receive UserIndex1 values that act as indices
        /// into this method's local arrays.
        /// </summary>
        public void TessellateWithQuads(double dQuadSize, IwTessCallback rTessCB, 
            IwTArray<IwPolyFace> rNewFaces, IwTArray<IwPolyFace> rNewInteriorFaces)
        {
            // Resetting first means the early return for a face with fewer than three edges still
            // leaves both outputs empty, with nothing left from a previous call.
            rNewFaces.ReSet();
            rNewInteriorFaces.ReSet();

            // Holds the edge count of the face at the moment no candidate edge was found. If the
            // same face fails again with the same count, it is triangulated instead of being
            // queued once more.
            int iLastEdgeCount = 0;

            IwPolyFace pSourceFace = this;

            // A generated opposite edge whose parent has non-zero cost is split at its midpoint
            // when it is longer than this many quad sizes. With dQuadSize 1, any such edge over 2
            // is split.
            double dSplitLengthFactor = 2.0;

            IwPolyEdge edge; 
            IwPolyLoop loop; 
            IwPolyFace face; 
            // Holds the vertex pairs joined by edges made in the last pass. At the top of the next
            // pass, the edges around those vertices in the current face lose their cached scores,
            // and the list is then cleared.
            var pPolyVertex = new IwTArray<IwPolyVertex>(256);
            var pPolyEdge = new IwTArray<IwPolyEdge>(32);
            // Receives the triangles that TriangulatePlanar produces when a face can no longer be
            // cut into quads.
            var previouslyGenerated_faces = new IwTArray<IwPolyFace>(32);
            // hit_edges and hit_points are filled together by IntersectSegment, so entry i of one
            // belongs to entry i of the other.
            var hit_edges = new IwTArray<IwPolyEdge>(32);
            var hit_points = new IwTArray<IwVector3d>(64);
            var pEdges = new IwTArray<IwPolyEdge>(256);
            pSourceFace.GetPolyEdges(pEdges);
            // A face needs at least three edges; with fewer, the method returns and both outputs
            // stay empty.
            if (pEdges.Size < 3)
                return;
            var soEdges = new IwTArray<IwPolyEdge>(256);
            // Records each edge that has been used as a partition edge. It is passed to
            // FindVerticesInTriangle and TriangulatePlanar, and the ContainsKey checks keep each
            // edge in it only once.
            var ace_map = new Dictionary<IwPolyEdge, IwPolyEdge>();

            // Nothing in this method sets this flag to true, so the inner loop below ends only
            // through its own break statements.
            bool has_local_spatial_tree = false;

            IwExtent3d faceBBox = new IwExtent3d();

            pSourceFace.CalculateBoundingBox(ref faceBBox);
            IwVector3d vFaceNormal = rTessCB.GetNormal(pSourceFace);

            // These three lists run in parallel by edge UserIndex1. The first is a cached score,
            // where 0 means it must be recomputed. The second is the edge cost, where 0 marks an
            // original boundary edge. The third is whether the edge may still be chosen. Whenever
            // an edge gets a new index, all three must grow together so the indices stay aligned.
            var edges_should_be_considered = new IwTArray<int>(512);
            var g_unfinished_edge_costs = new IwTArray<int>(512);
            var edge_is_candidate = new IwTArray<bool>(512);

            // The tree covers the face's bounding box. Original edges are inserted below, and each
            // generated edge and its radial are inserted as they are made, so later intersection
            // queries also see the new cuts.
            IwTree<IwPolyEdge> spatialTree = new IwTree<IwPolyEdge>(faceBBox);
            pSourceFace.GetPolyEdges(pEdges);

            double dMax3DEdgeLength = 0;
            double dTotal3DLengths = 0;

            for (int i = 0; i < pEdges.Size; i++)
            {
                IwPolyEdge pRealEdge = pEdges[i];
                // Each original edge's UserIndex1 becomes its position in pEdges. This links the
                // edge to its entries in the parallel lists, which start with a score of 0 so the
                // first pass computes them.
                pRealEdge.UserIndex1 = i;
                edges_should_be_considered.Add(0);

                IwPolyVertex pStart = pRealEdge.StartVertex;
                IwExtent3d edgeExtent = new IwExtent3d(pStart.Point);
                edgeExtent.AddPoint3d(pRealEdge.EndPoint);
                // Padding the extent by the edge tolerance lets queries that pass within tolerance
                // of the edge still find it in the tree.
                edgeExtent.ExpandAbsolute(pRealEdge.Tolerance);
                spatialTree.AddToSpatialTree(edgeExtent, pRealEdge);

                IwVector3d v3DStartPoint = rTessCB.Get3DPoint(pRealEdge.StartPoint);
                IwVector3d v3DEndPoint = rTessCB.Get3DPoint(pRealEdge.EndPoint);
                double d3DLength = v3DStartPoint.DistanceBetween(v3DEndPoint);
                if (d3DLength > dMax3DEdgeLength)
                    dMax3DEdgeLength = d3DLength;
                dTotal3DLengths += d3DLength;

                edge_is_candidate.Add(true);
                // The callback sets each original edge's starting cost. A non-zero cost both
                // raises the edge's score by 1000 per unit and moves it into the tweaking branches
                // used for generated edges.
                int initEdgeCost = rTessCB.GetInitialAge(pRealEdge);
                g_unfinished_edge_costs.Add(initEdgeCost);
            }

            // Used as a last-in, first-out stack, so the face pushed most recently is the next one
            // worked on.
            var lineOfFaces = new IwTArray<IwPolyFace>(32);
            lineOfFaces.Add(pSourceFace);

            IwVector3d vFaceOutNormal = new IwVector3d();

            while (lineOfFaces.Size > 0)
            {
                pSourceFace = lineOfFaces.LastElement; lineOfFaces.RemoveLast();
                
                pSourceFace.GetPolyEdges(pEdges);
                // A face taken from the stack may have changed since its scores were cached, so
                // every edge it owns gets a zero score and becomes a candidate again.
                for (int i = 0; i < pEdges.Size; i++)
                {
                    IwPolyEdge pEdge = pEdges[i];
                    edges_should_be_considered[pEdge.UserIndex1] = 0;
                    edge_is_candidate[pEdge.UserIndex1] = true;
                }

                // Keeps cutting the current face. It stops when the face has four or fewer edges,
                // or when no candidate is left and the face is pushed back. After a cut that
                // yields a face, it continues on the same source face.
                while (!has_local_spatial_tree)
                {
                    pSourceFace.GetPolyEdges(pEdges);
                    // Triangles and four-sided faces are treated as finished and are not cut
                    // further.
                    if (pEdges.Size == 3) 
                        break;
                    if (pEdges.Size <= 4)
                        break;

                    // An edge made in the last pass changes the neighbours and corner angles at
                    // its two vertices. The cached scores of this face's edges at those vertices
                    // are therefore cleared and will be recomputed below.
                    for (int i = 0; i < pPolyVertex.Size; i++)
                    {
                        pPolyVertex[i].GetPolyEdgesOfFace(pSourceFace, pPolyEdge);
                        for (int j = 0; j < pPolyEdge.Size; j++)
                        {
                            IwPolyEdge pVertexFaceEdge = pPolyEdge[j];
                            edges_should_be_considered[pVertexFaceEdge.UserIndex1] = 0;
                            edge_is_candidate[pVertexFaceEdge.UserIndex1] = true;
                        }
                    }
                    
                    pPolyVertex.ReSet();
                    // Ends up holding the index in pEdges of the lowest score found, which is the
                    // edge partitioned next.
                    int iPoorestCandidate = 0;
                    // Lower scores win. s_largeCount acts as "no candidate", so any real score has
                    // to stay below it.
                    int iBestScore = s_largeCount;
                    for (int i = 0; i < pEdges.Size; i++)
                    {
                        IwPolyEdge pEdge = pEdges[i];
                        if (!edge_is_candidate[pEdge.UserIndex1])
                            continue;

                        // The CW neighbour is stored in ccw and the CCW neighbour in cw. The score
                        // combines the corner at pEdge, the corner at cw, and the average length
                        // of pEdge and both neighbours.
                        IwPolyEdge ccw = pEdge.CWPolyEdge;
                        IwPolyEdge cw = pEdge.CCWPolyEdge;
                        // A score is computed only when the cached value is 0. A computed score of
                        // exactly 0 therefore counts as uncached and is recomputed on the next
                        // pass.
                        if (edges_should_be_considered[pEdge.UserIndex1] == 0)
                        {
                            int iLocalQuality = 0;

                            bool convexUp = pEdge.IsConvexCorner(vFaceNormal, out var cornerAngle, out var cinnAngle);
                            bool cinnConvexUp = cw.IsConvexCorner(vFaceNormal, out var cinnMinimum, out cinnAngle);

                            // Right-angle corners add 0 and 270-degree reflex corners add 10, so
                            // edges whose corners are already square score lowest. For example,
                            // corners of 90 and 270 add 10, while corners of 120 and 100 add 220.
                            if (IwMath.AreSame(cornerAngle, 90)) cornerAngle = 0;
                            if (IwMath.AreSame(cinnMinimum, 90)) cinnMinimum = 0;
                            if (IwMath.AreSame(cornerAngle, 270)) cornerAngle = 10;
                            if (IwMath.AreSame(cinnMinimum, 270)) cinnMinimum = 10;
                            
                            iLocalQuality += (int)cornerAngle;
                            iLocalQuality += (int)cinnMinimum;

                            double d3DLength1 = rTessCB.Get3DLength(pEdge.StartPoint, pEdge.EndPoint);
                            var d3DLength2 = rTessCB.Get3DLength(ccw.StartPoint, ccw.EndPoint);
                            var d3DLength3 = rTessCB.Get3DLength(cw.StartPoint, cw.EndPoint);
                            double d3DAverage = (d3DLength1 + d3DLength2 + d3DLength3) / 3.0;
                            // The length term is 30 times the average 3D length divided by
                            // dQuadSize. An average of 2 with a quad size of 1 adds 60, so shorter
                            // edges are preferred.
                            iLocalQuality += (int)(30 * d3DAverage / dQuadSize);

                            // Each unit of cost adds 1000, which is more than the two angle terms
                            // together, each under 360. An edge with a lower cost therefore wins
                            // unless its length term closes the gap.
                            if (g_unfinished_edge_costs[pEdge.UserIndex1] > 0)
                            {
                                iLocalQuality += g_unfinished_edge_costs[pEdge.UserIndex1] * 1000;
                            }

                            edges_should_be_considered[pEdge.UserIndex1] = iLocalQuality;
                        }

                        // The comparison is strict, so when two edges tie, the one that comes
                        // first in pEdges is kept.
                        if (edges_should_be_considered[pEdge.UserIndex1] < iBestScore)
                        {
                            iBestScore = edges_should_be_considered[pEdge.UserIndex1];
                            iPoorestCandidate = i;
                        }
                    }
                    // No candidate remains in this face. The first time, the face is pushed back
                    // with its edge count recorded. Being last on the stack, it is popped at once
                    // and all its edges become candidates again. If that retry fails at the same
                    // count, the face is triangulated with TriangulatePlanar and the triangles are
                    // added to rNewFaces.
                    if (iBestScore == s_largeCount)
                    {
                        if (pEdges.Size == iLastEdgeCount)
                        {
                            IwStatus stat = pSourceFace.TriangulatePlanar(previouslyGenerated_faces, ace_map);
                            int newFaceNum = rNewFaces.Append(previouslyGenerated_faces);
                            continue;
                        }
                        iLastEdgeCount = pEdges.Size;
                        lineOfFaces.Add(pSourceFace);
                        break;
                    }

                    IwPolyEdge pPartEdge = pEdges[iPoorestCandidate];
                    // The partition edge's cost picks the strategy. At 0 the corners are shortened
                    // by ray probing. Above 0 the start corner is snapped to the callback's grid
                    // and nearby vertices are reused. Above 1000 the end corner is also snapped
                    // and TweakQuad adjusts both.
                    int edgeGenCost = g_unfinished_edge_costs[pPartEdge.UserIndex1];
                    IwVector3d vStartPoint = pPartEdge.StartPoint;
                    IwVector3d vEndPoint = pPartEdge.EndPoint;
                    // New corners move off the edge along its binormal, not along the chord. The
                    // unit chord direction is kept separately to build lines parallel to the edge.
                    IwVector3d vOriginalEdgeDir = pPartEdge.ComputeBinormal();
                    IwVector3d vOriginalEdgeUnitDir = vEndPoint - vStartPoint;
                    // An edge whose endpoints coincide, with a squared chord below 1e-24, cannot
                    // be partitioned and is excluded from further choice.
                    if (vOriginalEdgeUnitDir.LengthSquared() < 1.0e-24)
                    {
                        edge_is_candidate[pPartEdge.UserIndex1] = false;
                        continue;
                    }
                    vOriginalEdgeUnitDir.Unitize(); vOriginalEdgeDir.Unitize();

                    // now we know which edge we're going to partition next

                    var xccw = pPartEdge.CCWPolyEdge; var endVertex = xccw.EndVertex;
                    // endVertex and startVertex are the outer ends of the two neighbouring edges.
                    // They serve as ready-made corners at sharp corners and are excluded when
                    // ClosestVertex looks for a snap target.
                    var xcw = pPartEdge.CWPolyEdge; var startVertex = xcw.StartVertex;

                    IwVector3d xccwDir = xccw.ComputeBinormal();
                    IwVector3d xcwDir = xcw.ComputeBinormal();
                    
                    // The outward normal is recomputed on each pass because the face's boundary
                    // changes after every cut.
                    pSourceFace.GetNormal(false, false, out vFaceOutNormal); 
                    // CornerAngle, at the partition edge, and CornerAngle2, at its CCW neighbour,
                    // drive the choices below. Under 120 degrees an existing vertex is reused,
                    // over 260 degrees the corner moves straight off the edge, and under 130
                    // degrees a triangle cut is widened.
                    bool BigConvexUp1 = pPartEdge.IsConvexCorner(vFaceOutNormal, 
                        out var CornerAngle, out var CinnAngle);
                    bool BigConvexUp2 = xccw.IsConvexCorner(vFaceOutNormal, 
                        out var CornerAngle2, out CinnAngle);
                    xccwDir.Unitize();
                    xcwDir.Unitize();
                    
                    // Each corner moves along the sum of the partition edge's unit binormal and
                    // its neighbour's. When the two cancel, with a squared length below 1e-24,
                    // there is no usable direction and the edge is dropped.
                    IwVector3d vToMoveXccwPoint = vOriginalEdgeDir + xcwDir;
                    IwVector3d vToMoveCCWPoint = vOriginalEdgeDir + xccwDir;
                    if (vToMoveXccwPoint.LengthSquared() < 1.0e-24)
                    {
                        edge_is_candidate[pPartEdge.UserIndex1] = false;
                        continue;
                    }
                    vToMoveXccwPoint.Unitize();
                    if (vToMoveCCWPoint.LengthSquared() < 1.0e-24)
                    {
                        edge_is_candidate[pPartEdge.UserIndex1] = false;
                        continue;
                    }
                    vToMoveCCWPoint.Unitize();
                    // At a reflex corner above 260 degrees, that side moves along the partition
                    // edge's binormal alone, so its corner rises straight off the edge.
                    if (CornerAngle > 260.0) 
                        vToMoveXccwPoint = vOriginalEdgeDir;
                    if (CornerAngle2 > 260.0) 
                        vToMoveCCWPoint = vOriginalEdgeDir;

                    IwVector3d newAgedPnt = new IwVector3d();
                    IwVector3d sndAgedPnt = new IwVector3d();

                    // The start side is chopped first, with dQuadSize as its length, and returns
                    // age1. The end side is chopped with age1 as its requested length. If age2
                    // comes back different, the start corner is placed again at distance age2, so
                    // both sides end up with the same value.
                    newAgedPnt = rTessCB.EdgeChopping(dQuadSize, dQuadSize, 1.5, vStartPoint, vToMoveXccwPoint, out var age1);
                    sndAgedPnt = rTessCB.EdgeChopping(dQuadSize, age1, 1.5, vEndPoint, vToMoveCCWPoint, out var age2);
                    if (!IwMath.AreSame(age1, age2))
                    {
                        newAgedPnt = rTessCB.PointAt3DDistInUV(vStartPoint, vToMoveXccwPoint, age2);
                    }

                    IwPolyVertex ccwCorner = null; IwPolyVertex cwCorner = null; bool ccwCornerIsSplit = false;

                    // The scratch array is taken from the IwVector3d bin and handed back in the
                    // finally block, so it is returned even if the intersection throws.
                    var interPoints = IwVector3d.Bin.RecycleArray();
                    try
                    {
                        IwGeometryUtilities.SegmentSegmentIntersect(
                            vStartPoint, newAgedPnt, vEndPoint, sndAgedPnt, 1.0e-6, interPoints);
                        // When the two side segments cross and the corner angles sum to more than
                        // 270 degrees, both corners merge at the crossing point, which turns the
                        // cut into a triangle. For example, two 140-degree corners sum to 280 and
                        // merge. ccwCornerIsSplit marks this single-apex case.
                        if (interPoints.Size > 0 && CornerAngle + CornerAngle2 > 270.0)
                        {
                            newAgedPnt = interPoints[0];
                            sndAgedPnt = newAgedPnt;
                            ccwCornerIsSplit = true;
                        }
                    }
                    finally
                    {
                        IwVector3d.Bin.RecycleArray(interPoints);
                    }
                    
                    // At a sharp start corner, under 120 degrees, the vertex already beyond the
                    // start is reused as the start-side corner. The end-side corner is then placed
                    // on the end ray where that ray is closest to a line through the reused vertex
                    // parallel to the partition edge.
                    if (CornerAngle < 120.0)
                    {
                        ccwCornerIsSplit = false;
                        ccwCorner = xcw.StartVertex; 
                        newAgedPnt = ccwCorner.Point;
                        
                        double dOurLocalEdgeLength = vStartPoint.DistanceBetween(newAgedPnt);

                        // first of all find where the edge intersects
                        if (!IwGeometryUtilities.LineLineClosestPoint(vEndPoint, vToMoveCCWPoint, 
                            newAgedPnt, vOriginalEdgeUnitDir, out var u, out var v))
                        {
                            IwAssert.Fails();
                        }
                        sndAgedPnt = vEndPoint + vToMoveCCWPoint * u;

                        var b = xcw.CWPolyEdge.StartPoint;
                        // The end-side corner snaps to the vertex one step further along the CW
                        // side when it lies within a tenth of the start side's length. A start
                        // side of 2 gives a snap radius of 0.2.
                        if (b.DistanceBetween(sndAgedPnt) < dOurLocalEdgeLength / 10)
                        {
                            // snap to the neighbouring vertex when the new corner lands very close to it
                            cwCorner = xcw.CWPolyEdge.StartVertex;
                            sndAgedPnt = cwCorner.Point;
                        }
                        else
                        {
                            // Otherwise the end side's length is derived from the start side's 3D
                            // length. With dQuadSize 1, a side of 0.25 and an edge of 0.8, the
                            // extra is 0.2 × 0.25 = 0.05, giving 0.3. A side of 0.5 exceeds a
                            // third of the quad size, so it gets no extra and stays 0.5. The edge
                            // length is never taken below a fifth of dQuadSize.
                            double d3DLength = rTessCB.Get3DLength(vStartPoint, newAgedPnt);
                            double dLongest = rTessCB.Get3DLength(vStartPoint, vEndPoint);
                            if (dLongest < dQuadSize / 5.0) 
                                dLongest = dQuadSize / 5.0;
                            double dAugmented = Math.Min(d3DLength, dLongest) * 0.2;
                            if (d3DLength > (dQuadSize / 3)) 
                                dAugmented = 0;

                            double dRedefinedChord = Math.Min(dQuadSize, d3DLength + dAugmented);
                            sndAgedPnt = rTessCB.EdgeChopping(dQuadSize, dRedefinedChord, 3.0, 
                                vEndPoint, vToMoveCCWPoint, out dRedefinedChord);
                            // When the chop returned the requested length for a side longer than a
                            // third of the quad size, each axis on which the partition edge's two
                            // ends agree copies the start corner's coordinate. This keeps the new
                            // opposite edge level with the partition edge along those axes.
                            if (IwMath.AreSame(dRedefinedChord, d3DLength) && d3DLength > (dQuadSize / 3))
                            {
                                if (IwMath.AreSame(vStartPoint.x, vEndPoint.x)) 
                                    sndAgedPnt.x = newAgedPnt.x;
                                if (IwMath.AreSame(vStartPoint.y, vEndPoint.y)) 
                                    sndAgedPnt.y = newAgedPnt.y;
                                if (IwMath.AreSame(vStartPoint.z, vEndPoint.z)) 
                                    sndAgedPnt.z = newAgedPnt.z;
                            }
                        }
                    }
                    
                    // This mirrors the sharp start case for a sharp end corner by reusing the
                    // vertex beyond the end. The end-side corner is taken from xccw's end vertex.
                    // The start-side corner is placed or snapped only if the branch above did not
                    // already set it.
                    if (CornerAngle2 < 120.0)
                    {
                        ccwCornerIsSplit = false;
                        cwCorner = xccw.EndVertex; 
                        sndAgedPnt = cwCorner.Point;
                        double d3DLength = vEndPoint.DistanceBetween(sndAgedPnt);
                        if (ccwCorner == null)
                        {
                            // first of all find where the edge intersects
                            if (!IwGeometryUtilities.LineLineClosestPoint(vStartPoint, vToMoveXccwPoint, 
                                sndAgedPnt, vOriginalEdgeUnitDir, out var u, out var v))
                            {
                                IwAssert.Fails();
                            }
                            newAgedPnt = vStartPoint + vToMoveXccwPoint * u; 
                            // The start-side corner snaps to the vertex one step further along the
                            // CCW side when it lies within a tenth of the end side's length.
                            double edgeLength = xccw.CCWPolyEdge.EndPoint.DistanceBetween(newAgedPnt);
                            if (edgeLength < d3DLength / 10)
                            {
                                // snap to the neighbouring vertex when the new corner lands very close to it
                                ccwCorner = xccw.CCWPolyEdge.EndVertex; 
                                newAgedPnt = ccwCorner.Point;
                            }
                            else
                            {
                                double d3DLength2 = rTessCB.Get3DLength(vEndPoint, sndAgedPnt);

                                double dLongest = rTessCB.Get3DLength(vStartPoint, vEndPoint);
                                if (dLongest < dQuadSize / 5.0) 
                                    dLongest = dQuadSize / 5.0;
                                double dAugmented = Math.Min(d3DLength2, dLongest) * 0.2;
                                if (d3DLength2 > (dQuadSize / 3)) 
                                    dAugmented = 0;
                                
                                double dNewChord = Math.Min(dQuadSize, d3DLength2 + dAugmented);
                                newAgedPnt = rTessCB.EdgeChopping(dQuadSize, dNewChord, 3.0, 
                                    vStartPoint, vToMoveXccwPoint, out dNewChord);
                                // try to make it square rather than distorted.
                                if (IwMath.AreSame(dNewChord, d3DLength2) && d3DLength2 > (dQuadSize / 3))
                                {
                                    if (IwMath.AreSame(vStartPoint.x, vEndPoint.x)) 
                                        newAgedPnt.x = sndAgedPnt.x;
                                    if (IwMath.AreSame(vStartPoint.y, vEndPoint.y)) 
                                        newAgedPnt.y = sndAgedPnt.y;
                                    if (IwMath.AreSame(vStartPoint.z, vEndPoint.z)) 
                                        newAgedPnt.z = sndAgedPnt.z;
                                }
                            }
                        }
                    }

                    // For a boundary-cost edge with a free corner, a probe ray three times the
                    // side length is shot from the edge end. The nearest hit at parameter t, with
                    // 1e-6 < t < 3, sets r; when r is over 0.05 the fraction is 0.333 × r for a
                    // boundary hit and 0.5 × r otherwise. For example, a boundary hit at t = 1.2
                    // gives 0.4. With no hit, r stays 3 and the fraction becomes 1.5, which leaves
                    // the corners unchanged.
                    var chopPnFrac = 1.0;
                    if (ccwCorner == null && edgeGenCost == 0)
                    {
                        IwVector3d vOur1stHit = newAgedPnt - vStartPoint;
                        IwVector3d vProj1stHit = vStartPoint + 3.0 * vOur1stHit;
                        pSourceFace.IntersectSegment(vStartPoint, vProj1stHit, pSourceFace.Tolerance,
                            hit_points, hit_edges, spatialTree);
                        double r1 = 3.0;
                        bool r1IsApplicable = false;
                        for (int i = 0; i < hit_points.Size; i++)
                        {
                            IwVector3d pPnt = hit_points[i];
                            IwGeometryUtilities.LineClosestPoint(vStartPoint, vOur1stHit, pPnt, out var t);
                            if (t < r1 && t > 1.0e-6)
                            {
                                r1 = t;
                                r1IsApplicable = g_unfinished_edge_costs[hit_edges[i].UserIndex1] == 0;
                            }
                        }
                        if (r1 > 0.05)
                        {
                            if (!r1IsApplicable)
                                chopPnFrac = 0.5 * r1;
                            else
                                chopPnFrac = 0.333 * r1;
                        }
                    }
                    // The end-side probe runs only when its corner is free. When it runs, it
                    // replaces the fraction from the start-side probe, and the same fraction is
                    // later applied to both free corners.
                    if (cwCorner == null && edgeGenCost == 0)
                    {
                        var vOur2ndHit = sndAgedPnt - vEndPoint;
                        var vProj2ndHit = vEndPoint + 3.0 * vOur2ndHit;
                        pSourceFace.IntersectSegment(vEndPoint, vProj2ndHit, pSourceFace.Tolerance,
                            hit_points, hit_edges, spatialTree);
                        var r2 = 3.0;
                        bool r2IsApplicable = false;
                        for (var i = 0; i < hit_points.Size; i++)
                        {
                            IwVector3d pPnt = hit_points[i];
                            IwGeometryUtilities.LineClosestPoint(vEndPoint, vOur2ndHit, pPnt, out var t);
                            if (t < r2 && t > 1.0e-6)
                            {
                                r2 = t;
                                r2IsApplicable = g_unfinished_edge_costs[hit_edges[i].UserIndex1] == 0;
                            }
                        }
                        if (r2 > 0.05)
                        {
                            if (!r2IsApplicable)
                                chopPnFrac = 0.5 * r2;
                            else
                                chopPnFrac = 0.333 * r2;
                        }
                    }
                    // A fraction below 1 pulls each free corner toward its own edge end. Corners
                    // that are existing vertices are left in place.
                    if (chopPnFrac < 1.0)
                    {
                        if (ccwCorner == null)
                        {
                            newAgedPnt = vStartPoint + chopPnFrac * (newAgedPnt - vStartPoint);
                        }

                        if (cwCorner == null)
                        {
                            sndAgedPnt = vEndPoint + chopPnFrac * (sndAgedPnt - vEndPoint);
                        }
                    }

                    // These grid points receive the callback's U and V indices, an on-grid flag
                    // and a vertex. They stay default-initialised when the tweaking branches below
                    // do not run.
                    var agedGridPnt = new IwTessGridPoint();
                    var sndAgedGridPnt = new IwTessGridPoint();
                    if (ccwCorner == null && edgeGenCost > 0)
                    {
                        rTessCB.Tweak(vStartPoint, newAgedPnt, vEndPoint, sndAgedPnt, ref agedGridPnt);
                        newAgedPnt = agedGridPnt.m_vPnt;
                    }

                    // A corner that is an existing vertex is not moved. The callback only looks up
                    // the nearest grid indices, and the point is flagged as on the grid only when
                    // that grid point coincides with the vertex, within a squared distance of
                    // 1e-24.
                    if (ccwCorner != null && edgeGenCost > 0)
                    {
                        IwVector3d tweaked = ccwCorner.Point;
                        var nearPnt = rTessCB.FindPointNear(tweaked, out agedGridPnt.m_lU, out agedGridPnt.m_lV);
                        agedGridPnt.m_pVertex = ccwCorner;
                        agedGridPnt.m_vPnt = tweaked;

                        if (nearPnt.DistanceBetweenSquared(tweaked) < 1.0e-24)
                        {
                            agedGridPnt.m_vPnt = tweaked;
                            agedGridPnt.m_bPointOnGrid = true;
                            agedGridPnt.m_pVertex = ccwCorner;
                        }
                    }

                    // The end side is tweaked only when the cost is above 1000, while the start
                    // side is tweaked for any cost above 0. Snapping both ends, and calling
                    // TweakQuad, therefore happens only for high-cost edges.
                    if (cwCorner == null && edgeGenCost > 1000)
                    {
                        // tweak end
                        rTessCB.Tweak(vEndPoint, sndAgedPnt, vStartPoint, newAgedPnt, ref sndAgedGridPnt);
                        sndAgedPnt = sndAgedGridPnt.m_vPnt;
                    }
                    if (cwCorner != null && edgeGenCost > 1000)
                    {
                        IwVector3d tweaked = cwCorner.Point;
                        var nearPnt = rTessCB.FindPointNear(tweaked, out sndAgedGridPnt.m_lU, out sndAgedGridPnt.m_lV);
                        sndAgedGridPnt.m_pVertex = cwCorner;
                        sndAgedGridPnt.m_vPnt = tweaked;
                        if (nearPnt.DistanceBetweenSquared(tweaked) < 1.0e-24)
                        {
                            sndAgedGridPnt.m_vPnt = tweaked;
                            sndAgedGridPnt.m_bPointOnGrid = true;
                            sndAgedGridPnt.m_pVertex = cwCorner;
                        }
                    }
                    if (edgeGenCost > 1000)
                    {
                        rTessCB.TweakQuad(vStartPoint, agedGridPnt, vEndPoint, sndAgedGridPnt, CornerAngle, CornerAngle2, out newAgedPnt, out sndAgedPnt);
                    }

                    // we don't intend to create twisted quads, but if the tolerances are all wrong, we might..
                    if (edgeGenCost > 0 && agedGridPnt.m_bPointOnGrid && sndAgedGridPnt.m_bPointOnGrid)
                    {
                        // When both corners are existing on-grid vertices more than one grid step
                        // apart, in U plus V, they are merged into one, turning the cut into a
                        // triangle. For example, grid positions (2,3) and (4,3) are two steps
                        // apart. The corner whose point lies nearer the opposite end of the edge
                        // is the one kept.
                        if (ccwCorner != null && cwCorner != null)
                        {
                            if (Math.Abs(agedGridPnt.m_lU - sndAgedGridPnt.m_lU) + Math.Abs(agedGridPnt.m_lV - sndAgedGridPnt.m_lV) > 1)
                            {
                                // they can't both be constraint
                                double s1 = newAgedPnt.DistanceBetween(vEndPoint);
                                double s2 = sndAgedPnt.DistanceBetween(vStartPoint);
                                if (s1 < s2)
                                {
                                    sndAgedPnt = newAgedPnt;
                                    cwCorner = ccwCorner;
                                }
                                else
                                {
                                    newAgedPnt = sndAgedPnt;
                                    ccwCorner = cwCorner;
                                }
                            }
                        }
                    }

                    // A free start corner snaps to an existing vertex within an eighth of the
                    // shorter of the edge and the side, skipping endVertex. An edge of 4 with a
                    // side of 2 gives a radius of 0.25. If the snap lands on the edge's own start
                    // vertex, the start side would vanish, so the cut becomes a triangle at the
                    // end corner.
                    if (ccwCorner == null && edgeGenCost > 0)
                    {
                        double a = vStartPoint.DistanceBetween(newAgedPnt);
                        double est = Math.Min(vStartPoint.DistanceBetween(vEndPoint), a) / 8.0;
                        pSourceFace.ClosestVertex(newAgedPnt, est, out var apxVert);
                        if (apxVert != null && (apxVert.StartVertex != endVertex) && (apxVert != null))
                        {
                            if (apxVert.StartVertex != endVertex)
                            {
                                ccwCorner = apxVert.StartVertex; // near the vertex we should be searching for
                                newAgedPnt = ccwCorner.Point;
                                if (ccwCorner == pPartEdge.StartVertex)
                                {
                                    newAgedPnt = sndAgedPnt;
                                    cwCorner = ccwCorner;
                                    ccwCornerIsSplit = true;
                                }
                            }
                        }
                    }

                    // This mirrors the snap for a free end corner, skipping startVertex. Landing
                    // on the edge's own end vertex turns the cut into a triangle at the start
                    // corner.
                    if (cwCorner == null && edgeGenCost > 0)
                    {
                        double b = vEndPoint.DistanceBetween(sndAgedPnt);
                        double max_gap = Math.Min(vStartPoint.DistanceBetween(vEndPoint), b) / 8.0;
                        pSourceFace.ClosestVertex(sndAgedPnt, max_gap, out var apxVert);
                        if (apxVert != null && (apxVert.StartVertex != startVertex) && (apxVert != null))
                        {
                            if (apxVert.StartVertex != startVertex)
                            {
                                cwCorner = apxVert.StartVertex;    // near the vertex we should be searching for
                                sndAgedPnt = cwCorner.Point;
                                if (cwCorner == pPartEdge.EndVertex)
                                {
                                    ccwCornerIsSplit = true;
                                    ccwCorner = cwCorner;
                                    sndAgedPnt = newAgedPnt;
                                }
                            }
                        }
                    }

                    // If the start corner did not move off the start point, the end corner becomes
                    // the apex of a triangle. If the cut was already a triangle, there is no
                    // usable apex and the edge is dropped. The end-side check below works the same
                    // way.
                    if (vStartPoint.DistanceBetweenSquared(newAgedPnt) < 1.0e-24)
                    {
                        if (ccwCornerIsSplit)
                        {
                            edge_is_candidate[pPartEdge.UserIndex1] = false;
                            continue;
                        }
                        newAgedPnt = sndAgedPnt;
                        ccwCornerIsSplit = true;
                        ccwCorner = cwCorner;
                    }
                    if (vEndPoint.DistanceBetweenSquared(sndAgedPnt) < 1.0e-24)
                    {
                        if (ccwCornerIsSplit)
                        {
                            edge_is_candidate[pPartEdge.UserIndex1] = false;
                            continue;
                        }
                        sndAgedPnt = newAgedPnt;
                        ccwCornerIsSplit = true;
                        cwCorner = ccwCorner;
                    }

                    // For a four-corner cut, crossing sides cannot form a quad. A very short
                    // opposite edge is treated as a crossing too: under dQuadSize/10 for generated
                    // edges, or under a twentieth of the partition edge for boundary ones. With
                    // dQuadSize 1, that limit is 0.1.
                    if (!ccwCornerIsSplit)
                    {
                        var i1 = IwVector3d.Bin.RecycleArray();
                        try
                        {
                            IwGeometryUtilities.SegmentSegmentIntersect(
                                vStartPoint, newAgedPnt, vEndPoint, sndAgedPnt, 1.0e-6, i1);
                            var iSegIntOutCount = i1.Size;
                            if (iSegIntOutCount == 0)
                            {
                                double dIntLocalEdgeLength = rTessCB.Get3DLength(newAgedPnt, sndAgedPnt);
                                double dBaseEdgeLength = rTessCB.Get3DLength(vStartPoint, vEndPoint);
                                if (edgeGenCost > 0)
                                {
                                    if (dIntLocalEdgeLength < dQuadSize / 10.0)
                                        iSegIntOutCount = 1;
                                }
                                else
                                {
                                    if (dIntLocalEdgeLength < dBaseEdgeLength / 20.0)
                                        iSegIntOutCount = 1;
                                }
                            }
                            // The crossing collapses into a triangle. If both corners are
                            // vertices, the one at the smaller corner angle is kept. If neither is
                            // a vertex, the apex goes to the midpoint of the two corner points.
                            if (iSegIntOutCount > 0)
                            {
                                ccwCornerIsSplit = true;
                                if (ccwCorner != null && cwCorner != null)
                                {
                                    if (CornerAngle < CornerAngle2)
                                    {
                                        cwCorner = null;
                                    }
                                    else
                                    {
                                        ccwCorner = null;
                                    }
                                }
                                if (ccwCorner != null)
                                {
                                    sndAgedPnt = newAgedPnt;
                                    cwCorner = ccwCorner;
                                }
                                else if (cwCorner != null)
                                {
                                    newAgedPnt = sndAgedPnt;
                                    ccwCorner = cwCorner;
                                }
                                else // collapse the edge.
                                {
                                    newAgedPnt = 0.5 * (newAgedPnt + sndAgedPnt);
                                    sndAgedPnt = newAgedPnt;
                                }
                            }
                        }
                        finally
                        {
                            IwVector3d.Bin.RecycleArray(i1);
                        }
                    }

                    // A triangle apex that shares no edge yet with one or both ends of the
                    // partition edge may be widened back into a quad. The sharper such corner,
                    // under 130 degrees, reuses its neighbouring outer vertex as a corner.
                    if (ccwCornerIsSplit)
                    {
                        IwPolyEdge sharedEdge = null;
                        IwPolyEdge sharedOtherEdge = null;
                        if (ccwCorner != null)
                            ccwCorner.FindPolyEdgeBetween(pPartEdge.StartVertex, out sharedEdge);
                        if (cwCorner != null)
                            cwCorner.FindPolyEdgeBetween(pPartEdge.EndVertex, out sharedOtherEdge);
                        
                        bool endPointMovesOutwards = false;
                        bool startPointMovesOutwards = false;
                        if (sharedEdge == null && sharedOtherEdge == null)
                        {
                            if (CornerAngle < CornerAngle2 && CornerAngle < 130.0)
                            {
                                startPointMovesOutwards = true;
                            }
                            else if (CornerAngle2 < CornerAngle && CornerAngle2 < 130.0)
                            {
                                endPointMovesOutwards = true;
                            }
                        }
                        else if (sharedEdge == null)
                        {
                            if (CornerAngle < 130.0)
                            {
                                startPointMovesOutwards = true;
                            }
                        }
                        else if (sharedOtherEdge == null && CornerAngle2 < 130.0)
                        {
                            endPointMovesOutwards = true;
                        }

                        if (startPointMovesOutwards)
                        {
                            ccwCornerIsSplit = false;
                            ccwCorner = startVertex; 
                            newAgedPnt = startVertex.Point;

                            // After the start side is widened, the free end corner may move. The
                            // line through the new start corner runs along the summed binormals of
                            // the CW neighbour and its own neighbour. When its closest approach to
                            // the end ray satisfies ty < tu and tx > 0.01, the end corner is
                            // placed on that ray and its vertex cleared, so a new one is made.
                            var vCWDir = xcw.CWPolyEdge.ComputeBinormal();
                            vCWDir.Unitize();
                            var vCWExtendDir = xcwDir + vCWDir;
                            if (sharedOtherEdge == null)
                            {
                                if (vCWExtendDir.LengthSquared() > 1.0e-12)
                                {
                                    vCWExtendDir.Unitize();
                                    IwGeometryUtilities.LineClosestPoint(vEndPoint, vToMoveCCWPoint, sndAgedPnt, out var tu);
                                    if (IwGeometryUtilities.LineLineClosestPoint(
                                        newAgedPnt, vCWExtendDir, vEndPoint, vToMoveCCWPoint, out var tx, out var ty))
                                    {
                                        if (ty < tu && tx > 0.01)
                                        {
                                            sndAgedPnt = vEndPoint + vToMoveCCWPoint * tx;
                                            cwCorner = null; // choose the extended quads' corner 
                                        }
                                    }
                                }
                            }
                        }
                        else if (endPointMovesOutwards)
                        {
                            ccwCornerIsSplit = false;
                            cwCorner = endVertex; 
                            sndAgedPnt = endVertex.Point;
                            
                            var vCCWDir = xccw.CCWPolyEdge.ComputeBinormal(); 
                            vCCWDir.Unitize();
                            var vCCWExtendDir = xccwDir + vCCWDir;
                            if (sharedEdge == null)
                            {
                                if (vCCWExtendDir.LengthSquared() > 1.0e-12)
                                {
                                    vCCWExtendDir.Unitize();
                                    IwGeometryUtilities.LineClosestPoint(vStartPoint, vToMoveXccwPoint, newAgedPnt, out var tu);
                                    if (IwGeometryUtilities.LineLineClosestPoint(
                                        sndAgedPnt, vCCWExtendDir, vStartPoint, vToMoveXccwPoint, out var tx, out var ty))
                                    {
                                        if (ty < tu && tx > 0.01)
                                        {
                                            newAgedPnt = vStartPoint + vToMoveXccwPoint * tx;
                                            ccwCorner = null; // choose the extended quads' corner 
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Two corners that resolve to the same vertex can only make a triangle,
                    // whatever the earlier steps decided.
                    if (ccwCorner != null && ccwCorner == cwCorner)
                    {
                        ccwCornerIsSplit = true;
                    }

                    // vertices lying inside the new quad
                    IwPolyEdge pInsideEdge;
                    // The new region must not contain existing vertices. If the start-side
                    // triangle holds exactly one edge, that edge's start vertex becomes the start
                    // corner. If it holds more than one, the edge is dropped. The end-side
                    // triangle is checked only for quads.
                    pSourceFace.FindVerticesInTriangle(vStartPoint, vEndPoint, newAgedPnt, spatialTree, ace_map, soEdges, out pInsideEdge);
                    if (soEdges.Size > 0)
                    {
                        if (soEdges.Size == 1)
                        {
                            ccwCorner = pInsideEdge.StartVertex;
                            newAgedPnt = ccwCorner.Point;
                        }
                        else
                        {
                            edge_is_candidate[pPartEdge.UserIndex1] = false;
                            continue;
                        }
                    }
                    if (!ccwCornerIsSplit)
                    {
                        pSourceFace.FindVerticesInTriangle(vEndPoint, sndAgedPnt, newAgedPnt, spatialTree, ace_map, soEdges, out pInsideEdge);
                        if (soEdges.Size > 0)
                        {
                            if (soEdges.Size == 1)
                            {
                                cwCorner = pInsideEdge.StartVertex;
                                sndAgedPnt = cwCorner.Point;
                            }
                            else
                            {
                                edge_is_candidate[pPartEdge.UserIndex1] = false;
                                continue;
                            }
                        }
                    }

                    // the new quad edges must not cross the existing boundary
                    pSourceFace.IntersectSegment(vStartPoint, newAgedPnt, pSourceFace.Tolerance, hit_points, hit_edges, spatialTree);
                    if (hit_points.Size > 0)
                    {
                        edge_is_candidate[pPartEdge.UserIndex1] = false;
                        continue;
                    }
                    pSourceFace.IntersectSegment(vEndPoint, sndAgedPnt, pSourceFace.Tolerance, hit_points, hit_edges, spatialTree);
                    if (hit_points.Size > 0)
                    {
                        edge_is_candidate[pPartEdge.UserIndex1] = false;
                        continue;
                    }
                    if (!ccwCornerIsSplit)
                    {
                        pSourceFace.IntersectSegment(newAgedPnt, sndAgedPnt, pSourceFace.Tolerance, hit_points, hit_edges, spatialTree);
                        if (hit_points.Size > 0)
                        {
                            edge_is_candidate[pPartEdge.UserIndex1] = false;
                            continue;
                        }
                    }

                    // A corner without a vertex gets one as a single-vertex loop inside the face.
                    // bSndVertexIsNew records that the end corner was created here, so its loop
                    // can be deleted if the start side alone already split off a face.
                    bool bSndVertexIsNew = false;
                    if (ccwCorner == null)
                    {
                        if (ccwCornerIsSplit && cwCorner != null)
                        {
                            IwAssert.Fails();
                        }
                        pSourceFace.MakeSingleVertexLoop(newAgedPnt, pSourceFace.Tolerance, out IwPolyVertex pNewVertex, out IwPolyEdge pNewVertexEdge, out IwPolyLoop pNewVertexLoop);
                        IwAssert.NotNull(pNewVertex);
                        ccwCorner = pNewVertex;
                    }
                    if (!ccwCornerIsSplit)
                    {
                        if (cwCorner == null)
                        {
                            bSndVertexIsNew = true;
                            pSourceFace.MakeSingleVertexLoop(sndAgedPnt, pSourceFace.Tolerance, out IwPolyVertex pSndVertex, out IwPolyEdge pSndVertexEdge, out IwPolyLoop pSndVertexLoop);
                            IwAssert.NotNull(pSndVertex);
                            cwCorner = pSndVertex;
                        }
                    }
                    else
                    {
                        cwCorner = ccwCorner;
                    }

                    bool bEdgeMade = false;
                    // The start-side edge is made only when no edge already joins the two vertices
                    // and the smallest angle it would form is above 20 degrees. At 20 degrees or
                    // less, the partition edge also stops being a candidate, which this check does
                    // not do on the end side.
                    if (ccwCorner != pPartEdge.StartVertex)
                    {
                        ccwCorner.FindPolyEdgeBetween(pPartEdge.StartVertex, out IwPolyEdge pStartSideEdge);
                        double dStartSideAngle = 360.0;
                        if (pStartSideEdge == null)
                        {
                            ComputeNewEdgeMinAngle(pSourceFace, vFaceOutNormal, ccwCorner, pPartEdge.StartVertex, out dStartSideAngle);
                            if (dStartSideAngle <= 20.0)
                                edge_is_candidate[pPartEdge.UserIndex1] = false;
                        }
                        if (pStartSideEdge == null && dStartSideAngle > 20.0)
                        {
                            pPolyVertex.Add(ccwCorner);
                            pPolyVertex.Add(pPartEdge.StartVertex);
                            pSourceFace.PolyBrep.MakeEdgeInFace(pSourceFace, ccwCorner, pPartEdge.StartVertex, pSourceFace.Tolerance, out edge, out loop, out face, false, false);
                            IwAssert.NotNull(edge);
                            bEdgeMade = true;
                            // The new edge and its radial share one fresh index equal to the
                            // current list size. For example, with 12 entries, both get index 12
                            // and each list grows to 13. The new cost is the parent's plus one,
                            // and the four edges adjoining the new one on both sides lose their
                            // cached scores.
                            edge.Radial.UserIndex1 = edges_should_be_considered.Size;
                            edge.UserIndex1 = edges_should_be_considered.Size;
                            edges_should_be_considered.Add(0);
                            edge_is_candidate.Add(true);
                            g_unfinished_edge_costs.Add(g_unfinished_edge_costs[pPartEdge.UserIndex1] + 1);
                            edges_should_be_considered[edge.Radial.CWPolyEdge.UserIndex1] = 0;
                            edges_should_be_considered[edge.CCWPolyEdge.UserIndex1] = 0;
                            edges_should_be_considered[edge.Radial.CCWPolyEdge.UserIndex1] = 0;
                            edges_should_be_considered[edge.CWPolyEdge.UserIndex1] = 0;
                            IwExtent3d q1 = new IwExtent3d(edge.StartPoint);
                            q1.AddPoint3d(edge.EndPoint);
                            q1.ExpandAbsolute(edge.Tolerance);
                            spatialTree.AddToSpatialTree(q1, edge);
                            IwExtent3d q2 = new IwExtent3d(edge.Radial.StartPoint);
                            q2.AddPoint3d(edge.Radial.EndPoint);
                            q2.ExpandAbsolute(edge.Radial.Tolerance);
                            spatialTree.AddToSpatialTree(q2, edge.Radial);
                            // A returned face means this edge alone split the face. The new face
                            // is recorded and pushed, then the source face is pushed, and the
                            // inner loop goes on. When no face is returned, the edge only attached
                            // the corner, and the end side is handled next.
                            if (face != null)
                            {
                                if (!ace_map.ContainsKey(pPartEdge))
                                {
                                    ace_map.Add(pPartEdge, pPartEdge);
                                }
                                rNewFaces.Add(face);
                                lineOfFaces.Add(face);
                                lineOfFaces.Add(pSourceFace);
                                if (!bSndVertexIsNew)
                                    continue;
                                pSourceFace.PolyBrep.DeleteVertexLoop(cwCorner);
                                continue;
                            }
                        }
                    }

                    // This mirrors the start-side edge for the end side, with the same 20-degree
                    // limit, index assignment, cost increment, score clearing and spatial-tree
                    // insertion.
                    if (cwCorner != pPartEdge.EndVertex)
                    {
                        cwCorner.FindPolyEdgeBetween(pPartEdge.EndVertex, out IwPolyEdge pEndSideEdge);
                        double dEndSideAngle = 360.0;
                        if (pEndSideEdge == null)
                        {
                            ComputeNewEdgeMinAngle(pSourceFace, vFaceOutNormal, cwCorner, pPartEdge.EndVertex, out dEndSideAngle);
                        }
                        if (pEndSideEdge == null && dEndSideAngle > 20.0)
                        {
                            pPolyVertex.Add(cwCorner);
                            pPolyVertex.Add(pPartEdge.EndVertex);
                            pSourceFace.PolyBrep.MakeEdgeInFace(pSourceFace, cwCorner, pPartEdge.EndVertex, pSourceFace.Tolerance, out edge, out loop, out face, false, false);
                            IwAssert.NotNull(edge);
                            bEdgeMade = true;
                            edge.Radial.UserIndex1 = edges_should_be_considered.Size;
                            edge.UserIndex1 = edges_should_be_considered.Size;
                            edges_should_be_considered.Add(0);
                            edge_is_candidate.Add(true);
                            g_unfinished_edge_costs.Add(g_unfinished_edge_costs[pPartEdge.UserIndex1] + 1);
                            edges_should_be_considered[edge.Radial.CWPolyEdge.UserIndex1] = 0;
                            edges_should_be_considered[edge.CCWPolyEdge.UserIndex1] = 0;
                            edges_should_be_considered[edge.Radial.CCWPolyEdge.UserIndex1] = 0;
                            edges_should_be_considered[edge.CWPolyEdge.UserIndex1] = 0;
                            IwExtent3d q1 = new IwExtent3d(edge.StartPoint);
                            q1.AddPoint3d(edge.EndPoint);
                            q1.ExpandAbsolute(edge.Tolerance);
                            spatialTree.AddToSpatialTree(q1, edge);
                            IwExtent3d q2 = new IwExtent3d(edge.Radial.StartPoint);
                            q2.AddPoint3d(edge.Radial.EndPoint);
                            q2.ExpandAbsolute(edge.Radial.Tolerance);
                            spatialTree.AddToSpatialTree(q2, edge.Radial);
                            if (face != null)
                            {
                                if (!ace_map.ContainsKey(pPartEdge))
                                {
                                    ace_map.Add(pPartEdge, pPartEdge);
                                }
                                rNewFaces.Add(face);
                                lineOfFaces.Add(face);
                                lineOfFaces.Add(pSourceFace);
                                continue;
                            }
                        }
                    }

                    if (ccwCorner == cwCorner)
                    {
                        ccwCornerIsSplit = true;
                    }

                    // The opposite edge joins the two corners to close a quad. Triangle cuts skip
                    // it because their single apex is already joined to both ends of the partition
                    // edge.
                    if (!ccwCornerIsSplit)
                    {
                        cwCorner.FindPolyEdgeBetween(ccwCorner, out IwPolyEdge pOppositeSideEdge);
                        double dOppositeSideAngle = 360.0;
                        if (pOppositeSideEdge == null)
                        {
                            ComputeNewEdgeMinAngle(pSourceFace, vFaceOutNormal, ccwCorner, cwCorner, out dOppositeSideAngle);
                        }
                        if (pOppositeSideEdge == null && dOppositeSideAngle > 20.0)
                        {
                            pPolyVertex.Add(ccwCorner);
                            pPolyVertex.Add(cwCorner);
                            pSourceFace.PolyBrep.MakeEdgeInFace(pSourceFace, ccwCorner, cwCorner, pSourceFace.Tolerance, out edge, out loop, out face, false, false);
                            IwAssert.NotNull(edge);
                            if (!ace_map.ContainsKey(pPartEdge))
                            {
                                ace_map.Add(pPartEdge, pPartEdge);
                            }

                            IwPolyEdge pSplitEdge = null;
                            IwVector3d aa = rTessCB.Get3DPoint(edge.StartPoint);
                            IwVector3d bb = rTessCB.Get3DPoint(edge.EndPoint);
                            double dNewEdgeLength = aa.DistanceBetween(bb);
                            edge.Radial.UserIndex1 = edges_should_be_considered.Size;
                            edge.UserIndex1 = edges_should_be_considered.Size;
                            edges_should_be_considered.Add(0);
                            edge_is_candidate.Add(true);
                            edges_should_be_considered[edge.Radial.CWPolyEdge.UserIndex1] = 0;
                            edges_should_be_considered[edge.CCWPolyEdge.UserIndex1] = 0;
                            edges_should_be_considered[edge.Radial.CCWPolyEdge.UserIndex1] = 0;
                            edges_should_be_considered[edge.CWPolyEdge.UserIndex1] = 0;

                            bool splitBigEdgesAnyway = false;
                            // Only when the parent edge's cost is above zero is an over-long
                            // opposite edge split. With dQuadSize 1 and a factor of 2, an opposite
                            // edge of 2.5 is split at parameter 0.5.
                            if (g_unfinished_edge_costs[pPartEdge.UserIndex1] > 0 && dNewEdgeLength > dQuadSize * dSplitLengthFactor)
                            {
                                splitBigEdgesAnyway = true;
                            }

                            if (splitBigEdgesAnyway)
                            {
                                IwVector3d pMidPoint = new IwVector3d();
                                edge.EvaluatePoint(0.5, out pMidPoint);
                                pSourceFace.MakeVertexSplitPolyEdge(edge, pMidPoint, out pSplitEdge, out IwPolyVertex pSplitVertex);
                                IwExtent3d zz = new IwExtent3d(pSplitEdge.StartPoint);
                                zz.AddPoint3d(pSplitEdge.EndPoint);
                                zz.ExpandAbsolute(pSplitEdge.Tolerance);
                                spatialTree.AddToSpatialTree(zz, pSplitEdge);
                                IwExtent3d zx = new IwExtent3d(pSplitEdge.Radial.StartPoint);
                                zx.AddPoint3d(pSplitEdge.Radial.EndPoint);
                                zx.ExpandAbsolute(pSplitEdge.Radial.Tolerance);
                                spatialTree.AddToSpatialTree(zx, pSplitEdge.Radial);
                            }

                            bEdgeMade = true;

                            if (face != null)
                            {
                                if (!ace_map.ContainsKey(pPartEdge))
                                {
                                    ace_map.Add(pPartEdge, pPartEdge);
                                }
                                rNewFaces.Add(face);
                                lineOfFaces.Add(face);
                            }

                            // The opposite edge's cost is appended here, after its score and flag
                            // entries and before the split edge's entries below, so all three
                            // lists keep matching indices.
                            g_unfinished_edge_costs.Add(g_unfinished_edge_costs[pPartEdge.UserIndex1] + 1);

                            IwExtent3d q1 = new IwExtent3d(edge.StartPoint);
                            q1.AddPoint3d(edge.EndPoint);
                            q1.ExpandAbsolute(edge.Tolerance);
                            spatialTree.AddToSpatialTree(q1, edge);
                            IwExtent3d q2 = new IwExtent3d(edge.Radial.StartPoint);
                            q2.AddPoint3d(edge.Radial.EndPoint);
                            q2.ExpandAbsolute(edge.Radial.Tolerance);
                            spatialTree.AddToSpatialTree(q2, edge.Radial);
                            if (pSplitEdge != null)
                            {
                                pSplitEdge.Radial.UserIndex1 = edges_should_be_considered.Size;
                                pSplitEdge.UserIndex1 = edges_should_be_considered.Size;
                                edges_should_be_considered.Add(0);
                                edge_is_candidate.Add(true);
                                g_unfinished_edge_costs.Add(g_unfinished_edge_costs[pPartEdge.UserIndex1] + 1);
                            }
                        }
                    }

                    // When no edge was made in this pass, the partition edge stops being a
                    // candidate, so the next pass picks the next lowest score or reaches the
                    // no-candidate path.
                    if (bEdgeMade == false)
                        edge_is_candidate[pPartEdge.UserIndex1] = false;
                }
            }
            
            // faces bounded only by generated edges are interior faces
            var bx = new IwTArray<IwPolyEdge>(16);
            // A face counts as interior when none of its indexed edges is a border edge (cost
            // zero). Negative and out-of-range indices are skipped.
            for (int iFaces = 0; iFaces < rNewFaces.Size; iFaces++)
            {
                var br = rNewFaces[iFaces];
                // bx is refilled for each new face, and the UserIndex1 of each of its edges
                // selects that edge's cost.
                br.GetPolyEdges(bx);

                bool bIsBrickyFace = true;
                for (int iEdges = 0; iEdges < bx.Size; iEdges++)
                {
                    var aFastEdge = bx[iEdges].UserIndex1;
                    
                    if (aFastEdge < 0)
                        continue;
                    if (aFastEdge >= g_unfinished_edge_costs.Size)
                        continue;

                    if (g_unfinished_edge_costs[aFastEdge] == 0)
                    {
                        bIsBrickyFace = false;
                        break;
                    }
                }
                // Only faces whose indexed edges all have non-zero cost reach this point. These
                // are added to the interior list, and they remain in rNewFaces as well.
                if (bIsBrickyFace)
                    rNewInteriorFaces.Add(br);
                
            }
        }
    }
}
