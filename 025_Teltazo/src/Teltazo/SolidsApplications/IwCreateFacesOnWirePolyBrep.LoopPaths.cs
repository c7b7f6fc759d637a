/*
 * Builds and checks candidate face loops in a wire poly-brep, and prunes its wire vertices. A
 * depth-first search extends a path of faceless edges from a start edge until the path returns to
 * its first vertex. Each closed path is checked for reused faces and for chord edges, and one path
 * is picked by loop quality. FindEdgeLoop falls back on that search when its own face walk gives a
 * long or flagged loop. Other methods delete low-valence or tightly angled wire vertices with
 * their edges, drop VertexNormals entries for vertices that are gone, and pair nearby vertices
 * with similar normals for merging. Poly and the VertexNormals map are shared state that these
 * methods read and change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Mesh;
using System.Collections.Concurrent;

namespace Teltazo.SolidsApplications
{
    internal partial class IwCreateFacesOnWirePolyBrep
    {
        /// <summary>
        /// Decides whether two wire edges cross near their interiors. Edges that share an end
        /// vertex never count. Edge1 also does not count when the mean of its two end-vertex
        /// normals faces away from normEdge1Average. Otherwise, some closest-point pair of the two
        /// segments must lie within a fifth of the mean edge length, with both parameters inside
        /// (0.01, 0.99). Example: lengths 10 and 6 give maxDist 8, so a gap of up to 1.6 still
        /// counts as a crossing.
        /// </summary>
        internal bool DoEdgesCross(
            IwPolyEdge edge1,
            IwPolyEdge edge2,
            IwVector3d normEdge1Average
            )
        {
            // The far end of each edge is read as Radial.StartVertex, so these two tests cover all
            // four pairings of end vertices.
            if ((edge1.StartVertex == edge2.StartVertex) || (edge1.StartVertex == edge2.EndVertex))
                return false;
            if ((edge1.Radial.StartVertex == edge2.StartVertex) || (edge1.Radial.StartVertex == edge2.EndVertex))
                return false;

            // edges must be pointing towords the same normal direction
            double dot = normEdge1Average.Dot((VertexNormals[edge1.StartVertex] + VertexNormals[edge1.Radial.StartVertex]) / 2);
            // A negative dot means edge1's averaged vertex normal points opposite to the given
            // average normal.
            if (dot < 0)
                return false;

            double[] s = new double[4];
            double[] t = new double[4];
            double[] dist = new double[4];

            // Mean of the two edge lengths; the distance cut-off in the loop below is a fifth of
            // it.
            double maxDist = (edge1.Length() + edge2.Length()) / 2.0;

            int num;

            // num receives how many closest-point pairs were found. For each pair, s, t and dist
            // hold the parameter on edge1, the parameter on edge2 and the gap, with room for four
            // pairs.
            IwGeometryUtilities.SegmentSegmentClosestPoint(
                edge1.StartPoint,
                edge1.Radial.StartPoint,
                edge2.StartPoint,
                edge2.Radial.StartPoint,
                edge1.Tolerance,
                out num,
                s,
                t,
                dist
                );

            for (int i = 0; i < num; i++)
            {
                // within 1/5th of the average length
                if (dist[i] > (maxDist / 5.0))
                    continue;
                // Parameters within 1% of either end are treated as meeting at an endpoint rather
                // than crossing.
                if (s[i] < 0.01)
                    continue;
                if (s[i] > 0.99)
                    continue;
                if (t[i] < 0.01)
                    continue;
                if (t[i] > 0.99)
                    continue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Deletes two wire edges that leave the same vertex, then the vertex itself, which is
        /// expected to be standalone once both edges are gone. If the edges start at different
        /// vertices, it asserts and changes nothing.
        /// </summary>
        internal void DeleteTwoEdgeCorner(
            IwPolyEdge edge1,
            IwPolyEdge edge2)
        {
            IwPolyVertex otherVertex1 = edge1.Radial.StartVertex;
            IwPolyVertex otherVertex2 = edge2.Radial.StartVertex;

            IwPolyVertex sharedVertex1 = edge1.StartVertex;
            IwPolyVertex sharedVertex2 = edge2.StartVertex;

            if(sharedVertex1 != sharedVertex2)
            {
                IwAssert.Fails();
                return;
            }

            Poly.DeleteWireEdge(edge1);
            Poly.DeleteWireEdge(edge2);
            Poly.DeleteStandalonePolyVertex(sharedVertex1);
        }

        /// <summary>
        /// Removes a vertex together with every wire edge that starts at it. The edges are gathered
        /// into a local array before any deletion. The vertex is deleted last, after all its
        /// starting edges are gone.
        /// </summary>
        internal void DeleteWireVertexAndEdges(IwPolyVertex vertex)
        {
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            vertex.GetStartingPolyEdges(edges);
            foreach (IwPolyEdge edge in edges)
            {
                Poly.DeleteWireEdge(edge);
            }
            Poly.DeleteStandalonePolyVertex(vertex);
        }

        /// <summary>
        /// Finds the best valid loop of edges starting at the start edge with at most
        /// maxEdgesInLoop edges.
        /// </summary>
        internal void FindEdgeLoopForFace(
            IwPolyEdge startEdge,
            IwTArray<IwPolyEdge> edgeLoop,
            int maxEdgesInLoop,
            out bool possibleIssue
            )
        {
            // possibleIssue is never set true here. An empty edgeLoop on return means no loop was
            // chosen within maxEdgesInLoop edges.
            possibleIssue = false;
            edgeLoop.ReSet();

            double tolerance = Poly.Tolerance;

            var possibleLoopPath = FindShortestLoopPath(startEdge, maxEdgesInLoop);
            if (possibleLoopPath != null)
            {
                edgeLoop.ReSet();
                edgeLoop.Append(possibleLoopPath);
                // The search hands back its own array, so it is disposed once its edges are copied
                // into edgeLoop.
                possibleLoopPath.Dispose();
            }
        }


        /// <summary>
        /// Assumes that the start edge is not connected to a face.
        /// Finds a set of edges that sequentially connect together using the cw/ccw vectors
        /// until it ends back at the start edge.
        /// </summary>
        internal void FindEdgeLoop(
            IwPolyEdge startEdge,
            IwTArray<IwPolyEdge> edgeLoop,
            out bool possibleIssue
            )
        {
            possibleIssue = false;
            edgeLoop.ReSet();

            double tolerance = Poly.Tolerance;

            // Walks from edge to edge with GetNextEdgeInFace, which is also given the loop
            // gathered so far.
            IwPolyEdge edge = startEdge;
            while (edge != null)
            {
                // Meeting an edge already in the loop means the walk cycled without reaching
                // startEdge, so the result is flagged.
                if (edgeLoop.DoesContainElement(edge))
                    possibleIssue = true;

                edgeLoop.Add(edge);
                // Caps the walk at 21 edges, so a cycle that never returns to startEdge still
                // ends.
                if (edgeLoop.Size > 20)
                    break;

                bool possibleIssue2;
                edge = GetNextEdgeInFace(edge, edgeLoop, out possibleIssue2);
                if (possibleIssue2)
                    possibleIssue = true;
                // A dead end yields an empty loop, which callers see as no loop found.
                if (edge == null)
                {
                    edgeLoop.ReSet();
                    return;
                }
                if (edge == startEdge)
                    break;
            }

            // Loops longer than 5 edges, including walks cut off at 21, and flagged loops are
            // replaced by the bounded search when it returns a loop. Otherwise the walked loop and
            // its flag are kept.
            if (edgeLoop.Size > 5 || possibleIssue == true)
            {
                // If the followed loop is too long or suspicious, we run an algorithm that
                // searches the possible loop paths from the start edge and keeps the best
                // valid one found.
                int maxNumEdges = 5;
                var possibleLoopPath = FindShortestLoopPath(startEdge, maxNumEdges);
                if (possibleLoopPath != null)
                {
                    edgeLoop.ReSet();
                    edgeLoop.Append(possibleLoopPath);
                    possibleLoopPath.Dispose();
                    // The flag is only cleared when the replacement fits within the 5-edge limit.
                    if (edgeLoop.Size <= 5)
                    {
                        possibleIssue = false;
                    }
                }
            }
        }

        /// <summary>
        /// Finds the possible loops of edges starting with startEdge and returns the chosen one.
        /// </summary>
        internal IwTArray<IwPolyEdge> FindShortestLoopPath(
            IwPolyEdge startEdge,
            int maxEdgesInLoop
            )
        {
            // Seeds the path with startEdge, which RecursiveFindLoopPath then extends. A non-null
            // result is a new array owned by the caller, who must dispose it.
            IwTArray<IwPolyEdge> currentLoopPath = new IwTArray<IwPolyEdge>();

            currentLoopPath.Add(startEdge);

            return RecursiveFindLoopPath(currentLoopPath, maxEdgesInLoop);
        }

        /// <summary>
        /// Checks a closed loop path for use as a face with three tests. First, when
        /// normalMatchAngle is positive, corner normals are compared against VertexNormals. Second,
        /// no face may be shared by two loop edges. Third, no existing edge may cut across the
        /// loop.
        /// </summary>
        internal bool IsValidLoopPathNonManifold(
            IwTArray<IwPolyEdge> loopPath,
            double normalMatchAngle)
        {
            IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
            IwTArray<int> faceCount = new IwTArray<int>();
            IwTArray<IwPolyFace> facesOnEdge = IwPolyFace.CreateArray();

            // Various things that may not be valid about the loop path.
            // 1) It is already filled with edges connecting from edge.parentface()->otherparentface()
            //     If there are multiple edges that are connecting in such a wasy, then we disallow the path.
            // 2) If the angle between successive edges is greater than 135 degrees we skip the normal check
            // 3) We verify that the normals of a given edge are similar to the vertex normals.
            //     If they differ by more than normalMatchAngle then we disallow it.

            foreach (IwPolyEdge edge in loopPath)
            {
                // The corner test runs over the whole loop and does not depend on the current
                // outer edge.
                if (normalMatchAngle > 0)
                {
                    for (int j = 0; j < loopPath.Size; j++)
                    {
                        IwPolyEdge edge1 = loopPath[j];
                        // GetWithWrapAround pairs the last edge with the first, so the closing
                        // corner is tested too.
                        IwPolyEdge edge2 = loopPath.GetWithWrapAround(j + 1);
                        IwVector3d edge1CWVector = edge1.CWVector;
                        IwVector3d edge2CCWVector = edge2.CCWVector;

                        // Skip if angle between is greater
                        if (edge2CCWVector.AngleBetweenInDegrees(edge1CWVector) > 135)
                            continue;

                        // The corner normal is the product of edge2's CCW vector and edge1's CW
                        // vector. A near-zero length means the vectors are parallel, and the path
                        // is rejected.
                        IwVector3d face1Normal = edge2CCWVector * edge1CWVector;
                        if (face1Normal.LengthSquared() < 1e-24)
                            return false;
                        face1Normal.Unitize();


                        // The corner's vertex is where edge2 starts. A zero normal there rejects
                        // the path; otherwise the corner normal must lie within normalMatchAngle
                        // degrees of it.
                        IwVector3d vertexNormal1 = VertexNormals[edge2.StartVertex];
                        if (vertexNormal1.LengthSquared() < 1e-24)
                            return false;
                        if (face1Normal.AngleBetweenInDegrees(vertexNormal1) > normalMatchAngle)
                            return false;
                    }
                }

                // If the new edge will have two radial faces then this will not be a good loop path.
                edge.GetAllRadialFacesNonManifold(facesOnEdge);

                // faces and faceCount are parallel arrays. Across all edges seen so far, they
                // tally how often each face appears around an edge.
                foreach (IwPolyFace face in facesOnEdge)
                {
                    int findex;
                    if (faces.FindElement(face, out findex))
                    {
                        faceCount[findex]++;
                    }
                    else
                    {
                        faces.Add(face);
                        faceCount.Add(1);
                    }
                }
                // The tally is checked after each edge, so the path fails as soon as any face has
                // been counted twice.
                foreach (int count in faceCount)
                {
                    if (count >= 2)
                    {
                        return false;
                    }
                }
            }

            IwTArray<IwPolyEdge> tempL = new IwTArray<IwPolyEdge>();
            // Chord test for loops of 4 or more edges: an existing oriented edge from edge j's
            // start to a vertex further along the loop rejects the path. The reach grows with loop
            // size: 2 steps for 4 edges, 2 and 3 for 5, and 2, 3 and 4 for 6 or more. Example: for
            // loop a-b-c-d-e, j at a looks for edges from a to c and from a to d.
            if (loopPath.Size > 3)
            {
                for (int j = 0; j < loopPath.Size; j++)
                {
                    IwPolyEdge edge1 = loopPath[j];
                    IwPolyEdge edge2 = loopPath.GetWithWrapAround(j + 1);
                    edge1.StartVertex.FindOrientedPolyEdgesBetween(edge2.EndVertex, tempL);
                    if (tempL.Size > 0)
                    {
                        return false;
                    }
                    if (loopPath.Size > 4)
                    {
                        IwPolyEdge edge3 = loopPath.GetWithWrapAround(j + 2);
                        edge1.StartVertex.FindOrientedPolyEdgesBetween(edge3.EndVertex, tempL);
                        if (tempL.Size > 0)
                        {
                            return false;
                        }
                    }
                    if (loopPath.Size > 5)
                    {
                        IwPolyEdge edge4 = loopPath.GetWithWrapAround(j + 3);
                        edge1.StartVertex.FindOrientedPolyEdgesBetween(edge4.EndVertex, tempL);
                        if (tempL.Size > 0)
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Runs the same face and chord tests as IsValidLoopPathNonManifold, but without the normal
        /// test. Only the single face on each edge's radial is counted.
        /// </summary>
        internal bool IsValidLoopPath(
            IwTArray<IwPolyEdge> loopPath)
        {
            IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
            IwTArray<int> faceCount = new IwTArray<int>();

            // Various things that may not be valid about the loop path.
            // 1) It is already filled with edges connecting from edge.parentface()->otherparentface()
            //     If there are multiple edges that are connecting in such a wasy, then we disallow the path.

            foreach (IwPolyEdge edge in loopPath)
            {
                // Edges with no radial, or whose radial has no face, add nothing to the tally.
                if (edge.Radial == null)
                    continue;
                IwPolyFace otherRadialFace = edge.Radial.PolyFace;
                if (otherRadialFace == null)
                    continue;
                int findex;
                if (faces.FindElement(otherRadialFace, out findex))
                {
                    faceCount[findex]++;
                }
                else
                {
                    faces.Add(otherRadialFace);
                    faceCount.Add(1);
                }
            }
            // Rejects the path when one face lies across from two or more of its edges.
            foreach (int count in faceCount)
            {
                if (count >= 2)
                {
                    return false;
                }
            }

            IwTArray<IwPolyEdge> tempL = new IwTArray<IwPolyEdge>();
            // Chord test as in IsValidLoopPathNonManifold: rejects the path when an oriented edge
            // joins a loop vertex to one two, three or four steps ahead, with the reach set by
            // loop size.
            if (loopPath.Size > 3)
            {
                for (int j = 0; j < loopPath.Size; j++)
                {
                    IwPolyEdge edge1 = loopPath[j];
                    IwPolyEdge edge2 = loopPath.GetWithWrapAround(j + 1);
                    edge1.StartVertex.FindOrientedPolyEdgesBetween(edge2.EndVertex, tempL);
                    if (tempL.Size > 0)
                    {
                        return false;
                    }
                    if (loopPath.Size > 4)
                    {
                        IwPolyEdge edge3 = loopPath.GetWithWrapAround(j + 2);
                        edge1.StartVertex.FindOrientedPolyEdgesBetween(edge3.EndVertex, tempL);
                        if (tempL.Size > 0)
                        {
                            return false;
                        }
                    }
                    if (loopPath.Size > 5)
                    {
                        IwPolyEdge edge4 = loopPath.GetWithWrapAround(j + 3);
                        edge1.StartVertex.FindOrientedPolyEdgesBetween(edge4.EndVertex, tempL);
                        if (tempL.Size > 0)
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// A depth first search to find all possible edge loop paths from startEdge.
        /// </summary>
        internal IwTArray<IwPolyEdge> RecursiveFindLoopPath(
            IwTArray<IwPolyEdge> currentLoopPath,
            int maxEdges)
        {
            // The path starts at the first edge's start vertex. The last edge's radial starts at
            // the path's current end, so without a radial the path cannot continue.
            IwPolyVertex startVertex = currentLoopPath.FirstElement.StartVertex;
            IwPolyEdge lastEdge = currentLoopPath.LastElement.Radial;
            if (lastEdge == null)
                return null;

            IwPolyVertex endVertex = lastEdge.StartVertex;

            // If the end vertex of the last edge is the first vertex, then we are done and there is a possible valid loop path.
            if (endVertex == startVertex)
            {
                // A closed path returns a copy, leaving currentLoopPath to its caller.
                if (IsValidLoopPath(currentLoopPath))
                {
                    return new IwTArray<IwPolyEdge>(currentLoopPath);
                }
                return null;
            }

            // Depth limit: an unclosed path of maxEdges edges is abandoned, so no returned loop
            // has more than maxEdges edges.
            if (currentLoopPath.Size >= maxEdges)
                return null;

            IwTArray<IwPolyEdge> verticesStartingEdges = new IwTArray<IwPolyEdge>();
            endVertex.GetStartingPolyEdges(verticesStartingEdges);

            IwTArray<IwTArray<IwPolyEdge>> possibleValidLoops = new IwTArray<IwTArray<IwPolyEdge>>();

            IwTArray<IwPolyEdge> sortedStartingEdges = new IwTArray<IwPolyEdge>();
            IwTArray<double> distFromFirst = new IwTArray<double>();


            // Candidates are faceless edges leaving the end vertex, other than the radial of the
            // last edge, which would lead straight back.
            for (int j = 0; j < verticesStartingEdges.Size; j++)
            {
                IwPolyEdge edge = verticesStartingEdges[j];
                if (edge.PolyFace == null && edge != lastEdge)
                {
                    IwVector3d edgeStartPt = edge.Radial.StartPoint;
                    double distVal = edgeStartPt.DistanceBetween(startVertex.Point);

                    // Insert the edge in the correct sorted order
                    int mIdx = 0;
                    // Insertion sort by the distance from each edge's far end to startVertex,
                    // nearest first. An edge goes before the first entry at equal or greater
                    // distance. Example: with distances [1, 3], a new distance of 2 lands at index
                    // 1.
                    for (int m = 0; m < distFromFirst.Size; m++)
                    {
                        if (distVal > distFromFirst[m])
                        {
                            mIdx = m + 1;
                            continue;
                        }
                        break;
                    }
                    sortedStartingEdges.InsertAt(mIdx, edge);
                    distFromFirst.InsertAt(mIdx, distVal);
                }
            }
            foreach (IwPolyEdge edge in sortedStartingEdges)
            {
                // Each branch extends its own copy of the path, so sibling branches never see each
                // other's edges.
                IwTArray<IwPolyEdge> newLoop = new IwTArray<IwPolyEdge>();
                newLoop.Append(currentLoopPath);
                newLoop.Add(edge);

                IwTArray<IwPolyEdge> result = RecursiveFindLoopPath(newLoop, maxEdges);
                if (result != null)
                {
                    possibleValidLoops.Add(result);
                }
            }

            // if we have several, get the loop path with the best quality.
            int shortestEdgeIdx = -1;
            // With several candidates, each full-length one is scored by ComputeEdgeLoopQuality
            // with a 45-degree corner threshold, and the highest score wins. Because the
            // comparison is strict, a tie keeps the earlier candidate in nearest-first order.
            if (possibleValidLoops.Size > 1)
            {
                double bestLoopQuality = -1.7976931348623158e+307;
                for (int i = 0; i < possibleValidLoops.Size; i++)
                {
                    IwTArray<IwPolyEdge> aLoopPath = possibleValidLoops[i];
                    bool possibleIssue;

                    double arbitraryMinAngle = 45;
                    // Candidates with fewer than maxEdges edges are not scored and cannot be
                    // chosen.
                    if (aLoopPath.Size < maxEdges)
                        continue;

                    double normalDev;
                    double loopQuality = ComputeEdgeLoopQuality(
                        aLoopPath,
                        arbitraryMinAngle, // Min min corner angle, less than this we penalize.
                        out possibleIssue,
                        out normalDev);

                    if (loopQuality > bestLoopQuality)
                    {
                        bestLoopQuality = loopQuality;
                        shortestEdgeIdx = i;
                    }
                }
            }
            else if (possibleValidLoops.Size == 1)
            {
                // A lone candidate is kept only when it has at least maxEdges edges.
                if (possibleValidLoops[0].Size < maxEdges)
                {
                    shortestEdgeIdx = -1;
                }
                else
                {
                    shortestEdgeIdx = 0;
                }
            }

            IwTArray<IwPolyEdge> shortestLoopToReturn = null;
            if (shortestEdgeIdx >= 0)
            {
                shortestLoopToReturn = possibleValidLoops[shortestEdgeIdx];
                // The chosen loop is detached before DisposeContents frees the other candidates,
                // so ownership passes to the caller. When nothing qualifies, null is returned.
                possibleValidLoops[shortestEdgeIdx] = null;
            }
            possibleValidLoops.DisposeContents();
            return shortestLoopToReturn;
        }


        /// <summary>
        /// Computes the average normal of the edgeLoopPath (the direction that the
        /// face will face) and also returns the minimum corner angle of the edge loop path.
        /// </summary>
        internal IwVector3d ComputeLoopNormal(
            IwTArray<IwPolyEdge> loopPath,
            out double minCornerAngleDeg)
        {
            // Starts at a huge value and stays there when no corner has two non-degenerate sides.
            double minCornerAngle = 1.7976931348623158e+307;

            IwVector3d avgNorm = IwVector3d.Zero;
            // p0, p1 and p2 are successive loop vertices. Seeding with the starts of the last two
            // edges makes the first corner the one at the last edge's start, which closes the
            // loop. The loop therefore needs at least two edges.
            IwVector3d p0 = loopPath.NextToLastElement.StartPoint;  // wrap around to first edge.
            IwVector3d p1 = loopPath.LastElement.StartPoint;
            IwVector3d p2;
            for (int i = 0; i < loopPath.Size; i++)
            {
                p2 = loopPath[i].StartPoint;
                IwVector3d A = p0 - p1;
                IwVector3d B = p2 - p1;
                // The corner normal is the product of the next-side and previous-side vectors. For
                // a square loop, every corner angle is 90 degrees and all four unit normals agree.
                IwVector3d norm = B * A;
                if (A.LengthSquared() > 1e-24 && B.LengthSquared() > 1e-24)
                {
                    double angle = A.AngleBetweenInDegrees(B);
                    if (angle < minCornerAngle)
                        minCornerAngle = angle;

                }
                // Unit normals are summed, so each non-degenerate corner counts equally regardless
                // of its edge lengths.
                if (norm.Length() > 1e-12)
                {
                    norm.Unitize();
                    avgNorm += norm;
                }
                p0 = p1;
                p1 = p2;
            }
            minCornerAngleDeg = minCornerAngle;

            // If the unit normals cancel out or every corner is degenerate, a zero vector is
            // returned instead of a direction.
            if (avgNorm.Length() > 1e-12)
            {
                avgNorm.Unitize();
            }
            else
            {
                avgNorm.Set(0, 0, 0);
            }
            return avgNorm;
        }
        /// <summary>
        /// Any vertex with a valence less than 3 must be deleted because it connects
        /// two edges together that originally lay in a straight line.
        /// </summary>
        internal void RemoveVerticesWithOnlyTwoEdges(
            bool boundaryEdges,
            HashSet<IwPolyVertex> creaseVertices)
        {
            // don't do this on boundary edges
            if (boundaryEdges)
                return;

            int numRemoved = 0;

            IwTArray<IwPolyVertex> vertices = Poly.GetPolyVertices();
            IwTArray<IwPolyEdge> wireEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwVector3d> outgoingVectors = new IwTArray<IwVector3d>();

            HashSet<IwPolyVertex> loopVertices = new HashSet<IwPolyVertex>();
            IwTArray<IwPolyVertex> orderedLoopVertices = new IwTArray<IwPolyVertex>();
            IwTArray<IwPolyEdge> orderedInternalEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyVertex> externalVerticesInLoop = new IwTArray<IwPolyVertex>();

            foreach (IwPolyVertex v in vertices)
            {
                // The vertex list is taken once, but each valence is computed when its vertex is
                // reached. Deleting one vertex's edges can therefore drop a later neighbour to
                // valence 2 or below, and that neighbour is removed in the same pass.
                int valence = v.ComputeValence();
                if (valence > 2)
                    continue;

                // Crease vertices are kept whatever their valence.
                if (creaseVertices.Contains(v))
                    continue;

                // Isolated or dangling vertices, with valence 0 or 1, are removed along with their
                // edges.
                if (valence < 2)
                {
                    ++numRemoved;
                    DeleteWireVertexAndEdges(v);
                    continue;
                }

                v.GetStartingPolyEdges(wireEdges);                
                outgoingVectors.ReSet();
                orderedInternalEdges.ReSet();

                loopVertices.Clear();
                orderedLoopVertices.ReSet();
                externalVerticesInLoop.ReSet();

                double maxOutgoingLength = 0;
                foreach (IwPolyEdge edge in wireEdges)
                {
                    IwVector3d outgoingVector = edge.CCWVector;
                    maxOutgoingLength = Math.Max(maxOutgoingLength, outgoingVector.Length());
                    outgoingVectors.Add(outgoingVector);
                    loopVertices.Add(edge.EndVertex);
                    externalVerticesInLoop.Add(edge.EndVertex);
                    orderedInternalEdges.Add(edge);
                }
                loopVertices.Add(v);
                externalVerticesInLoop.Add(v);

                double angleBetween1 = outgoingVectors[0].AngleBetweenInDegrees(outgoingVectors[1]);

                // A valence-2 vertex is also removed together with both its edges; no replacement
                // edge is added here.
                ++numRemoved;
                DeleteWireVertexAndEdges(v);
            }
        }


        /// <summary>
        /// Deletes each valence-3 vertex, with its edges, when two of its outgoing edge directions
        /// are less than 15 degrees apart. As above, valence is read when each vertex is reached.
        /// Example: pairwise angles of 10, 120 and 130 give minAngle 10, so the vertex goes; 60,
        /// 150 and 150 keep it.
        /// </summary>
        internal void FixupValence3WireVertices()
        {
            int numRemoved = 0;

            IwTArray<IwPolyVertex> vertices = Poly.GetPolyVertices();
            IwTArray<IwPolyEdge> wireEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwVector3d> outgoingVectors = new IwTArray<IwVector3d>();

            HashSet<IwPolyVertex> loopVertices = new HashSet<IwPolyVertex>();
            IwTArray<IwPolyVertex> orderedLoopVertices = new IwTArray<IwPolyVertex>();
            IwTArray<IwPolyEdge> orderedInternalEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyVertex> externalVerticesInLoop = new IwTArray<IwPolyVertex>();

            foreach (IwPolyVertex v in vertices)
            {
                if (v.ComputeValence() != 3)
                    continue;

                v.GetStartingPolyEdges(wireEdges);
                outgoingVectors.ReSet();
                orderedInternalEdges.ReSet();

                loopVertices.Clear();
                orderedLoopVertices.ReSet();
                externalVerticesInLoop.ReSet();

                double maxOutgoingLength = 0;
                foreach (IwPolyEdge edge in wireEdges)
                {
                    IwVector3d outgoingVector = edge.CCWVector;
                    maxOutgoingLength = Math.Max(maxOutgoingLength, outgoingVector.Length());
                    outgoingVectors.Add(outgoingVector);
                    loopVertices.Add(edge.EndVertex);
                    externalVerticesInLoop.Add(edge.EndVertex);
                    orderedInternalEdges.Add(edge);
                }
                loopVertices.Add(v);
                externalVerticesInLoop.Add(v);

                // Three pairwise angles between the CCW vectors of the three starting edges; only
                // the smallest decides.
                double angleBetween1 = outgoingVectors[0].AngleBetweenInDegrees(outgoingVectors[1]);
                double angleBetween2 = outgoingVectors[0].AngleBetweenInDegrees(outgoingVectors[2]);
                double angleBetween3 = outgoingVectors[1].AngleBetweenInDegrees(outgoingVectors[2]);

                double maxAngle = Math.Max(angleBetween3, Math.Max(angleBetween1, angleBetween2));
                double minAngle = Math.Min(angleBetween3, Math.Min(angleBetween1, angleBetween2));

                if (minAngle >= 15)
                    continue;

                ++numRemoved;
                DeleteWireVertexAndEdges(v);
            }
        }

        /// <summary>
        /// Removes VertexNormals values for vertices that no longer believed to exist
        /// </summary>
        internal void CleanupVertexNormals()
        {
            // Dead keys are collected during enumeration and removed afterwards, so VertexNormals
            // is never changed while it is being enumerated.
            HashSet<IwPolyVertex> setVertices = Poly.GetPolyVertices().CreateHashSet();
            IwTArray<IwPolyVertex> deadVertices = new IwTArray<IwPolyVertex>();

            foreach (var kvp in VertexNormals)
            {
                IwPolyVertex v = kvp.Key;
                if (!setVertices.Contains(v))
                    deadVertices.Add(v);
            }

            foreach (IwPolyVertex v in deadVertices)
            {
                VertexNormals.Remove(v);
            }
        }

        /// <summary>
        /// Finds vertices from the polyBrep that are within some relative distance of another vertex
        /// and are in the same general direction according to their normals.  The result
        /// is a variety of source vertex ~ destination vertex pairs that we can merge together
        /// to remove small faces.
        /// </summary>
        internal Dictionary<IwPolyVertex, IwPolyVertex> FindVertexVertexMerges(
            IwPolyBrep poly,
            double distanceRatio)
        {
            // The tree's bounds come from Poly's bounding box grown by 1%, so vertices lying on
            // the box's faces still fall inside.
            IwExtent3d extent = default(IwExtent3d);
            Poly.CalculateBoundingBox(ref extent);
            extent.ExpandRelative(0.01); // increase by 1%

            IwTree<IwAObject> vertexTree = new IwTree<IwAObject>(extent);
            IwTArray<IwPolyVertex> allVerts = Poly.GetPolyVertices();
            foreach (IwPolyVertex vertex in allVerts)
            {
                IwExtent3d vertexExtent = new IwExtent3d(vertex.Point);
                // Each vertex is stored as a zero-size box at its point, so box queries return
                // vertices whose points fall in the query box.
                vertexTree.AddToSpatialTree(vertexExtent, vertex);
            }


            Dictionary<IwPolyVertex, IwPolyVertex> mergePair = new Dictionary<IwPolyVertex, IwPolyVertex>();
            HashSet<IwPolyVertex> mergedVerts = new HashSet<IwPolyVertex>();


            // Index ranges are sized to give about one chunk per processor, with at least one
            // vertex per chunk. Example: 1000 vertices on 8 processors give ranges of 125.
            int chunkSize = Environment.ProcessorCount;
            int sizeParallel = allVerts.Size;

            Parallel.ForEach(Partitioner.Create(0, sizeParallel, Math.Max(1, sizeParallel / chunkSize)), range =>
            {
                int start = range.Item1;
                int end = range.Item2;
                // possibles and edges are scratch arrays made once per range, so threads never
                // share them.
                IwTArray<IwAObject> possibles = new IwTArray<IwAObject>();
                IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();

                for (int i = start; i < end; ++i)
                {
                    IwPolyVertex v = allVerts[i];
                    v.GetStartingPolyEdges(edges);
                    double averageEdgeLength = 0;
                    foreach (IwPolyEdge edge in edges)
                    {
                        averageEdgeLength += edge.Length();
                    }
                    // The search radius is distanceRatio times the mean length of the vertex's
                    // starting edges. With a mean of 2 and a ratio of 0.25, the box reaches 0.5
                    // beyond the point on each axis.
                    averageEdgeLength = averageEdgeLength / edges.Size;

                    IwExtent3d extentV;
                    lock (mergePair)
                    {
                        extentV = new IwExtent3d(v.Point);
                    }
                    extentV.ExpandAbsolute(averageEdgeLength * distanceRatio);
                    vertexTree.GetObjectsInBox(extentV, possibles);

                    foreach (IwAObject o in possibles)
                    {
                        IwPolyVertex possible = o as IwPolyVertex;
                        if (possible == v)
                            continue;

                        // When a Mesh is present, the whole snapping block runs under the lock,
                        // because it moves vertex points that other threads also read.
                        lock (mergePair)
                        if (Mesh != null)
                        {
                            double dist1 = 0;
                            double dist2 = 0;

                            bool found1 = false;

                            // FindClosestString looks for a string edge within the same radius of
                            // each point. When only one of the two vertices is near a string, that
                            // vertex keeps its point and the other snaps onto it.
                            IwStringEdge string1 = Mesh.FindClosestString(v.Point, averageEdgeLength * distanceRatio, ref dist1, ref dist2);
                            if (string1 != null)
                                found1 = true;

                            double dist3 = 0;
                            double dist4 = 0;
                            IwStringEdge string2 = Mesh.FindClosestString(possible.Point, averageEdgeLength * distanceRatio, ref dist3, ref dist4);
                            if (found1 && string2 == null)
                            {
                                possible.Point = v.Point;
                            }

                            if (string2 != null && !found1)
                            {
                                v.Point = possible.Point;
                            }

                            // When both vertices are near strings, they snap only if a mesh path
                            // joins the two strings' start vertices; otherwise this candidate is
                            // skipped.
                            if (string2 != null && found1)
                            {
                                int vertIdx1 = string1.m_startVertex;
                                int vertIdx2 = string2.m_startVertex;

                                IwTArray<int> path = new IwTArray<int>();
                                // only works between verts that are on the same string.
                                if(!IwMinimalPathOnMesh.FindMinimalPathBetweenVertices(
                                    Mesh,
                                    vertIdx1,
                                    vertIdx2,
                                    20, // arbitrary maximum path length.
                                    path))
                                {
                                    continue;
                                }

                                // If dist1 is smaller, v stays and possible moves onto it; on a
                                // tie, v moves instead.
                                if(dist1 < dist3)
                                {
                                    possible.Point = v.Point;
                                }
                                else
                                {
                                    v.Point = possible.Point;
                                }
                            }
                        }


                        // Points may already have moved above even when this pair is later
                        // rejected by the normal test or the pairing check.
                        IwVector3d normal1 = VertexNormals[v];
                        IwVector3d normal2 = VertexNormals[possible];

                        // Vertices whose normals face opposite ways are never paired.
                        if (normal1.Dot(normal2) < 0)
                            continue;

                        lock (mergePair)
                        {
                            // Each vertex joins at most one pair, as key or value. The first pair
                            // recorded wins, so which pairs form can depend on thread timing.
                            if (mergedVerts.Contains(v) || mergedVerts.Contains(possible))
                                continue;
                            else
                            {
                                mergePair.Add(v, possible);
                                mergedVerts.Add(v);
                                mergedVerts.Add(possible);
                            }
                        }
                    }
                }
            });
            // The tree is disposed only after every range has finished. The returned map goes from
            // each source vertex to the vertex it pairs with.
            vertexTree.Dispose();
            return mergePair;
        }
    }
}
