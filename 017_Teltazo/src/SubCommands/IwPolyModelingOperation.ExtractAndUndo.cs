/*
 * Extracts faces from a polygon boundary representation, puts them back, and reverses recorded
 * edits, for a modeling operation that keeps one undo list per kind of change. The lists hold
 * entity IDs, values and serialized face streams. CreateExtractedBrep splits the mesh along the
 * boundary of a face set and pulls those faces into a separate brep. ReattachExtractedBrep moves
 * them back, records them in MakeFacesUndoFirst and replays the split lists to rejoin the seam.
 * UndoExtractedBrepOperation and Undo walk the lists from last entry to first, resolving stored
 * IDs through the brep's ID mappers, and RemoveAttributeFromFaces records entries that Undo later
 * re-adds.
 */
using System;
using System.Collections.Generic;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{
    public abstract partial class IwPolyModelingOperation : IwUndoableOperation
    {
        /// <summary>
        /// Detaches the given faces from polyBrep into a new brep returned through extractedBrep.
        /// It finds the boundary loop of the faces and splits the mesh there, so the faces no
        /// longer share edges with the rest. It then deletes leftover wire edges and loose vertices
        /// around the cut, and only after that extracts the faces. The result is Success on every
        /// path shown, and the outcome of the split is not checked.
        /// </summary>
        public IwModelerErrorCodes CreateExtractedBrep(IwPolyBrep polyBrep, IwTArray<IwPolyFace> faces,
            out IwPolyBrep extractedBrep)
        {
            // SplitMeshAtEdges fills edgesOnEdge with edges produced along the cut, and its
            // entries may be null, hence the check in the loop below.
            IwTArray<IwPolyEdge> edgesSurroundingCutVolume = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> edgesOnEdge = new IwTArray<IwPolyEdge>();
            IwPolyModelerFunctions.GetEdgesSurroundingFaces(faces, edgesSurroundingCutVolume);

            Dictionary<IwPolyVertex, IwPolyVertex> vertexPairs =
                new Dictionary<IwPolyVertex, IwPolyVertex>();
            Dictionary<IwPolyVertex, IwPolyVertex> moreVertexPairs =
                new Dictionary<IwPolyVertex, IwPolyVertex>();
            IwTArray<IwPolyVertex> allVertices = new IwTArray<IwPolyVertex>();

            // Vertices are gathered before the split so that the originals on the cut line can be
            // checked later for having become standalone. AddUnique lists a vertex shared by two
            // boundary edges only once.
            foreach (IwPolyEdge iwPolyEdge in edgesSurroundingCutVolume)
            {
                allVertices.AddUnique(iwPolyEdge.StartVertex);
                allVertices.AddUnique(iwPolyEdge.EndVertex);
            }

            // Splits the mesh along the boundary edges of faces; edges created on the cut come
            // back in edgesOnEdge, and their endpoints join the vertex list below.
            SplitMeshAtEdges(edgesSurroundingCutVolume, faces, false, true, edgesOnEdge, null, vertexPairs,
                moreVertexPairs);

            foreach (IwPolyEdge iwPolyEdge in edgesOnEdge)
            {
                if (iwPolyEdge != null)
                {
                    allVertices.AddUnique(iwPolyEdge.StartVertex);
                    allVertices.AddUnique(iwPolyEdge.EndVertex);
                    // A cut edge that ended up as a wire, bounding no face, is deleted so it
                    // doesn't stay behind in polyBrep once the faces are taken out.
                    if (iwPolyEdge.IsWire())
                    {
                        polyBrep.DeleteWireEdge(iwPolyEdge);
                    }
                }
            }

            // This loop runs after the wire deletion because removing those wires can leave their
            // endpoints with no edges. For example, a boundary corner whose only remaining edge
            // was a deleted wire is standalone here and gets deleted.
            foreach (IwPolyVertex vertex in allVertices)
            {
                if (vertex.IsStandaloneVertex())
                {
                    polyBrep.DeleteStandalonePolyVertex(vertex);
                }
            }

            // Extraction comes last, after the cut has separated the faces and the loose wires and
            // vertices are gone.
            ExtractFaces(faces, out extractedBrep);

            return IwModelerErrorCodes.Success;
        }

        /// <summary>
        /// Moves every face of extractedBrep back into polyBrep, keeping UniqueIds, and records the
        /// faces. It then disposes the temporary brep, rejoins the seam using the split undo lists,
        /// and restores wires on laminas of the moved faces. The face array is filled before the
        /// move, so it still names the moved faces afterwards.
        /// </summary>
        public IwModelerErrorCodes ReattachExtractedBrep(IwPolyBrep polyBrep, IwPolyBrep extractedBrep)
        {
            IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
            extractedBrep.GetPolyFaces(faces);

            // Because IDs are kept, the int IDs stored in the undo lists still resolve to these
            // faces through polyBrep's ID mappers.
            extractedBrep.MoveDetachedFacesAndMaintainID(faces, polyBrep);

            foreach (IwPolyFace face in faces)
            {
                // Recording the faces in MakeFacesUndoFirst makes a later undo delete them before
                // any restore step.
                MakeFacesUndoFirstGet().Add(face.UniqueId);
            }

            // extractedBrep is disposed here and must not be used by the caller after this call.
            extractedBrep.Dispose();

            // The seam is rejoined only after the move so that the recorded IDs can resolve inside
            // polyBrep.
            UndoSplitMeshUsingUndoInformation(polyBrep);

            CreateWiresOnLaminasOfFaces(polyBrep, faces);

            return IwModelerErrorCodes.Success;
        }

        /// <summary>
        /// Rolls back in a fixed order. It deletes the faces recorded in MakeFacesUndoFirst,
        /// restores faces saved in DeleteFacesUndoStreams, removes new wire halves, reglues split
        /// vertices and lamina edges, and recreates wires on laminas. A final pass over every edge
        /// of polyBrep then glues any radial pair whose endpoints still differ. Each list it
        /// replays is reset, so a second call finds those lists empty.
        /// </summary>
        public IwModelerErrorCodes UndoExtractedBrepOperation(IwPolyBrep polyBrep)
        {
            IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();

            // Each stored ID is looked up again because the face may already be gone; IDs that no
            // longer resolve are skipped.
            if (MakeFacesUndoFirst != null)
            {
                foreach (int faceId in MakeFacesUndoFirst)
                {
                    IwPolyFace polyFace = polyBrep.IDMappersGetPolyFace(faceId);

                    if (polyFace != null)
                    {
                        polyBrep.DeletePolyFace(polyFace, false, true, true);
                    }
                }

                MakeFacesUndoFirst.ReSet();
            }

            if (DeleteFacesUndoStreams != null)
            {
                // Streams are replayed from last to first. Each is read into a fresh temporary
                // brep with polyBrep's tolerance, and its faces are moved over with their IDs so
                // later steps can find them by ID.
                for (int ii = DeleteFacesUndoStreams.Size - 1; ii >= 0; ii--)
                {
                    System.IO.MemoryStream stream = DeleteFacesUndoStreams[ii];
                    var polyBrepTemp = new IwPolyBrep(polyBrep.Tolerance);
                    polyBrepTemp.ReadPolyBrepFromMemoryStream(stream);
                    // faces is shared across all streams and is later passed to
                    // CreateWiresOnLaminasOfFaces, so wires are made for the faces restored here.
                    polyBrepTemp.GetPolyFaces(faces);
                    polyBrepTemp.MoveDetachedFacesAndMaintainID(faces, polyBrep);
                }

                DeleteFacesUndoStreams.ReSet();
            }

            if (NewWireEdgeHalfsUndo != null)
            {
                int curSize = NewWireEdgeHalfsUndo.Size;
                for (int ii = curSize - 1; ii >= 0; ii--)
                {
                    IwPolyEdge newWireHalfEdge = polyBrep.IDMappersGetPolyEdge(NewWireEdgeHalfsUndo[ii]);

                    if (newWireHalfEdge != null)
                    {
                        // A recorded half must still be a wire; IwAssert.Fails flags a mismatch,
                        // and the loop goes on.
                        if (!newWireHalfEdge.IsWire())
                        {
                            IwAssert.Fails();
                        }

                        // Only a lamina radial has its wire removed; any other radial is left as
                        // it is.
                        IwPolyEdge radialEdge = newWireHalfEdge.Radial;
                        if (radialEdge.IsLamina())
                        {
                            polyBrep.RemoveAnyWireFromLamina(radialEdge);
                        }
                    }
                }

                NewWireEdgeHalfsUndo.ReSet();
            }

            if (SplitVerticesUndo != null)
            {
                int curSize = SplitVerticesUndo.Size;
                for (int ii = curSize - 1; ii >= 0; ii--)
                {
                    // Each pair names two vertices that were split apart, and they are glued back
                    // in reverse order of recording. With entries (5,9) then (7,12), vertex 12 is
                    // glued with 7 first, then 9 with 5. A pair is skipped if either ID no longer
                    // resolves.
                    KeyValuePair<int, int> keyvaluePair = SplitVerticesUndo[ii];
                    IwPolyVertex vertex = polyBrep.IDMappersGetPolyVertex(keyvaluePair.Key);
                    IwPolyVertex vertex2 = polyBrep.IDMappersGetPolyVertex(keyvaluePair.Value);
                    if (vertex != null && vertex2 != null)
                    {
                        polyBrep.GlueVertices(vertex2, vertex, null, null);
                    }
                }

                SplitVerticesUndo.ReSet();
            }

            if (MakeLaminaEdgesUndo != null)
            {
                int curSize = MakeLaminaEdgesUndo.Size;
                for (int ii = curSize - 1; ii >= 0; ii--)
                {
                    // Each pair names two lamina edges; GlueSimple rejoins them without first
                    // gluing their vertices, which the final loop of this method handles.
                    KeyValuePair<int, int> keyvaluePair = MakeLaminaEdgesUndo[ii];
                    IwPolyEdge polyEdge = polyBrep.IDMappersGetPolyEdge(keyvaluePair.Key);
                    IwPolyEdge polyEdge2 = polyBrep.IDMappersGetPolyEdge(keyvaluePair.Value);
                    if (polyEdge != null && polyEdge2 != null)
                    {
                        polyBrep.GlueSimple(polyEdge, polyEdge2);
                    }
                }

                MakeLaminaEdgesUndo.ReSet();
            }

            // Uses the faces read from the streams above; the array is empty if no streams were
            // recorded.
            CreateWiresOnLaminasOfFaces(polyBrep, faces);

            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            polyBrep.GetPolyEdges(edges);

            // Glues any radial pair whose ends don't meet. A radial runs opposite to its edge, so
            // edge A→B with radial B'→A' needs A glued to A' and B to B'. The second glue also
            // skips a radial with no start vertex.
            foreach (IwPolyEdge edge in edges)
            {
                IwPolyEdge radial = edge.Radial;
                if (radial != null)
                {
                    if (edge.StartVertex != radial.EndVertex)
                    {
                        polyBrep.GlueVertices(edge.StartVertex, radial.EndVertex, null, null);
                    }

                    if (edge.EndVertex != radial.StartVertex && radial.StartVertex != null)
                    {
                        polyBrep.GlueVertices(edge.EndVertex, radial.StartVertex, null, null);
                    }
                }
            }

            return IwModelerErrorCodes.Success;
        }

        /// <summary>
        /// Replays the wire-half, vertex-split and lamina-edge lists from last to first to rejoin a
        /// split mesh. Unlike the other undo paths here, it leaves these lists filled after it
        /// runs.
        /// </summary>
        public IwModelerErrorCodes UndoSplitMeshUsingUndoInformation(IwPolyBrep polyBrep)
        {
            // Same wire removal as in UndoExtractedBrepOperation: a recorded half that resolves
            // must still be a wire, and only a lamina radial loses its wire.
            if (NewWireEdgeHalfsUndo != null)
            {
                int curSize = NewWireEdgeHalfsUndo.Size;
                for (int ii = curSize - 1; ii >= 0; ii--)
                {
                    IwPolyEdge newWireHalfEdge = polyBrep.IDMappersGetPolyEdge(NewWireEdgeHalfsUndo[ii]);

                    if (newWireHalfEdge != null)
                    {
                        if (!newWireHalfEdge.IsWire())
                        {
                            IwAssert.Fails();
                        }

                        IwPolyEdge radialEdge = newWireHalfEdge.Radial;
                        if (radialEdge.IsLamina())
                        {
                            polyBrep.RemoveAnyWireFromLamina(radialEdge);
                        }
                    }
                }
            }

            if (SplitVerticesUndo != null)
            {
                int curSize = SplitVerticesUndo.Size;
                for (int ii = curSize - 1; ii >= 0; ii--)
                {
                    KeyValuePair<int, int> keyvaluePair = SplitVerticesUndo[ii];
                    IwPolyVertex vertex = polyBrep.IDMappersGetPolyVertex(keyvaluePair.Key);
                    IwPolyVertex vertex2 = polyBrep.IDMappersGetPolyVertex(keyvaluePair.Value);
                    if (vertex != null && vertex2 != null)
                    {
                        polyBrep.GlueVertices(vertex2, vertex, null, null);
                    }
                }
            }

            if (MakeLaminaEdgesUndo != null)
            {
                int curSize = MakeLaminaEdgesUndo.Size;
                for (int ii = curSize - 1; ii >= 0; ii--)
                {
                    KeyValuePair<int, int> keyvaluePair = MakeLaminaEdgesUndo[ii];
                    IwPolyEdge polyEdge = polyBrep.IDMappersGetPolyEdge(keyvaluePair.Key);
                    IwPolyEdge polyEdge2 = polyBrep.IDMappersGetPolyEdge(keyvaluePair.Value);
                    if (polyEdge != null && polyEdge2 != null)
                    {
                        // Endpoints are glued before GlueSimple, crosswise as in the final pass of
                        // UndoExtractedBrepOperation: the edge's start meets the partner's end,
                        // and its end meets the partner's start.
                        if (polyEdge.StartVertex != polyEdge2.EndVertex)
                        {
                            polyBrep.GlueVertices(polyEdge.StartVertex, polyEdge2.EndVertex, null, null);
                        }

                        if (polyEdge.EndVertex != polyEdge2.StartVertex)
                        {
                            polyBrep.GlueVertices(polyEdge.EndVertex, polyEdge2.StartVertex, null, null);
                        }

                        polyBrep.GlueSimple(polyEdge, polyEdge2);
                    }
                }
            }

            return IwModelerErrorCodes.Success;
        }

        /// <summary>
        /// Reverses a recorded operation one group at a time, each group from last entry to first,
        /// in a fixed order. Attribute changes and materials come first, then removed vertices,
        /// first-made faces, deleted faces, face splits and vertex moves. After those come wire
        /// halves, vertex splits, made faces, lamina edges, faces made from wires, wire edges, edge
        /// splits and made vertices, and wires removed from laminas come last. Most groups are
        /// reset once replayed, and the result is Success on every path shown.
        /// </summary>
        public override IwModelerErrorCodes Undo(IwPolyBrep polyBrep)
        {
            int ii;

            if (AddFaceAttributesUndo != null)
            {
                // Pairs are (face ID, attribute ID); the added attribute is found by ID and
                // removed, and faces or attributes that no longer exist are skipped.
                for (ii = AddFaceAttributesUndo.Size - 1; ii >= 0; ii--)
                {
                    var keyvaluePair = AddFaceAttributesUndo[ii];
                    IwPolyFace polyFaceTemp = polyBrep.IDMappersGetPolyFace(keyvaluePair.Key);
                    if (polyFaceTemp != null)
                    {
                        IwAttribute attribute = polyFaceTemp.FindAttribute(keyvaluePair.Value);
                        if (attribute != null)
                        {
                            polyFaceTemp.RemoveAttribute(attribute);
                        }
                    }
                }

                AddFaceAttributesUndo.ReSet();
            }

            if (AddEdgeAttributesUndo != null)
            {
                for (ii = AddEdgeAttributesUndo.Size - 1; ii >= 0; ii--)
                {
                    var keyvaluePair = AddEdgeAttributesUndo[ii];
                    IwPolyEdge edge = polyBrep.IDMappersGetPolyEdge(keyvaluePair.Key);
                    if (edge != null)
                    {
                        IwAttribute attribute = edge.FindAttribute(keyvaluePair.Value);
                        if (attribute != null)
                        {
                            edge.RemoveAttribute(attribute);
                        }

                        // Edge attributes are removed from the radial half as well, so both sides
                        // of a shared edge lose the attribute.
                        if (edge.Radial != null)
                        {
                            attribute = edge.Radial.FindAttribute(keyvaluePair.Value);
                            if (attribute != null)
                            {
                                edge.Radial.RemoveAttribute(attribute);
                            }
                        }
                    }
                }

                AddEdgeAttributesUndo.ReSet();
            }

            if (AddVertexAttributesUndo != null)
            {
                for (ii = AddVertexAttributesUndo.Size - 1; ii >= 0; ii--)
                {
                    var keyvaluePair = AddVertexAttributesUndo[ii];
                    IwPolyVertex vertex = polyBrep.IDMappersGetPolyVertex(keyvaluePair.Key);
                    if (vertex != null)
                    {
                        IwAttribute attribute = vertex.FindAttribute(keyvaluePair.Value);
                        if (attribute != null)
                        {
                            vertex.RemoveAttribute(attribute);
                        }
                    }
                }

                AddVertexAttributesUndo.ReSet();
            }

            // Removal lists store the IwAttribute object that was removed, and it is added back to
            // the edge found by ID.
            if (RemoveEdgeAttributesUndo != null)
            {
                for (ii = RemoveEdgeAttributesUndo.Size - 1; ii >= 0; ii--)
                {
                    var keyvaluePair = RemoveEdgeAttributesUndo[ii];
                    IwPolyEdge edge = polyBrep.IDMappersGetPolyEdge(keyvaluePair.Key);
                    if (edge != null)
                    {
                        edge.AddAttribute(keyvaluePair.Value);
                    }
                }

                RemoveEdgeAttributesUndo.ReSet();
            }

            if (RemoveVertexAttributesUndo != null)
            {
                for (ii = RemoveVertexAttributesUndo.Size - 1; ii >= 0; ii--)
                {
                    var keyvaluePair = RemoveVertexAttributesUndo[ii];
                    IwPolyVertex vertex = polyBrep.IDMappersGetPolyVertex(keyvaluePair.Key);
                    if (vertex != null)
                    {
                        vertex.AddAttribute(keyvaluePair.Value);
                    }
                }

                RemoveVertexAttributesUndo.ReSet();
            }

            // Pairs are (face ID, earlier material ID), and the material is restored by plain
            // assignment.
            if (SetFaceMaterialUndo != null)
            {
                for (ii = SetFaceMaterialUndo.Size - 1; ii >= 0; ii--)
                {
                    var keyvaluePair = SetFaceMaterialUndo[ii];
                    IwPolyFace face = polyBrep.IDMappersGetPolyFace(keyvaluePair.Key);
                    if (face != null)
                    {
                        face.MaterialID = keyvaluePair.Value;
                    }
                }
            }

            if (RemoveFaceAttributesUndo != null)
            {
                for (ii = RemoveFaceAttributesUndo.Size - 1; ii >= 0; ii--)
                {
                    var keyvaluePair = RemoveFaceAttributesUndo[ii];
                    IwPolyFace face = polyBrep.IDMappersGetPolyFace(keyvaluePair.Key);
                    if (face != null)
                    {
                        face.AddAttribute(keyvaluePair.Value);
                    }
                }

                RemoveFaceAttributesUndo.ReSet();
            }


            // Each entry stores an edge ID and a position, and a vertex is inserted into that edge
            // at the position. Both created elements are discarded.
            if (RemoveVertexUndo != null)
            {
                for (ii = RemoveVertexUndo.Size - 1; ii >= 0; ii--)
                {
                    KeyValuePair<int, IwVector3d> keyvaluePair = RemoveVertexUndo[ii];
                    IwPolyEdge edge = polyBrep.IDMappersGetPolyEdge(keyvaluePair.Key);
                    polyBrep.MakeVertexSplitPolyEdge(edge, keyvaluePair.Value, out _, out _);
                }

                RemoveVertexUndo.ReSet();
            }

            // Faces in MakeFacesUndoFirst are deleted before the deleted-face streams are
            // restored, as in UndoExtractedBrepOperation.
            if (MakeFacesUndoFirst != null)
            {
                foreach (int faceId in MakeFacesUndoFirst)
                {
                    IwPolyFace polyFace = polyBrep.IDMappersGetPolyFace(faceId);

                    if (polyFace != null)
                    {
                        polyBrep.DeletePolyFace(polyFace, false, true, true);
                    }
                }

                MakeFacesUndoFirst.ReSet();
            }

            IwPolyEdge wireEdge = null;

            // Same stream replay as in UndoExtractedBrepOperation, but the faces read here are not
            // used afterwards for wire creation.
            if (DeleteFacesUndoStreams != null)
            {
                IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();

                for (ii = DeleteFacesUndoStreams.Size - 1; ii >= 0; ii--)
                {
                    System.IO.MemoryStream stream = DeleteFacesUndoStreams[ii];
                    var polyBrepTemp = new IwPolyBrep(polyBrep.Tolerance);
                    polyBrepTemp.ReadPolyBrepFromMemoryStream(stream);
                    polyBrepTemp.GetPolyFaces(faces);
                    polyBrepTemp.MoveDetachedFacesAndMaintainID(faces, polyBrep);
                }

                DeleteFacesUndoStreams.ReSet();
            }

            // Each ID names an edge added when a face was split; the call removes the radial edge
            // between the two coplanar faces and deletes that half's face.
            if (MakeEdgeSplitFaceUndo != null)
            {
                for (ii = MakeEdgeSplitFaceUndo.Size - 1; ii >= 0; ii--)
                {
                    IwPolyEdge polyEdge = polyBrep.IDMappersGetPolyEdge(MakeEdgeSplitFaceUndo[ii]);
                    if (polyEdge != null)
                    {
                        polyBrep.RemoveEdgeBetweenCoplanarFacesAndDeletePolyEdgesFace(polyEdge.Radial, true, null);
                    }
                }

                MakeEdgeSplitFaceUndo.ReSet();
            }

            if (MoveVerticesUndo != null)
            {
                for (ii = MoveVerticesUndo.Size - 1; ii >= 0; ii--)
                {
                    KeyValuePair<int, IwVector3d> keyvaluePair = MoveVerticesUndo[ii];
                    IwPolyVertex vertex = polyBrep.IDMappersGetPolyVertex(keyvaluePair.Key);
                    if (vertex != null)
                    {
                        // The position is restored, and each face around the vertex is sent a
                        // modification notification because its shape changed with the vertex.
                        vertex.Point = keyvaluePair.Value;
                        IwTArray<IwPolyFace> adjacentFaces = new IwTArray<IwPolyFace>();
                        vertex.GetPolyFaces(adjacentFaces);
                        foreach (IwPolyFace adjacentFace in adjacentFaces)
                        {
                            adjacentFace.Notify(IwNotifyOperation.ModificationNotification, null, null);
                        }
                    }
                }

                MoveVerticesUndo.ReSet();
            }

            if (NewWireEdgeHalfsUndo != null)
            {
                for (ii = NewWireEdgeHalfsUndo.Size - 1; ii >= 0; ii--)
                {
                    IwPolyEdge newWireHalfEdge = polyBrep.IDMappersGetPolyEdge(NewWireEdgeHalfsUndo[ii]);

                    if (newWireHalfEdge != null)
                    {
                        if (!newWireHalfEdge.IsWire())
                        {
                            IwAssert.Fails();
                        }

                        IwPolyEdge radialEdge = newWireHalfEdge.Radial;
                        // Here the radial is checked for null before IsLamina is called.
                        if (radialEdge != null && radialEdge.IsLamina())
                        {
                            polyBrep.RemoveAnyWireFromLamina(radialEdge);
                        }
                    }
                }

                NewWireEdgeHalfsUndo.ReSet();
            }

            // The split vertices are glued here, after the wire halves are removed and before
            // faces made during the operation are deleted.
            if (SplitVerticesUndo != null)
            {
                for (ii = SplitVerticesUndo.Size - 1; ii >= 0; ii--)
                {
                    KeyValuePair<int, int> keyvaluePair = SplitVerticesUndo[ii];
                    IwPolyVertex vertex = polyBrep.IDMappersGetPolyVertex(keyvaluePair.Key);
                    IwPolyVertex vertex2 = polyBrep.IDMappersGetPolyVertex(keyvaluePair.Value);
                    if (vertex != null && vertex2 != null)
                    {
                        polyBrep.GlueVertices(vertex2, vertex, null, null);
                    }
                }

                SplitVerticesUndo.ReSet();
            }

            // Faces made during the operation are deleted after the vertex splits are glued and
            // before the lamina edges are reglued.
            if (MakeFacesUndo != null)
            {
                foreach (int faceId in MakeFacesUndo)
                {
                    IwPolyFace polyFace = polyBrep.IDMappersGetPolyFace(faceId);

                    if (polyFace != null)
                    {
                        polyBrep.DeletePolyFace(polyFace, false, true, true);
                    }
                }

                MakeFacesUndo.ReSet();
            }

            if (MakeLaminaEdgesUndo != null)
            {
                for (ii = MakeLaminaEdgesUndo.Size - 1; ii >= 0; ii--)
                {
                    KeyValuePair<int, int> keyvaluePair = MakeLaminaEdgesUndo[ii];
                    IwPolyEdge polyEdge = polyBrep.IDMappersGetPolyEdge(keyvaluePair.Key);
                    IwPolyEdge polyEdge2 = polyBrep.IDMappersGetPolyEdge(keyvaluePair.Value);
                    if (polyEdge != null && polyEdge2 != null)
                    {
                        polyBrep.GlueSimple(polyEdge, polyEdge2);
                    }
                }

                MakeLaminaEdgesUndo.ReSet();
            }

            if (MakeFaceFromWiresUndo != null)
            {
                foreach (int faceId in MakeFaceFromWiresUndo)
                {
                    IwPolyFace polyFace = polyBrep.IDMappersGetPolyFace(faceId);

                    if (polyFace != null)
                    {
                        // Unlike the other face deletions in this method, faces made from wires
                        // are deleted with the first flag set to true.
                        polyBrep.DeletePolyFace(polyFace, true, true, true);
                    }
                }

                MakeFaceFromWiresUndo.ReSet();
            }

            if (MakeWireEdgeUndo != null)
            {
                for (ii = MakeWireEdgeUndo.Size - 1; ii >= 0; ii--)
                {
                    IwPolyEdge newPolyEdge = polyBrep.IDMappersGetPolyEdge(MakeWireEdgeUndo[ii]);
                    if (newPolyEdge != null)
                    {
                        polyBrep.DeleteWireEdge(newPolyEdge);
                    }
                }

                MakeWireEdgeUndo.ReSet();
            }

            // Each ID names an edge created when a vertex split an edge, and
            // RemoveVertexUnSplitPolyEdge joins it back; the removed element is discarded.
            if (MakeVertexSplitPolyEdgeUndo != null)
            {
                for (ii = MakeVertexSplitPolyEdgeUndo.Size - 1; ii >= 0; ii--)
                {
                    IwPolyEdge polyEdge = polyBrep.IDMappersGetPolyEdge(MakeVertexSplitPolyEdgeUndo[ii]);
                    polyBrep.RemoveVertexUnSplitPolyEdge(polyEdge, out _);
                }

                MakeVertexSplitPolyEdgeUndo.ReSet();
            }

            // DeleteStandalonePolyVertex expects a vertex without edges, so this step comes after
            // wire edges and edge splits are undone.
            if (MakeVerticesUndo != null)
            {
                for (ii = MakeVerticesUndo.Size - 1; ii >= 0; ii--)
                {
                    polyBrep.DeleteStandalonePolyVertex(polyBrep.IDMappersGetPolyVertex(MakeVerticesUndo[ii]));
                }

                MakeVerticesUndo.ReSet();
            }

            // For each (lamina edge ID, wire ID) pair, a wire is recreated on the edge with its
            // earlier ID, but only if the edge is still a lamina.
            if (RemoveWiresFromLaminasUndo != null)
            {
                for (ii = RemoveWiresFromLaminasUndo.Size - 1; ii >= 0; ii--)
                {
                    IwPolyEdge polyEdge = polyBrep.IDMappersGetPolyEdge(RemoveWiresFromLaminasUndo[ii].Key);
                    if (polyEdge != null && polyEdge.IsLamina())
                    {
                        polyBrep.CreateWireEdgeOnLaminaWithID(polyEdge, RemoveWiresFromLaminasUndo[ii].Value, out wireEdge);
                    }
                }

                RemoveWiresFromLaminasUndo.ReSet();
            }

            return IwModelerErrorCodes.Success;
        }

        /// <summary>
        /// Removes the attribute with attributeId from each face that has one. Unless UndoDisabled,
        /// it records (face ID, removed attribute) in RemoveFaceAttributesUndo so that Undo can
        /// re-add it. Faces without the attribute are neither changed nor recorded, and an empty
        /// array does nothing.
        /// </summary>
        public IwModelerErrorCodes RemoveAttributeFromFaces(IwTArray<IwPolyFace> faces, int attributeId)
        {
            foreach (IwPolyFace polyFace in faces)
            {
                IwAttribute attribute = polyFace.FindAttribute(attributeId);
                if (attribute != null)
                {
                    polyFace.RemoveAttribute(attribute);

                    // After removal, no attribute with this ID may remain on the face; a second
                    // one is flagged.
                    if (polyFace.FindAttribute(attributeId) != null)
                    {
                        IwAssert.Fails();
                    }

                    if (!UndoDisabled)
                    {
                        RemoveFaceAttributesUndoGet().Add(
                            new KeyValuePair<int, IwAttribute>(polyFace.UniqueId, attribute));
                    }
                }
            }

            return IwModelerErrorCodes.Success;
        }
    }
}
