/*
 * Turns a point cloud with a neighbor graph into a triangulated polygonal solid. Normals come
 * either from per-point normal lists, which ComputeAverageNormals averages, or from a flood fill
 * over the graph that orients each new normal against the neighbor normals already set.
 * VoronoiTessellation can prune the graph in each point's tangent plane.
 * BuildTrianglePolyBrepFromGraph makes one wire per neighbor pair, deletes wires that span gaps in
 * a reference mesh or cross other wires, and closes triangles and quads between wires by angle
 * tests around the vertex normals. It then repairs the result by splitting non-manifold vertices,
 * filling small boundary loops and deleting stray faces. The static helpers take the solid as a
 * parameter and keep no state of their own.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;

/////////////////////////////////////////////////////////////////////
//  IwAdjacencyMatrix
/////////////////////////////////////////////////////////////////////
namespace Teltazo.SolidsSharp.Applications
{
    /// <summary>
    /// Every per-point array here shares one index: entry i of Points, AdjacencyGraph, Normals,
    /// PointWeights and NormalVectorsAtPoints all describe the same point. The integers stored in
    /// AdjacencyGraph and CreaseVertices are indices into Points. The constructors assert that the
    /// arrays they receive match Points in size.
    /// </summary>
    internal class IwAdjacencyMatrix : IwAObject
    {
        /// <summary>
        /// Point positions. A point's index in this array is its identity everywhere in the class.
        /// </summary>
        internal IwTArray<IwVector3d> Points { get; set; } = null;
        /// <summary>
        /// One normal per point. The second and third constructors set it, and
        /// BuildTrianglePolyBrepFromGraph replaces it with the averages of NormalVectorsAtPoints.
        /// ComputeNormalFromAdjacenctPoints and VoronoiTessellation treat a vector shorter than
        /// 1e-12 as not yet known.
        /// </summary>
        internal IwTArray<IwVector3d> Normals { get; set; } = null;
        /// <summary>
        /// For each point, the indices of its neighbors. An entry may be null:
        /// ComputeAverageAdjacencyLength, ToString and the wire build skip it, and
        /// VoronoiTessellation writes null or a pruned list back into entries.
        /// </summary>
        internal IwTArray<IwTArray<int>> AdjacencyGraph { get; set; } = null;
        /// <summary>
        /// Optional per-point weights. The wire build marks the vertex of any point whose weight
        /// exceeds 999 as a lamina vertex.
        /// </summary>
        internal IwTArray<double> PointWeights { get; set; } = null;
        /// <summary>
        /// Optional list of normals gathered at each point. ComputeAverageNormals reduces each list
        /// to one unit vector.
        /// </summary>
        internal IwTArray<IwTArray<IwVector3d>> NormalVectorsAtPoints { get; set; } = null;
        internal IwTArray<IwVector3d> AverageNormalVectorAtPoints { get; set; } = null;
        /// <summary>
        /// Optional indices of points whose vertices the wire build returns in its crease set.
        /// </summary>
        internal IwTArray<int> CreaseVertices { get; set; } = null;

        /// <summary>
        /// Keeps the optional weights and per-point normal lists, asserting that each matches
        /// Points in size when present. Normals stays null until BuildTrianglePolyBrepFromGraph
        /// fills it from NormalVectorsAtPoints, so that method needs the normal lists given here.
        /// </summary>
        internal IwAdjacencyMatrix(IwTArray<IwVector3d> points,
                                   IwTArray<IwTArray<int>> adjacencyGraph,
                                   IwTArray<double> optPointWeights,
                                   IwTArray<IwTArray<IwVector3d>> optNormalVectorsAtPoints)
        {
            // Every point needs an adjacency entry, even a null one, because both arrays are
            // indexed by the same point index.
            IwAssert.IsTrue(points.Size == adjacencyGraph.Size);
            if (optPointWeights != null)
            {
                IwAssert.IsTrue(points.Size == optPointWeights.Size);
            }
            if (optNormalVectorsAtPoints != null)
            {
                IwAssert.IsTrue(points.Size == optNormalVectorsAtPoints.Size);
            }

            Points = points;
            AdjacencyGraph = adjacencyGraph;
            PointWeights = optPointWeights;
            NormalVectorsAtPoints = optNormalVectorsAtPoints;
        }

        /// <summary>
        /// Takes one ready normal per point and a list of crease point indices. Only the normal
        /// array is checked against the point count. creaseVertices is stored as given, and its
        /// entries are later used directly as indices into Points.
        /// </summary>
        internal IwAdjacencyMatrix(IwTArray<IwVector3d> points,
                                   IwTArray<IwTArray<int>> adjacencyGraph,
                                   IwTArray<IwVector3d> normalVectors,
                                   IwTArray<int> creaseVertices)
        {
            IwAssert.IsTrue(points.Size == adjacencyGraph.Size);
            if (normalVectors != null)
            {
                IwAssert.IsTrue(points.Size == normalVectors.Size);
            }

            Points = points;
            AdjacencyGraph = adjacencyGraph;
            Normals = normalVectors;
            CreaseVertices = creaseVertices;
        }


        /// <summary>
        /// With no normals supplied, they are computed at once by the flood fill in
        /// ComputeNormalsFromAdjacency. That method reads Points and AdjacencyGraph, so both must
        /// be assigned first, as they are just above.
        /// </summary>
        internal IwAdjacencyMatrix(IwTArray<IwVector3d> points,
                                   IwTArray<IwTArray<int>> adjacencyGraph)
        {
            IwAssert.IsTrue(points.Size == adjacencyGraph.Size);

            Points = points;
            AdjacencyGraph = adjacencyGraph;
            ComputeNormalsFromAdjacency();
        }

        /// <summary>
        /// Mean length of the graph's edges, counting each neighbor pair once. Example: point 0
        /// lists 1, point 1 lists 0 and 2, and the lengths are 0–1 = 2 and 1–2 = 4. Only the
        /// entries pointing to a larger index count, which gives (2 + 4) / 2 = 3.
        /// </summary>
        internal double ComputeAverageAdjacencyLength()
        {
            double totalLen = 0;
            int numAdjacentPoints = 0;
            for (int i = 0; i < AdjacencyGraph.Size; i++)
            {
                IwVector3d point = Points[i];
                var adjacentPoints = AdjacencyGraph[i];
                // A point without an adjacency list adds nothing to the total or to the count.
                if (adjacentPoints == null)
                {
                    continue;
                }
                for (int j = 0; j < adjacentPoints.Size; j++)
                {
                    var otherPointIndex = adjacentPoints[j];
                    // Only the entry pointing to the higher index is counted, so a pair listed
                    // from both ends adds its length once. A pair listed only from its higher end
                    // is not counted at all.
                    if (otherPointIndex > i)
                    {
                        IwVector3d otherPoint = Points[otherPointIndex];
                        double distance = point.DistanceBetween(otherPoint);
                        totalLen += distance;
                        numAdjacentPoints++;
                    }
                }
            }
            // With no counted pairs this is 0.0 / 0, and the result is NaN.
            return totalLen / numAdjacentPoints;
        }

        /// <summary>
        /// Orients normals consistently by breadth-first flooding over the graph. Each round seeds
        /// from the highest unused point, gives it a normal pointing up in z, and then visits the
        /// neighbor rings one wave at a time. Each later normal comes from
        /// ComputeNormalFromAdjacenctPoints, which flips it to agree with the neighbor normals
        /// already set. Separate graph components get separate seeds, and the outer loop ends once
        /// every point is marked used.
        /// </summary>
        internal void ComputeNormalsFromAdjacency()
        {
            Normals = new IwTArray<IwVector3d>();
            // SetSize leaves every normal zero, and later steps read zero as "not yet computed".
            Normals.SetSize(Points.Size);
            IwTArray<bool> usedPoints = new IwTArray<bool>();
            usedPoints.SetSize(Points.Size);
            IwTArray<int> adjacencyList = new IwTArray<int>();
            IwTArray<int> nextAdjacencyList = new IwTArray<int>();

            while (true)
            {
                int topMostPointIndex = -1;
                // The start value lies far below any coordinate, so any unused point with a finite
                // z replaces it. If every point is used, the index stays -1 and the outer loop
                // stops.
                double maxZ = -1.7976931348623158e+307;
                for (int i = 0; i < Points.Size; i++)
                {
                    if (usedPoints[i] == false)
                    {
                        IwVector3d pnt = Points[i];
                        if (pnt.z > maxZ)
                        {
                            maxZ = pnt.z;
                            topMostPointIndex = i;
                        }
                    }
                }
                if (topMostPointIndex == -1)
                {
                    break;
                }
                adjacencyList.ReSet();
                adjacencyList.Add(topMostPointIndex);

                // The seed is turned toward +z just below, which fixes the side of the surface for
                // the whole region that the flood reaches from it.
                IwVector3d vect = ComputeNormalFromAdjacenctPoints(topMostPointIndex);
                if (vect.z < 0)
                {
                    // Orient it to the top of the cloud
                    vect = -vect;
                }
                Normals[topMostPointIndex] = vect;
                // Marks the seed used before the flood starts, so no neighbor can put it back into
                // a wave.
                usedPoints[topMostPointIndex] = true;
                // Each pass handles one wave: the points in adjacencyList get their normals, and
                // their unused neighbors form the next wave. A neighbor is marked used when it is
                // queued, not when it is processed, which keeps every point in exactly one wave.
                while (adjacencyList.Size > 0)
                {
                    nextAdjacencyList.ReSet();

                    int totalPointsToCheck = adjacencyList.Size;
                    int coreCount = Environment.ProcessorCount;
                    // Splits the wave into ranges of about size / coreCount. Example: a wave of
                    // 100 points on 8 cores uses ranges of 12, and a wave smaller than the core
                    // count uses ranges of 1.
                    Parallel.ForEach(Partitioner.Create(0, totalPointsToCheck, Math.Max(1, totalPointsToCheck / coreCount)),
                            (range) =>
                            {
                                int start = range.Item1;
                                int end = range.Item2;
                                for (int adjacencyListIndex = start; adjacencyListIndex < end; adjacencyListIndex++)
                                {
                                    var pointIndex = adjacencyList[adjacencyListIndex];
                                    // Skips points that already have a normal, such as the seed
                                    // set above.
                                    if (Normals[pointIndex].LengthSquared() < 1e-24)
                                    {
                                        Normals[pointIndex] = ComputeNormalFromAdjacenctPoints(pointIndex);
                                    }

                                    // The lock makes the check and mark of usedPoints, and the
                                    // append to nextAdjacencyList, a single step across threads.
                                    // Two wave members that share a neighbor therefore cannot both
                                    // queue it.
                                    lock (nextAdjacencyList)
                                    {
                                        var currentAdjacencyList = AdjacencyGraph[pointIndex];
                                        foreach (var nextPointIndex in currentAdjacencyList)
                                        {
                                            if (!usedPoints[nextPointIndex])
                                            {
                                                usedPoints[nextPointIndex] = true;
                                                nextAdjacencyList.Add(nextPointIndex);
                                            }
                                        }
                                    }
                                }
                            });

                    // The next wave replaces the current one. An empty next wave ends the flood
                    // from this seed.
                    adjacencyList.ReSet();
                    adjacencyList.Append(nextAdjacencyList);
                }
            }
        }

        /// <summary>
        /// Estimates a unit normal at one point from its distinct neighbors. Each pair of offsets
        /// from the point to two neighbors gives a unitized vector (*) product. Each product is
        /// flipped to agree with the first nonzero one, and all are summed. The sum is flipped if
        /// needed to agree with the sum of the neighbor normals already known in Normals, then
        /// unitized. Example: three distinct neighbors give three pairs.
        /// </summary>
        internal IwVector3d ComputeNormalFromAdjacenctPoints(int pointIndex)
        {
            var adjPoints = new IwTArray<IwVector3d>();
            IwVector3d pnt = Points[pointIndex];
            IwVector3d fromNormalVectorsAtPoints = IwVector3d.Zero;
            IwVector3d[] normalArray = Normals.DataArray;
            // Seeded with the point itself, so a self-reference in its adjacency list and repeated
            // neighbor indices are both ignored.
            HashSet<int> adjacentPointsMinusPointIndex = new HashSet<int>();
            adjacentPointsMinusPointIndex.Add(pointIndex);
            foreach (int adjacentPointIndex in AdjacencyGraph[pointIndex])
            {
                if (!adjacentPointsMinusPointIndex.Contains(adjacentPointIndex))
                {
                    adjacentPointsMinusPointIndex.Add(adjacentPointIndex);
                    adjPoints.Add(Points[adjacentPointIndex]);
                    IwVector3d adjacentNormal = normalArray[adjacentPointIndex];
                    // Neighbors whose normal is still zero have not been reached yet and are left
                    // out of the orientation reference.
                    if (adjacentNormal.LengthSquared() > 1e-24)
                    {
                        fromNormalVectorsAtPoints += adjacentNormal;
                    }
                }
            }
            // Fewer than two distinct neighbors span no plane, so +z is returned as a default
            // without the orientation step.
            if (adjPoints.Size <= 1)
            {
                return new IwVector3d(0, 0, 1);
            }

            IwVector3d normalFromSamples = IwVector3d.Zero;
            for (int i = 0; i < adjPoints.Size; i++)
            {
                var pntOtherBasis = adjPoints[i] - pnt;
                for (int j = i + 1; j < adjPoints.Size; j++)
                {
                    IwVector3d pntOther = adjPoints[j] - pnt;
                    // The first pair with a nonzero product becomes the reference direction. Pairs
                    // of collinear offsets give a zero product and are passed over.
                    if (normalFromSamples.LengthSquared() < 1e-24)
                    {
                        normalFromSamples = pntOtherBasis * pntOther;
                        normalFromSamples.UnitizeIfNonZero();
                    }
                    else
                    {
                        IwVector3d otherNormal = pntOtherBasis * pntOther;
                        otherNormal.UnitizeIfNonZero();
                        // Products of pairs taken across the point face opposite ways. Without
                        // this flip they would cancel in the sum.
                        if (otherNormal.Dot(normalFromSamples) < 0)
                        {
                            otherNormal = -otherNormal;
                        }
                        normalFromSamples += otherNormal;
                    }
                }
            }
            // All offsets collinear, or all products cancelling, leave a zero sum here, which
            // IwAssert.Fails reports.
            if (normalFromSamples.LengthSquared() < 1e-24)
            {
                IwAssert.Fails();
            }
            IwVector3d bestNormal = normalFromSamples;
            // Only a neighbor-normal sum longer than 1e-12 sets the orientation. With no oriented
            // neighbors, the sign from the first product stands; for a seed point, the caller
            // corrects it with its z test.
            if (fromNormalVectorsAtPoints.Length() > 1e-12)
            {
                if (bestNormal.Dot(fromNormalVectorsAtPoints) < 0)
                {
                    bestNormal = -bestNormal;
                }
            }

            bestNormal.Unitize();
            return bestNormal;
        }

        /// <summary>
        /// One-line debugging summary: the point count, the adjacency list count and the total
        /// number of neighbor entries. A null list counts as zero entries.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            int totalAdjacentPoints = 0;
            foreach (var adjacentPoints in AdjacencyGraph)
            {
                totalAdjacentPoints += adjacentPoints?.Size ?? 0;
            }
            sb.AppendFormat("Adj Matrix - #Points: {0}, #Adj: {1}, #Total Adj: {2}", Points.Size, AdjacencyGraph.Size, totalAdjacentPoints);
            return sb.ToString();
        }

        /// <summary>
        /// Builds a wire-only polygonal solid with one vertex per point and a pair of radial
        /// half-edges per neighbor pair. It returns the vertex normal map, the crease vertex set
        /// and the lamina vertex set, all keyed by the new vertices. Each vertex's normal is read
        /// from Normals, so Normals must be filled first. Vertices left without edges are deleted
        /// at the end but remain in the returned map and sets.
        /// </summary>
        internal IwPolyBrep BuildWirePolyBrepFromAdjacencyMatrix(IwExtent3d bbox, out Dictionary<IwPolyVertex, IwVector3d> vertexNormals,
                                                                    out HashSet<IwPolyVertex> creaseVertHash,
                                                                    out HashSet<IwPolyVertex> laminaVertexHash)
        {
            vertexNormals = new Dictionary<IwPolyVertex, IwVector3d>();
            creaseVertHash = new HashSet<IwPolyVertex>();
            laminaVertexHash = new HashSet<IwPolyVertex>();

            // The tolerance scales with the cloud size: a bounding-box diagonal of 10 gives 1e-6.
            double toler = bbox.DiagonalVector.Length() * 0.0000001;
            IwPolyBrep polyBrep = new IwPolyBrep(toler);
            int totalPoints = Points.Size;

            IwTArray<bool> vertexCreaseFlags = new IwTArray<bool>();
            vertexCreaseFlags.SetSize(totalPoints); // All set to false by default
            // Crease indices become a flag array so the vertex loop can test each point in
            // constant time. A repeated index just sets the same flag again.
            if (CreaseVertices != null)
            {
                foreach (var creasePointIndex in CreaseVertices)
                {
                    vertexCreaseFlags[creasePointIndex] = true;
                }
            }
            IwTArray<IwPolyVertex> vertsOfPoints = new IwTArray<IwPolyVertex>();
            vertsOfPoints.SetSize(totalPoints);
            for (int i = 0; i < totalPoints; i++)
            {
                var point = Points[i];
                IwPolyVertex newPolyVertex = new IwPolyVertex(point, toler);
                // A weight above 999 marks a lamina point. With no weights array, no vertex is
                // marked.
                if (PointWeights != null && PointWeights[i] > 999)
                {
                    laminaVertexHash.Add(newPolyVertex);
                }
                vertsOfPoints[i] = newPolyVertex;
                polyBrep.VertexListHead.PostInsert(newPolyVertex);
                // Each vertex was created just above, so Dictionary.Add never meets a repeated key
                // and every point gets exactly one entry.
                vertexNormals.Add(newPolyVertex, Normals[i]);

                if (vertexCreaseFlags[i])
                {
                    creaseVertHash.Add(newPolyVertex);
                }
            }

            IwTArray<IwTArray<IwPolyEdge>> polyEdgeArrayBetweenVertices = new IwTArray<IwTArray<IwPolyEdge>>();
            polyEdgeArrayBetweenVertices.SetSize(AdjacencyGraph.Size);
            for (int i = 0; i < AdjacencyGraph.Size; i++)
            {
                var adjPoints = AdjacencyGraph[i];
                if (adjPoints != null)
                {
                    int numAdjacents = adjPoints.Size;
                    IwPolyVertex vert1 = vertsOfPoints[i];
                    for (int j = 0; j < numAdjacents; j++)
                    {
                        int otherPointIndex = adjPoints[j];
                        IwPolyVertex vert2 = vertsOfPoints[otherPointIndex];
                        if (vert2 != null)
                        {
                            // A pair where i is below the neighbor index always gets a wire.
                            // Otherwise a wire is made only when FindEdgeBetween finds no
                            // half-edge starting at vert1 and ending at vert2, such as one already
                            // made from the other point's list.
                            if (i <= otherPointIndex || !FindEdgeBetween(polyBrep, vert1, vert2, out IwPolyEdge edgeBetweenVerts))
                            {
                                IwPolyEdge polyEdge1 = new IwPolyEdge(toler);
                                polyEdge1.AddRadial(polyEdge1); // Initialize
                                polyEdge1.NextListNode = null;
                                polyEdge1.PreviousListNode = null;
                                // One half starts at each end: polyEdge1 is attached to vert1 and
                                // polyEdge2 to vert2. Both go into the wire list, and
                                // MakePolyFaceFromEdges takes them out when they become face
                                // edges.
                                vert1.AddPolyEdge(polyEdge1);
                                polyBrep.WireEdgesListHead.PostInsert(polyEdge1);

                                IwPolyEdge polyEdge2 = new IwPolyEdge(toler);
                                polyEdge1.AddRadial(polyEdge2);
                                polyEdge2.NextListNode = null;
                                polyEdge2.PreviousListNode = null;
                                vert2.AddPolyEdge(polyEdge2);
                                polyBrep.WireEdgesListHead.PostInsert(polyEdge2);
                            }
                        }
                    }
                }
            }

            var polyEdges = IwPolyEdge.CreateArray();
            // Deletes points that ended up with no wires. Their entries stay in vertexNormals and
            // in the returned sets.
            foreach (var polyVertex in polyBrep.GetPolyVertices())
            {
                polyVertex.GetPolyEdges(polyEdges);
                if (polyEdges.Size == 0)
                {
                    polyBrep.DeleteStandalonePolyVertex(polyVertex);
                }
            }

            return polyBrep;
        }

        /// <summary>
        /// Reduces each point's list of normals to a unit average, optionally reversed. A null
        /// list, or one that sums to nearly zero, gives a zero vector, which later steps read as no
        /// normal. Example: (0,0,1) and (1,0,0) average to about (0.707, 0, 0.707). The loop runs
        /// over NormalVectorsAtPoints, so that array must be set; the first constructor asserts
        /// that its size equals Points.
        /// </summary>
        internal IwTArray<IwVector3d> ComputeAverageNormals(bool reverseOrientation)
        {
            int totalPoints = Points.Size;
            IwTArray<IwVector3d> averageNormals = new IwTArray<IwVector3d>();
            averageNormals.SetSize(Points.Size);
            for (int i = 0; i < NormalVectorsAtPoints.Size; i++)
            {
                IwTArray<IwVector3d> normals = NormalVectorsAtPoints[i];
                if (normals == null)
                {
                    averageNormals[i] = IwVector3d.Zero;
                }
                else
                {
                    IwVector3d avgNormal = IwVector3d.Zero;
                    for (int j = 0; j < normals.Size; j++)
                    {
                        avgNormal += normals[j];
                    }
                    avgNormal.UnitizeIfNonZero();
                    if (reverseOrientation)
                    {
                        avgNormal = -avgNormal;
                    }
                    // Catches a sum that UnitizeIfNonZero left near zero, such as two opposite
                    // normals, and stores an exact zero.
                    if (avgNormal.LengthSquared() < 1e-24)
                    {
                        avgNormal = IwVector3d.Zero;
                    }
                    averageNormals[i] = avgNormal;
                }
            }
            return averageNormals;
        }

        /// <summary>
        /// For each vertex and each free outgoing wire, finds the free incoming wire at the
        /// smallest CCW angle around the vertex normal. A triangle is made only if that angle lies
        /// strictly in (minAngleAllowed, maxAngleAllowed) and a free wire closes the third side.
        /// The vertex normal comes from the map filled by BuildWirePolyBrepFromAdjacencyMatrix.
        /// </summary>
        internal void MakeTriangles(IwPolyBrep poly, IwPolyShell shell, double minAngleAllowed, double maxAngleAllowed, Dictionary<IwPolyVertex, IwVector3d> vertexNormals)
        {
            IwTArray<IwPolyEdge> polyEdges1 = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> polyEdges2 = new IwTArray<IwPolyEdge>();
            // The vertex list is taken once, so faces made during the loop do not change which
            // vertices are visited.
            var polyVertices = poly.GetPolyVertices();
            int numPolyVertices = polyVertices.Size;
            for (int vi = 0; vi < numPolyVertices; vi++)
            {
                var vert1 = polyVertices[vi];
                if (vert1 != null)
                {
                    // Uses the normal stored for the vertex by the wire build.
                    var normalVect = vertexNormals[vert1];
                    // The vertexNormals indexer throws KeyNotFoundException for a vertex not in
                    // the map. polyEdges1 holds every half-edge starting at vert1: edge1 is the
                    // outgoing side of one wire, and the radial of each other entry is a candidate
                    // incoming side.
                    vert1.GetStartingPolyEdges(polyEdges1);
                    for (int j = 0; j < polyEdges1.Size; j++)
                    {
                        var edge1 = polyEdges1[j];
                        // Only a faceless outgoing half-edge can start a new triangle. Edges
                        // already used by a face are passed over.
                        if (edge1.PolyFace == null)
                        {
                            var v1 = edge1.CCWVector;
                            // Start value above any angle, so the first candidate always replaces
                            // it. If no candidate is found it stays huge, fails the upper bound,
                            // and no triangle is made.
                            double minAngle = 1.7976931348623158e+307;
                            IwPolyEdge edge2 = null;
                            for (int k = 0; k < polyEdges1.Size; k++)
                            {
                                if (k != j)
                                {
                                    var checkEdge2 = polyEdges1[k];
                                    var checkEdge2Radial = checkEdge2.Radial;
                                    // The incoming half-edge must also be faceless, so each side
                                    // of a wire joins at most one face.
                                    if (checkEdge2Radial.PolyFace == null)
                                    {
                                        var v2 = checkEdge2.CCWVector;
                                        // The angle is measured around the vertex normal from
                                        // edge1 toward the other wire, so the smallest angle picks
                                        // the next wire counterclockwise. Example with bounds 20
                                        // and 135: candidates at 15, 70 and 200 degrees pick 15,
                                        // which then fails the 20 minimum. No triangle is made at
                                        // this edge, even though 70 would have passed.
                                        var angleDeg = normalVect.CCWPositiveAngleBetweenInDegrees(v1, v2);
                                        if (angleDeg < minAngle)
                                        {
                                            minAngle = angleDeg;
                                            edge2 = checkEdge2Radial;
                                        }
                                    }
                                }
                            }
                            if (minAngle < maxAngleAllowed && minAngle > minAngleAllowed)
                            {
                                // The third side must leave edge1's end vertex, be faceless and
                                // end where edge2 starts. This closes the loop vert1 → edge1 end →
                                // edge2 start → vert1.
                                edge1.EndVertex.GetPolyEdges(polyEdges2);
                                foreach (var edge3 in polyEdges2)
                                {
                                    if (edge3.PolyFace == null && edge3.EndVertex == edge2.StartVertex)
                                    {
                                        // Edges are passed in loop order edge1, edge3, edge2, so
                                        // each one ends where the next one starts.
                                        MakePolyFaceFromEdges(poly, shell, edge1, edge3, edge2);
                                        // Vert1 is now a lamina so it is not allowed to participate in more triangles.
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Closes four-sided openings next to existing faces. It starts only at lamina vertices and
        /// pairs a free outgoing half-edge with the nearest free, non-manifold incoming one
        /// counterclockwise. It then looks for a third side at edge1's end whose corner angle is in
        /// range, and a fourth side leading back to edge2's start. The two corner angles must sum
        /// to between 150 and 210 degrees, and the four edges must chain end to start. Example with
        /// bounds 30 and 125: corners of 80 and 95 sum to 175 and pass; corners of 60 and 80 sum to
        /// 140 and fail.
        /// </summary>
        internal void MakeQuads(IwPolyBrep poly, IwPolyShell shell, double minAngleAllowed, double maxAngleAllowed, Dictionary<IwPolyVertex, IwVector3d> vertexNormals)
        {
            IwTArray<IwPolyEdge> polyEdges1 = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> polyEdges2 = new IwTArray<IwPolyEdge>();
            var newFaces = new IwTArray<IwPolyFace>();
            IwTArray<IwPolyEdge> polyEdges3 = new IwTArray<IwPolyEdge>();
            var polyVertices = poly.GetPolyVertices();
            int numPolyVertices = polyVertices.Size;
            int quadsMade = 0;
            for (int vi1 = 0; vi1 < numPolyVertices; vi1++)
            {
                var pvert1 = polyVertices[vi1];
                if (pvert1 != null)
                {
                    // Only vertices already on the boundary of faces are tried.
                    if (pvert1.IsLaminaVertex())
                    {
                        var normalVect = vertexNormals[pvert1];
                        pvert1.GetStartingPolyEdges(polyEdges1);
                        for (int j = 0; j < polyEdges1.Size; j++)
                        {
                            var edge1 = polyEdges1[j];
                            if (edge1.PolyFace == null)
                            {
                                var v1 = edge1.CCWVector;
                                double minAngle = 1.7976931348623158e+307;
                                IwPolyEdge edge2 = null;
                                for (int k = 0; k < polyEdges1.Size; k++)
                                {
                                    if (k != j)
                                    {
                                        var checkEdge2 = polyEdges1[k];
                                        var checkEdge2Radial = checkEdge2.Radial;
                                        if (!checkEdge2Radial.IsManifold() && checkEdge2Radial.PolyFace == null)
                                        {
                                            var v2 = checkEdge2.CCWVector;
                                            // A zero-length candidate has no direction for the
                                            // angle test, so it is skipped.
                                            if (v2.LengthSquared() < 1e-24)
                                            {
                                                continue;
                                            }
                                            var angleDeg = normalVect.CCWPositiveAngleBetweenInDegrees(v1, v2);
                                            if (angleDeg < minAngle)
                                            {
                                                minAngle = angleDeg;
                                                edge2 = checkEdge2Radial;
                                            }
                                        }
                                    }
                                }
                                if (minAngle < maxAngleAllowed && minAngle > minAngleAllowed)
                                {
                                    edge1.EndVertex.GetPolyEdges(polyEdges2);
                                    edge2.StartVertex.GetPolyEdges(polyEdges3);
                                    // vRef, edge1's CWVector, is the reference against which the
                                    // second corner angle is measured at edge1's end vertex.
                                    var vRef = edge1.CWVector;
                                    foreach (var edge3 in polyEdges2)
                                    {
                                        if (edge3.PolyFace == null && !edge3.IsManifold())
                                        {
                                            var v2 = edge3.CCWVector;
                                            // The second corner uses the normal of edge1's end
                                            // vertex, which the map must contain.
                                            var normalVect1 = vertexNormals[edge1.EndVertex];
                                            var angleDeg = normalVect1.CCWPositiveAngleBetweenInDegrees(v2, vRef);
                                            if (angleDeg > maxAngleAllowed)
                                            {
                                                continue;
                                            }
                                            if (angleDeg < minAngleAllowed)
                                            {
                                                continue;
                                            }
                                            IwPolyEdge edge4 = null;
                                            // edge4 is the radial of a half-edge leaving edge2's
                                            // start, so it runs from edge3's end to edge2's start.
                                            // The first free, non-manifold match is taken.
                                            foreach (var checkEdge4 in polyEdges3)
                                            {
                                                var checkEdge4Radial = checkEdge4.Radial;
                                                if (!checkEdge4Radial.IsManifold() && checkEdge4Radial.PolyFace == null && checkEdge4Radial.StartVertex == edge3.EndVertex)
                                                {
                                                    edge4 = checkEdge4Radial;
                                                    break;
                                                }
                                            }
                                            // Adjacent corners of a parallelogram sum to 180
                                            // degrees. The 150–210 window accepts quads whose
                                            // corner sum is up to 30 degrees away from that.
                                            double totalAngle = minAngle + angleDeg;
                                            if (totalAngle > 150 && totalAngle < 210 && edge4 != null)
                                            {
                                                bool found = true;
                                                // Confirms that the four edges form one closed chain
                                                // before the face is made.
                                                if (edge1.EndVertex != edge3.StartVertex ||
                                                    edge3.EndVertex != edge4.StartVertex ||
                                                    edge4.EndVertex != edge2.StartVertex ||
                                                    edge2.EndVertex != edge1.StartVertex)
                                                {
                                                    found = false;
                                                }
                                                if (found)
                                                {
                                                    quadsMade++;
                                                    // The quad face is split at once by
                                                    // TriangulateNonPlanar, and the resulting triangles
                                                    // are collected in newFaces.
                                                    MakePolyFaceFromEdges(poly, shell, edge1, edge3, edge4, edge2).TriangulateNonPlanar(newFaces);
                                                    // Vert1 is now a lamina so it is not allowed to participate in more triangles or quads.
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
        }

        /// <summary>
        /// Runs the whole pipeline from graph to triangulated solid. Normals is replaced by the
        /// averages of NormalVectorsAtPoints, so that array must be set. All wire pruning happens
        /// before any face is made, so triangles and quads are closed only over wires that were
        /// kept. maxEdgeLengthForPoly serves both as the subdivision limit and as the shell
        /// distance in FillLaminaHolesAndSubdivide.
        /// </summary>
        internal IwPolyBrep BuildTrianglePolyBrepFromGraph(double maxEdgeLengthForPoly, IwMesh originalMesh)
        {
            var timer = new HiPerfTimer();
            timer.Start();
            // The bounding box is used only to set the tolerance of the wire build.
            IwExtent3d bbox = new IwExtent3d();
            bbox.Init();
            foreach (var pnt in Points)
            {
                bbox.AddPoint3d(pnt);
            }
            int numPoints = Points.Size;
            this.Normals = this.ComputeAverageNormals(false);

            var polyBrep = this.BuildWirePolyBrepFromAdjacencyMatrix(bbox, out var vertNormals, out var creaseVertHash, out var laminaVertexHash);
            timer.ShowAndReStart("BuildTrianglePolyBrepFromGraph - Create Edges");

            // The gap test needs the reference mesh and is skipped when originalMesh is null. The
            // crossing test runs either way and comes after it, so crossings are judged only among
            // wires that survived the gap test.
            if (originalMesh != null)
            {
                RemoveWiresCrossingGaps(polyBrep, originalMesh, vertNormals);
            }
            RemoveInsideCrossingWires(polyBrep, vertNormals);
            timer.ShowAndReStart("BuildTrianglePolyBrepFromGraph - RemoveInsideCrossingWires");

            IwPolyRegion polyRegion = new IwPolyRegion(polyBrep);

            IwPolyShell polyShell = new IwPolyShell(polyRegion);
            // The first pass, with bounds of 20–135 degrees, makes only well-shaped triangles. The
            // quad pass then works from their boundary vertices, and the last, very loose 2–176
            // pass fills what remains.
            this.MakeTriangles(polyBrep, polyShell, 20, 135, vertNormals);
            timer.ShowAndReStart("BuildTrianglePolyBrepFromGraph - Create Triangles");

            this.MakeQuads(polyBrep, polyShell, 30, 125, vertNormals);
            // Fill in 4 sided spaces with triangles even if not so flat since they will be checked later.
            this.MakeTriangles(polyBrep, polyShell, 2, 176, vertNormals);
            timer.ShowAndReStart("BuildTrianglePolyBrepFromGraph - Fill 4 Sided");
            // Wires that no face used are dropped before the repairs that follow.
            polyBrep.DeleteStandaloneWireEdges();
            timer.ShowAndReStart("BuildTrianglePolyBrepFromGraph - DeleteStandaloneWireEdges");
            // Separates vertices where several face fans meet.
            FixNonManifoldVerticesBySmoothing(polyBrep);

            timer.ShowAndReStart("BuildTrianglePolyBrepFromGraph - FixNonManifoldVerticesByDeleteFace");
            FillLaminaHolesAndSubdivide(polyBrep, vertNormals, maxEdgeLengthForPoly, maxEdgeLengthForPoly);
            timer.ShowAndReStart("BuildTrianglePolyBrepFromGraph - FillLaminaHolesAndSubdivide");

            // Deletes vertices that lost every edge during the repairs. The normal map is not
            // updated.
            foreach (var vert in polyBrep.GetPolyVertices())
            {
                if (vert.FirstPolyEdge == null)
                {
                    polyBrep.DeleteStandalonePolyVertex(vert);
                }
            }
            // Final clean-up of triangles that hang on by two boundary edges.
            FixLaminaEdgesOfExtraTriangles(polyBrep);

            return polyBrep;
        }

        /// <summary>
        /// Prunes each point's neighbor list in its tangent plane. It sums the point's normal with
        /// its neighbors' normals, and a zero sum sets the point's list to null. If any neighbor
        /// direction is more than 20 degrees from perpendicular to that sum, the list is left
        /// unchanged. Otherwise each neighbor gives a bisector through the midpoint of the point
        /// and the neighbor projected into the plane. A neighbor is kept only if its bisector line
        /// keeps a nonempty interval after clipping by all the other bisector planes, as for the
        /// edges of a Voronoi cell in that plane. Normals must be set.
        /// </summary>
        internal void VoronoiTessellation()
        {
            var numPoints = AdjacencyGraph.Size;
            var coreCount = Environment.ProcessorCount;
            // Chunks are a hundredth of each core's share: 80,000 points on 8 cores give ranges of
            // 100 points, and small clouds fall back to ranges of 1.
            var chunkSize = numPoints / coreCount / 100;
            Parallel.ForEach(Partitioner.Create(0, numPoints, Math.Max(1, chunkSize)),
                    (range) =>
                    {
                        // The buffers are created per range, so threads never share them. Each
                        // iteration writes only AdjacencyGraph[iPoint] and reads Points and
                        // Normals, which no iteration writes.
                        var edgeWeightMidPoints = new IwTArray<IwVector3d>();
                        var edgeWeightPositiveDirections = new IwTArray<IwVector3d>();
                        var kappaExtents = new IwTArray<IwExtent1d>();
                        var kappaCenters = new IwTArray<IwVector3d>();
                        var start = range.Item1;
                        var end = range.Item2;
                        for (var iPoint = start; iPoint < end; iPoint++)
                        {
                            var adjacencyList = AdjacencyGraph[iPoint];
                            var point = Points[iPoint];
                            var newPoint = point;
                            var normalVect = Normals[iPoint];

                            for (int i = 0; i < adjacencyList.Size; i++)
                            {
                                var otherPointIndex = adjacencyList[i];
                                var otherNormalVect = Normals[otherPointIndex];
                                normalVect += otherNormalVect;
                            }
                            // A zero sum means no normals are known around the point, or the known
                            // normals cancel.
                            if (normalVect.LengthSquared() < 1e-24)
                            {
                                AdjacencyGraph[iPoint] = null;
                            }
                            else
                            {
                                var badAngles = false;
                                for (int i = 0; i < adjacencyList.Size; i++)
                                {
                                    var otherPointIndex = adjacencyList[i];
                                    var otherPoint = Points[otherPointIndex];
                                    var dpVect = otherPoint - point;
                                    var angleDeg = dpVect.AngleBetweenInDegrees(normalVect);
                                    // Accepts neighbors between 70 and 110 degrees from the summed
                                    // normal. A single neighbor at 60 degrees marks the whole
                                    // point as not flat enough, and its list is kept unchanged.
                                    if (angleDeg < 90 - 20 || angleDeg > 90 + 20)
                                    {
                                        badAngles = true;
                                        break;
                                    }
                                }
                                if (!badAngles)
                                {
                                    normalVect.Unitize();
                                    edgeWeightMidPoints.ReSet();
                                    edgeWeightPositiveDirections.ReSet();
                                    kappaCenters.ReSet();
                                    var newAdjacencyList = new IwTArray<int>();
                                    for (int i = 0; i < adjacencyList.Size; i++)
                                    {
                                        var otherPointIndex = adjacencyList[i];
                                        var otherPoint = Points[otherPointIndex];
                                        var otherNormal = Normals[otherPointIndex];
                                        bool badBecauseOfOut = false;
                                        if (otherNormal.LengthSquared() < 1e-24)
                                        {
                                            badBecauseOfOut = true;
                                        }
                                        IwGeometryUtilities.PointProjectToPlane(otherPoint, newPoint, normalVect, out var projectedPoint);
                                        var diff = otherPoint - newPoint;
                                        if (diff.LengthSquared() < 1e-24)
                                        {
                                            badBecauseOfOut = true;
                                        }
                                        // kappa is perpendicular to both the normal and the edge,
                                        // so it lies in the tangent plane along the edge's
                                        // bisector. weightedPositiveDirection = kappa * normal is
                                        // the in-plane unit direction toward the neighbor and
                                        // serves as the normal of the bisector plane.
                                        var kappa = normalVect * diff;
                                        if (kappa.LengthSquared() < 1e-24)
                                        {
                                            badBecauseOfOut = true;
                                        }
                                        kappa.Unitize();
                                        var weightedPositiveDirection = kappa * normalVect;
                                        if (weightedPositiveDirection.LengthSquared() < 1e-24)
                                        {
                                            badBecauseOfOut = true;
                                        }
                                        // A neighbor whose normal is missing, or more than 90
                                        // degrees away, is dropped rather than clipped against.
                                        if (otherNormal.LengthSquared() < 1e-24 || otherNormal.AngleBetweenInDegrees(normalVect) > 90)
                                        {
                                            badBecauseOfOut = true;
                                        }
                                        // Only accepted neighbors fill the four parallel arrays,
                                        // so index i in the clipping loop refers to the same
                                        // neighbor in all of them.
                                        if (!badBecauseOfOut)
                                        {
                                            newAdjacencyList.Add(otherPointIndex);
                                            kappaCenters.Add(weightedPositiveDirection);
                                            edgeWeightMidPoints.Add((projectedPoint + newPoint) / 2);
                                            edgeWeightPositiveDirections.Add(kappa);
                                        }
                                    }

                                    var keepList = new IwTArray<int>();
                                    for (int i = 0; i < edgeWeightMidPoints.Size; i++)
                                    {
                                        var midPoint = edgeWeightMidPoints[i];
                                        var kappa = edgeWeightPositiveDirections[i];
                                        var maxLeft = -1.7976931348623158e+307;
                                        var minRight = 1.7976931348623158e+307;
                                        // Clips the line midPoint + t·kappa by each other bisector
                                        // plane. The sign of that plane's normal along kappa
                                        // decides whether t bounds the interval on the right
                                        // (positive) or the left (negative). A sign within 1e-12
                                        // of zero adds no bound.
                                        for (int j = 0; j < kappaCenters.Size; j++)
                                        {
                                            if (j == i)
                                            {
                                                continue;
                                            }
                                            var oCenter = kappaCenters[j];
                                            bool failBecauseDegenerate = IwGeometryUtilities.LinePlaneIntersect(midPoint, kappa, 
                                                                                                                edgeWeightMidPoints[j], 
                                                                                                                oCenter, 
                                                                                                                out double t, 
                                                                                                                out bool degenerateLoss);
                                            if (!degenerateLoss)
                                            {
                                                if (!failBecauseDegenerate)
                                                {
                                                    // When LinePlaneIntersect returns false, the
                                                    // midpoint's side of the other plane decides. A
                                                    // midpoint on the side the plane's normal points to
                                                    // makes the interval empty by swapping its ends to
                                                    // the extremes.
                                                    var otherTest = (midPoint - edgeWeightMidPoints[j]).Dot(oCenter);
                                                    if (otherTest > 0)
                                                    {
                                                        maxLeft = 1.7976931348623158e+307;
                                                        minRight = -1.7976931348623158e+307;
                                                    }
                                                }
                                                else
                                                {
                                                    var planeTest = oCenter.Dot(kappa);
                                                    if (planeTest > 1e-12)
                                                    {
                                                        minRight = Math.Min(minRight, t);
                                                    }
                                                    else if(planeTest < -1e-12)
                                                    {
                                                        maxLeft = Math.Max(maxLeft, t);
                                                    }
                                                }
                                            }
                                        }
                                        // Example: a left bound of -0.5 and a right bound of 0.3
                                        // leave a segment, so the neighbor is kept; a left bound
                                        // of 0.4 against a right bound of 0.3 drops it. The 1e-6
                                        // slack keeps neighbors whose segment shrinks to a point.
                                        if (maxLeft < minRight + 1e-6)
                                        {
                                            var keepIndex = newAdjacencyList[i];
                                            keepList.Add(keepIndex);
                                        }
                                    }

                                    // The old list is disposed and replaced by the kept indices,
                                    // which stay in the original neighbor order.
                                    adjacencyList.Dispose();
                                    AdjacencyGraph[iPoint] = keepList;
                                }
                            }
                        }
                    });
        }

        /// <summary>
        /// Repeatedly separates lamina vertices where several face fans touch. For each such vertex
        /// it sums, per fan, the corner angles of the fan's faces at that vertex, and marks every
        /// face of the fan with the smallest sum. All marked faces are deleted together, and the
        /// scan repeats until a pass marks none. Example: fans of 40 and 250 degrees at one vertex
        /// lose the 40-degree fan.
        /// </summary>
        internal static void RemoveTouchingCasesInLaminaLoops(IwPolyBrep poly)
        {
            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
            var connectedSectorEdgeCounts = new IwTArray<int>();
            bool madeChange = true;
            while (madeChange)
            {
                var pfaces = new IwTArray<IwPolyFace>();
                // pfaceHash adds each face to pfaces only once, so a face reached from several
                // vertices is deleted once.
                var pfaceHash = new IwHashArray<IwPolyFace>(pfaces, 20);
                madeChange = false;
                foreach (var vert1 in poly.GetPolyVertices())
                {
                    if (vert1.IsLaminaVertex())
                    {
                        // Fills polyEdges with the edges of all fans back to back, and
                        // connectedSectorEdgeCounts with each fan's edge count. The loops below
                        // therefore walk polyEdges with one running index.
                        vert1.FindConnectedEdgeSectors(polyEdges, connectedSectorEdgeCounts);
                        if (connectedSectorEdgeCounts.Size > 1)
                        {
                            double minTotalAngle = 1.7976931348623158e+307;
                            int minTotalAngleSectorIndex = -1;
                            int edgeIndex = 0;
                            for (int i = 0; i < connectedSectorEdgeCounts.Size; i++)
                            {
                                double totalAngle = 0.0;
                                int totalSectorEdgesArray = connectedSectorEdgeCounts[i];
                                for (int j = 0; j < totalSectorEdgesArray; j++)
                                {
                                    var polyEdge = polyEdges[edgeIndex++];
                                    if (polyEdge != null)
                                    {
                                        var polyFace = polyEdge.PolyFace;
                                        if (polyEdge.PolyFace != null)
                                        {
                                            var normalOnEdge = polyFace.GetNormal(true);
                                            var angle = polyEdge.CalculatePositiveCCWAngleDeg(normalOnEdge);
                                            totalAngle += angle;
                                        }
                                    }
                                }
                                if (totalAngle < minTotalAngle)
                                {
                                    minTotalAngleSectorIndex = i;
                                    minTotalAngle = totalAngle;
                                }
                            }
                            if (minTotalAngleSectorIndex > -1)
                            {
                                edgeIndex = 0;
                                for (int i = 0; i < connectedSectorEdgeCounts.Size; i++)
                                {
                                    int totalSectorEdgesArray = connectedSectorEdgeCounts[i];
                                    for (int j = 0; j < totalSectorEdgesArray; j++)
                                    {
                                        var polyEdge = polyEdges[edgeIndex++];
                                        if (polyEdge != null)
                                        {
                                            if (polyEdge.PolyFace != null && minTotalAngleSectorIndex == i)
                                            {
                                                var polyFace = polyEdge.PolyFace;
                                                pfaceHash.AddUnique(polyFace);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                if (pfaces.Size == 0)
                {
                    break;
                }
                // Deleting faces can leave other vertices with touching fans, so another pass runs
                // after every deletion.
                madeChange = true;
                poly.DeletePolyFaces(pfaces, false, true, true);
            }
        }

        /// <summary>
        /// Fills small boundary loops. After RemoveTouchingCasesInLaminaLoops, each lamina loop of
        /// at most 30 edges, whose edges are all still lamina and attached to faces, is filled by
        /// corner cutting. A three-edge loop whose third vertex lies almost on the line of its
        /// longest edge first loses the face on that edge and is traced again. A fill whose longest
        /// new edge exceeds maxEdgeLengthForPoly and that has more than 10 triangles is either
        /// deleted or replaced by a subdivided copy.
        /// </summary>
        internal static void FillLaminaHolesAndSubdivide(IwPolyBrep poly, Dictionary<IwPolyVertex, IwVector3d> vertexNormals, double maxEdgeLengthForPoly, double shellDistance)
        {
            RemoveTouchingCasesInLaminaLoops(poly);

            bool fixSkinny = true;

            var startingCopyFaceWithName = new IwHashArray<IwPolyFace>(new IwTArray<IwPolyFace>(), 20);
            var edgeArray = new IwTArray<IwPolyEdge>();

            for (int iSzLoop = 0; iSzLoop < 1; iSzLoop++)
            {
                var polyEdgesLoops = poly.FindAllLaminaLoops();
                for (int i = 0; i < polyEdgesLoops.Size; i++)
                {
                    var polyEdges = polyEdgesLoops[i];
                    // Loops longer than 30 edges are left open.
                    if (polyEdges.Size > 30)
                    {
                        continue;
                    }

                    double totalTurnAngle = 0;
                    var pe1 = polyEdges.LastElement;
                    bool badLoop = false;
                    // Walks the loop with pe1 trailing one edge behind, starting from the last
                    // edge, so each step compares the faces on two consecutive edges. Any
                    // disposed, faceless or non-lamina edge rejects the loop.
                    foreach (var pe1Temp in polyEdges)
                    {
                        if (pe1Temp.IsDisposed || pe1Temp.PolyFace == null)
                        {
                            badLoop = true;
                            break;
                        }
                        var pface1 = pe1.IsDisposed ? null : pe1.PolyFace;
                        if (pface1 == null)
                        {
                            badLoop = true;
                            break;
                        }
                        pe1 = pe1Temp;
                        var pface2 = pe1Temp.PolyFace;
                        var normal1 = pface1.GetNormal(true);
                        var normal2 = pface2.GetNormal(true);
                        var angle = normal1.AngleBetweenInDegrees(normal2);
                        totalTurnAngle += angle;

                        if (!pe1Temp.IsLamina())
                        {
                            badLoop = true;
                            break;
                        }
                    }

                    if (badLoop)
                    {
                        continue;
                    }

                    // Sliver check. Example: edges of 3, 3 and 5.9 give an average of about 3.97
                    // and a tolerance of about 0.4. If the vertex opposite the 5.9 edge is 0.2
                    // from that edge's line, the face on that edge is deleted.
                    if (polyEdges.Size == 3)
                    {
                        double totalLen = 0;
                        double maxLen = 0;
                        IwPolyEdge maxLenEdge = null;
                        var lamVerts = new IwTArray<IwPolyVertex>();
                        foreach (var polyEdge in polyEdges)
                        {
                            lamVerts.Add(polyEdge.StartVertex);
                            var len = polyEdge.Length();
                            if (len > maxLen)
                            {
                                maxLen = len;
                                maxLenEdge = polyEdge;
                            }
                            totalLen += len;
                        }

                        if (maxLenEdge != null)
                        {
                            var averageLen = totalLen / 3.0;
                            var toler = averageLen / 10;
                            var startPoint = maxLenEdge.CCWPolyEdge.EndPoint;
                            double distance = 0;
                            IwPolyVertex otherVert = null;
                            for (int i2 = 0; i2 < lamVerts.Size; i2++)
                            {
                                var lb = lamVerts[i2];
                                if (maxLenEdge.StartVertex != lb && maxLenEdge.EndVertex != lb)
                                {
                                    otherVert = lb;
                                    break;
                                }
                            }
                            IwGeometryUtilities.LinePointDistance(maxLenEdge.StartPoint, maxLenEdge.CCWVector, otherVert.Point, out distance);
                            if (distance < toler)
                            {
                                // The edge is removed from the list before its face is deleted, so
                                // FirstElement, where the new trace starts, is one of the
                                // remaining edges.
                                polyEdges.RemoveElement(maxLenEdge);
                                var markedUpTri = maxLenEdge.PolyFace;
                                poly.DeletePolyFace(maxLenEdge.PolyFace, false, true, true);
                                // Since we removed something trace loop again since it is now a four sided loop of wires.
                                var newLoop = new IwTArray<IwPolyEdge>();
                                // If the trace fails, polyEdges keeps only the two remaining
                                // edges.
                                if (IwPolyBrep.TraceLaminaLoop(polyEdges.FirstElement, newLoop))
                                {
                                    polyEdges.ReSet();
                                    polyEdges.Append(newLoop);
                                }
                            }
                        }
                    }

                    var filledTris = new IwTArray<IwPolyFace>();
                    poly.FillLaminaHoleWithCornerCutting(polyEdges, vertexNormals, filledTris);
                    double maxLen2 = 0;
                    var foundPolyEdges = new IwTArray<IwPolyEdge>();
                    foreach (var filledTri in filledTris)
                    {
                        filledTri.GetPolyEdges(foundPolyEdges);
                        foreach (var edge in foundPolyEdges)
                        {
                            maxLen2 = Math.Max(maxLen2, edge.Length());
                        }
                    }
                    // Example with maxEdgeLengthForPoly and shellDistance both 2: a fill of 12
                    // triangles whose longest edge is 7 exceeds 6 and is deleted, while one whose
                    // longest edge is 5 is subdivided. A fill of 10 or fewer triangles is kept
                    // whatever its edge lengths.
                    if (maxLen2 > maxEdgeLengthForPoly)
                    {
                        // Movng this restriction up because it becomes a mess
                        if (filledTris.Size > 10)
                        {
                            // Use this in try 2 and keep the triangles too big and get rid of the rest
                            if (Math.Abs(shellDistance) > 1e-12 && maxLen2 > Math.Abs(shellDistance) * 3)
                            {
                                poly.DeletePolyFaces(filledTris, false, true, true);
                            }
                            else
                            {
                                // The fill is copied into a separate solid, turned into a mesh,
                                // subdivided to the edge limit and turned back into a solid. The
                                // original fill triangles are then deleted and the subdivided
                                // faces copied in. Each temporary object is disposed once it has
                                // been read.
                                var w = new IwPolyBrep(poly.Tolerance);
                                w.CopyFacesFrom(poly, filledTris, true, true);
                                int fixedFolds = 0;
                                w.FixTriangulation(out fixedFolds);
                                var mesh = w.CreateMeshStructureFromPolyBrep(true, true);
                                w.Dispose();
                                var meshextent = mesh.GetOrCalculateBoundingBox(true, false);
                                var subDivider = new IwMeshSubdivider(mesh.VertexPoints, mesh.NormalVectors, meshextent, maxEdgeLengthForPoly);
                                subDivider.Subdivide(mesh);
                                var mesh2 = subDivider.GetAndRemoveMesh();
                                mesh.Dispose();
                                var polyBrep2 = mesh2.CreatePolyBrepFromMesh(false);
                                mesh2.Dispose();
                                poly.DeletePolyFaces(filledTris, false, true, true);
                                poly.CopyFacesFrom(polyBrep2, polyBrep2.GetPolyFaces(), true, true);
                                polyBrep2.Dispose();

                                fixSkinny = true;
                                subDivider.Dispose();
                            }
                        }
                    }
                }
            }
            poly.DeleteStandaloneWireEdges();
            if (fixSkinny)
            {
                // Sewing runs with the solid's own tolerance after stray wires are gone.
                poly.Sew(poly.Tolerance, true, true, false, out int numOpenEdgesFix, out int numSharedWireEdgesFix);
            }
            poly.FixTriangulation(out var numberOfFixedFolds);
        }

        /// <summary>
        /// Deletes connected face groups smaller than a tenth of all faces and counts the groups
        /// that remain. Example: with 1,000 faces, a group of 99 is deleted, while a group of 100
        /// is kept and counted.
        /// </summary>
        internal static void RemoveSmallShells(IwPolyBrep poly, out int numberOfShells)
        {
            IwTArray<IwPolyFace> PolyFaces = poly.GetPolyFaces();
            var alreadyAssigned = new HashSet<IwPolyFace>();
            var facesToUse = new IwTArray<IwPolyFace>();
            int orginalPolyFacesSize = PolyFaces.Size;

            var polyFacesToRemove = new HashSet<IwPolyFace>();
            numberOfShells = 0;
            foreach (var polyFace in PolyFaces)
            {
                // Every face of a group already measured is skipped, so each group is handled
                // once.
                if (alreadyAssigned.Contains(polyFace))
                {
                    continue;
                }
                facesToUse.ReSet();
                facesToUse.Add(polyFace);
                // Starting from one face, GetAllConnectedFaces returns that face's whole connected
                // group.
                var connectedFaces = IwPolyBrep.GetAllConnectedFaces(facesToUse, false);
                int connectedFacesSize = connectedFaces.Size;
                // The comparison is in floating point, so small totals give a fractional
                // threshold: 25 faces give 2.5.
                if (connectedFacesSize < orginalPolyFacesSize / 10d)
                {
                    foreach (var c in connectedFaces)
                    {
                        polyFacesToRemove.Add(c);
                        alreadyAssigned.Add(c);
                    }
                }
                else
                {
                    numberOfShells++;
                    foreach (var c in connectedFaces)
                    {
                        alreadyAssigned.Add(c);
                    }
                }
            }
            if (polyFacesToRemove.Count > 0)
            {
                poly.DeletePolyFaces(new IwTArray<IwPolyFace>(polyFacesToRemove), false, true, true);
            }
        }

        /// <summary>
        /// Scans vert1's starting half-edges for one that ends at vert2. Direction matters, so a
        /// half-edge running from vert2 to vert1 is not found.
        /// </summary>
        internal static bool FindEdgeBetween(IwPolyBrep poly, IwPolyVertex vert1, IwPolyVertex vert2, out IwPolyEdge edgeBetweenVerts)
        {
            var polyEdges = new IwTArray<IwPolyEdge>();
            vert1.GetStartingPolyEdges(polyEdges);

            foreach (var polyEdge in polyEdges)
            {
                if (polyEdge.EndVertex == vert2)
                {
                    edgeBetweenVerts = polyEdge;
                    return true;
                }
            }
            edgeBetweenVerts = null;
            return false;
        }

        /// <summary>
        /// Turns three or four half-edges into one closed face loop in the given shell. Each edge
        /// and its radial are taken out of the wire list if still in it, and the edge is appended
        /// to the loop in argument order. The caller must therefore pass edges that chain end to
        /// start. A null e4 makes a triangle.
        /// </summary>
        internal static IwPolyFace MakePolyFaceFromEdges(IwPolyBrep poly, IwPolyShell shell, IwPolyEdge e1, IwPolyEdge e2, IwPolyEdge e3, IwPolyEdge e4 = null)
        {
            var toler = poly.Tolerance;
            IwTArray<IwPolyEdge> loopEdges = new IwTArray<IwPolyEdge>();
            poly.MakeEmptyPolyFace(toler, null, shell, out IwPolyFace polyFace);
            polyFace.StartEdgeLoop(out IwPolyLoop loop);
            // Once either half of a wire joins a face, both halves leave the wire list, so the
            // face on the other side later finds them gone. The ListOwner checks keep those
            // removals from being repeated.
            if (e1.ListOwner == poly.WireEdgesListHead)
            {
                poly.WireEdgesListHead.Remove(e1);
            }
            var radial1 = e1.Radial;
            if (radial1 != null && radial1.ListOwner == poly.WireEdgesListHead)
            {
                poly.WireEdgesListHead.Remove(radial1);
            }
            loop.PostInsert(e1);

            if (e2.ListOwner == poly.WireEdgesListHead)
            {
                poly.WireEdgesListHead.Remove(e2);
            }
            var radial2 = e2.Radial;
            if (radial2 != null && radial2.ListOwner == poly.WireEdgesListHead)
            {
                poly.WireEdgesListHead.Remove(radial2);
            }
            loop.PostInsert(e2);

            if (e3.ListOwner == poly.WireEdgesListHead)
            {
                poly.WireEdgesListHead.Remove(e3);
            }
            var radial3 = e3.Radial;
            if (radial3 != null && radial3.ListOwner == poly.WireEdgesListHead)
            {
                poly.WireEdgesListHead.Remove(radial3);
            }
            loop.PostInsert(e3);

            if (e4 != null)
            {
                if (e4.ListOwner == poly.WireEdgesListHead)
                {
                    poly.WireEdgesListHead.Remove(e4);
                }
                var radial4 = e4.Radial;
                if (radial4 != null && radial4.ListOwner == poly.WireEdgesListHead)
                {
                    poly.WireEdgesListHead.Remove(radial4);
                }
                loop.PostInsert(e4);
            }
            // The loop is marked closed only after all its edges are in place.
            loop.m_bClosed = true;
            return polyFace;
        }

        /// <summary>
        /// Deletes wires that bridge gaps in a reference mesh. A wire is suspect when the closest
        /// point on the mesh to its midpoint is farther away than a sixth of the wire's length. It
        /// is deleted only if, at both ends, some non-suspect wire leaves within 60 degrees of its
        /// direction in the tangent plane. Example: a wire of length 6 whose midpoint lies 1.2 from
        /// the mesh exceeds 1 and is suspect.
        /// </summary>
        internal static void RemoveWiresCrossingGaps(IwPolyBrep poly, IwMesh originalMesh, Dictionary<IwPolyVertex, IwVector3d> vertNormals)
        {
            var timer = new HiPerfTimer();
            timer.Start();
            var polyEdges = new IwTArray<IwPolyEdge>();
            poly.GetWirePolyEdges(polyEdges);
            var uniqueWires = new IwTArray<IwPolyEdge>();
            HashSet<IwPolyEdge> edgesCounted = new HashSet<IwPolyEdge>();
            // Keeps one half-edge per wire and marks both halves as seen.
            foreach (var edge in polyEdges)
            {
                if (!edgesCounted.Contains(edge))
                {
                    edgesCounted.Add(edge);
                    var radial = edge.Radial;
                    if (radial != null)
                    {
                        edgesCounted.Add(radial);
                    }
                    uniqueWires.Add(edge);
                }
            }
            if (uniqueWires.Size == 0)
            {
                return;
            }

            originalMesh.ClosestPoint(uniqueWires[0].StartPoint, poly.Tolerance, out var occured, out var closestPointA);
            var totalPolyEdgesToCheck = uniqueWires.Size;
            var coreCount = Environment.ProcessorCount;
            var chunkSize = totalPolyEdgesToCheck / coreCount;
            var range = Partitioner.Create(0, totalPolyEdgesToCheck, Math.Max(1, chunkSize));
            var distances = new IwTArray<double>();
            distances.SetSize(totalPolyEdgesToCheck);
            var possibleGapFlags = new bool[totalPolyEdgesToCheck];
            // Each index writes only its own slot of distances and possibleGapFlags, so the
            // parallel loop needs no lock. A midpoint for which ClosestPoint reports nothing stays
            // unflagged, with distance 0.
            Parallel.ForEach(range, (range) => {
                var start = range.Item1;
                var end = range.Item2;
                for (var iPoly = start; iPoly < end; iPoly++)
                {
                    var polyEdge = uniqueWires[iPoly];
                    double len = polyEdge.Length();
                    polyEdge.EvaluatePoint(0.5, out var midPoint);
                    originalMesh.ClosestPoint(midPoint, poly.Tolerance, out var occured, out var closestPointA);
                    if (occured)
                    {
                        var dist = closestPointA.DistanceBetween(midPoint);
                        if (dist > len / 6)
                        {
                            possibleGapFlags[iPoly] = true;
                        }
                        distances[iPoly] = dist;
                    }
                }
            });

            var pointsByGap = new Dictionary<IwPolyEdge, double>();
            var possibleGapEdges = new HashSet<IwPolyEdge>();
            for (int i = 0; i < uniqueWires.Size; i++)
            {
                if (possibleGapFlags[i])
                {
                    possibleGapEdges.Add(uniqueWires[i]);
                }
                pointsByGap.Add(uniqueWires[i], distances[i]);
                pointsByGap.Add(uniqueWires[i].Radial, distances[i]);
            }

            var polyEdgesToDelete = new HashSet<IwPolyEdge>();
            var lameWires = new List<IwPolyEdge>();
            for (int i = 0; i < totalPolyEdgesToCheck; i++)
            {
                if (possibleGapFlags[i])
                {
                    IwPolyEdge ePoly = uniqueWires[i];
                    var pV = ePoly.StartVertex;
                    var pB = ePoly.EndVertex;
                    var length = pB.Point - pV.Point;
                    var normalA = vertNormals[pV];
                    var normalB = vertNormals[pB];

                    // The wire direction is projected into each end's tangent plane and reversed
                    // at the far end, so both projections point along the wire away from their own
                    // vertex.
                    IwGeometryUtilities.VectorProjectToPlane(length, normalA, out var projLength);
                    IwGeometryUtilities.VectorProjectToPlane(-length, normalB, out var projLength2);
                    // Stays at 200000 when every other wire at the vertex is suspect. Such a wire
                    // then fails the 60-degree test and is kept.
                    double ae = 200000; // big number
                    var aEdges = new IwTArray<IwPolyEdge>();
                    pV.GetStartingPolyEdges(aEdges);

                    #region VertAngleA
                    foreach (var tempE in aEdges)
                    {
                        if (possibleGapEdges.Contains(tempE) || possibleGapEdges.Contains(tempE.Radial))
                        {
                            continue;
                        }

                        IwGeometryUtilities.VectorProjectToPlane(tempE.EndPoint - tempE.StartPoint, normalA, out var tempEV3d);
                        var tempA = tempEV3d.AngleBetweenInDegrees(projLength);
                        if (tempA < ae)
                        {
                            ae = tempA;
                        }
                    }
                    #endregion
                    // No non-suspect wire lies within 60 degrees at the start vertex, so the wire
                    // is reported and kept.
                    if (ae > 60)
                    {
                        IwAssert.Message("Gap Edge Not Removed");
                        continue;
                    }
                    double ab = 200000; // big number
                    var aEdges2 = new IwTArray<IwPolyEdge>();
                    pB.GetStartingPolyEdges(aEdges2);

                    #region VertAngleB
                    foreach (var tempE in aEdges2)
                    {
                        if (possibleGapEdges.Contains(tempE) || possibleGapEdges.Contains(tempE.Radial))
                        {
                            continue;
                        }

                        IwGeometryUtilities.VectorProjectToPlane(tempE.EndPoint - tempE.StartPoint, normalB, out var tempEV3d);
                        var distance = tempEV3d.AngleBetweenInDegrees(projLength2);
                        if (distance < ab)
                        {
                            ab = distance;
                        }
                    }
                    #endregion
                    if (ab > 60)
                    {
                        IwAssert.Message("Gap Edge Not Removed");
                        continue;
                    }

                    // HashSet.Add returns false for a repeat, so each wire is queued for deletion
                    // once.
                    if (polyEdgesToDelete.Add(ePoly))
                    {
                        lameWires.Add(ePoly);
                    }
                }
            }

            // Deletion waits until all tests are done, so every angle is measured on the unchanged
            // wire set.
            foreach (var edge in lameWires)
            {
                poly.DeleteWireEdge(edge);
            }
            timer.ShowAndReStart("RemoveInsideCrossingWires");
        }

        /// <summary>
        /// Deletes one of each pair of wires found to cross. For each wire whose end normals exist
        /// and differ by at most 60 degrees, every other wire at its start is paired with every
        /// other wire at its end. When the two lines' closest points fall strictly inside both
        /// wires and lie within a fifth of the first wire's length, the lower wire along the summed
        /// end normals is marked. Deletions happen after the scan.
        /// </summary>
        internal static void RemoveInsideCrossingWires(IwPolyBrep poly, Dictionary<IwPolyVertex, IwVector3d> vertNormals)
        {
            var timer = new HiPerfTimer();
            timer.Start();
            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
            poly.GetWirePolyEdges(polyEdges);

            var polyEdgesOneWireEdgeBetweenEachVertex = new IwTArray<IwPolyEdge>();
            HashSet<IwPolyEdge> edgesCounted = new HashSet<IwPolyEdge>();
            foreach (var edge in polyEdges)
            {
                if (!edgesCounted.Contains(edge))
                {
                    edgesCounted.Add(edge);
                    var radial = edge.Radial;
                    if (radial != null)
                    {
                        edgesCounted.Add(radial);
                    }
                    polyEdgesOneWireEdgeBetweenEachVertex.Add(edge);
                }
            }
            if (polyEdgesOneWireEdgeBetweenEachVertex.Size == 0)
            {
                return;
            }

            var possiblyBadWires = new HashSet<IwPolyEdge>();
            var badWires = new IwTArray<IwPolyEdge>();
            int numWires = polyEdgesOneWireEdgeBetweenEachVertex.Size;
            {
                var edges1 = new IwTArray<IwPolyEdge>();
                {
                    var edges2 = new IwTArray<IwPolyEdge>();
                    {
                        var bBox = new IwExtent3d();
                        {
                            var bBox1 = new IwExtent3d();
                            for (int i = 0; i < numWires; i++)
                            {
                                var wire = polyEdgesOneWireEdgeBetweenEachVertex[i];

                                // One fifth of the wire length. Example: a wire of length 10
                                // accepts crossings whose closest points are up to 2 apart, and
                                // pads the first bounding box by 2.
                                var wireLen = wire.Length() / 5;
                                var vert1 = wire.StartVertex;
                                var vert2 = wire.EndVertex;

                                var vert1Normal = vertNormals[vert1];
                                var vert2Normal = vertNormals[vert2];
                                if (vert1Normal.LengthSquared() < 1e-24 || vert2Normal.LengthSquared() < 1e-24 || vert1Normal.AngleBetweenInDegrees(vert2Normal) > 60)
                                {
                                    continue;
                                }

                                var sharedNormal = vert1Normal + vert2Normal;

                                vert1.GetStartingPolyEdges(edges1);
                                vert2.GetStartingPolyEdges(edges2);

                                foreach (var wire1 in edges1)
                                {
                                    if (wire1 == wire)
                                    {
                                        continue;
                                    }

                                    // wire1's box grows by that margin while wire2's box does not.
                                    // Disjoint boxes skip the line test.
                                    bBox.SetMinMax(vert1.Point, vert1.Point);
                                    bBox.AddPoint3d(wire1.EndPoint);
                                    bBox.ExpandAbsolute(wireLen);
                                    foreach (var wire2 in edges2)
                                    {
                                        if (wire2.Radial == wire)
                                        {
                                            continue;
                                        }
                                        bBox1.SetMinMax(vert2.Point, vert2.Point);
                                        bBox1.AddPoint3d(wire2.EndPoint);
                                        if (!bBox1.AreDisjoint(bBox))
                                        {
                                            // t1 and t2 are fractions along wire1 and wire2,
                                            // because CCWVector is added in full to the start
                                            // point below. Values within 1e-12 of either end mean
                                            // the wires meet only at a vertex, so the pair is
                                            // ignored.
                                            IwGeometryUtilities.LineLineClosestPoint(vert1.Point, wire1.CCWVector, vert2.Point, wire2.CCWVector, out var t1, out var t2);
                                            if (t1 < 0.000000000001 || t1 > 0.999999999999)
                                            {
                                                continue;
                                            }
                                            if (t2 < 0.000000000001 || t2 > 0.999999999999)
                                            {
                                                continue;
                                            }
                                            var pointA = vert1.Point + t1 * wire1.CCWVector;
                                            var pointB = vert2.Point + t2 * wire2.CCWVector; 
                                            var diffVect = pointB - pointA;
                                            if (diffVect.Length() > wireLen)
                                            {
                                                continue;
                                            }

                                            // A crossing is skipped if any of its three wires is
                                            // already marked, so marking one wire does not also
                                            // mark the others in the same crossing.
                                            if (!badWires.Contains(wire) && !badWires.Contains(wire.Radial) && 
                                                !badWires.Contains(wire1) && !badWires.Contains(wire1.Radial) && 
                                                !badWires.Contains(wire2) && !badWires.Contains(wire2.Radial)) 
                                            {
                                                // If pointB, on wire2, lies above pointA along the
                                                // shared normal, wire1 is the lower wire and is
                                                // marked; otherwise wire2 is marked.
                                                var otherTest = diffVect.Dot(sharedNormal);
                                                if (otherTest > 0)
                                                {
                                                    if (possiblyBadWires.Add(wire1))
                                                    {
                                                        badWires.Add(wire1);
                                                    }
                                                }
                                                else
                                                {
                                                    if (possiblyBadWires.Add(wire2))
                                                    {
                                                        badWires.Add(wire2);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            foreach (var badWire in badWires)
                            {
                                poly.DeleteWireEdge(badWire);
                            }
                            timer.ShowAndReStart("RemoveInsideCrossingWires");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Splits vertices where more than one face fan meets. When every fan returned is marked
        /// lone, the vertex keeps the first fan and each other fan gets a new vertex. Each position
        /// moves three quarters of the way from the old point toward the average far end of that
        /// fan's edges. Example: a vertex at the origin with a fan average of (4, 0, 0) goes to (3,
        /// 0, 0).
        /// </summary>
        internal static void FixNonManifoldVerticesBySmoothing(IwPolyBrep poly)
        {
            var polyVertices = poly.GetPolyVertices();

            var newVerticesAdded = IwPolyVertex.CreateArray();
            var connectedFaceDisks = new IwTArray<IwTArray<IwPolyEdge>>();

            var loneSectors = new IwTArray<bool>();
            foreach (var vertex in polyVertices)
            {
                vertex.GetConnectedFaceDisksAtVertex(false, connectedFaceDisks, loneSectors);
                if (connectedFaceDisks.Size > 1)
                {
                    // If any fan is not lone, the vertex is left unchanged.
                    var allLone = true;
                    foreach (var lone in loneSectors)
                    {
                        if (lone == false)
                        {
                            allLone = false;
                            break;
                        }
                    }
                    if (!allLone)
                    {
                        continue;
                    }
                    // All positions are computed before the vertex moves, so every fan blends with
                    // the original point.
                    var pos = IwVector3d.CreateArray();
                    for (int i = 0; i < connectedFaceDisks.Size; i++)
                    {
                        var faceDisk = connectedFaceDisks[i];
                        var avg = IwVector3d.Zero;
                        foreach (var fd in faceDisk)
                        {
                            avg += fd.EndPoint;
                        }

                        double turn = 0.75;
                        var pos1 = 1.0 - turn;
                        var pos2 = (avg / faceDisk.Size);
                        var newPos = pos1 * vertex.Point + turn * pos2;
                        pos.Add(newPos);
                    }
                    for (int i = 0; i < connectedFaceDisks.Size; i++)
                    {
                        IwPolyVertex newSingleFanVert;
                        var faceDisk = connectedFaceDisks[i];
                        if (i == 0)
                        {
                            vertex.Point = pos[i];
                        }
                        else
                        {
                            newSingleFanVert = new IwPolyVertex(pos[i], vertex.Tolerance);
                            poly.VertexListHead.PostInsert(newSingleFanVert);
                            newVerticesAdded.Add(newSingleFanVert);
                            // This fan's edges are taken from the old vertex and given to the new
                            // one, so they now start at it.
                            foreach (var disk in faceDisk)
                            {
                                var oldVertex = disk.StartVertex;
                                oldVertex.RemovePolyEdge(disk);
                                newSingleFanVert.AddPolyEdge(disk);
                            }
                        }
                    }
                }
                // Frees the inner fan arrays filled for this vertex before the next vertex reuses
                // the outer array.
                connectedFaceDisks.DisposeContents();
            }
        }

        /// <summary>
        /// Runs up to five passes, each deleting every face with two or more lamina edges, and
        /// stops early when a pass finds none. It then fills the remaining lamina holes by corner
        /// cutting with argument 20. Deleting one face can give its neighbor a second lamina edge,
        /// which is why several passes may be needed.
        /// </summary>
        internal static void FixLaminaEdgesOfExtraTriangles(IwPolyBrep poly)
        {
            int safety = 0;
            while (true)
            {
                safety++;
                // Caps the passes at five.
                if (safety > 5)
                {
                    break;
                }
                var polyFacesToDelete = IwPolyFace.CreateArray();
                var edges = IwPolyEdge.CreateArray();
                foreach (var polyFace in poly.GetPolyFaces())
                {
                    polyFace.GetPolyEdges(edges);
                    int laminaFound = 0;
                    foreach (var edge in edges)
                    {
                        if (edge.IsLamina())
                        {
                            laminaFound++;
                        }
                    }
                    if (laminaFound > 1)
                    {
                        polyFacesToDelete.Add(polyFace);
                    }
                }

                if (polyFacesToDelete.Size == 0)
                {
                    break;
                }
                poly.DeletePolyFaces(polyFacesToDelete, false, true, true);
            }

            var newFaces = IwPolyFace.CreateArray();
            poly.FillLaminaHolesWithCornerCutting(20, newFaces);
        }

        /// <summary>
        /// Assumes triangular faces. For each face whose smallest corner angle is below
        /// fixMinAngle, it removes the longest edge to merge with the face across it, then adds an
        /// edge across the merged face. Ties: lengths 3, 5, 5 pick the third edge, and three equal
        /// lengths keep the first.
        /// </summary>
        internal static void FixSkinnyTriangles(IwPolyBrep poly, double fixMinAngle)
        {
            foreach (var polyFace in poly.GetPolyFaces())
            {
                // The first edge and the two that follow it counterclockwise are taken as the
                // triangle's three edges.
                var polyEdge = polyFace.GetFirstPolyEdge();
                var polyEdge2 = polyEdge.CCWPolyEdge;
                var polyEdge3 = polyEdge2.CCWPolyEdge;
                var normal = polyFace.GetNormal(true);
                var angle1 = polyEdge.CalculatePositiveCCWAngleDeg();
                var angle2 = polyEdge2.CalculatePositiveCCWAngleDeg();
                var angle3 = polyEdge3.CalculatePositiveCCWAngleDeg();

                var minAngle = Math.Min(angle1, Math.Min(angle2, angle3));
                if (minAngle < fixMinAngle)
                {
                    var len1 = polyEdge.Length();
                    var len2 = polyEdge2.Length();
                    var len3 = polyEdge3.Length();
                    var mostEdge = polyEdge;
                    if (len2 > len1 && len2 > len3)
                    {
                        mostEdge = polyEdge2;
                    }
                    else if (len3 > len1 && len3 >= len2)
                    {
                        mostEdge = polyEdge3;
                    }
                    // Saved before the removal so a handle into the merged face survives it. The
                    // new edge is made between the edges on either side of this one.
                    var newOtherSide = mostEdge.CCWPolyEdge;

                    poly.RemoveEdgeBetweenCoplanarFacesAndDeletePolyEdgesFace(mostEdge, true, null);
                    var oldPolyFace = newOtherSide.PolyFace;
                    oldPolyFace.MakeManifoldEdge(newOtherSide.CCWPolyEdge, newOtherSide.CWPolyEdge, false, out var weldPolyEdge, out var loopWeldEdgeOccurs, 
                                                                out var newFace);
                }
            }
        }

        /// <summary>
        /// Removes interior vertices of valence 4 whose four neighbors all have valence above 4.
        /// The four spokes are removed so their faces merge, and one diagonal is added across the
        /// result. The choice compares valence1 + valence4 with valence2 + valence6 and, on a tie,
        /// the distances between those neighbor pairs. Example: neighbor valences of 6, 5, 6 and 5
        /// in spoke order give 12 against 10, so rotate becomes false.
        /// </summary>
        internal static void FixValence4VerticesOnTriangleMesh(IwPolyBrep poly)
        {
            var polyVertices = poly.GetPolyVertices();

            var interiorVertices = new IwTArray<IwPolyVertex>();
            foreach (var vert1 in polyVertices)
            {
                // Lamina vertices lie on a boundary, so only interior ones are collected.
                if (!vert1.IsLaminaVertex() && vert1.ComputeValence() == 4)
                {
                    interiorVertices.Add(vert1);
                }
            }

            var edges = new IwTArray<IwPolyEdge>();

            // Valence is checked again because edits at earlier vertices change their neighbors.
            foreach (var polyVertex in interiorVertices)
            {
                if (polyVertex.ComputeValence() != 4)
                {
                    continue;
                }

                // Walks around the vertex: the radial of an edge's CWPolyEdge is the next spoke.
                // So edge1, edge2, edge4 and edge6 are the four spokes, and edge0, edge3, edge5
                // and edge7 are the edges that follow them in their faces.
                var edge1 = polyVertex.FirstPolyEdge;
                var edge0 = edge1.CCWPolyEdge;
                var edge2 = edge1.CWPolyEdge.Radial; var p2 = edge2.EndVertex;
                var edge3 = edge2.CCWPolyEdge;
                var edge4 = edge2.CWPolyEdge.Radial; var p4 = edge4.EndVertex;
                var edge5 = edge4.CCWPolyEdge;
                var edge6 = edge4.CWPolyEdge.Radial; var p6 = edge6.EndVertex;
                var edge7 = edge6.CCWPolyEdge;

                var valence1 = edge1.EndVertex.ComputeValence();
                var valence2 = p2.ComputeValence();
                var valence4 = p4.ComputeValence();
                var valence6 = p6.ComputeValence();

                if (valence1 > 4 && valence2 > 4 && valence4 > 4 && valence6 > 4 &&
                    edge1 != edge2 && edge1 != edge4 && edge1 != edge6)
                {
                    if (edge1 == edge2 || edge1 == edge4 || edge1 == edge6 || 
                        edge2 == edge4 || edge2 == edge6 || 
                        edge4 == edge6)
                    {
                        IwAssert.Fails("FixValence4VerticesOnTriangleMesh");
                    }
                    var rotate = true;
                    if (valence1 + valence4 == valence2 + valence6)
                    {
                        var distance1 = (edge1.EndPoint.DistanceBetween(edge4.EndPoint));
                        var distance2 = (p2.Point.DistanceBetween(p6.Point));
                        if (distance2 < distance1)
                        {
                            rotate = false;
                        }
                    }
                    if (valence1 + valence4 > valence2 + valence6)
                    {
                        rotate = false;
                    }
                    // Removing one spoke may dispose a later one, so each of the others is checked
                    // before removal.
                    poly.RemoveEdgeBetweenCoplanarFaces(edge1, true, null);
                    if (!edge2.IsDisposed)
                    {
                        poly.RemoveEdgeBetweenCoplanarFaces(edge2, true, null);
                    }
                    if (!edge4.IsDisposed)
                    {
                        poly.RemoveEdgeBetweenCoplanarFaces(edge4, true, null);
                    }
                    if (!edge6.IsDisposed)
                    {
                        poly.RemoveEdgeBetweenCoplanarFaces(edge6, true, null);
                    }
                    if (rotate)
                    {
                        edge0.PolyFace.MakeManifoldEdgeAdvanced(poly, edge0, edge5, false, false, true,
                                 out var newEdge, out var newLoop, out var newFace);
                    }
                    else
                    {
                        edge3.PolyFace.MakeManifoldEdgeAdvanced(poly, edge3, edge7, false, false, true,
                                 out var newEdge, out var newLoop, out var newFace);
                    }
                }
            }
        }

        /// <summary>
        /// Lowers high valences by edge flips for up to five passes, repeating while any flip was
        /// made. A parallel scan gathers non-lamina vertices of valence above 6. Each one, checked
        /// again, has a spoke flipped when both neighbors flanking that spoke have valence below
        /// the vertex's valence minus one. Example: at valence 8, a spoke whose flanking neighbors
        /// have valences 5 and 6 qualifies, since both are below 7.
        /// </summary>
        internal static void FixValence7AndUpVerticesOnTriangleMesh(IwPolyBrep poly)
        {
            var allGood = false;
            var safety = 0;
            while (!allGood)
            {
                safety++;
                if (safety > 5)
                {
                    break;
                }
                allGood = true;
                var verts = poly.GetPolyVertices();
                var coreCount = Environment.ProcessorCount;
                var totalPolyVerticesToCheck = verts.Size;
                var chunkSize = totalPolyVerticesToCheck / coreCount;
                var range = Partitioner.Create(0, totalPolyVerticesToCheck, Math.Max(1, chunkSize));
                var highValence = new IwTArray<IwPolyVertex>();

                Parallel.ForEach(range, (range, loopState) => {
                    // Each range collects into its own list and takes the lock only once to
                    // append.
                    var localHighValence = new IwTArray<IwPolyVertex>();
                    var start = range.Item1;
                    var end = range.Item2;
                    var badOnes = new IwSolutionArray(5);
                    for (var vertIndex = start; vertIndex < end; vertIndex++)
                    {
                        var vert = verts[vertIndex];
                        if (!vert.IsLaminaVertex() && vert.ComputeValence() > 6)
                        {
                            localHighValence.Add(vert);
                        }
                    }
                    lock (highValence)
                    {
                        highValence.Append(localHighValence);
                    }
                });

                var badValences = new IwTArray<int>();
                var polyEdges = new IwTArray<IwPolyEdge>();

                foreach (var vert in highValence)
                {
                    var valence = vert.ComputeValence();
                    if (valence > 6)
                    {
                        vert.GetStartingPolyEdgesCCW(polyEdges);
                        // Appends the first two spokes again so the windows wrap around: for
                        // spokes 0 to n-1, the last windows are (n-2, n-1, 0) and (n-1, 0, 1).
                        polyEdges.Add(polyEdges.FirstElement);
                        polyEdges.Add(polyEdges[1]);
                        badValences.SetSize(polyEdges.Size);
                        for (int i = 0; i < polyEdges.Size; i++)
                        {
                            badValences[i] = polyEdges[i].EndVertex.ComputeValence();
                        }
                        IwPolyEdge pe2 = null;
                        for (int i = 2; i < badValences.Size; i++)
                        {
                            var v1 = badValences[i - 2];
                            var v2 = badValences[i];
                            if (v1 < valence - 1 && v2 < valence - 1)
                            {
                                // The last qualifying spoke found is the one flipped, so at most
                                // one flip is made per vertex per pass.
                                pe2 = polyEdges[i - 1];
                            }
                        }
                        if (pe2 != null && !pe2.IsDisposed)
                        {
                            var preRotatePe21 = pe2.CCWPolyEdge;
                            var preRotatePe22 = pe2.CWPolyEdge;
                            // The flanking edges are saved before removal. Removing the spoke
                            // lowers the vertex's valence by one, and the new edge is then made
                            // across the merged face.
                            poly.RemoveEdgeBetweenCoplanarFaces(pe2, true, null);
                            if (preRotatePe21.IsDisposed || preRotatePe22.IsDisposed)
                            {
                                IwAssert.Fails("FixValence7AndUpVerticesOnTriangleMesh");
                            }
                            else
                            {
                                var ideg3 = preRotatePe22.CCWPolyEdge;
                                preRotatePe21.PolyFace.MakeManifoldEdgeAdvanced(poly, preRotatePe21.CWPolyEdge, preRotatePe22, false, false, true,
                                                                                 out var edgeAddedOrRotated, out var edgeChainAddedOrRotated, out var rotationFaceCreated);
                                // A flip forces another pass.
                                allGood = false;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Type 1 also draws each normal, at a tenth of its length, from its point.
        /// </summary>
        internal void Draw(int type = 0)
        {
            this.DrawAdjacency();
            if (type == 1 && Normals != null)
            {
                for (int i = 0; i < Normals.Size; i++)
                {
                    var vect = Normals[i];
                    vect /= 10;
                    vect.Draw(Points[i]);
                }
            }
        }

        /// <summary>
        /// Draws the adjacency, then every normal scaled by scale. Normals must be set.
        /// </summary>
        internal void DrawNormals(double scale)
        {
            this.DrawAdjacency();
            for (int i = 0; i < Normals.Size; i++)
            {
                var vect = Normals[i];
                vect *= scale;
                vect.Draw(Points[i]);
            }
            Gfx.Show(false);
        }

        internal void DrawAdjacency()
        {
            IwPointCloud.DrawAdjacency(AdjacencyGraph, Points);
            Gfx.Show(false);
        }

        /// <summary>
        /// Only when disposing, releases the point, adjacency, weight and normal-list arrays,
        /// including the inner lists of the two nested arrays. IsDisposed makes a second call do
        /// nothing.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    if (Points != null)
                    {
                        Points.Dispose();
                        Points = null;
                    }
                    if (AdjacencyGraph != null)
                    {
                        AdjacencyGraph.DisposeContents();
                        AdjacencyGraph.Dispose();
                        AdjacencyGraph = null;
                    }
                    if (PointWeights != null)
                    {
                        PointWeights.Dispose();
                        PointWeights = null;
                    }
                    if (NormalVectorsAtPoints != null)
                    {
                        NormalVectorsAtPoints.DisposeContents();
                        NormalVectorsAtPoints.Dispose();
                        NormalVectorsAtPoints = null;
                    }
                }

                IsDisposed = true;
            }
        }
    }
}
