/*
 * Prunes and repairs the shared polygon mesh Poly by removing thin side faces from small shells,
 * filling lamina holes, merging nearby vertices and deleting crossing edges.
 * FillLaminaHolesWhenPossible gives each lamina edge not yet seen to FindLaminaLoop, which grows a
 * boundary chain from both ends and closes it when it can. FillLaminaLoop then cuts off the loop's
 * sharpest corner with a triangle, splits the new edge if it is too long, and recurses on the
 * strictly smaller loop that remains. The two parallel methods only record results in shared sets
 * under locks, and they change Poly once, after the parallel loop ends. They also read the class's
 * VertexNormals, and MergePolyVertices reads Mesh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Mesh;

namespace Teltazo.SolidsApplications
{
    internal partial class IwCreateFacesOnWirePolyBrep
    {
        /// <summary>
        /// Removes faces from each shell with fewer than maxFaceNumber faces, but only faces that
        /// sit beside a sharp non-manifold edge and only when at least about half of that shell's
        /// faces are never reached from such an edge.
        /// </summary>
        internal void RemoveSmallShellsUsingTangency(int maxFaceNumber)
        {
            // Shells are rebuilt first so that GetPolyShells and the face counts below describe
            // the mesh as it is now.
            Poly.BuildNonManifoldRegionsAndShells();

            IwTArray<IwPolyShell> smallShells = IwPolyShell.CreateArray();
            foreach (IwPolyShell shell in Poly.GetPolyShells())
            {
                // The test is strict, so a shell with exactly maxFaceNumber faces is left alone.
                if (shell.GetNumberPolyFaces() < maxFaceNumber)
                {
                    smallShells.Add(shell);
                }
            }

            var removeFaces = new HashSet<IwPolyFace>();
            // Counts, for each face of the current shell, how many one-side traversals reached it;
            // it is cleared and reseeded with zeros for every shell.
            var faceCountHash = new Dictionary<IwPolyFace, int>();
            var edges = IwPolyEdge.CreateArray();
            IwTArray<IwPolyFace> allFacesOnOneSide = IwPolyFace.CreateArray();
            foreach (IwPolyShell shell in smallShells)
            {
                IwTArray<IwPolyFace> shellFaces = shell.GetPolyFaces();
                faceCountHash.Clear();
                for (int ii = 0; ii < shellFaces.Size; ii++)
                {
                    faceCountHash.Add(shellFaces[ii], 0);
                }

                foreach (IwPolyFace face in shellFaces)
                {
                    face.GetPolyEdges(edges);
                    foreach (IwPolyEdge edge in edges)
                    {
                        if (edge.IsNonManifold())
                        {
                            // angel0 is the angle between the normals of the two faces reached
                            // through edge.Mate and its radial, and angle2 is the same angle for
                            // the pair reached through edge.Radial.Mate.
                            IwVector3d norm0 = edge.Mate.PolyFace.GetNormal();
                            IwVector3d norm1 = edge.Mate.Radial.PolyFace.GetNormal();
                            double angel0 = norm0.AngleBetweenInDegrees(norm1);

                            IwPolyEdge edge2 = edge.Radial.Mate;
                            IwVector3d norm2 = edge2.PolyFace.GetNormal();
                            IwVector3d norm3 = edge2.Radial.PolyFace.GetNormal();
                            double angle2 = norm2.AngleBetweenInDegrees(norm3);
                            // A side is chosen only when one angle is smaller than the other by
                            // more than 30 degrees. With 20 and 80 the traversal starts from
                            // edge.PolyFace. With 50 and 60 neither side is chosen, and the array
                            // is reset so that faces from the previous edge are not counted again.
                            if (angel0 < angle2 - 30)
                            {
                                TraverseShellSide(edge.PolyFace, allFacesOnOneSide);
                            }
                            else if (angle2 < angel0 - 30)
                            {
                                TraverseShellSide(edge.Radial.PolyFace, allFacesOnOneSide);
                            }
                            else
                            {
                                allFacesOnOneSide.ReSet();
                            }

                            foreach (IwPolyFace side0Face in allFacesOnOneSide)
                            {
                                if (!faceCountHash.ContainsKey(side0Face))
                                {
                                    // Each traversal is expected to stay inside the current shell,
                                    // and the assertion flags a face that does not.
                                    IwAssert.Fails();
                                }
                                faceCountHash[side0Face] = faceCountHash[side0Face] + 1;
                            }
                        }
                    }
                }

                int count = 0;
                foreach (KeyValuePair<IwPolyFace, int> entry in faceCountHash)
                {
                    if (entry.Value == 0)
                    {
                        count++;
                    }
                }

                // Integer division sets the threshold. A 10-face shell needs at least 5 untouched
                // faces and a 7-face shell at least 3, and then every face reached at least once
                // is marked.
                if (count > faceCountHash.Count / 2 - 1)
                {
                    foreach (KeyValuePair<IwPolyFace, int> entry in faceCountHash)
                    {
                        if (entry.Value > 0)
                        {
                            removeFaces.Add(entry.Key);
                        }
                    }
                }
            }

            // Deletion waits until every small shell has been examined, so the shells and edges
            // read above are not changed in the middle of the pass.
            Poly.DeleteNonManifoldPolyFaces(removeFaces);

        }

        /// <summary>
        /// Flood-fills faces from faceOnSide across edges that are neither non-manifold nor lamina,
        /// using workArray as a stack. The caller reads allFacesOnSide afterwards; here faces are
        /// recorded only through visitedFaces, which is constructed over that array, and the start
        /// face is recorded first.
        /// </summary>
        internal void TraverseShellSide(IwPolyFace faceOnSide, IwTArray<IwPolyFace> allFacesOnSide)
        {
            allFacesOnSide.ReSet();
            IwTArray<IwPolyEdge> edges = IwPolyEdge.CreateArray();
            IwTArray<IwPolyFace> workArray = IwPolyFace.CreateArray();
            workArray.Add(faceOnSide);

            IwHashArray<IwPolyFace> visitedFaces = new IwHashArray<IwPolyFace>(allFacesOnSide, 20);
            visitedFaces.AddUnique(faceOnSide);

            while (workArray.Size > 0)
            {
                IwPolyFace curFace = workArray.PopLastElement();
                curFace.GetPolyEdges(edges);

                foreach (IwPolyEdge edge in edges)
                {
                    // Non-manifold and lamina edges bound the side, so the fill never passes
                    // through them.
                    if (!edge.IsNonManifold() && !edge.IsLamina())
                    {
                        IwPolyEdge mate = edge.Radial;
                        IwPolyFace mateFace = mate.PolyFace;
                        if (!visitedFaces.Contains(mateFace))
                        {
                            IwVector3d bn0 = edge.ComputeBinormal();
                            IwVector3d bn1 = mate.ComputeBinormal();

                            // The fill crosses into the next face only when the binormals on the
                            // two sides differ by 30 degrees or more. An edge below that angle
                            // stops the fill in that direction.
                            if (bn0.AngleBetweenInDegrees(bn1) >= 30)
                            {
                                visitedFaces.AddUnique(mateFace);
                                workArray.Add(mateFace);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Visits each lamina edge once, traces the hole boundary it lies on and fills that hole.
        /// Every edge of a traced loop and its mate are marked, so each hole is traced only once.
        /// </summary>
        internal void FillLaminaHolesWhenPossible()
        {
            IwTArray<IwPolyEdge> laminaEdges = Poly.GetPolyEdges();
            HashSet<IwPolyEdge> visitedEdges = new HashSet<IwPolyEdge>();

            foreach (IwPolyEdge laminaEdge in laminaEdges)
            {
                if (laminaEdge.IsLamina() && !visitedEdges.Contains(laminaEdge))
                {
                    visitedEdges.Add(laminaEdge);
                    visitedEdges.Add(laminaEdge.Mate);

                    IwTArray<IwPolyEdge> laminaLoop = FindLaminaLoop(laminaEdge);
                    bool containsLaminaEdges = false;
                    double longestEdge = 0.0;
                    foreach (IwPolyEdge edge in laminaLoop)
                    {
                        if (edge.IsLamina())
                        {
                            containsLaminaEdges = true;
                        }
                        double len = edge.Length();
                        if (len > longestEdge)
                        {
                            longestEdge = len;
                        }

                        visitedEdges.Add(edge);
                        visitedEdges.Add(edge.Mate);
                    }

                    // A loop without any lamina edge is skipped. An extracted sub-loop can be such
                    // a loop.
                    if (containsLaminaEdges && laminaLoop.Size != 0)
                    {
                        // Corners of up to 165 degrees are candidates for cutting, and the longest
                        // boundary edge becomes the length limit for new edges.
                        FillLaminaLoop(laminaLoop, 165, longestEdge);
                    }
                }
            }
        }

        /// <summary>
        /// Among the edges leaving edge's start vertex, picks the one that forms the smallest
        /// corner with edge and lies on the side opposite edge's binormal. It returns that edge's
        /// mate so the result can be placed before edge, as FindLaminaLoop does when prepending.
        /// Returns null if no corner is under minCornerAngle.
        /// </summary>
        private IwPolyEdge FindBestEdgeAtStartOfEdge(IwPolyEdge edge, double minCornerAngle)
        {
            IwTArray<IwPolyEdge> startingEdges = IwPolyEdge.CreateArray();
            edge.StartVertex.GetStartingPolyEdges(startingEdges);
            IwVector3d oppBinorm = -edge.ComputeBinormal();

            // The starting value is larger than any angle in degrees, so the first candidate that
            // qualifies replaces it.
            double bestAngleSoFar = 1.7976931348623158e+307;
            IwPolyEdge bestEdgeSoFar = null;
            foreach (IwPolyEdge testEdge in startingEdges)
            {
                if (testEdge != edge)
                {
                    // Candidates on the binormal side of edge are ignored.
                    if (testEdge.CCWVector.Dot(oppBinorm) >= 0.0)
                    {
                        double tempAngle = edge.CCWVector.AngleBetweenInDegrees(testEdge.CCWVector);
                        if (tempAngle < minCornerAngle && tempAngle < bestAngleSoFar)
                        {
                            bestAngleSoFar = tempAngle;
                            bestEdgeSoFar = testEdge.Mate;
                        }
                    }
                }
            }

            return bestEdgeSoFar;
        }

        /// <summary>
        /// Same search at edge's end vertex, but the test edge itself is returned, so it continues
        /// the chain after edge. The angle is measured from edge.CWVector and not from CCWVector.
        /// </summary>
        private IwPolyEdge FindBestEdgeAtEndOfEdge(IwPolyEdge edge, double minCornerAngle)
        {
            IwTArray<IwPolyEdge> endingEdges = IwPolyEdge.CreateArray();
            edge.EndVertex.GetStartingPolyEdges(endingEdges);
            IwVector3d oppBinorm = -edge.ComputeBinormal();

            double bestAngleSoFar = 1.7976931348623158e+307;
            IwPolyEdge bestEdgeSoFar = null;
            foreach (IwPolyEdge testEdge in endingEdges)
            {
                // edge.Mate is excluded, since it is the edge that leads straight back along edge.
                if (testEdge != edge.Mate)
                {
                    if (testEdge.CCWVector.Dot(oppBinorm) >= 0.0)
                    {
                        double tempAngle = edge.CWVector.AngleBetweenInDegrees(testEdge.CCWVector);
                        if (tempAngle < minCornerAngle && tempAngle < bestAngleSoFar)
                        {
                            bestAngleSoFar = tempAngle;
                            bestEdgeSoFar = testEdge;
                        }
                    }
                }
            }

            return bestEdgeSoFar;
        }

        /// <summary>
        /// Fills one hole loop step by step. It first tries to close an open loop with one extra
        /// edge at each end, then finds the sharpest consecutive corner and closes it with a
        /// triangle. It recurses on the loop that remains on the new edge's other side.
        /// </summary>
        internal void FillLaminaLoop(IwTArray<IwPolyEdge> loop, double minCornerAngle, double maxEdgeLength)
        {
            IwPolyEdge fromEdge = null;
            IwPolyEdge fromTraverseEdge = null;
            double bestAngle = 1.7976931348623158e+307;

            if (loop.Size == 0)
            {
                return;
            }

            // Add a polyedge to the start of the loop if possible that will close the loop up
            if (loop.FirstElement.StartVertex != loop.LastElement.EndVertex)
            {
                IwPolyEdge first = FindBestEdgeAtStartOfEdge(loop.FirstElement, minCornerAngle);
                if (first != null)
                {
                    loop.InsertAt(0, first);
                }
            }

            // Add a polyedge to the end of the loop if possible that will close the loop up
            if (loop.FirstElement.StartVertex != loop.LastElement.EndVertex)
            {
                // Reached only if prepending did not close the loop.
                IwPolyEdge last = FindBestEdgeAtEndOfEdge(loop.LastElement, minCornerAngle);
                if (last != null)
                {
                    loop.Add(last);
                }
            }

            // Scans each consecutive pair for the smallest corner on the side opposite edge0's
            // binormal. The limit is inclusive here, unlike the strict test in the FindBest
            // methods.
            for (int ii = 1; ii < loop.Size; ii++)
            {
                IwPolyEdge edge0 = loop[ii - 1];
                IwPolyEdge edge1 = loop[ii];

                // Make sure angle is not too acute 
                IwVector3d oppBinorm = -edge0.ComputeBinormal();
                IwVector3d edge1StartVec = edge1.CCWVector;
                if (oppBinorm.Dot(edge1StartVec) >= 0.0)
                {

                    double angle = edge0.CWVector.AngleBetweenInDegrees(edge1StartVec);
                    if (angle <= minCornerAngle)
                    {
                        if (angle < bestAngle)
                        {
                            fromTraverseEdge = edge1;
                            fromEdge = edge0;
                            bestAngle = angle;
                        }
                    }
                }

            }

            // If no corner qualifies, the loop is left unfilled.
            if (fromTraverseEdge != null)
            {
                IwPolyVertex end = fromTraverseEdge.EndVertex;
                IwPolyVertex start = fromEdge.StartVertex;
                // The closing chord runs from the far end of edge1 to the start of edge0. If that
                // chord would cut through an existing face, the method gives up on this loop.
                if (DoesAnyFaceIntersectSegment(end, start))
                {
                    IwAssert.Message("Fail in FillLaminaLoop");
                    return;
                }
                IwTArray<IwPolyFace> newFaces = IwPolyFace.CreateArray();

                // See if loop can be immediately closed with a single triangle
                if (loop.Size <= 2)
                {
                    // A loop of one or two edges is closed with a single triangle on the chosen
                    // corner edge.
                    TryToCreateNonManifoldFaceOnWireOrLaminaEdge(fromTraverseEdge, 3, 0.0, false, false, false, newFaces);
                }
                else if (loop.Size == 3 && loop.FirstElement.StartVertex == loop.LastElement.EndVertex)
                {
                    // A closed three-edge loop is itself a triangle.
                    TryToCreateNonManifoldFaceOnWireOrLaminaEdge(loop.FirstElement, 3, 0.0, false, false, false, newFaces);
                }
                else
                {
                    IwTArray<IwPolyEdge> edgeBetweenVertices = IwPolyEdge.CreateArray();
                    // An existing edge between the two vertices is reused, so no duplicate wire
                    // edge is made.
                    end.FindOrientedPolyEdgesBetween(start, edgeBetweenVertices);

                    // Create wire edge that might close up hole so that it can be used to continue
                    // the recursion and to create non-manifold faces attached to it.
                    IwPolyEdge newWire;
                    IwPolyEdge wireMate;
                    if (edgeBetweenVertices.Size > 0)
                    {
                        newWire = edgeBetweenVertices[0];
                        wireMate = newWire.Mate;
                    }
                    else
                    {
                        Poly.CreateWireEdge(end.Point, start.Point, end, start, out newWire, out wireMate);
                    }

                    TryToCreateNonManifoldFaceOnWireOrLaminaEdge(newWire, 3, 0.0, false, false, false, newFaces);

                    // A new edge longer than the longest boundary edge is subdivided along with
                    // its adjacent triangles.
                    if (newWire.Length() > maxEdgeLength)
                    {
                        SplitEdgeAndAdjacentTriangles(newWire, maxEdgeLength);
                    }

                    // A mate that is still a wire edge has no face on it and is deleted. Otherwise
                    // that side borders the remaining hole, which is traced again from the mate.
                    if (wireMate.IsWire())
                    {
                        Poly.DeleteWireEdge(wireMate);
                    }
                    else
                    {
                        IwTArray<IwPolyEdge> nextLoop = FindLaminaLoop(wireMate);
                        // Recursion happens only on a strictly smaller loop, so the loop size
                        // falls with each level and the recursion ends.
                        if (nextLoop.Size < loop.Size)
                        {
                            FillLaminaLoop(nextLoop, minCornerAngle, maxEdgeLength);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Cuts edgeToSplit into equal pieces and then adds edges across each adjacent triangle to
        /// the new vertices. An edge shorter than maxEdgeLength is left unchanged.
        /// </summary>
        internal void SplitEdgeAndAdjacentTriangles(IwPolyEdge edgeToSplit, double maxEdgeLength)
        {
            double len = edgeToSplit.Length();
            if (len < maxEdgeLength)
            {
                return;
            }

            IwTArray<IwPolyEdge> radEdges = IwPolyEdge.CreateArray();
            // The radials are collected before any split, while they still start at the original
            // start vertex.
            edgeToSplit.GetAllNonManifoldRadialsWithSameStartVertex(radEdges);

            // The piece count is floored. With len 10 and maxEdgeLength 4, 2 cuts at 1/3 and 2/3
            // give three pieces of about 3.33. With len equal to maxEdgeLength, one cut is made at
            // the midpoint.
            int newEdges = (int)(len / maxEdgeLength);

            double ratio = 1.0 / (newEdges + 1.0);
            IwTArray<IwVector3d> hitPoints = new IwTArray<IwVector3d>();
            int ii;
            for (ii = 0; ii < newEdges; ii++)
            {
                // Every point is evaluated before the first split, so each parameter is measured
                // on the unsplit edge.
                hitPoints.Add(edgeToSplit.Evaluate(ratio + ii * ratio));
            }

            IwTArray<IwPolyEdge> edges = IwPolyEdge.CreateArray();
            for (ii = 0; ii < newEdges; ii++)
            {
                IwPolyVertex affectedVert;
                IwPolyEdge config;
                Poly.MakeVertexSplitPolyEdge(edgeToSplit, hitPoints[ii], out config, out affectedVert);
                edges.Add(config);
            }

            foreach (IwPolyEdge edge in radEdges)
            {
                // Wire radials have no face, so there is nothing to connect.
                if (!edge.IsWire())
                {
                   IwPolyEdge newNMEdge0 = edge.CWPolyEdge;
                    // newNMEdge3 is three clockwise steps after newNMEdge0 around the same face.
                    IwPolyEdge newNMEdge3 = newNMEdge0.CWPolyEdge.CWPolyEdge;

                    IwPolyEdge loopMappedEdge = null;
                    IwPolyLoop skipCheckLoop = null;
                    IwPolyFace neighborFace = null;

                    // Ignore the return result - if check fails then it doesn't create the edge
                    newNMEdge0.PolyFace.MakeNonManifoldEdge(newNMEdge0, newNMEdge3, false, ref loopMappedEdge, ref skipCheckLoop,
                        ref neighborFace, false);
                }
            }
        }

        /// <summary>
        /// Traces a lamina boundary through edge by extending the chain one edge at a time at its
        /// end and at its start. It stops when the chain closes, when it comes back to a vertex it
        /// has already visited, or when neither end can grow. An open chain is closed with a
        /// shortest path over other edges when one exists.
        /// </summary>
        private IwTArray<IwPolyEdge> FindLaminaLoop(IwPolyEdge edge)
        {
            IwTArray<IwPolyEdge> laminaLoop = new IwTArray<IwPolyEdge>();
            laminaLoop.Add(edge);
            HashSet<IwPolyVertex> visitedVertices = new HashSet<IwPolyVertex>();
            visitedVertices.Add(edge.StartVertex);
            visitedVertices.Add(edge.EndVertex);

            IwTArray<IwPolyEdge> edges = IwPolyEdge.CreateArray();
            IwTArray<IwPolyEdge> nmEdges = IwPolyEdge.CreateArray();
            IwPolyVertex endVertex;
            IwPolyVertex startVertex;
            IwPolyEdge firstEdge;
            IwPolyEdge lastEdge;
            bool found;
            bool foundSecond;
            do
            {
                lastEdge = laminaLoop.LastElement;
                endVertex = lastEdge.EndVertex;
                firstEdge = laminaLoop.FirstElement;
                startVertex = firstEdge.StartVertex;

                // A lamina edge whose mate is a non-manifold radial of the current end edge is not
                // taken as the next edge.
                lastEdge.GetAllNonManifoldRadials(nmEdges);
                endVertex.GetStartingPolyEdges(edges);
                found = false;
                foreach (IwPolyEdge nextEdge in edges)
                {
                    if (nextEdge.IsLamina() && !nmEdges.Contains(nextEdge.Mate))
                    {
                        laminaLoop.Add(nextEdge);
                        found = true;
                        // Only one edge is added per side per pass. If the added edge ends at the
                        // chain's start vertex, the loop is closed and returned.
                        if (nextEdge.EndVertex != startVertex)
                        {
                            break;
                        }
                        return laminaLoop;
                    }
                }

                endVertex = laminaLoop.LastElement.EndVertex;
                if (found)
                {
                    // Arriving at a vertex already on the chain means a cycle has formed, and only
                    // that cycle is returned.
                    if (visitedVertices.Contains(endVertex))
                    {
                        // Create lamina loop starting from endVertex
                        return ExtractClosedLoopAtVertex(laminaLoop, endVertex);
                    }
                    visitedVertices.Add(endVertex);
                }

                firstEdge.GetAllNonManifoldRadials(nmEdges);
                foundSecond = false;
                startVertex.GetStartingPolyEdges(edges);
                foreach (IwPolyEdge nextEdge in edges)
                {
                    if (nextEdge.IsLamina() && !nmEdges.Contains(nextEdge.Mate))
                    {
                        // The mate is prepended so the chain stays head to tail, ending at the old
                        // start vertex.
                        laminaLoop.InsertAt(0, nextEdge.Mate);
                        foundSecond = true;
                        // nextEdge.EndVertex is where the prepended mate starts; if that is the
                        // chain's end vertex, the loop is closed.
                        if (nextEdge.EndVertex != endVertex)
                        {
                            break;
                        }
                        return laminaLoop;
                    }
                }
                if (foundSecond)
                {
                    IwPolyVertex startRealVertex = laminaLoop.FirstElement.StartVertex;
                    if (visitedVertices.Contains(startRealVertex))
                    {
                        // Create lamina loop starting from startRealVertex
                        return ExtractClosedLoopAtVertex(laminaLoop, startRealVertex);
                    }
                    visitedVertices.Add(startRealVertex);
                }
            } while (found || foundSecond);

            if (laminaLoop.Size >= 1)
            {
                HashSet<IwPolyEdge> usedEdges = new HashSet<IwPolyEdge>();
                foreach (IwPolyEdge startEdge in laminaLoop)
                {
                    usedEdges.Add(startEdge);
                    usedEdges.Add(startEdge.Mate);
                }

                // Edges already on the chain, and their mates, are excluded from the closing path.
                IwTArray<IwPolyEdge> newEdges =
                    FindMinimalClosingLoop(laminaLoop, usedEdges);
                if (newEdges != null)
                {
                    return newEdges;
                }
            }

            // Without a closing path the open chain is returned as it is.
            return laminaLoop;
        }

        /// <summary>
        /// Searches for a path from the chain's end vertex back to its start vertex that avoids
        /// usedEdges. Returns the path followed by the chain, or null if no path is found.
        /// </summary>
        internal IwTArray<IwPolyEdge> FindMinimalClosingLoop(IwTArray<IwPolyEdge> laminaLoop, HashSet<IwPolyEdge> usedEdges)
        {
            IwTArray<IwPolyEdge> newEdges = IwPolyEdge.CreateArray();
            if (IwMinimalPathOnMesh.FindMinimalPathBetweenVertices(
                    laminaLoop.LastElement.EndVertex,
                    laminaLoop.FirstElement.StartVertex,
                    newEdges,
                    usedEdges,
                    1.7976931348623158e+307))
            {
                // The path ends where the chain begins, so putting the path first keeps the
                // sequence head to tail.
                newEdges.Append(laminaLoop);
                return newEdges;
            }
            

            return null;
        }

        /// <summary>
        /// Returns the run of edges that starts at the first edge leaving startVertex and stops at
        /// the first later edge entering it. For the chain A→B, B→C, C→D, D→B and vertex B, the
        /// result is B→C, C→D, D→B.
        /// </summary>
        private IwTArray<IwPolyEdge> ExtractClosedLoopAtVertex(IwTArray<IwPolyEdge> origLoop, IwPolyVertex startVertex)
        {
            IwTArray<IwPolyEdge> loop = IwPolyEdge.CreateArray();
            bool adding = false;
            for (int ii = 0; ii < origLoop.Size; ii++)
            {
                IwPolyEdge testEdge = origLoop[ii];
                if (testEdge.StartVertex == startVertex)
                {
                    adding = true;
                }
                if (adding)
                {
                    loop.Add(testEdge);
                }
                if (adding && testEdge.EndVertex == startVertex)
                {
                    return loop;
                }
            }
            // Reached only when no closed run exists at startVertex.
            IwAssert.Fails();
            return null;
        }

        /// <summary>
        /// Runs the non-manifold cleanup in a fixed order. The edge tree is built, standalone wires
        /// and faces with both lamina and non-manifold edges are removed, and shells are rebuilt
        /// before any hole is closed or any non-manifold edge is fixed.
        /// </summary>
        internal void NonManifoldProcessing()
        {
            Poly.MakeNonManifold();
            Poly.CreatePolyEdgeTree();
            Poly.DeleteStandaloneWireEdges();
            Poly.RemoveFacesWithLaminaAndNonManifoldEdges();
            Poly.BuildNonManifoldRegionsAndShells();

            CloseLaminaHolesInNonManPoly();

            FixNonManifoldEdgesAdvanced();
        }

        public void d()
        {
            Poly.DrawAndShow();
        }

        /// <summary>
        /// Draws each vertex normal in red at its vertex, then shows the result.
        /// </summary>
        public void DrawNormals()
        {
            Gfx.Red();
            foreach (KeyValuePair<IwPolyVertex, IwVector3d> entry in VertexNormals)
            {
                entry.Value.Draw(entry.Key.Point);
            }
            Gfx.Show();
        }

        /// <summary>
        /// Finds pairs of nearby vertices with compatible normals in parallel and merges them in a
        /// single call afterwards. The search radius for each vertex scales with the average length
        /// of its edges.
        /// </summary>
        public void MergePolyVertices(IwTArray<IwPolyVertex> allVerts, double distanceRatio)
        {
            var vertexTree = new IwTree<IwAObject>();
            vertexTree.BuildFromObjects(allVerts);

            var mergePair = new Dictionary<IwPolyVertex, IwPolyVertex>();
            var mergedVerts = new HashSet<IwPolyVertex>();

            Parallel.ForEach(Gu.TraverseInARange(0, allVerts.Size, IwSettings.GetSingleCoreCount()), (range, loopState) =>
            {
                var work = new IwTArray<IwAObject>();
                var edges = new IwTArray<IwPolyEdge>();

                // Each range tuple gives a half-open span [Item1, Item2) of vertex indices.
                for (int index = range.Item1; index < range.Item2; index++)
                {
                    var vertex = allVerts[index];
                    vertex.GetStartingPolyEdges(edges);
                    double avgEdgeLength = 0.0;
                    foreach (IwPolyEdge edge in edges)
                    {
                        avgEdgeLength += edge.Length();
                    }
                    // Edges of length 2, 3 and 4 average 3, so with distanceRatio 0.1 the search
                    // box is expanded by 0.3.
                    avgEdgeLength = avgEdgeLength / edges.Size;
                    IwExtent3d box;
                    lock (mergePair) { box = new IwExtent3d(vertex.Point); }
                    box.ExpandAbsolute(avgEdgeLength*distanceRatio);
                    vertexTree.GetObjectsInBox(box, work);
                    foreach (IwAObject obj in work)
                    {
                        var vert = obj as IwPolyVertex;
                        if (vert != vertex)
                        {
                            // When Mesh exists, positions are first moved toward string edges. If
                            // only one vertex of the pair is near a string, the other vertex is
                            // moved onto it.
                            if (Mesh != null)
                            lock (mergePair)
                            {
                                bool foundV0 = false;
                                double parametricDistV0 = 0.0;
                                double distanceV0 = 0.0;
                                IwStringEdge stringEdgeV0 = Mesh.FindClosestString(vertex.Point, avgEdgeLength * distanceRatio, ref distanceV0, ref parametricDistV0);
                                if (stringEdgeV0 != null)
                                {
                                    foundV0 = true;
                                }
                                double parametricDistV1 = 0.0;
                                double distanceV1 = 0.0;
                                IwStringEdge stringEdgeV1 = Mesh.FindClosestString(vert.Point, avgEdgeLength * distanceRatio, ref distanceV1, ref parametricDistV1);
                                if (foundV0 && stringEdgeV1 == null)
                                {
                                    vert.Point = vertex.Point;
                                }

                                if (stringEdgeV1 != null && !foundV0)
                                {
                                    vertex.Point = vert.Point;
                                }
                                else if(stringEdgeV1 != null)
                                {
                                    int startIndex0 = stringEdgeV0.m_startVertex;
                                    int startIndex1 = stringEdgeV1.m_startVertex;
                                    //check if merge can occur without crossing non manifold
                                    var indexPath = new IwTArray<int>();
                                    // If both vertices are near strings but no path joins the
                                    // strings' start vertices, the pair is skipped entirely,
                                    // including the normal check below.
                                    if (!IwMinimalPathOnMesh.FindMinimalPathBetweenVertices(Mesh, startIndex0, startIndex1,
                                        20, indexPath))
                                    {
                                        continue;
                                    }
                                    // Smooths edges into the closest location so it's more likely that the curvy
                                    // string edges will match up with a polye edge.
                                    if (distanceV0 < distanceV1)
                                    {
                                        vert.Point = vertex.Point;
                                    }
                                    else
                                    {
                                        vertex.Point = vert.Point;
                                    }
                                }
                                
                            }
                            IwVector3d norm0 = VertexNormals[vertex];
                            IwVector3d norm1 = VertexNormals[vert];
                            // Vertices are paired only if their normals point into the same
                            // half-space.
                            if (norm0.Dot(norm1) >= 0.0)
                            {
                                lock (mergePair)
                                {
                                    // A vertex already in a pair is never paired again, so each
                                    // vertex takes part in at most one merge.
                                    if (!mergedVerts.Contains(vertex) && !mergedVerts.Contains(vert))
                                    {
                                        mergePair.Add(vertex, vert);
                                        mergedVerts.Add(vertex);
                                        mergedVerts.Add(vert);
                                    }
                                }
                            }



                        }
                    }
                }
            });

            // Pairs are flattened as consecutive key/value entries before being passed to
            // Poly.MergePolyVertices.
            var mergePairVerts = new IwTArray<IwPolyVertex>();
            foreach (KeyValuePair<IwPolyVertex, IwPolyVertex> entry in mergePair)
            {
                mergePairVerts.Add(entry.Key);
                mergePairVerts.Add(entry.Value);
            }
            Poly.MergePolyVertices(mergePairVerts, true);
        }

        /// <summary>
        /// Finds pairs of edges that share no vertex and whose middle halves pass within edgeLen *
        /// distanceRatio of each other. It marks the longer edge of each pair for removal and
        /// deletes every marked edge with DeleteWireEdges after the parallel pass.
        /// </summary>
        public void RemoveDuplicateQuads(double distanceRatio)
        {
            var usedEdges = new HashSet<IwPolyEdge>();
            var removeEdges = new HashSet<IwPolyEdge>();
            var edgeTree = new IwTree<IwPolyEdge>();
            IwTArray<IwPolyEdge> uniqueEdges = Poly.GetPolyEdges();
            edgeTree.BuildFromObjects(uniqueEdges);

            // parallel
            Parallel.ForEach(Gu.TraverseInARange(0, uniqueEdges.Size, IwSettings.GetSingleCoreCount()), (range, loopState) =>
            {
                var edges = new IwTArray<IwPolyEdge>();
                var edgeWork = new IwTArray<IwPolyEdge>();
                for (int rangeEdge = range.Item1; rangeEdge < range.Item2; rangeEdge++)
                {
                    IwPolyEdge edge = uniqueEdges[rangeEdge];
                    double edgeLen = edge.Length();
                    // Only the middle half of each edge, from 0.25 to 0.75, is compared, so edges
                    // that only come close near their ends do not count.
                    IwVector3d edgePoint1 = edge.Evaluate(0.25);
                    IwVector3d edgePoint2 = edge.Evaluate(0.75);
                    IwVector3d edgeDir = edgePoint2 - edgePoint1;
                    var box = new IwExtent3d(edge.Evaluate(0.25));
                    box.AddPoint3d(edge.Evaluate(0.75));
                    box.ExpandAbsolute(edgeLen * distanceRatio);
                    edgeTree.GetObjectsInBox(box, edges);
                    foreach (IwPolyEdge edge2 in edges)
                    {
                        if (edge.StartVertex != edge2.StartVertex && edge.EndVertex != edge2.StartVertex &&
                            edge.StartVertex != edge2.EndVertex && edge.EndVertex != edge2.EndVertex)
                        {
                            IwVector3d edgePoint21 = edge2.Evaluate(0.25);
                            IwVector3d edgePoint22 = edge2.Evaluate(0.75);
                            IwVector3d edgeDir2 = edgePoint22 - edgePoint21;
                            double parametricDist0, parametricDist1;
                            IwGeometryUtilities.LineLineClosestPoint(edgePoint1, edgeDir, edgePoint21,
                                edgeDir2, out parametricDist0, out parametricDist1);
                            // Both closest points must lie within the two middle halves.
                            if (parametricDist0 >= 0.0 && parametricDist0 <= 1.0 &&
                                parametricDist1 >= 0.0 && parametricDist1 <= 1.0)
                            {
                                IwVector3d closestPoint0 = edgePoint1 + parametricDist0 * edgeDir;
                                IwVector3d closestPoint1 = edgePoint21 + parametricDist1 * edgeDir2;
                                if (closestPoint0.DistanceBetween(closestPoint1) <= edgeLen * distanceRatio)
                                {
                                    // The line parameter is mapped back onto the whole edge. A
                                    // value of 0 gives 0.25, 0.5 gives the midpoint 0.5, and 1
                                    // gives 0.75.
                                    double newParametric0 = 0.25 + parametricDist0 / 2.0;
                                    double newParametric1 = 0.25 + parametricDist1 / 2.0;

                                    IwVector3d normalEst0 = (1.0 - newParametric0)*VertexNormals[edge.StartVertex] + newParametric0*VertexNormals[edge.EndVertex];
                                    IwVector3d normalEst1 = (1.0 - newParametric1) * VertexNormals[edge2.StartVertex] + newParametric1 * VertexNormals[edge2.EndVertex];
                                    // Normals are interpolated from the end vertices at those
                                    // points. Pairs whose normals oppose each other are skipped.
                                    if (normalEst0.Dot(normalEst1) < 0.0)
                                    {
                                        continue;
                                    }
                                    double len2 = edge2.Length();
                                    lock (usedEdges)
                                    {
                                        // The strictly longer edge2 is marked. On equal lengths
                                        // the current edge is marked instead. After one mark the
                                        // scan moves on to the next edge.
                                        if (len2 > edgeLen)
                                        {
                                            if (usedEdges.Contains(edge2))
                                            {
                                                continue;
                                            }
                                            usedEdges.Add(edge2);
                                            removeEdges.Add(edge2);
                                            break;
                                        }
                                        if (usedEdges.Contains(edge))
                                        {
                                            continue;
                                        }
                                        usedEdges.Add(edge);
                                        removeEdges.Add(edge);
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            });
            // Deletion happens only after the parallel pass, so the edge tree and edge list stay
            // unchanged while they are read.
            Poly.DeleteWireEdges(removeEdges);
        }
    }
}
