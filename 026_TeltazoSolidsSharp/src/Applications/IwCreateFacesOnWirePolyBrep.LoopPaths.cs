using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsSharp.Applications
{
    /// <summary>
    /// Creates faces on a wire-only PolyBrep.
    /// Locates edge loops around edges that are missing faces and validates them
    /// so that faces can be created on them.
    /// Uses an optional Mesh and vertex normals to guide loop and merge decisions.
    /// </summary>
    internal partial class IwCreateFacesOnWirePolyBrep
    {
        /// <summary>
        /// Two wire edges meet at a common vertex with no face between them.
        /// This creates a corner where we delete the common vertex and the two edges.
        /// </summary>
        internal void DeleteTwoEdgeCorner(IwPolyEdge edge1, IwPolyEdge edge2)
        {
            IwPolyVertex v1 = edge1.Radial.StartVertex;
            IwPolyVertex v2 = edge2.Radial.StartVertex;

            IwPolyVertex sharedVertex = edge1.StartVertex;
            IwPolyVertex otherVertex = edge2.StartVertex;

            // Both edges must start at the same vertex. Otherwise the method asserts and leaves
            // the topology unchanged.
            if (sharedVertex != otherVertex)
            {
                IwAssert.Fails();
                return;
            }

            // The edges are removed first so that the vertex is standalone by the time it is
            // deleted.
            Poly.DeleteWireEdge(edge1);
            Poly.DeleteWireEdge(edge2);

            Poly.DeleteStandalonePolyVertex(sharedVertex);
        }

        /// <summary>
        /// Deletes all wire edges at a vertex, then deletes the vertex itself.
        /// Used to clean up single-valence and two-edge dangling wire topology.
        /// </summary>
        internal void DeleteWireVertexAndEdges(IwPolyVertex vertex)
        {
            IwTArray<IwPolyEdge> startPolyEdges = new IwTArray<IwPolyEdge>();
            // The starting edges are copied into an array before any deletion, so removing edges
            // does not disturb the iteration.
            vertex.GetStartingPolyEdges(startPolyEdges);
            foreach (IwPolyEdge startPolyEdge in startPolyEdges)
            {
                Poly.DeleteWireEdge(startPolyEdge);
            }
            // The vertex can only be deleted once all of its wire edges are gone.
            Poly.DeleteStandalonePolyVertex(vertex);
        }

        /// <summary>
        /// Finds an edge loop starting at startEdge with at most maxEdgesInLoop edges
        /// and fills edgeLoop with it.
        /// </summary>
        internal void FindEdgeLoopForFace(
            IwPolyEdge startEdge,
            IwTArray<IwPolyEdge> edgeLoop,
            int maxEdgesInLoop,
            out bool possibleIssue)
        {
            possibleIssue = false;
            // Reset first, so an empty edgeLoop tells the caller that no loop was found.
            edgeLoop.ReSet();

            double tolerance = Poly.Tolerance;

            IwTArray<IwPolyEdge> edgeLoopOut = FindShortestLoopPath(startEdge, maxEdgesInLoop);
            if (edgeLoopOut != null)
            {
                edgeLoop.ReSet();
                edgeLoop.Append(edgeLoopOut);
                // The contents have been copied into edgeLoop, so the temporary array returned by
                // the search is released here.
                edgeLoopOut.Dispose();
            }
        }

        /// <summary>
        /// Walks the edges following startEdge to fill edgeLoop.
        /// If the loop is long or suspicious, a shorter loop is searched for instead.
        /// </summary>
        internal void FindEdgeLoop(
            IwPolyEdge startEdge,
            IwTArray<IwPolyEdge> edgeLoop,
            out bool possibleIssue)
        {
            possibleIssue = false;

            edgeLoop.ReSet();

            double tolerance = Poly.Tolerance;

            IwPolyEdge edge = startEdge;

            while (edge != null)
            {
                // Reaching an edge a second time means the walk cycled without returning to
                // startEdge. This is flagged rather than treated as a stop.
                if (edgeLoop.DoesContainElement(edge))
                {
                    possibleIssue = true;
                }
                edgeLoop.Add(edge);

                // The size cap ends walks that never come back to startEdge. Loops cut off here
                // exceed 5 edges and trigger the shorter search below.
                if (edgeLoop.Size > 20)
                {
                    break;
                }

                bool issue;
                edge = GetNextEdgeInFace(edge, edgeLoop, out issue);
                if (issue)
                {
                    possibleIssue = true;
                }

                if (edge == null)
                {
                    // A dead end leaves no usable loop, so the caller receives an empty array.
                    edgeLoop.ReSet();
                    return;
                }

                if (edge == startEdge)
                {
                    break;
                }
            }

            // If the edge loop is too big there is a high probability that
            // it is invalid.  So try to find a shorter one and append that
            // to edgeLoop.  If we find a shorter one we reset possibleIssue to false.
            if (edgeLoop.Size > 5 | (possibleIssue))
            {
                int maxEdgeLoopSize = 5;
                IwTArray<IwPolyEdge> edgeLoopOut = FindShortestLoopPath(startEdge, maxEdgeLoopSize);
                if (edgeLoopOut != null)
                {
                    edgeLoop.ReSet();
                    edgeLoop.Append(edgeLoopOut);
                    edgeLoopOut.Dispose();

                    if (edgeLoop.Size <= 5) // Then we found a new loop.
                        possibleIssue = false;
                }
            }
        }

        /// <summary>
        /// Finds an edge loop path starting from startEdge with at most maxEdgesInLoop edges.
        /// Returns null if no valid loop can be formed.
        /// </summary>
        internal IwTArray<IwPolyEdge> FindShortestLoopPath(IwPolyEdge startEdge, int maxEdgesInLoop)
        {
            IwTArray<IwPolyEdge> testEdgeLoop = new IwTArray<IwPolyEdge>();
            testEdgeLoop.Add(startEdge);

            IwTArray<IwPolyEdge> bestLoop = RecursiveFindLoopPath(testEdgeLoop, maxEdgesInLoop);
            return bestLoop;
        }

        internal bool IsValidLoopPathNonManifold(IwTArray<IwPolyEdge> loopPath, double normalMatchAngle)
        {
            IwTArray<IwPolyFace> polyFaces = new IwTArray<IwPolyFace>();
            IwTArray<int> polyFaceCount = new IwTArray<int>();
            IwTArray<IwPolyFace> edgePolyFaces = IwPolyFace.CreateArray();
            foreach (IwPolyEdge edge in loopPath)
            {
                // Corners that turn more than 135 degrees are skipped; the others
                // must have a corner normal close to the vertex normal.
                if (normalMatchAngle > 0)
                {
                    for (int i = 0; i < loopPath.Size; i++)
                    {
                        IwPolyEdge edgeBefore = loopPath[i];
                        IwPolyEdge edgeAfter = loopPath.GetWithWrapAround(i + 1);

                        // Corners that are nearly reversals give an unreliable turn direction and
                        // are not tested against the vertex normal.
                        if (edgeAfter.CCWVector.AngleBetweenInDegrees(edgeBefore.CWVector) <= 135.0)
                        {
                            IwVector3d cornerTurn = edgeAfter.CCWVector * edgeBefore.CWVector;
                            // A near-zero cross product means the two edge directions are
                            // parallel, so no corner normal exists.
                            if (cornerTurn.LengthSquared() < 1e-24)
                            {
                                // The two edges are collinear enough that we cannot use this corner
                                // as a geometric sanity check.  Reject conservatively.
                                return false;
                            }

                            cornerTurn.Unitize();

                            // The Dictionary indexer throws KeyNotFoundException if the vertex has
                            // no entry, so every loop vertex needs a normal.
                            IwVector3d vertexNormal = VertexNormals[edgeAfter.StartVertex];
                            if (vertexNormal.LengthSquared() < 1e-24)
                            {
                                // A missing vertex normal is treated as untrusted.
                                return false;
                            }

                            if (cornerTurn.AngleBetweenInDegrees(vertexNormal) > normalMatchAngle)
                            {
                                return false;
                            }
                        }
                    }
                }

                // Faces are tallied across the radial faces of all loop edges. Any face that
                // touches two loop edges rejects the loop.
                edge.GetAllRadialFacesNonManifold(edgePolyFaces);
                foreach (IwPolyFace polyFace in edgePolyFaces)
                {
                    if (polyFaces.FindElement(polyFace, out int index))
                    {
                        polyFaceCount[index]++;
                    }
                    else
                    {
                        polyFaces.Add(polyFace);
                        polyFaceCount.Add(1);
                    }
                }

                foreach (int count in polyFaceCount)
                {
                    if (count >= 2)
                    {
                        return false;
                    }
                }
            }

            IwTArray<IwPolyEdge> edgesBetween = new IwTArray<IwPolyEdge>();
            // For loops of four or more edges, an existing edge that cuts across the loop would
            // split it into smaller faces. For a loop A→B→C→D, any oriented edge A→C rejects the
            // loop.
            if (loopPath.Size > 3)
            {
                // make sure none of the edges have the same start and end vertices.
                for (int i = 0; i < loopPath.Size; i++)
                {
                    IwPolyEdge edge = loopPath[i];
                    IwPolyEdge nextEdge = loopPath.GetWithWrapAround(i + 1);

                    edge.StartVertex.FindOrientedPolyEdgesBetween(nextEdge.EndVertex, edgesBetween);
                    if (edgesBetween.Size > 0)
                    {
                        return false;
                    }

                    // Loops of five or more edges also check chords that skip two loop vertices.
                    // Loops of six or more also check chords that skip three.
                    if (loopPath.Size > 4)
                    {
                        IwPolyEdge next2Edge = loopPath.GetWithWrapAround(i + 2);
                        edge.StartVertex.FindOrientedPolyEdgesBetween(next2Edge.EndVertex, edgesBetween);
                        if (edgesBetween.Size > 0)
                        {
                            return false;
                        }
                    }
                    if (loopPath.Size > 5)
                    {
                        IwPolyEdge next3Edge = loopPath.GetWithWrapAround(i + 3);
                        edge.StartVertex.FindOrientedPolyEdgesBetween(next3Edge.EndVertex, edgesBetween);
                        if (edgesBetween.Size > 0)
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Validates that a proposed edge loop path is valid:
        /// - No two edges have radials on the same face
        /// - No non-adjacent edge shares the same start and end vertices as another in the loop
        /// </summary>
        internal bool IsValidLoopPath(IwTArray<IwPolyEdge> loopPath)
        {
            // Check that no two edges in the loop have radials on the same face.
            IwTArray<IwPolyFace> polyFaces = new IwTArray<IwPolyFace>();
            IwTArray<int> polyFaceCount = new IwTArray<int>();
            foreach (IwPolyEdge edge in loopPath)
            {
                // Only the radial's face is counted here. Edges without a radial, or whose radial
                // has no face, do not take part in the shared-face test.
                IwPolyEdge radial = edge.Radial;
                if (radial != null)
                {
                    IwPolyFace polyFace = radial.PolyFace;
                    if (polyFace != null)
                    {
                        if (polyFaces.FindElement(polyFace, out int index))
                        {
                            polyFaceCount[index] += 1;
                        }
                        else
                        {
                            polyFaces.Add(polyFace);
                            polyFaceCount.Add(1);
                        }
                    }
                }
            }

            foreach (int count in polyFaceCount)
            {
                if (count >= 2)
                {
                    return false;
                }
            }

            IwTArray<IwPolyEdge> edgesBetween = new IwTArray<IwPolyEdge>();

            // For loops of four or more edges, an existing edge that cuts across the loop would
            // split it into smaller faces. For a loop A→B→C→D, any oriented edge A→C rejects the
            // loop.
            if (loopPath.Size > 3)
            {
                // make sure none of the edges have the same start and end vertices.
                for (int i = 0; i < loopPath.Size; i++)
                {
                    IwPolyEdge edge = loopPath[i];
                    IwPolyEdge nextEdge = loopPath.GetWithWrapAround(i + 1);

                    edge.StartVertex.FindOrientedPolyEdgesBetween(nextEdge.EndVertex, edgesBetween);
                    if (edgesBetween.Size > 0)
                    {
                        return false;
                    }


                    if (loopPath.Size > 4)
                    {
                        IwPolyEdge next2Edge = loopPath.GetWithWrapAround(i + 2);
                        edge.StartVertex.FindOrientedPolyEdgesBetween(next2Edge.EndVertex, edgesBetween);
                        if (edgesBetween.Size > 0)
                        {
                            return false;
                        }
                    }
                    if (loopPath.Size > 5)
                    {
                        IwPolyEdge next3Edge = loopPath.GetWithWrapAround(i + 3);
                        edge.StartVertex.FindOrientedPolyEdgesBetween(next3Edge.EndVertex, edgesBetween);
                        if (edgesBetween.Size > 0)
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Recursively finds edge loop paths starting from currentLoopPath.
        /// A valid loop path has at most maxEdges edges and ends back at the first edge's start vertex.
        /// Returns the best (highest scored) valid loop path, or null if none found.
        /// </summary>
        internal IwTArray<IwPolyEdge> RecursiveFindLoopPath(IwTArray<IwPolyEdge> currentLoopPath, int maxEdges)
        {
            IwPolyVertex firstStartVertex = currentLoopPath.FirstElement.StartVertex;
            // The end of the path is the start vertex of the last edge's radial. A null radial
            // means the path cannot be extended or closed, so this branch fails.
            IwPolyEdge lastEdge = currentLoopPath.LastElement.Radial;
            if (lastEdge == null)
            {
                return null;
            }
            IwPolyVertex lastStartVertex = lastEdge.StartVertex;

            // If we've made it back to where we started there might be a valid loop path.
            if (lastStartVertex == firstStartVertex)
            {
                if (IsValidLoopPath(currentLoopPath))
                {
                    // Return a copy so the result does not share storage with testLoop, which
                    // belongs to the caller's frame. The caller owns and disposes the returned
                    // array.
                    return new IwTArray<IwPolyEdge>(currentLoopPath);
                }
                return null;
            }

            // If we are at or beyond maxEdges there is no point going further.
            if (currentLoopPath.Size >= maxEdges)
            {
                return null;
            }

            // Find starting edges emanating from the last start vertex.
            IwTArray<IwPolyEdge> startingEdges = new IwTArray<IwPolyEdge>();
            lastStartVertex.GetStartingPolyEdges(startingEdges);

            // Each recursion branch gets its own result list.
            IwTArray<IwTArray<IwPolyEdge>> branchResults = new IwTArray<IwTArray<IwPolyEdge>>();

            IwTArray<IwPolyEdge> edgesToConsider = new IwTArray<IwPolyEdge>();
            IwTArray<double> edgesDistances = new IwTArray<double>();

            for (int i = 0; i < startingEdges.Size; i++)
            {
                IwPolyEdge edge = startingEdges[i];

                // Only consider edges that don't already have a face and aren't the original edge.
                if (edge.PolyFace == null && edge != lastEdge)
                {
                    // Insert edge in order of distance from firstStartVertex.
                    IwVector3d edgeDir = (edge.Radial.StartPoint);
                    double distance = edgeDir.DistanceBetween(firstStartVertex.Point);
                    int insertIndex = 0;
                    for (int j = 0; j < edgesDistances.Size; j++)
                    {
                        if (distance <= edgesDistances[j])
                        {
                            break;
                        }
                        else
                        {
                            insertIndex = j + 1;
                        }
                    }
                    edgesToConsider.InsertAt(insertIndex, edge);
                    edgesDistances.InsertAt(insertIndex, distance);
                }
            }

            // Evaluate each valid next edge in closest-distance order.
            foreach (IwPolyEdge edgeToAppend in edgesToConsider)
            {
                IwTArray<IwPolyEdge> testLoop = new IwTArray<IwPolyEdge>();
                testLoop.Append(currentLoopPath);
                testLoop.Add(edgeToAppend);

                IwTArray<IwPolyEdge> result = RecursiveFindLoopPath(testLoop, maxEdges);
                if (result != null)
                {
                    branchResults.Add(result);
                }
            }

            int bestIndex = -1;

            if (branchResults.Size > 1)
            {
                // Pick the result with the best edge loop quality.
                double bestQuality = -1.7976931348623158e+307;

                for (int i = 0; i < branchResults.Size; i++)
                {
                    IwTArray<IwPolyEdge> result = branchResults[i]; // a loop path
                    if (result.Size <= maxEdges)
                    {
                        double quality = ComputeEdgeLoopQuality(
                            result,
                            45.0,
                            out bool valid,
                            out double minQuality);

                        if (quality > bestQuality)
                        {
                            bestQuality = quality;
                            bestIndex = i;
                        }
                    }
                }
            }
            else if (branchResults.Size == 1)
            {
                if (branchResults[0].Size > maxEdges)
                {
                    bestIndex = -1;
                }
                else
                {
                    bestIndex = 0;
                }
            }

            IwTArray<IwPolyEdge> bestLoop = null;

            // Best loop was attached to one of branch results.
            // if -1 there is no valid loop and bestLoop will be null.
            if (bestIndex >= 0)
            {
                // Detach the winner from the temporary branch result list.
                // This is safe because we set the branchResults slot to null.
                bestLoop = branchResults[bestIndex];
                // Clearing the slot keeps DisposeContents from disposing the winner. The caller
                // then owns bestLoop.
                branchResults[bestIndex] = null;
            }

            // Destroy all tested result lists.
            // Because we detached the winning bestLoop, DisposeContents will not dispose it.
            branchResults.DisposeContents<IwTArray<int>>(); // Calls Dispose on each item.

            return bestLoop;
        }

        /// <summary>
        /// Computes the normal of a loop path by averaging cross products of consecutive edge directions.
        /// </summary>
        internal IwVector3d ComputeLoopNormal(IwTArray<IwPolyEdge> loopPath, out double minCornerAngleDeg)
        {
            double minAngle = 1.7976931348623158e+307;

            IwVector3d n = IwVector3d.Zero;

            // Seed with the last two points so that the first iteration measures the wrap-around
            // corner. For a triangle P0, P1, P2, the first corner is at P2, built from P1, P2 and
            // P0.
            IwVector3d startPoint1 = loopPath.NextToLastElement.StartPoint;
            IwVector3d startPoint2 = loopPath.LastElement.StartPoint;

            for (int j = 0; j < loopPath.Size; j++)
            {
                IwVector3d startPoint3 = loopPath[j].StartPoint;
                IwVector3d v1 = (startPoint1 - startPoint2);
                IwVector3d v2 = (startPoint3 - startPoint2);

                // `*` is the cross product. The order v2 × v1 fixes which side counts as the
                // outward normal, so swapping the operands flips every loop normal.
                IwVector3d faceNormal = v2 * v1;

                // Zero-length sides give no corner angle. If every side is degenerate,
                // minCornerAngleDeg stays at the huge initial value.
                if (v1.LengthSquared() > 1e-24 &&
                    v2.LengthSquared() > 1e-24)
                {
                    double cornerAngleDeg = v1.AngleBetweenInDegrees(v2);
                    if (cornerAngleDeg < minAngle)
                    {
                        minAngle = cornerAngleDeg;
                    }
                }

                // Each corner adds a unit vector, so long and short sides weigh the same in the
                // average.
                if (faceNormal.Length() > 1e-12)
                {
                    faceNormal.Unitize();
                    n += faceNormal;
                }

                startPoint1 = startPoint2;
                startPoint2 = startPoint3;
            }

            minCornerAngleDeg = minAngle;

            // When corner normals cancel out or all corners are degenerate, the zero vector is
            // returned. Callers must check for it before using the result as a direction.
            if (n.Length() > 1e-12)
            {
                n.Unitize();
            }
            else
            {
                n.Set(0.0, 0.0, 0.0);
            }
            return n;
        }

        /// <summary>
        /// Removes wire vertices with valence <= 2 that are not crease vertices,
        /// together with their wire edges.
        /// </summary>
        internal void RemoveVerticesWithOnlyTwoEdges(bool boundaryEdges, HashSet<IwPolyVertex> creaseVertices)
        {
            // With boundary edges present, no vertices are removed.
            if (boundaryEdges) { return; }

            int numDeletions = 0;

            IwTArray<IwPolyVertex> polyVertices = Poly.GetPolyVertices();

            IwTArray<IwPolyEdge> startPolyEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwVector3d> ccwVectors = new IwTArray<IwVector3d>();
            HashSet<IwPolyVertex> otherVertices = new HashSet<IwPolyVertex>();
            IwTArray<IwPolyVertex> otherVerticesList = new IwTArray<IwPolyVertex>();
            IwTArray<IwPolyEdge> otherEdgesList = new IwTArray<IwPolyEdge>();

            IwTArray<IwPolyVertex> badStartVertices = new IwTArray<IwPolyVertex>();
            Dictionary<IwPolyVertex, IwPolyVertex> startVertices = new Dictionary<IwPolyVertex, IwPolyVertex>();
            IwTArray<IwPolyVertex> badEndVertices = new IwTArray<IwPolyVertex>();

            foreach (IwPolyVertex v in polyVertices)
            {
                int valence = v.ComputeValence();
                if (valence <= 2)
                {
                    // Crease vertices are kept whatever their valence.
                    if (!creaseVertices.Contains(v))
                    {
                        // Valence 0 or 1 marks a dangling or isolated wire vertex. It is removed
                        // together with any edge it has.
                        if (valence < 2)
                        {
                            numDeletions++;
                            DeleteWireVertexAndEdges(v);
                            continue;
                        }
                        else
                        {
                            v.GetStartingPolyEdges(startPolyEdges);

                            ccwVectors.ReSet();
                            otherEdgesList.ReSet();

                            otherVertices.Clear();
                            otherVerticesList.ReSet();

                            double maxCCW = 0.0;

                            foreach (IwPolyEdge startPolyEdge in startPolyEdges)
                            {
                                IwVector3d ccw = startPolyEdge.CCWVector;
                                maxCCW = Math.Max(maxCCW, ccw.Length());
                                ccwVectors.Add(ccw);
                                otherVertices.Add(startPolyEdge.EndVertex);
                                otherVerticesList.Add(startPolyEdge.EndVertex);
                                otherEdgesList.Add(startPolyEdge);
                            }

                            otherVertices.Add(v);
                            otherVerticesList.Add(v);

                            double angle = ccwVectors[0].AngleBetweenInDegrees(ccwVectors[1]);

                            numDeletions++;
                            // Valence-2 vertices outside the crease set are always removed here,
                            // whatever the angle between their two edges.
                            DeleteWireVertexAndEdges(v);
                        }
                    }
                }
            }
        }

        internal void FixupValence3WireVertices()
        {
            int numDeletions = 0;

            IwTArray<IwPolyVertex> polyVertices = Poly.GetPolyVertices();

            IwTArray<IwPolyEdge> startPolyEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwVector3d> ccwVectors = new IwTArray<IwVector3d>();
            HashSet<IwPolyVertex> otherVertices = new HashSet<IwPolyVertex>();
            IwTArray<IwPolyVertex> otherVerticesList = new IwTArray<IwPolyVertex>();
            IwTArray<IwPolyEdge> otherEdgesList = new IwTArray<IwPolyEdge>();

            IwTArray<IwPolyVertex> badStartVertices = new IwTArray<IwPolyVertex>();
            Dictionary<IwPolyVertex, IwPolyVertex> startVertices = new Dictionary<IwPolyVertex, IwPolyVertex>();
            IwTArray<IwPolyVertex> badEndVertices = new IwTArray<IwPolyVertex>();

            foreach (IwPolyVertex v in polyVertices)
            {
                int valence = v.ComputeValence();
                if (valence == 3)
                {
                    v.GetStartingPolyEdges(startPolyEdges);

                    ccwVectors.ReSet();
                    otherEdgesList.ReSet();

                    otherVertices.Clear();
                    otherVerticesList.ReSet();

                    double maxCCW = 0.0;

                    foreach (IwPolyEdge startPolyEdge in startPolyEdges)
                    {
                        IwVector3d ccw = startPolyEdge.CCWVector;
                        double length = ccw.Length();
                        maxCCW = Math.Max(maxCCW, length);

                        ccwVectors.Add(ccw);
                        otherVertices.Add(startPolyEdge.EndVertex);
                        otherVerticesList.Add(startPolyEdge.EndVertex);
                        otherEdgesList.Add(startPolyEdge);
                    }

                    otherVertices.Add(v);
                    otherVerticesList.Add(v);

                    // This assumes the three starting edges match the valence of 3, one vector for
                    // each.
                    double angle0to1 = ccwVectors[0].AngleBetweenInDegrees(ccwVectors[1]);
                    double angle0to2 = ccwVectors[0].AngleBetweenInDegrees(ccwVectors[2]);
                    double angle1to2 = ccwVectors[1].AngleBetweenInDegrees(ccwVectors[2]);
                    double maxAngle = Math.Max(angle1to2, Math.Max(angle0to1, angle0to2));
                    double minAngle = Math.Min(angle1to2, Math.Min(angle0to1, angle0to2));

                    // If any pair of the three edges meets at less than 15 degrees, the vertex and
                    // all its edges are deleted.
                    if (minAngle < 15.0)
                    {
                        numDeletions++;
                        DeleteWireVertexAndEdges(v);
                    }
                }
            }
        }

        internal void CleanupVertexNormals()
        {
            // Build set of PolyVertices still in the brep
            HashSet<IwPolyVertex> newPolyVertices = Poly.GetPolyVertices().CreateHashSet();

            // Remove VertexNormals entries for vertices that no longer exist
            IwTArray<IwPolyVertex> keysToRemove = new IwTArray<IwPolyVertex>();
            foreach (KeyValuePair<IwPolyVertex, IwVector3d> kvp in VertexNormals)
            {
                IwPolyVertex pv = kvp.Key;
                if (!newPolyVertices.Contains(pv))
                {
                    keysToRemove.Add(pv);
                }
            }
            // Removal happens in a second pass because changing a Dictionary while enumerating it
            // throws InvalidOperationException.
            foreach (IwPolyVertex pv in keysToRemove)
            {
                VertexNormals.Remove(pv);
            }
        }

        /// <summary>
        /// Finds vertex-vertex merges by searching a spatial tree for nearby vertices.
        /// Returns maps of which vertices in the poly are:
        /// - nearbyVertices: vertices that are within tolerance of each other
        /// </summary>
        internal Dictionary<IwPolyVertex, IwPolyVertex> FindVertexVertexMerges(
            IwPolyBrep poly, double distanceRatio)
        {
            IwExtent3d extent = new IwExtent3d();
            Poly.CalculateBoundingBox(ref extent);
            // The 1% growth keeps vertices that lie on the bounding box faces inside the tree's
            // extent.
            extent.ExpandRelative(0.01);
            IwTree<IwAObject> spatialTree = new IwTree<IwAObject>(extent);

            IwTArray<IwPolyVertex> allVertices = Poly.GetPolyVertices();

            foreach (IwPolyVertex vertex in allVertices)
            {
                IwExtent3d entry = new IwExtent3d(vertex.Point);
                spatialTree.AddToSpatialTree(entry, vertex);
            }

            Dictionary<IwPolyVertex, IwPolyVertex> nearbyVertices = new Dictionary<IwPolyVertex, IwPolyVertex>();
            HashSet<IwPolyVertex> hashSet = new HashSet<IwPolyVertex>();
            int numVertex = allVertices.Size;

            IwTArray<IwAObject> nearByThings = new IwTArray<IwAObject>();
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();

            for (int i = 0; i < numVertex; ++i)
            {
                IwPolyVertex vertex = allVertices[i];
                vertex.GetStartingPolyEdges(edges);

                double avgEdgeLength = 0;
                foreach (IwPolyEdge edge in edges)
                {
                    avgEdgeLength += edge.Length();
                }
                // The search radius scales with the local edge size.
                avgEdgeLength /= edges.Size;

                IwExtent3d searchExtent = new IwExtent3d(vertex.Point);
                // The box half-size is the average edge length times distanceRatio. For example,
                // an average of 2.0 with a ratio of 0.25 gives ±0.5 on each axis.
                searchExtent.ExpandAbsolute(avgEdgeLength * distanceRatio);

                spatialTree.GetObjectsInBox(searchExtent, nearByThings);

                foreach (IwAObject nearbyThing in nearByThings)
                {
                    IwPolyVertex nearByVertex = nearbyThing as IwPolyVertex;
                    // The vertex finds itself in the tree, so it must be excluded.
                    if (nearByVertex != vertex)
                    {
                        if (this.Mesh != null)
                        {
                            bool close1 = false;
                            double d1B;
                            double d1E;
                            IwStringEdge se1 = this.Mesh.FindClosestString(vertex.Point, avgEdgeLength * distanceRatio, out d1B, out d1E);
                            if (se1 != null)
                            {
                                close1 = true;
                            }

                            double d2B;
                            double d2E;
                            IwStringEdge se2 = this.Mesh.FindClosestString(nearByVertex.Point, avgEdgeLength * distanceRatio, out d2B, out d2E);
                            // When only one of the two vertices lies near a mesh string, the other
                            // is snapped onto it. The snap happens even if the pair is later
                            // rejected by the normal test.
                            if (close1 && se2 == null)
                            {
                                nearByVertex.Point = vertex.Point;
                            }
                            if (se2 != null && !close1)
                            {
                                vertex.Point = nearByVertex.Point;
                            }
                            // If both vertices were found to be close to a mesh string, see if we can rule it out
                            // by finding a really short path on the mesh between the vertices.
                            if (se2 != null && close1)
                            {
                                int vA = se1.m_startVertex;
                                int vB = se2.m_startVertex;
                                IwTArray<int> path = new IwTArray<int>();
                                // No mesh path within 20 steps means the two strings are treated
                                // as distinct. The pair is skipped with no merge and no move.
                                if (!IwMinimalPathOnMesh.FindMinimalPathBetweenVertices(this.Mesh, vA, vB, 20, path))
                                {
                                    continue;
                                }
                                // They are effectively on the same mesh string, so just say they are in the same place.
                                if (d1B < d2B)
                                {
                                    nearByVertex.Point = vertex.Point;
                                }
                                else
                                {
                                    vertex.Point = nearByVertex.Point;
                                }
                            }
                        }
                        // If normal directions are opposite, don't merge.
                        IwVector3d normalA = VertexNormals[vertex];
                        IwVector3d normalB = VertexNormals[nearByVertex];
                        double dot = normalA.Dot(normalB);
                        if (dot >= 0.0)
                        {
                            // Each vertex takes part in at most one pair. This also keeps
                            // Dictionary.Add from throwing on a duplicate key.
                            if (hashSet.Contains(vertex))
                            {
                                continue;
                            }
                            if (hashSet.Contains(nearByVertex))
                            {
                                continue;
                            }

                            nearbyVertices.Add(vertex, nearByVertex);
                            hashSet.Add(vertex);
                            hashSet.Add(nearByVertex);
                        }
                    }
                }
            }
            // The tree is released before returning. Only the dictionary of pairs leaves this
            // method.
            spatialTree.Dispose();
            return nearbyVertices;
        }
    }
}
