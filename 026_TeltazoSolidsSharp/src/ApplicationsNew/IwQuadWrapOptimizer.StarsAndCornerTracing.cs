/*
 * Builds and checks quad layouts inside flow transition areas of the optimizer's mesh. Two star
 * routines split one face whose loop alternates corner and mid-side vertices: they add a center
 * vertex and a spoke from each mid-side vertex, and hand every resulting face to the area.
 * Fixup3And5SidedArea removes an area's interior edges from OrigPoly and repaves it.
 * CanTraceEdgesToCorner builds the left, right and top sides of a four-sided region from a bottom
 * side and a trace. It grows edge chains along straight mesh lines with CanTraceForwards and
 * CanTraceBackwards, then makes neighbouring chains meet at one vertex through
 * CanIntersectTracesAtCorner and IntersectAndAdjustSides.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsSharp.ApplicationsNew
{
    internal partial class IwQuadWrapOptimizer : IwAObject
    {
        /// <summary>
        /// Splits the face of middleOfSide1 into five faces, one per side, each bounded by a side's
        /// two boundary edges and the two spokes at its ends; every new face is added to fta, and
        /// all five go through SplitSkinnyQuadFace.
        /// </summary>
        internal void MakeStarInTenSided(IwFlowTransitionArea fta, IwPolyEdge middleOfSide1)
        {
            // Each mid-side edge is two CCW steps after the previous one, so the loop must hold
            // ten edges for two more steps from middleOfSide5 to come back to middleOfSide1.
            IwPolyEdge middleOfSide2 = middleOfSide1.CCWPolyEdge.CCWPolyEdge;
            IwPolyEdge middleOfSide3 = middleOfSide2.CCWPolyEdge.CCWPolyEdge;
            IwPolyEdge middleOfSide4 = middleOfSide3.CCWPolyEdge.CCWPolyEdge;
            IwPolyEdge middleOfSide5 = middleOfSide4.CCWPolyEdge.CCWPolyEdge;

            IwPolyFace face4 = middleOfSide1.PolyFace;

            // Only sides 1 to 3 set the center: start points (0,0,0), (3,0,0) and (0,3,0) give
            // (1,1,0), which DropPointWithNormal then moves using the combined normal.
            IwVector3d center = (middleOfSide1.StartPoint + middleOfSide2.StartPoint + middleOfSide3.StartPoint) / 3.0;
            IwVector3d centerNormal = middleOfSide1.StartVertex.ComputeAverageNormal() + middleOfSide2.StartVertex.ComputeAverageNormal() + middleOfSide3.StartVertex.ComputeAverageNormal();
            centerNormal.UnitizeIfNonZero();
            center = DropPointWithNormal(center, centerNormal);

            // The center becomes an isolated vertex loop inside face4, and the first spoke joins
            // middleOfSide1's start vertex to it; the other spokes depend on this one.
            face4.MakeSingleVertexLoop(center, middleOfSide1.Tolerance, out IwPolyVertex centerVertex, out IwPolyEdge newEdge, out IwPolyLoop newLoop);
            face4.MakeEdgeToSingleVertexLoop(middleOfSide1, centerVertex, out IwPolyEdge newEdge4);

            // Three CW steps back from middleOfSide2 pass the previous side's two boundary edges
            // and reach the spoke that starts at the center, so the new edge runs from
            // middleOfSide2's start vertex to the center.
            face4.MakeManifoldEdge(middleOfSide2, middleOfSide2.CWPolyEdge.CWPolyEdge.CWPolyEdge, false, out newEdge, out newLoop, out IwPolyFace face1);
            // If a split yields no face, the method asserts and returns; splits already made stay
            // in the mesh, and no SplitSkinnyQuadFace call runs.
            if (face1 != null) fta.AddFace(face1); else { IwAssert.Fails(); return; }

            // The face is read from the edge each time because earlier splits may have put this
            // edge on a face other than face4.
            middleOfSide3.PolyFace.MakeManifoldEdge(middleOfSide3, middleOfSide3.CWPolyEdge.CWPolyEdge.CWPolyEdge, false, out _, out _, out IwPolyFace face2);
            if (face2 != null) fta.AddFace(face2); else { IwAssert.Fails(); return; }

            middleOfSide4.PolyFace.MakeManifoldEdge(middleOfSide4, middleOfSide4.CWPolyEdge.CWPolyEdge.CWPolyEdge, false, out _, out _, out IwPolyFace face3);
            if (face3 != null) fta.AddFace(face3); else { IwAssert.Fails(); return; }

            middleOfSide5.PolyFace.MakeManifoldEdge(middleOfSide5, middleOfSide5.CWPolyEdge.CWPolyEdge.CWPolyEdge, false, out _, out _, out IwPolyFace face5);
            if (face5 != null) fta.AddFace(face5); else { IwAssert.Fails(); return; }

            // Fix up face 4.
            SplitSkinnyQuadFace(face4, fta);

            // Fix up face1
            SplitSkinnyQuadFace(face1, fta);

            // Fix up face2
            SplitSkinnyQuadFace(face2, fta);

            // Fix up face3
            SplitSkinnyQuadFace(face3, fta);

            // Fix up face5
            SplitSkinnyQuadFace(face5, fta);
        }

        /// <summary>
        /// Three-sided form of the star: the six-edge loop is split into three faces by spokes from
        /// the mid-side vertices to a center. The center is the plain average of the three start
        /// points, never moved by DropPointWithNormal, and no skinny-face split follows.
        /// </summary>
        internal void MakeStarInSixSided(IwFlowTransitionArea fta, IwPolyEdge middleOfSide1)
        {
            IwPolyEdge middleOfSide2 = middleOfSide1.CCWPolyEdge.CCWPolyEdge;
            IwPolyEdge middleOfSide3 = middleOfSide2.CCWPolyEdge.CCWPolyEdge;
            IwPolyFace face4 = middleOfSide1.PolyFace;

            IwVector3d center = (middleOfSide1.StartPoint + middleOfSide2.StartPoint + middleOfSide3.StartPoint) / 3.0;
            face4.MakeSingleVertexLoop(center, middleOfSide1.Tolerance, out IwPolyVertex centerVertex, out IwPolyEdge newEdge, out IwPolyLoop newLoop);
            face4.MakeEdgeToSingleVertexLoop(middleOfSide1, centerVertex, out IwPolyEdge newEdge4);

            face4.MakeManifoldEdge(middleOfSide2, middleOfSide2.CWPolyEdge.CWPolyEdge.CWPolyEdge, false, out _, out _, out IwPolyFace face1);
            if (face1 != null) fta.AddFace(face1); else { IwAssert.Fails(); return; }

            middleOfSide3.PolyFace.MakeManifoldEdge(middleOfSide3, middleOfSide3.CWPolyEdge.CWPolyEdge.CWPolyEdge, false, out _, out _, out IwPolyFace face2);
            if (face2 != null) fta.AddFace(face2); else { IwAssert.Fails(); return; }
        }

        /// <summary>
        /// Replaces an area's tiling. Its interior edges are removed from OrigPoly, the merged
        /// region is repaved, and the area's boundary edges and vertex positions are rebuilt on the
        /// new faces.
        /// </summary>
        internal void Fixup3And5SidedArea(IwFlowTransitionArea fta)
        {
            HashSet<IwPolyEdge> boundary = new HashSet<IwPolyEdge>();
            // Flattens the area's boundary into single mesh edges, so any edge in this set is kept
            // when interior edges are removed.
            foreach (var bEdge in fta.BoundaryEdges) foreach (var edge in bEdge.EdgesOfBoundary) boundary.Add(edge);

            HashSet<IwPolyEdge> interiorEdges = new HashSet<IwPolyEdge>();
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            foreach (var face in fta.FacesInArea)
            {
                face.GetPolyEdges(edges);
                foreach (var edge in edges)
                {
                    // Edges without a radial mate are never treated as interior.
                    if (!boundary.Contains(edge) && edge.Radial != null)
                    {
                        // Only one half of each radial pair is collected: once an edge is in the
                        // set, its mate finds it there and is skipped.
                        if (!interiorEdges.Contains(edge.Radial)) interiorEdges.Add(edge);
                    }
                }
            }

            // The faces are detached from the optimizer before their edges are removed from
            // OrigPoly.
            fta.DisconnectFacesFromOptimizer();
            OrigPoly.RemoveEdges(interiorEdges);

            fta.RemoveValence2VerticesFromBoundaries();

            // FacesInArea is emptied before repaving; any area type other than ThreeSided is paved
            // as five-sided.
            fta.FacesInArea.Clear();

            // Re-tile the 3- or 5-sided area.
            if (fta.TypeOfArea == AreaType.ThreeSided) RecursivePave3Sided(fta);
            else RecursivePave5Sided(fta);

            // These steps run in this order after paving, and FindCCWBoundaryEdges recomputes the
            // boundary from the new faces before smoothing moves any vertices.
            fta.Extend5SidedToBoundary();
            fta.RemoveValence2VerticesFromInside();

            fta.FindCCWBoundaryEdges();

            fta.SmoothVerticesOnMesh();
        }
        /// <summary>
        /// Tries to close a four-sided region whose sides run CCW as bottom, right, top and left.
        /// Each side is an edge chain, and the end of one chain must be the start of the next. On
        /// success all three outs are set and true is returned; on any failure all three stay null.
        /// </summary>
        internal bool CanTraceEdgesToCorner(IwTArray<IwPolyEdge> bottomSide,
                                          IwTArray<IwPolyEdge> topToBottomEdges,
                                          IwTArray<IwPolyEdge> partialTopSide,
                                          bool forceSidesToBeOnBoundary,
                                          out IwTArray<IwPolyEdge> leftSide,
                                          out IwTArray<IwPolyEdge> rightSide,
                                          out IwTArray<IwPolyEdge> topSide)
        {
            leftSide = rightSide = topSide = null;
            IwTArray<IwPolyEdge> leftSideBottomEdgeStart = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> rightSideTopEdgeStart = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> topSideTopEdgeStart = new IwTArray<IwPolyEdge>();
            // The top chain starts as a copy of partialTopSide and is grown at both ends.
            topSideTopEdgeStart.Append(partialTopSide); // the top side on the edge we started are already in.

            bool leftEdgeWasFound = false;
            bool rightEdgeWasFound = false;

            // See if we can trace from one end of the bottom left edge.
            if (bottomSide[0].CWPolyEdge == topToBottomEdges.LastElement)
            {
                // We run into right away.  Tag on the side we found and we are done.
                leftSideBottomEdgeStart.Append(topToBottomEdges);
                // The trace ends at the edge just before bottomSide[0], so it is the whole left
                // side.
                leftEdgeWasFound = true;
            }
            else
            {
                // Otherwise the left side starts with the edge before the bottom and is traced
                // backwards to the trace's length. The result is ignored here; a short chain is
                // left for CanIntersectTracesAtCorner to extend or reject.
                leftSideBottomEdgeStart.Add(bottomSide[0].CWPolyEdge);
                CanTraceBackwards(topToBottomEdges.Size, leftSideBottomEdgeStart);
            }

            // See if we can trace from the other end of the bottom left edge.
            if (bottomSide.LastElement.EndVertex == topToBottomEdges.LastElement.EndVertex)
            {
                // The tracing exactly up to the corner. Use the edges in reverse order.
                foreach (var edge in topToBottomEdges)
                {
                    IwPolyEdge radial = edge.Radial;
                    // A trace edge on an open boundary has no mate to run back up, so the region
                    // cannot close.
                    if (radial == null) return false;
                    rightSideTopEdgeStart.Add(radial);
                }
                // The mates run bottom to top in reverse order; reversing puts the first right
                // edge at the bottom corner.
                rightSideTopEdgeStart.ReverseArray();
                rightEdgeWasFound = true;
            }
            else
            {
                //We need to trace forward from bottom right edge toward the corner.
                rightSideTopEdgeStart.Add(bottomSide.LastElement.CCWPolyEdge);
                // Seeds the right side with the edge after the bottom and traces forward to the
                // trace's length, again ignoring the result.
                CanTraceForwards(topToBottomEdges.Size, rightSideTopEdgeStart);
            }

            // Target length for the backward top trace: with a 6-edge bottom and a 2-edge partial
            // top, the top grows to 4 edges.
            int numberToSearch = bottomSide.Size - partialTopSide.Size;
            // See if we found the left edge already.
            if (!leftEdgeWasFound)
            {
                // We need to trace the top side forwards.
                int indexFromStart = -1;
                // Finds the bottom edge that starts where the trace ends; if none matches, the
                // bottom's size is used as the index.
                for (int i = 0; i < bottomSide.Size; i++)
                {
                    if (bottomSide[i].StartVertex == topToBottomEdges.LastElement.EndVertex)
                    {
                        indexFromStart = i;
                        break;
                    }
                }

                if (indexFromStart == -1) indexFromStart = bottomSide.Size;
                numberToSearch = bottomSide.Size - partialTopSide.Size - indexFromStart;
                // The top is extended forwards until it holds indexFromStart edges.
                CanTraceForwards(indexFromStart, topSideTopEdgeStart);
            }

            if (!rightEdgeWasFound)
            {
                // We need to trace the top side backwards.
                CanTraceBackwards(numberToSearch, topSideTopEdgeStart);
            }

            // check that the partial top side matches the top from the right side
            if (!CanIntersectTracesAtCorner(topSideTopEdgeStart, rightSideTopEdgeStart))
            {
                return false;
            }

            // Check that the partial top side matches the top from the left side.
            if (!CanIntersectTracesAtCorner(leftSideBottomEdgeStart, topSideTopEdgeStart))
            {
                return false;
            }

            // When sides must lie on the boundary, a top with any edge off the boundary is only
            // accepted if every left and right edge is on it; a top entirely on the boundary
            // leaves the left and right sides unchecked.
            if (forceSidesToBeOnBoundary)
            {
                bool onBoundary = true;
                foreach (var edge in topSideTopEdgeStart)
                {
                    if (GetBoundaryEdge(edge) == null) onBoundary = false;
                }
                if (!onBoundary)
                {
                    foreach (var edge in leftSideBottomEdgeStart)
                    {
                        if (GetBoundaryEdge(edge) == null) return false;
                    }
                    foreach (var edge in rightSideTopEdgeStart)
                    {
                        if (GetBoundaryEdge(edge) == null) return false;
                    }
                }
            }

            // good - we can connect the sides. Also return topSide
            rightSide = rightSideTopEdgeStart;
            topSide = topSideTopEdgeStart;
            leftSide = leftSideBottomEdgeStart;
            return true;
        }

        /// <summary>
        /// Returns true once the first chain starts where the second ends. The argument chains may
        /// be trimmed or extended in place.
        /// </summary>
        internal bool CanIntersectTracesAtCorner(IwTArray<IwPolyEdge> topSide, IwTArray<IwPolyEdge> rightSide)
        {
            IwPolyEdge firstTopEdge = topSide[0];
            IwPolyEdge lastRightEdge = rightSide.LastElement;

            if (firstTopEdge.StartVertex == lastRightEdge.EndVertex)
            {
                return true;
            }

            int attempts = 0;
            // Each round adds at most one edge to each chain, so neither chain grows by more than
            // 20 edges.
            while (attempts < 20)
            {
                if (IntersectAndAdjustSides(topSide, rightSide))
                {
                    return true;
                }
                // The first chain grows at its front and the second at its end; the loop stops
                // only when neither can grow.
                bool leftTraced = CanTraceBackwards(topSide.Size + 1, topSide);
                bool rightTraced = CanTraceForwards(rightSide.Size + 1, rightSide);
                if (!leftTraced && !rightTraced) return false;
                attempts++;
            }
            return false;
        }

        /// <summary>
        /// Looks for the first vertex where the second chain ends an edge on which the first chain
        /// starts an edge, then cuts both chains to meet there. Example: top start vertices A, B,
        /// C, D and right edge 1 ends at C; right keeps two edges and top loses its edges before C.
        /// </summary>
        internal bool IntersectAndAdjustSides(IwTArray<IwPolyEdge> topSide, IwTArray<IwPolyEdge> rightSide)
        {
            Dictionary<IwPolyVertex, int> vertTable = new Dictionary<IwPolyVertex, int>();
            for (int i = 0; i < topSide.Size; i++)
            {
                IwPolyEdge edge = topSide[i];
                // A chain that passes the same vertex twice is rejected.
                if (vertTable.ContainsKey(edge.StartVertex)) return false;
                vertTable.Add(edge.StartVertex, i);
            }

            for (int i = 0; i < rightSide.Size; i++)
            {
                IwPolyEdge edge = rightSide[i];
                if (vertTable.ContainsKey(edge.EndVertex))
                {
                    rightSide.SetSize(i + 1);
                    int index = vertTable[edge.EndVertex];
                    if (index > 0) topSide.RemoveAt(0, index);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Prepends edges until the chain holds numberToTrace edges, following what counts as
        /// straight on: at T-vertex edges it steps to the previous edge of the face; at interior
        /// vertices whose valence is not 4 it picks an edge by angle; elsewhere it crosses the quad
        /// grid. On false, the edges already prepended remain in fullTrace.
        /// </summary>
        internal bool CanTraceBackwards(int numberToTrace, IwTArray<IwPolyEdge> fullTrace)
        {
            while (fullTrace.Size < numberToTrace)
            {
                IwPolyEdge firstEdge = fullTrace.FirstElement;
                IwPolyEdge backEdge = null;

                if (TVertexEdges.Contains(firstEdge))
                {
                    backEdge = firstEdge.CWPolyEdge;
                }
                else
                {
                    IwPolyEdge edgeThatGoesStraight = null;
                    // Lamina vertices and valence-4 vertices skip the angle search and use the
                    // grid step below.
                    if (!firstEdge.StartVertex.IsLaminaVertex() && firstEdge.StartVertex.ComputeValence() != 4)
                    {
                        IwTArray<IwPolyEdge> startingEdges = new IwTArray<IwPolyEdge>();
                        firstEdge.StartVertex.GetStartingPolyEdges(startingEdges);
                        IwVector3d v2 = firstEdge.CCWVector;
                        foreach (var edge in startingEdges)
                        {
                            if (edge != firstEdge)
                            {
                                IwPolyEdge radial = edge.Radial;
                                if (radial != null)
                                {
                                    IwVector3d v1 = radial.CCWVector;
                                    // An incoming edge counts as straight on when its direction is
                                    // within 30 degrees of the current first edge's direction; the
                                    // first match wins.
                                    if (v2.AngleBetweenInDegrees(v1) < 30.0)
                                    {
                                        edgeThatGoesStraight = radial;
                                        break;
                                    }
                                }
                            }
                        }
                        // At an irregular vertex with no edge within 30 degrees, tracing stops.
                        if (edgeThatGoesStraight == null) return false;
                    }

                    if (edgeThatGoesStraight == null)
                    {
                        // Previous edge in the face, its mate, then the previous edge in the
                        // neighbouring face gives the edge that continues the line through a
                        // valence-4 vertex. An open boundary there ends the trace.
                        IwPolyEdge radial = firstEdge.CWPolyEdge.Radial;
                        if (radial == null) return false;
                        backEdge = radial.CWPolyEdge;
                    }
                    else
                    {
                        backEdge = edgeThatGoesStraight;
                    }
                }
                fullTrace.InsertAt(0, backEdge);
            }
            return true;
        }

        /// <summary>
        /// Mirror of CanTraceBackwards that appends at the chain's end; the T-vertex test checks
        /// the next edge in the face rather than the last edge itself. On false, appended edges
        /// remain.
        /// </summary>
        internal bool CanTraceForwards(int numberToTrace, IwTArray<IwPolyEdge> fullTrace)
        {
            while (fullTrace.Size < numberToTrace)
            {
                IwPolyEdge lastEdge = fullTrace.LastElement;
                IwPolyEdge forwardEdge = null;

                if (TVertexEdges.Contains(lastEdge.CCWPolyEdge))
                {
                    forwardEdge = lastEdge.CCWPolyEdge;
                }
                else
                {
                    IwPolyEdge edgeThatGoesStraight = null;
                    if (!lastEdge.EndVertex.IsLaminaVertex() && lastEdge.EndVertex.ComputeValence() != 4)
                    {
                        IwTArray<IwPolyEdge> startingEdges = new IwTArray<IwPolyEdge>();
                        lastEdge.EndVertex.GetStartingPolyEdges(startingEdges);
                        IwVector3d v2 = lastEdge.CCWVector;
                        foreach (var edge in startingEdges)
                        {
                            // The mate of the last edge leads straight back, so it is never taken
                            // as the continuation.
                            if (edge != lastEdge.Radial)
                            {
                                IwVector3d v1 = edge.CCWVector;
                                if (v2.AngleBetweenInDegrees(v1) < 30.0)
                                {
                                    edgeThatGoesStraight = edge;
                                    break;
                                }
                            }
                        }
                        if (edgeThatGoesStraight == null) return false;
                    }

                    if (edgeThatGoesStraight == null)
                    {
                        // Next edge in the face, its mate, then the next edge in the neighbouring
                        // face continues the line across a valence-4 vertex.
                        IwPolyEdge radial = lastEdge.CCWPolyEdge.Radial;
                        if (radial == null) return false;
                        forwardEdge = radial.CCWPolyEdge;
                    }
                    else
                    {
                        forwardEdge = edgeThatGoesStraight;
                    }
                }
                fullTrace.Add(forwardEdge);
            }
            return true;
        }
        #region debug
#pragma warning disable 0618
        /// <summary>
        /// Breadth-first flood fill from the faces on the boundary chains, crossing only manifold
        /// edges that are not on the boundary. The result stays inside the boundary only if the
        /// chains close; otherwise it reaches every face joined across manifold edges.
        /// </summary>
        internal HashSet<IwPolyFace> FindInteriorFacesOfBoundary(
                          IwTArray<IwPolyEdge> leftSide,
                          IwTArray<IwPolyEdge> bottomSide,
                          IwTArray<IwPolyEdge> rightSide,
                          IwTArray<IwPolyEdge> topSide)
        {
            HashSet<IwPolyFace> faceSet = new HashSet<IwPolyFace>();

            IwTArray<IwPolyEdge> boundaryEdges = new IwTArray<IwPolyEdge>(leftSide);
            boundaryEdges.Append(bottomSide);
            boundaryEdges.Append(rightSide);
            boundaryEdges.Append(topSide);

            HashSet<IwPolyEdge> boundaryEdgesSet = new HashSet<IwPolyEdge>();
            foreach (var edge in boundaryEdges)
            {
                // Boundary edges with no face add nothing to the seed set but still block
                // crossing.
                if (edge.PolyFace != null) faceSet.Add(edge.PolyFace);
                boundaryEdgesSet.Add(edge);
            }

            // Trace out from the boundary faces to all faces connected to them.  If we attempt to cross
            // a boundary edge, we are done converging that direction.  Record all faces found by
            // the face map.
            IwTArray<IwPolyFace> newFaces = new IwTArray<IwPolyFace>();
            IwTArray<IwPolyFace> faceGrowingFrom = new IwTArray<IwPolyFace>(faceSet);
            IwTArray<IwPolyEdge> edgesOnPolyFace = new IwTArray<IwPolyEdge>();
            while (faceGrowingFrom.Size > 0)
            {
                foreach (var face in faceGrowingFrom)
                {
                    face.GetPolyEdges(edgesOnPolyFace);
                    foreach (var edge in edgesOnPolyFace)
                    {
                        // IsManifold is checked first so that Radial has a face on the other side.
                        if (!boundaryEdgesSet.Contains(edge) && edge.IsManifold())
                        {
                            IwPolyFace radialFace = edge.Radial.PolyFace;
                            if (!faceSet.Contains(radialFace))
                            {
                                faceSet.Add(radialFace);
                                newFaces.Add(radialFace);
                            }
                        }
                    }
                }
                // The loop ends when a round finds no new faces.
                if (newFaces.Size == 0) break;
                faceGrowingFrom.ReSet();
                faceGrowingFrom.Append(newFaces);
                newFaces.ReSet();
            }
            return faceSet;
        }
        /// <summary>
        /// Debug view chosen by options. Values 7, 4, 5, 6 and 2 each draw one view and return; any
        /// other value draws the mesh and the non-natural areas. Each path ends with
        /// Gfx.Show(false).
        /// </summary>
        internal void Draw(int options = 0)
        {
            // Options 2, 5 and 6 draw without the full mesh.
            switch (options)
            {
                case 2:
                case 5:
                case 6:
                    break;
                default:
                    OrigPoly.Draw();
                    break;
            }

            // Option 7: every area, then in cyan each boundary sub-edge that has no mate.
            if (options == 7)
            {
                foreach (var fta in TransitionAreas)
                {
                    fta.Draw();
                }
                foreach (var fta in TransitionAreas)
                {
                    foreach (var boundaryEdge in fta.BoundaryEdges)
                    {
                        foreach (var subEdge in boundaryEdge.SubEdges)
                        {
                            if (subEdge.MateSubEdge == null)
                            {
                                Gfx.Cyan();
                                subEdge.Draw();
                            }
                        }
                    }
                }
                Gfx.Show(false);
                return;
            }

            // Option 4: the boundaries of FourSidedWithCorner areas, drawn in red.
            if (options == 4)
            {
                foreach (var fta in TransitionAreas)
                {
                    if (fta.TypeOfArea == AreaType.FourSidedWithCorner)
                    {
                        Gfx.Red();
                        foreach (var boundaryEdge in fta.BoundaryEdges)
                        {
                            foreach (var edge in boundaryEdge.EdgesOfBoundary)
                            {
                                edge.Draw();
                            }
                        }
                    }
                }
                Gfx.Show(false);
                return;
            }

            // Options 5 and 6: cyan boundary edges, then sub-edges in changing colors, all of them
            // for 5 and only mated ones for 6.
            if (options == 5 || options == 6)
            {
                foreach (var fta in TransitionAreas)
                {
                    foreach (var boundaryEdge in fta.BoundaryEdges)
                    {
                        Gfx.Cyan();
                        foreach (var edge in boundaryEdge.EdgesOfBoundary)
                        {
                            if (!edge.IsDisposed) edge.Draw();
                        }
                        foreach (var subEdge in boundaryEdge.SubEdges)
                        {
                            if (options == 5 || subEdge.MateSubEdge != null)
                            {
                                Gfx.ChangeCurrentColor();
                                subEdge.Draw();
                            }
                        }
                    }
                }
                Gfx.Show(false);
                return;
            }

            // Option 2 colors non-natural area boundaries by type: blue three-sided, yellow
            // five-sided, red four-sided with corner, cyan anything else.
            if (options == 2)
            {
                foreach (var fta in TransitionAreas)
                {
                    if (fta.TypeOfArea != AreaType.FourSidedNatural)
                    {
                        if (fta.TypeOfArea == AreaType.ThreeSided) Gfx.Blue();
                        else if (fta.TypeOfArea == AreaType.FiveSided) Gfx.Yellow();
                        else if (fta.TypeOfArea == AreaType.FourSidedWithCorner) Gfx.Red();
                        else Gfx.Cyan();

                        foreach (var boundaryEdge in fta.BoundaryEdges)
                        {
                            foreach (var edge in boundaryEdge.EdgesOfBoundary)
                            {
                                if (!edge.IsDisposed) edge.Draw();
                            }
                        }
                    }
                }
                Gfx.Show(false);
                return;
            }

            // Fallback for the remaining options; natural four-sided areas are never drawn here.
            OrigPoly.Draw();
            foreach (var fta in TransitionAreas)
            {
                if (fta.TypeOfArea != AreaType.FourSidedNatural)
                {
                    if (fta.BoundaryEdges.Size == 4)
                    {
                        if (fta.TypeOfArea == AreaType.FourSidedNatural) Gfx.Black();
                        else Gfx.Blue();
                        // Option 1 skips areas with exactly four boundary edges.
                        if (options == 1) continue;
                    }
                    else if (fta.BoundaryEdges.Size <= 3) Gfx.Green();
                    else if (fta.BoundaryEdges.Size > 4) Gfx.Yellow();

                    // Option 3 draws the area in mode 1 and outlines its live boundary edges in
                    // yellow; other options change color and draw mode 0.
                    if (options == 3)
                    {
                        fta.Draw(1);
                        if (fta.TypeOfArea != AreaType.FourSidedNatural)
                        {
                            Gfx.Yellow();
                            foreach (var boundaryEdge in fta.BoundaryEdges)
                            {
                                foreach (var edge in boundaryEdge.EdgesOfBoundary)
                                {
                                    if (!edge.IsDisposed) edge.Draw();
                                }
                            }
                        }
                    }
                    else
                    {
                        Gfx.ChangeCurrentColor();
                        fta.Draw(0);
                    }
                }
            }
            Gfx.Show(false);
        }
#pragma warning restore 0618
        #endregion
    }
}
