namespace Teltazo.SolidsSharp.Polygon
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using Teltazo.SolidsSharp.Core;

    /// <summary>
    ///     Represents topological class that contains <see cref="IwPolyVertex" />,
    ///     <see cref="IwPolyEdge" />, and <see cref="IwPolyFace" /> instances that
    ///     describe the boundary (B-Rep) of a closed solid.
    /// </summary>
    public partial class IwPolyBrep : IwListOwner
    {
        /// <summary>
        /// Combines the two coincident vertices.
        /// </summary>
        /// <param name="pSurvivingVertex">The p surviving vertex.</param>
        /// <param name="pVertexToDelete">The p vertex to delete.</param>
        /// <param name="optimizeGeometry">if set to <c>true</c> [optimize geometry].</param>
        /// <param name="isSubDMesh">if set to <c>true</c> [is sub d mesh].</param>
        /// <param name="rDeletedEdges">The r deleted edges.</param>
        /// <param name="rFacesUpdated">The r faces updated.</param>
        public void CombineCoincidentVertices(
            IwPolyVertex pSurvivingVertex,
            IwPolyVertex pVertexToDelete,
            bool optimizeGeometry,
            bool isSubDMesh,
            IwTArray<IwPolyEdge> rDeletedEdges,
            IwTArray<IwPolyFace> rFacesUpdated)
        {
            rFacesUpdated.ReSet();
            rDeletedEdges.ReSet();

            var edgesSurvivingVertex = new IwTArray<IwPolyEdge>();
            var edgesDeletedVertex = new IwTArray<IwPolyEdge>();
            pSurvivingVertex.GetPolyEdges(edgesSurvivingVertex);
            pVertexToDelete.GetPolyEdges(edgesDeletedVertex);

            // Firstly, go and find all edges common between the two vertices
            var commonEdges = new IwTArray<IwPolyEdge>(32);
            IwPolyEdge pOldMainEdge = null;
            for (var i = 0; i < edgesSurvivingVertex.Size; ++i)
            {
                var edgeE = edgesSurvivingVertex[i];
                IwPolyVertex pOtherVert = null;
                if (pSurvivingVertex == edgeE.StartVertex)
                {
                    pOtherVert = edgeE.EndVertex;
                }
                else if (pSurvivingVertex == edgeE.EndVertex)
                {
                    pOtherVert = edgeE.StartVertex;
                }

                int iFound;
                if (pOtherVert != null && pOtherVert == pVertexToDelete)
                {
                    // Each further edge joining the same two vertices is glued onto the first
                    // radial set. The orientation is chosen by whether it starts at the same
                    // vertex as commonEdges[0]. Edges already found among the radials are skipped
                    // so nothing is glued twice.
                    if (!commonEdges.FindElement(edgeE, out iFound) && commonEdges.Size > 0)
                    {
                        if (edgeE.StartVertex == commonEdges[0].StartVertex)
                        {
                            GlueEdges(edgeE, commonEdges[0], IwOrientationType.SameOrientation, null, null);
                        }
                        else
                        {
                            GlueEdges(edgeE, commonEdges[0], IwOrientationType.OppositeOrientation, null, null);
                        }
                    }

                    pOldMainEdge = edgeE;
                    // The radial set is refreshed after each glue so later edges find the ones
                    // already merged.
                    pOldMainEdge.GetAllRadials(commonEdges);
                }
            }

            // We pick the first edge in the list and glue them all together
            if (pOldMainEdge != null)
            {
                // Every radial of the shared edge disappears when it is squeezed, so their faces
                // are reported as updated. Wire radials have no face and are left out of
                // rFacesUpdated.
                pOldMainEdge.GetAllRadials(rDeletedEdges);
                for (var j = 0; j < rDeletedEdges.Size; ++j)
                {
                    var radialEdge = rDeletedEdges[j];
                    if (radialEdge.PolyFace != null)
                    {
                        rFacesUpdated.Add(radialEdge.PolyFace);
                    }
                }
            }
            else
            {
                // pOldMainEdge is NULL; No common input edges found; there is no existing
                // valid edge to glue candidates
                var facesSurv = new IwTArray<IwPolyFace>();

                // get the all the faces incident on edges common to the two vertices as
                // only those faces can accommodate a new edge between these vertices
                for (var i = 0; i < edgesSurvivingVertex.Size; ++i)
                {
                    var survivingFace = edgesSurvivingVertex[i].PolyFace;
                    for (var j = 0; j < edgesDeletedVertex.Size; ++j)
                    {
                        if (edgesDeletedVertex[j].PolyFace == survivingFace)
                        {
                            facesSurv.AddUnique(survivingFace);
                        }
                    }
                }

                // Try to make an edge between the vertices in one of the common faces.
                for (var j = 0; j < facesSurv.Size; ++j)
                {
                    var commonFace = facesSurv[j];
                    var transl = pVertexToDelete.Point - pSurvivingVertex.Point;
                    var dLen = transl.Length();

                    // A zero-length offset has no direction to normalize, so it is replaced by a
                    // 1e-12 step along +x before the rescale below.
                    if (dLen == 0.0)
                    {
                        transl.Set(1.0e-12, 0.0, 0.0);
                        dLen = 1.0e-12;
                    }

                    // Offsets no longer than 1e-12 are normalized and rescaled to exactly 2e-12,
                    // so the deleted vertex sits strictly outside the 1e-12 tolerance passed to
                    // MakeEdgeInFace. Example: an offset of (3e-13, 4e-13, 0) has length 5e-13 and
                    // becomes (1.2e-12, 1.6e-12, 0). Longer offsets leave the point where it is.
                    if (dLen <= 1.0e-12)
                    {
                        transl.x = transl.x/dLen;
                        transl.y = transl.y/dLen;
                        transl.z = transl.z/dLen;
                        transl = transl*1.0e-12*2.0;

                        var pntEnd = pSurvivingVertex.Point + transl;
                        pVertexToDelete.Point = pntEnd;
                    }

                    // We make an edge between the two vertices, in the faces common to
                    // those vertices. A face where the edge cannot be made is skipped.
                    IwPolyEdge pNewEdge;
                    IwPolyLoop pPolyLoop;
                    IwPolyFace pNewPolyFace;
                    try
                    {
                        // A face that refuses the new edge throws, and the next common face is
                        // tried. If every face fails, pOldMainEdge stays null and the fallback
                        // below rewires the edges instead.
                        MakeEdgeInFace(commonFace, pSurvivingVertex, pVertexToDelete, 1.0e-12, out pNewEdge, out pPolyLoop, out pNewPolyFace, false, false);
                    }
                    catch
                    {
                        continue;
                    }

                    pOldMainEdge = pNewEdge;
                    rFacesUpdated.Add(commonFace);

                    if (pNewPolyFace != null)
                    {
                        rFacesUpdated.Add(pNewPolyFace);
                    }

                    // Only one connecting edge is needed, so the loop stops at the first face that
                    // accepts it.
                    break;
                }
            }

            // Failing that, we could not make an edge between the vertices. So we resort to
            // moving the edges of the deleted vertex over to the surviving vertex.
            if (pOldMainEdge == null)
            {
                var edgesCommon = new IwTArray<IwPolyEdge>();
                pVertexToDelete.GetStartingPolyEdges(edgesCommon);

                for (var i = 0; i < edgesCommon.Size; ++i)
                {
                    var startingEdge = edgesCommon[i];
                    pVertexToDelete.RemovePolyEdge(startingEdge);
                    pSurvivingVertex.AddPolyEdge(startingEdge);
                }

                DeleteStandalonePolyVertex(pVertexToDelete);
                return;
            }

            // We have an edge between the two vertices, so we decide which position the
            // surviving vertex keeps before squeezing the edge.
            var pOtherVertex = pOldMainEdge.GetOtherVertex(pSurvivingVertex);
            var pointOther = pOtherVertex.Point;
            var facesSurvivingVertex = new IwTArray<IwPolyFace>();
            var facesOtherVert = new IwTArray<IwPolyFace>();
            pSurvivingVertex.GetPolyFaces(facesSurvivingVertex);
            pOtherVertex.GetPolyFaces(facesOtherVert);

            // Each vertex is scored against the faces of the other. If the surviving vertex scores
            // higher it takes the other vertex's position, so the merged point can come from
            // either input.
            var keepFirstAvg = AverageDistanceToFacePlanes(pSurvivingVertex, facesOtherVert);
            var keepSecondAvg = AverageDistanceToFacePlanes(pOtherVertex, facesSurvivingVertex);

            if (keepFirstAvg > keepSecondAvg)
            {
                pSurvivingVertex.Point = pointOther;
            }

            // Squeeze the edge between tightly.
            SqueezeEdge(pOldMainEdge, pSurvivingVertex, optimizeGeometry, isSubDMesh);
        }

        /// <summary>
        /// Computes the area centroid.
        /// </summary>
        /// <param name="rdArea">The area.</param>
        /// <param name="rCentroid">The centroid.</param>
        public void ComputeAreaCentroid(out double rdArea, out IwVector3d rCentroid)
        {
            rdArea = 0.0;
            rCentroid = new IwVector3d(0.0, 0.0, 0.0);
            var facesArray = new IwTArray<IwPolyFace>(256);
            var edgeArray = new IwTArray<IwPolyEdge>(32);

            // Grab all the faces in the model.
            GetPolyFaces(facesArray);
            for (var i = 0; i < facesArray.Size; ++i)
            {
                // For each face in the model we grab the edges on the face for processing
                // (area computation is dependent on having the edges in the face)
                facesArray[i].GetPolyEdges(edgeArray);

                // Only triangles are handled. A face with another edge count still uses its first
                // three start points after the assert.
                if (edgeArray.Size != 3)
                {
                    // We are assuming that we are dealing with tri-faceted models in this method
                    IwAssert.Fails();
                }

                // This simple algorithm assumes that faces have 3 edges and is simple in design.
                // This in not a topological algorithm and should rarely be used in anything but
                // debugging.

                var pntStart = edgeArray[0].StartPoint;
                var pnt2 = edgeArray[1].StartPoint;
                var pntEnd = edgeArray[2].StartPoint;

                // Computation of area and centroid for triangles is based off of information
                // here: http://www.codeguru.com/forum/showthread.php?t=216708
                var faceCentroid = (pntStart + pnt2 + pntEnd)/3.0;
                var vec1 = pnt2 - pntStart;
                var vec2 = pntEnd - pntStart;
                // The * operator is the cross product here. Its length is twice the triangle area.
                // Example: legs (1,0,0) and (0,1,0) give cross length 1, so the area is 0.5.
                var vecCross = vec1 * vec2;
                var faceArea = 0.5*vecCross.Length();

                rdArea += faceArea;
                // The centroid is area-weighted, so large triangles pull it more than small ones.
                rCentroid += faceArea*faceCentroid;
            }

            // An empty model or one with only degenerate faces leaves rdArea at 0, and this
            // division produces NaN components.
            rCentroid /= rdArea;
        }

        /// <summary>
        /// Deletes the non manifold poly faces.
        /// </summary>
        /// <param name="polyFaces">The poly faces.</param>
        public void DeleteNonManifoldPolyFaces(IEnumerable polyFaces)
        {
            foreach (IwPolyFace pPolyFace in polyFaces)
            {
                // Non-manifold deletion never leaves wire edges, deletes wires on laminas and
                // deletes standalone vertices.
                DeletePolyFace(pPolyFace, false, true, true);
            }
        }

        /// <summary>
        /// Deletes the poly faces.
        /// </summary>
        /// <param name="polyFaces">The poly faces.</param>
        /// <param name="leaveWireEdges">if set to <c>true</c> [leave wire edges].</param>
        /// <param name="deleteWiresOnLaminas">if set to <c>true</c> [delete wires on laminas].</param>
        /// <param name="deleteStandaloneVertices">if set to <c>true</c> [delete standalone vertices].</param>
        public void DeletePolyFaces(
            IEnumerable polyFaces,
            bool leaveWireEdges = false,
            bool deleteWiresOnLaminas = true,
            bool deleteStandaloneVertices = true)
        {
            foreach (IwPolyFace pPolyFace in polyFaces)
            {
                DeletePolyFace(pPolyFace, leaveWireEdges, deleteWiresOnLaminas, deleteStandaloneVertices);
            }
        }

        /// <summary>
        /// Deletes the poly face.
        /// </summary>
        /// <param name="pPolyFace">The poly face.</param>
        /// <param name="leaveWireEdges">if set to <c>true</c> [leave wire edges].</param>
        /// <param name="deleteWiresOnLaminas">if set to <c>true</c> [delete wires on laminas].</param>
        /// <param name="deleteStandaloneVertices">if set to <c>true</c> [delete standalone vertices].</param>
        public void DeletePolyFace(IwPolyFace pPolyFace, bool leaveWireEdges = false, bool deleteWiresOnLaminas = true, bool deleteStandaloneVertices = true)
        {
            var faceMate = pPolyFace.Mate;
            if (faceMate != null)
            {
                // The mates are unlinked first so the recursive call on faceMate does not come
                // back to this face.
                pPolyFace.Mate = null;
                faceMate.Mate = null;
                foreach (var pPolyEdge in pPolyFace.GetPolyEdges())
                {
                    var pMateEdge = pPolyEdge.Mate;
                    // When the edge has other radials, those two radial neighbours are joined to
                    // each other. This lets the edge and its mate form a closed pair on their own.
                    // In this case no wire edges can be left behind.
                    if (!pPolyEdge.IsLamina())
                    {
                        // Wire edges can only be left behind for laminar cases, thus we don't
                        // support wire edges for OrientedEdges.
                        leaveWireEdges = false;

                        var pRadial1 = pPolyEdge.Radial;
                        var pRadial2 = pMateEdge.Radial;
                        pRadial1.Radial = pRadial2;
                        pRadial2.Radial = pRadial1;
                    }

                    // After relinking, each edge and its mate are each other's only radial and
                    // mate.
                    pPolyEdge.Radial = pMateEdge;
                    pPolyEdge.Mate = pMateEdge;
                    pMateEdge.Radial = pPolyEdge;
                    pMateEdge.Mate = pPolyEdge;
                }

                // The mate face is deleted first with the same options, so both sides go together.
                DeletePolyFace(faceMate, leaveWireEdges, deleteWiresOnLaminas, deleteStandaloneVertices);
            }

            var pShell = pPolyFace.PolyShell;
            pPolyFace.Notify(IwNotifyOperation.DestructionNotification, null, null);
            var loopArray = IwPolyLoop.CreateArray();
            try
            {
                pPolyFace.GetPolyLoops(loopArray);
                for (var i = 0; i < loopArray.Size; ++i)
                {
                    var pPolyLoop = loopArray[i];
                    DeletePolyLoop(pPolyLoop, leaveWireEdges, deleteWiresOnLaminas, deleteStandaloneVertices);
                }

                // While edit tracking is on, deleted faces are kept in m_pDeletedFaces instead of
                // being disposed.
                if (m_pDeletedFaces != null)
                {
                    // We are in a polyhedral edit tracking mode and cannot immediately dispose of this faces
                    // for safety.
                    m_pDeletedFaces.Add(pPolyFace);
                }
                else
                {
                    pPolyFace.Dispose();
                }
            }
            finally
            {
                // The loop array goes back to the pool even if a deletion throws.
                IwPolyLoop.Bin.RecycleArray(loopArray);
            }

            // A shell left with no faces is disposed. Its region is disposed too once it has no
            // shells left.
            if (pShell != null && pShell.ListCount == 0)
            {
                var region = pShell.PolyRegion;
                pShell.Dispose();

                if (region.ListCount == 0)
                {
                    region.Dispose();
                }
            }
        }

        /// <summary>
        /// Deletes the poly loop.
        /// </summary>
        /// <param name="pPolyLoop">The poly loop.</param>
        /// <param name="leaveWireEdges">if set to <c>true</c> [leave wire edges].</param>
        /// <param name="deleteWiresOnLaminas">if set to <c>true</c> [delete wires on laminas].</param>
        /// <param name="deleteStandaloneVertices">if set to <c>true</c> [delete standalone vertices].</param>
        public void DeletePolyLoop(IwPolyLoop pPolyLoop, bool leaveWireEdges = false, bool deleteWiresOnLaminas = true, bool deleteStandaloneVertices = true)
        {
            IwPolyEdge pPolyEdge;

            pPolyLoop.Notify(IwNotifyOperation.DestructionNotification, null, null);
            var edgeArray = IwPolyEdge.CreateArray();
            var vertexArray1 = IwPolyVertex.CreateArray();

            vertexArray1.ReSet();
            edgeArray.ReSet();

            var pPolyEdgeList = pPolyLoop;
            pPolyLoop.GetPolyEdges(edgeArray);

            for (var z = 0; z < edgeArray.Size; ++z)
            {
                var pDeletedEdge = edgeArray[z];
                // Start vertices are collected before the edges go away, so any that end up with
                // no edges can be removed afterwards.
                vertexArray1.AddUnique(pDeletedEdge.StartVertex);
                if (leaveWireEdges)
                {
                    // Only manifold edges can be kept as wires. They move to the wire edge list
                    // paired with their radial, and they skip the deletion steps below.
                    if (!pDeletedEdge.IsNonManifold())
                    {
                        // Wire edges are only supported for laminar edges.
                        var pDeletedEdgeRadial = pDeletedEdge.Radial;
                        pPolyEdgeList.Remove(pDeletedEdge);
                        m_pWireEdgesListHead.PostInsert(pDeletedEdge);
                        if (pDeletedEdgeRadial != null)
                        {
                            // The edge is kept as a wire edge in the model, paired only
                            // with its radial.
                            pDeletedEdge.m_pNextRadialE = pDeletedEdgeRadial;
                            pDeletedEdge.m_pLastRadialE = pDeletedEdgeRadial;
                            pDeletedEdgeRadial.m_pNextRadialE = pDeletedEdge;
                            pDeletedEdgeRadial.m_pLastRadialE = pDeletedEdge;

                            // A radial that has become a wire is also moved into the wire list
                            // unless it is already there.
                            if (pDeletedEdgeRadial.IsWire() && pDeletedEdgeRadial.ListOwner != this.m_pWireEdgesListHead)
                            {
                                m_pWireEdgesListHead.PostInsert(pDeletedEdgeRadial);
                            }
                        }

                        continue;
                    }
                }

                if (deleteWiresOnLaminas && pDeletedEdge.IsLamina())
                {
                    RemoveAnyWireFromLamina(pDeletedEdge);
                }

                // The deleted edge is cut out of its radial ring, and the ring is closed around
                // the gap. This keeps the remaining radials consistent.
                pPolyEdge = pDeletedEdge.m_pNextRadialE;
                if (pPolyEdge != null)
                {
                    // (If wires are not desired) and we are just dumping the edge in
                    // question we have to break out it radial and patch it back
                    // together with itself.
                    var pPolyEdge2 = pDeletedEdge.m_pLastRadialE;
                    pDeletedEdge.m_pNextRadialE = pDeletedEdge;
                    pDeletedEdge.m_pLastRadialE = pDeletedEdge;
                    pPolyEdge2.m_pNextRadialE = pPolyEdge;
                    pPolyEdge.m_pLastRadialE = pPolyEdge2;
                }

                // Remove the edge from the loop it is bound to...
                pPolyEdgeList.Remove(pDeletedEdge);

                // Explicitly make the edge a lamina...
                pDeletedEdge.MakeLamina(leaveWireEdges, out pPolyEdge);

                // Edge is going away and vertex is becoming a dangling edgeless vertex.
                pDeletedEdge.StartVertex.RemovePolyEdge(pDeletedEdge);

                // Finally kill the edge off...
                pDeletedEdge.Notify(IwNotifyOperation.DestructionNotification, this, null);

                IwPolyEdge.Recycle(pDeletedEdge);
            }

            if (deleteStandaloneVertices)
            {
                for (var j = 0; j < vertexArray1.Size; ++j)
                {
                    var polyVertex = vertexArray1[j];
                    if (polyVertex.FirstPolyEdge == null)
                    {
                        DeleteStandalonePolyVertex(polyVertex);
                    }
                }
            }

            // Lets kill the polyloop actually so the caller does not have to do it...
            pPolyEdgeList.ListCount = 0;
            pPolyEdgeList.ListHead = null;
            pPolyEdgeList.Dispose();
        }

        /// <summary>
        /// Deletes the standalone poly vertices. A standalone vertex is a vertex with no attached edges.
        /// </summary>
        public void DeleteStandalonePolyVertices()
        {
            foreach (var vertex in GetPolyVertices())
            {
                if (vertex.IsStandaloneVertex())
                {
                    DeleteStandalonePolyVertex(vertex);
                }
            }
        }

        /// <summary>
        /// Deletes the standalone poly vertex. A standalone vertex is a vertex with no attached edges.
        /// </summary>
        /// <param name="pPolyVertex">The poly vertex.</param>
        public void DeleteStandalonePolyVertex(IwPolyVertex pPolyVertex)
        {
            // A vertex that is disposed or no longer in a list was already deleted. It is reported
            // and ignored.
            if (pPolyVertex.IsDisposed || pPolyVertex.ListOwner == null)
            {
                IwAssert.Fails("Polygonal vertex may already be deleted.");
                return;
            }

            Notify(IwNotifyOperation.PreEditNotification, null, null);

            pPolyVertex.Notify(IwNotifyOperation.DestructionNotification, this, null);

            // Ensure that we have standalone vertex
            if (pPolyVertex.EdgeList != null)
            {
                IwAssert.Fails();
            }

            // Remove the standalone vertex from the model and put it back in the recycle bin
            m_pVertexListHead.Remove(pPolyVertex);
            IwPolyVertex.Recycle(pPolyVertex);

            Notify(IwNotifyOperation.PostEditNotification, null, null);
        }

        /// <summary>
        /// Deletes the wire edge.
        /// </summary>
        /// <param name="wireEdge">The wire edge.</param>
        public void DeleteWireEdge(IwPolyEdge wireEdge)
        {
            if (wireEdge.IsDisposed || wireEdge.StartVertex == null)
            {
                IwAssert.Fails();
                return;
            }

            this.Notify(IwNotifyOperation.PreEditNotification, null, null);

            if (!wireEdge.IsWire())
            {
                IwAssert.Fails();
            }

            // A wire edge is deleted together with its wire radial partner, so neither one is left
            // dangling.
            var pPolyEdgeRadial = wireEdge.Radial;
            if (pPolyEdgeRadial != null)
            {
                pPolyEdgeRadial.Notify(IwNotifyOperation.DestructionNotification, this, null);
                IwAssert.IsTrue(pPolyEdgeRadial.IsWire());

                // Remove edge from vertex
                pPolyEdgeRadial.StartVertex.RemovePolyEdge(pPolyEdgeRadial);

                if (pPolyEdgeRadial.ListOwner != null)
                {
                    pPolyEdgeRadial.ListOwner.Remove(pPolyEdgeRadial);
                }

                pPolyEdgeRadial.Dispose();
            }

            wireEdge.Notify(IwNotifyOperation.DestructionNotification, this, null);
            if (wireEdge.StartVertex != null)
            {
                wireEdge.StartVertex.RemovePolyEdge(wireEdge);
            }

            if (wireEdge.ListOwner != null)
            {
                wireEdge.ListOwner.Remove(wireEdge);
            }

            IwPolyEdge.Recycle(wireEdge);
            Notify(IwNotifyOperation.PostEditNotification, null, null);
        }

        /// <summary>
        /// Deletes the standalone wire edges.
        /// </summary>
        public void DeleteStandaloneWireEdges()
        {
            var verticesLinked = new HashSet<IwPolyVertex>();
            var wireEdges = new IwTArray<IwPolyEdge>();
            GetWirePolyEdges(wireEdges);
            var pProcessed = new HashSet<IwPolyEdge>();

            foreach (var wireEdge in wireEdges)
            {
                // Wire pairs are seen twice, once from each side. The processed set makes sure
                // each pair is deleted only once.
                if (pProcessed.Contains(wireEdge))
                {
                    continue;
                }

                pProcessed.Add(wireEdge);
                if (wireEdge.Radial != null && wireEdge.Radial.IsWire())
                {
                    pProcessed.Add(wireEdge.Radial);
                }

                var radial = wireEdge.Radial;
                // A wire whose radial is a lamina edge is still attached to a face, so it is kept.
                if (radial != null && radial.IsLamina())
                {
                    continue;
                }

                verticesLinked.Add(wireEdge.StartVertex);
                // The end vertex is recorded only when a radial exists, because that is the only
                // case handled here.
                if (radial != null)
                {
                    verticesLinked.Add(wireEdge.EndVertex);
                }

                DeleteWireEdge(wireEdge);
            }

            // Delete the vertices of the deleted wire edges that no longer have edges.
            var defaultEdges = new IwTArray<IwPolyEdge>();
            foreach (var vertex in verticesLinked)
            {
                // A vertex is removed only when no starting edges remain after all the wire
                // deletions.
                vertex.GetStartingPolyEdges(defaultEdges);
                if (defaultEdges.Size == 0)
                {
                    DeleteStandalonePolyVertex(vertex);
                }
            }
        }

        /// <summary>
        /// Deletes the topological vertex.
        /// <para>
        /// <para/>
        /// Note: This method only works on topological edges (not standalone edges) where
        /// there are exactly two edges bound to the vertex in question
        /// </para>
        /// </summary>
        /// <param name="pPolyVertexToRemove">The poly vertex to remove.</param>
        /// <param name="rRemovedEdges">The r removed edges.</param>
        public void DeleteTopologicalVertex(IwPolyVertex pPolyVertexToRemove, IwTArray<IwPolyEdge> rRemovedEdges)
        {
            rRemovedEdges.ReSet();

            var edgeArray = IwPolyEdge.Bin.RecycleArray();
            try
            {
                pPolyVertexToRemove.GetStartingPolyEdges(edgeArray);

                // More than two edges breaks the rule this method relies on. The assert fires but
                // processing continues.
                if (edgeArray.Size > 2)
                {
                    // This function only processes vertices that are bound to two edges.
                    IwAssert.Fails();
                }

                for (var i = 0; i < edgeArray.Size; ++i)
                {
                    var pPolyEdge1 = edgeArray[i];

                    // Wire edges are skipped and stay on the vertex.
                    if (pPolyEdge1 == null || pPolyEdge1.IsWire())
                    {
                        // Wire edges are skipped.
                        continue;
                    }

                    IwPolyEdge pPolyEdge2 = null;
                    pPolyEdge2 = pPolyEdge1.Radial;
                    var pPolyEdge3 = pPolyEdge1.CWPolyEdge;

                    rRemovedEdges.Add(pPolyEdge1);

                    pPolyVertexToRemove.RemovePolyEdge(pPolyEdge1);
                    pPolyEdge1.Unlink();
                    IwPolyEdge.Recycle(pPolyEdge1);

                    if (pPolyEdge2 != null)
                    {
                        if (pPolyEdge2.IsWire())
                        {
                            // A wire radial is handled by dropping the radial of the neighbouring
                            // edge pEdge3 and gluing pEdge3 straight to the wire.
                            var pRadialToDump = pPolyEdge3.Radial;
                            if (pRadialToDump == null)
                            {
                                break;
                            }

                            pPolyVertexToRemove.RemovePolyEdge(pRadialToDump);
                            rRemovedEdges.Add(pRadialToDump);
                            // Removed edges are also taken out of edgeArray so the loop never
                            // visits a recycled edge.
                            REMOVE_ARRAY_ENTRY(edgeArray, pRadialToDump);
                            pRadialToDump.Unlink();
                            IwPolyEdge.Recycle(pRadialToDump);
                            GlueSimple(pPolyEdge3, pPolyEdge2);
                            break;
                        }

                        // pPolyEdge2 points to edge on radial and must be removed from stuff
                        var pPolyEdgeToDump = pPolyEdge2.CCWPolyEdge;
                        rRemovedEdges.Add(pPolyEdgeToDump);

                        REMOVE_ARRAY_ENTRY(edgeArray, pPolyEdgeToDump);

                        pPolyVertexToRemove.RemovePolyEdge(pPolyEdgeToDump);
                        pPolyEdgeToDump.Unlink();
                        IwPolyEdge.Recycle(pPolyEdgeToDump);
                    }

                    if (pPolyEdge3 != null && pPolyEdge2 != null)
                    {
                        if (!pPolyEdge3.IsWire() && !pPolyEdge2.IsWire())
                        {
                            // The two edges left on either side of the vertex are glued with
                            // opposite orientation, joining them into one edge across the removed
                            // vertex.
                            GlueEdges(pPolyEdge3, pPolyEdge2, IwOrientationType.OppositeOrientation, null, null);
                            break;
                        }
                    }
                }

                DeleteStandalonePolyVertex(pPolyVertexToRemove);
            }
            finally
            {
                IwPolyEdge.Bin.RecycleArray(edgeArray);
            }
        }

        /// <summary>
        /// Deletes the vertex loop.
        /// </summary>
        /// <param name="pPolyVertex">The poly vertex.</param>
        public void DeleteVertexLoop(IwPolyVertex pPolyVertex)
        {
            var pPolyEdge = pPolyVertex.FirstPolyEdge;
            // The vertex must have at least one edge. Its first edge decides which loop is
            // deleted.
            var pPolyLoop = pPolyEdge.PolyLoop;
            DeletePolyLoop(pPolyLoop);
        }

        /// <summary>
        /// Extracts the shells from brep.
        /// </summary>
        /// <param name="pBrepWithMultipleShells">The p brep with multiple shells.</param>
        /// <param name="rShellBreps">The r shell breps.</param>
        public static void ExtractShellsFromBrep(IwPolyBrep pBrepWithMultipleShells, IwTArray<IwPolyBrep> rShellBreps)
        {
            var shellArray = new IwTArray<IwPolyShell>();
            var faceArray = new IwTArray<IwPolyFace>();

            pBrepWithMultipleShells.GetPolyShells(shellArray);

            var modelTolerance = pBrepWithMultipleShells.Tolerance;
            for (var s = 0; s < shellArray.Size; ++s)
            {
                // For each shell in the incoming model (there must be more than one)
                shellArray[s].GetPolyFaces(faceArray);

                if (faceArray.Size > 0)
                {
                    IwPolyBrep rBrepShell = new IwPolyBrep(modelTolerance);

                    // MoveFaces takes each shell's faces out of the source model, so the source
                    // ends up losing those faces. Shells with no faces produce no model.
                    pBrepWithMultipleShells.MoveFaces(faceArray, rBrepShell);
                    rShellBreps.Add(rBrepShell);
                }
            }
        }

        /// <summary>
        /// Computes the average of the loop vertex points of a face.
        /// </summary>
        /// <param name="polyFace">The poly face.</param>
        /// <param name="averagePoint">The average point.</param>
        private static void ComputeFaceAveragePoint(IwPolyFace polyFace, out IwVector3d averagePoint)
        {
            var loops = new IwTArray<IwPolyLoop>(64);
            var edges = new IwTArray<IwPolyEdge>(64);
            polyFace.GetPolyLoops(loops);
            var pointCount = 0;
            var pointSum = new IwVector3d(0.0, 0.0, 0.0);
            for (var loopIndex = 0; loopIndex < loops.Size; loopIndex++)
            {
                loops[loopIndex].GetPolyEdges(edges);
                var edgeCount = edges.Size;
                pointCount += edgeCount;
                for (var edgeIndex = 0; edgeIndex < edgeCount; edgeIndex++)
                {
                    pointSum += edges[edgeIndex].StartPoint;
                }
            }

            // A face with no loop edges divides by zero here and gives NaN.
            pointSum /= pointCount;
            averagePoint = pointSum;
        }

        /// <summary>
        /// Sorts the section points of a face by their distance from the first point and
        /// adds the segments between consecutive points that lie within the face.
        /// </summary>
        /// <param name="polyFace">The poly face.</param>
        /// <param name="points">The section points.</param>
        /// <param name="segmentPoints">The segment points.</param>
        private static void ComputeFaceSectionSegments(IwPolyFace polyFace, IwTArray<IwVector3d> points, IwTArray<IwVector3d> segmentPoints)
        {
            var pointCount = points.Size;
            IwAssert.IsTrue(pointCount > 1);

            var sortedIndices = new IwTArray<int>();
            // Points are insertion-sorted by squared distance from points[0]. Points at equal
            // distance keep their input order. This assumes all the points lie along one line
            // through points[0].
            sortedIndices.Add(0);
            var sortedDistances = new IwTArray<double>();
            sortedDistances.Add(0.0);
            var firstPoint = points[0];
            for (var pointIndex = 1; pointIndex < pointCount; pointIndex++)
            {
                var offset = points[pointIndex] - firstPoint;
                var distanceSquared = offset.Dot(offset);
                var inserted = false;
                for (var sortIndex = 0; sortIndex < sortedDistances.Size; sortIndex++)
                {
                    if (distanceSquared < sortedDistances[sortIndex])
                    {
                        sortedDistances.InsertAt(sortIndex, distanceSquared, 1);
                        sortedIndices.InsertAt(sortIndex, pointIndex, 1);
                        inserted = true;
                        break;
                    }
                }

                if (!inserted)
                {
                    sortedDistances.Add(distanceSquared);
                    sortedIndices.Add(pointIndex);
                }
            }

            var faceEdges = new IwTArray<IwPolyEdge>();
            polyFace.GetPolyEdges(faceEdges);
            var edgeCount = faceEdges.Size;
            var startOnVertex = false;
            var endOnVertex = false;
            for (var segmentIndex = 1; segmentIndex < pointCount; segmentIndex++)
            {
                // The end of each segment becomes the start of the next. Only the very first start
                // is checked against the vertices.
                startOnVertex = endOnVertex;
                endOnVertex = false;
                var segmentStart = points[sortedIndices[segmentIndex - 1]];
                var segmentEnd = points[sortedIndices[segmentIndex]];
                for (var edgeIndex = 0; edgeIndex < edgeCount; edgeIndex++)
                {
                    var vertexPoint = faceEdges[edgeIndex].StartPoint;
                    // 1E-24 is a squared distance, so this compares against a distance of 1e-12.
                    if (segmentIndex == 1 && !startOnVertex && vertexPoint.DistanceBetweenSquared(segmentStart) < 1E-24)
                    {
                        startOnVertex = true;
                    }

                    if (!endOnVertex && vertexPoint.DistanceBetweenSquared(segmentEnd) < 1E-24)
                    {
                        endOnVertex = true;
                    }

                    // A segment that runs from vertex to vertex is accepted without testing
                    // whether it lies inside the face.
                    if (startOnVertex && endOnVertex)
                    {
                        segmentPoints.Add(segmentStart);
                        segmentPoints.Add(segmentEnd);
                        break;
                    }
                }

                // Any other segment is kept only when its midpoint lies inside the face. This
                // drops gaps where a non-convex face leaves the plane.
                if (!startOnVertex || !endOnVertex)
                {
                    var isInside = false;
                    var midPoint = 0.5 * (segmentStart + segmentEnd);
                    polyFace.PointInPolygon(midPoint, out isInside, true);
                    if (isInside)
                    {
                        segmentPoints.Add(segmentStart);
                        segmentPoints.Add(segmentEnd);
                    }
                }
            }
        }
        
        /// <summary>
        /// Computes the line segments representing the cutting a closed polyhedron by a
        /// plane. Also, in a separate array of segment points, cuts any tangent faces
        /// that the cutting plane may have.
        /// </summary>
        /// <param name="crPlaneOrigin">The cr plane origin.</param>
        /// <param name="crPlaneNormal">The cr plane normal.</param>
        /// <param name="dTolerance">The d tolerance.</param>
        /// <param name="pLineSegPnts">The p line seg PNTS.</param>
        /// <param name="pTangentSegPnts">The p tangent seg PNTS.</param>
        public void DoSectioning(IwVector3d crPlaneOrigin, IwVector3d crPlaneNormal, double dTolerance, IwTArray<IwVector3d> pLineSegPnts, IwTArray<IwVector3d> pTangentSegPnts)
        {
            var edgeHT = new IwTArray<IwPolyEdge>();

            IwVector3d vPlaneX;
            IwVector3d vPlaneY;
            IwVector3d vPlaneZ;

            // A near-zero normal cannot define a plane.
            IwAssert.IsTrue(crPlaneNormal.LengthSquared() > 1.0e-24);
            crPlaneNormal.MakeUnitOrthoVectors(new IwVector3d(0.0, 0.0, 0.0), out vPlaneX, out vPlaneY, out vPlaneZ);

            var canonical1 = new IwAxis2Placement(false);
            // In the canonical frame the plane normal is the z axis, so a point's z value is its
            // signed distance from the plane.
            canonical1.SetCanonical(crPlaneOrigin, vPlaneY, vPlaneZ);
            var invCanonical1 = canonical1.Invert();

            var pointHolder = new IwTArray<IwVector3d>();
            var polyFaceHolder = new IwTArray<IwPolyFace>();
            GetPolyFaces(polyFaceHolder);
            var facenormal = new IwVector3d(0, 0, 0);

            // We go through all the faces that are not parallel to the cutting plane and
            // collect the points where their edges meet the plane.
            for (var j = 0; j < polyFaceHolder.Size; ++j)
            {
                var polyFace = polyFaceHolder[j];
                polyFace.GetNormal(false, false, out facenormal);

                // Faces parallel to the plane are skipped. Coplanar faces are only ever reported
                // through their edges as tangent segments.
                if (!facenormal.IsParallelTo(crPlaneNormal, 2.0))
                {
                    var edgeArray = new IwTArray<IwPolyEdge>();
                    polyFace.GetPolyEdges(edgeArray);
                    pointHolder.ReSet();

                    for (var m = 0; m < edgeArray.Size; ++m)
                    {
                        var edge = edgeArray[m];

                        var startpoint = edge.StartPoint;
                        var endpoint = edge.EndPoint;

                        var startpointCanonical = invCanonical1.TransformPoint(startpoint);
                        var endpointCanonical = invCanonical1.TransformPoint(endpoint);

                        if (Math.Abs(startpointCanonical.z) < dTolerance)
                        {
                            if (Math.Abs(endpointCanonical.z) < dTolerance)
                            {
                                var found = false;
                                for (var n = 0; n < edgeHT.Size; ++n)
                                {
                                    // A coplanar edge whose radial was already handled is skipped
                                    // so the shared edge is not emitted twice.
                                    if (edgeHT[n] == edge.Radial)
                                    {
                                        // We have already processed this edge. In this case we move onto the next edge.
                                        found = true;
                                        break;
                                    }
                                }

                                if (found)
                                {
                                    // This edge has a radial edge in the cutting plane and we have already processed it.
                                    continue;
                                }

                                edgeHT.Add(edge);
                                var pPolyEdgeRadial = edge.Radial;
                                if (pPolyEdgeRadial != null)
                                {
                                    // Edge lies in the plane and has a radial edge. Now we check whether
                                    // both faces lie on the same side of the plane.
                                    var pRadialPolyFace = pPolyEdgeRadial.PolyFace;
                                    IwVector3d edgeCoplanerFaceAvg;

                                    IwVector3d radialPlaneCoplanerFaceAvg;
                                    ComputeFaceAveragePoint(polyFace, out edgeCoplanerFaceAvg);
                                    ComputeFaceAveragePoint(pRadialPolyFace, out radialPlaneCoplanerFaceAvg);

                                    IwVector3d edgeCoplanerFaceAvgCanonical;
                                    edgeCoplanerFaceAvgCanonical = invCanonical1.TransformPoint(edgeCoplanerFaceAvg);

                                    IwVector3d radialPlaneCoplanerAverageCanonical;
                                    radialPlaneCoplanerAverageCanonical =
                                        invCanonical1.TransformPoint(radialPlaneCoplanerFaceAvg);

                                    // A positive product means both adjacent faces sit on the same
                                    // side of the plane. In that case the plane only touches along
                                    // this edge.
                                    if (edgeCoplanerFaceAvgCanonical.z * radialPlaneCoplanerAverageCanonical.z > 0.0)
                                    {
                                        // If the average points of the two faces (radial and edge's face)
                                        // are on the same side of the plane then the plane is tangent
                                        // along this edge and the edge goes to the tangent segments.
                                        pTangentSegPnts.Add(startpoint);
                                        pTangentSegPnts.Add(endpoint);

                                        continue;
                                    }
                                }
                            }

                            // If we get here we are not sure if we found a tangent face so we just slice it.
                            pointHolder.Add(startpoint);
                        }
                        else if (Math.Abs(endpointCanonical.z) > dTolerance && (startpointCanonical.z * endpointCanonical.z < 0.0))
                        {
                            // This edge was not on the cutting plane, but it crossed it so
                            // we find the intercept of the edge and plane...

                            var dir = endpointCanonical - startpointCanonical;
                            // u is the parameter where z reaches zero. Example: start z=-1 and end
                            // z=3 give u=0.25.
                            var u = -startpointCanonical.z/dir.z;
                            var newpt = startpointCanonical + u*dir;

                            // Get global cooridinate of point
                            var global = canonical1.TransformPoint(newpt);

                            // Add point to holder container
                            pointHolder.Add(global);
                        }
                    }

                    // We found points where this face meets the plane. Make the segments
                    // inside this face and add them to the output...
                    if (pointHolder.Size >= 2)
                    {
                        var pnts = new IwTArray<IwVector3d>();
                        ComputeFaceSectionSegments(polyFace, pointHolder, pnts);
                        pLineSegPnts.Append(pnts);
                    }
                }
            }
        }
    }
}
