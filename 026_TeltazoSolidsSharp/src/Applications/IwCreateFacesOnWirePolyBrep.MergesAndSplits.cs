/*
 * Merges near-coincident vertices of the wire poly-brep and resolves edges that run close to other
 * edges, pass near vertices or cross each other. Each finder builds a spatial tree over the Poly's
 * bounding box and tests every unique edge in parallel over index ranges. Results go into
 * per-index slots or thread-local arrays merged under a lock, and a sequential pass then resolves
 * conflicts and edits the mesh. The merge loops repeat vertex, edge-vertex and edge-edge passes
 * until a stop rule holds. The shared VertexNormals map and the crease and lamina vertex sets
 * decide which candidates are accepted and where merged vertices land.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
namespace Teltazo.SolidsSharp.Applications
{ 
    internal partial class IwCreateFacesOnWirePolyBrep
    {
        /// <summary>
        /// Returns edges to delete where two edges with no shared vertex run within length times
        /// distanceRatio of each other in their middle halves and have non-opposed normals. Each
        /// such pair nominates its longer edge. Each current edge contributes at most one edge to
        /// the result.
        /// </summary>
        internal HashSet<IwPolyEdge> FindEdgeEdgeMerges(IwPolyBrep poly, double distanceRatio)
        {
            IwExtent3d polyExtent = new IwExtent3d();
            Poly.CalculateBoundingBox(ref polyExtent);
            // The tree's root extent is the whole poly's box, enlarged by a relative margin so
            // geometry lying on the box's faces still falls inside it.
            polyExtent.ExpandRelative(.01);

            IwTArray<IwPolyEdge> uniqueEdges = Poly.GetUniquePolyEdges();

            IwTree<IwPolyEdge> edgeTree = new IwTree<IwPolyEdge>(polyExtent);

            foreach (IwPolyEdge edge in uniqueEdges)
            {
                // Each edge is indexed by the box of its middle half, the points at parameters
                // 0.25 and 0.75. This is the same span later used as its ray, so tree hits match
                // the part that is tested.
                IwExtent3d bb = new IwExtent3d(edge.Evaluate(.25));
                bb.AddPoint3d(edge.Evaluate(.75));

                edgeTree.AddToSpatialTree(bb, edge);
            }
            
            HashSet<IwPolyEdge> removalHash = new HashSet<IwPolyEdge>();
            HashSet<IwPolyEdge> removalCandidateHash = new HashSet<IwPolyEdge>();

            int numThreads = Environment.ProcessorCount;
            int totalCount = uniqueEdges.Size;

            // Each slot is written only by the thread that owns index i, so the array needs no
            // lock. A zero-length array is harmless when there are no edges.
            List<IwPolyEdge>[] removalCandidates = new List<IwPolyEdge>[totalCount];
            if (totalCount == 0)
            {
                return removalHash;
            }

            // Splits the index range into chunks of about totalCount / ProcessorCount. For
            // example, 1000 edges on 8 processors give chunks of 125. With fewer edges than
            // processors, the chunk size falls back to 1.
            Parallel.ForEach(
                Partitioner.Create(0, totalCount, Math.Max(1, totalCount / numThreads)),
                (range, loopState) =>
                {
                    int startIdx = range.Item1;
                    // Item2 is the exclusive end of the range, not a count, so the loop visits
                    // startIdx through Item2 - 1.
                    int count = range.Item2;

                    // One result buffer per range, reused for each edge in that range and never
                    // shared between threads.
                    IwTArray<IwPolyEdge> closeOppositeEdges = new IwTArray<IwPolyEdge>();

                    for (int i = startIdx; i < count; i++)
                    {
                        IwPolyEdge currentEdge = uniqueEdges[i];

                        List<IwPolyEdge> removalCandidateList = new List<IwPolyEdge>();
                        removalCandidates[i] = removalCandidateList;

                        double currentEdgeLength = currentEdge.Length();

                        // Ray for current edge
                        IwVector3d currentRayPoint = currentEdge.Evaluate(0.25);
                        // The ray spans only the middle half of the edge. A ray parameter from 0
                        // to 1 therefore covers edge parameters 0.25 to 0.75.
                        IwVector3d currentRayVector = currentEdge.Evaluate(0.75) - currentRayPoint;

                        // Query bounding box for potential candidates
                        IwExtent3d queryBox = new IwExtent3d(currentEdge.Evaluate(0.25));
                        queryBox.AddPoint3d(currentEdge.Evaluate(0.75));
                        // The query box grows by the same tolerance used in the distance test
                        // below. For example, an edge of length 3 with ratio 1/3 widens the box by
                        // 1 on every side.
                        queryBox.ExpandAbsolute(currentEdgeLength * distanceRatio);

                        edgeTree.GetObjectsInBox(queryBox, closeOppositeEdges);

                        // The current edge comes back from its own query but is rejected by the
                        // shared-vertex test, as are all its direct neighbours.
                        foreach (IwPolyEdge testEdge in closeOppositeEdges)
                        {
                            // Skip if edges share vertices
                            if (currentEdge.StartVertex == testEdge.StartVertex ||
                                currentEdge.EndVertex == testEdge.StartVertex ||
                                currentEdge.StartVertex == testEdge.EndVertex ||
                                currentEdge.EndVertex == testEdge.EndVertex)
                                continue;

                            IwVector3d testRayPoint = testEdge.Evaluate(0.25);
                            IwVector3d testRayVector = testEdge.Evaluate(0.75) - testRayPoint;

                            double tCurrent, tTest;
                            // tCurrent and tTest are the parameters of the closest points on the
                            // two lines, measured along each ray vector.
                            IwGeometryUtilities.LineLineClosestPoint(currentRayPoint, currentRayVector, testRayPoint, testRayVector, out tCurrent, out tTest);

                            // Check if closest points are within segment bounds
                            if (tCurrent < 0.0 || tCurrent > 1.0 || tTest < 0.0 || tTest > 1.0)
                                continue;

                            // Both points lie inside the middle halves, because parameters outside
                            // 0 to 1 were rejected just above.
                            IwVector3d closestPointCurrent = currentRayPoint + tCurrent * currentRayVector;
                            IwVector3d closestPointTest = testRayPoint + tTest * testRayVector;

                            // The tolerance uses the current edge's length, so the test is not
                            // symmetric. When the shorter edge is current, it applies the tighter
                            // limit.
                            if (closestPointCurrent.DistanceBetween(closestPointTest) > currentEdgeLength * distanceRatio)
                                continue;

                            // Check normals direction
                            double uCurrent = 0.25 + tCurrent / 2.0;
                            // u = 0.25 + t / 2 converts a ray parameter back to an edge parameter:
                            // t = 0 gives 0.25, t = 0.5 gives 0.5, and t = 1 gives 0.75.
                            double uTest = 0.25 + tTest / 2.0;

                            // Blends the endpoint normals linearly at u, which needs VertexNormals
                            // entries for both ends of both edges.
                            IwVector3d currentNormal = (1 - uCurrent) * VertexNormals[currentEdge.StartVertex] + uCurrent * VertexNormals[currentEdge.EndVertex];
                            IwVector3d testNormal = (1 - uTest) * VertexNormals[testEdge.StartVertex] + uTest * VertexNormals[testEdge.EndVertex];

                            // A negative dot product means the two edges' normals point to
                            // opposite sides, so such pairs are kept.
                            if (testNormal.Dot(currentNormal) < 0.0)
                                continue;

                            double testEdgeLength = testEdge.Length();
                            // Nominates the longer edge, or the current edge when lengths are
                            // equal. A pair found from both sides can put the same edge into two
                            // lists.
                            removalCandidateList.Add(testEdgeLength > currentEdgeLength ? testEdge : currentEdge);
                        }
                    }
                });

            // Sequential pass in index order. Each list adds only the first of its edges not
            // already chosen, then stops. The result is independent of thread timing, and no edge
            // is taken twice.
            foreach (List<IwPolyEdge> edgeList in removalCandidates)
            {
                foreach(IwPolyEdge edge in edgeList)
                {
                    if (removalCandidateHash.Add(edge))
                    {
                        removalHash.Add(edge);
                        break;
                    }         
                }
            }
            return removalHash;
        }
        /// <summary>
        /// Finds, for each edge, one vertex lying within length times distanceRatio of its middle
        /// half with a compatible normal. It then splits that edge at its midpoint and merges the
        /// new vertex into the found vertex at the found vertex's position. Skipped when the vertex
        /// already connects to both ends of the edge.
        /// </summary>
        internal void SplitEdgesWithVertices(IwPolyBrep poly, double distanceRatio)
        {
            IwExtent3d polyExtent = new IwExtent3d();
            Poly.CalculateBoundingBox(ref polyExtent);
            polyExtent.ExpandRelative(.01);

            IwTArray<IwPolyVertex> vertices = Poly.GetPolyVertices();

            IwTree<IwPolyVertex> vertTree = new IwTree<IwPolyVertex>(polyExtent);

            foreach (IwPolyVertex vertex in vertices)
            {
                // Each vertex is indexed by a zero-size box at its point.
                IwExtent3d bb = new IwExtent3d(vertex.Point);

                vertTree.AddToSpatialTree(bb, vertex);
            }

            IwTArray<IwPolyEdge> uniqueEdges = Poly.GetUniquePolyEdges();

            // Result collections, filled under a lock
            IwTArray<IwPolyEdge> mergePair = new IwTArray<IwPolyEdge>();
            // mergePair and mergePairVerts are parallel arrays: entry k of each forms one
            // edge-vertex pair.
            IwTArray<IwPolyVertex> mergePairVerts = new IwTArray<IwPolyVertex>();

            int numThreads = Environment.ProcessorCount;
            int totalCount = uniqueEdges.Size;
            if (totalCount == 0)
            {
                return;
            }

            Parallel.ForEach(
                Partitioner.Create(0, totalCount, Math.Max(1, totalCount / numThreads)),
                (range, loopState) =>
                {
                    int startIdx = range.Item1;
                    int count = range.Item2;

                    // Thread-local collections
                    IwTArray<IwPolyVertex> closeVertices = new IwTArray<IwPolyVertex>();
                    // Per-range buffers, so the parallel loop writes no shared state until the
                    // lock below.
                    IwTArray<IwPolyEdge> localMergePair = new IwTArray<IwPolyEdge>();
                    IwTArray<IwPolyVertex> localMergePairVerts = new IwTArray<IwPolyVertex>();

                    for (int i = startIdx; i < count; i++)
                    {
                        IwPolyEdge edge = uniqueEdges[i];
                        double edgeLength = edge.Length();

                        IwVector3d evaluate = edge.Evaluate(0.5);
                        IwExtent3d edgeExtent = new IwExtent3d(evaluate);
                        // A box around the edge midpoint, with half-width length times
                        // distanceRatio, gathers the vertices to test.
                        edgeExtent.ExpandAbsolute(edgeLength * distanceRatio);

                        vertTree.GetObjectsInBox(edgeExtent, closeVertices);

                        foreach (IwPolyVertex testVertex in closeVertices)
                        {
                            // Skip if vertex is part of this edge
                            if (edge.StartVertex == testVertex || edge.EndVertex == testVertex)
                                continue;

                            double distance, t;
                            // Measures the test vertex against the segment from this edge's start
                            // point to its radial edge's start point. The result is a distance and
                            // a parameter t along that segment.
                            IwGeometryUtilities.SegmentPointDistance(
                                edge.StartPoint,
                                edge.Radial.StartPoint,
                                testVertex.Point,
                                out distance,
                                out t);

                            // Accepts only vertices strictly inside the tolerance and strictly
                            // inside the middle half. For example, length 3 with ratio 1/3 needs
                            // distance below 1 and t between 0.25 and 0.75.
                            if (distance >= edgeLength * distanceRatio || t <= 0.25 || t >= 0.75)
                                continue;

                            // Normal expected at the projection point, blended from the edge's
                            // endpoint normals by t.
                            IwVector3d interpolatedEdgeNormal =
                                (1 - t) * VertexNormals[edge.StartVertex] + t * VertexNormals[edge.EndVertex];

                            if (VertexNormals[testVertex].Dot(interpolatedEdgeNormal) < 0)
                                continue;

                            // An edge with both ends on a crease or lamina accepts only crease or
                            // lamina vertices. Any other edge accepts a vertex that passes the
                            // earlier tests.
                            if (IsEdgeOnCreaseOrLamina(edge) && !IsVertexOnCreaseOrLamina(testVertex))
                                continue;

                            localMergePair.Add(edge);
                            localMergePairVerts.Add(testVertex);
                            // Only the first accepted vertex is kept for each edge.
                            break;
                        }
                    }

                    // Merge thread-local results into global (lock needed)
                    lock (mergePair)
                    {
                        // Both appends happen under one lock, so the two arrays stay aligned pair
                        // by pair. The order of chunks between threads is not fixed.
                        mergePair.Append(localMergePair);
                        mergePairVerts.Append(localMergePairVerts);
                    }
                });

            // Edges handled in this pass, and their radial twins, go into these sets, so a later
            // pair naming either half of the same edge is skipped.
            HashSet<IwPolyEdge> removedEdges = new HashSet<IwPolyEdge>();
            HashSet<IwPolyEdge> removedRadialEdges = new HashSet<IwPolyEdge>();

            // Buffer reused for each pair's lookup of the vertex's outgoing edges.
            IwTArray<IwPolyEdge> currentVertexStartingEdges = new IwTArray<IwPolyEdge>();
            for (int loopCounter = 0; loopCounter < mergePair.Size; loopCounter++)
            {
                IwPolyEdge edge = mergePair[loopCounter];
                if (removedEdges.Contains(edge) || removedRadialEdges.Contains(edge))
                    continue;

                IwPolyVertex vertex = mergePairVerts[loopCounter];

                // An earlier split or merge in this loop may have disposed the edge or the vertex.
                if (edge.IsDisposed || vertex.IsDisposed)
                    continue;


                vertex.GetStartingPolyEdges(currentVertexStartingEdges);

                bool startVertexIsShared = false;
                bool endVertexIsShared = false;

                // Checks whether the vertex already has outgoing edges ending at the edge's start
                // vertex and at its end vertex.
                foreach (IwPolyEdge currentVertexStartEdge in currentVertexStartingEdges)
                {
                    if (currentVertexStartEdge.EndVertex == edge.StartVertex)
                    {
                        // StartVertex is shared
                        startVertexIsShared = true;
                    }
                    if (currentVertexStartEdge.EndVertex == edge.EndVertex)
                    {
                        // endVertex is shared
                        endVertexIsShared = true;
                    }
                }

                // The vertex already links to both ends, so the edge is only marked as handled and
                // the mesh is left unchanged.
                if (startVertexIsShared && endVertexIsShared)
                {   
                    removedEdges.Add(edge);
                    if (edge.Radial != null)
                    {
                        removedRadialEdges.Add(edge.Radial);
                    }
                    continue;
                }

                // Marked before splitting, so the pair's other entries for this edge or its radial
                // are ignored afterwards.
                removedEdges.Add(edge);
                if (edge.Radial != null)
                {
                    removedRadialEdges.Add(edge.Radial);
                }

                // Split the edge
                Poly.MakeVertexSplitPolyEdge(edge, edge.Evaluate(0.5), out IwPolyEdge newEdge, out IwPolyVertex newVertex);
                // The vertex created at the edge midpoint is merged into the nearby vertex at that
                // vertex's own point, so the split edge now runs through it.
                Poly.MergeWireVertices(vertex, newVertex, vertex.Point);
            }
        }

        /// <summary>
        /// Applies the same edge-vertex tests as SplitEdgesWithVertices but returns the matched
        /// edges, in unique-edge index order, for the caller to delete. Each edge is flagged at
        /// most once.
        /// </summary>
        internal IwTArray<IwPolyEdge> FindEdgeVertexMerges(IwPolyBrep poly, double distanceRatio)
        {
            IwExtent3d polyExtent = new IwExtent3d();
            Poly.CalculateBoundingBox(ref polyExtent);
            polyExtent.ExpandRelative(.01);

            IwTArray<IwPolyVertex> vertices = Poly.GetPolyVertices();

            IwTree<IwPolyVertex> vertTree = new IwTree<IwPolyVertex>(polyExtent);

            foreach (IwPolyVertex vertex in vertices)
            {
                IwExtent3d bb = new IwExtent3d(vertex.Point);

                vertTree.AddToSpatialTree(bb, vertex);
            }

            IwTArray<IwPolyEdge> uniqueEdges = Poly.GetUniquePolyEdges();

            IwTArray<IwPolyEdge> removalList = new IwTArray<IwPolyEdge>();

            int numThreads = Environment.ProcessorCount;
            int totalCount = uniqueEdges.Size;

            // Use a concurrent collection or array for thread-safe writes
            bool[] shouldRemove = new bool[totalCount];
            // shouldRemove is already allocated at length zero here, and the empty removalList is
            // returned.
            if (totalCount == 0)
            {
                return removalList;
            }

            Parallel.ForEach(
                Partitioner.Create(0, totalCount, Math.Max(1, totalCount / numThreads)),
                (range, loopState) =>
                {
                    int startIdx = range.Item1;
                    int count = range.Item2;

                    // Each thread gets its own local array to avoid contention
                    IwTArray<IwPolyVertex> closeVertices = new IwTArray<IwPolyVertex>();

                    for (int i = startIdx; i < count; i++)
                    {
                        IwPolyEdge edge = uniqueEdges[i];

                        double edgeLength = edge.Length();
                        IwVector3d evaluate = edge.Evaluate(0.5);

                        IwExtent3d edgeExtent = new IwExtent3d(evaluate);
                        edgeExtent.ExpandAbsolute(edgeLength * distanceRatio);

                        // The query box is centred on the edge midpoint and padded by length times
                        // distanceRatio, as in the split pass.
                        vertTree.GetObjectsInBox(edgeExtent, closeVertices);

                        foreach (IwPolyVertex testVertex in closeVertices)
                        {
                            // Skip if vertex is part of this edge
                            if (edge.StartVertex == testVertex || edge.EndVertex == testVertex)
                                continue;

                            double distance, t;
                            IwGeometryUtilities.SegmentPointDistance(
                                edge.StartPoint,
                                edge.Radial.StartPoint,
                                testVertex.Point,
                                out distance,
                                out t);

                            if (distance >= edgeLength * distanceRatio || t <= 0.25 || t >= 0.75)
                                continue;

                            IwVector3d interpolatedEdgeNormal =
                                (1 - t) * VertexNormals[edge.StartVertex] + t * VertexNormals[edge.EndVertex];

                            // A negative dot product means the vertex's normal opposes the normal
                            // interpolated on the edge at t.
                            double dot = VertexNormals[testVertex].Dot(interpolatedEdgeNormal);

                            if (dot < 0)
                            {
                                continue;
                            }

                            // Edges with both ends on a crease or lamina match only vertices that
                            // are also on one.
                            if (IsEdgeOnCreaseOrLamina(edge) && !IsVertexOnCreaseOrLamina(testVertex))
                            {
                                continue;
                            }

                            // Only the thread that owns index i writes this flag. The first
                            // accepted vertex ends the search for this edge.
                            shouldRemove[i] = true;
                            break;
                        }
                    }
                });

            // Build removalList from results (sequential, fast)
            for (int i = 0; i < totalCount; i++)
            {
                if (shouldRemove[i])
                {
                    // Builds the result sequentially in index order, so its order does not depend
                    // on thread scheduling.
                    removalList.Add(uniqueEdges[i]);
                }
            }

            return removalList;
        }

        /// <summary>
        /// Repeats three steps: merging close vertex pairs, splitting edges through nearby
        /// vertices, and deleting edge-edge overlaps. It stops when a pass counts zero merges,
        /// after the eleventh pass, or when a pass counts more than the pass before it.
        /// </summary>
        internal void MergeCloseVerticesQuads()
        {
            HiPerfTimer timer = new HiPerfTimer();
            timer.Start();
            if (Mesh != null)
            {
                Mesh.SetupStringTree();
            }
            // quitMergeCount starts far above any realistic count, so the rising-count rule cannot
            // end the first pass.
            int quitMergeCount = 99999999;
            int loopCounter = 0;
            while (true)
            {
                loopCounter++;
                int totalMergeCount = 0;

                // Yields vertex-to-vertex match pairs using the same 1/3 ratio as the other
                // passes.
                var matches = FindVertexVertexMerges(Poly, 1.0 / 3);

                // Counts every match found, before filtering. The increment below adds each merge
                // actually made, so m matches with k merges count m + k.
                totalMergeCount += matches.Count;

                IwTArray<IwPolyEdge> startEdges = new IwTArray<IwPolyEdge>();

                // A vertex takes part in at most one merge per pass, because a merge moves or
                // removes vertices that later matches might name.
                HashSet<IwPolyVertex> usedVertices = new HashSet<IwPolyVertex>();

                foreach (var kvp in matches)
                {
                    IwPolyVertex vertex = kvp.Key;
                    IwPolyVertex matchVertex = kvp.Value;

                    if (usedVertices.Contains(vertex) || usedVertices.Contains(matchVertex))
                    {
                        continue;
                    }

                    usedVertices.Add(vertex);
                    usedVertices.Add(matchVertex);

                    // The default merge point is the midpoint. It is used when both vertices
                    // report the same number of outgoing edges.
                    IwVector3d mergePoint = (vertex.Point + matchVertex.Point) / 2.0;

                    vertex.GetStartingPolyEdges(startEdges);
                    int edgeCount = startEdges.Size;

                    matchVertex.GetStartingPolyEdges(startEdges);
                    int matchEdgeCount = startEdges.Size;

                    // The vertex with more outgoing edges keeps its position. For example, 4 edges
                    // against 3 leaves the merge at vertex.Point.
                    if (edgeCount < matchEdgeCount)
                    {
                        mergePoint = matchVertex.Point;
                    }
                    else if (edgeCount > matchEdgeCount)
                    {
                        mergePoint = vertex.Point;
                    }

                    //Check if any adjacent vertex are on a crease or lamina
                    if (IsVertexOnCreaseOrLamina(vertex))
                    {
                        // Crease or lamina membership overrides the edge count. When both vertices
                        // are on one, no merge happens, but both stay in usedVertices for this
                        // pass.
                        mergePoint = vertex.Point;
                        if (IsVertexOnCreaseOrLamina(matchVertex))
                        {
                            continue;
                        }
                    }
                    else if (IsVertexOnCreaseOrLamina(matchVertex))
                    {
                        mergePoint = matchVertex.Point;
                    }

                    // The normal entry of matchVertex is dropped before the merge, while vertex
                    // keeps its own entry.
                    VertexNormals.Remove(matchVertex);
                    totalMergeCount++;
                    // matchVertex is merged into vertex, which ends at mergePoint.
                    Poly.MergeWireVertices(vertex, matchVertex, mergePoint);
                }

                // Changes made by SplitEdgesWithVertices are not added to totalMergeCount.
                SplitEdgesWithVertices(Poly, 1.0 / 3);

                // Runs on the mesh as changed by the vertex merges and splits of this pass.
                var edgesToRemove = FindEdgeEdgeMerges(Poly, 1.0 / 3);
                totalMergeCount += edgesToRemove.Count;
                foreach (IwPolyEdge edge in edgesToRemove)
                {
                    Poly.DeleteWireEdge(edge);
                }

                // On the first pass quitMergeCount cannot be exceeded. After that it holds the
                // previous pass's count, so a pass with more merges ends the loop.
                if (totalMergeCount == 0 || loopCounter > 10 || totalMergeCount > quitMergeCount)
                {
                    break;
                }
                // For example, counts of 8, then 5, then 6 end the loop on the third pass. The
                // rule loopCounter > 10 allows at most 11 passes.
                quitMergeCount = totalMergeCount;
            }
            timer.ShowAndReStart("Merge Vertices");
        }
        /// <summary>
        /// Same loop and stop rules as MergeCloseVerticesQuads, except that edges passing close to
        /// a vertex are deleted instead of split through it, and those deletions are counted.
        /// </summary>
        internal void MergeCloseVertices()
        {
            HiPerfTimer timer = new HiPerfTimer();
            timer.Start();
            if (Mesh != null)
            { 
                Mesh.SetupStringTree();
            }
            int quitMergeCount = 99999999;
            int loopCounter = 0;
            while (true)
            {
                loopCounter++;
                int totalMergeCount = 0;

                var matches = FindVertexVertexMerges(Poly, 1.0/3);

                totalMergeCount += matches.Count;

                IwTArray<IwPolyEdge> startEdges = new IwTArray<IwPolyEdge>();

                HashSet<IwPolyVertex> usedVertices = new HashSet<IwPolyVertex>();

                foreach (var kvp in matches)
                {
                    IwPolyVertex vertex = kvp.Key;
                    IwPolyVertex matchVertex = kvp.Value;

                    if (usedVertices.Contains(vertex) || usedVertices.Contains(matchVertex))
                    {
                        continue;
                    }

                    usedVertices.Add(vertex);
                    usedVertices.Add(matchVertex);

                    IwVector3d mergePoint = (vertex.Point + matchVertex.Point) / 2.0;

                    vertex.GetStartingPolyEdges(startEdges);
                    int edgeCount = startEdges.Size;

                    matchVertex.GetStartingPolyEdges(startEdges);
                    int matchEdgeCount = startEdges.Size;

                    if (edgeCount < matchEdgeCount)
                    {
                        mergePoint = matchVertex.Point;
                    }
                    else if (edgeCount > matchEdgeCount)
                    {
                        mergePoint = vertex.Point;
                    }

                    //Check if any adjacent vertex are on a crease or lamina
                    if (IsVertexOnCreaseOrLamina(vertex))
                    {
                        mergePoint = vertex.Point;
                        if (IsVertexOnCreaseOrLamina(matchVertex))
                        {
                            continue;
                        }
                    }
                    else if (IsVertexOnCreaseOrLamina(matchVertex))
                    {
                        mergePoint = matchVertex.Point;
                    }

                    VertexNormals.Remove(matchVertex);
                    totalMergeCount++;
                    Poly.MergeWireVertices(vertex, matchVertex, mergePoint);
                }

                // Each edge found near a vertex is deleted, and each one counts toward the pass
                // total.
                var vertexEdgeMatches = FindEdgeVertexMerges(Poly, 1.0/3);

                totalMergeCount += vertexEdgeMatches.Size;

                foreach (IwPolyEdge edge in vertexEdgeMatches)
                {
                    Poly.DeleteWireEdge(edge);
                }

                // The edge-edge search runs after the edge-vertex deletions, on the updated mesh.
                var edgesToRemove = FindEdgeEdgeMerges(Poly, 1.0/3);
                totalMergeCount += edgesToRemove.Count;
                foreach (IwPolyEdge edge in edgesToRemove)
                {
                    Poly.DeleteWireEdge(edge);
                }
               
                if (totalMergeCount == 0 || loopCounter > 10 || totalMergeCount > quitMergeCount)

                {
                    break;
                }
                quitMergeCount = totalMergeCount;
            }
            timer.ShowAndReStart("Merge Vertices");
        }
        /// <summary>
        /// True when the vertex is in either the crease set or the lamina set.
        /// </summary>
        internal bool IsVertexOnCreaseOrLamina(IwPolyVertex vertex)
        {
            if (CreaseVertexHash.Contains(vertex) ||
                LaminaVertexHash.Contains(vertex))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Needs both endpoints on a crease or lamina. An edge with only one such end returns
        /// false.
        /// </summary>
        internal bool IsEdgeOnCreaseOrLamina(IwPolyEdge edge)
        {
            if (IsVertexOnCreaseOrLamina(edge.StartVertex) &&
                IsVertexOnCreaseOrLamina(edge.EndVertex))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Finds pairs of edges that DoEdgesCross reports as crossing and deletes the longer edge
        /// of each pair, then rebuilds vertex normals.
        /// </summary>
        internal void SplitOverlappingEdges()
        {
            IwExtent3d polyExtent = new IwExtent3d();
            Poly.CalculateBoundingBox(ref polyExtent);
            polyExtent.ExpandRelative(.01);
            IwTree<IwAObject> edgeTree = new IwTree<IwAObject>(polyExtent);

            IwTArray<IwPolyEdge> allEdges = Poly.GetPolyEdges();
            HashSet<IwPolyEdge> nonRadialEdgeHash = new HashSet<IwPolyEdge>();

            IwTArray<IwPolyEdge> halfEdges = new IwTArray<IwPolyEdge>();

            // Adding each edge together with its radial keeps one representative per edge and
            // radial pair, in halfEdges and in the tree.
            foreach (IwPolyEdge edge in allEdges)
            {
                if (!nonRadialEdgeHash.Contains(edge))
                {
                    nonRadialEdgeHash.Add(edge);
                    nonRadialEdgeHash.Add(edge.Radial);

                    halfEdges.Add(edge);

                    // The box spans from the edge's start point to its radial's start point.
                    IwExtent3d bb = new IwExtent3d(edge.StartPoint);
                    bb.AddPoint3d(edge.Radial.StartPoint);

                    edgeTree.AddToSpatialTree(bb, edge);
                }
            }

            Dictionary<IwPolyEdge, IwPolyEdge> removalMatches = new Dictionary<IwPolyEdge, IwPolyEdge>();

            int totalEdges = halfEdges.Size;
            if (totalEdges == 0)
            {
                return;
            }

            // One slot per representative edge, written only by its owning thread. A null slot
            // means no crossing was found.
            IwPolyEdge[] crossingCandidates = new IwPolyEdge[totalEdges];
            int numThreads = Environment.ProcessorCount;

            Parallel.ForEach(
            Partitioner.Create(0, Math.Max(1, totalEdges), Math.Max(1, totalEdges / numThreads)),
            (range, loopState) =>
            {
                int startIdx = range.Item1;
                int count = range.Item2;

                IwTArray<IwAObject> closeEdges = new IwTArray<IwAObject>();

                for (int current = startIdx; current < count; current++)
                {
                    IwPolyEdge currentEdge = halfEdges[current];
                    IwPolyVertex currentEdgeStartVert = currentEdge.StartVertex;
                    IwPolyVertex currentEdgeEndVert = currentEdge.EndVertex;

                    // The edge's normal is the average of its two endpoint normals, passed to the
                    // crossing test.
                    IwVector3d currentNorm =
                        (VertexNormals[currentEdgeStartVert] +
                         VertexNormals[currentEdgeEndVert]) / 2.0;

                    IwExtent3d bb =
                        new IwExtent3d((currentEdge.StartPoint + currentEdge.EndPoint) / 2.0);

                    double dist = currentEdgeStartVert.Point.DistanceBetween(currentEdgeEndVert.Point);
                    // The box extends 1.5 times the edge length from the midpoint in every
                    // direction. For example, length 2 reaches 3 units each way.
                    bb.ExpandAbsolute(dist * 1.5);

                    edgeTree.GetObjectsInBox(bb, closeEdges);

                    foreach (IwAObject testEdgeObj in closeEdges)
                    {
                        // The tree holds only edges, so the cast recovers each candidate edge.
                        IwPolyEdge testEdge = testEdgeObj as IwPolyEdge;

                        // Only the first crossing edge found is recorded for each current edge.
                        if (DoEdgesCross(testEdge, currentEdge, currentNorm))
                        {
                            crossingCandidates[current] = testEdge;
                            break;
                        }
                    }
                }
            });

            // Sequential pairing in index order. A pair is skipped when its candidate or its
            // current edge is already a key, so each edge leads at most one pair.
            for (int current = 0; current < totalEdges; current++)
            {
                IwPolyEdge removalCandidate = crossingCandidates[current];
                IwPolyEdge currentEdge = halfEdges[current];

                if (removalCandidate != null &&
                    !removalMatches.ContainsKey(removalCandidate) &&
                    !removalMatches.ContainsKey(currentEdge))
                {
                    removalMatches.Add(currentEdge, removalCandidate);
                }
            }

            if (removalMatches.Count == 0)
            {
                return;
            }

            foreach (var edges in removalMatches)
            {
                IwPolyEdge currEdge = edges.Key;
                IwPolyEdge matchEdge = edges.Value;

                // An earlier deletion in this loop may already have disposed one edge of the pair.
                if (currEdge.IsDisposed || matchEdge.IsDisposed)
                {
                    continue;
                }

                // The longer edge is deleted. When lengths are equal, matchEdge is deleted.
                if (currEdge.Length() > matchEdge.Length())
                {
                    Poly.DeleteWireEdge(currEdge);
                }
                else
                {
                    Poly.DeleteWireEdge(matchEdge);
                }
            }

            // Normals are cleaned up after the deletions above.
            CleanupVertexNormals();
        }
        /// <summary>
        /// Runs the full cleanup before faces are built. The processQuads flag selects which merge
        /// loop runs. keepBoundaries and creaseVertices pass through to the two-edge corner and
        /// two-edge vertex steps, and vertex normals are cleaned up after each of the first two
        /// cleanup steps.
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

            // Crossing edges are resolved after the merges and valence fixes, so the test runs on
            // the merged vertices.
            SplitOverlappingEdges();

            RemoveVerticesWithOnlyTwoEdges(keepBoundaries, creaseVertices);

            // Classification runs last, on the edges that remain after all the earlier removals.
            ClassifyAndCleanWireEdges();
        }
    }
}
