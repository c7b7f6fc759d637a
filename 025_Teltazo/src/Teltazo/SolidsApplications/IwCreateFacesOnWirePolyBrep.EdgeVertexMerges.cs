/*
 * Merges and prunes near-coincident parts of the wire poly-brep held in Poly before faces are
 * built over it. Each finder builds an IwTree spatial index over Poly's vertices or edges, scans
 * the unique edges in parallel ranges, and gathers candidates. It then applies the changes one at
 * a time through Poly's MergeWireVertices, DeleteWireEdge or MakeVertexSplitPolyEdge. All of them
 * read the shared VertexNormals map and the crease and lamina vertex sets. The two
 * MergeCloseVertices loops repeat these passes until they settle, and
 * FixupWireBrepBeforeFaceCreation fixes the order of the whole cleanup.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Teltazo.SolidsApplications
{
    internal partial class IwCreateFacesOnWirePolyBrep
    {
        /// <summary>
        /// Returns edges to delete where two unique edges that share no vertex run within length *
        /// distanceRatio of each other. Only the middle half of each edge, from parameter 0.25 to
        /// 0.75, takes part, so edges that only meet near their ends are not paired. Of each close
        /// pair, the longer edge goes in the result. Example: with ratio 1/3 and an edge of length
        /// 3, another edge counts when its middle half comes within 1 of this edge's middle half.
        /// </summary>
        internal HashSet<IwPolyEdge> FindEdgeEdgeMerges(IwPolyBrep poly, double distanceRatio)
        {
            IwExtent3d boundBox = new IwExtent3d();
            Poly.CalculateBoundingBox(ref boundBox);
            // Pads the box by a small relative margin so that items lying on its faces still fall
            // inside the tree's extent.
            boundBox.ExpandRelative(0.01);
            IwTArray<IwPolyEdge> uniqueEdges = Poly.GetUniquePolyEdges();

            IwTree<IwPolyEdge> edgeTree = new IwTree<IwPolyEdge>(boundBox);
            foreach (IwPolyEdge polyEdge in uniqueEdges)
            {
                // Each edge is indexed by the box of its middle half, the same span that the
                // closest-point test below uses.
                IwExtent3d bbox = new IwExtent3d(polyEdge.Evaluate(0.25));
                bbox.AddPoint3d(polyEdge.Evaluate(0.75));
                edgeTree.AddToSpatialTree(bbox, polyEdge);
            }

            HashSet<IwPolyEdge> usedEdges = new HashSet<IwPolyEdge>();
            HashSet<IwPolyEdge> removeEdges = new HashSet<IwPolyEdge>();

            int processors = Environment.ProcessorCount;
            int count = uniqueEdges.Size;
            // Splits [0, count) into contiguous index ranges of count / processors, with at least
            // 1 per range. Example: 100 edges on 8 processors gives ranges of 12, with a last
            // range of 4.
            Parallel.ForEach(Partitioner.Create(0, count, Math.Max(1, count / processors)), range =>
            {
                int rangeStart = range.Item1;
                int rangeEnd = range.Item2;
                // Each range has its own result buffer, so threads never share one while querying
                // the tree.
                IwTArray<IwPolyEdge> findEdges = new IwTArray<IwPolyEdge>();
                for (int i = rangeStart; i < rangeEnd; i++)
                {
                    IwPolyEdge polyEdge = uniqueEdges[i];
                    double length = polyEdge.Length();
                    IwVector3d ptCenter0 = polyEdge.Evaluate(0.25);
                    IwVector3d direction0 = polyEdge.Evaluate(0.75) - ptCenter0;

                    IwExtent3d bbox = new IwExtent3d(polyEdge.Evaluate(0.25));
                    bbox.AddPoint3d(polyEdge.Evaluate(0.75));
                    // The query box is the middle-half box padded by the same tolerance that the
                    // distance test uses below.
                    bbox.ExpandAbsolute(length * distanceRatio);

                    edgeTree.GetObjectsInBox(bbox, findEdges);
                    foreach (IwPolyEdge otherEdge in findEdges)
                    {
                        // Skips any candidate that shares an endpoint with this edge, which also
                        // drops the edge itself and its reversed twin.
                        if ((ReferenceEquals(polyEdge.StartVertex, otherEdge.StartVertex) == false) && (ReferenceEquals(polyEdge.EndVertex, otherEdge.StartVertex) == false) &&
                            (ReferenceEquals(polyEdge.StartVertex, otherEdge.EndVertex) == false) && (ReferenceEquals(polyEdge.EndVertex, otherEdge.EndVertex) == false))
                        {
                            IwVector3d ptCenter1 = otherEdge.Evaluate(0.25);
                            IwVector3d direction1 = otherEdge.Evaluate(0.75) - ptCenter1;
                            double t0, t1;
                            // t0 and t1 run from the 0.25 point to the 0.75 point of each edge, so
                            // values in [0, 1] mean both closest points lie on the middle halves.
                            IwGeometryUtilities.LineLineClosestPoint(ptCenter0, direction0, ptCenter1, direction1, out t0, out t1);
                            if ((t0 >= 0.0) && (t0 <= 1.0) && (t1 >= 0.0) && (t1 <= 1.0))
                            {
                                IwVector3d pt0 = ptCenter0 + (t0 * direction0);
                                IwVector3d pt1 = ptCenter1 + (t1 * direction1);
                                if (pt0.DistanceBetween(pt1) <= length * distanceRatio)
                                {
                                    // Maps a middle-half parameter back to a whole-edge fraction.
                                    // Example: t0 = 0.5 gives 0.25 + 0.25 = 0.5, the midpoint.
                                    double fraction0 = 0.25 + (t0 / 2.0);
                                    double fraction1 = 0.25 + (t1 / 2.0);
                                    // Blends the endpoint normals linearly at the closest point,
                                    // so every endpoint needs an entry in VertexNormals.
                                    IwVector3d normal0 = (1 - fraction0) * VertexNormals[polyEdge.StartVertex] + fraction0 * VertexNormals[polyEdge.EndVertex];
                                    IwVector3d normal1 = (1 - fraction1) * VertexNormals[otherEdge.StartVertex] + fraction1 * VertexNormals[otherEdge.EndVertex];

                                    // A non-negative dot keeps only pairs whose normals are at
                                    // most 90 degrees apart, so facing-opposite sheets are not
                                    // merged.
                                    if (normal1.Dot(normal0) >= 0.0) //don't merge if the dot is less a perpendicular normal
                                    {
                                        double otherLength = otherEdge.Length();
                                        // usedEdges and removeEdges are shared by every parallel
                                        // range, so every read and write of them happens under
                                        // this lock.
                                        lock (usedEdges)
                                        {
                                            // The longer edge is the one removed. If the other
                                            // edge is longer but already used, the scan moves on
                                            // to the next candidate. If this edge is longer or
                                            // equal but already used, nothing is recorded and the
                                            // scan also goes on. A recorded removal ends the scan
                                            // for this edge.
                                            if (otherLength > length) //wider of the edges
                                            {
                                                if (usedEdges.Contains(otherEdge))
                                                    continue;
                                                usedEdges.Add(otherEdge);
                                                removeEdges.Add(otherEdge);
                                                break;
                                            }
                                            else
                                            {
                                                if (usedEdges.Contains(polyEdge) == false)
                                                {
                                                    usedEdges.Add(polyEdge);
                                                    removeEdges.Add(polyEdge);
                                                    break;
                                                }
                                            }
                                        }

                                    }
                                }
                            }
                        }
                    }
                }
            }
            );

            // The caller deletes these edges from Poly; this method does not change the topology.
            return removeEdges;
        }

        /// <summary>
        /// Splits each unique edge whose middle half passes close to some vertex that is not its
        /// endpoint, and joins that vertex into the edge. A parallel pass records at most one
        /// edge–vertex pair per edge. A serial pass then splits the edge at its midpoint and merges
        /// the new midpoint vertex into the found vertex, at that vertex's position. If the vertex
        /// already has edges to both endpoints, the edge is left as it is.
        /// </summary>
        internal void SplitEdgesWithVertices(IwPolyBrep poly, double distanceRatio)
        {
            IwExtent3d boundBox = new IwExtent3d();
            Poly.CalculateBoundingBox(ref boundBox);
            boundBox.ExpandRelative(0.01);
            IwTArray<IwPolyVertex> vertices = Poly.GetPolyVertices();

            IwTree<IwPolyVertex> vertTree = new IwTree<IwPolyVertex>(boundBox);
            foreach (IwPolyVertex polyVert in vertices)
            {
                // Vertices are indexed as zero-size boxes at their points.
                IwExtent3d bbox = new IwExtent3d(polyVert.Point);
                vertTree.AddToSpatialTree(bbox, polyVert);
            }

            IwTArray<IwPolyEdge> uniqueEdges = Poly.GetUniquePolyEdges();

            IwTArray<IwPolyEdge> mergePair = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyVertex> mergePairVerts = new IwTArray<IwPolyVertex>();
            int processors = Environment.ProcessorCount;
            int count = uniqueEdges.Size;
            Parallel.ForEach(Partitioner.Create(0, count, Math.Max(1, count / processors)), range =>
            {
                int rangeStart = range.Item1;
                int rangeEnd = range.Item2;

                IwTArray<IwPolyVertex> findVerts = new IwTArray<IwPolyVertex>();
                IwTArray<IwPolyEdge> endMergePair = new IwTArray<IwPolyEdge>();
                IwTArray<IwPolyVertex> endMerPairVert = new IwTArray<IwPolyVertex>();

                for (int i = rangeStart; i < rangeEnd; i++)
                {
                    IwPolyEdge polyEdge = uniqueEdges[i];
                    double length = polyEdge.Length();
                    IwVector3d ptCenter = polyEdge.Evaluate(0.5);
                    IwExtent3d bbox = new IwExtent3d(ptCenter);
                    // The query box is centred on the edge midpoint and padded by length *
                    // distanceRatio.
                    bbox.ExpandAbsolute(length * distanceRatio);

                    vertTree.GetObjectsInBox(bbox, findVerts);
                    foreach (IwPolyVertex findVert in findVerts)
                    {
                        if ((ReferenceEquals(polyEdge.StartVertex, findVert) == false) && (ReferenceEquals(polyEdge.EndVertex, findVert) == false))
                        {
                            double distance, edgeFraction;
                            // Measures from the edge's start point to its Radial's start point, so
                            // Radial must be set for every unique edge. edgeFraction gives where
                            // the vertex projects along that segment.
                            IwGeometryUtilities.SegmentPointDistance(polyEdge.StartPoint, polyEdge.Radial.StartPoint, findVert.Point, out distance, out edgeFraction);
                            // The vertex must lie inside the tolerance and project onto the middle
                            // half. Example: an edge of length 3 with ratio 1/3 accepts a vertex
                            // closer than 1 that projects between fractions 0.25 and 0.75.
                            if ((distance < length * distanceRatio) && (edgeFraction > 0.25) && (edgeFraction < 0.75))
                            {
                                IwVector3d normal = (1.0 - edgeFraction) * VertexNormals[polyEdge.StartVertex] + edgeFraction * VertexNormals[polyEdge.EndVertex];
                                if (VertexNormals[findVert].Dot(normal) >= 0.0) //don't merge if the dot is less a perpendicular normal
                                {
                                    // An edge with both endpoints on a crease or lamina only
                                    // accepts a vertex that is itself on a crease or lamina.
                                    if (!IsEdgeOnCreaseOrLamina(polyEdge) || IsVertexOnCreaseOrLamina(findVert))
                                    {
                                        // endMergePair and endMerPairVert grow together. The break
                                        // keeps one vertex per edge, so index k in one matches
                                        // index k in the other.
                                        endMergePair.Add(polyEdge);
                                        endMerPairVert.Add(findVert);
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }

                // Both arrays are appended in the same locked step, so mergePair[j] still pairs
                // with mergePairVerts[j] after every range has finished.
                lock (mergePair) // because AddRange isn't safe!
                {
                    mergePair.Append(endMergePair);
                    mergePairVerts.Append(endMerPairVert);
                }
            }
            );

            // An edge is handled once: its Radial goes in lookupEdges, so the reversed twin is not
            // split a second time.
            HashSet<IwPolyEdge> replacementEdges = new HashSet<IwPolyEdge>();
            HashSet<IwPolyEdge> lookupEdges = new HashSet<IwPolyEdge>();
            IwTArray<IwPolyEdge> findEdges = new IwTArray<IwPolyEdge>();
            for (int j = 0; j < mergePair.Size; j++)
            {
                IwPolyEdge edge0 = mergePair[j];
                if (!replacementEdges.Contains(edge0) && !lookupEdges.Contains(edge0))
                {
                    IwPolyVertex vert0 = mergePairVerts[j];

                    // Earlier splits and merges in this loop can dispose edges or vertices that
                    // are still listed in later pairs.
                    if (!edge0.IsDisposed && !vert0.IsDisposed)
                    {
                        // Checks whether vert0 already has starting edges to both endpoints of
                        // edge0.
                        vert0.GetStartingPolyEdges(findEdges);
                        bool hasEdge1 = false;
                        bool hasEdge2 = false;
                        foreach (IwPolyEdge findPolyEdge in findEdges)
                        {
                            if (findPolyEdge.EndVertex == edge0.StartVertex)
                            {
                                hasEdge1 = true;
                            }
                            if (findPolyEdge.EndVertex == edge0.EndVertex)
                            {
                                hasEdge2 = true;
                            }
                        }
                        // When vert0 already connects to both endpoints, the edge is only marked
                        // as handled and the topology is not changed.
                        if (hasEdge1 && hasEdge2)
                        {
                            replacementEdges.Add(edge0);
                            if (edge0.Radial != null)
                                lookupEdges.Add(edge0.Radial);
                        }
                        else
                        {
                            replacementEdges.Add(edge0);
                            if (edge0.Radial != null)
                                lookupEdges.Add(edge0.Radial);

                            IwPolyEdge newPolyEdge;
                            IwPolyVertex newPolyVertex;
                            // Splits edge0 at its midpoint, then merges that new vertex into vert0
                            // at vert0's point. edge0's path is then routed through vert0.
                            Poly.MakeVertexSplitPolyEdge(edge0, edge0.Evaluate(0.5), out newPolyEdge, out newPolyVertex);
                            Poly.MergeWireVertices(vert0, newPolyVertex, vert0.Point);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Uses the same edge-to-nearby-vertex search as SplitEdgesWithVertices but returns only
        /// the edges, at most one entry per unique edge. MergeCloseVertices deletes them instead of
        /// splitting them.
        /// </summary>
        internal IwTArray<IwPolyEdge> FindEdgeVertexMerges(IwPolyBrep poly, double distanceRatio)
        {
            IwExtent3d boundBox = new IwExtent3d();
            Poly.CalculateBoundingBox(ref boundBox);
            boundBox.ExpandRelative(0.01);
            IwTArray<IwPolyVertex> vertices = Poly.GetPolyVertices();

            IwTree<IwPolyVertex> vertTree = new IwTree<IwPolyVertex>(boundBox);
            foreach (IwPolyVertex polyVert in vertices)
            {
                IwExtent3d bbox = new IwExtent3d(polyVert.Point);
                vertTree.AddToSpatialTree(bbox, polyVert);
            }

            IwTArray<IwPolyEdge> uniqueEdges = Poly.GetUniquePolyEdges();

            IwTArray<IwPolyEdge> mergePair = new IwTArray<IwPolyEdge>();

            int processors = Environment.ProcessorCount;
            int count = uniqueEdges.Size;
            Parallel.ForEach(Partitioner.Create(0, count, Math.Max(1, count / processors)), range =>
            {
                int rangeStart = range.Item1;
                int rangeEnd = range.Item2;

                IwTArray<IwPolyVertex> findVerts = new IwTArray<IwPolyVertex>();
                IwTArray<IwPolyEdge> endMergePair = new IwTArray<IwPolyEdge>();

                for (int i = rangeStart; i < rangeEnd; i++)
                {
                    IwPolyEdge polyEdge = uniqueEdges[i];
                    double length = polyEdge.Length();
                    IwVector3d ptCenter = polyEdge.Evaluate(0.5);
                    IwExtent3d bbox = new IwExtent3d(ptCenter);
                    bbox.ExpandAbsolute(length * distanceRatio);

                    vertTree.GetObjectsInBox(bbox, findVerts);
                    foreach (IwPolyVertex findVert in findVerts)
                    {
                        if ((ReferenceEquals(polyEdge.StartVertex, findVert) == false) && (ReferenceEquals(polyEdge.EndVertex, findVert) == false))
                        {
                            double distance, edgeFraction;
                            // As above, the segment runs from the edge start to its Radial's start
                            // point, so Radial must not be null.
                            IwGeometryUtilities.SegmentPointDistance(polyEdge.StartPoint, polyEdge.Radial.StartPoint, findVert.Point, out distance, out edgeFraction);
                            if ((distance < length * distanceRatio) && (edgeFraction > 0.25) && (edgeFraction < 0.75))
                            {
                                IwVector3d normal = (1.0 - edgeFraction) * VertexNormals[polyEdge.StartVertex] + edgeFraction * VertexNormals[polyEdge.EndVertex];
                                if (VertexNormals[findVert].Dot(normal) >= 0.0) //don't merge if the dot is less a perpendicular normal
                                {
                                    if (!IsEdgeOnCreaseOrLamina(polyEdge) || IsVertexOnCreaseOrLamina(findVert))
                                    {
                                        endMergePair.Add(polyEdge);
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }

                // Each range appends its own list once, under the lock, which keeps the result
                // array from being grown by two threads at once.
                lock (mergePair) // because AddRange isn't safe!
                {
                    mergePair.Append(endMergePair);
                }
            }
            );

            return mergePair;
        }

        /// <summary>
        /// Repeats rounds of vertex–vertex merges, edge splits at nearby vertices and edge–edge
        /// deletions. It stops when a round finds nothing, after 11 rounds, or when a round's count
        /// exceeds the previous round's count. Split edges are not counted. Each applied vertex
        /// merge counts twice, once when it is found and once when it is applied. Example: 5 pairs
        /// found and 3 applied gives 8, before edge deletions are added.
        /// </summary>
        internal void MergeCloseVerticesQuads()
        {
            HiPerfTimer mergeTimer = new HiPerfTimer();
            mergeTimer.Start();

            if (Mesh != null)
            {
                Mesh.SetupStringTree();
            }

            // previousCount begins high so the growth test cannot stop the first pass. After that
            // it holds the previous pass's count, so a pass with more merges stops the loop.
            int previousCount = 99999999;
            // iteration > 10 ends the loop after the 11th round.
            int iteration = 0;
            Dictionary<IwPolyVertex, IwPolyVertex> vertVertMergePairs;
            while (true)
            {
                iteration++;
                int mergeCnt = 0;
                {
                    vertVertMergePairs = FindVertexVertexMerges(Poly, 1.0 / 3.0);
                    mergeCnt += vertVertMergePairs.Count;

                    IwTArray<IwPolyEdge> findEdges = new IwTArray<IwPolyEdge>();
                    HashSet<IwPolyVertex> removeVertices = new HashSet<IwPolyVertex>();
                    foreach (KeyValuePair<IwPolyVertex, IwPolyVertex> vertVertPair in vertVertMergePairs)
                    {
                        IwPolyVertex vert0 = vertVertPair.Key;
                        IwPolyVertex vert1 = vertVertPair.Value;
                        // Each vertex takes part in at most one merge per round, since a merge
                        // changes the topology that later pairs were found against.
                        if ((removeVertices.Contains(vert0) == false) && (removeVertices.Contains(vert1) == false))
                        {
                            removeVertices.Add(vert0);
                            removeVertices.Add(vert1);

                            // Defaults to the midpoint. When the vertices differ in how many edges
                            // start at them, the busier vertex keeps its point. Example: 4
                            // starting edges against 3 keeps vert0.Point. vert0Count is read
                            // before findEdges is refilled for vert1.
                            IwVector3d newPoint = (vert0.Point + vert1.Point) / 2.0;
                            vert0.GetStartingPolyEdges(findEdges);
                            int vert0Count = findEdges.Size;
                            vert1.GetStartingPolyEdges(findEdges);
                            int vert1Count = findEdges.Size;
                            if (vert0Count < vert1Count)
                                newPoint = vert1.Point;
                            else if (vert0Count > vert1Count)
                                newPoint = vert0.Point;

                            // Crease and lamina vertices keep their positions. When both are on a
                            // crease or lamina, the pair is skipped, but both stay in
                            // removeVertices for the rest of this round.
                            if (IsVertexOnCreaseOrLamina(vert0))
                            {
                                newPoint = vert0.Point;
                                //keep the point
                                if (!IsVertexOnCreaseOrLamina(vert1))
                                {
                                    //prefer first over second
                                }
                                else
                                {
                                    continue; //skip to next because both are on crease - keep the post
                                }
                            }
                            else if (IsVertexOnCreaseOrLamina(vert1))
                            {
                                newPoint = vert1.Point;
                            }
                            // vert1's normal entry is dropped before vert1 is merged into vert0,
                            // so only vert0's entry remains.
                            VertexNormals.Remove(vert1);
                            mergeCnt++;
                            Poly.MergeWireVertices(vert0, vert1, newPoint);
                        }
                    }
                }

                // Splits edges near vertices after the vertex merges, so the search runs against
                // the merged points. These changes add nothing to mergeCnt.
                SplitEdgesWithVertices(Poly, 1.0 / 3.0);

                HashSet<IwPolyEdge> mergePair1 = FindEdgeEdgeMerges(Poly, 1.0 / 3.0);
                mergeCnt += mergePair1.Count;
                foreach (IwPolyEdge edge in mergePair1)
                {
                    Poly.DeleteWireEdge(edge);
                }

                // A rising count stops the loop because the passes are no longer converging.
                // Example: rounds counting 12, then 5, then 7 stop after the third.
                if ((mergeCnt == 0) || (iteration > 10) || (mergeCnt > previousCount))
                    break;
                previousCount = mergeCnt;
            }

            mergeTimer.ShowAndReStart("Merge Vertices");
        }

        /// <summary>
        /// Same round structure as MergeCloseVerticesQuads, except that edges passing close to a
        /// vertex are deleted rather than split. Those deletions do count toward mergeCnt.
        /// </summary>
        internal void MergeCloseVertices()
        {
            HiPerfTimer mergeTimer = new HiPerfTimer();
            mergeTimer.Start();

            if (Mesh != null)
            {
                Mesh.SetupStringTree();
            }

            int previousCount = 99999999;
            int iteration = 0;
            Dictionary<IwPolyVertex, IwPolyVertex> vertVertMergePairs;
            while (true)
            {
                iteration++;
                int mergeCnt = 0;
                {
                    vertVertMergePairs = FindVertexVertexMerges(Poly, 1.0 / 3.0);
                    mergeCnt += vertVertMergePairs.Count;

                    IwTArray<IwPolyEdge> findEdges = new IwTArray<IwPolyEdge>();
                    HashSet<IwPolyVertex> removeVertices = new HashSet<IwPolyVertex>();
                    foreach (KeyValuePair<IwPolyVertex, IwPolyVertex> vertVertPair in vertVertMergePairs)
                    {
                        IwPolyVertex vert0 = vertVertPair.Key;
                        IwPolyVertex vert1 = vertVertPair.Value;
                        if ((removeVertices.Contains(vert0) == false) && (removeVertices.Contains(vert1) == false))
                        {
                            removeVertices.Add(vert0);
                            removeVertices.Add(vert1);

                            IwVector3d newPoint = (vert0.Point + vert1.Point) / 2.0;
                            vert0.GetStartingPolyEdges(findEdges);
                            int vert0Count = findEdges.Size;
                            vert1.GetStartingPolyEdges(findEdges);
                            int vert1Count = findEdges.Size;
                            if (vert0Count < vert1Count)
                                newPoint = vert1.Point;
                            else if (vert0Count > vert1Count)
                                newPoint = vert0.Point;

                            if (IsVertexOnCreaseOrLamina(vert0))
                            {
                                newPoint = vert0.Point;
                                //keep the point
                                if (!IsVertexOnCreaseOrLamina(vert1))
                                {
                                    //prefer first over second
                                }
                                else
                                {
                                    continue; //skip to next because both are on crease - keep the post
                                }
                            }
                            else if (IsVertexOnCreaseOrLamina(vert1))
                            {
                                newPoint = vert1.Point;
                            }
                            VertexNormals.Remove(vert1);
                            mergeCnt++;
                            Poly.MergeWireVertices(vert0, vert1, newPoint);
                        }
                    }
                }

                // Edges with a vertex close to their middle half are deleted outright.
                IwTArray<IwPolyEdge> mergePair0 = FindEdgeVertexMerges(Poly, 1.0 / 3.0);
                mergeCnt += mergePair0.Size;
                foreach (IwPolyEdge edge in mergePair0)
                {
                    Poly.DeleteWireEdge(edge);
                }

                HashSet<IwPolyEdge> mergePair1 = FindEdgeEdgeMerges(Poly, 1.0 / 3.0);
                mergeCnt += mergePair1.Count;
                foreach (IwPolyEdge edge in mergePair1)
                {
                    Poly.DeleteWireEdge(edge);
                }

                if ((mergeCnt == 0) || (iteration > 10) || (mergeCnt > previousCount))
                    break;
                previousCount = mergeCnt;
            }

            mergeTimer.ShowAndReStart("Merge Vertices");
        }

        /// <summary>
        /// True when the vertex is in either the crease set or the lamina set.
        /// </summary>
        internal bool IsVertexOnCreaseOrLamina(IwPolyVertex vertex)
        {
            if (CreaseVertexHash.Contains(vertex) || LaminaVertexHash.Contains(vertex))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// An edge counts only when both of its endpoints are crease or lamina vertices; one such
        /// endpoint is not enough.
        /// </summary>
        internal bool IsEdgeOnCreaseOrLamina(IwPolyEdge edge)
        {
            if (IsVertexOnCreaseOrLamina(edge.StartVertex) && IsVertexOnCreaseOrLamina(edge.EndVertex))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Finds pairs of crossing wire edges and deletes the longer edge of each pair. One
        /// half-edge per Radial pair is indexed by the box from its start point to its Radial's
        /// start point. Each is tested against nearby edges with DoEdgesCross, using the mean of
        /// its endpoint normals. Deletions happen serially afterwards, and vertex normals are
        /// cleaned up at the end.
        /// </summary>
        internal void SplitOverlappingEdges()
        {
            IwExtent3d boundBox = new IwExtent3d();
            Poly.CalculateBoundingBox(ref boundBox);
            boundBox.ExpandRelative(0.01);

            IwTree<IwAObject> edgeTree = new IwTree<IwAObject>(boundBox);
            IwTArray<IwPolyEdge> allPolyEdges = Poly.GetPolyEdges();

            HashSet<IwPolyEdge> halfEdgeHash = new HashSet<IwPolyEdge>();
            IwTArray<IwPolyEdge> halfEdges = new IwTArray<IwPolyEdge>();
            foreach (IwPolyEdge polyEdge in allPolyEdges)
            {
                // Adding both the edge and its Radial keeps exactly one half-edge from each
                // reversed pair.
                if (!halfEdgeHash.Contains(polyEdge))
                {
                    halfEdgeHash.Add(polyEdge);
                    halfEdgeHash.Add(polyEdge.Radial);
                    halfEdges.Add(polyEdge);

                    IwExtent3d bbox = new IwExtent3d(polyEdge.StartPoint);
                    bbox.AddPoint3d(polyEdge.Radial.StartPoint);
                    edgeTree.AddToSpatialTree(bbox, polyEdge);
                }
            }

            Dictionary<IwPolyEdge, IwPolyEdge> mergePair = new Dictionary<IwPolyEdge, IwPolyEdge>();
            {
                int count = halfEdges.Size;
                // With no edges there is nothing to test, and the partitioner is never given an
                // empty range.
                if (count == 0)
                    return;
                int processors = Environment.ProcessorCount;
                Parallel.ForEach(Partitioner.Create(0, Math.Max(1, count), Math.Max(1, count / processors)), range =>
                {
                    int rangeStart = range.Item1;
                    int rangeEnd = range.Item2;

                    IwTArray<IwAObject> foundObjects = new IwTArray<IwAObject>();
                    for (int i = rangeStart; i < rangeEnd; i++)
                    {
                        IwPolyEdge edge0 = halfEdges[i];
                        IwPolyVertex polyVert0 = edge0.StartVertex;
                        IwPolyVertex polyVert1 = edge0.EndVertex;
                        IwVector3d normal0 = (VertexNormals[polyVert0] + VertexNormals[polyVert1]) / 2.0;

                        IwExtent3d bbox = new IwExtent3d((edge0.StartPoint + edge0.EndPoint) / 2.0);
                        double length = polyVert0.Point.DistanceBetween(polyVert1.Point);
                        // Searches a box padded by 1.5 times the edge length around its midpoint.
                        bbox.ExpandAbsolute(length * 1.5);

                        bool breakFlag = false;
                        edgeTree.GetObjectsInBox(bbox, foundObjects);
                        foreach (IwAObject foundObject in foundObjects)
                        {
                            // Only IwPolyEdge objects are put into this tree, so the cast always
                            // yields an edge here.
                            IwPolyEdge edge1 = foundObject as IwPolyEdge;
                            if (DoEdgesCross(edge1, edge0, normal0))
                            {
                                lock (mergePair)
                                {
                                    // An edge that is already a key is not recorded again, so each
                                    // edge starts at most one pair. Either way, the scan for edge0
                                    // stops at the first crossing it finds.
                                    if (!mergePair.ContainsKey(edge1) && !mergePair.ContainsKey(edge0))
                                    {
                                        mergePair.Add(edge0, edge1);
                                        breakFlag = true;
                                    }
                                }
                                break;
                            }
                            if (breakFlag) break;
                        }
                    }
                }
                );
            }
            if (mergePair.Count == 0)
                return;
            foreach (KeyValuePair<IwPolyEdge, IwPolyEdge> kvp in mergePair)
            {
                IwPolyEdge edge0 = kvp.Key;
                IwPolyEdge edge1 = kvp.Value;

                // Earlier deletions in this loop may already have disposed an edge that a later
                // pair refers to.
                if (!edge0.IsDisposed && !edge1.IsDisposed)
                {
                    // Deletes the longer edge. Example: lengths 3 and 2 delete the edge of length
                    // 3. With equal lengths, edge1 is deleted.
                    if (edge0.Length() > edge1.Length())
                    {
                        Poly.DeleteWireEdge(edge0);
                    }
                    else
                    {
                        Poly.DeleteWireEdge(edge1);
                    }
                }
            }
            CleanupVertexNormals();
        }

        /// <summary>
        /// Runs the wire cleanup in a fixed order. First the vertex merge loop, chosen by
        /// processQuads, then projected-vertex merges, then corner, valence-3 and overlap fixes,
        /// then removal of vertices with only two edges, and finally edge classification.
        /// CleanupVertexNormals runs between the stages that change vertices. keepBoundaries and
        /// creaseVertices reach only CleanupTwoEdgeCorners and RemoveVerticesWithOnlyTwoEdges.
        /// </summary>
        internal void FixupWireBrepBeforeFaceCreation(bool keepBoundaries, HashSet<IwPolyVertex> creaseVertices, bool processQuads)
        {
            if (processQuads)
            {
                MergeCloseVerticesQuads();
            }
            else
            {
                MergeCloseVertices();
            }
            MergeCloseProjectedVertices();
            CleanupVertexNormals();
            CleanupTwoEdgeCorners(keepBoundaries, creaseVertices);
            CleanupVertexNormals();
            FixupValence3WireVertices();
            SplitOverlappingEdges();
            RemoveVerticesWithOnlyTwoEdges(keepBoundaries, creaseVertices);
            ClassifyAndCleanWireEdges();
        }
    }
}
