/*
 * Builds polygon faces on a poly-brep that still holds wire edges, and tidies the wire network
 * before and after the faces are made. CreateTriangularFaces closes small triangles at lamina
 * vertices, and CleanupTwoEdgeCorners repeatedly removes vertices that have exactly two edges or
 * adds a diagonal across them. Two loop searches build candidate edge loops of a fixed length: one
 * greedy walk and one recursive enumeration. Several predicates and measures then score those
 * loops. All of them share the brep held in Poly, the per-vertex normals in VertexNormals and the
 * per-edge labels in EdgeClassification. A wire edge's far end is read throughout as its Radial's
 * start point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsApplications
{
    internal partial class IwCreateFacesOnWirePolyBrep
    {
        /// <summary>
        /// At each lamina vertex, pairs the reverse of a lamina edge ending there with a wire edge
        /// leaving there, choosing the pair whose far ends are closest. It closes the triangle with
        /// a new or existing wire edge and turns the three edges into a face in the brep's first
        /// shell.
        /// </summary>
        public void CreateTriangularFaces()
        {
            IwTArray<IwPolyVertex> allPolyVertices = Poly.GetPolyVertices();
            IwTArray<IwPolyEdge> startingEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> edgesChain = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> chainEdges = new IwTArray<IwPolyEdge>();
            double tolerance = Poly.Tolerance;

            // Faces go into the first existing shell; if the brep has none, the shell of the first
            // face made here is reused for every later face.
            IwPolyShell foundShell = null;
            IwTArray<IwPolyShell> wireShells = new IwTArray<IwPolyShell>();
            Poly.GetPolyShells(wireShells);
            if (wireShells.Size > 0)
            {
                foundShell = wireShells.FirstElement;
            }

            IwTArray<IwPolyEdge> edgesOut = IwPolyEdge.CreateArray();
            IwTArray<IwPolyEdge> edgesIn = IwPolyEdge.CreateArray();
            foreach (IwPolyVertex polyVertex in allPolyVertices)
            {
                // The starting edges are fetched before the lamina test, but they are only used
                // once the vertex passes it.
                polyVertex.GetStartingPolyEdges(startingEdges);

                if (!polyVertex.IsLaminaVertex())
                {
                    continue;
                }

                edgesOut.ReSet();
                edgesIn.ReSet();
                foreach (IwPolyEdge edgeGoingAway in startingEdges)
                {
                    IwPolyEdge radialEdge = edgeGoingAway.Radial;
                    // The radial of a lamina edge leaving this vertex starts at the far end and
                    // ends here, so its StartPoint is the triangle corner on that side.
                    if (edgeGoingAway.IsLamina() && radialEdge != null)
                    {
                        edgesOut.Add(radialEdge);
                    }

                    // Wire edges leaving the vertex supply the other corner through their
                    // EndPoint.
                    if (edgeGoingAway.IsWire())
                    {
                        edgesIn.Add(edgeGoingAway);
                    }
                }

                IwPolyEdge bestEdgesOut = null;
                IwPolyEdge bestEdgesIn = null;
                // Starts far above any real distance so that the first valid pair always becomes
                // the current best.
                double minDistance = 1.7976931348623158e+307;
                foreach (IwPolyEdge edgeOut in edgesOut)
                {
                    foreach (IwPolyEdge edgeIn in edgesIn)
                    {
                        // Pairing an edge with its own radial would give a degenerate triangle
                        // lying along a single segment.
                        if (edgeOut.Radial == edgeIn)
                        {
                            continue;
                        }

                        IwVector3d edgeOutStartPoint = edgeOut.StartPoint;
                        IwVector3d edgeInEndPoint = edgeIn.EndPoint;
                        double distance = edgeOutStartPoint.DistanceBetween(edgeInEndPoint);
                        if (distance < minDistance)
                        {
                            minDistance = distance;
                            bestEdgesOut = edgeOut;
                            bestEdgesIn = edgeIn;
                        }
                    }
                }

                if (bestEdgesOut == null || bestEdgesIn == null)
                {
                    continue;
                }

                double maxLength = Math.Min(bestEdgesOut.Length(), bestEdgesIn.Length());
                // Rejects corners whose far ends are too far apart. With edges of length 2 and 4
                // the gap may be at most 1.5 * 2 = 3.0, despite the variable's name.
                if (minDistance > maxLength * 1.5)
                {
                    continue;
                }

                // Looks for existing edges running from the wire edge's far end back to the lamina
                // side's far end; how many it finds decides the closing side.
                bestEdgesIn.EndVertex.FindOrientedPolyEdgesBetween((bestEdgesOut.StartVertex), edgesChain);

                chainEdges.ReSet();
                chainEdges.Add(bestEdgesOut);
                chainEdges.Add(bestEdgesIn);

                // With no existing edge, a new wire edge is made from bestEdgesIn's end to
                // bestEdgesOut's start, so wireEdge1 completes the cycle out -> in -> closing.
                if (edgesChain.Size == 0)
                {
                    IwPolyEdge wireEdge1, wireEdge2;
                    Poly.CreateWireEdge(bestEdgesIn.EndPoint, bestEdgesOut.StartPoint, bestEdgesIn.EndVertex, bestEdgesOut.StartVertex, out wireEdge1, out wireEdge2);
                    chainEdges.Add(wireEdge1);
                }
                else if (edgesChain.Size == 1)
                {
                    // A single existing edge is reused only when it is still a wire; an edge
                    // already on a face would make the vertex's triangle overlap that face.
                    IwPolyEdge edge = edgesChain[0];
                    if (!edge.IsWire())
                    {
                        continue;
                    }
                    chainEdges.Add(edge);
                }
                else
                {
                    // Several candidate closing edges are ambiguous, so the vertex is left
                    // untouched.
                    continue;
                }

                IwPolyFace newPolyFace;

                // foundShell may still be null here; it is filled in from the new face just after.
                Poly.MakeEmptyPolyFace(tolerance, null, foundShell, out newPolyFace);

                IwPolyLoop polyLoop;
                newPolyFace.StartEdgeLoop(out polyLoop);
                // The order out, in, closing forms a cycle, because each edge starts where the
                // previous one ends.
                foreach (IwPolyEdge edgeOnChain in chainEdges)
                {
                    // Remove the edge from our temporary list for wire edges.
                    if (edgeOnChain.ListOwner == Poly.WireEdgesListHead)
                    {
                        Poly.WireEdgesListHead.Remove(edgeOnChain);
                    }
                    // Add the edge to the final edges list.
                    polyLoop.PostInsert(edgeOnChain);
                }
                // The loop is marked closed directly, after every edge has been inserted.
                polyLoop.m_closed = true;

                if (foundShell == null)
                {
                    foundShell = newPolyFace.PolyShell;
                }

                bool faceDeleted;
                // A deleted face returns from the whole method, so any lamina vertices later in
                // the array are not processed.
                DeleteFaceIfSmallBinormalAngles(newPolyFace, out faceDeleted);
                if (faceDeleted)
                {
                    return;
                }

                IwPolyFace overLappedFace = null;
                // An overlapping new face is treated as an internal error and triggers an
                // assertion.
                bool badOverlappingFace = DoesFaceOverlap(newPolyFace, out overLappedFace);
                if (badOverlappingFace)
                {
                    IwAssert.Fails();
                }
            }
        }



        /// <summary>
        /// Collects into pols each pair of edges leaving the same vertex whose GetWireCCWVector
        /// directions differ by less than 30 degrees. With directions at 0, 10 and 20 degrees, all
        /// three pairs qualify and pols gains six entries, with each edge appearing twice.
        /// </summary>
        internal void MergeCloseProjectedVertices()
        {
            IwTArray<IwPolyVertex> vertices = Poly.GetPolyVertices();
            IwTArray<IwPolyEdge> startingEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> pols = new IwTArray<IwPolyEdge>();
            double angle = 30.0;

            foreach (IwPolyVertex vertex in vertices)
            {
                vertex.GetStartingPolyEdges(startingEdges);

                // The i < j loop compares each unordered pair once; a vertex with fewer than two
                // starting edges adds nothing.
                for (int i = 0; i < startingEdges.Size - 1; i++)
                {
                    IwVector3d vec0 = GetWireCCWVector(startingEdges[i]);
                    for (int j = i + 1; j < startingEdges.Size; j++)
                    {
                        IwVector3d vec1 = GetWireCCWVector(startingEdges[j]);
                        if (vec0.AngleBetweenInDegrees(vec1) < angle)
                        {
                            pols.Add(startingEdges[i]);
                            pols.Add(startingEdges[j]);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs whole passes over the vertices until a pass makes no change. Each non-crease vertex
        /// with exactly two edges is tested by angle, by its distance to the line between the far
        /// ends, and by the loops around it. Depending on the result, the vertex is deleted,
        /// replaced by a direct wire edge, or split with a quad diagonal.
        /// </summary>
        internal void CleanupTwoEdgeCorners(
             bool keepBoundaries,
             HashSet<IwPolyVertex> creaseVertices)
        {
            // Tallies of deletions and created diagonals; they are only counted here.
            int numEdgesDeleted = 0;
            int numFaceCreated = 0;

            bool done = false;

            // done is set back to false by any change that needs another pass; a pass with no such
            // change ends the loop.
            while (!done)
            {
                done = true;

                // The vertices are fetched again on every pass, because deletions in the previous
                // pass change the brep.
                IwTArray<IwPolyVertex> vertices = Poly.GetPolyVertices();
                IwTArray<IwPolyEdge> edgesArray = new IwTArray<IwPolyEdge>();
                IwTArray<IwPolyEdge> adjacentEdges = new IwTArray<IwPolyEdge>();
                IwTArray<IwPolyEdge> edgeLoop0 = new IwTArray<IwPolyEdge>();
                IwTArray<IwPolyEdge> edgeLoop1 = new IwTArray<IwPolyEdge>();

                foreach (IwPolyVertex vertex in vertices)
                {
                    vertex.GetStartingPolyEdges(edgesArray);

                    // Iff the vertex has only 2 edges emanating from it, then:
                    // 1.  delete it, 
                    // 2.  create a single wire edge closing the gap,
                    // 3.  set done to false if needs more iterations.
                    if (edgesArray.Size == 2 && !creaseVertices.Contains(vertex))
                    {
                        // We've found one of those corners.  
                        // Let's see if they're both found on interior edges of a face.
                        double meanLength = (WireEdgeLength(edgesArray[0]) + WireEdgeLength(edgesArray[1])) / 2.0;
                        IwPolyEdge edge0 = edgesArray[0];
                        IwPolyEdge edge1 = edgesArray[1];

                        // The far ends of the two corner edges, reached through their radials.
                        IwPolyVertex oppositeVertex0 = edge0.Radial.StartVertex;
                        IwPolyVertex oppositeVertex1 = edge1.Radial.StartVertex;

                        oppositeVertex0.GetStartingPolyEdges(adjacentEdges);
                        // adjacentEdges is refilled for the second vertex, so the first count must
                        // be read before that.
                        int numAdjEdges0 = adjacentEdges.Size;

                        oppositeVertex1.GetStartingPolyEdges(adjacentEdges);
                        int numAdjEdges1 = adjacentEdges.Size;

                        // Only corners next to a busy vertex, one with more than four edges, are
                        // examined; other two-edge vertices are kept.
                        if (numAdjEdges0 > 4 || numAdjEdges1 > 4)
                        {
                            double angle = edgesArray[0].AngleBetweenInDegrees(edgesArray[1]);

                            // A sharp corner under 45 degrees is always deleted, and continue
                            // moves on to the next vertex.
                            if (angle < 45)
                            {
                                ++numEdgesDeleted;
                                DeleteTwoEdgeCorner(edgesArray[0], edgesArray[1]);
                                done = false;
                                continue;
                            }
                            else if (angle > 135)
                            {
                                double longDistance;
                                double shortDistance;
                                // Measures the corner vertex against the segment joining the two
                                // far ends. longDistance is the first output, the same one
                                // WireEdgeDistance returns.
                                IwGeometryUtilities.SegmentPointDistance(edgesArray[0].Radial.StartPoint, edgesArray[1].Radial.StartPoint, vertex.Point, out longDistance, out shortDistance);
                                // The near-straight corner is folded only when the vertex lies
                                // close to that line. For example, edges of 6 and 10 give
                                // meanLength 8, so the threshold is 2.
                                if (longDistance < meanLength / 4)
                                {
                                    // The edges are fairly close together.  Let's see if they're already connected by a wire edge.
                                    IwPolyVertex startVertex = edgesArray[0].Radial.StartVertex;
                                    IwPolyVertex endVertex = edgesArray[1].Radial.StartVertex;
                                    startVertex.GetStartingPolyEdges(edgeLoop0);
                                    bool alreadyConnected = false;
                                    foreach (IwPolyEdge edge in edgeLoop0)
                                    {
                                        // An edge leaving startVertex whose radial starts at
                                        // endVertex already joins the two far ends.
                                        if (edge.Radial.StartVertex == endVertex)
                                        {
                                            alreadyConnected = true;
                                            break;
                                        }
                                    }
                                    if (alreadyConnected)
                                    {
                                        ++numEdgesDeleted;
                                        DeleteTwoEdgeCorner(edgesArray[0], edgesArray[1]);
                                        done = false;
                                    }
                                    else
                                    {
                                        // Without an existing link, the corner is removed and a
                                        // direct wire edge replaces it; this branch leaves done
                                        // unchanged.
                                        ++numEdgesDeleted;
                                        DeleteTwoEdgeCorner(edgesArray[0], edgesArray[1]);

                                        IwPolyEdge edge0Out, edge1Out;
                                        Poly.CreateWireEdge(startVertex.Point, endVertex.Point, startVertex, endVertex, out edge0Out, out edge1Out);
                                    }
                                    continue;
                                }
                            }

                            // See if the corner splits a larger face with a quality polygon.
                            bool isCrease;
                            // Corners between 45 and 135 degrees, and wide corners not close to
                            // the line, reach this loop analysis; isCrease is overwritten and not
                            // read.
                            FindEdgeLoop(edgesArray[0], edgeLoop0, out isCrease);
                            FindEdgeLoop(edgesArray[1], edgeLoop1, out isCrease);

                            // Only corners whose two loops each have at most 8 edges are handled
                            // further; larger ones are kept.
                            if (edgeLoop0.Size <= 8 && edgeLoop1.Size <= 8)
                            {
                                // A loop with fewer than 3 edges cannot bound a face, so the
                                // corner is deleted.
                                if (edgeLoop0.Size < 3 || edgeLoop1.Size < 3)
                                {
                                    ++numEdgesDeleted;
                                    DeleteTwoEdgeCorner(edgesArray[0], edgesArray[1]);
                                    done = false;
                                    continue;
                                }

                                // Next to a triangle, only corners under 135 degrees are deleted.
                                // For example, 120 degrees is deleted, while 150 degrees goes on
                                // to the checks below.
                                if (edgeLoop0.Size <= 3 || edgeLoop1.Size <= 3)
                                {
                                    if (angle < 135)
                                    {
                                        ++numEdgesDeleted;
                                        DeleteTwoEdgeCorner(edgesArray[0], edgesArray[1]);
                                        done = false;
                                        continue;
                                    }
                                }

                                // The smallest and largest can't be adjacent.
                                edgeLoop0.RemoveFirst();
                                // Both loops have at least 3 edges here, so after trimming both
                                // ends they are merged into one array of at least 2 edges. The
                                // mean-length division below therefore never divides by zero.
                                edgeLoop0.RemoveLast();
                                edgeLoop1.RemoveFirst();
                                edgeLoop1.RemoveLast();
                                edgeLoop0.Append(edgeLoop1);
                                double meanEdgeLength = 0;
                                foreach (IwPolyEdge polyEdge in edgeLoop0)
                                {
                                    meanEdgeLength += WireEdgeLength(polyEdge);
                                }
                                meanEdgeLength /= edgeLoop0.Size;

                                // Let's see if we're about to create a bad loop.
                                double closestEdgeDistance = 1.7976931348623158e+307;
                                // Finds the nearest line through a loop edge to the corner vertex,
                                // ignoring the two corner edges and their radials.
                                foreach (IwPolyEdge polyEdge in edgeLoop0)
                                {
                                    if (!edgesArray.Contains(polyEdge) && !edgesArray.Contains(polyEdge.Radial))
                                    {
                                        double dist = WireEdgeDistance(polyEdge, vertex.Point);
                                        if (dist < closestEdgeDistance)
                                        {
                                            closestEdgeDistance = dist;
                                        }
                                    }
                                }

                                // The corner is deleted when another edge passes too near the
                                // vertex. For example, a mean length of 10 means any edge closer
                                // than 3 triggers deletion. A merged loop of more than 6 edges at
                                // an angle under 135 degrees also triggers it.
                                if (closestEdgeDistance < 0.3 * (meanEdgeLength) || (edgeLoop0.Size > 6 && angle < 135))
                                {
                                    ++numEdgesDeleted;
                                    DeleteTwoEdgeCorner(edgesArray[0], edgesArray[1]);
                                    done = false;
                                    continue;
                                }
                                bool isLiminalCrease;
                                // The loops are rebuilt with a limit of 5 edges; this limit
                                // decides whether the faces on each side can be scored.
                                FindEdgeLoopForFace(edgesArray[0], edgeLoop0, 5, out isLiminalCrease);
                                FindEdgeLoopForFace(edgesArray[1], edgeLoop1, 5, out isLiminalCrease);
                                if (edgeLoop0.Size >= 3 && edgeLoop1.Size >= 3)
                                {
                                    bool isQuad0, isQuad1;
                                    double quality0, quality1;
                                    // A quad is accepted only when ComputeEdgeLoopQuality reports
                                    // it and its quality passes the same 45-degree threshold.
                                    ComputeEdgeLoopQuality(edgeLoop0, 45.0, out isQuad0, out quality0);
                                    ComputeEdgeLoopQuality(edgeLoop1, 45.0, out isQuad1, out quality1);

                                    // If they're both quads we can connect them with a wire edge.
                                    // BIG risk here, 45 degrees is a critical angle which has worked very well, but is critical.
                                    if (isQuad0 && isQuad1 && quality0 > 45.0 && quality1 > 45.0)
                                    {
                                        // The larger of the two loops is the one that gets split.
                                        if (edgeLoop1.Size > edgeLoop0.Size)
                                        {
                                            edgeLoop0.ReSet();
                                            edgeLoop0.Append(edgeLoop1);
                                        }

                                        if (edgeLoop0.Size > 3 && edgeLoop0.Size <= 5)
                                        {
                                            IwPolyEdge edge2, edge3;
                                            // Adds the diagonal from the start of edge 0 to the
                                            // start of edge 2. In a loop a->b->c->d this joins a
                                            // and c, dividing the area into two smaller loops.
                                            Poly.CreateWireEdge(edgeLoop0[0].StartPoint, edgeLoop0[2].StartPoint, edgeLoop0[0].StartVertex, edgeLoop0[2].StartVertex, out edge2, out edge3);
                                            ++numFaceCreated;
                                            done = false;
                                        }
                                        else
                                        {
                                            // Only 4- or 5-edge loops are expected here; any other
                                            // size signals an assertion failure.
                                            IwAssert.Fails();
                                        }
                                    }
                                    else if (angle < 135)
                                    {
                                        ++numEdgesDeleted;
                                        DeleteTwoEdgeCorner(edgesArray[0], edgesArray[1]);
                                        done = false;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Greedily walks from startEdge through non-manifold edges. At each end vertex it takes
        /// the turn with the smallest counter-clockwise angle about the vertex normal. Any failed
        /// test returns and leaves loop empty. loop is filled only when exactly numEdges edges
        /// return to the start vertex and pass the validity checks.
        /// </summary>
        internal void FindWireNonManifoldOrientedLoop(
            IwPolyEdge startEdge,
            int numEdges,
            double normalMatchAngle,
            IwTArray<IwPolyEdge> loop,
            bool onlyWiresOrLaminas,
            bool skipInteriorWires)
        {
            loop.ReSet();
            IwTArray<IwPolyEdge> outgoingEdges = IwPolyEdge.CreateArray();
            IwTArray<IwPolyEdge> currentEdges = new IwTArray<IwPolyEdge>();
            currentEdges.Add(startEdge);
            // The loop runs numEdges - 1 times and adds one edge per iteration, so the size check
            // below can succeed only in the last iteration. For numEdges = 4, iterations 1 to 3
            // bring the walk to 4 edges; for numEdges = 1 the body never runs.
            for (int edgeIndex = 1; edgeIndex < numEdges; ++edgeIndex)
            {
                if (currentEdges.Size < numEdges)
                {
                    IwPolyEdge lastEdge = currentEdges.LastElement;
                    IwVector3d averageNormalVertex = VertexNormals[lastEdge.EndVertex];

                    lastEdge.EndVertex.GetStartingPolyEdges(outgoingEdges);
                    IwPolyEdge continuationEdge = null;

                    double closestAngle = 1.7976931348623158e+307;

                    foreach (IwPolyEdge potentialEdge in outgoingEdges)
                    {
                        // Reversing along the last edge, or stepping onto an edge already shared
                        // by two faces, cannot continue a new loop.
                        if (potentialEdge.Radial == lastEdge || potentialEdge.IsManifold())
                        {
                            continue;
                        }
                        // The angle is measured counter-clockwise about the vertex normal, from
                        // the reversed last edge to the candidate. The smallest angle is therefore
                        // the tightest turn on one consistent side.
                        double angle1 = averageNormalVertex.CCWPositiveAngleBetweenInDegrees(potentialEdge.CCWVector, lastEdge.CWVector);

                        if (angle1 < closestAngle)
                        {
                            closestAngle = angle1;
                            continuationEdge = potentialEdge;
                        }
                    }

                    if (continuationEdge == null)
                    {
                        // No solutions.
                        return;
                    }

                    // For turns that are not nearly straight, the turn's cross-product normal must
                    // lie within normalMatchAngle of the vertex normal. When the vectors are
                    // nearly parallel (length squared at most 1e-24), there is no usable direction
                    // and the test is skipped.
                    if (lastEdge.CWVector.AngleBetweenInDegrees(continuationEdge.CCWVector) < 135)
                    {
                        IwVector3d refVector = continuationEdge.CCWVector * lastEdge.CWVector;
                        if (refVector.LengthSquared() > 1E-24)
                        {
                            refVector.Unitize();
                            if (refVector.AngleBetweenInDegrees(averageNormalVertex) > normalMatchAngle)
                            {
                                return;
                            }
                        }
                    }
                    // When requested, edges labelled InteriorEdge stop the walk.
                    if (skipInteriorWires && EdgeClassification.ContainsKey(continuationEdge) && EdgeClassification[continuationEdge] == IwWireEdgeClassification.InteriorEdge)
                    {
                        return;
                    }

                    // An edge whose radial is already on the path would trace back over the same
                    // segment.
                    if (DoesLoopContainEdgeInRadials(currentEdges, continuationEdge))
                    {
                        return;
                    }
                    currentEdges.Add(continuationEdge);
                }
                if (currentEdges.Size == numEdges)
                {
                    // The start and end must be the same vertex; the walk's length alone does not
                    // close it.
                    IwPolyVertex startVertex = currentEdges.FirstElement.StartVertex;
                    IwPolyVertex endVertex = currentEdges.LastElement.EndVertex;
                    if (startVertex != endVertex)
                    {
                        return; // not a closed loop
                    }

                    IwPolyEdge endToStart;
                    endVertex.FindPolyEdgeBetween(startVertex, out endToStart);
                    // When a different edge joins end to start, it must itself be a wire or lamina
                    // if the loop is later to become a face.
                    if (endToStart != null
                        && !currentEdges.Contains(endToStart)
                        && !currentEdges.Contains(endToStart.Radial))
                    {
                        //if we would be able to create a new face for this loop later, we need things to be wire or lamina edges only
                        if (onlyWiresOrLaminas && !endToStart.IsWire() && !endToStart.IsLamina())
                        {
                            return;
                        }
                    }
                    // A path that lies entirely on one existing face would only rebuild that face.
                    if (AreEdgesAllOnSingleFace(currentEdges))
                    {
                        return;
                    }
                    if (!IsValidLoopPathNonManifold(currentEdges, normalMatchAngle))
                    {
                        return;
                    }

                    loop.Append(currentEdges);
                    return;
                }
            }
        }
        /// <summary>
        /// Enumerates paths by prepending edges that enter the start vertex and appending edges
        /// that leave the end vertex, recursing until one edge is missing. It then looks for a
        /// closing edge and adds each valid loop to loops through AddLoopUniquely.
        /// </summary>
        internal void RecursiveFindWireNonManifoldLoop(
            IwTArray<IwPolyEdge> currentEdges,
            int numEdges,
            double normalMatchAngle,
            IwTArray<IwTArray<IwPolyEdge>> loops,
            bool onlyWiresOrLaminas,
            bool skipInteriorWires)
        {
            IwPolyEdge firstEdge = currentEdges.FirstElement;
            IwPolyEdge lastEdge = currentEdges.LastElement;
            IwPolyVertex startVertex = firstEdge.StartVertex;
            IwPolyVertex endVertex = lastEdge.EndVertex;

            // Stops growth when the path is already full; prepending and appending in one step can
            // add two edges at once.
            if (currentEdges.Size >= numEdges)
            {
                return;
            }

            if (currentEdges.Size == numEdges - 1)
            {
                // Can we close the loop.
                IwPolyEdge connectingEdge;

                // The closing edge runs from the current end back to the start, completing a cycle
                // of numEdges edges.
                endVertex.FindPolyEdgeBetween(startVertex, out connectingEdge);

                if (connectingEdge != null
                    && !currentEdges.Contains(connectingEdge)
                    && !currentEdges.Contains(connectingEdge.Radial))
                {
                    if (onlyWiresOrLaminas)
                    {
                        if (!connectingEdge.IsWire() && !connectingEdge.IsLamina())
                        {
                            return;
                        }
                        if (skipInteriorWires && EdgeClassification.ContainsKey(connectingEdge) && EdgeClassification[connectingEdge] == IwWireEdgeClassification.InteriorEdge)
                        {
                            return;
                        }
                    }
                    if (DoesLoopContainEdgeInRadials(currentEdges, connectingEdge))
                    {
                        return;
                    }
                    // The closing edge is appended to currentEdges itself, so an array passed in
                    // at this size comes back one edge longer.
                    currentEdges.Add(connectingEdge);
                    if (AreEdgesAllOnSingleFace(currentEdges))
                    {
                        return;
                    }

                    if (IsValidLoopPathNonManifold(currentEdges, normalMatchAngle))
                    {
                        AddLoopUniquely(currentEdges, loops);
                    }
                }
                return;
            }
            else // it's smaller, so search the whole node for edges we can add
            {
                // Candidate extensions at both ends, filtered by the same wire, lamina and
                // interior options.
                IwTArray<IwPolyEdge> edgesEnteringStartVertex = FindWiresOrLaminasEnteringStartVertex(firstEdge, onlyWiresOrLaminas, skipInteriorWires);
                IwTArray<IwPolyEdge> edgesLeavingEndVertex = FindWiresOrLaminasLeavingEndVertex(lastEdge, onlyWiresOrLaminas, skipInteriorWires);
                IwTArray<IwTArray<IwPolyEdge>> temporaryEdgesArrays = new IwTArray<IwTArray<IwPolyEdge>>();
                IwTArray<IwTArray<IwPolyEdge>> validEdgeArrays = new IwTArray<IwTArray<IwPolyEdge>>();

                foreach (IwPolyEdge edgeEntering in edgesEnteringStartVertex)
                {
                    if (currentEdges.Contains(edgeEntering) || currentEdges.Contains(edgeEntering.Radial))
                    {
                        continue;
                    }
                    // Each extension works on its own copy, so sibling branches do not share
                    // edits.
                    IwTArray<IwPolyEdge> theEdges = new IwTArray<IwPolyEdge>(currentEdges);
                    theEdges.InsertAt(0, edgeEntering);
                    temporaryEdgesArrays.Add(theEdges);
                    validEdgeArrays.Add(theEdges);
                }
                // The unextended path is also kept, so that append-only extensions are generated
                // alongside prepend-then-append ones.
                temporaryEdgesArrays.Add(new IwTArray<IwPolyEdge>(currentEdges));
                foreach (IwTArray<IwPolyEdge> tempEdges in temporaryEdgesArrays)
                {
                    foreach (IwPolyEdge edgeLeaving in edgesLeavingEndVertex)
                    {
                        if (tempEdges.Contains(edgeLeaving) || tempEdges.Contains(edgeLeaving.Radial))
                        {
                            continue;
                        }
                        IwTArray<IwPolyEdge> moreEdges = new IwTArray<IwPolyEdge>(tempEdges);
                        moreEdges.Add(edgeLeaving);
                        validEdgeArrays.Add(moreEdges);
                    }
                }
                // Each variant is one or two edges longer, so the recursion depth is bounded by
                // numEdges. For example, from 2 edges with numEdges 5, the variants have 3 or 4
                // edges, and the 4-edge ones go straight to the closing step.
                foreach (IwTArray<IwPolyEdge> validEdgeArray in validEdgeArrays)
                {
                    RecursiveFindWireNonManifoldLoop(validEdgeArray, numEdges, normalMatchAngle, loops, onlyWiresOrLaminas, skipInteriorWires);
                }
            }
        }
        /// <summary>
        /// Needs at least four edges. It compares the two distances that each span two consecutive
        /// edges, which are the quad's diagonals: a ratio of 6/4 = 1.5 passes, while 7/4 fails.
        /// Each pair of opposite edges, one of them reversed, must then be within 45 degrees.
        /// </summary>
        internal bool IsWellFormedQuadLoop(IwTArray<IwPolyEdge> quadLoop)
        {
            IwPolyEdge edge0 = quadLoop[0];
            IwPolyEdge edge1 = quadLoop[1];
            IwPolyEdge edge2 = quadLoop[2];
            IwPolyEdge edge3 = quadLoop[3];
            double edge0Length = edge0.StartPoint.DistanceBetween(edge1.EndPoint);
            double edge1Length = edge1.StartPoint.DistanceBetween(edge2.EndPoint);
            // The ratio is folded to 1 or more, so the order of the two diagonals does not matter.
            double lengthRatio = edge0Length / edge1Length; // not yet symmetric
            if (lengthRatio < 1.0)
            {
                lengthRatio = 1.0 / lengthRatio;
            }
            // For a well-formed quad, the ratio of side-lengths must be small enough
            if (lengthRatio > 1.5)
            {
                return false;
            }
            IwVector3d edge0CCW = edge0.CCWVector;
            IwVector3d edge1CCW = edge1.CCWVector;
            IwVector3d edge2CCW = edge2.CCWVector;
            IwVector3d edge3CCW = edge3.CCWVector;
            // Opposite sides of a consistently oriented quad run in opposite directions, so they
            // are negated before comparison.
            edge2CCW = -edge2CCW;
            edge3CCW = -edge3CCW;
            if (edge0CCW.AngleBetweenInDegrees(edge2CCW) > 45.0)
            {
                return false;
            }
            else if (edge1CCW.AngleBetweenInDegrees(edge3CCW) > 45.0)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Returns true only when exactly one edge is a wire or lamina and every other edge is
        /// non-manifold. A 4-edge loop with one wire and three non-manifold edges passes; two
        /// wires, a manifold edge or an empty loop fail.
        /// </summary>
        internal bool AreAllEdgesNonManifoldOrWire(IwTArray<IwPolyEdge> loop)
        {
            int numNonmanifoldEdges = 0;
            int numWireEdges = 0;
            foreach (IwPolyEdge loopEdge in loop)
            {
                if (loopEdge.IsWire())
                {
                    ++numWireEdges;
                }
                else if (loopEdge.IsLamina())
                {
                    ++numWireEdges;
                }
                else if (loopEdge.IsNonManifold())
                {
                    ++numNonmanifoldEdges;
                }
            }
            if (numWireEdges == 1 && (numNonmanifoldEdges + numWireEdges) == loop.Size)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Detects an existing edge that cuts across the loop. For a quad a,b,c,d it looks for a-c,
        /// b-d, c-a and d-b. For five-sided loops it also checks vertices three steps apart, and
        /// triangles are always accepted.
        /// </summary>
        internal bool IsEdgeBetweenNonAdjacentVertices(IwTArray<IwPolyEdge> loop)
        {
            if (loop.Size == 3)
            {
                return false;
            }
            for (int edgeIndex = 0; edgeIndex < loop.Size; ++edgeIndex)
            {
                IwPolyEdge pathEdge = loop[edgeIndex];
                IwPolyEdge endEdge = loop.GetWithWrapAround(edgeIndex + 1);
                IwPolyEdge endEdge2 = loop.GetWithWrapAround(edgeIndex + 2);
                IwPolyEdge connectingEdge;
                pathEdge.StartVertex.FindPolyEdgeBetween(endEdge.EndVertex, out connectingEdge);
                if (connectingEdge != null)
                {
                    return true;
                }
                // Similarly to the case above for 3 sided faces, 5 sided loops could have a sliver as the extra edge (allow for a polygon splitter instead)
                if (loop.Size == 5)
                {
                    pathEdge.StartVertex.FindPolyEdgeBetween(endEdge2.EndVertex, out connectingEdge);
                    if (connectingEdge != null)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Sums the cross products of consecutive edges into a mean normal. It then returns 90
        /// minus the smallest angle between that normal and any edge direction, flipped onto the
        /// normal's side. A planar loop gives 0; an edge at 80 degrees from the normal gives 10.
        /// </summary>
        internal double ComputeLoopFlatness(IwTArray<IwPolyEdge> loop)
        {
            IwVector3d averageNormal = IwVector3d.Zero;
            for (int edgeIndex = 0; edgeIndex < loop.Size; ++edgeIndex)
            {
                IwPolyEdge edge = loop[edgeIndex];
                IwVector3d tempNormal = loop.GetWithWrapAround(edgeIndex + 1).CCWVector * edge.CWVector;
                averageNormal = averageNormal + tempNormal;
            }
            averageNormal.Unitize();
            double minAngle = 1.7976931348623158e+307;
            foreach (IwPolyEdge edge in loop)
            {
                IwVector3d evector = edge.CCWVector;
                if (evector.Dot(averageNormal) < 0.0)
                {
                    // Flipping keeps each angle at 90 degrees or less, so the result stays between
                    // 0 and 90.
                    evector = -evector;
                }
                double angle = averageNormal.AngleBetweenInDegrees(evector);
                if (angle < minAngle)
                {
                    minAngle = angle;
                }
            }
            return 90.0 - minAngle;
        }
        /// <summary>
        /// For faces with more than three edges, deletes any wire edge that joins the start
        /// vertices of two edges two positions apart in the face's edge order, such as a-c and b-d
        /// in a quad. The connecting edge and its radial must both be wires.
        /// </summary>
        internal void RemoveWireEdgeBetweenCornersOfQuadOrFiveSided(IwPolyFace newFace)
        {
            IwPolyBrep brep = newFace.PolyBrep;
            IwTArray<IwPolyEdge> newEdges = new IwTArray<IwPolyEdge>();
            if (newFace.GetNumberOfPolyEdges() > 3)
            {
                newFace.GetPolyEdges(newEdges);
                foreach (IwPolyEdge newEdge in newEdges)
                {
                    if (newEdge.IsManifold())
                    {
                        IwPolyEdge oppEdge = newEdge.Radial;
                        // Each adjacent face's normal is requested before the edge binormals are
                        // computed.
                        oppEdge.PolyFace.GetNormal(true);
                        newEdge.PolyFace.GetNormal(true);
                        IwVector3d faceBinormal0 = newEdge.ComputeBinormal();
                        IwVector3d faceBinormal1 = oppEdge.ComputeBinormal();
                        double binormalAngle = faceBinormal0.AngleBetweenInDegrees(faceBinormal1);
                    }
                }

                // The index does not wrap, so pairs run (0,2), (1,3) and so on up to the last
                // edge.
                for (int i = 2; i < newEdges.Size; ++i)
                {
                    IwPolyEdge edge0 = newEdges[i - 2];
                    IwPolyEdge edge1 = newEdges[i];
                    IwPolyEdge connectingEdge;
                    edge0.StartVertex.FindPolyEdgeBetween(edge1.StartVertex, out connectingEdge);
                    if (connectingEdge != null && connectingEdge.IsWire() && connectingEdge.Radial.IsWire())
                    {
                        brep.DeleteWireEdge(connectingEdge);
                    }
                }
            }
        }

        /// <summary>
        /// The length runs to the far end, found through the radial's start point, so e must have a
        /// Radial.
        /// </summary>
        internal static double WireEdgeLength(IwPolyEdge e)
        {
            return e.StartPoint.DistanceBetween(e.Radial.StartPoint);
        }

        /// <summary>
        /// Returns the first distance output, the same one CleanupTwoEdgeCorners compares against a
        /// quarter of the mean length.
        /// </summary>
        internal static double WireEdgeDistance(IwPolyEdge e, IwVector3d pnt)
        {
            double lineDistance, segmentDistance;
            IwGeometryUtilities.SegmentPointDistance(e.StartPoint, e.Radial.StartPoint, pnt, out lineDistance, out segmentDistance);
            return lineDistance;
        }

    }
}
