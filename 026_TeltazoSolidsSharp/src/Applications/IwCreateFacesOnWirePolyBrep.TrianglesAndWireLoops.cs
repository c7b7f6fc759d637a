/*
 * Builds and cleans faces on a polygon brep made of wire, lamina and non-manifold edges.
 * CreateTriangularFaces closes the gap at a lamina vertex into a triangle, and
 * CleanupTwoEdgeCorners repeatedly removes or straightens vertices that have two edges. Two
 * searches find closed edge loops of a set size: FindWireNonManifoldOrientedLoop walks greedily by
 * turn angle, and RecursiveFindWireNonManifoldLoop grows sequences at both ends. The other methods
 * are loop checks (quad shape, edge mix, chords, flatness) and segment helpers. They share the
 * Poly brep, the VertexNormals table and the EdgeClassification map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsSharp.Applications;

internal partial class IwCreateFacesOnWirePolyBrep
{
    /// <summary>
    /// At each lamina vertex V, picks the lamina edge A→V and the wire V→B whose free ends A and B
    /// lie closest together, and closes them into a triangle A→V→B→A. The third edge is an existing
    /// wire B→A or a new one. Each face after the first joins the shell of the first face.
    /// </summary>
    internal void CreateTriangularFaces()
    {
        IwTArray<IwPolyVertex> iwPolyVertices = Poly.GetPolyVertices();
        IwTArray<IwPolyEdge> startingPolyEdges = new IwTArray<IwPolyEdge>();
        IwTArray<IwPolyEdge> laminaRadials = new IwTArray<IwPolyEdge>();
        IwTArray<IwPolyEdge> wires = new IwTArray<IwPolyEdge>();
        IwTArray<IwPolyEdge> edgesBetweenVertices = new IwTArray<IwPolyEdge>();
        double tolerance = Poly.Tolerance;
        IwPolyShell outerShell = null;
        IwTArray<IwPolyShell> polyShells = new IwTArray<IwPolyShell>();
        Poly.GetPolyShells(polyShells);
        if (polyShells.Size > 0)
            outerShell = polyShells.FirstElement;
        // Reused for every vertex; it holds the edges of the triangle in loop order: incoming
        // lamina edge, outgoing wire, closing edge.
        IwTArray<IwPolyEdge> directionWiresAtV1 = IwPolyEdge.CreateArray();
        foreach (IwPolyVertex startVertex in iwPolyVertices)
        {
            // Starting edges are fetched before the lamina test, so startingPolyEdges always
            // belongs to the current vertex when it is used.
            startVertex.GetStartingPolyEdges(startingPolyEdges);
            if (!startVertex.IsLaminaVertex())
                continue;
            laminaRadials.ReSet();
            wires.ReSet();
            for (int i = 0; i < startingPolyEdges.Size; i++)
            {
                IwPolyEdge iwPolyEdge = startingPolyEdges[i];
                // The radial of a lamina edge that starts at V is the matching edge that ends at
                // V, so laminaRadials holds the edges coming into V.
                if (iwPolyEdge.IsLamina() && iwPolyEdge.Radial != null)
                    laminaRadials.Add(iwPolyEdge.Radial);
                if (iwPolyEdge.IsWire())
                    wires.Add(iwPolyEdge);
            }
            IwPolyEdge closestLaminaEdge = null;
            IwPolyEdge closestWire = null;
            // A very large start value, so the first pair that qualifies sets the minimum.
            double minDistance = 1.7976931348623158E+307;
            foreach (IwPolyEdge laminaRadial in laminaRadials)
            {
                foreach (IwPolyEdge wire in wires)
                {
                    // Rules out pairing an incoming lamina edge with its own reverse edge, which
                    // would close nothing.
                    if (laminaRadial.Radial != wire)
                    {
                        IwVector3d startPoint = laminaRadial.StartPoint;
                        IwVector3d endPoint = wire.EndPoint;
                        double distance = startPoint.DistanceBetween(endPoint);
                        if (distance < minDistance)
                        {
                            minDistance = distance;
                            closestLaminaEdge = laminaRadial;
                            closestWire = wire;
                        }
                    }
                }
            }
            if (closestLaminaEdge == null || closestWire == null)
                continue;
            // The gap may be at most 1.5 times the shorter of the two edges. For example, lengths
            // 2 and 3 allow a gap of up to 3; a gap of 3.2 skips the vertex.
            var minLength = Math.Min(closestLaminaEdge.Length(), closestWire.Length());
            if (minDistance > minLength * 1.5)
                continue;
            // Looks for an edge that already runs from B back to A, so the triangle can reuse it
            // instead of making a duplicate.
            closestWire.EndVertex.FindOrientedPolyEdgesBetween(closestLaminaEdge.StartVertex, edgesBetweenVertices);
            directionWiresAtV1.ReSet();
            directionWiresAtV1.Add(closestLaminaEdge);
            directionWiresAtV1.Add(closestWire);
            if (edgesBetweenVertices.Size == 0)
            {
                IwPolyEdge pos;
                IwPolyEdge neg;
                // No edge joins B and A yet, so a new wire pair is made and its B→A half, pos,
                // closes the loop.
                Poly.CreateWireEdge(closestWire.EndPoint, closestLaminaEdge.StartPoint, closestWire.EndVertex,
                    closestLaminaEdge.StartVertex, out pos, out neg);
                directionWiresAtV1.Add(pos);
            }
            else
            {
                // The closing edge is used only when it is unique and still a wire. With several
                // candidates, or one that already belongs to a face, the vertex is skipped.
                if (edgesBetweenVertices.Size != 1) continue;
                IwPolyEdge existingEdge = edgesBetweenVertices[0];
                if (!existingEdge.IsWire()) continue;
                directionWiresAtV1.Add(existingEdge);
            }

            Poly.MakeEmptyPolyFace(tolerance, null, outerShell, out IwPolyFace newFace);
            newFace.StartEdgeLoop(out IwPolyLoop newPolyLoop);
            foreach (IwPolyEdge polyEdge in directionWiresAtV1)
            {
                // A wire leaves the brep's free-wire list before it goes into the loop, so it
                // isn't kept both as a loose wire and as a face edge.
                if (polyEdge.ListOwner == Poly.WireEdgesListHead)
                    Poly.WireEdgesListHead.Remove(polyEdge);
                newPolyLoop.PostInsert(polyEdge);
            }

            // Closes the loop explicitly after the three edges are inserted in order.
            newPolyLoop.m_bClosed = true;
            if (outerShell == null)
                outerShell = newFace.PolyShell;
            // A triangle with too small binormal angles is deleted right away. When that happens
            // the method returns and the remaining vertices are not processed.
            DeleteFaceIfSmallBinormalAngles(newFace, out bool faceRemoved);
            if (faceRemoved)
                return;
            // An overlap between the new face and an existing face is reported through
            // IwAssert.Fails.
            if (DoesFaceOverlap(newFace, out IwPolyFace _))
                IwAssert.Fails();
        }
    }

    /// <summary>
    /// Compares every pair of edges that start at the same vertex, each unordered pair once (i &lt;
    /// j), and records pairs whose wire CCW vectors are less than 30 degrees apart.
    /// </summary>
    internal void MergeCloseProjectedVertices()
    {
        IwTArray<IwPolyVertex> polyVertices = Poly.GetPolyVertices();
        IwTArray<IwPolyEdge> startingPolyEdges = new IwTArray<IwPolyEdge>();
        IwTArray<IwPolyEdge> closeEdgePairs = new IwTArray<IwPolyEdge>();
        double angleThreshold = 30.0;
        foreach (IwPolyVertex iwPolyVertex in polyVertices)
        {
            iwPolyVertex.GetStartingPolyEdges(startingPolyEdges);
            for (int firstEdgeIndex = 0; firstEdgeIndex < startingPolyEdges.Size - 1; ++firstEdgeIndex)
            {
                IwVector3d wireCcwVector1 = GetWireCCWVector(startingPolyEdges[firstEdgeIndex]);
                for (int secondEdgeIndex = firstEdgeIndex + 1; secondEdgeIndex < startingPolyEdges.Size; ++secondEdgeIndex)
                {
                    IwVector3d wireCcwVector2 = GetWireCCWVector(startingPolyEdges[secondEdgeIndex]);
                    if (wireCcwVector1.AngleBetweenInDegrees(wireCcwVector2) < angleThreshold)
                    {
                        closeEdgePairs.Add(startingPolyEdges[firstEdgeIndex]);
                        closeEdgePairs.Add(startingPolyEdges[secondEdgeIndex]);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Goes over vertices with exactly two edges that are not in creaseVertices, and either deletes
    /// the corner or adds a wire edge. The vertex list is rebuilt on each pass, and passes repeat
    /// until one makes no change (done stays true).
    /// </summary>
    internal void CleanupTwoEdgeCorners(bool keepBoundaries,
        HashSet<IwPolyVertex> creaseVertices)
    {
        int deletedCorners = 0;
        int addedEdges = 0;
        bool done = false;
        while (!done)
        {
            done = true;
            IwTArray<IwPolyVertex> polyVertices = Poly.GetPolyVertices();
            IwTArray<IwPolyEdge> startingPolyEdges1 = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> startingPolyEdges2 = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> edgeLoop1 = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> edgeLoop2 = new IwTArray<IwPolyEdge>();
            foreach (IwPolyVertex startVertex in polyVertices)
            {
                startVertex.GetStartingPolyEdges(startingPolyEdges1);
                if (startingPolyEdges1.Size != 2 || creaseVertices.Contains(startVertex))
                    continue;
                // WireEdgeLength measures from an edge's start to its radial's start, so this is
                // the mean length of the corner's two edges.
                var averageLength =
                    (WireEdgeLength(startingPolyEdges1[0]) + WireEdgeLength(startingPolyEdges1[1])) / 2.0;
                IwPolyEdge firstEdge = startingPolyEdges1[0];
                IwPolyEdge secondEdge = startingPolyEdges1[1];
                // The radial of each corner edge starts at that edge's far end, so these are the
                // corner's two neighbour vertices.
                IwPolyVertex startVertex1 = firstEdge.Radial.StartVertex;
                IwPolyVertex startVertex2 = secondEdge.Radial.StartVertex;
                startVertex1.GetStartingPolyEdges(startingPolyEdges2);
                // startingPolyEdges2 is reused for both neighbours, so the first size is saved
                // before the second call overwrites the array.
                int size1 = startingPolyEdges2.Size;
                startVertex2.GetStartingPolyEdges(startingPolyEdges2);
                int size2 = startingPolyEdges2.Size;
                // Corners are left alone when both neighbours have at most 4 edges; only corners
                // next to a busier vertex are processed.
                if (size1 <= 4 && size2 <= 4)
                    continue;
                double cornerAngle = startingPolyEdges1[0].AngleBetweenInDegrees(startingPolyEdges1[1]);
                // A corner sharper than 45 degrees is always deleted.
                if (cornerAngle < 45.0)
                {
                    ++deletedCorners;
                    DeleteTwoEdgeCorner(startingPolyEdges1[0], startingPolyEdges1[1]);
                    done = false;
                }
                else
                {
                    if (cornerAngle > 135.0)
                    {
                        // Near-straight corners (over 135 degrees): the first out value for the
                        // corner point against the neighbour-to-neighbour segment is compared with
                        // a quarter of the mean edge length. For example, edges of 4 and 6 give a
                        // limit of 1.25.
                        IwGeometryUtilities.SegmentPointDistance(startingPolyEdges1[0].Radial.StartPoint,
                            startingPolyEdges1[1].Radial.StartPoint, startVertex.Point, out double t0,
                            out double _);
                        if (t0 < averageLength / 4.0)
                        {
                            IwPolyVertex neighborVertex1 = startingPolyEdges1[0].Radial.StartVertex;
                            IwPolyVertex neighborVertex2 = startingPolyEdges1[1].Radial.StartVertex;
                            neighborVertex1.GetStartingPolyEdges(edgeLoop1);
                            bool alreadyConnected = false;
                            // Checks whether the two neighbours are already joined by an edge, so
                            // deleting the corner needs no new edge between them.
                            foreach (IwPolyEdge neighborEdge in edgeLoop1)
                            {
                                if (neighborEdge.Radial.StartVertex != neighborVertex2)
                                    continue;
                                alreadyConnected = true;
                                break;
                            }

                            if (alreadyConnected)
                            {
                                ++deletedCorners;
                                DeleteTwoEdgeCorner(startingPolyEdges1[0], startingPolyEdges1[1]);
                                done = false;
                                continue;
                            }

                            // The corner is replaced by a direct wire between its neighbours,
                            // which keeps the path connected. This branch does not clear done.
                            ++deletedCorners;
                            DeleteTwoEdgeCorner(startingPolyEdges1[0], startingPolyEdges1[1]);
                            Poly.CreateWireEdge(neighborVertex1.Point, neighborVertex2.Point,
                                neighborVertex1, neighborVertex2, out IwPolyEdge _, out IwPolyEdge _);
                            continue;
                        }
                    }

                    // Edge loops are traced from each corner edge. Corners whose loops are longer
                    // than 8 are skipped, and loops with fewer than 3 edges mean the corner bounds
                    // no real region, so it is deleted.
                    FindEdgeLoop(startingPolyEdges1[0], edgeLoop1, out bool _);
                    FindEdgeLoop(startingPolyEdges1[1], edgeLoop2, out bool _);
                    if (edgeLoop1.Size > 8 || edgeLoop2.Size > 8)
                        continue;
                    if (edgeLoop1.Size < 3 || edgeLoop2.Size < 3)
                    {
                        ++deletedCorners;
                        DeleteTwoEdgeCorner(startingPolyEdges1[0], startingPolyEdges1[1]);
                        done = false;
                    }
                    else
                    {
                        // Both sizes are at least 3 here, so this fires when either side is a
                        // triangle and the corner is not near-straight.
                        if ((edgeLoop1.Size <= 3 || edgeLoop2.Size <= 3) && cornerAngle < 135.0)
                        {
                            ++deletedCorners;
                            DeleteTwoEdgeCorner(startingPolyEdges1[0], startingPolyEdges1[1]);
                            done = false;
                            continue;
                        }

                        // Drops the first and last entry of each loop, merges the two lists, and
                        // uses them to get a mean edge length around the corner.
                        edgeLoop1.RemoveFirst();
                        edgeLoop1.RemoveLast();
                        edgeLoop2.RemoveFirst();
                        edgeLoop2.RemoveLast();
                        edgeLoop1.Append(edgeLoop2);
                        double totalLength = 0.0;
                        foreach (IwPolyEdge iwPolyEdge in edgeLoop1)
                            totalLength += WireEdgeLength(iwPolyEdge);
                        double averageLoopLength = totalLength / edgeLoop1.Size;
                        double minDistance = 1.7976931348623158E+307;
                        foreach (IwPolyEdge loopEdge in edgeLoop1)
                        {
                            // Only edges that are not the corner edges or their radials count, so
                            // the corner's own edges do not give a zero distance.
                            if (!Enumerable.Contains(startingPolyEdges1, loopEdge) &&
                                !Enumerable.Contains(startingPolyEdges1, loopEdge.Radial))
                            {
                                double distance = WireEdgeDistance(loopEdge, startVertex.Point);
                                if (distance < minDistance)
                                    minDistance = distance;
                            }
                        }

                        // Deletes the corner when some loop edge comes within 30% of the mean loop
                        // edge length, or when the merged list has more than 6 edges and the
                        // corner is not near-straight. For example, a mean of 2.0 gives a limit of
                        // 0.6.
                        if (minDistance < 0.3 * averageLoopLength || edgeLoop1.Size > 6 && cornerAngle < 135.0)
                        {
                            ++deletedCorners;
                            DeleteTwoEdgeCorner(startingPolyEdges1[0], startingPolyEdges1[1]);
                            done = false;
                        }
                        else
                        {
                            // Face loops are limited to 5 edges. Both must have at least 3 edges
                            // before their quality is judged.
                            FindEdgeLoopForFace(startingPolyEdges1[0], edgeLoop1, 5, out bool _);
                            FindEdgeLoopForFace(startingPolyEdges1[1], edgeLoop2, 5, out bool _);
                            if (edgeLoop1.Size < 3 || edgeLoop2.Size < 3)
                                continue;
                            ComputeEdgeLoopQuality(edgeLoop1, 45.0, out bool allRadialsToMax,
                                out double maximumRadialAngle1);
                            ComputeEdgeLoopQuality(edgeLoop2, 45.0, out bool allRadialsToMax2,
                                out double maximumRadialAngle2);
                            if (allRadialsToMax && allRadialsToMax2 && (maximumRadialAngle1 > 45.0 &&
                                                                        maximumRadialAngle2 > 45.0))
                            {
                                // Uses the larger of the two face loops. If it has 4 or 5 edges,
                                // it gets a diagonal from loop vertex 0 to vertex 2, which splits
                                // it into smaller faces.
                                if (edgeLoop2.Size > edgeLoop1.Size)
                                {
                                    edgeLoop1.ReSet();
                                    edgeLoop1.Append(edgeLoop2);
                                }

                                if (edgeLoop1.Size > 3 && edgeLoop1.Size <= 5)
                                {
                                    Poly.CreateWireEdge(edgeLoop1[0].StartPoint, edgeLoop1[2].StartPoint,
                                        edgeLoop1[0].StartVertex, edgeLoop1[2].StartVertex,
                                        out IwPolyEdge _, out IwPolyEdge _);
                                    ++addedEdges;
                                    done = false;
                                }
                                else
                                    IwAssert.Fails();
                            }
                            else if (cornerAngle < 135.0)
                            {
                                ++deletedCorners;
                                DeleteTwoEdgeCorner(startingPolyEdges1[0], startingPolyEdges1[1]);
                                done = false;
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Walks greedily from startEdge and, at each end vertex, takes the non-manifold edge with the
    /// smallest CCW-positive angle about the vertex normal, which is the tightest turn. The result
    /// is written to loop only if exactly numEdges edges close back on the start vertex and pass
    /// the validity checks; otherwise loop stays empty.
    /// </summary>
    internal void FindWireNonManifoldOrientedLoop(IwPolyEdge startEdge, int numEdges, double normalMatchAngle,
        IwTArray<IwPolyEdge> loop, bool onlyWiresOrLaminas, bool skipInteriorWires)
    {
        loop.ReSet();
        IwTArray<IwPolyEdge> startingPolyEdges = IwPolyEdge.CreateArray();
        IwTArray<IwPolyEdge> edgeLoop = new IwTArray<IwPolyEdge>();
        edgeLoop.Add(startEdge);
        // Starting from one edge, the loop runs numEdges - 1 times, so at most numEdges edges are
        // collected before the closing check.
        for (int index = 1; index < numEdges; ++index)
        {
            if (edgeLoop.Size < numEdges)
            {
                IwPolyEdge lastElement = edgeLoop.LastElement;
                IwVector3d vertexNormal = VertexNormals[lastElement.EndVertex];
                lastElement.EndVertex.GetStartingPolyEdges(startingPolyEdges);
                IwPolyEdge nextEdge = null;
                double minAngle = 1.7976931348623158E+307;
                foreach (IwPolyEdge candidate in startingPolyEdges)
                {
                    // Candidates exclude the reverse of the edge just walked and any manifold
                    // edge.
                    if (candidate.Radial != lastElement && !candidate.IsManifold())
                    {
                        double angle = vertexNormal.CCWPositiveAngleBetweenInDegrees(candidate.CCWVector,
                            lastElement.CWVector);
                        if (angle < minAngle)
                        {
                            minAngle = angle;
                            nextEdge = candidate;
                        }
                    }
                }

                if (nextEdge == null)
                    return;
                // For turns sharper than 135 degrees, the cross product of the two edge directions
                // must lie within normalMatchAngle of the vertex normal. The 1e-24 squared-length
                // guard skips nearly parallel directions, where that cross product has no usable
                // direction.
                if (lastElement.CWVector.AngleBetweenInDegrees(nextEdge.CCWVector) < 135.0)
                {
                    IwVector3d normal = nextEdge.CCWVector * lastElement.CWVector;
                    if (normal.LengthSquared() > 1e-24)
                    {
                        normal.Unitize();
                        if (normal.AngleBetweenInDegrees(vertexNormal) > normalMatchAngle)
                            return;
                    }
                }

                if (skipInteriorWires && EdgeClassification.ContainsKey(nextEdge) &&
                    EdgeClassification[nextEdge] == IwWireEdgeClassification.InteriorEdge)
                    return;
                // Ends the walk if nextEdge, or a radial of it, is already in the path, so no edge
                // is used twice in either direction.
                if (DoesLoopContainEdgeInRadials(edgeLoop, nextEdge))
                    return;
                edgeLoop.Add(nextEdge);
            }

            if (edgeLoop.Size == numEdges)
            {
                IwPolyVertex startVertex = edgeLoop.FirstElement.StartVertex;
                IwPolyVertex endVertex = edgeLoop.LastElement.EndVertex;
                if (startVertex != endVertex)
                    return;
                endVertex.FindPolyEdgeBetween(startVertex, out IwPolyEdge lastEdge);
                if (lastEdge != null && !Enumerable.Contains(edgeLoop, lastEdge) &&
                    !Enumerable.Contains(edgeLoop, lastEdge.Radial))
                    if (onlyWiresOrLaminas && !lastEdge.IsWire() && !lastEdge.IsLamina())
                        return;
                // A loop that lies entirely on one existing face is rejected, since it would only
                // duplicate that face.
                if (AreEdgesAllOnSingleFace(edgeLoop))
                    return;
                if (IsValidLoopPathNonManifold(edgeLoop, normalMatchAngle))
                    loop.Append(edgeLoop);
                return;
            }
        }
    }

    /// <summary>
    /// Grows currentEdges by one edge at the start or end, or one at each end, and recurses until
    /// the sequence has numEdges - 1 edges. Then it tries the single edge that closes the loop and
    /// adds the loop to loops if it is new and valid. For example, with numEdges 4 and two current
    /// edges, the three-edge extensions go on to the closing step, and the four-edge ones return at
    /// the size check.
    /// </summary>
    internal void RecursiveFindWireNonManifoldLoop(IwTArray<IwPolyEdge> currentEdges, int numEdges,
        double normalMatchAngle, IwTArray<IwTArray<IwPolyEdge>> loops, bool onlyWiresOrLaminas,
        bool skipInteriorWires)
    {
        IwPolyEdge firstElement = currentEdges.FirstElement;
        IwPolyEdge lastElement = currentEdges.LastElement;
        IwPolyVertex startVertex = firstElement.StartVertex;
        IwPolyVertex endVertex = lastElement.EndVertex;
        if (currentEdges.Size >= numEdges)
            return;
        if (currentEdges.Size == numEdges - 1)
        {
            // The closing edge must not be in the sequence in either direction. When
            // onlyWiresOrLaminas is set, it must also be a wire or lamina, and not an interior
            // wire if skipInteriorWires is set.
            endVertex.FindPolyEdgeBetween(startVertex, out IwPolyEdge lastEdge);
            if (lastEdge != null && !Enumerable.Contains(currentEdges, lastEdge) &&
                !Enumerable.Contains(currentEdges, lastEdge.Radial))
            {
                if (onlyWiresOrLaminas)
                {
                    if (!lastEdge.IsWire() && !lastEdge.IsLamina())
                        return;
                    if (skipInteriorWires && EdgeClassification.ContainsKey(lastEdge) &&
                        EdgeClassification[lastEdge] == IwWireEdgeClassification.InteriorEdge)
                        return;
                }

                if (DoesLoopContainEdgeInRadials(currentEdges, lastEdge))
                    return;
                currentEdges.Add(lastEdge);
                // currentEdges has just had the closing edge added; the single-face and validity
                // checks run on the full loop.
                if (AreEdgesAllOnSingleFace(currentEdges))
                    return;
                if (IsValidLoopPathNonManifold(currentEdges, normalMatchAngle))
                    AddLoopUniquely(currentEdges, loops);
            }
        }
        else
        {
            IwTArray<IwPolyEdge> startingEdges =
                FindWiresOrLaminasEnteringStartVertex(firstElement, onlyWiresOrLaminas, skipInteriorWires);
            IwTArray<IwPolyEdge> endingEdges =
                FindWiresOrLaminasLeavingEndVertex(lastElement, onlyWiresOrLaminas, skipInteriorWires);
            IwTArray<IwTArray<IwPolyEdge>> startEdgeSequences = new IwTArray<IwTArray<IwPolyEdge>>();
            IwTArray<IwTArray<IwPolyEdge>>
                augmentedSequences = new IwTArray<IwTArray<IwPolyEdge>>();
            // Each edge entering the start vertex makes a sequence one longer at the front. These
            // sequences are recursed on as they are and also extended at the back below.
            foreach (IwPolyEdge iwPolyEdge in startingEdges)
            {
                if (!Enumerable.Contains(currentEdges, iwPolyEdge) &&
                    !Enumerable.Contains(currentEdges, iwPolyEdge.Radial))
                {
                    IwTArray<IwPolyEdge> extendedEdges = new IwTArray<IwPolyEdge>(currentEdges);
                    extendedEdges.InsertAt(0, iwPolyEdge);
                    augmentedSequences.Add(extendedEdges);
                    startEdgeSequences.Add(extendedEdges);
                }
            }

            // The unchanged sequence is included so that extensions with only a new last edge are
            // produced too.
            augmentedSequences.Add(new IwTArray<IwPolyEdge>(currentEdges));
            foreach (IwTArray<IwPolyEdge> sequence in augmentedSequences)
            {
                foreach (IwPolyEdge iwPolyEdge in endingEdges)
                {
                    if (!Enumerable.Contains(sequence, iwPolyEdge) &&
                        !Enumerable.Contains(sequence, iwPolyEdge.Radial))
                    {
                        IwTArray<IwPolyEdge> extendedSequence = new IwTArray<IwPolyEdge>(sequence);
                        extendedSequence.Add(iwPolyEdge);
                        startEdgeSequences.Add(extendedSequence);
                    }
                }
            }

            // Every candidate recurses separately, so the work grows with the product of vertex
            // valences at each step.
            foreach (IwTArray<IwPolyEdge> candidateEdges in startEdgeSequences)
                RecursiveFindWireNonManifoldLoop(candidateEdges, numEdges, normalMatchAngle, loops, onlyWiresOrLaminas,
                    skipInteriorWires);
        }
    }

    /// <summary>
    /// Accepts a quad whose diagonals differ by at most a factor of 1.5 and whose opposite sides
    /// point in nearly opposite directions. Only the first four entries are read.
    /// </summary>
    internal bool IsWellFormedQuadLoop(IwTArray<IwPolyEdge> quadLoop)
    {
        IwPolyEdge iwPolyEdge1 = quadLoop[0];
        IwPolyEdge iwPolyEdge2 = quadLoop[1];
        IwPolyEdge iwPolyEdge3 = quadLoop[2];
        IwPolyEdge iwPolyEdge4 = quadLoop[3];
        // The diagonals run from vertex 0 to vertex 2 and from vertex 1 to vertex 3. The ratio is
        // flipped to be at least 1, so 3:2 and 2:3 both give 1.5 and pass.
        double diagonal1 = iwPolyEdge1.StartPoint.DistanceBetween(iwPolyEdge2.EndPoint);
        double diagonal2 = iwPolyEdge2.StartPoint.DistanceBetween(iwPolyEdge3.EndPoint);
        double diagonalRatio = diagonal1 / diagonal2;
        if (diagonalRatio < 1.0)
            diagonalRatio = 1.0 / diagonalRatio;
        if (diagonalRatio > 1.5)
            return false;
        IwVector3d ccwVector1 = iwPolyEdge1.CCWVector;
        IwVector3d ccwVector2 = iwPolyEdge2.CCWVector;
        IwVector3d ccwVector3 = iwPolyEdge3.CCWVector;
        IwVector3d ccwVector4 = iwPolyEdge4.CCWVector;
        // Reverses sides 3 and 4, so that each pair of opposite sides of a well-formed quad runs
        // parallel and is compared within 45 degrees.
        IwVector3d rv1 = -ccwVector3;
        IwVector3d rv2 = -ccwVector4;
        return ccwVector1.AngleBetweenInDegrees(rv1) <= 45.0 && ccwVector2.AngleBetweenInDegrees(rv2) <= 45.0;
    }

    /// <summary>
    /// True only when exactly one edge is a wire or lamina and all the others are non-manifold. A
    /// single manifold edge makes the counts fall short of the loop size. For example, 1 wire plus
    /// 2 non-manifold edges passes, and 2 wires fail.
    /// </summary>
    internal bool AreAllEdgesNonManifoldOrWire(IwTArray<IwPolyEdge> loop)
    {
        int nonManifoldCount = 0;
        int wireOrLaminaCount = 0;
        foreach (IwPolyEdge iwPolyEdge in loop)
        {
            if (iwPolyEdge.IsWire())
                ++wireOrLaminaCount;
            else if (iwPolyEdge.IsLamina())
                ++wireOrLaminaCount;
            else if (iwPolyEdge.IsNonManifold())
                ++nonManifoldCount;
        }

        return wireOrLaminaCount == 1 && nonManifoldCount + wireOrLaminaCount == loop.Size;
    }

    /// <summary>
    /// A triangle has no non-adjacent vertex pairs. For larger loops, each vertex i is tested
    /// against vertex i+2 (both quad diagonals), and five-sided loops also against vertex i+3,
    /// which covers all pentagon chords.
    /// </summary>
    internal bool IsEdgeBetweenNonAdjacentVertices(IwTArray<IwPolyEdge> loop)
    {
        if (loop.Size == 3)
            return false;
        for (int atPosn = 0; atPosn < loop.Size; ++atPosn)
        {
            loop[atPosn].StartVertex.FindPolyEdgeBetween(loop.GetWithWrapAround(atPosn + 1).EndVertex,
                out IwPolyEdge polyEdge1);
            if (polyEdge1 != null)
                return true;
            if (loop.Size == 5)
            {
                loop[atPosn].StartVertex.FindPolyEdgeBetween(loop.GetWithWrapAround(atPosn + 2).EndVertex,
                    out IwPolyEdge polyEdge2);
                if (polyEdge2 != null)
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns how far the most tilted edge leans out of the loop's mean plane, in degrees; a
    /// planar loop gives 0.
    /// </summary>
    internal double ComputeLoopFlatness(IwTArray<IwPolyEdge> loop)
    {
        IwVector3d loopNormal = IwVector3d.Zero;
        // Adds the cross product at each corner, wrapping from the last edge to the first, to get
        // an area-weighted loop normal.
        for (int atPosn = 0; atPosn < loop.Size; ++atPosn)
        {
            IwPolyEdge iwPolyEdge = loop[atPosn];
            IwVector3d cwVector = iwPolyEdge.CWVector;
            IwVector3d ccwVector = loop.GetWithWrapAround(atPosn + 1).CCWVector;
            IwVector3d iwVector3d = ccwVector * cwVector;
            loopNormal += iwVector3d;
        }

        loopNormal.Unitize();
        var minAngle = 1.7976931348623158E+307;
        foreach (IwPolyEdge iwPolyEdge in loop)
        {
            IwVector3d ccwVector = iwPolyEdge.CCWVector;
            // Each edge direction is flipped into the normal's hemisphere, so angles run 0 to 90.
            // An edge 80 degrees from the normal gives a flatness of 10.
            if (ccwVector.Dot(loopNormal) < 0.0)
                ccwVector = -ccwVector;
            double angle = loopNormal.AngleBetweenInDegrees(ccwVector);
            if (angle < minAngle)
                minAngle = angle;
        }

        return 90.0 - minAngle;
    }

    /// <summary>
    /// Works only on faces with more than three edges. For each run of three consecutive boundary
    /// edges, it looks for an edge joining the start of the first to the start of the third; if
    /// that edge is a wire on both sides, it is deleted. Indices do not wrap, so a quad checks
    /// vertex 0 to 2 and vertex 1 to 3.
    /// </summary>
    internal void RemoveWireEdgeBetweenCornersOfQuadOrFiveSided(IwPolyFace newFace)
    {
        IwPolyBrep polyBrep = newFace.PolyBrep;
        IwTArray<IwPolyEdge> faceEdges = new IwTArray<IwPolyEdge>();
        if (newFace.GetNumberOfPolyEdges() <= 3)
            return;
        newFace.GetPolyEdges(faceEdges);
        foreach (IwPolyEdge faceEdge in faceEdges)
        {
            if (faceEdge.IsManifold())
            {
                IwPolyEdge radial = faceEdge.Radial;
                radial.PolyFace.GetNormal(true);
                faceEdge.PolyFace.GetNormal(true);
                IwVector3d iwVector3d = faceEdge.ComputeBinormal();
                IwVector3d rv = radial.ComputeBinormal();
                iwVector3d.AngleBetweenInDegrees(rv);
            }
        }

        for (int index = 2; index < faceEdges.Size; ++index)
        {
            IwPolyEdge cornerEdge1 = faceEdges[index - 2];
            IwPolyEdge cornerEdge2 = faceEdges[index];
            cornerEdge1.StartVertex.FindPolyEdgeBetween(cornerEdge2.StartVertex, out IwPolyEdge polyEdge);
            if (polyEdge != null && polyEdge.IsWire() && polyEdge.Radial.IsWire())
                polyBrep.DeleteWireEdge(polyEdge);
        }
    }

    /// <summary>
    /// The edge's far point is taken from its radial's start, so the length does not depend on the
    /// edge's own end-point property.
    /// </summary>
    internal static double WireEdgeLength(IwPolyEdge e)
    {
        return e.StartPoint.DistanceBetween(e.Radial.StartPoint);
    }

    /// <summary>
    /// Returns the first out value of SegmentPointDistance for the segment between the edge's two
    /// ends and pnt; CleanupTwoEdgeCorners compares it against edge lengths.
    /// </summary>
    internal static double WireEdgeDistance(
        IwPolyEdge e,
        IwVector3d pnt)
    {
        IwGeometryUtilities.SegmentPointDistance(e.StartPoint, e.Radial.StartPoint, pnt, out double t0,
            out double _);
        return t0;
    }

    /// <summary>
    /// Two edges count as crossing only if they share no vertex and their closest points are
    /// strictly inside both segments, within a fifth of the mean edge length.
    /// </summary>
    internal bool DoEdgesCross(IwPolyEdge edge1, IwPolyEdge edge2, IwVector3d normEdge1Average)
    {
        if (edge1.StartVertex == edge2.StartVertex || edge1.StartVertex == edge2.EndVertex)
            return false;
        if (edge1.Radial.StartVertex == edge2.StartVertex ||
            edge1.Radial.StartVertex == edge2.EndVertex)
            return false;
        // Returns no crossing when the normal passed in for edge1 points away from the mean of the
        // vertex normals at edge1's two ends.
        IwVector3d vertexNormalAverage = (VertexNormals[edge1.StartVertex] + VertexNormals[edge1.Radial.StartVertex]) / 2.0;
        if (normEdge1Average.Dot(vertexNormalAverage) < 0.0)
            return false;
        double[] t1 = new double[4];
        double[] t2 = new double[4];
        double[] dist = new double[4];
        double averageLength = (edge1.Length() + edge2.Length()) / 2.0;
        IwGeometryUtilities.SegmentSegmentClosestPoint(edge1.StartPoint, edge1.Radial.StartPoint,
            edge2.StartPoint, edge2.Radial.StartPoint, edge1.Tolerance, out int numClosePoints, t1,
            t2, dist);
        for (int index = 0; index < numClosePoints; ++index)
        {
            // Edges of length 10 and 6 have a mean of 8, so closest points up to 1.6 apart count.
            // Parameters within 0.01 of either end are ignored, so near-endpoint contacts are not
            // crossings.
            var maxDistance = averageLength / 5.0;
            if (dist[index] <= maxDistance &&
                !(t1[index] < 0.01) && !(t1[index] > 0.99) &&
                !(t2[index] < 0.01) && !(t2[index] > 0.99))
                return true;
        }

        return false;
    }
}
