/*
 * Marks edges of OrigMesh as non-smooth (IsSmooth = false) so that smooth flow is broken along
 * chosen edge chains. It first seeds edges from composite-face borders, material and index
 * transitions, non-quad faces, vertex valence, flagged transition-ratio edges and single-crease
 * vertices. CancelSmoothFlow then grows the two seed lists until it reports no update, and the
 * lists are applied to both half-edges of each entry. A valence-4 pass follows, then an optional
 * pass that breaks traced boundaries at edge-length ratio crossings, then a bounded pole-angle
 * check; the last two hand their edges to UnsmoothEdgeGroups. prevFailedAdjEdges and
 * adjDxnVertices are shared by every step and every helper call.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsApplications
    {
    public partial class IwQuadMeshToNurbs : IwMeshToNurbs
        {
        /// <summary>
        /// When maxTransitionEdgeRatio is greater than zero, each traced boundary whose shortest
        /// edge is at most ratio times its longest is split where consecutive edge lengths cross
        /// that threshold; zero or a negative value skips that pass entirely.
        /// </summary>
        internal void CollectEdgeChain(double maxTransitionEdgeRatio)
            {
            // Seeds grown by the first and third CancelSmoothFlow passes: edges at vertices of
            // valence above 4, transition-ratio edges, fallback edges, single-crease edges and
            // later valence-4 edges.
            IwTArray<IwTArray<IwPolyEdge>> adjPolyEdgeArrListCancelSmoothFlow = new IwTArray<IwTArray<IwPolyEdge>>();
            // Seeds from valence 2 and 3 vertices, grown by their own CancelSmoothFlow pass after
            // the first list has settled.
            IwTArray<IwTArray<IwPolyEdge>> adjPolyEdgeArrListCancelSmoothFlowPriorToMaterialMapping = new IwTArray<IwTArray<IwPolyEdge>>();

            // Every edge already seeded or cut ends up here; later seeding steps test this set so
            // an edge that is present, or whose radial is present, is not seeded again by valence.
            HashSet<IwPolyEdge> prevFailedAdjEdges = new HashSet<IwPolyEdge>();
            // Vertices at which flow has been cancelled; if it stays empty after valence seeding,
            // a fallback seed is made at the first mesh edge.
            HashSet<IwPolyVertex> adjDxnVertices = new HashSet<IwPolyVertex>();
            IwTArray<IwMTNCompositeFace> compFaces = GetCompositeFaces();
            // Buffer reused for the edges of every input face in the loop below.
            IwTArray<IwPolyEdge> polyEdgesPerCompFace = new IwTArray<IwPolyEdge>();
            // attach all input faces to their composite. Then step through each composite faces.
            // We want to modify the default flow across any connection that exists between two different composite faces
            foreach (IwMTNCompositeFace compFace in compFaces)
                {
                foreach (IwPolyFace input_face in compFace.FacesOfComposite)
                    {
                    input_face.GetPolyEdges(polyEdgesPerCompFace);
                    foreach (IwPolyEdge adj_edge in polyEdgesPerCompFace)
                        {
                        // Recording every edge of every composite face here keeps those edges out
                        // of the valence seeding further down.
                        bool edgeNotAlreadyTraversed = prevFailedAdjEdges.Add(adj_edge);

                        // Only a manifold edge has a radial half-edge on a neighbouring face to
                        // compare against.
                        if (adj_edge.IsManifold())
                            {
                            IwPolyEdge radial = adj_edge.Radial;
                            IwPolyFace radFace = radial.PolyFace;
                            IwMTNCompositeFace radCompFace = null;
                            // A radial face missing from FaceToCompositeMap leaves radCompFace
                            // null, which never equals compFace, so such an edge is treated as a
                            // composite border.
                            if (FaceToCompositeMap.ContainsKey(radFace))

                                radCompFace = FaceToCompositeMap[radFace];
                            // Both half-edges are cut so no flow crosses from one composite face
                            // into another.
                            if (radCompFace != compFace)
                                {
                                adj_edge.Attr().IsSmooth = false;
                                radial.Attr().IsSmooth = false;
                                }
                            }

                        // The start vertex of each composite-face edge is recorded, which normally
                        // keeps adjDxnVertices non-empty and so skips the fallback seed.
                        edgeNotAlreadyTraversed = adjDxnVertices.Add(adj_edge.StartVertex);
                        }
                    }
                }

            IwTArray<IwPolyEdge> meshEdges = new IwTArray<IwPolyEdge>();

            // meshEdges is refilled from OrigMesh several times below, because it also serves as
            // the buffer for per-face edges.
            OrigMesh.GetPolyEdges(meshEdges);
            int numPolyEdges = meshEdges.Size;

            // cancel smooth flow across material ID transitions
            for (int i = 0; i < numPolyEdges; ++i)
                {
                IwPolyEdge polyEdge = meshEdges[i];
                IwPolyEdge radial = polyEdge.Radial;
                // Boundary edges have no radial and are not material transitions.
                if (radial != null && radial.PolyFace != null)
                    {
                    bool isTransition = false;
                    // A UserIndex1 of -1 on either half-edge counts as a transition regardless of
                    // material.
                    if (polyEdge.UserIndex1 == -1 || radial.UserIndex1 == -1)
                        isTransition = true;
                    if (polyEdge.PolyFace != null && radial.PolyFace != null)
                        {
                        // Faces with different MaterialID values on the two sides of an edge also
                        // form a transition.
                        if (polyEdge.PolyFace.MaterialID != radial.PolyFace.MaterialID)
                            isTransition = true;
                        if (isTransition)
                            {
                            lock (this)
                                {
                                // Both halves are recorded so neither is picked up again by the
                                // valence seeding.
                                prevFailedAdjEdges.Add(polyEdge);
                                prevFailedAdjEdges.Add(radial);
                                }
                            polyEdge.Attr().IsSmooth = false;
                            if (polyEdge.Radial != null)
                                polyEdge.Radial.Attr().IsSmooth = false;
                            }
                        }
                    }
                }

            IwPolyBrep mappedInputBrep = OriginalInputPolyBrep;
            for (int i = 0; i < numPolyEdges; ++i)
                {
                IwPolyEdge polyEdge = meshEdges[i];
                if (polyEdge.Radial != null) // non-boundary
                    {
                    //get corresponding brep edge
                    IwPolyEdge PolyEdge = polyEdge;
                    if (polyEdge == null)
                        {
                        IwAssert.Fails();
                        }
                    int uniqueID = PolyEdge.UniqueId;
                    // The brep edge with the same UniqueId is looked up through the input brep's
                    // ID mapper and its SubD crease state is queried.
                    IwPolyEdge corrBrepEdge = mappedInputBrep.IDMappersGetPolyEdge(uniqueID);

                    if (corrBrepEdge != null)
                        {
                        double sharpness;
                        bool isCrease = corrBrepEdge.IsSubDCrease(out sharpness);
                        }
                    }
                }
            // cancel smooth flow on faces with more than 4 sides, can't make nurbs anyway here
            IwTArray<IwPolyFace> polyFaces = new IwTArray<IwPolyFace>();
            // polyFaces is filled once and walked twice, first for faces with more than four
            // edges, then for faces with fewer.
            OrigMesh.GetPolyFaces(polyFaces);
            foreach (IwPolyFace poly_face in polyFaces)
                {
                poly_face.GetPolyEdges(meshEdges);
                // Faces with five or more edges get every edge and radial cut and recorded, so
                // their borders act as boundaries.
                if (meshEdges.Size > 4)
                    {
                    foreach (IwPolyEdge adj_edge in meshEdges)
                        {
                        bool edgeNotAlreadyTraversed = prevFailedAdjEdges.Add(adj_edge);// add to hash
                        IwPolyEdge adjEdgeWithAttr = (IwPolyEdge)(adj_edge);

                        // make the edges boundaries (cancel smooth flow)
                        adjEdgeWithAttr.Attr().IsSmooth = false;
                        if (adjEdgeWithAttr.Radial != null)
                            adjEdgeWithAttr.Radial.Attr().IsSmooth = false;
                        }
                    }
                }

            // now handle the faces with fewer than 4 sides
            foreach (IwPolyFace poly_face in polyFaces)
                {
                poly_face.GetPolyEdges(meshEdges);
                // Faces with two or three edges: their vertices are first excluded from valence
                // tracing, then re-admitted below if they touch enough quads.
                if (meshEdges.Size < 4)
                    {
                    foreach (IwPolyEdge adj_edge in meshEdges)
                        {
                        bool edgeNotAlreadyTraversed = prevFailedAdjEdges.Add(adj_edge);// add to hash
                        IwPolyEdge adjEdgeWithAttr = (IwPolyEdge)(adj_edge);

                        // skipValenceTrace makes later passes ignore edges starting at these
                        // vertices.
                        adjEdgeWithAttr.StartVertex.Attr().skipValenceTrace = true;
                        adjEdgeWithAttr.EndVertex.Attr().skipValenceTrace = true;

                        if (adjEdgeWithAttr.Radial != null)
                            {
                            prevFailedAdjEdges.Add(adjEdgeWithAttr.Radial);// add to hash
                            IwPolyFace radFace = adjEdgeWithAttr.Radial.PolyFace;
                            if (radFace != null)
                                {
                                // cancel smooth flow towards an adjacent quad
                                if (radFace.GetNumberOfPolyEdges() == 4)
                                    {
                                    adjEdgeWithAttr.Attr().IsSmooth = false;
                                    adjEdgeWithAttr.Radial.Attr().IsSmooth = false;
                                    }
                                }
                            }

                        // Same list is reused for the end vertex below.
                        IwTArray<IwPolyFace> faces_from_vert = new IwTArray<IwPolyFace>();
                        adjEdgeWithAttr.StartVertex.GetPolyFaces(faces_from_vert);
                        int count = 0;
                        foreach (IwPolyFace face_from_vert in faces_from_vert)
                            {
                            if (face_from_vert.GetNumberOfPolyEdges() == 4)
                                {
                                count++;
                                }
                            }
                        // A vertex touching more than two quads goes back into valence tracing;
                        // for example, a triangle corner surrounded by three quads gives count 3,
                        // while one touching two quads stays skipped.
                        if (count > 2)
                            adjEdgeWithAttr.StartVertex.Attr().skipValenceTrace = false;

                        adjEdgeWithAttr.EndVertex.GetPolyFaces(faces_from_vert);
                        count = 0;
                        foreach (IwPolyFace face_from_vert in faces_from_vert)
                            {
                            if (face_from_vert.GetNumberOfPolyEdges() == 4)
                                {
                                count++;
                                }
                            }
                        if (count > 2)
                            adjEdgeWithAttr.EndVertex.Attr().skipValenceTrace = false;
                        }
                    }
                }

            // Refreshes meshEdges to all mesh edges, since the face passes above overwrote it with
            // per-face edges.
            OrigMesh.GetPolyEdges(meshEdges);
            IwTArray<IwPolyVertex> meshVertices = OrigMesh.GetPolyVertices();
            HashSet<IwPolyVertex> boundaryVertices = new HashSet<IwPolyVertex>();
            foreach (IwPolyVertex polyVertex in meshVertices)
                {
                // Vertices for which IsLaminaVertex holds are collected as boundary vertices for
                // the valence rules below.
                if (polyVertex.IsLaminaVertex())
                    {
                    bool alreadyTraversed = boundaryVertices.Add(polyVertex);
                    }
                }

            foreach (IwPolyEdge polyEdge in meshEdges)
                {
                if (!prevFailedAdjEdges.Contains(polyEdge))// if not visited
                    {
                    // Seeds only edges whose half-edge and radial are both unrecorded; an edge
                    // without a radial needs just its own absence.
                    if (polyEdge.Radial == null || !prevFailedAdjEdges.Contains(polyEdge.Radial))// visited
                        {
                        IwPolyVertex vert = polyEdge.StartVertex;
                        // Vertices flagged by the non-quad pass are never used as valence seeds.
                        if (!vert.Attr().skipValenceTrace)
                            {
                            int valence = vert.Attr().valence;
                            bool flaggedBoundaryVertex = false;
                            if (boundaryVertices.Contains(polyEdge.StartVertex))
                                {
                                // A boundary vertex carrying LNF_UserFlag4 is forced to valence 6,
                                // so it always seeds in the above-4 branch and bypasses the lamina
                                // edge test.
                                if (((IwListNode)polyEdge.StartVertex).TestFlag(ListNodeBitFlags.LNF_UserFlag4))
                                    {
                                    valence = 6;
                                    flaggedBoundaryVertex = true;
                                    }
                                }
                            if (!flaggedBoundaryVertex)
                                {
                                // Other boundary vertices below valence 4 are skipped; at valence
                                // 4 or more they are raised to 6, for example a boundary vertex of
                                // valence 4 becomes 6 and seeds into the first list.
                                if (boundaryVertices.Contains(polyEdge.StartVertex))
                                    {
                                    if (valence < 4)
                                        {
                                        continue;
                                        }
                                    valence = 6;
                                    }

                                // Unflagged lamina edges are not seeded.
                                if (polyEdge.IsLamina())
                                    continue;
                                }

                            // Valence above 4 feeds the first list; valence 2 or 3 feeds the
                            // second; valence 4 and valence 1 or lower are not seeded here, and
                            // valence 4 is handled after the first two passes.
                            if (valence > 4)
                                {
                                IwTArray<IwPolyEdge> rNShapedForTraversalOriginal = new IwTArray<IwPolyEdge>();
                                rNShapedForTraversalOriginal.Add((IwPolyEdge)polyEdge);
                                adjPolyEdgeArrListCancelSmoothFlow.Add(rNShapedForTraversalOriginal);

                                prevFailedAdjEdges.Add(polyEdge);
                                adjDxnVertices.Add(polyEdge.StartVertex);
                                }
                            else if (valence == 3 || valence == 2)
                                {
                                IwTArray<IwPolyEdge> vShapedForTraversalOriginal = new IwTArray<IwPolyEdge>();
                                vShapedForTraversalOriginal.Add((IwPolyEdge)((IwPolyEdge)polyEdge));
                                adjPolyEdgeArrListCancelSmoothFlowPriorToMaterialMapping.Add(vShapedForTraversalOriginal);

                                prevFailedAdjEdges.Add((IwPolyEdge)polyEdge);
                                adjDxnVertices.Add(polyEdge.StartVertex);
                                }
                            }
                        }
                    }
                }
            foreach (IwPolyEdge polyEdge in meshEdges)
                {
                IwPolyVertex vertex = polyEdge.StartVertex;
                if (!vertex.Attr().skipValenceTrace)
                    {
                    int valence = vertex.Attr().valence;

                    // An edge flagged as breaking the SubD transition edge ratio seeds the radial
                    // of its clockwise neighbour, provided that radial exists; this loop does not
                    // consult prevFailedAdjEdges before adding.
                    if (polyEdge.Attr().violatesMaxSubDTransitionEdgeRatio)
                        {
                        IwTArray<IwPolyEdge> to_archive_edge = new IwTArray<IwPolyEdge>();
                        if (polyEdge.CWPolyEdge.Radial != null)
                            {
                            to_archive_edge = new IwTArray<IwPolyEdge>();
                            to_archive_edge.Add(polyEdge.CWPolyEdge.Radial);
                            adjPolyEdgeArrListCancelSmoothFlow.Add(to_archive_edge);
                            prevFailedAdjEdges.Add(polyEdge.CWPolyEdge.Radial);
                            }
                        }
                    }
                }

            // When no vertex was recorded, every outgoing edge of the first mesh edge's start
            // vertex becomes a seed, so at least one chain is traced.
            if (adjDxnVertices.Count == 0)
                {
                // Only i == 0 executes with this bound, so the start vertex is always taken from
                // meshEdges[0].
                for (int i = 0; i < 1; ++i)// burnt down from 4 for sake of time
                    {
                    IwPolyVertex startV = meshEdges[0].StartVertex;
                    if (i == 1)
                        startV = meshEdges.LastElement.StartVertex;
                    if (i == 2)
                        startV = meshEdges[meshEdges.Size / 3].StartVertex;
                    if (i == 3)
                        startV = meshEdges[2 * meshEdges.Size / 3].StartVertex;
                    if (!adjDxnVertices.Contains(startV))
                        {
                        bool turnEach = adjDxnVertices.Add(startV);
                        IwTArray<IwPolyEdge> thisGuysEdges = new IwTArray<IwPolyEdge>();
                        startV.GetStartingPolyEdges(thisGuysEdges);
                        foreach (var startVertexEdge in thisGuysEdges)
                            {
                            var toArchive = new IwTArray<IwPolyEdge>();
                            toArchive.Add(startVertexEdge);
                            prevFailedAdjEdges.Add(startVertexEdge);
                            adjPolyEdgeArrListCancelSmoothFlow.Add(toArchive);
                            }
                        }
                    }
                }

            IwTArray<IwPolyVertex> origVerts = OrigMesh.GetPolyVertices();

            IwTArray<IwPolyEdge> startingPolyEdges = new IwTArray<IwPolyEdge>();
            // Only interior vertices are checked; startingPolyEdges is reused for each one.
            foreach (IwPolyVertex origVert in origVerts)
                {
                if (!origVert.IsLaminaVertex())
                    {
                    origVert.GetStartingPolyEdges(startingPolyEdges);
                    int crease_count = 0;
                    foreach (var edge in startingPolyEdges)
                        {
                        double sharpness;
                        crease_count += edge.IsSubDCrease(out sharpness) ? 1 : 0;
                        }

                    // A vertex with exactly one SubD crease among its outgoing edges gets every
                    // unrecorded outgoing edge seeded, for example a vertex with four outgoing
                    // edges and one crease seeds up to four edges, the crease included.
                    if (crease_count == 1)
                        {
                        foreach (var edge in startingPolyEdges)
                            {
                            if (!prevFailedAdjEdges.Contains(edge))
                                {
                                IwTArray<IwPolyEdge> edgeToArchive = new IwTArray<IwPolyEdge>();
                                edgeToArchive.Add(edge);
                                prevFailedAdjEdges.Add(edge);
                                adjPolyEdgeArrListCancelSmoothFlow.Add(edgeToArchive);
                                }
                            }
                        }
                    }
                }

            bool done = false;
            IwTArray<bool> flowResult = new IwTArray<bool>();

            // flowResult gets one true entry per seed array and is sized once, from the list
            // length before the loop starts.
            for (int i = 0; i < adjPolyEdgeArrListCancelSmoothFlow.Size; i++)
                flowResult.Add(true);
            // keep going until all being iterated on satisfy the conditions for flow cancellation
            while (!done)
                {
                done = true;
                bool wasFlowUpdated = false;
                CancelSmoothFlow(adjPolyEdgeArrListCancelSmoothFlow, flowResult, prevFailedAdjEdges, adjDxnVertices, out wasFlowUpdated);
                if (wasFlowUpdated)
                    done = false;
                }

            // The valence 2 and 3 seeds are grown only after the first list has settled, and they
            // see its recorded edges and vertices.
            done = false;
            IwTArray<bool> flowResult2 = new IwTArray<bool>();
            for (int i = 0; i < adjPolyEdgeArrListCancelSmoothFlowPriorToMaterialMapping.Size; i++)
                flowResult2.Add(true);
            while (!done)
                {
                done = true;
                bool wasFlowUpdated = false;
                CancelSmoothFlow(adjPolyEdgeArrListCancelSmoothFlowPriorToMaterialMapping, flowResult2, prevFailedAdjEdges, adjDxnVertices, out wasFlowUpdated);
                if (wasFlowUpdated)
                    done = false;
                }
            // Every edge in the grown arrays and its radial become non-smooth; each array is
            // disposed and the list reset so it can be reused by the valence-4 pass.
            foreach (IwTArray<IwPolyEdge> edgeArray in adjPolyEdgeArrListCancelSmoothFlow)
                {
                foreach (IwPolyEdge edge in edgeArray)
                    {
                    edge.Attr().IsSmooth = false;
                    if (edge.Radial != null)
                        edge.Radial.Attr().IsSmooth = false;
                    }
                ((IwAObject)edgeArray).Dispose();
                }
            adjPolyEdgeArrListCancelSmoothFlow.ReSet();
            foreach (IwTArray<IwPolyEdge> edgeArray in adjPolyEdgeArrListCancelSmoothFlowPriorToMaterialMapping)
                {
                foreach (IwPolyEdge edge in edgeArray)
                    {
                    edge.Attr().IsSmooth = false;
                    if (edge.Radial != null)
                        edge.Radial.Attr().IsSmooth = false;
                    }
                ((IwAObject)edgeArray).Dispose();
                }
            adjPolyEdgeArrListCancelSmoothFlowPriorToMaterialMapping.ReSet();

            // now adding valence4s
            OrigMesh.GetPolyEdges(meshEdges);
            IwTArray<IwPolyEdge> edgesOfV4Vert = new IwTArray<IwPolyEdge>();
            // Each edge is visited once, so a valence-4 vertex is checked once per outgoing edge,
            // and its smoothness only changes when the list is applied after the next pass.
            foreach (IwPolyEdge adj_edge in meshEdges)
                {
                IwPolyVertex start_vert = adj_edge.StartVertex;
                if (start_vert.Attr().valence == 4)
                    {
                    start_vert.GetStartingPolyEdges(edgesOfV4Vert);
                    bool includeAllV4CWMItoCancelSmoothFlow = false;
                    int POEsToCancelSmoothFlow = 0;
                    foreach (var edgeOfV4 in edgesOfV4Vert)
                        {
                        // Counts manifold non-smooth outgoing edges and notes whether any of them
                        // has a non-smooth clockwise neighbour.
                        if (!edgeOfV4.Attr().IsSmooth)
                            {
                            if (edgeOfV4.IsManifold())
                                {
                                POEsToCancelSmoothFlow++;
                                if (!edgeOfV4.CWPolyEdge.Attr().IsSmooth)
                                    {
                                    includeAllV4CWMItoCancelSmoothFlow = true;
                                    }
                                }
                            }
                        }
                    // Exactly two cut edges that are adjacent seed the visited edge, whatever its
                    // own smoothness; for example cut edges e0 and e1 with e0's clockwise
                    // neighbour being e1 give count 2 and the flag true.
                    if (includeAllV4CWMItoCancelSmoothFlow && POEsToCancelSmoothFlow == 2)
                        {
                        IwTArray<IwPolyEdge> toArchive = new IwTArray<IwPolyEdge>();
                        toArchive.Add(adj_edge);
                        adjPolyEdgeArrListCancelSmoothFlow.Add(toArchive);
                        if (!prevFailedAdjEdges.Contains(adj_edge))
                            {
                            bool turnEach = prevFailedAdjEdges.Add(adj_edge);
                            }
                        if (!adjDxnVertices.Contains(adj_edge.StartVertex))
                            {
                            bool turnEach = adjDxnVertices.Add(adj_edge.StartVertex);
                            }
                        }
                    }
                }

            // Third growth pass, over the valence-4 seeds only, using the same stop rule as
            // before.
            done = false;
            IwTArray<bool> flowResult0 = new IwTArray<bool>();
            for (int i = 0; i < adjPolyEdgeArrListCancelSmoothFlow.Size; i++)
                flowResult0.Add(true);
            // keep going until all being iterated on satisfy the conditions for flow cancellation
            while (!done)
                {
                done = true;
                bool wasFlowUpdated = false;
                CancelSmoothFlow(adjPolyEdgeArrListCancelSmoothFlow, flowResult0, prevFailedAdjEdges, adjDxnVertices, out wasFlowUpdated);
                if (wasFlowUpdated)
                    done = false;
                }
            // Applies the valence-4 results to both half-edges, then disposes and resets the list.
            foreach (IwTArray<IwPolyEdge> edgeArray in adjPolyEdgeArrListCancelSmoothFlow)
                {
                foreach (IwPolyEdge edge in edgeArray)
                    {
                    edge.Attr().IsSmooth = false;
                    if (edge.Radial != null)
                        edge.Radial.Attr().IsSmooth = false;
                    }
                ((IwAObject)edgeArray).Dispose();
                }
            adjPolyEdgeArrListCancelSmoothFlow.ReSet();

            // break traced boundaries where the edge lengths cross the transition ratio
            if (maxTransitionEdgeRatio > 0.0)
                {
                done = false;
                IwTArray<IwPolyEdge> lastPassEdges = new IwTArray<IwPolyEdge>();
                IwTArray<double> lastPassEdgeDeltas = new IwTArray<double>();
                IwTArray<IwPolyEdge> lastPassCollisionEdges = new IwTArray<IwPolyEdge>();
                IwTArray<int> indicesOfInvertsion = new IwTArray<int>();
                while (!done)
                    {
                    done = true;
                    // Each round rescans all mesh edges with a fresh traversed set, so a boundary
                    // changed in the previous round is traced again.
                    OrigMesh.GetPolyEdges(meshEdges);

                    HashSet<IwPolyEdge> alreadyTraversedEdges = new HashSet<IwPolyEdge>();
                    foreach (IwPolyEdge polyEdge in meshEdges)
                        {
                        if (!polyEdge.StartVertex.Attr().skipValenceTrace)
                            if (!alreadyTraversedEdges.Contains(polyEdge))
                                if (((IwListNode)polyEdge).IsMarked())
                                    {
                                    TraceBoundaryEdge(polyEdge, lastPassEdges, true);
                                    // Starts above any real length so the first traced edge
                                    // becomes the shortest.
                                    double smallestDelta = 1.7976931348623158e+307;
                                    double largestDelta = 0.0;
                                    lastPassEdgeDeltas.ReSet();
                                    foreach (var bounding_edge in lastPassEdges)
                                        {
                                        double this_delta = bounding_edge.Length();
                                        lastPassEdgeDeltas.Add(this_delta);
                                        if (this_delta < smallestDelta)
                                            smallestDelta = this_delta;
                                        if (this_delta > largestDelta)
                                            largestDelta = this_delta;
                                        alreadyTraversedEdges.Add(bounding_edge);
                                        }

                                    // Skips boundaries with no short edge; for example with ratio
                                    // 0.5 and lengths 2, 2, 3 the threshold is 1.5 and the
                                    // smallest, 2, exceeds it.
                                    if (smallestDelta > maxTransitionEdgeRatio * largestDelta)
                                        continue;

                                    indicesOfInvertsion.ReSet();
                                    // An index is recorded where consecutive lengths move from
                                    // below the threshold to above it or back; a length equal to
                                    // the threshold counts as neither, so no crossing is recorded
                                    // at that step.
                                    double smallestDeltaChecker = lastPassEdgeDeltas[0];
                                    for (int i = 1; i < lastPassEdgeDeltas.Size; ++i)
                                        {
                                        double curr_delta = lastPassEdgeDeltas[i];
                                        // With ratio 0.5 and lengths 1, 1, 3, 3 the threshold is
                                        // 1.5, so only index 2 is recorded, where 1 is followed by
                                        // 3.
                                        if (smallestDeltaChecker < (maxTransitionEdgeRatio * largestDelta) && curr_delta > (maxTransitionEdgeRatio * largestDelta))
                                            {
                                            indicesOfInvertsion.Add(i);
                                            }
                                        if (smallestDeltaChecker > (maxTransitionEdgeRatio * largestDelta) && curr_delta < (maxTransitionEdgeRatio * largestDelta))
                                            {
                                            indicesOfInvertsion.Add(i);
                                            }
                                        smallestDeltaChecker = curr_delta;
                                        }
                                    if (indicesOfInvertsion.Size > 0)
                                        {
                                        lastPassCollisionEdges.ReSet();
                                        for (int i = 0; i < indicesOfInvertsion.Size; ++i)
                                            {
                                            // The edge to cut is the radial of the clockwise
                                            // neighbour of the edge at the crossing; a missing
                                            // radial means no cut there.
                                            IwPolyEdge thisColEdge = lastPassEdges[indicesOfInvertsion[i]].CWPolyEdge.Radial;
                                            if (thisColEdge != null)
                                                lastPassCollisionEdges.Add(thisColEdge);
                                            }
                                        if (lastPassCollisionEdges.Size > 0)
                                            {
                                            // Any cut forces another full round; the pass ends
                                            // after a round that finds no crossing with a usable
                                            // edge.
                                            done = false;
                                            UnsmoothEdgeGroups(lastPassCollisionEdges, prevFailedAdjEdges, adjDxnVertices);
                                            }
                                        }
                                    }
                        }
                    }
                }

            IwTArray<IwPolyEdge> last_check_edges = new IwTArray<IwPolyEdge>();
            done = false;
            // The pole check runs at most five rounds; a sixth iteration breaks out even if edges
            // were still found.
            int cancelStack = 0;
            while (!done)
                {
                cancelStack++;
                if (cancelStack > 5)
                    break;
                done = true;
                OrigMesh.GetPolyEdges(meshEdges);

                last_check_edges.ReSet();

                foreach (var origEdge in meshEdges)
                    {
                    if (prevFailedAdjEdges.Contains(origEdge))
                        {
                        // Only recorded edges from unskipped vertices with start-vertex valence 4
                        // are examined.
                        if (!origEdge.StartVertex.Attr().skipValenceTrace)
                            if (origEdge.GetStartVertexValence() == 4)
                                {
                                // origSelfAvgEdge is the clockwise neighbour, radCCWM4 the
                                // radial's counter-clockwise neighbour, and secondPoleEdge is
                                // reached by radial, clockwise, radial from origSelfAvgEdge.
                                IwPolyEdge origSelfAvgEdge = origEdge.CWPolyEdge;

                                if (origEdge.Radial != null)
                                    {
                                    IwPolyEdge radCCWM4 = origEdge.Radial.CCWPolyEdge;
                                    if (origSelfAvgEdge.Radial != null)
                                        {
                                        IwPolyEdge secondPoleEdge = origSelfAvgEdge.Radial.CWPolyEdge.Radial;
                                        if (prevFailedAdjEdges.Contains(origSelfAvgEdge))
                                            {
                                            if (prevFailedAdjEdges.Contains(radCCWM4))
                                                {
                                                // When both neighbours are recorded but
                                                // secondPoleEdge is not, and the vertex has all four
                                                // edges, secondPoleEdge is collected if the angle
                                                // between the two neighbours exceeds
                                                // MaxQuadExtensionAngleDeg.
                                                if (!prevFailedAdjEdges.Contains(secondPoleEdge))
                                                    {
                                                    if (IsValence4VertexWithAllEdgesPresent(origEdge))
                                                        {
                                                        if (origSelfAvgEdge.AngleBetweenInDegrees(radCCWM4) > MaxQuadExtensionAngleDeg)
                                                            {
                                                            last_check_edges.Add(secondPoleEdge);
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

                // Collected edges are cut together and the scan repeats, so later edges can depend
                // on cuts made in an earlier round.
                if (last_check_edges.Size > 0)
                    {
                    done = false;
                    UnsmoothEdgeGroups(last_check_edges, prevFailedAdjEdges, adjDxnVertices);
                    // After each group of edges is made non-smooth, the check runs again.
                    continue;
                    }
                }
            }
        }
    }
