/*
 * Edits the topology of a polygon boundary representation: gluing edges and vertices, collapsing
 * one vertex onto another, checking manifoldness, sweeping a face along a vector, and building
 * faces and edges. GlueEdges splices the radial rings of two edges and then merges their two
 * vertex pairs through GlueVerticesKeepOldest. That method orders each pair by UniqueId and calls
 * GlueVertices, which moves edges with GlueVertexTopology and, in 2D breps, may split loops that
 * now touch at the glued vertex. LinearSweepFace builds side quads with CreatePoly and stitches
 * them together with GlueEdges. Most methods borrow scratch arrays from Bin pools and return them
 * in finally blocks, and GlueEdges reuses the m_threadPolyEdges field as shared scratch space.
 */
using Teltazo.SolidsSharp.Core;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Teltazo.SolidsSharp.Polygon
{
    public partial class IwPolyBrep : IwListOwner, ISerializable, IIdentifiableContainer, IDisposable
    {
        /// <summary>
        /// Joins two edges into one radial ring and merges their vertices. With SameOrientation,
        /// each edge's own vertex is paired with the other's, and so are the start vertices of
        /// their CCW neighbours. With any other orientation the pairs cross. The optional arrays
        /// are reset. They then receive the edges reported by each vertex glue and the other edge's
        /// vertices that differ from pEdge's. Nothing is changed if either edge is disposed or the
        /// two edges are already in the same radial ring.
        /// </summary>
        public void GlueEdges(IwPolyEdge pEdge, IwPolyEdge pOtherEdge, IwOrientationType eOrient,
            IwTArray<IwPolyEdge> rpOptEdgesBetweenGluedVertices = null, IwTArray<IwPolyVertex> rpOptDeletedVertices = null)
        {
            bool bWantGluedEdges = rpOptEdgesBetweenGluedVertices != null;
            bool bWantDeletedVertices = rpOptDeletedVertices != null;

            // This returns before the optional output arrays are reset, so they keep whatever the
            // caller left in them.
            if (pEdge.IsDisposed || pOtherEdge.IsDisposed)
            {
                return;
            }
            if (bWantGluedEdges)
            {
                rpOptEdgesBetweenGluedVertices.ReSet();
            }
            if (bWantDeletedVertices)
            {
                rpOptDeletedVertices.ReSet();
            }
            // The duplicate checks run only when IsLamina() is false for pOtherEdge. A direct
            // Radial link in either direction means the edges are already neighbours in one ring.
            if (!pOtherEdge.IsLamina())
            {
                if ((pOtherEdge.Radial == pEdge) || (pEdge.Radial == pOtherEdge))
                {
                    return;
                }
                IwTArray<IwPolyEdge> pEdgeRadials = new IwTArray<IwPolyEdge>();
                IwTArray<IwPolyEdge> pOtherEdgeRadials = new IwTArray<IwPolyEdge>();
                // The whole rings are collected. Finding pOtherEdge in pEdge's ring means the two
                // edges are already glued, so gluing again would corrupt the links.
                pEdge.GetAllRadials(pEdgeRadials);
                pOtherEdge.GetAllRadials(pOtherEdgeRadials);
                if (pEdgeRadials.DoesContainElement(pOtherEdge))
                {
                    return;
                }
                // Reaching this check means pOtherEdge's ring contains pEdge even though pEdge's
                // ring lacks pOtherEdge. The two rings disagree, so the code asserts and stops.
                if (pOtherEdgeRadials.DoesContainElement(pEdge))
                {
                    IwAssert.Fails();
                    return;
                }
            }
            RemoveAnyWireFromLamina(pEdge);
            RemoveAnyWireFromLamina(pOtherEdge);
            // Both edges end up carrying the union of their flags. For example, 0b01 on one edge
            // and 0b10 on the other leaves 0b11 on each.
            pEdge.SetAllFlags((pEdge.GetAllFlags() | pOtherEdge.GetAllFlags()));
            pOtherEdge.SetAllFlags(pEdge.GetAllFlags());
            if (pEdge.Radial == null && pOtherEdge.Radial == null)
            {
                GlueSimple(pEdge, pOtherEdge);
            }
            else
            {
                // The two circular rings are spliced into one by relinking their end elements, in
                // the order GetAllRadials returns them. For rings A=[a0,a1] and B=[b0,b1], if a1
                // starts where b0 ends, the links become a1→b0 and b1→a0, giving the cycle
                // a0,a1,b0,b1. Otherwise a1 links to b1 and b0 links to a0.
                IwTArray<IwPolyEdge> edgeRadials = new IwTArray<IwPolyEdge>();
                IwTArray<IwPolyEdge> otherEdgeRadials = new IwTArray<IwPolyEdge>();
                pEdge.GetAllRadials(edgeRadials);
                pOtherEdge.GetAllRadials(otherEdgeRadials);
                int lastEdgeRadialIdx = edgeRadials.Size - 1;
                int lastOtherRadialIdx = otherEdgeRadials.Size - 1;
                IwVector3d direction = pEdge.CCWVector;
                double dot = direction.Dot(pOtherEdge.CCWVector);
                if (edgeRadials[lastEdgeRadialIdx].StartVertex == otherEdgeRadials[0].EndVertex)
                {
                    edgeRadials[lastEdgeRadialIdx].m_pNextRadialE = otherEdgeRadials[0];
                    otherEdgeRadials[0].m_pLastRadialE = edgeRadials[lastEdgeRadialIdx];
                    otherEdgeRadials[lastOtherRadialIdx].m_pNextRadialE = edgeRadials[0];
                    edgeRadials[0].m_pLastRadialE = otherEdgeRadials[lastOtherRadialIdx];
                }
                else
                {
                    edgeRadials[lastEdgeRadialIdx].m_pNextRadialE = otherEdgeRadials[lastOtherRadialIdx];
                    otherEdgeRadials[lastOtherRadialIdx].m_pLastRadialE = edgeRadials[lastEdgeRadialIdx];
                    otherEdgeRadials[0].m_pNextRadialE = edgeRadials[0];
                    edgeRadials[0].m_pLastRadialE = otherEdgeRadials[0];
                }
            }
            // The scratch array is created once and reused across calls. Because it is non-null
            // when passed on, GlueVertices does not borrow its own pooled array. The finally block
            // resets it so the next call starts empty.
            if (m_threadPolyEdges == null)
            {
                m_threadPolyEdges = new IwTArray<IwPolyEdge>();
            }
            IwTArray<IwPolyEdge> pStartingEdges = m_threadPolyEdges;

            try
            {
                if (eOrient == IwOrientationType.SameOrientation)
                {
                    // The non-short-circuit & evaluates both operands, but the result matches &&.
                    // A vertex is recorded only when the caller asked for the list and the two
                    // vertices differ.
                    if (pEdge.m_pVertex != pOtherEdge.m_pVertex & bWantDeletedVertices)
                    {
                        rpOptDeletedVertices.Add(pOtherEdge.m_pVertex);
                    }
                    if (pEdge.CCWPolyEdge.StartVertex != pOtherEdge.CCWPolyEdge.StartVertex & bWantDeletedVertices)
                    {
                        rpOptDeletedVertices.Add(pOtherEdge.CCWPolyEdge.StartVertex);
                    }
                    // Disposal is checked again before each vertex glue, because an earlier glue
                    // can remove edges. For example, GlueVertexTopology recycles edges whose start
                    // and end vertices coincide. The message comes from a resource id.
                    if (pEdge.IsDisposed || pOtherEdge.IsDisposed)
                    {
                        IwAssert.Message(Utl.StrLoad(12251));
                        return;
                    }
                    // No face array is passed, so any faces split off in a 2D brep are not
                    // reported back to the caller.
                    GlueVerticesKeepOldest(pEdge.m_pVertex, pOtherEdge.m_pVertex, pStartingEdges, null);
                    if (bWantGluedEdges)
                    {
                        // The edges from the first glue are copied out here, because the next
                        // GlueVerticesKeepOldest call resets pStartingEdges.
                        rpOptEdgesBetweenGluedVertices.Append(pStartingEdges);
                    }
                    if (pEdge.IsDisposed || pOtherEdge.IsDisposed)
                    {
                        IwAssert.Message(Utl.StrLoad(12251));
                        return;
                    }
                    GlueVerticesKeepOldest(pEdge.CCWPolyEdge.StartVertex, pOtherEdge.CCWPolyEdge.StartVertex,
                        pStartingEdges, null);
                    if (bWantGluedEdges)
                    {
                        rpOptEdgesBetweenGluedVertices.Append(pStartingEdges);
                    }
                }
                else
                {
                    // In opposite orientation the pairs cross. pEdge's own vertex is paired with
                    // the start vertex of pOtherEdge's CCW neighbour, and the start vertex of
                    // pEdge's CCW neighbour is paired with pOtherEdge's own vertex.
                    if (pEdge.m_pVertex != pOtherEdge.CCWPolyEdge.StartVertex & bWantDeletedVertices)
                    {
                        rpOptDeletedVertices.Add(pOtherEdge.CCWPolyEdge.StartVertex);
                    }
                    if (pEdge.CCWPolyEdge.StartVertex != pOtherEdge.m_pVertex & bWantDeletedVertices)
                    {
                        rpOptDeletedVertices.Add(pOtherEdge.m_pVertex);
                    }
                    if (pEdge.IsDisposed || pOtherEdge.IsDisposed)
                    {
                        IwAssert.Message(Utl.StrLoad(12251));
                        return;
                    }
                    // If either edge is a wire, an assertion message with empty text is raised,
                    // but the glue still goes ahead.
                    if (pEdge.IsWire() || pOtherEdge.IsWire())
                    {
                        IwAssert.Message(string.Empty);
                    }
                    GlueVerticesKeepOldest(pEdge.m_pVertex, pOtherEdge.CCWPolyEdge.StartVertex, pStartingEdges, null);
                    if (bWantGluedEdges)
                    {
                        rpOptEdgesBetweenGluedVertices.Append(pStartingEdges);
                    }
                    if (pEdge.IsDisposed || pOtherEdge.IsDisposed)
                    {
                        IwAssert.Message(Utl.StrLoad(12251));
                        return;
                    }
                    if (pEdge.IsWire() || pOtherEdge.IsWire())
                    {
                        IwAssert.Message(string.Empty);
                    }
                    GlueVerticesKeepOldest(pEdge.CCWPolyEdge.StartVertex, pOtherEdge.m_pVertex, pStartingEdges, null);
                    if (bWantGluedEdges)
                    {
                        rpOptEdgesBetweenGluedVertices.Append(pStartingEdges);
                    }
                }
            }
            finally
            {
                // This runs on the early returns as well, so the shared scratch array never
                // carries edges into a later call.
                pStartingEdges.ReSet();
            }
            // Shells are merged only when both edges have a face and the faces lie in two
            // different non-null shells. Gluing across shells would otherwise leave one connected
            // surface split over two shells.
            IwPolyFace edgeFace = pEdge.PolyFace;
            IwPolyFace otherEdgeFace = pOtherEdge.PolyFace;
            if ((edgeFace == null) || (otherEdgeFace == null))
            {
                return;
            }
            IwPolyShell edgeShell = edgeFace.PolyShell;
            IwPolyShell otherEdgeShell = otherEdgeFace.PolyShell;
            if (edgeShell != null && otherEdgeShell != null && (otherEdgeShell != edgeShell))
            {
                // The shell with the larger ListCount is passed first, and a tie keeps edgeShell
                // first. For example, edgeShell with 10 elements and otherEdgeShell with 4 gives
                // MergeShells(edgeShell, otherEdgeShell).
                if (otherEdgeShell.ListCount <= edgeShell.ListCount)
                {
                    MergeShells(edgeShell, otherEdgeShell);
                    return;
                }
                MergeShells(otherEdgeShell, edgeShell);
            }
        }

        /// <summary>
        /// Collapses the start vertex of vertexEdgeDelete onto the start vertex of
        /// vertexEdgeSurvive. This happens only when vertexEdgeDelete's CCW neighbour ends at the
        /// surviving vertex; otherwise the method does nothing. Both vertexEdgeDelete and its CCW
        /// neighbour are removed, their radial partners are relinked, and the surviving face is
        /// squeezed if it has become degenerate. Results are appended to deletedFaces and
        /// deletedEdges, which are never reset here.
        /// </summary>
        public void GlueVerticesOnFaceWithCleanup(IwPolyEdge vertexEdgeSurvive, IwPolyEdge vertexEdgeDelete,
            IwTArray<IwPolyFace> deletedFaces, IwTArray<IwPolyEdge> deletedEdges)
        {
            if (vertexEdgeDelete.CCWPolyEdge.EndVertex == vertexEdgeSurvive.StartVertex)
            {
                IwPolyEdge vertexEdgeDeletePrev = vertexEdgeDelete.CCWPolyEdge;

                // The radial partners are captured before the glue, because the two edges may be
                // recycled afterwards and their links would then no longer be usable.
                IwPolyEdge prevLami = vertexEdgeDeletePrev.Radial;
                IwPolyEdge nextLami = vertexEdgeDelete.Radial;

                IwTArray<IwPolyEdge> additionalDeletedEdges = new IwTArray<IwPolyEdge>(16);
                IwTArray<IwPolyFace> additionalDeletedFaces = new IwTArray<IwPolyFace>(16);

                IwPolyFace prevLoop = vertexEdgeSurvive.PolyFace;
                prevLoop.PolyBrep.GlueVertexTopology(vertexEdgeSurvive.StartVertex, vertexEdgeDelete.StartVertex,
                    additionalDeletedEdges, additionalDeletedFaces);


                // Edges that GlueVertexTopology has already removed and recycled are skipped, so
                // no edge is removed or recycled twice.
                if (!(additionalDeletedEdges.DoesContainElement(vertexEdgeDeletePrev)))
                {
                    vertexEdgeDeletePrev.ListOwner.Remove(vertexEdgeDeletePrev);
                    vertexEdgeDeletePrev.StartVertex.RemovePolyEdge(vertexEdgeDeletePrev);
                    deletedEdges.Add(vertexEdgeDeletePrev);

                    IwPolyEdge.Recycle(vertexEdgeDeletePrev);
                }

                if (!(additionalDeletedEdges.DoesContainElement(vertexEdgeDelete)))
                {
                    vertexEdgeDelete.ListOwner.Remove(vertexEdgeDelete);
                    vertexEdgeDelete.StartVertex.RemovePolyEdge(vertexEdgeDelete);
                    deletedEdges.Add(vertexEdgeDelete);

                    IwPolyEdge.Recycle(vertexEdgeDelete);
                }

                if (additionalDeletedEdges.Size > 0)
                {
                    deletedEdges.Append(additionalDeletedEdges);
                }
                if (additionalDeletedFaces.Size > 0)
                {
                    deletedFaces.Append(additionalDeletedFaces);
                }

                // repair lamina edge topology (previously stitched surface)
                // vertex glue destroyed the surface topology
                // simply repair, no further checks/asserts
                if (prevLami != null)
                {
                    // A partner left without the other becomes a ring of one that links to itself.
                    // When both partners remain, each becomes the other's only radial, forming a
                    // ring of two.
                    if (nextLami == null)
                    {
                        prevLami.m_pLastRadialE = prevLami;
                        prevLami.m_pNextRadialE = prevLami;
                    }
                    else
                    {
                        prevLami.m_pLastRadialE = nextLami;
                        prevLami.m_pNextRadialE = nextLami;
                    }
                }
                if (nextLami != null)
                {
                    if (prevLami == null)
                    {
                        nextLami.m_pLastRadialE = nextLami;
                        nextLami.m_pNextRadialE = nextLami;
                    }
                    else
                    {
                        nextLami.m_pLastRadialE = prevLami;
                        nextLami.m_pNextRadialE = prevLami;
                    }
                }


                // The squeeze is attempted only if the face was not already reported as deleted.
                // When it squeezes, the face and the two vertex edges are reported, while the ear
                // edges are not.
                if (!(deletedFaces.DoesContainElement(prevLoop)))
                {
                    bool faceSqueezed;
                    IwPolyEdge vertexEdge1;
                    IwPolyEdge vertexEdge2;
                    IwPolyEdge earEdge1;
                    IwPolyEdge earEdge2;

                    prevLoop.PolyBrep.SqueezeFaceIfDegenerate(prevLoop, prevLoop.Tolerance, out faceSqueezed,
                        out vertexEdge1, out vertexEdge2, out earEdge1, out earEdge2);

                    if (faceSqueezed)
                    {
                        deletedFaces.Add(prevLoop);
                        deletedEdges.Add(vertexEdge1);
                        deletedEdges.Add(vertexEdge2);
                    }
                }
            }
        }

        /// <summary>
        /// Moves every edge starting at pVertexToDelete onto pVertexToKeep, then deletes the now
        /// edgeless vertex. An edge whose start and end become the same vertex is removed together
        /// with all its radial partners, and their faces are checked for degeneracy. The output
        /// arrays are reset first and are owned by the caller. The three scratch arrays come from
        /// the pools and are returned in finally.
        /// </summary>
        public void GlueVertexTopology(IwPolyVertex pVertexToKeep, IwPolyVertex pVertexToDelete,
            IwTArray<IwPolyEdge> deletedEdges, IwTArray<IwPolyFace> deletedFaces)
        {
            deletedEdges.ReSet();
            deletedFaces.ReSet();

            IwTArray<IwPolyEdge> optDeletedEdgesBetweenVertices = IwPolyEdge.Bin.RecycleArray();
            IwTArray<IwPolyEdge> startingPolyEdges = IwPolyEdge.Bin.RecycleArray();
            IwTArray<IwPolyFace> rAdditionalDeletedFaces = IwPolyFace.Bin.RecycleArray();

            try
            {
                // The starting edges are snapshotted before the loop, because RemovePolyEdge
                // changes the vertex's own edge list during iteration.
                pVertexToDelete.GetStartingPolyEdges(startingPolyEdges);
                int size = startingPolyEdges.Size;
                for (int currentVertexIndex = 0; currentVertexIndex < size; currentVertexIndex++)
                {
                    IwPolyEdge existingPolyEdge = startingPolyEdges[currentVertexIndex];
                    if (existingPolyEdge != null)
                    {

                        pVertexToDelete.RemovePolyEdge(existingPolyEdge);// remove from old so we can change its start vertex
                        pVertexToKeep.AddPolyEdge(existingPolyEdge); // add to new, with new vertex

                        // special case - when gluing two wire vertices, we want to remove loopy edges
                        // if we didn't do this, IsWire() would always return false for all edges in the vertex neighborhood
                        if (existingPolyEdge.StartVertex == existingPolyEdge.EndVertex)
                        {
                            // After the move, an edge that ran between the two glued vertices
                            // starts and ends at the same vertex. That edge and its whole radial
                            // ring are deleted.
                            existingPolyEdge.GetAllRadials(optDeletedEdgesBetweenVertices);

                            deletedEdges.Append(optDeletedEdgesBetweenVertices);

                            foreach (IwPolyEdge deletedEdge in optDeletedEdgesBetweenVertices)
                            {
                                // The face is read before the edge is unlinked and recycled, since
                                // afterwards the edge can no longer be relied on for it.
                                IwPolyFace oldFace = deletedEdge.PolyFace;
                                deletedEdge.StartVertex.RemovePolyEdge(deletedEdge);
                                deletedEdge.ListOwner.Remove(deletedEdge);
                                IwPolyEdge.Recycle(deletedEdge);
                                if (oldFace != null)
                                {
                                    // AddUnique ensures that a face losing several edges is
                                    // squeezed only once.
                                    rAdditionalDeletedFaces.AddUnique(oldFace);
                                }
                            }
                        } // if edge is loopy
                    }
                }
                // This runs only after every edge has been moved off the vertex.
                DeleteStandalonePolyVertex(pVertexToDelete);

                foreach (IwPolyFace face in rAdditionalDeletedFaces)
                {
                    bool squeezed;
                    IwPolyEdge v1, v2, e1;
                    IwPolyEdge e2;

                    SqueezeFaceIfDegenerate(face, face.Tolerance, out squeezed, out v1, out v2, out e1, out e2);

                    // The ear edges e1 and e2 are not reported. Only the face and the two vertex
                    // edges go into the outputs.
                    if (squeezed)
                    {
                        deletedEdges.Add(v1);
                        deletedEdges.Add(v2);
                        deletedFaces.Add(face);
                    }
                }
            } // try
            finally
            {
                IwPolyEdge.Bin.RecycleArray(startingPolyEdges);
                IwPolyEdge.Bin.RecycleArray(optDeletedEdgesBetweenVertices);
                IwPolyFace.Bin.RecycleArray(rAdditionalDeletedFaces);
            } // finally
        }

        /// <summary>
        /// Keeps the vertex with the smaller UniqueId. For example, ids 7 and 3 keep the vertex
        /// with id 3 and delete the one with id 7, and equal ids keep pVertex1. A null vertex makes
        /// the call a no-op that also leaves the output arrays untouched.
        /// </summary>
        public void GlueVerticesKeepOldest(IwPolyVertex pVertex1, IwPolyVertex pVertex2,
            IwTArray<IwPolyEdge> rpOptEdgesBetweenVertices, IwTArray<IwPolyFace> rpOptNewFaces)
        {
            if (pVertex1 == null || pVertex2 == null)
            {
                return;
            }
            if (pVertex1.UniqueId > pVertex2.UniqueId)
            {
                GlueVertices(pVertex2, pVertex1, rpOptEdgesBetweenVertices, rpOptNewFaces);
            }
            else
            {
                GlueVertices(pVertex1, pVertex2, rpOptEdgesBetweenVertices, rpOptNewFaces);
            }
        }

        public void GlueVertices(IwPolyVertex pVertexToKeep, IwPolyVertex pVertexToDelete,
            IwTArray<IwPolyEdge> rpOptEdgesBetweenVertices, IwTArray<IwPolyFace> rpOptNewFaces)
        {
            // The merge notification and the flag union happen before the identity check, so they
            // take place even when both arguments are the same vertex.
            pVertexToDelete.Notify(IwNotifyOperation.MergeNotification, pVertexToKeep, pVertexToKeep);

            pVertexToKeep.SetAllFlags((pVertexToKeep.GetAllFlags() | pVertexToDelete.GetAllFlags()));
            pVertexToDelete.SetAllFlags(pVertexToKeep.GetAllFlags());

            if (rpOptNewFaces != null)
            {
                rpOptNewFaces.ReSet();
            }
            if (rpOptEdgesBetweenVertices != null)
            {
                rpOptEdgesBetweenVertices.ReSet();
            }

            if (pVertexToKeep == pVertexToDelete)
            {
                return;
            }
            IwTArray<IwPolyEdge> startingPolyEdges = IwPolyEdge.Bin.RecycleArray();
            IwTArray<IwPolyFace> deletedFaces = IwPolyFace.Bin.RecycleArray();

            bool managingDeleteBin = false;

            // A caller that passes null still needs an array for GlueVertexTopology to write into.
            // A pooled one is borrowed here and returned in finally only when it was borrowed.
            if (rpOptEdgesBetweenVertices == null)
            {
                managingDeleteBin = true;
                rpOptEdgesBetweenVertices = IwPolyEdge.Bin.RecycleArray();
            }

            try
            {
                GlueVertexTopology(pVertexToKeep, pVertexToDelete, rpOptEdgesBetweenVertices, deletedFaces);

                // After a 2D glue, a counterclockwise loop can pass through pVertexToKeep twice.
                // Such a loop is detected by having exactly two of its edges start at that vertex,
                // and is then split into two loops.
                if (Is2DPolyBrep) // 2D PolyBrep
                {
                    pVertexToKeep.GetStartingPolyEdges(startingPolyEdges);

                    Dictionary<IwPolyLoop, IwTArray<IwPolyEdge>> startingLoopDictionary =
                        new Dictionary<IwPolyLoop, IwTArray<IwPolyEdge>>();

                    foreach (var startingEdge in startingPolyEdges)
                    {
                        var startingLoop = startingEdge.PolyLoop;
                        IwOrientationType orient;
                        double size;

                        // Orientation is measured about +Z, and only counterclockwise loops are
                        // considered for splitting.
                        startingLoop.ComputeLoopOrientation(IwVector3d.UnitZ, out orient, out size);
                        if (orient != IwOrientationType.CounterClockwise)
                        {
                            continue;
                        }

                        if (!startingLoopDictionary.ContainsKey(startingLoop))
                        {
                            startingLoopDictionary.Add(startingLoop, new IwTArray<IwPolyEdge>());
                        }
                        startingLoopDictionary[startingLoop].Add(startingEdge);
                    }

                    foreach (var loopPair in startingLoopDictionary)
                    {
                        IwPolyLoop loop = loopPair.Key;

                        IwTArray<IwPolyEdge> edges = loopPair.Value;
                        if (edges.Size != 2)
                        {
                            continue;
                        }

                        // The split is attempted only if neither of the two edges ends back at
                        // pVertexToKeep.
                        if ((edges[0].EndVertex != pVertexToKeep) && (edges[1].EndVertex != pVertexToKeep))
                        {
                            // skip cases, where the two loops where connected at the glued vertex
                            if (edges[0].Radial != null && edges[1].Radial != null
                                                        && edges[0].Radial.PolyLoop == loop
                                                        && edges[1].Radial.PolyLoop == loop)
                            {
                                continue;
                            }
                            IwPolyEdge e0 = edges[0];
                            IwPolyEdge e1 = edges[1];
                            IwPolyFace face = loop.PolyFace;

                            // The direction runs from the end point of e0's CW neighbour back to
                            // that neighbour's start point. It is used to look for an edge at the
                            // vertex within that sector.
                            IwPolyEdge earWithScarEdge = e0.CWPolyEdge;
                            IwVector3d earDirection = earWithScarEdge.StartPoint - earWithScarEdge.EndPoint;

                            // The threshold 1e-24 on the squared length corresponds to a length of
                            // 1e-12. For example, a length of 1e-13 gives 1e-26, so the loop is
                            // skipped.
                            if (earDirection.LengthSquared() < 1.0e-24)
                            {
                                // glue vertices must have been very very close for assumptions above to hold true
                                continue;
                            }

                            IwPolyEdge scarEdgeFound = null;

                            // A hit equal to e0 is discarded, because that is the edge the search
                            // direction was derived from, not a separate edge.
                            if (face != null)
                            {
                                face.FindVertexSector(pVertexToKeep, earDirection,
                                    true, out scarEdgeFound);
                                if (scarEdgeFound == e0)
                                {
                                    scarEdgeFound = null;
                                }
                            }
                            if (scarEdgeFound == null)
                            {
                                // found no slash on _that_ side? Try _remainder_ of face, ccw from startVertex
                                earDirection = -e1.CWPolyEdge.CCWVector;

                                if (face != null)
                                {
                                    face.FindVertexSector(pVertexToKeep, earDirection,
                                        true, out scarEdgeFound);
                                    if (scarEdgeFound == e1)
                                    {
                                        scarEdgeFound = null;
                                    }
                                }
                            }
                            if (scarEdgeFound != null)
                            {
                                // if so: split!
                                IwPolyEdge e0_CWPE = e0.CWPolyEdge;
                                IwPolyEdge e1_CWPE = e1.CWPolyEdge;
                                e0.CWPolyEdge = e1_CWPE;
                                e1_CWPE.CCWPolyEdge = e0;
                                e1.CWPolyEdge = e0_CWPE;
                                e0_CWPE.CCWPolyEdge = e1;

                                IwPolyLoop splitLoop;
                                IwPolyFace splitFace;
                                face.SplitLoopAtCoincidence(e0, e1, out splitLoop, out splitFace);

                                if (rpOptNewFaces != null)
                                {
                                    rpOptNewFaces.Add(splitFace);
                                }

                                IwTArray<IwPolyLoop> tasAr = IwPolyLoop.Bin.RecycleArray();
                                try
                                {
                                    // The remaining loops of the face, minus the loop just split,
                                    // are handed to NestLoopsInOtherFace together with the new
                                    // face. The continue still passes through finally, so the
                                    // pooled loop array is returned.
                                    face.GetPolyLoops(tasAr);

                                    if (tasAr.Size == 1)
                                    {
                                        // no nesting needed or possible, do not try to search
                                        continue;
                                    }

                                    if (tasAr.Size == 0)
                                    {
                                        IwAssert.Fails();
                                    }
                                    tasAr.RemoveElement(loop);
                                    face.NestLoopsInOtherFace(tasAr, splitFace, null);
                                }
                                finally
                                {
                                    IwPolyLoop.Bin.RecycleArray(tasAr);
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                IwPolyEdge.Bin.RecycleArray(startingPolyEdges);

                if (managingDeleteBin)
                {
                    // wenn wir liste selbst erzeugt haben, nicht mehr benötigt freigeben
                    IwPolyEdge.Bin.RecycleArray(rpOptEdgesBetweenVertices);
                }
            }
        }

        /// <summary>
        /// Collects every face that has at least one edge for which IsManifold() is false, and
        /// returns true only when no such face exists. Each face is added at most once, through a
        /// hash array built over rUnSewnFaces. The result is read from rUnSewnFaces.Size after the
        /// scan.
        /// </summary>
        public bool IsManifoldSolid(IwTArray<IwPolyFace> rUnSewnFaces)
        {
            rUnSewnFaces.ReSet();

            IwTArray<IwPolyFace> polyFaces = new IwTArray<IwPolyFace>(512);
            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>(8);
            IwHashArray<IwPolyFace> tas = new IwHashArray<IwPolyFace>(rUnSewnFaces, 20);

            GetPolyFaces(polyFaces);

            for (int i = 0; i < polyFaces.Size; ++i)
            {
                IwPolyFace polyFace = polyFaces[i];
                polyFace.GetPolyEdges(polyEdges);

                for (int z = 0; z < polyEdges.Size; ++z)
                {
                    if (!polyEdges[z].IsManifold())
                    {
                        bool added = tas.AddUnique(polyFace);
                        // One non-manifold edge is enough to mark the face, so the rest of its
                        // edges are not checked.
                        break;
                    }
                }
            }

            if (rUnSewnFaces.Size > 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds one quad per boundary edge of pFaceToSweep, from the edge and its copy offset by
        /// crSweepVec, and glues each quad to that edge. Neighbouring quads are glued along their
        /// shared side edges, and the last quad is glued to the first. When bMakeEndCap is set, the
        /// offset edges are filled with a planar face. New faces are added to pPolyFaces when it is
        /// non-null.
        /// </summary>
        public void LinearSweepFace(IwPolyFace pFaceToSweep, IwVector3d crSweepVec, bool bMakeEndCap, IwTArray<IwPolyFace> pPolyFaces)
        {
            IwTArray<IwPolyEdge> startPolyEdges = IwPolyEdge.Bin.RecycleArray();

            IwTArray<IwPolyEdge> poEdges = IwPolyEdge.Bin.RecycleArray();

            IwTArray<IwPolyEdge> pClassEdges = IwPolyEdge.Bin.RecycleArray();

            IwTArray<IwVector3d> vertexArray = IwVector3d.Bin.RecycleArray();

            try
            {
                IwVector3d normal = new IwVector3d(0, 0, 0);
                pFaceToSweep.GetNormal(false, false, out normal);

                // The sweep must point against the face normal. With normal (0,0,1), a sweep of
                // (0,0,-2) gives a dot product of -2 and passes, while (0,0,2) asserts. Execution
                // continues either way.
                if (crSweepVec.Dot(normal) > -1e-12)
                {
                    IwAssert.Fails();
                }

                pFaceToSweep.GetPolyEdges(startPolyEdges);

                IwPolyShell polyShell = pFaceToSweep.PolyShell;

                IwPolyEdge pathStart = null;
                IwPolyEdge pathEnd = null;

                for (int i = 0; i < startPolyEdges.Size; ++i)
                {
                    IwPolyEdge face_edge = startPolyEdges[i];

                    IwVector3d lineEnd = face_edge.EndPoint;
                    IwVector3d lineStart = face_edge.StartPoint;

                    IwVector3d sweptEnd = lineEnd + crSweepVec;
                    IwVector3d sweptStart = lineStart + crSweepVec;

                    // The vertex order is end, start, swept start, swept end. The quad's first
                    // edge therefore runs opposite to face_edge, which is why it is glued with
                    // OppositeOrientation.
                    vertexArray.ReSet();
                    vertexArray.Add(lineEnd);
                    vertexArray.Add(lineStart);
                    vertexArray.Add(sweptStart);
                    vertexArray.Add(sweptEnd);

                    IwPolyFace poFace = null;
                    CreatePoly(polyShell, vertexArray, null, out poFace);

                    if (pPolyFaces != null)
                    {
                        pPolyFaces.Add(poFace);
                    }

                    poFace.GetPolyEdges(pClassEdges);

                    // The indices follow the vertex order. Edge 0 runs lineEnd→lineStart, edge 1
                    // runs lineStart→sweptStart, edge 2 runs sweptStart→sweptEnd, and edge 3 runs
                    // sweptEnd→lineEnd.
                    IwPolyEdge pPolyEdgesSS0 = pClassEdges[0];
                    IwPolyEdge pPolyEdgesEE1 = pClassEdges[1];
                    IwPolyEdge pPolyEdgesSS1 = pClassEdges[3];
                    IwPolyEdge pPolyEdgesEE0 = pClassEdges[2];

                    // The offset edges are collected to form the boundary of the end cap.
                    poEdges.Add(pPolyEdgesEE0);

                    GlueEdges(face_edge, pPolyEdgesSS0, IwOrientationType.OppositeOrientation, null, null);

                    if (pathStart == null)
                    {
                        pathStart = pPolyEdgesEE1;
                        pathEnd = pPolyEdgesSS1;
                    }
                    else
                    {
                        // The rising side edge of this quad is glued to the falling side edge of
                        // the previous quad. For consecutive face edges, both run between
                        // lineStart and lineStart+crSweepVec of the current edge.
                        GlueEdges(pPolyEdgesEE1, pathEnd, IwOrientationType.OppositeOrientation, null, null);
                        pathEnd = pPolyEdgesSS1;
                    }

                    if (i == (startPolyEdges.Size - 1))
                    {
                        // On the last edge, the open side of the last quad is glued to the first
                        // quad's rising edge, which closes the tube.
                        GlueEdges(pathEnd, pathStart, IwOrientationType.OppositeOrientation, null, null);
                    }
                }

                if (bMakeEndCap)
                {
                    IwPolyFace polyFace;
                    FillPlanarHole(polyShell, poEdges, out polyFace);
                    if (pPolyFaces != null)
                    {
                        pPolyFaces.Add(polyFace);
                    }
                }
            }
            finally
            {
                IwPolyEdge.Bin.RecycleArray(startPolyEdges);
                IwPolyEdge.Bin.RecycleArray(poEdges);
                IwPolyEdge.Bin.RecycleArray(pClassEdges);
                IwVector3d.Bin.RecycleArray(vertexArray);
            }
        }

        /// <summary>
        /// Reorders wireEdges in place into a chain. Each next edge is one that starts at the start
        /// vertex of the previous edge's Radial. The array needs at least one element, and every
        /// chosen edge needs a Radial. Entries are nulled as they are taken, and the scan gives up
        /// with an assertion after Size*5 passes.
        /// </summary>
        public void OrientWireEdgesLoop(IwTArray<IwPolyEdge> wireEdges)
        {
            IwTArray<IwPolyEdge> correctOrderedEdges = new IwTArray<IwPolyEdge>();

            correctOrderedEdges.Add(wireEdges[0]);
            wireEdges[0] = null;

            int tries = 0;

            while (correctOrderedEdges.Size < wireEdges.Size)
            {
                tries++;
                if (tries > wireEdges.Size * 5)
                {
                    IwAssert.Fails();
                    break;
                }
                IwPolyVertex nextStart = correctOrderedEdges.LastElement.Radial.StartVertex;

                for (int i = 0; i < wireEdges.Size; i++)
                {
                    IwPolyEdge e = wireEdges[i];
                    if (e != null)
                    {
                        if (e.StartVertex == nextStart)
                        {
                            correctOrderedEdges.Add(e);
                            wireEdges[i] = null;
                            break;
                        }
                    }
                }
            }
            // The array is replaced by the chained edges only, so any edge never matched is
            // dropped from it.
            wireEdges.ReSet();
            wireEdges.Append(correctOrderedEdges);
        }

        /// <summary>
        /// Builds a face bounded by wire edges that run along the given lamina edges. An existing
        /// wire Radial is reused; where there is no Radial, CreateWireEdgeOnLamina makes a new wire
        /// edge. A lamina edge whose Radial is not a wire asserts and contributes nothing. The wire
        /// edges are chained before the face is built.
        /// </summary>
        public void MakePolyFaceFromLaminaAndWireEdges(IwPolyShell shell, IwTArray<IwPolyEdge> laminaEdges,
            out IwPolyFace newFace)
        {
            newFace = null;
            IwTArray<IwPolyEdge> wireEdges = new IwTArray<IwPolyEdge>();

            foreach (var e in laminaEdges)
            {
                if (e.Radial != null)
                {
                    if (e.Radial.IsWire())
                    {
                        wireEdges.Add(e.Radial);
                    }
                    else
                    {
                        IwAssert.Fails();
                    }
                }
                else
                {
                    IwPolyEdge newWireEdge;

                    CreateWireEdgeOnLamina(e, out newWireEdge);
                    if (newWireEdge == null)
                    {
                        IwAssert.Fails();
                        continue;
                    }
                    wireEdges.Add(newWireEdge);
                }
            }
            OrientWireEdgesLoop(wireEdges);
            MakePolyFaceFromWireEdges(wireEdges, null, shell, out newFace);
        }

        /// <summary>
        /// Moves the wire edges, in array order, into a single loop of a new face. If the first
        /// edge's Radial has a face and every other Radial lies in that same face, no face is made
        /// and newFace is null. Every edge needs a non-null Radial, and the array must already be
        /// ordered into a chain.
        /// </summary>
        public void MakePolyFaceFromWireEdges(IwTArray<IwPolyEdge> wireEdges, IwPolyRegion region,
            IwPolyShell shell, out IwPolyFace newFace)
        {
            IwPolyFace previousFace = wireEdges[0].Radial.PolyFace;

            if (previousFace != null)
            {
                bool differentFaces = false;
                foreach (var e in wireEdges)
                {
                    if (e.Radial.PolyFace != previousFace)
                    {
                        differentFaces = true;
                        break;
                    }
                }
                if (!differentFaces)
                {
                    newFace = null;
                    return;
                }
            }

            Notify(IwNotifyOperation.PreEditNotification, null, null);
            MakeEmptyPolyFace(Tolerance, region, shell, out newFace);

            IwPolyLoop loop = new IwPolyLoop(newFace);
            foreach (var e in wireEdges)
            {
                // Each edge is removed from its current owner before being appended to the loop,
                // so it belongs to only one list at a time.
                e.ListOwner.Remove(e);
                loop.PostInsert(e);
            }

            IwVector3d normale = newFace.GetNormal(true);

            // The construction notification for the face is sent inside the pre-edit and post-edit
            // notifications for the brep.
            newFace.Notify(IwNotifyOperation.ConstructionNotification, null, null);
            Notify(IwNotifyOperation.PostEditNotification, null, null);
        }

        public void MakeEmptyPolyFace(double dTolerance, IwPolyRegion pPolyRegion,
            IwPolyShell pPolyShell, out IwPolyFace rpNewPolyFace)
        {
            rpNewPolyFace = new IwPolyFace(dTolerance, this, pPolyRegion, pPolyShell);
        }

        /// <summary>
        /// Adds an edge between two vertices of pFace, handled by one of three cases. If both
        /// vertices are single-vertex loops, their stub edges are joined. If only one is,
        /// MakeEdgeToSingleVertexLoop is used. Otherwise the vertex sectors facing each other are
        /// found and MakeManifoldEdge connects them. When no sector is found, the method asserts
        /// and returns with all outputs null.
        /// </summary>
        public void MakeEdgeInFace(IwPolyFace pFace, IwPolyVertex pStartVertex, IwPolyVertex pEndVertex,
            double dEdgeTolerance, out IwPolyEdge rpNewEdge, out IwPolyLoop rpNewLoop, out IwPolyFace rpNewFace,
            bool faceMayNotBePlanar = false, bool skipLoopCollection = false)
        {
            Notify(IwNotifyOperation.PreEditNotification, null, null);
            rpNewEdge = null;
            rpNewLoop = null;
            rpNewFace = null;

            bool startContainingSingleVertexLoop = pStartVertex.IsSingleVertexLoop();
            bool endContainingSingleVertexLoop = pEndVertex.IsSingleVertexLoop();

            if (startContainingSingleVertexLoop)
            {
                if (endContainingSingleVertexLoop)
                {
                    // The two stub edges become each other's only radial. The end stub is then
                    // moved into the start stub's loop after it, and the emptied end loop is
                    // disposed. The start stub is returned as the new edge.
                    var pendingNewEdge = pStartVertex.FirstPolyEdge;
                    IwPolyEdge pendingStub = pEndVertex.FirstPolyEdge;

                    IwPolyLoop startStubLoop = pendingNewEdge.PolyLoop;
                    IwPolyLoop endStubLoop = pendingStub.PolyLoop;

                    pendingNewEdge.m_pNextRadialE = pendingStub;
                    pendingNewEdge.m_pLastRadialE = pendingStub;
                    pendingStub.m_pNextRadialE = pendingNewEdge;
                    pendingStub.m_pLastRadialE = pendingNewEdge;

                    endStubLoop.Remove(pendingStub);

                    startStubLoop.InsertAfter(pendingStub, pendingNewEdge);

                    endStubLoop.Dispose();

                    rpNewEdge = pendingNewEdge;
                    return;
                }
                // The vertex that is not a single-vertex loop is passed first, so the two calls
                // below differ only in the order of their arguments.
                pFace.MakeEdgeToSingleVertexLoop(pEndVertex, pStartVertex, faceMayNotBePlanar, rpNewEdge: out rpNewEdge);
                return;
            }
            if (endContainingSingleVertexLoop)
            {
                pFace.MakeEdgeToSingleVertexLoop(pStartVertex, pEndVertex, faceMayNotBePlanar, out rpNewEdge);
                return;
            }

            IwPolyEdge startVertexSector = null;
            IwPolyEdge endVertexSector = null;

            // Each endpoint's sector is searched toward the other endpoint. The search is repeated
            // with the flag set to false only when the first search finds nothing.
            IwVector3d faceVector = pEndVertex.Point - pStartVertex.Point;

            pFace.FindVertexSector(pStartVertex, faceVector,
                true, out startVertexSector);
            if (startVertexSector == null)
            {
                pFace.FindVertexSector(pStartVertex, faceVector,
                    false, out startVertexSector);
            }

            pFace.FindVertexSector(pEndVertex, -faceVector,
                true, out endVertexSector);
            if (endVertexSector == null)
            {
                pFace.FindVertexSector(pEndVertex, -faceVector,
                    false, out endVertexSector);
            }
            if (startVertexSector == null || endVertexSector == null)
            {
                IwAssert.Fails();
                return;
            }

            pFace.MakeManifoldEdge(startVertexSector, endVertexSector, faceMayNotBePlanar,
                out rpNewEdge, out rpNewLoop, out rpNewFace, skipLoopCollection);
            Notify(IwNotifyOperation.PostEditNotification, null, null);
        }
    }
}
