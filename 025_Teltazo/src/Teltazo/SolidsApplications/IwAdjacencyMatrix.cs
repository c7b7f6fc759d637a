/*
 * Turns a point cloud with per-point neighbour index lists into a triangle poly-brep. Normals come
 * either from per-point normal lists averaged by ComputeAverageNormals, or from
 * ComputeNormalsFromAdjacency, which spreads one orientation outward breadth-first from the
 * highest unvisited point. BuildTrianglePolyBrepFromGraph runs the main pipeline. It turns
 * adjacencies into pairs of radial wire half-edges, prunes wires that span gaps or cross each
 * other, and closes faces as strict triangles, then quads, then loose triangles. It then repairs
 * non-manifold vertices and fills or subdivides lamina holes. VoronoiTessellation separately thins
 * each neighbour list in parallel, and the static helpers reshape skinny triangles and extreme
 * valences on an existing poly-brep.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Mesh;
using System.Collections.Concurrent;

namespace Teltazo.SolidsApplications
{
    /// <summary>
    /// Holds a point cloud, its neighbour lists and the optional weights, normals and crease
    /// indices that the surface building reads. Dispose releases the points, neighbour lists,
    /// weights and per-point normal lists it was given, so arrays passed to a constructor belong to
    /// this object afterwards; Normals and CreaseVertices are not disposed here.
    /// </summary>
    class IwAdjacencyMatrix : IwAObject
    {
        #region Member Data
        // m_points: a list of points for the point cloud
        IwTArray<IwVector3d> m_points;
        
        // m_adjacencyArray: array of IwTArrays of the indexes of the points m_points adjacent to the point whose index corresponds
        // to the element's index into the m_adjacencyArray.
        IwTArray<IwTArray<int>> m_adjacencyArray;
        /// <summary>
        /// Optional per-point weight with the same length as m_points when present;
        /// BuildWirePolyBrepFromAdjacencyMatrix reads a weight above 999 as marking that point's
        /// vertex as a lamina vertex.
        /// </summary>
        IwTArray<double> m_pointWeights;

        // m_normalVectors: normals at points corresponding to m_points in index and number of elements in m_adjacencyArray
        IwTArray<IwVector3d> m_normalVectors;

        // m_normalVectorsAtPoints: contains normal vectors at the points, might not be the same size as the number of points
        IwTArray<IwTArray<IwVector3d>> m_normalVectorsAtPoints;

        // m_averageNormalVectorAtPoints: contains normal vectors at the points averged across all normals to crease points.
        IwTArray<IwVector3d> m_averageNormalVectorAtPoints;

        // m_creaseVertices: if input, contains an array of indics into m_points of all the indices of the crease vertices points, otherwise it is null
        IwTArray<int> m_creaseVertices;
        #endregion

        #region Member Properties
        /// <summary>
        /// The properties hand out the backing arrays themselves; a setter only swaps the
        /// reference, without disposing the old array or checking that its size still matches
        /// Points.
        /// </summary>
        internal IwTArray<IwVector3d> Points { get { return m_points; } set { m_points = value; } }
        /// <summary>
        /// Normals is overwritten by ComputeNormalsFromAdjacency and by
        /// BuildTrianglePolyBrepFromGraph, and is read by point index in MakeQuads, TessellateRange
        /// and the drawing helpers, so it must hold one entry per point before those run.
        /// </summary>
        internal IwTArray<IwVector3d> Normals { get { return m_normalVectors; } set { m_normalVectors = value; } }
        /// <summary>
        /// Entries of this graph may become null after VoronoiTessellation when a point's normals
        /// cancel out; ComputeAverageAdjacencyLength, BuildWirePolyBrepFromAdjacencyMatrix and
        /// ToString skip null entries.
        /// </summary>
        internal IwTArray<IwTArray<int>> AdjacencyGraph { get { return m_adjacencyArray; } set { m_adjacencyArray = value; } }
        internal IwTArray<double> PointWeights { get { return m_pointWeights; } set { m_pointWeights = value; } }
        internal IwTArray<IwTArray<IwVector3d>> NormalVectorsAtPoints { get { return m_normalVectorsAtPoints; } set { m_normalVectorsAtPoints = value; } }
        internal IwTArray<IwVector3d> AverageNormalVectorAtPoints { get { return m_averageNormalVectorAtPoints; } set { m_averageNormalVectorAtPoints = value; } }
        internal IwTArray<int> CreaseVertices { get { return m_creaseVertices; } set { m_creaseVertices = value; } }
        #endregion

        #region Constructors
        /// <summary>
        /// Variant for points that carry a list of normals each; Normals stays null until
        /// ComputeAverageNormals fills it, which BuildTrianglePolyBrepFromGraph does first.
        /// </summary>
        internal IwAdjacencyMatrix(IwTArray<IwVector3d> points, IwTArray<IwTArray<int>> adjacencyGraph, IwTArray<double> optPointWeights,
            IwTArray<IwTArray<IwVector3d>> optNormalVectorsAtPoints)
        {
            // Every array indexed by point must line up one-to-one with the points, since later
            // loops index them all with the same i.
            IwAssert.IsTrue(points.Size == adjacencyGraph.Size);
            if (optPointWeights != null)
                IwAssert.IsTrue(points.Size == optPointWeights.Size);
            if (optNormalVectorsAtPoints != null)
                IwAssert.IsTrue(points.Size == optNormalVectorsAtPoints.Size);
            m_points = points;
            m_adjacencyArray = adjacencyGraph;
            m_pointWeights = optPointWeights;
            m_normalVectorsAtPoints = optNormalVectorsAtPoints;
        }

        /// <summary>
        /// Variant with one normal per point plus optional crease indices; the per-point normal
        /// lists stay null here, and each crease index must be a valid point index because
        /// BuildWirePolyBrepFromAdjacencyMatrix uses it to index a point-sized array.
        /// </summary>
        internal IwAdjacencyMatrix(IwTArray<IwVector3d> points, IwTArray<IwTArray<int>> adjacencyGraph, IwTArray<IwVector3d> normalVectors,
            IwTArray<int> creaseVertices)
        {
            IwAssert.IsTrue(points.Size == adjacencyGraph.Size);
            if (normalVectors != null)
                IwAssert.IsTrue(points.Size == normalVectors.Size);
            m_points = points;
            m_adjacencyArray = adjacencyGraph;
            m_normalVectors = normalVectors;
            m_creaseVertices = creaseVertices;
        }

        /// <summary>
        /// Variant that derives normals from geometry alone; ComputeNormalsFromAdjacency walks
        /// every neighbour list, so none of them may be null here.
        /// </summary>
        internal IwAdjacencyMatrix(IwTArray<IwVector3d> points, IwTArray<IwTArray<int>> adjacencyGraph)
        {
            IwAssert.IsTrue(points.Size == adjacencyGraph.Size);
            Points = points;
            AdjacencyGraph = adjacencyGraph;
            ComputeNormalsFromAdjacency();
        }

        #endregion

        #region Methods
        /// <summary>
        /// Averages the lengths of the undirected edges, counting each pair once through the
        /// adjPtIndex &gt; i test. With lists 0:{1,2}, 1:{0}, 2:{0}, only edges 0-1 and 0-2 are
        /// measured and their sum is divided by 2. An entry that appears only in the list of the
        /// larger index is never measured.
        /// </summary>
        internal double ComputeAverageAdjacencyLength()
        {
            double sumLength = 0.0;
            int numLengthCalc = 0;
            for (int i = 0; i < m_adjacencyArray.Size; i++)
            {
                IwVector3d pt = m_points[i];
                IwTArray<int> arrayOfAdjacentPointIndices = m_adjacencyArray[i];
                if (arrayOfAdjacentPointIndices == null)
                    continue;
                for (int j = 0; j < arrayOfAdjacentPointIndices.Size; j++)
                {
                    int adjPtIndex = arrayOfAdjacentPointIndices[j];
                    if (adjPtIndex > i) // then that adjacency edge has not be calculated so calculate it
                    {
                        IwVector3d adjPt = m_points[adjPtIndex];
                        double distance = pt.DistanceBetween(adjPt);
                        sumLength += distance;
                        numLengthCalc++;
                    }
                }
            }
            // When no pair passes the test, for example with all lists null or empty,
            // numLengthCalc stays 0 and the double division gives NaN rather than throwing.
            double averageLength = sumLength / numLengthCalc;
            return averageLength;
        }

        /// <summary>
        /// Gives every point a normal with a consistent orientation. Each outer pass seeds the
        /// highest-z point not yet visited, forces its normal to have non-negative z, and floods
        /// that connected component level by level. Each newly reached point gets its normal from
        /// ComputeNormalFromAdjacenctPoints, which flips to agree with already computed neighbour
        /// normals, so the seed's orientation carries across the component. The outer loop ends
        /// once every point has been visited, giving one seed per connected component.
        /// </summary>
        internal void ComputeNormalsFromAdjacency()
        {
            m_normalVectors = new IwTArray<IwVector3d>();
            // Entries left unset must read as zero vectors, because the flood treats a near-zero
            // normal as not yet computed.
            m_normalVectors.SetSize(m_points.Size);
            IwTArray<bool> usedPoints = new IwTArray<bool>();
            usedPoints.SetSize(m_points.Size);
            IwTArray<int> adjacencyList = new IwTArray<int>();
            IwTArray<int> nextAdjacencyList = new IwTArray<int>();
            while (true)
            {
                int nextIndex = -1;
                // Very low starting value so that the z of any point beats it on the first
                // comparison.
                double highestZ = -1.7976931348623158E+307;
                for (int i = 0; i < m_points.Size; i++)
                {
                    if (!usedPoints[i])
                    {
                        IwVector3d pt = m_points[i];
                        if (pt.z > highestZ)
                        {
                            highestZ = pt.z;
                            nextIndex = i;
                        }
                    }
                }
                // No unvisited point is left, so every component has been processed.
                if (nextIndex == -1)
                    break; // all done
                adjacencyList.ReSet();
                adjacencyList.Add(nextIndex);
                IwVector3d normalAtPoint = ComputeNormalFromAdjacenctPoints(nextIndex);
                // Only the seed is forced to face +z; the rest of its component inherits the
                // orientation through neighbour averaging.
                if (normalAtPoint.z < 0.0)
                    normalAtPoint = -normalAtPoint;
                
                m_normalVectors[nextIndex] = normalAtPoint;
                // The seed is marked before the flood so that its neighbours cannot queue it
                // again.
                usedPoints[nextIndex] = true;
                while (adjacencyList.Size > 0)
                {
                    nextAdjacencyList.ReSet();
                    int sizeOfList = adjacencyList.Size;
                    // Chunk size is the level size divided by the processor count, at least 1; for
                    // example a level of 10 points on 4 cores gives ranges of 2.
                    int nThreads = Environment.ProcessorCount;
                    Parallel.ForEach(Partitioner.Create(0, sizeOfList, Math.Max(sizeOfList / nThreads, 1)), range =>
                    {
                        for (int j = range.Item1; j < range.Item2; j++)
                        {
                            int adjPtIndex = adjacencyList[j];
                            // The seed already holds its normal and is skipped. Other points are
                            // computed while sibling threads may still be writing their own, so a
                            // result can depend on which neighbours in the same level finished
                            // first.
                            if (m_normalVectors[adjPtIndex].LengthSquared() < 1.0E-24)
                            {
                                m_normalVectors[adjPtIndex] = ComputeNormalFromAdjacenctPoints(adjPtIndex);
                            }
                            // The lock guards both usedPoints and nextAdjacencyList, so a point
                            // reached from two threads is marked and queued exactly once.
                            lock(nextAdjacencyList)
                            {
                                foreach (int nextAdjPtIndex in m_adjacencyArray[adjPtIndex])
                                {
                                    if (!usedPoints[nextAdjPtIndex])
                                    {
                                        usedPoints[nextAdjPtIndex] = true;
                                        nextAdjacencyList.Add(nextAdjPtIndex);
                                    }
                                }
                            }
                        }
                    }
                    );
                    // The gathered next level becomes the current one; the component is done when
                    // a level discovers no new points.
                    adjacencyList.ReSet();
                    adjacencyList.Append(nextAdjacencyList);
                }
            }
        }

        /// This function uses the adjacency graph for a point in the m_points array, calculates the normal 
        /// from all the normals createded from the adjacent points.  It computes cross products between every
        /// two permutations of two points and flips cross products to match that all are consitent with 
        /// the first one, then orients the result like the average of the known adjacent normals.
        ///  
        /// @return the normal at the point
        /// 
        internal IwVector3d ComputeNormalFromAdjacenctPoints(int pointIndex)
        {
            IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
            IwVector3d pt = m_points[pointIndex];
            IwVector3d averagedNormal = IwVector3d.Zero;      
            IwVector3d[] data = m_normalVectors.DataArray;
            // The set drops the point itself and repeated indices, so each distinct neighbour
            // contributes once to both the fan and the average.
            HashSet<int> usedSet = new HashSet<int>();
            usedSet.Add(pointIndex);
            foreach (int adjacentPt in m_adjacencyArray[pointIndex])
            {
                if (!usedSet.Contains(adjacentPt))
                {
                    usedSet.Add(adjacentPt);
                    points.Add(m_points[adjacentPt]);
                    // Neighbours whose normal is still near zero have not been computed yet and
                    // are left out of the orientation average.
                    IwVector3d normalAtPoint = data[adjacentPt];
                    if (normalAtPoint.LengthSquared() > 1.0E-24)
                        averagedNormal += normalAtPoint;
                }
            }
            // With fewer than two distinct neighbours no cross product can be formed, so +Z is
            // returned unoriented; the caller's seed flip only corrects this for the seed.
            if (points.Size <= 1)
                return new IwVector3d(0.0, 0.0, 1.0);
            IwVector3d normal = IwVector3d.Zero;
            // Every unordered pair of neighbour offsets is crossed: with neighbours a, b and c the
            // pairs are (a,b), (a,c) and (b,c), so n neighbours give n(n-1)/2 products.
            for (int j = 0; j < points.Size; j++)
            {
                IwVector3d pt2 = points[j] - pt;
                for (int k = j + 1; k < points.Size; k++)
                {
                    IwVector3d pt3 = points[k] - pt;
                    // The first pair that is not collinear sets the reference direction; collinear
                    // pairs give a zero product and leave the reference unset until a usable pair
                    // appears.
                    if (normal.LengthSquared() < 1.0E-24)
                    {
                        normal = pt2 * pt3;
                        normal.UnitizeIfNonZero();
                        continue;
                    }
                    IwVector3d crossPt = pt2 * pt3;
                    crossPt.UnitizeIfNonZero();
                    // Each later unit product is flipped into the hemisphere of the running sum,
                    // so pairs taken in opposite winding reinforce the sum instead of cancelling
                    // it.
                    if (crossPt.Dot(normal) < 0.0)
                        crossPt = -crossPt;
                    normal += crossPt;
                }
            }
            // The sum stays zero only when every neighbour lies on one line through the point.
            if (normal.LengthSquared() < 1.0E-24) // should never happen
            {
                IwAssert.Fails();
            }
            IwVector3d flippedNormal = normal;
            // The orientation is taken from the neighbours whose normals are already known; when
            // none are known the fan's own winding decides the sign.
            if (averagedNormal.Length() > 1.0E-12 && flippedNormal.Dot(averagedNormal) < 0.0)
                flippedNormal = -flippedNormal;
            flippedNormal.Unitize();
            return flippedNormal;
        }

        /// This function returns a short summary of the contents of the adjacency matrix, intended
        /// mainly for a quick overview.
        /// 
        public override string ToString()
        {
            // #Points and #Adj are both array sizes, equal by the constructor check; #Total Adj
            // sums list lengths, so a link stored in both lists counts twice. Lists {1}, {0,2},
            // {1} give "#Points: 3, #Adj: 3, #Total Adj: 4".
            StringBuilder sb = new StringBuilder();
            int numAdj = 0;
            foreach (IwTArray<int> i in m_adjacencyArray)
            {
                if (i != null)
                    numAdj += i.Size;
            }
            sb.AppendFormat("Adj Matrix - #Points: {0}, #Adj: {1}, #Total Adj: {2}", Points.Size, AdjacencyGraph.Size, numAdj);
            return sb.ToString();
        }


        /// <summary>
        /// Creates one poly-vertex per point through the index map vertexMapping, records its
        /// normal and its crease or lamina status in the out collections, then turns each adjacency
        /// into two half-edges, one starting at each end, linked as radials and kept on the
        /// wire-edge list. Vertices that end up with no edge are deleted from the poly-brep, but
        /// their entries stay in the out collections. Normals must be set with one entry per point
        /// before this runs.
        /// </summary>
        internal IwPolyBrep BuildWirePolyBrepFromAdjacencyMatrix(IwExtent3d bbox, out Dictionary<IwPolyVertex, IwVector3d> vertexNormals,
            out HashSet<IwPolyVertex> creaseVertHash, out HashSet<IwPolyVertex> laminaVertexHash)
        {
            vertexNormals = new Dictionary<IwPolyVertex, IwVector3d>();
            creaseVertHash = new HashSet<IwPolyVertex>();
            laminaVertexHash = new HashSet<IwPolyVertex>();
            // Tolerance scales with the cloud size: a bounding-box diagonal of 100 gives 1e-5.
            double tolerance = bbox.DiagonalVector.Length() * 0.0000001;
            IwPolyBrep poly = new IwPolyBrep(tolerance);
            int nPoints = m_points.Size;
            IwTArray<bool> isCreaseVertex = new IwTArray<bool>();
            isCreaseVertex.SetSize(nPoints);
            if (m_creaseVertices != null)
            {
                foreach (int i in m_creaseVertices)
                    isCreaseVertex[i] = true;
            }
            IwTArray<IwPolyVertex> vertexMapping = new IwTArray<IwPolyVertex>();
            vertexMapping.SetSize(nPoints);
            for (int i = 0; i < nPoints; i++)
            {
                IwPolyVertex vert = new IwPolyVertex(m_points[i], tolerance);
                // A weight above 999 marks the vertex as lamina; with no weights no vertex is
                // marked.
                if (m_pointWeights != null && m_pointWeights[i] > 999.0)
                    laminaVertexHash.Add(vert);
                vertexMapping[i] = vert;
                poly.VertexListHead.PostInsert(vert);
                // Normals are keyed by vertex object, so later steps can look them up after vertex
                // deletions have shifted list positions.
                vertexNormals.Add(vert, m_normalVectors[i]);
                if (isCreaseVertex[i])
                    creaseVertHash.Add(vert);
            }
            IwTArray<IwTArray<IwPolyEdge>> edgeList = new IwTArray<IwTArray<IwPolyEdge>>();
            edgeList.SetSize(m_adjacencyArray.Size);
            for (int i = 0; i < m_adjacencyArray.Size; i++) {
                IwTArray<int> adjPointIndices = m_adjacencyArray[i];
                if (adjPointIndices != null)
                {
                    int nAdjacent = adjPointIndices.Size;
                    IwPolyVertex sPolyVertex = vertexMapping[i];
                    for (int j = 0; j < nAdjacent; j++)
                    {
                        int adjPointIndex = adjPointIndices[j];
                        IwPolyVertex ePolyVertex = vertexMapping[adjPointIndex];
                        if (ePolyVertex != null)
                        {
                            IwPolyEdge existingRadial;
                            // A pair is always created from the lower index, and from the higher
                            // index only when no half-edge from it to the lower point exists yet.
                            // If 0 lists 5 and 5 lists 0, the pair is made at i = 0, and at i = 5
                            // FindEdgeBetween finds the radial added then, so no second pair is
                            // made. A link listed only by the higher index still gets its pair.
                            if (i <= adjPointIndex || !FindEdgeBetween(poly, sPolyVertex, ePolyVertex, out existingRadial))
                            {
                                IwPolyEdge edge = new IwPolyEdge(tolerance);
                                // The edge first becomes a radial ring of one, into which its
                                // partner is added below, so the two half-edges end up as each
                                // other's Radial.
                                edge.AddRadial(edge);
                                edge.NextListNode = null;
                                edge.PreviousListNode = null;
                                // Each half-edge is attached to the vertex it starts from: the
                                // edge to the source point and the radial to the neighbour.
                                sPolyVertex.AddPolyEdge(edge);
                                poly.WireEdgesListHead.PostInsert(edge);
                                IwPolyEdge radial = new IwPolyEdge(tolerance);
                                edge.AddRadial(radial);
                                radial.NextListNode = null;
                                radial.PreviousListNode = null;
                                ePolyVertex.AddPolyEdge(radial);
                                poly.WireEdgesListHead.PostInsert(radial);
                            }
                        }
                    }
                }
            }
            // Points whose neighbour list was null, or whose every link was skipped, have no edges
            // and are removed here.
            IwTArray<IwPolyEdge> temporaryPolyEdgeArray = IwPolyEdge.CreateArray(); // used to store temporary polyedges
            foreach (IwPolyVertex poly_vertex in poly.GetPolyVertices())
            {
                poly_vertex.GetPolyEdges(temporaryPolyEdgeArray);
                if (temporaryPolyEdgeArray.Size == 0)
                    poly.DeleteStandalonePolyVertex(poly_vertex);
            }
            return poly;
        }

        /// <summary>
        /// Sums each point's normal list and unitizes the result, optionally reversed. Normals
        /// (1,0,0) and (0,1,0) give about (0.707,0.707,0), while a null or empty list or normals
        /// that cancel give a zero vector. The result has one entry per point because the
        /// constructor keeps the list count equal to the point count.
        /// </summary>
        internal IwTArray<IwVector3d> ComputeAverageNormals(bool reverseOrientation)
        {
            int numPoints = m_points.Size;
            IwTArray<IwVector3d> normals = new IwTArray<IwVector3d>();
            normals.SetSize(m_points.Size);
            for (int i = 0; i < m_normalVectorsAtPoints.Size; i++)
            {
                IwTArray<IwVector3d> normalsAtPoint = m_normalVectorsAtPoints[i];
                if (normalsAtPoint == null)
                {
                    normals[i] = IwVector3d.Zero;
                    continue;
                }
                IwVector3d averageNormal = IwVector3d.Zero;
                for (int j = 0; j < normalsAtPoint.Size; j++)
                {
                    averageNormal += normalsAtPoint[j];
                }
                averageNormal.UnitizeIfNonZero();
                if (reverseOrientation)
                    averageNormal = -averageNormal;
                // A cancelled sum stays near zero after UnitizeIfNonZero and is stored as an exact
                // zero, which later steps read as no normal: RemoveInsideCrossingWires skips such
                // wires and TessellateRange rejects such neighbours.
                if (averageNormal.LengthSquared() < 1.0E-24)
                    averageNormal = IwVector3d.Zero;
                normals[i] = averageNormal;
            }
            return normals;

        }

        /// <summary>
        /// For each outgoing half-edge without a face, picks the other outgoing edge reached by the
        /// smallest counterclockwise turn about the vertex normal. If that angle lies strictly
        /// inside the allowed range, it looks for a free half-edge closing the gap between their
        /// far ends and makes a triangle v to a, a to b, b to v. BuildTrianglePolyBrepFromGraph
        /// calls it first with 20 to 135 degrees and, after quads, again with 2 to 176 degrees to
        /// fill what is left.
        /// </summary>
        internal void MakeTriangles(IwPolyBrep poly, IwPolyShell shell, double minAngleAllowed, double maxAngleAllowed, Dictionary<IwPolyVertex, IwVector3d> vertexNormals)
        {
            IwTArray<IwPolyEdge> polyEdgesAtStart = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> polyEdgesAtEnd = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyVertex> polyVertices = poly.GetPolyVertices();
            int numVert = polyVertices.Size;
            for (int i = 0; i < numVert; i++)
            {
                IwPolyVertex vertex = polyVertices[i];
                if (vertex == null)
                    continue;
                // The normal is looked up by vertex in the map filled by
                // BuildWirePolyBrepFromAdjacencyMatrix, since vertices without edges are deleted
                // there, which can shift later indices.
                IwVector3d normal = vertexNormals[vertex];
                // The edge list is refilled for each vertex, so the array is reused across the
                // loop.
                vertex.GetStartingPolyEdges(polyEdgesAtStart);
                for (int j = 0; j < polyEdgesAtStart.Size;j++)
                {
                    IwPolyEdge edge = polyEdgesAtStart[j];
                    if (edge.PolyFace != null) // if tri alreday made with this edge
                        continue;
                    IwVector3d cwVect = edge.CCWVector;
                    double minAngle = 1.7976931348623158E+307;
                    IwPolyEdge saveEdge = null;
                    for (int k = 0; k < polyEdgesAtStart.Size; k++)
                    {
                        if (k == j)
                            continue;
                        IwPolyEdge edge2 = polyEdgesAtStart[k];
                        IwPolyEdge radial2 = edge2.Radial;
                        // The candidate's radial is the third side running back into this vertex,
                        // so it must still be free of a face.
                        if (radial2.PolyFace != null)
                            continue;
                        IwVector3d cwVect2 = edge2.CCWVector;
                        // Taking the smallest counterclockwise angle selects the next neighbour
                        // going round the vertex, so the triangle fills the wedge between two
                        // consecutive spokes.
                        double dotCrossCW = normal.CCWPositiveAngleBetweenInDegrees(cwVect, cwVect2);  
                        if (dotCrossCW < minAngle)
                        {
                            minAngle = dotCrossCW;
                            saveEdge = radial2;
                        }
                    }
                    // With the 20 to 135 range, a wedge of 60 degrees is filled, while 10 degrees
                    // (too thin) and 150 degrees (too open) are left for later passes.
                    if (minAngle < maxAngleAllowed && minAngle > minAngleAllowed)
                    {
                        edge.EndVertex.GetPolyEdges(polyEdgesAtEnd);
                        foreach (IwPolyEdge edgeAtEnd in polyEdgesAtEnd)
                        {
                            // The closing side must run from the first edge's far end to the
                            // candidate's start vertex and still be free; without such a wire no
                            // face is made.
                            if (edgeAtEnd.PolyFace == null && edgeAtEnd.EndVertex == saveEdge.StartVertex)
                            {
                                MakePolyFaceFromEdges(poly, shell, edge, edgeAtEnd, saveEdge);
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Works only at lamina vertices, on the edge left open by earlier triangles, and looks for
        /// a four-sided chain v to a, a to c, c to b, b to v. The corner at v uses the same
        /// smallest-turn search as MakeTriangles. A quad is built only when the corners at v and a
        /// each fall in the allowed range and add up to between 150 and 210 degrees. Each accepted
        /// quad is split again by TriangulateNonPlanar.
        /// </summary>
        internal void MakeQuads(IwPolyBrep poly, IwPolyShell shell, double minAngleAllowed, double maxAngleAllowed, Dictionary<IwPolyVertex, IwVector3d> vertexNormals)
        {
            IwTArray<IwPolyEdge> polyEdgesAtStart = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> polyEdgesAtEnd = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyFace> manmade = new IwTArray<IwPolyFace>();
            IwTArray<IwPolyEdge> rejectedEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyVertex> polyVertices = poly.GetPolyVertices();
            int numVert = polyVertices.Size;
            int count = 0;
            for (int i = 0; i < numVert; i++)
            {
                IwPolyVertex vertex = polyVertices[i];
                if (vertex == null || !vertex.IsLaminaVertex())
                    continue;
                IwVector3d normal = Normals[i];
                vertex.GetStartingPolyEdges(polyEdgesAtStart);
                for (int j = 0; j < polyEdgesAtStart.Size; j++)
                {
                    IwPolyEdge edge = polyEdgesAtStart[j];
                    if (edge.PolyFace != null) // if tri alreday made with this edge
                        continue;
                    IwVector3d cwVect = edge.CCWVector;
                    double minAngle = 1.7976931348623158E+307;
                    IwPolyEdge saveEdge = null;
                    for (int k = 0; k < polyEdgesAtStart.Size; k++)
                    {
                        if (k == j)
                            continue;
                        IwPolyEdge edge2 = polyEdgesAtStart[k];
                        IwPolyEdge radial2 = edge2.Radial;
                        // Manifold or face-bearing radials already have their sides used up and
                        // cannot form the quad's last side.
                        if (radial2.IsManifold() || radial2.PolyFace != null)
                            continue;
                        IwVector3d cwVect2 = edge2.CCWVector;
                        // A zero-length edge has no direction, so no angle can be measured against
                        // it.
                        if (cwVect2.LengthSquared() < 1.0E-24)
                            continue;
                        double dotCrossCW = normal.CCWPositiveAngleBetweenInDegrees(cwVect, cwVect2);
                        if (dotCrossCW < minAngle)
                        {
                            minAngle = dotCrossCW;
                            saveEdge = radial2;
                        }
                    }
                    if (minAngle < maxAngleAllowed && minAngle > minAngleAllowed)
                    {
                        edge.EndVertex.GetPolyEdges(polyEdgesAtEnd);
                        // rejectedEdges is reused here to hold the edges at b, searched below for
                        // the wire that closes the quad from c.
                        saveEdge.StartVertex.GetPolyEdges(rejectedEdges);
                        IwVector3d crossVector1 = edge.CWVector;
                        foreach (IwPolyEdge edgeAtEnd in polyEdgesAtEnd)
                        {
                            if (edgeAtEnd.PolyFace == null && !edgeAtEnd.IsManifold())
                            {
                                IwVector3d cwVect2 = edgeAtEnd.CCWVector;                                
                                IwVector3d normal2 = vertexNormals[edge.EndVertex];
                                // The corner at a is measured about a's own normal, looked up by
                                // vertex, between its outgoing edge and the first edge's
                                // direction.
                                double dotCrossCW2 = normal2.CCWPositiveAngleBetweenInDegrees(cwVect2, crossVector1);
                                if (dotCrossCW2 > maxAngleAllowed || dotCrossCW2 < minAngleAllowed)
                                    continue;
                                IwPolyEdge edgeAtEnd2 = null;
                                foreach (IwPolyEdge edge2 in rejectedEdges)
                                {
                                    IwPolyEdge radial2 = edge2.Radial;
                                    if (radial2.IsManifold() || radial2.PolyFace != null)
                                        continue;
                                    if (radial2.StartVertex == edgeAtEnd.EndVertex)
                                    {
                                        edgeAtEnd2 = radial2;
                                        break;
                                    }
                                }
                                // Adjacent corners of a parallelogram add up to 180 degrees, so a
                                // sum of 90+90 = 180 passes while 60+80 = 140 is rejected.
                                double totalAngle = minAngle + dotCrossCW2;
                                if (totalAngle > 150 && totalAngle < 210 && edgeAtEnd2 != null)
                                {
                                    // Confirms that the four half-edges chain head to tail, v to
                                    // a, a to c, c to b, b to v, before they are handed to
                                    // MakePolyFaceFromEdges.
                                    bool allGood = true;
                                    if (edge.EndVertex != edgeAtEnd.StartVertex)
                                        allGood = false;
                                    if (edgeAtEnd.EndVertex != edgeAtEnd2.StartVertex)
                                        allGood = false;
                                    if (edgeAtEnd2.EndVertex != saveEdge.StartVertex)
                                        allGood = false;
                                    if (saveEdge.EndVertex != edge.StartVertex)
                                        allGood = false;
                                    if (!allGood)
                                        continue;
                                    count++;
                                    IwPolyFace polyFace = MakePolyFaceFromEdges(poly, shell, edge, edgeAtEnd, edgeAtEnd2, saveEdge);
                                    // The four-sided face is split at once; manmade is passed as
                                    // its output list and accumulates across all quads.
                                    polyFace.TriangulateNonPlanar(manmade);
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs the whole surface build in a fixed order. Normals are averaged from the per-point
        /// normal lists, so the object must come from the constructor that takes them. Wires are
        /// pruned before any face is made, because face building only uses free edges. Strict
        /// triangles are made before quads, and loose triangles last. maxEdgeLengthForPoly serves
        /// both as the subdivision length and as the shell distance for lamina-hole filling.
        /// </summary>
        internal IwPolyBrep BuildTrianglePolyBrepFromGraph(double maxEdgeLengthForPoly, IwMesh originalMesh)
        {
            HiPerfTimer hiPerfTimer = new HiPerfTimer();
            hiPerfTimer.Start();

            IwExtent3d bbox = default(IwExtent3d);
            bbox.Init();
            foreach (IwVector3d pt in m_points)
                bbox.AddPoint3d(pt);
            // Replaces any earlier Normals with the unreversed averages of the per-point normal
            // lists.
            Normals = ComputeAverageNormals(false);
            Dictionary<IwPolyVertex, IwVector3d> vertexNormals;            
            HashSet<IwPolyVertex> creaseVertHash;
            HashSet<IwPolyVertex> laminaVertexHash;
            IwPolyBrep poly = BuildWirePolyBrepFromAdjacencyMatrix(bbox, out vertexNormals, out creaseVertHash, out laminaVertexHash);
            hiPerfTimer.ShowAndReStart("BuildTrianglePolyBrepFromGraph - Create Edges");
            // The gap test needs a reference surface and runs only when one is given.
            if (originalMesh != null)
                RemoveWiresCrossingGaps(poly, originalMesh, vertexNormals);
            RemoveInsideCrossingWires(poly, vertexNormals);
            hiPerfTimer.ShowAndReStart("BuildTrianglePolyBrepFromGraph - RemoveInsideCrossingWires");
            // All faces made by this build go into this one shell and region.
            IwPolyShell shell = new IwPolyShell(new IwPolyRegion(poly));
            MakeTriangles(poly, shell, 20.0, 135.0, vertexNormals);
            hiPerfTimer.ShowAndReStart("BuildTrianglePolyBrepFromGraph - Create Triangles");
            // Quads use a tighter 30 to 125 degree window, and the following triangle pass widens
            // to 2 to 176 degrees to close what remains.
            MakeQuads(poly, shell, 30.0, 125.0, vertexNormals);
            MakeTriangles(poly, shell, 2.0, 176.0, vertexNormals);
            hiPerfTimer.ShowAndReStart("BuildTrianglePolyBrepFromGraph - Fill 4 Sided");
            // Wires that were never consumed by a face are dropped before the repairs that follow.
            poly.DeleteStandaloneWireEdges();
            hiPerfTimer.ShowAndReStart("BuildTrianglePolyBrepFromGraph - DeleteStandaloneWireEdges");
            FixNonManifoldVerticesBySmoothing(poly);
            hiPerfTimer.ShowAndReStart("BuildTrianglePolyBrepFromGraph - FixNonManifoldVerticesByDeleteFace");
            FillLaminaHolesAndSubdivide(poly, vertexNormals, maxEdgeLengthForPoly, maxEdgeLengthForPoly);
            hiPerfTimer.ShowAndReStart("BuildTrianglePolyBrepFromGraph - FillLaminaHolesAndSubdivide");
            // Repairs can leave vertices with no edges; they are deleted before the final lamina
            // pass.
            foreach (IwPolyVertex v in poly.GetPolyVertices())
            {
                if (v.FirstPolyEdge == null)
                    poly.DeleteStandalonePolyVertex(v);
            }
            FixLaminaEdgesOfExtraTriangles(poly);
            return poly;
        }

        #region Voronoi Tessellation
        /// <summary>
        /// Thins every neighbour list in parallel with TessellateRange. Chunk size is the point
        /// count divided by the processor count and by 100, at least 1, so 80,000 points on 8 cores
        /// gives ranges of 100. Each range writes only the lists of its own indices and reads only
        /// Normals and points.
        /// </summary>
        internal void VoronoiTessellation()
        {
            int numPoints = m_adjacencyArray.Size;
            int threadCount = Environment.ProcessorCount;
            int chunkSize = numPoints / threadCount / 100;
            Parallel.ForEach(Partitioner.Create(0, numPoints, Math.Max(chunkSize, 1)), 
                range => TessellateRange(range)
                );
        }

        /// <summary>
        /// For each point, replaces its neighbour list with the neighbours that share an edge of
        /// its Voronoi cell in the tangent plane. The plane normal is the sum of the point's normal
        /// and its neighbours' normals. Each kept neighbour contributes a bisector line through the
        /// midpoint between the point and the neighbour's projection. A neighbour survives when a
        /// segment of its bisector stays on the point's side of every other bisector.
        /// </summary>
        private void TessellateRange(Tuple<int, int> range)
        {
            IwTArray<IwVector3d> p_intersectionPoints = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> p_normals = new IwTArray<IwVector3d>();

            IwTArray<IwExtent1d> intersectionDomains = new IwTArray<IwExtent1d>();
            IwTArray<IwVector3d> p_intersectionPtNormal = new IwTArray<IwVector3d>();
            IwVector3d projectedPointOnPlane = default(IwVector3d);
            double interimVal = 0.0;
            bool isParallel = false;
            for (int i = range.Item1; i < range.Item2; i++)
            {
                IwTArray<int> adjacentPointIndices = m_adjacencyArray[i];
                IwVector3d pt = m_points[i];
                IwVector3d interimPtOnLine = pt;
                // The point's own normal is included in the sum, so a point with no neighbours
                // keeps its own normal as the plane normal.
                IwVector3d sumNormal = Normals[i];  // start with this point normal
                for (int j = 0; j < adjacentPointIndices.Size; j++)
                {
                    int ptIndex = adjacentPointIndices[j];
                    IwVector3d norm = Normals[ptIndex];
                    sumNormal += norm;
                }
                // When the normals cancel, no tangent plane exists and the whole list is dropped
                // to null.
                if (sumNormal.LengthSquared() < 1.0E-24)
                    m_adjacencyArray[i] = null;
                else
                {
                    bool forceKeep = false;
                    for (int j = 0; j < adjacentPointIndices.Size; j++)
                    {
                        int ptIndex = adjacentPointIndices[j];
                        IwVector3d aPt = m_points[ptIndex];
                        IwVector3d diffV = aPt - pt;
                        double deg = diffV.AngleBetweenInDegrees(sumNormal);
                        // Any neighbour lying more than 20 degrees off the tangent plane, that is
                        // outside 70 to 110 degrees from the summed normal, leaves the list
                        // unchanged.
                        if (deg < 70.0 || deg > 110.0)
                        {
                            forceKeep = true;
                            break;
                        }
                    }
                    if (forceKeep)
                        continue; // don't bother working on the tessellation
                    sumNormal.Unitize();
                    p_intersectionPoints.ReSet();
                    p_normals.ReSet();
                    p_intersectionPtNormal.ReSet();
                    // Holds the neighbours that pass the rejection tests, aligned by position with
                    // the bisector points and directions gathered below.
                    IwTArray<int> newAdjacencyList = new IwTArray<int>();
                    for (int j = 0; j < adjacentPointIndices.Size; j++)
                    {
                        int ptIndex = adjacentPointIndices[j];
                        IwVector3d otherPt = m_points[ptIndex];
                        IwVector3d otherNormal = Normals[ptIndex];
                        bool forceRejectPtNormal = false;
                        // A neighbour is rejected if it has no normal, coincides with the point,
                        // is collinear with the summed normal, or has a normal turned more than 90
                        // degrees away from it.
                        if (otherNormal.LengthSquared() < 1.0E-24)
                            forceRejectPtNormal = true;
                        
                        IwGeometryUtilities.PointProjectToPlane(otherPt, pt, sumNormal, ref projectedPointOnPlane);
                        
                        IwVector3d diffPt = otherPt - pt;
                        if (diffPt.LengthSquared() < 1.0E-24)
                            forceRejectPtNormal = true;

                        // The product of the summed normal and the offset lies in the tangent
                        // plane at right angles to the offset, so it runs along the bisector line.
                        IwVector3d cross = sumNormal * diffPt;
                        if (cross.LengthSquared() < 1.0E-24)
                            forceRejectPtNormal = true;

                        cross.Unitize();

                        // Crossing back with the normal gives the in-plane direction toward the
                        // neighbour, which serves as the normal of that neighbour's bisector
                        // plane.
                        IwVector3d vectToPlane = cross * sumNormal;
                        if (vectToPlane.LengthSquared() < 1.0E-24)
                            forceRejectPtNormal = true;

                        if (otherNormal.LengthSquared() < 1.0E-24 || otherNormal.AngleBetweenInDegrees(sumNormal) > 90.0)
                            forceRejectPtNormal = true;

                        if (!forceRejectPtNormal)
                        {
                            newAdjacencyList.Add(ptIndex);
                            p_intersectionPtNormal.Add(vectToPlane);
                            // The bisector passes through the midpoint between the point and the
                            // neighbour's projection onto the plane.
                            p_intersectionPoints.Add((projectedPointOnPlane + pt) / 2.0);
                            p_normals.Add(cross);
                        }
                    }
                    IwTArray<int> newAAdjacencyList = new IwTArray<int>();
                    for (int j = 0; j < p_intersectionPoints.Size; j++)
                    {
                        IwVector3d intPt = p_intersectionPoints[j];
                        IwVector3d normal = p_normals[j];
                        // find the reasonable domain for this pt and normal
                        double highDomain = -1.7976931348623158E+307;
                        double lowDomain = 1.7976931348623158E+307;
                        // The feasible segment of bisector j is bounded by its crossings with
                        // every other bisector: a crossing where the other plane normal points
                        // along the line caps the parameter from above (lowDomain, by Min), and
                        // one where it points against the line bounds it from below (highDomain,
                        // by Max).
                        for (int k = 0; k < p_intersectionPtNormal.Size; k++)
                        {
                            if (k == j)
                                continue;
                            IwVector3d otherPt = p_intersectionPoints[k];
                            IwVector3d otherNormal = p_intersectionPtNormal[k];
                            // A line parallel to another bisector never crosses it and adds no
                            // bound.
                            bool intersects = IwGeometryUtilities.LinePlaneIntersect(intPt, normal, otherPt, otherNormal, ref interimVal, ref isParallel);
                            if (isParallel)
                                continue;
                            if (!intersects)
                            {
                                if ((intPt - otherPt).Dot(otherNormal) > 0.0)//Setting to unintersectable if on the wrong side
                                {
                                    highDomain = 1.7976931348623158E+307;
                                    lowDomain = -1.7976931348623158E+307;
                                }
                                continue;
                            }
                            // The 1e-12 band ignores crossings where the two directions are almost
                            // at right angles.
                            double dotIWToP2N = otherNormal.Dot(normal);
                            if (dotIWToP2N > 1.0E-12)
                                lowDomain = Math.Min(lowDomain, interimVal);
                            else if (dotIWToP2N < -1.0E-12)
                                highDomain = Math.Max(highDomain, interimVal);
                        }
                        // The segment is non-empty when the lower bound stays below the upper one,
                        // with 1e-6 of slack. For four neighbours on a unit square around the
                        // point, each bisector meets its two side bisectors at -0.5 and 0.5 and
                        // all four neighbours are kept.
                        if (highDomain < lowDomain + 1.0E-06) // good edge
                        {
                            int pointIndex = newAdjacencyList[j];
                            newAAdjacencyList.Add(pointIndex);
                        }
                    }
                    // The old list is disposed and replaced, so neighbours rejected at any step
                    // drop out of the graph.
                    adjacentPointIndices.Dispose();
                    m_adjacencyArray[i] = newAAdjacencyList;
                    
                }
            }
        }
        #endregion
        #region Class Methods
        // removes the faces of the sharpest face sector at lamina vertices where several face sectors touch
        internal static void RemoveTouchingCasesInLaminaLoops(IwPolyBrep poly)
        {
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            IwTArray<int> numEdges = new IwTArray<int>();
            // Passes repeat, because deleting faces can create new touching sectors at other
            // lamina vertices.
            bool run = true;
            while (run)
            {
                IwTArray<IwPolyFace> badFaces = new IwTArray<IwPolyFace>();
                // The hash array writes into badFaces, so AddUnique enters each face once even
                // when several vertices pick it.
                IwHashArray<IwPolyFace> badFilteredFaces = new IwHashArray<IwPolyFace>(badFaces, 20);
                run = false;
                foreach (IwPolyVertex p_Vert in poly.GetPolyVertices())
                {
                    if (!p_Vert.IsLaminaVertex())
                        continue;
                    p_Vert.FindConnectedEdgeSectors(edges, numEdges);
                    // More than one sector means that separate fans of faces meet only at this
                    // vertex.
                    if (numEdges.Size > 1)
                    {
                        double smallestAngle = 1.7976931348623158E+307;
                        int whichCase = -1;
                        int posInEdges = 0;
                        for (int j = 0; j < numEdges.Size; j++)
                        {
                            double totalAngle = 0.0;
                            // The sectors' edges are stored back to back, so posInEdges walks them
                            // in order: counts {2,3} mean edges 0 to 1 form sector 0 and edges 2
                            // to 4 form sector 1.
                            for (int k = 0; k < numEdges[j]; k++)
                            {
                                IwPolyEdge edge = edges[posInEdges++];
                                IwVector3d normal = edge.PolyFace.GetNormal(true);
                                double degreeVal = edge.CalculatePositiveCCWAngleDeg(normal);
                                totalAngle += degreeVal;
                            }
                            // The sector with the smallest total corner angle is chosen, and all
                            // of its faces are marked for deletion.
                            if (totalAngle < smallestAngle)
                            {
                                whichCase = j;
                                smallestAngle = totalAngle;
                            }
                        }
                        if (whichCase > -1)
                        {
                            posInEdges = 0;
                            for (int j = 0; j < numEdges.Size; j++)
                            {
                                for (int k = 0; k < numEdges[j]; k++)
                                {
                                    IwPolyEdge edge = edges[posInEdges++];
                                    if (whichCase == j)
                                    {
                                        IwPolyFace face = edge.PolyFace;
                                        badFilteredFaces.AddUnique(face);
                                    }
                                }
                            }
                        }
                    }
                }
                if (badFaces.Size == 0)
                    break;
                run = true;
                // Faces are deleted only after the whole vertex scan, so the vertex list being
                // walked is not changed mid-pass.
                poly.DeletePolyFaces(badFaces, false, true, true);
            }
        }

        // works well to triangulate simple holes where the boundary is well known and simple
        internal static void FillLaminaHolesAndSubdivide(IwPolyBrep poly, Dictionary<IwPolyVertex, IwVector3d> vertexNormals, double maxEdgeLengthForPoly, double shellDistance)
        {
            // Pinched lamina vertices are separated first, so that each lamina loop traced below
            // is a simple boundary.
            RemoveTouchingCasesInLaminaLoops(poly);
            bool loopAgain = true;
            {
                IwTArray<IwPolyFace> faceList = new IwTArray<IwPolyFace>();
                IwHashArray<IwPolyFace> p_totalFaces = new IwHashArray<IwPolyFace>(faceList, 20);
                IwTArray<IwPolyEdge> laminaOuterLoop = new IwTArray<IwPolyEdge>();
                // The repeat loop runs a single pass.
                for (int repeat = 0; repeat < 1; repeat++)
                {

                    IwTArray<IwTArray<IwPolyEdge>> loopsAll = poly.FindAllLaminaLoops();
                    for (int i = 0; i < loopsAll.Size; i++)
                    {
                        IwTArray<IwPolyEdge> loop = loopsAll[i];
                        // Loops of more than 30 edges are not treated as simple holes and are left
                        // open.
                        if (loop.Size > 30)
                            continue;
                        double angleSums = 0.0;
                        IwPolyEdge prevPolyEdge = loop.LastElement;
                        bool hasInvalidFaces = false;
                        // A loop is skipped if any of its edges is disposed, has no face, or is no
                        // longer lamina.
                        foreach (IwPolyEdge polyEdge in loop)
                        {
                            if (polyEdge.IsDisposed || polyEdge.PolyFace == null)
                            {
                                hasInvalidFaces = true;
                                break;
                            }
                            IwPolyFace prevPolyFace = prevPolyEdge.PolyFace;
                            IwPolyFace polyFace = polyEdge.PolyFace;
                            IwVector3d prevPolyFaceNormal = prevPolyFace.GetNormal(true);
                            IwVector3d polyFaceNormal = polyFace.GetNormal(true);
                            double anglebetween = prevPolyFaceNormal.AngleBetweenInDegrees(polyFaceNormal);
                            angleSums += anglebetween;
                            prevPolyEdge = polyEdge;
                            if (!polyEdge.IsLamina())
                            {
                                hasInvalidFaces = true;
                                break;
                            }
                        }
                        if (hasInvalidFaces)
                            continue;

                        if (loop.Size == 3) // then we are down to a single triangle, which we want to take out and see if it was reasonable or not and put back in
                        {
                            double totalDistance = 0.0;
                            double maxDistance = 0.0;
                            IwPolyEdge maxEdge = null;
                            IwTArray<IwPolyVertex> temporaryVertexArray = new IwTArray<IwPolyVertex>();
                            foreach (IwPolyEdge edge in loop)
                            {
                                temporaryVertexArray.Add(edge.StartVertex);
                                double dist = edge.Length();
                                if (dist > maxDistance)
                                {
                                    maxDistance = dist;
                                    maxEdge = edge;
                                }
                                totalDistance += dist;
                            }
                            if (maxEdge != null)
                            {
                                // Tolerance is a tenth of the mean edge length: sides 3, 4 and 5
                                // give 12 / 3 / 10 = 0.4.
                                double maxTolerance = totalDistance / 3.0 / 10.0;
                                IwPolyEdge outVertexEdge = maxEdge.CCWPolyEdge;
                                IwVector3d point3d = outVertexEdge.EndPoint;
                                double outDist = 0.0;
                                IwPolyVertex otherPoint = null;
                                for (int j = 0; j < temporaryVertexArray.Size; j++)
                                {
                                    IwPolyVertex vert = temporaryVertexArray[j];
                                    if (maxEdge.StartVertex == vert || maxEdge.EndVertex == vert)
                                        continue;
                                    otherPoint = vert;
                                    break;
                                }
                                // This measures how far the third vertex sits from the longest
                                // side; under the tolerance the triangle is a near-flat sliver, so
                                // its face is removed and the loop is traced again from the
                                // remaining edges.
                                IwGeometryUtilities.LinePointDistance(maxEdge.StartPoint, maxEdge.CCWVector, otherPoint.Point, ref outDist);
                                if (outDist < maxTolerance)
                                {
                                    loop.RemoveElement(maxEdge);
                                    poly.DeletePolyFace(maxEdge.PolyFace, false, true, true);
                                    IwTArray<IwPolyEdge> edgeLoop = new IwTArray<IwPolyEdge>();
                                    if (IwPolyBrep.TraceLaminaLoop(loop.FirstElement, edgeLoop))
                                    {
                                        loop.ReSet();
                                        loop.Append(edgeLoop);
                                    }
                                }
                            }
                        }
                        IwTArray<IwPolyFace> currentLoopFaces = new IwTArray<IwPolyFace>();
                        // The hole is filled by corner cutting, and the new faces are collected so
                        // that this patch can be judged on its own.
                        poly.FillLaminaHoleWithCornerCutting(loop, vertexNormals, currentLoopFaces);
                        double longestEdge = 0.0;
                        IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
                        foreach (IwPolyFace p_Face in currentLoopFaces)
                        {
                            p_Face.GetPolyEdges(edges);
                            foreach (IwPolyEdge edge in edges)
                                longestEdge = Math.Max(longestEdge, edge.Length());
                        }
                        // Only large patches (more than 10 faces with an edge longer than the
                        // limit) are reworked. If the longest edge exceeds three times the shell
                        // distance the patch is deleted and the hole stays open; otherwise it is
                        // subdivided. With limit and shell distance both 2, a longest edge of 7 is
                        // deleted while 5 is subdivided.
                        if (longestEdge > maxEdgeLengthForPoly && currentLoopFaces.Size > 10)
                        {
                            if (Math.Abs(shellDistance) > 1.0E-12 && longestEdge > Math.Abs(shellDistance) * 3.0)
                            {
                                poly.DeletePolyFaces(currentLoopFaces, false, true, true);
                                continue;
                            }
                            // The patch goes through a temporary poly-brep and mesh for
                            // subdivision, and its faces are swapped back in for the originals;
                            // each temporary is disposed once its copy is made.
                            IwPolyBrep testPoly = new IwPolyBrep(poly.Tolerance);
                            testPoly.CopyFacesFrom(poly, currentLoopFaces);
                            testPoly.FixTriangulation(out _);
                            IwMesh mesh = testPoly.CreateMeshStructureFromPolyBrep(true, true);
                            testPoly.Dispose();
                            IwExtent3d extent = mesh.GetOrCalculateBoundingBox(true);
                            IwMeshSubdivider subdivider = new IwMeshSubdivider(mesh.VertexPoints, mesh.NormalVectors, extent, maxEdgeLengthForPoly);
                            subdivider.Subdivide(mesh);
                            IwMesh mesh2 = subdivider.GetAndRemoveMesh();
                            mesh.Dispose();
                            IwPolyBrep smallPoly = mesh2.CreatePolyBrepFromMesh(false);
                            mesh2.Dispose();
                            poly.DeletePolyFaces(currentLoopFaces, false, true, true);
                            poly.CopyFacesFrom(smallPoly, smallPoly.GetPolyFaces());
                            smallPoly.Dispose();
                            loopAgain = true;
                            subdivider.Dispose();
                        }
                    }
                }
            }

            poly.DeleteStandaloneWireEdges();
            // loopAgain starts true, so the sew runs after every call.
            if (loopAgain)
                poly.Sew(poly.Tolerance, true, true, false, out _, out _, false);
            poly.FixTriangulation(out _);
        }

        // works to remove disjoint pieces of polyfaces 
        internal static void RemoveSmallShells(IwPolyBrep poly, out int numberOfShells)
        {
            // Face groups with fewer faces than a tenth of the total are deleted, and
            // numberOfShells counts the groups kept. With 1000 faces split 950 and 50, the 50
            // faces go (50 < 100) and numberOfShells is 1.
            IwTArray<IwPolyFace> faces = poly.GetPolyFaces();
            HashSet<IwPolyFace> hashSet = new HashSet<IwPolyFace>();
            IwTArray<IwPolyFace> startFace = new IwTArray<IwPolyFace>();
            int maxFaces = faces.Size;
            HashSet<IwPolyFace> badFaceHash = new HashSet<IwPolyFace>();
            numberOfShells = 0;
            foreach (IwPolyFace face in faces)
            {
                if (!hashSet.Contains(face))
                {
                    startFace.ReSet();
                    startFace.Add(face);
                    // Every face of a found group is entered in hashSet, so each group is
                    // traversed once whichever of its faces is met first.
                    IwTArray<IwPolyFace> inFaces = IwPolyBrep.GetAllConnectedFaces(startFace, false);
                    if (inFaces.Size < maxFaces / 10.0)
                    {
                        foreach (IwPolyFace inFace in inFaces)
                        {
                             badFaceHash.Add(inFace);
                            hashSet.Add(inFace);
                        }
                    }
                    else
                    {
                        numberOfShells++;
                        foreach (IwPolyFace inFace in inFaces)
                            hashSet.Add(inFace);
                    }
                }
            }
            if (badFaceHash.Count > 0)
            {
                poly.DeletePolyFaces(new IwTArray<IwPolyFace>(badFaceHash), false, true, true);
            }
        }

        // finds the polyedge starting at vert1 and ending at vert2
        internal static bool FindEdgeBetween(IwPolyBrep poly, IwPolyVertex vert1, IwPolyVertex vert2, out IwPolyEdge edgeBetweenVerts)
        {
            // Only half-edges starting at vert1 are searched, so the match is directional; the
            // first one ending at vert2 is returned.
            IwTArray<IwPolyEdge> p_ArrayOfPolyEdges = new IwTArray<IwPolyEdge>();
            vert1.GetStartingPolyEdges(p_ArrayOfPolyEdges);
            foreach (IwPolyEdge p_PolyEdge in p_ArrayOfPolyEdges)
            {
                if (p_PolyEdge.EndVertex == vert2)
                {
                    edgeBetweenVerts = p_PolyEdge;
                    return true;
                }
            }
            edgeBetweenVerts = null;
            return false;
        }

        // can handle 3 to 4 edges, use in this context when we only have a triangle shape
        internal static IwPolyFace MakePolyFaceFromEdges(IwPolyBrep poly, IwPolyShell shell, IwPolyEdge e1, IwPolyEdge e2, IwPolyEdge e3, IwPolyEdge e4 = null)
        {
            // Each given edge and its radial leave the wire-edge list if still on it, and the
            // edges are inserted into the new face's loop in the order given, so callers must pass
            // edges that chain head to tail.
            double tolerance = poly.Tolerance;
            poly.MakeEmptyPolyFace(tolerance, null, shell, out IwPolyFace p_NewPolyFace);
            IwPolyLoop tempLoop;
            p_NewPolyFace.StartEdgeLoop(out tempLoop);
            if (poly.WireEdgesListHead == e1.ListOwner)
                poly.WireEdgesListHead.Remove(e1);
            IwPolyEdge radial = e1.Radial;
            if (radial != null && poly.WireEdgesListHead == radial.ListOwner)
                poly.WireEdgesListHead.Remove(radial);
            tempLoop.PostInsert(e1);
            if (poly.WireEdgesListHead == e2.ListOwner)
                poly.WireEdgesListHead.Remove(e2);
           radial = e2.Radial;
            if (radial != null && poly.WireEdgesListHead == radial.ListOwner)
                poly.WireEdgesListHead.Remove(radial);
            tempLoop.PostInsert(e2);
            if (poly.WireEdgesListHead == e3.ListOwner)
                poly.WireEdgesListHead.Remove(e3);
            radial = e3.Radial;
            if (radial != null && poly.WireEdgesListHead == radial.ListOwner )
                poly.WireEdgesListHead.Remove(radial);
            tempLoop.PostInsert(e3);
            if (e4 != null)
            {                
                if (poly.WireEdgesListHead == e4.ListOwner)
                    poly.WireEdgesListHead.Remove(e4);
                radial = e4.Radial;
                if (radial != null && poly.WireEdgesListHead == radial.ListOwner)
                    poly.WireEdgesListHead.Remove(radial);
                tempLoop.PostInsert(e4);
            }
            // Marking the loop closed completes the face; with three edges it is a triangle, with
            // four a quad.
            tempLoop.m_closed = true;
            return p_NewPolyFace;
        }

        internal static void RemoveWiresCrossingGaps(IwPolyBrep poly, IwMesh originalMesh, Dictionary<IwPolyVertex, IwVector3d> vertNormals)
        {
            HiPerfTimer hiPerfTimer = new HiPerfTimer();
            hiPerfTimer.Start();
            IwTArray<IwPolyEdge> wirePolyEdges = new IwTArray<IwPolyEdge>();
            poly.GetWirePolyEdges(wirePolyEdges);
            // Each radial pair is taken once, so uniqueWires holds one half-edge per undirected
            // wire.
            IwTArray<IwPolyEdge> uniqueWires = new IwTArray<IwPolyEdge>();
            HashSet<IwPolyEdge> usedEdges = new HashSet<IwPolyEdge>();
            foreach (IwPolyEdge wirePolyEdge in wirePolyEdges)
            {
                if (!usedEdges.Contains(wirePolyEdge))
                {
                    usedEdges.Add(wirePolyEdge);
                    IwPolyEdge radial = wirePolyEdge.Radial;
                    if (radial != null)
                        usedEdges.Add(radial);
                    uniqueWires.Add(wirePolyEdge);
                }
            }
            if (uniqueWires.Size == 0)
                return;
            bool lClosestPointUV = false;
            IwVector3d lClosestPoint = default(IwVector3d);
            originalMesh.ClosestPoint(uniqueWires[0].StartPoint, poly.Tolerance, ref lClosestPointUV, ref lClosestPoint);

            int totalIterCount = uniqueWires.Size;
            int threadCount = System.Environment.ProcessorCount;
            var part = Partitioner.Create(0, totalIterCount, Math.Max(1, totalIterCount / threadCount));
            IwTArray<double> distances = new IwTArray<double>();
            distances.SetSize(totalIterCount);
            HashSet<IwPolyEdge> possibleGapEdges = new HashSet<IwPolyEdge>();
            // A wire is a possible gap edge when its midpoint lies farther from the original mesh
            // than a sixth of its length: an edge of length 6 whose midpoint is 1.5 away
            // qualifies. Distances are stored only when a closest point is found.
            Parallel.ForEach(part, range =>
            {
                IwVector3d pt = default(IwVector3d);
                bool hasClosestPoint = false;
                IwVector3d closestPoint = default(IwVector3d);
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    IwPolyEdge edge = uniqueWires[i];
                    double length = edge.Length();
                    edge.EvaluatePoint(0.5, ref pt);
                    originalMesh.ClosestPoint(pt, poly.Tolerance, ref hasClosestPoint, ref closestPoint);
                    if (hasClosestPoint)
                    {
                        double distance = closestPoint.DistanceBetween(pt);
                        if (distance > length / 6.0)
                        {
                            lock (possibleGapEdges)
                            {
                                possibleGapEdges.Add(edge);
                            }
                        }
                        distances[i] = distance;
                    }
                }
            }
            );
            Dictionary<IwPolyEdge, double> wireDistDict = new Dictionary<IwPolyEdge, double>();
            {
                for (int i = 0; i < uniqueWires.Size; i++)
                {
                    wireDistDict.Add(uniqueWires[i], distances[i]);
                    wireDistDict.Add(uniqueWires[i].Radial, distances[i]);
                }
            }
            {
                HashSet<IwPolyEdge> removeWires = new HashSet<IwPolyEdge>();
                IwTArray<IwPolyEdge> outEdges = IwPolyEdge.CreateArray();
                IwVector3d v3d = default(IwVector3d), v3d2 = default(IwVector3d);
                IwVector3d v3dOut = default(IwVector3d);
                // A candidate is removed only if, at both ends, some edge that is not a candidate
                // runs within 60 degrees of it in that end's tangent plane; otherwise a message is
                // issued and the wire stays.
                foreach (IwPolyEdge edge in possibleGapEdges)
                {
                    IwPolyVertex s = edge.StartVertex;
                    IwPolyVertex e = edge.EndVertex;
                    IwVector3d sub3d = (e.Point - s.Point);
                    IwVector3d nrmlS = vertNormals[s];
                    IwVector3d nrmlE = vertNormals[e];
                    // Directions are projected into each end's tangent plane, using s to e at the
                    // start and e to s at the end, before angles are compared.
                    IwGeometryUtilities.VectorProjectToPlane(sub3d, nrmlS, ref v3d);
                    IwGeometryUtilities.VectorProjectToPlane(-sub3d, nrmlE, ref v3d2);
                    double minAngle = 1.7976931348623158E+307;
                    s.GetStartingPolyEdges(outEdges);
                    foreach (IwPolyEdge p_OutEdge in outEdges)
                    {
                        if (possibleGapEdges.Contains(p_OutEdge) || possibleGapEdges.Contains(p_OutEdge.Radial))
                            continue;

                        IwGeometryUtilities.VectorProjectToPlane(p_OutEdge.EndPoint - p_OutEdge.StartPoint, nrmlS, ref v3dOut);
                        double angle = v3dOut.AngleBetweenInDegrees(v3d);
                        if (angle < minAngle)
                            minAngle = angle;
                    }
                    if (minAngle > 60)
                        IwAssert.Message("Gap Edge Not Removed");
                    else
                    {
                        double minAngle2 = 1.7976931348623158E+307;
                        e.GetStartingPolyEdges(outEdges);
                        foreach (IwPolyEdge p_OutEdge in outEdges)
                        {
                            if (possibleGapEdges.Contains(p_OutEdge) || possibleGapEdges.Contains(p_OutEdge.Radial))
                                continue;

                            IwGeometryUtilities.VectorProjectToPlane(p_OutEdge.EndPoint - p_OutEdge.StartPoint, nrmlE, ref v3dOut);
                            double angle = v3dOut.AngleBetweenInDegrees(v3d2);
                            if (angle < minAngle2)
                                minAngle2 = angle;
                        }
                        if (minAngle2 > 60)
                            IwAssert.Message("Gap Edge Not Removed");
                        else
                            removeWires.Add(edge);
                    }
                }
                // Wires are deleted after the scan, so the angle tests read an unchanged graph.
                foreach (IwPolyEdge edge in removeWires)
                    poly.DeleteWireEdge(edge);
                hiPerfTimer.ShowAndReStart("RemoveInsideCrossingWires");
            }
        }
        internal static void RemoveInsideCrossingWires(IwPolyBrep poly, Dictionary<IwPolyVertex, IwVector3d> vertNormals)
        {
            HiPerfTimer hiPerfTimer = new HiPerfTimer();
            hiPerfTimer.Start();
            IwTArray<IwPolyEdge> wirePolyEdges = new IwTArray<IwPolyEdge>();
            poly.GetWirePolyEdges(wirePolyEdges);
            IwTArray<IwPolyEdge> uniqueWires = new IwTArray<IwPolyEdge>();
            HashSet<IwPolyEdge> usedEdges = new HashSet<IwPolyEdge>();
            // One half-edge per radial pair, as in RemoveWiresCrossingGaps.
            foreach (IwPolyEdge wirePolyEdge in wirePolyEdges)
            {
                if (!usedEdges.Contains(wirePolyEdge))
                {
                    usedEdges.Add(wirePolyEdge);
                    IwPolyEdge radial = wirePolyEdge.Radial;
                    if (radial != null)
                        usedEdges.Add(radial);
                    uniqueWires.Add(wirePolyEdge);
                }
            }
            if (uniqueWires.Size == 0)
                return;
            HashSet<IwPolyEdge> removeWires = new HashSet<IwPolyEdge>();
            IwTArray<IwPolyEdge> outEdges = new IwTArray<IwPolyEdge>();
            {
                int totalIterCount = uniqueWires.Size;
                int threadCount = System.Environment.ProcessorCount;
                // For a wire s to e whose end normals exist and differ by at most 60 degrees,
                // every other edge at s is tested against every edge at e. A pair that crosses
                // near its interiors is treated as two wires passing each other across the s to e
                // link, and one of them is removed.
                Parallel.ForEach(Partitioner.Create(0, totalIterCount, Math.Max(1, totalIterCount / threadCount)), range =>
                {
                    IwTArray<IwPolyEdge> sVertEdges = new IwTArray<IwPolyEdge>();
                    IwTArray<IwPolyEdge> eVertEdges = new IwTArray<IwPolyEdge>();
                    IwExtent3d extent = new IwExtent3d();
                    IwExtent3d extent2 = new IwExtent3d();
                    for (int i = range.Item1; i < range.Item2; i++)
                    {
                        IwPolyEdge edge = uniqueWires[i];
                        // A fifth of the wire's length serves both as the box padding and as the
                        // largest gap allowed between the two crossing edges.
                        double length = edge.Length() / 5.0;
                        IwPolyVertex s = edge.StartVertex;
                        IwPolyVertex e = edge.EndVertex;
                        IwVector3d startNormal = vertNormals[s];
                        IwVector3d endNormal = vertNormals[e];
                        if (startNormal.LengthSquared() < 1.0E-24 || endNormal.LengthSquared() < 1.0E-24)
                            continue;
                        if (startNormal.AngleBetweenInDegrees(endNormal) > 60.0)
                            continue;
                        IwVector3d startEndNormal = startNormal + endNormal;
                        s.GetStartingPolyEdges(sVertEdges);
                        e.GetStartingPolyEdges(eVertEdges);

                        foreach (IwPolyEdge sEdge in sVertEdges)
                        {
                            if (sEdge == edge)
                                continue;
                            extent.SetMinMax(s.Point, s.Point);
                            extent.AddPoint3d(sEdge.EndPoint);
                            extent.ExpandAbsolute(length);
                            foreach (IwPolyEdge eEdge in eVertEdges)
                            {
                                if (eEdge.Radial == edge)
                                    continue;
                                extent2.SetMinMax(e.Point, e.Point);
                                extent2.AddPoint3d(eEdge.EndPoint);
                                // Boxes are a cheap first filter; only overlapping pairs get the
                                // exact line test.
                                if (!extent2.AreDisjoint(extent)) // are possibly intersecting
                                {
                                    // confirm
                                    IwGeometryUtilities.LineLineClosestPoint(s.Point, sEdge.CCWVector, e.Point, eEdge.CCWVector, out double closestVal1, out double closestVal2);
                                    // Parameters at or beyond 0 or 1 mean the closest approach is
                                    // at an end, usually a shared vertex, so the pair is not
                                    // treated as crossing.
                                    if (closestVal1 < 1e-12 || closestVal1 > 1.0 - 1e-12 || closestVal2 < 1e-12 || closestVal2 > 1.0 - 1e-12) // past the end points 
                                        continue;// not considered intersecting, generally means adjacent edge
                                    // symmetricLocation2 is the vector from the closest point on
                                    // sEdge to the closest point on eEdge.
                                    IwVector3d symmetricLocation = s.Point + closestVal1 * sEdge.CCWVector;
                                    IwVector3d symmetricLocation2 = e.Point + closestVal2 * eEdge.CCWVector - symmetricLocation;
                                    if (symmetricLocation2.Length() > length)
                                        continue;
                                    // The lock serialises decisions, and a pair is skipped when
                                    // any of the three edges involved has already been chosen, so
                                    // one crossing never removes two edges.
                                    lock(removeWires)
                                    {
                                        if (removeWires.Contains(edge) || removeWires.Contains(edge.Radial))
                                            continue;
                                        if (removeWires.Contains(sEdge) || removeWires.Contains(sEdge.Radial))
                                            continue;
                                        if (removeWires.Contains(eEdge) || removeWires.Contains(eEdge.Radial))
                                            continue;
                                        // A positive dot means eEdge passes above sEdge along the
                                        // summed normal, so the lower edge, sEdge, is removed;
                                        // otherwise eEdge is.
                                        if (symmetricLocation2.Dot(startEndNormal) > 0.0)
                                            removeWires.Add(sEdge);
                                        else
                                            removeWires.Add(eEdge);
                                    }
                                }
                            }
                        }
                    }
                }
                    );
            }
            // Deletion waits until the parallel pass is done, because the threads read vertex edge
            // lists throughout.
            foreach (IwPolyEdge edge in removeWires)
                poly.DeleteWireEdge(edge);
            hiPerfTimer.ShowAndReStart("RemoveInsideCrossingWires");
        }

        // works marginally to "smooth" out non-manifold cases.  This probably does not always work, but attempts to take
        // this particular condition and smooth it such that it is not non-manifold.
        internal static void FixNonManifoldVerticesBySmoothing(IwPolyBrep poly)
        {
            IwTArray<IwPolyVertex> p_Vertices = poly.GetPolyVertices();
            IwPolyVertex.CreateArray();
            IwTArray<IwTArray<IwPolyEdge>> startVertexEdgeSets = new IwTArray<IwTArray<IwPolyEdge>>();
            IwTArray<bool> clockwiseArray = new IwTArray<bool>();
            // Only vertices with more than one face disk, all reported clockwise, are changed;
            // others are left alone.
            foreach (IwPolyVertex vertex in p_Vertices)
            {
                vertex.GetConnectedFaceDisksAtVertex(false, startVertexEdgeSets, clockwiseArray);
                if (startVertexEdgeSets.Size > 1)
                {
                    bool allCW = true;
                    foreach (bool t in clockwiseArray)
                    {
                        if (!t)
                            allCW = false;
                    }
                    if (!allCW)
                        continue;
                    IwTArray<IwVector3d> movedPositions = IwVector3d.CreateArray();
                    for (int i = 0; i < startVertexEdgeSets.Size; i++)
                    {
                        IwTArray<IwPolyEdge> edgesAtVert = startVertexEdgeSets[i];
                        IwVector3d sumPos = IwVector3d.Zero;
                        foreach (IwPolyEdge polyEdge in edgesAtVert)
                        {
                            sumPos += polyEdge.EndPoint;
                        }
                        // Each disk gets a position 75% of the way toward the mean end point of
                        // its edges: a vertex at (0,0,0) with mean (4,0,0) moves to (3,0,0).
                        double percent = 0.75;
                        IwVector3d newPos = (1.0 - percent) * vertex.Point +
                            percent * sumPos / edgesAtVert.Size;
                        movedPositions.Add(newPos);
                    }
                    
                    // Disk 0 keeps the original vertex at its new spot, and every other disk gets
                    // a new vertex that its edges are moved onto, so the disks no longer share a
                    // point.
                    for (int i = 0; i < startVertexEdgeSets.Size; i++)
                    {
                        IwTArray<IwPolyEdge> edgesAtVert = startVertexEdgeSets[i];
                        if (i == 0)
                            vertex.Point = movedPositions[i];
                        else
                        {
                            IwPolyVertex newVertex = new IwPolyVertex(movedPositions[i], vertex.Tolerance);
                            poly.VertexListHead.PostInsert(newVertex);
                            foreach (IwPolyEdge edge in edgesAtVert)
                            {
                                edge.StartVertex.RemovePolyEdge(edge);
                                newVertex.AddPolyEdge(edge);
                            }
                        }

                    }

                }
                // The per-disk edge arrays are disposed before the array is refilled for the next
                // vertex.
                startVertexEdgeSets.DisposeContents();
            }
        }

        internal static void FixLaminaEdgesOfExtraTriangles(IwPolyBrep poly)
        {
            int i = 0;
            while (true)
            {
                i = i + 1;
                // At most five deletion passes run.
                if (i > 5)
                    break;
                IwTArray<IwPolyFace> badFaces = IwPolyFace.CreateArray();
                IwTArray<IwPolyEdge> outEdges = IwPolyEdge.CreateArray();
                foreach (IwPolyFace face in poly.GetPolyFaces())
                {
                    face.GetPolyEdges(outEdges);
                    int numLaminas = 0;
                    foreach (IwPolyEdge edge in outEdges)
                    {
                        if (edge.IsLamina())
                            numLaminas++;
                    }
                    // A face with more than one lamina edge hangs on the surface by at most one
                    // side, so it is deleted.
                    if (numLaminas > 1)
                    {
                        badFaces.Add(face);
                        continue;
                    }
                }
                if (badFaces.Size == 0)
                    break;
                poly.DeletePolyFaces(badFaces, false, true, true);
            }
            IwTArray<IwPolyFace> outFaces = IwPolyFace.CreateArray();
            // The holes left by the deletions are then filled by corner cutting.
            poly.FillLaminaHolesWithCornerCutting(20, outFaces);
        }

        // Fixes or tries to fix skinny triangles.  The parameter "fixMinAngle" is the minimum angle allowed.
        //
        internal static void FixSkinnyTriangles(IwPolyBrep poly, double fixMinAngle)
        {
            foreach (IwPolyFace p_Face in poly.GetPolyFaces())
            {
                // Each face is read as a triangle: three edges reached by stepping
                // counterclockwise from the first.
                IwPolyEdge edge1 = p_Face.GetFirstPolyEdge();
                IwPolyEdge edge2 = edge1.CCWPolyEdge;
                IwPolyEdge edge3 = edge2.CCWPolyEdge;
                IwVector3d normal = p_Face.GetNormal(true);
                double angle1 = edge1.CalculatePositiveCCWAngleDeg();
                double angle2 = edge2.CalculatePositiveCCWAngleDeg();
                double angle3 = edge3.CalculatePositiveCCWAngleDeg();
                if (Math.Min(angle1, Math.Min(angle2, angle3)) < fixMinAngle)
                {
                    double lengthI = edge1.Length();
                    double lengthJ = edge2.Length();
                    double lengthK = edge3.Length();
                    // The longest side is chosen; edge2 wins only when strictly longest, and edge3
                    // when longer than edge1 and no shorter than edge2, so lengths 3, 5, 5 pick
                    // edge3.
                    IwPolyEdge deletableEdgeCandidate = edge1;
                    if (lengthJ > lengthI && lengthJ > lengthK)
                        deletableEdgeCandidate = edge2;
                    else if (lengthK > lengthI && lengthK >= lengthJ)
                        deletableEdgeCandidate = edge3;
                    // The counterclockwise neighbour is taken before the removal, because it is
                    // used afterwards to reconnect the merged face.
                    IwPolyEdge oppEdgeCCW = deletableEdgeCandidate.CCWPolyEdge;
                    poly.RemoveEdgeBetweenCoplanarFacesAndDeletePolyEdgesFace(deletableEdgeCandidate, true);
                    oppEdgeCCW.PolyFace.MakeManifoldEdge(oppEdgeCCW.CCWPolyEdge, oppEdgeCCW.CWPolyEdge, false, out _, out _, out _, false);
                }
            }
        }

        // fixes all vertices on a triangle mesh that have 4 connected polyedges which are not laminas
        internal static void FixValence4VerticesOnTriangleMesh(IwPolyBrep poly)
        {
            IwTArray<IwPolyVertex> vertices = poly.GetPolyVertices();
            IwTArray<IwPolyVertex> lotsToFix = new IwTArray<IwPolyVertex>();
            // Candidates are gathered first and valence is checked again below, because earlier
            // changes alter the valence of nearby vertices.
            foreach (IwPolyVertex vert in vertices)
            {
                if (!vert.IsLaminaVertex() && vert.ComputeValence() == 4)
                    lotsToFix.Add(vert);
            }
            IwTArray<IwPolyEdge> tempEdges = new IwTArray<IwPolyEdge>();
            IwPolyEdge newEdge = null;
            IwPolyLoop newLoop = null;
            IwPolyFace newFace = null;
            foreach (IwPolyVertex vert in lotsToFix)
            {
                if (vert.ComputeValence() == 4)
                {
                    // The four spokes are reached by stepping clockwise and crossing to the radial
                    // each time: edge1, edge23, edge45 and edge64 start at the vertex, and edge12,
                    // edge31, edge56 and edge67 are rim edges taken before any removal.
                    IwPolyEdge edge1 = vert.FirstPolyEdge;
                    IwPolyEdge edge12 = edge1.CCWPolyEdge;
                    IwPolyEdge edge23 = edge1.CWPolyEdge.Radial;
                    IwPolyEdge edge31 = edge23.CCWPolyEdge;
                    IwPolyEdge edge45 = edge23.CWPolyEdge.Radial;
                    IwPolyEdge edge56 = edge45.CCWPolyEdge;
                    IwPolyEdge edge64 = edge45.CWPolyEdge.Radial;
                    IwPolyEdge edge67 = edge64.CCWPolyEdge;
                    int valence2 = edge1.EndVertex.ComputeValence();
                    int valence3 = edge23.EndVertex.ComputeValence();
                    int valence4 = edge45.EndVertex.ComputeValence();
                    int valence5 = edge64.EndVertex.ComputeValence();
                    // All four neighbours must have valence above 4 and the spokes must be
                    // distinct, so removing the spokes leaves no neighbour with too few edges.
                    if (valence2 > 4 && valence3 > 4 && valence4 > 4 && valence5 > 4 && edge1 != edge23 && edge1 != edge45 && edge1 != edge64)
                    {

                        bool ok = true;
                        // ok is true when neighbours 2 and 4 have the smaller valence sum, or the
                        // sums tie and they lie no farther apart than 3 and 5. Valences 6, 5, 7, 6
                        // for neighbours 2 to 5 give 13 > 11, so ok is false.
                        if (valence2 + valence4 == valence3 + valence5)
                        {
                            double length1 = (edge1.EndPoint.DistanceBetween(edge45.EndPoint));
                            if (edge23.EndPoint.DistanceBetween(edge64.EndPoint) < length1)
                                ok = false;
                        }
                        if (valence2 + valence4 > valence3 + valence5)
                            ok = false;
                        if (edge1 == edge23 || edge1 == edge45 || edge1 == edge64 ||
                            edge23 == edge45 || edge23 == edge64 || edge45 == edge64 )
                            IwAssert.Fails("FixValence4VerticesOnTriangleMesh");
                        // Later spokes are checked for disposal because an earlier removal may
                        // already have consumed them.
                        poly.RemoveEdgeBetweenCoplanarFaces(edge1, true);
                        if (!edge23.IsDisposed)
                            poly.RemoveEdgeBetweenCoplanarFaces(edge23, true);
                        if (!edge45.IsDisposed)
                            poly.RemoveEdgeBetweenCoplanarFaces(edge45, true);
                        if (!edge64.IsDisposed)
                            poly.RemoveEdgeBetweenCoplanarFaces(edge64, true);
                        // ok picks which pair of saved rim edges the new manifold edge is drawn
                        // between.
                        if (ok)
                        {
                            edge12.PolyFace.MakeManifoldEdgeAdvanced(poly, edge12, edge56, false, false, true, ref newEdge, ref newLoop, ref newFace, false);
                        }
                        else
                        {
                            edge31.PolyFace.MakeManifoldEdgeAdvanced(poly, edge31, edge67, false, false, true, ref newEdge, ref newLoop, ref newFace, false);
                        }
                    }
                }
            }
        }

        // A PolyBrep should not have any vertices with valance greater than 6 after calling this function.
        internal static void FixValence7AndUpVerticesOnTriangleMesh(IwPolyBrep poly)
        {
            bool good = false;
            int repeatCount = 0;
            IwPolyEdge newEdge = null;
            IwPolyLoop newLoop = null;
            IwPolyFace newFace = null;
            while (!good)
            {
                // At most six passes run; a pass that changes nothing ends the loop early.
                if (repeatCount > 5)
                    break;
                repeatCount++;
                good = true;
                IwTArray<IwPolyVertex> verts = poly.GetPolyVertices();
                int nThreads = Environment.ProcessorCount;
                int len = verts.Size;
                var part = Partitioner.Create(0, len, Math.Max(1, len / nThreads));
                IwTArray<IwPolyVertex> highValence = new IwTArray<IwPolyVertex>();
                // Interior vertices with valence above 6 are collected in parallel, each range
                // filling a local list that is appended under the lock.
                Parallel.ForEach(part, (range, loopState) =>
                {
                    IwTArray<IwPolyVertex> highValenceLocal = new IwTArray<IwPolyVertex>();
                    IwSolutionArray sol = new IwSolutionArray(5);
                    for (int i = range.Item1; i < range.Item2; i++)
                    {
                        IwPolyVertex vert = verts[i];
                        // Lamina vertices are skipped, since a boundary vertex's valence does not
                        // count a full ring.
                        if (vert.IsLaminaVertex() || vert.ComputeValence() <= 6)
                            continue;
                        highValenceLocal.Add(vert);
                    }
                    lock (highValence)
                    {
                        highValence.Append(highValenceLocal);
                    }
                }
                    );
                IwTArray<int> elements = new IwTArray<int>();
                IwTArray<IwPolyEdge> pes = new IwTArray<IwPolyEdge>();
                foreach (IwPolyVertex vert in highValence)
                {
                    int originalValence = vert.ComputeValence();
                    if (originalValence <= 6)
                        continue;
                    // The first two spokes are appended again so that the window below wraps
                    // around. For valence 7, spokes e0 to e6 become e0 to e6, e0, e1, and every
                    // spoke is checked once between its two neighbours.
                    vert.GetStartingPolyEdgesCCW(pes);
                    pes.Add(pes.FirstElement);
                    pes.Add(pes[1]);
                    elements.SetSize(pes.Size);
                    for (int j = 0; j < pes.Size; j++)
                    {
                        elements[j] = pes[j].EndVertex.ComputeValence();
                    }
                    IwPolyEdge target = null;
                    for (int j = 2; j < elements.Size; j++)
                    {
                        int prevValence = elements[j - 2];
                        int nextValence = elements[j];
                        // A spoke is a target when the neighbours on both sides have valence below
                        // originalValence - 1; the last match wins.
                        if (prevValence < originalValence - 1 && nextValence < originalValence - 1)
                            target = pes[j - 1];
                    }
                    if (target != null && !target.IsDisposed)
                    {
                        IwPolyEdge ccwEdge = target.CCWPolyEdge;
                        IwPolyEdge cwEdge = target.CWPolyEdge;

                        // Removing the target merges its two faces, and the new edge between
                        // ccwEdge.CWPolyEdge and cwEdge rotates the diagonal away from the vertex,
                        // lowering its valence by one.
                        poly.RemoveEdgeBetweenCoplanarFaces(target, true);
                        if (ccwEdge.IsDisposed || cwEdge.IsDisposed)
                            IwAssert.Fails("FixValence7AndUpVerticesOnTriangleMesh");
                        else
                        {
                            IwPolyEdge nextEdge = cwEdge.CCWPolyEdge;
                            ccwEdge.PolyFace.MakeManifoldEdgeAdvanced(poly, ccwEdge.CWPolyEdge, cwEdge, false, false, true, ref newEdge, ref newLoop, ref newFace, false);
                            // Any change requests another pass, because neighbouring valences have
                            // shifted.
                            good = false;
                        }
                    }
                }
            }
        }
        #endregion

        #region Dispose
        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    // Points, neighbour lists (with their inner lists), weights and per-point
                    // normal lists are disposed and cleared, so any outside holders of these
                    // arrays must not use them afterwards.
                    if (m_points != null)
                    {
                        m_points.Dispose();
                        m_points = null;
                    }
                    if (m_adjacencyArray != null)
                    {
                        m_adjacencyArray.DisposeContents();
                        m_adjacencyArray.Dispose();
                        m_adjacencyArray = null;
                    }
                    if (m_pointWeights != null)
                    {
                        m_pointWeights.Dispose();
                        m_pointWeights = null;
                    }

                    if (m_normalVectorsAtPoints != null)
                    {
                        m_normalVectorsAtPoints.DisposeContents();
                        m_normalVectorsAtPoints.Dispose();
                        m_normalVectorsAtPoints = null;
                    }
                }
                // The flag is set even when disposing is false, so a second call does nothing.
                base.IsDisposed = true;
            }
        }
        #endregion
        #region Rhino Testing Functions
        /// <summary>
        /// Drawing helper: d() draws the adjacency, and with type 1 each normal is also drawn at
        /// its point at a tenth of its length.
        /// </summary>
        public void Draw(int type = 0)
        {
            d();
            if (type == 1 && Normals != null)
            {
                for (int i = 0; i < Normals.Size; i++)
                {
                    IwVector3d v = Normals[i];
                    v = v / 10.0;
                    v.Draw(Points[i]);
                }
            }
        }

        /// <summary>
        /// Draws every normal scaled by the factor at its point; Normals and Points must be set and
        /// of equal size.
        /// </summary>
        public void DrawNormals(double scale)
        {
            d();
            for (int i = 0; i < Normals.Size; i++)
            {
                IwVector3d v = Normals[i];
                v = v * scale;
                v.Draw(Points[i]);
            }
            Gfx.Show(false);
        }


        /// <summary>
        /// Draws the adjacency lists over the points through IwPointCloud.DrawAdjacency, then calls
        /// Gfx.Show(false).
        /// </summary>
        public void d()
        {
            IwPointCloud.DrawAdjacency(m_adjacencyArray, m_points);
            Gfx.Show(false);
        }
        #endregion
    }
        #endregion
}
