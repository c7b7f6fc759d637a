/*
 * Mesh-editing operations on a polygon boundary representation that change its topology. They
 * split pairs of edges and join the new points across faces, move faces out into a new brep, and
 * delete faces, vertices or edges. After deleting faces they give bare lamina edges a wire
 * partner, then remove wires and standalone vertices left behind. SplitMeshAtEdges detaches edges
 * into laminas and splits their vertices, producing adjacentEdges and newToOldVertexMap in the
 * form BridgeEdges takes them, so the two can run in that order. When base.UndoDisabled is false,
 * several methods record unique IDs into the operation's undo lists.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;
using System;
using System.Collections.Generic;
using System.Linq;

#pragma warning disable CS1591

namespace Teltazo.SubCommands
{
    /// <summary>
    /// IwPolyModelingOperation is a class that inherits from IwUndoableOperation which has a  persistent contract ID.
    /// </summary>
    public abstract partial class IwPolyModelingOperation : IwUndoableOperation
    {
        /// <summary>
        /// Reads cutEdges as consecutive pairs, with cutParameters[i] giving the split position on
        /// cutEdges[i]. Each pair splits both edges and joins the two results with
        /// MakeEdgeSplitFace. An edge whose radial partner was split by an earlier pair is not
        /// split again; the piece now radial to that earlier edge is reused. Always returns
        /// Success.
        /// </summary>
        public IwModelerErrorCodes SplitEdgesAndSplitFaces(IwPolyBrep polyBrep, IwTArray<IwPolyEdge> cutEdges, IwTArray<double> cutParameters)
        {
            // Pairs are read as (i, i+1), so an odd count would leave the last edge without a
            // partner.
            IwAssert.IsTrue(cutEdges.Size % 2 == 0);
            // Maps the radial partner of each edge already split to that edge. Example: with
            // cutEdges = [a, b, c, d] and c == a.Radial, the first pair splits a and stores
            // a.Radial→a. The second pair then finds c here and takes a.Radial as its first edge
            // instead of splitting c again.
            Dictionary<IwPolyEdge, IwPolyEdge> dictionary = new Dictionary<IwPolyEdge, IwPolyEdge>();
            for (int i = 0; i < cutEdges.Size; i += 2)
            {
                IwPolyEdge edgeNew1 = null;
                IwPolyEdge edgeNew2 = null;
                IwPolyVertex vertexNew1 = null;
                IwPolyVertex vertexNew2 = null;
                IwPolyEdge iwPolyEdge = cutEdges[i];
                IwPolyEdge iwPolyEdge2 = cutEdges[i + 1];
                IwPolyEdge iwPolyEdge3 = null;
                // A hit means this edge's partner was already split in an earlier pair.
                if (dictionary.ContainsKey(iwPolyEdge))
                {
                    iwPolyEdge3 = dictionary[iwPolyEdge];
                }
                IwPolyEdge iwPolyEdge4 = null;
                if (dictionary.ContainsKey(iwPolyEdge2))
                {
                    iwPolyEdge4 = dictionary[iwPolyEdge2];
                }
                if (iwPolyEdge3 == null)
                {
                    // The partner is registered before the split, so a later pair that names it
                    // reuses this split.
                    if (iwPolyEdge.Radial != null)
                    {
                        dictionary.Add(iwPolyEdge.Radial, iwPolyEdge);
                    }
                    MakeVertexSplitEdge(polyBrep, iwPolyEdge, cutParameters[i], out edgeNew1, out vertexNew1, false);
                }
                else
                {
                    // Reuses the split made through the partner by taking the edge now radial to
                    // it.
                    edgeNew1 = iwPolyEdge3.Radial;
                }
                if (iwPolyEdge4 == null)
                {
                    if (iwPolyEdge2.Radial != null)
                    {
                        dictionary.Add(iwPolyEdge2.Radial, iwPolyEdge2);
                    }
                    MakeVertexSplitEdge(polyBrep, iwPolyEdge2, cutParameters[i + 1], out edgeNew2, out vertexNew2, false);
                }
                else
                {
                    edgeNew2 = iwPolyEdge4.Radial;
                }
                IwPolyEdge iwPolyEdge5;
                // Each pair produces exactly one MakeEdgeSplitFace call.
                MakeEdgeSplitFace(edgeNew1, edgeNew2, out iwPolyEdge5);
            }
            return IwModelerErrorCodes.Success;
        }

        /// <summary>
        /// Moves the given faces out of their brep into a new brep with the same tolerance. On an
        /// empty list it returns UnknownError and leaves extractedBrep null. All faces are assumed
        /// to share the first face's brep.
        /// </summary>
        public IwModelerErrorCodes ExtractFaces(IwTArray<IwPolyFace> facesToExtract, out IwPolyBrep extractedBrep)
        {
            extractedBrep = null;
            if (facesToExtract.Size == 0)
            {
                return IwModelerErrorCodes.UnknownError;
            }
            IwPolyBrep polyBrep = facesToExtract[0].PolyBrep;
            IwPolyBrep iwPolyBrep = new IwPolyBrep(polyBrep.Tolerance);
            polyBrep.MoveDetachedFacesAndMaintainID(facesToExtract, iwPolyBrep);
            if (!base.UndoDisabled)
            {
                // Undo data for the new brep is recorded before its ID mappers are regenerated.
                this.DeleteFacesUndoStreamsAddBrep(iwPolyBrep);
            }
            extractedBrep = iwPolyBrep;
            // Regenerated only after the faces have been moved in, so the mappers reflect the
            // extracted faces.
            extractedBrep.IDMappersRegenerate();
            return IwModelerErrorCodes.Success;
        }

        /// <summary>
        /// Deletes faces from the brep owning the first face; an empty list is a no-op that returns
        /// Success. Edges left as laminas without a radial partner then get a wire edge through
        /// CreateWireEdgeOnLamina, the same cleanup DeleteVertices and DeleteEdges run.
        /// </summary>
        public IwModelerErrorCodes DeleteFaces(IwTArray<IwPolyFace> facesToDelete)
        {
            if (facesToDelete.Size == 0)
            {
                return IwModelerErrorCodes.Success;
            }
            IwPolyBrep polyBrep = facesToDelete[0].PolyBrep;
            polyBrep.DeletePolyFaces(facesToDelete, false, true, true);
            IwTArray<IwPolyEdge> iwTArray = new IwTArray<IwPolyEdge>();
            // Collects every lamina edge of the whole brep, not only those bordering the deleted
            // faces.
            polyBrep.GetLaminaEdges(iwTArray);
            IwPolyEdge edgeNew = default(IwPolyEdge);
            foreach (IwPolyEdge item in iwTArray)
            {
                if (item.Radial == null)
                {
                    polyBrep.CreateWireEdgeOnLamina(item, out edgeNew);
                }
            }
            return IwModelerErrorCodes.Success;
        }

        /// <summary>
        /// Removes vertices by deleting every face around their edges, then the wire edges and
        /// standalone vertices that remain. An empty list returns Success without changes. Always
        /// returns Success.
        /// </summary>
        public IwModelerErrorCodes DeleteVertices(IwPolyBrep polyBrep, IwTArray<IwPolyVertex> verticesToDelete)
        {
            if (verticesToDelete.Size == 0)
            {
                return IwModelerErrorCodes.Success;
            }
            IwTArray<IwPolyEdge> iwTArray = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyVertex> iwTArray2 = new IwTArray<IwPolyVertex>();
            HashSet<IwPolyEdge> hashSet = new HashSet<IwPolyEdge>();
            foreach (IwPolyVertex item in verticesToDelete)
            {
                // Gathers the edges at each vertex into a set so shared edges are handled once.
                item.GetPolyEdges(iwTArray);
                foreach (IwPolyEdge item2 in iwTArray)
                {
                    // Non-manifold edges always go into the set.
                    if (!item2.IsManifold())
                    {
                        hashSet.Add(item2);
                        continue;
                    }
                    // A manifold edge is skipped when its Radial is already in the set, keeping
                    // one half of each radial pair.
                    if (hashSet.Contains(item2.Radial))
                    {
                        continue;
                    }
                    hashSet.Add(item2);
                }
            }
            IwTArray<IwPolyFace> iwTArray3 = new IwTArray<IwPolyFace>();
            IwPolyModelerFunctions.GetFacesSurroundingEdges(hashSet, iwTArray3);
            IwPolyEdge edgeNew = default(IwPolyEdge);
            // Face deletion and lamina cleanup happen only if some face surrounds the collected
            // edges.
            if (iwTArray3.Size > 0)
            {
                polyBrep.DeletePolyFaces(iwTArray3, false, true, true);
                IwTArray<IwPolyEdge> iwTArray4 = new IwTArray<IwPolyEdge>();
                polyBrep.GetLaminaEdges(iwTArray4);
                foreach (IwPolyEdge item3 in iwTArray4)
                {
                    if (item3.Radial == null)
                    {
                        polyBrep.CreateWireEdgeOnLamina(item3, out edgeNew);
                    }
                }
            }
            foreach (IwPolyEdge item4 in hashSet)
            {
                // Disposed edges, non-wire edges and edges with no start vertex are skipped,
                // because face deletion may already have removed or changed them.
                if (!item4.IsDisposed && item4.IsWire() && item4.StartVertex != null)
                {
                    polyBrep.DeleteWireEdge(item4);
                }
            }
            foreach (IwPolyVertex item5 in verticesToDelete)
            {
                // Only vertices left with no edges that still have a list owner are deleted; the
                // rest stay.
                if (!item5.IsDisposed && item5.IsStandaloneVertex() && item5.ListOwner != null)
                {
                    polyBrep.DeleteStandalonePolyVertex(item5);
                }
            }
            return IwModelerErrorCodes.Success;
        }

        /// <summary>
        /// Deletes edges by removing their surrounding faces, then the wire edges and vertices that
        /// are left over. iwTArray collects wire candidates, and iwTArray2 collects their end
        /// vertices without duplicates. An empty list returns Success. The brep is taken from the
        /// first edge.
        /// </summary>
        public IwModelerErrorCodes DeleteEdges(IwTArray<IwPolyEdge> edgesToDelete)
        {
            if (edgesToDelete.Size == 0)
            {
                return IwModelerErrorCodes.Success;
            }
            IwTArray<IwPolyEdge> iwTArray = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyVertex> iwTArray2 = new IwTArray<IwPolyVertex>();
            HashSet<IwPolyEdge> hashSet = edgesToDelete.CreateHashSet();
            
            foreach (IwPolyEdge item in edgesToDelete)
            {
                // An edge's radial partner becomes a candidate only when the partner is not itself
                // in the input. This keeps a single candidate for a pair listed twice.
                if (item.Radial != null && !hashSet.Contains(item.Radial))
                {
                    iwTArray.Add(item.Radial);
                    iwTArray2.AddUnique(item.StartVertex);
                    iwTArray2.AddUnique(item.EndVertex);
                }
                // An input wire edge is added unless it or its Radial was already collected.
                if (item.IsWire() && !iwTArray.DoesContainElement(item))
                {
                    IwPolyEdge iwPolyEdge = item.Radial;
                    if (iwPolyEdge != null && iwTArray.DoesContainElement(iwPolyEdge))
                    {
                        continue;
                    }
                    if (item.IsWire())
                    {
                        iwTArray.Add(item);
                    }
                    iwTArray2.AddUnique(item.StartVertex);
                    iwTArray2.AddUnique(item.EndVertex);
                }
            }
            IwPolyBrep polyBrep = edgesToDelete[0].PolyBrep;
            IwTArray<IwPolyFace> iwTArray3 = new IwTArray<IwPolyFace>();
            // Faces are gathered around the input edges themselves, not around the candidates.
            IwPolyModelerFunctions.GetFacesSurroundingEdges(edgesToDelete, iwTArray3);
            IwPolyEdge edgeNew = default(IwPolyEdge);
            if (iwTArray3.Size > 0)
            {
                polyBrep.DeletePolyFaces(iwTArray3, false, true, true);
                IwTArray<IwPolyEdge> iwTArray4 = new IwTArray<IwPolyEdge>();
                polyBrep.GetLaminaEdges(iwTArray4);
                foreach (IwPolyEdge item2 in iwTArray4)
                {
                    if (item2.Radial == null)
                    {
                        polyBrep.CreateWireEdgeOnLamina(item2, out edgeNew);
                    }
                }
            }
            foreach (IwPolyEdge item3 in iwTArray)
            {
                // Candidates that face deletion already disposed, turned non-wire or detached are
                // skipped.
                if (!item3.IsDisposed && item3.IsWire() && item3.StartVertex != null)
                {
                    polyBrep.DeleteWireEdge(item3);
                }
            }
            foreach (IwPolyVertex item4 in iwTArray2)
            {
                // Vertices are removed only once they have become standalone and still have a list
                // owner.
                if (!item4.IsDisposed && item4.IsStandaloneVertex() && item4.ListOwner != null)
                {
                    polyBrep.DeleteStandalonePolyVertex(item4);
                }
            }
            return IwModelerErrorCodes.Success;
        }

        /// <summary>
        /// Detaches the mesh along splitEdges in three passes. First it gives bare laminas a wire
        /// partner. Then it turns each edge into a lamina, storing its former partner in
        /// adjacentEdges[i]. Finally it splits the end vertices by splitFaces, filling
        /// oldToNewVertexMap and newToOldVertexMap. When optVertexMovements is given, it holds
        /// per-edge movement vectors. Edges and vertices whose movement is within tolerance are
        /// left joined.
        /// </summary>
        public IwModelerErrorCodes SplitMeshAtEdges(IwTArray<IwPolyEdge> splitEdges, IwTArray<IwPolyFace> splitFaces, bool leaveWireEdgesOnLaminas, bool splitForExtractMerge, IwTArray<IwPolyEdge> adjacentEdges, Dictionary<IwPolyEdge, IwVector3d> optVertexMovements, Dictionary<IwPolyVertex, IwPolyVertex> oldToNewVertexMap, Dictionary<IwPolyVertex, IwPolyVertex> newToOldVertexMap)
        {
            // Only oldToNewVertexMap is cleared; newToOldVertexMap keeps any entries the caller
            // passes in.
            oldToNewVertexMap.Clear();
            IwTArray<IwPolyVertex> iwTArray = new IwTArray<IwPolyVertex>();
            IwPolyEdge edgeNew = default(IwPolyEdge);
            if (!splitForExtractMerge)
            {
                // Ensures each split edge has a Radial before the detach pass, which asserts on a
                // missing one. This step is skipped when splitting for extract/merge.
                foreach (IwPolyEdge item in splitEdges)
                {
                    if (item.Radial == null)
                    {
                        item.PolyBrep.CreateWireEdgeOnLamina(item, out edgeNew);
                    }
                }
            }
            // adjacentEdges is indexed in parallel with splitEdges, both here and in BridgeEdges.
            adjacentEdges.SetSize(splitEdges.Size);
            IwPolyEdge edgeNew2 = default(IwPolyEdge);
            int i;
            for (i = 0; i < splitEdges.Size; i++)
            {
                IwVector3d iwVector3d = new IwVector3d(0.0, 0.0, 0.0);
                IwVector3d vec = new IwVector3d(0.0, 0.0, 0.0);
                IwPolyEdge iwPolyEdge = splitEdges[i];
                if (optVertexMovements != null && optVertexMovements.ContainsKey(iwPolyEdge))
                {
                    iwVector3d = optVertexMovements[iwPolyEdge];
                    if (optVertexMovements.ContainsKey(iwPolyEdge.CCWPolyEdge))
                    {
                        vec = optVertexMovements[iwPolyEdge.CCWPolyEdge];
                        // When the movements for the edge and for its CCWPolyEdge are both below
                        // tolerance, the edge stays attached. Only its Radial is reported as the
                        // adjacent edge.
                        if (iwVector3d.Length() < iwPolyEdge.Tolerance && vec.Length() < iwPolyEdge.Tolerance)
                        {
                            adjacentEdges[i] = iwPolyEdge.Radial;
                            continue;
                        }
                    }
                }
                bool flag = iwPolyEdge.IsLamina() || iwPolyEdge.IsWire();
                // In extract/merge mode, edges that are already lamina or wire are left as they
                // are.
                if (!splitForExtractMerge || !flag)
                {
                    if (iwPolyEdge.Radial != null)
                    {
                        adjacentEdges[i] = iwPolyEdge.Radial;
                        if (!base.UndoDisabled)
                        {
                            // Stores the (edge, former partner) unique-ID pair so undo can rejoin
                            // them.
                            this.MakeLaminaEdgesUndoGet().Add(new KeyValuePair<int, int>(iwPolyEdge.UniqueId, adjacentEdges[i].UniqueId));
                        }
                    }
                    else
                    {
                        IwAssert.Fails();
                    }

                    // Any wire half created by MakeLamina is recorded so undo can remove it.
                    iwPolyEdge.MakeLamina(leaveWireEdgesOnLaminas, out edgeNew2);
                    if (edgeNew2 != null && !base.UndoDisabled)
                    {
                        this.NewWireEdgeHalfsUndoGet().Add(edgeNew2.UniqueId);
                    }
                }
            }

            // Set of faces that decides which side of each vertex moves to a new vertex.
            HashSet<IwPolyFace> hashSet = new HashSet<IwPolyFace>();
            foreach (IwPolyFace item2 in splitFaces)
            {
                hashSet.Add(item2);
            }
            for (i = 0; i < splitEdges.Size; i++)
            {
                IwVector3d iwVector3d2 = new IwVector3d(0.0, 0.0, 0.0);
                IwVector3d iwVector3d3 = new IwVector3d(0.0, 0.0, 0.0);
                IwPolyEdge iwPolyEdge2 = splitEdges[i];
                if (optVertexMovements != null)
                {
                    if (optVertexMovements.ContainsKey(iwPolyEdge2))
                    {
                        iwVector3d2 = optVertexMovements[iwPolyEdge2];
                    }

                    if (optVertexMovements.ContainsKey(iwPolyEdge2.CCWPolyEdge))
                    {
                        iwVector3d3 = optVertexMovements[iwPolyEdge2.CCWPolyEdge];
                    }
                }
                // A null movement map splits every start vertex. Otherwise the start vertex is
                // split only when the edge's own movement exceeds tolerance. Example: length 0.5
                // against tolerance 0.001 splits it; a zero vector does not.
                if (optVertexMovements == null || iwVector3d2.Length() > iwPolyEdge2.Tolerance)
                {
                    IwPolyVertex startVertex = iwPolyEdge2.StartVertex;
                    // iwTArray is refilled with the vertices produced by splitting startVertex.
                    startVertex.MakeLamanaSplitByFaces(hashSet, iwTArray);
                    if (iwTArray.Size > 1)
                    {
                        if (splitForExtractMerge)
                        {
                            // In extract/merge mode, extra vertices are glued onto the first until
                            // one remains. The message is raised whenever more than one came out.
                            while (iwTArray.Size > 1)
                            {
                                iwPolyEdge2.PolyBrep.GlueVertices(iwTArray[0], iwTArray.LastElement, null, null);
                                iwTArray.RemoveLast();
                            }
                        }
                        IwAssert.Message("Possible Issue in Split Edges");
                    }
                    foreach (IwPolyVertex item3 in iwTArray)
                    {
                        // A vertex reached through several split edges is mapped only once.
                        if (!oldToNewVertexMap.ContainsKey(startVertex))
                        {
                            // Edges are swapped only while this edge still refers to the old
                            // vertex after the split.
                            if (iwPolyEdge2.StartVertex == startVertex)
                            {
                                startVertex.SwapVertexEdges(item3);
                            }

                            oldToNewVertexMap.Add(startVertex, item3);
                            newToOldVertexMap.Add(item3, startVertex);
                            if (!base.UndoDisabled)
                            {
                                this.SplitVerticesUndoGet().Add(new KeyValuePair<int, int>(item3.UniqueId, startVertex.UniqueId));
                            }
                        }
                    }
                }
                // The end vertex is tested against the movement stored for CCWPolyEdge rather than
                // for this edge.
                if (optVertexMovements == null || iwVector3d3.Length() > iwPolyEdge2.Tolerance)
                {
                    IwPolyVertex endVertex = iwPolyEdge2.EndVertex;
                    endVertex.MakeLamanaSplitByFaces(hashSet, iwTArray);
                    if (iwTArray.Size > 1)
                    {
                        if (splitForExtractMerge)
                        {
                            while (iwTArray.Size > 1)
                            {
                                iwPolyEdge2.PolyBrep.GlueVertices(iwTArray[0], iwTArray.LastElement, null, null);
                                iwTArray.RemoveLast();
                            }
                        }
                        IwAssert.Message("Possible Issue in Split Edges");
                    }
                    foreach (IwPolyVertex item4 in iwTArray)
                    {
                        if (!oldToNewVertexMap.ContainsKey(endVertex))
                        {
                            if (iwPolyEdge2.EndVertex == endVertex)
                            {
                                endVertex.SwapVertexEdges(item4);
                            }

                            // Both maps are checked again before adding, so neither gains a
                            // duplicate key here.
                            if (!oldToNewVertexMap.ContainsKey(endVertex) && !newToOldVertexMap.ContainsKey(item4))
                            {
                                oldToNewVertexMap.Add(endVertex, item4);
                                newToOldVertexMap.Add(item4, endVertex);
                            }
                            if (!base.UndoDisabled)
                            {
                                this.SplitVerticesUndoGet().Add(new KeyValuePair<int, int>(item4.UniqueId, endVertex.UniqueId));
                            }
                        }
                    }
                }
            }
            return IwModelerErrorCodes.Success;
        }

        /// <summary>
        /// Builds one face in the shell from a loop of lamina and wire edges. When undo is on, the
        /// face's ID goes to the MakeFaces undo list. Returns Success even when no face is created.
        /// </summary>
        public IwModelerErrorCodes MakeFaceWithEdges(IwPolyBrep polyBrep, IwPolyShell shell, IwTArray<IwPolyEdge> edgeLoop)
        {
            polyBrep.MakePolyFaceFromLaminaAndWireEdges(shell, edgeLoop, out IwPolyFace polyFaceNew);
            if (!base.UndoDisabled && polyFaceNew != null)
            {
                this.MakeFacesUndoGet().Add(polyFaceNew.UniqueId);
            }
            return IwModelerErrorCodes.Success;
        }

        /// <summary>
        /// Merges the two edges that start at a vertex and drops the vertex. Any other edge count
        /// only asserts; either way the result is Success. Being static, it records nothing for
        /// undo.
        /// </summary>
        public static IwModelerErrorCodes RemoveVertexUnsplitPolyEdge(IwPolyBrep polyBrep, IwPolyVertex vertex)
        {
            IwTArray<IwPolyEdge> iwTArray = new IwTArray<IwPolyEdge>();
            vertex.GetStartingPolyEdges(iwTArray);
            _ = vertex.Point;
            if (iwTArray.Size == 2)
            {
                polyBrep.RemoveVertexUnSplitPolyEdge(iwTArray[0], out IwPolyEdge edgeRemoved);
            }
            else
            {
                IwAssert.Fails();
            }
            return IwModelerErrorCodes.Success;
        }

        /// <summary>
        /// Same as MakeFaceWithEdges, but the face's ID goes to the MakeFacesUndoFirst list
        /// instead.
        /// </summary>
        public IwModelerErrorCodes MakeFaceWithEdgesFirst(IwPolyBrep polyBrep, IwPolyShell shell, IwTArray<IwPolyEdge> edgeLoop)
        {
            polyBrep.MakePolyFaceFromLaminaAndWireEdges(shell, edgeLoop, out IwPolyFace polyFaceNew);
            if (!base.UndoDisabled && polyFaceNew != null)
            {
                this.MakeFacesUndoFirstGet().Add(polyFaceNew.UniqueId);
            }
            return IwModelerErrorCodes.Success;
        }

        /// <summary>
        /// Fills the gap between each split edge and its adjacentEdges[i] with a quad face. It uses
        /// newToOldVertexMap to reach the original vertices, then sews all new boundary edges by
        /// topology. With symmetryCrossing, an edge lying in one symmetry plane is not bridged: if
        /// its adjacent edge is a wire, both wires are removed; otherwise the edge is left alone.
        /// </summary>
        public IwModelerErrorCodes BridgeEdges(IwPolyBrep polyBrep, IwTArray<IwPolyEdge> splitEdges, IwTArray<IwPolyEdge> adjacentEdges, bool symmetryCrossing, Dictionary<IwPolyVertex, IwPolyVertex> newToOldVertexMap)
        {
            
            IwTArray<IwPolyEdge> iwTArray = new IwTArray<IwPolyEdge>();
            IwPolyEdge newWireEdge = default(IwPolyEdge);
            IwPolyEdge folderWireEdge = default(IwPolyEdge);
            IwPolyEdge face1Edge = default(IwPolyEdge);
            IwPolyEdge face2Edge = default(IwPolyEdge);
            for (int i = 0; i < splitEdges.Size; i++)
            {
                IwPolyEdge iwPolyEdge = splitEdges[i];
                if (symmetryCrossing)
                {
                    // An edge lies in a symmetry plane when both its vertices are on the same Z, X
                    // or Y symmetry plane.
                    if ((iwPolyEdge.StartVertex.IsOnSymmetryZPlane && iwPolyEdge.EndVertex.IsOnSymmetryZPlane) || (iwPolyEdge.StartVertex.IsOnSymmetryXPlane && iwPolyEdge.EndVertex.IsOnSymmetryXPlane) || (iwPolyEdge.StartVertex.IsOnSymmetryYPlane && iwPolyEdge.EndVertex.IsOnSymmetryYPlane))
                    {
                        IwPolyEdge iwPolyEdge2 = adjacentEdges[i];
                        if (!iwPolyEdge2.IsWire())
                        {
                            continue;
                        }
                        if (iwPolyEdge.IsWire())
                        {
                            polyBrep.DeleteWireEdge(iwPolyEdge);
                        }
                        else
                        {
                            polyBrep.RemoveAnyWireFromLamina(iwPolyEdge);
                        }
                        polyBrep.DeleteWireEdge(iwPolyEdge2);
                        continue;
                    }
                }
                polyBrep.RemoveAnyWireFromLamina(iwPolyEdge);
                IwPolyVertex startVertex = iwPolyEdge.StartVertex;
                IwPolyVertex endVertex = iwPolyEdge.EndVertex;
                // Vertices created by the split map back to the originals. A vertex that was never
                // split stands for itself.
                if (!newToOldVertexMap.TryGetValue(startVertex, out IwPolyVertex value))
                {
                    value = startVertex;
                }
                if (!newToOldVertexMap.TryGetValue(endVertex, out IwPolyVertex value2))
                {
                    value2 = endVertex;
                }
                IwPolyEdge iwPolyEdge3 = adjacentEdges[i];
                // No adjacent edge means nothing to bridge for this index.
                if (iwPolyEdge3 == null)
                {
                    continue;
                }
                polyBrep.RemoveAnyWireFromLamina(iwPolyEdge3);
                // An edge still radial to its adjacent edge was never detached, so no quad is
                // needed.
                if (iwPolyEdge.Radial == iwPolyEdge3)
                {
                    continue;
                }
                // Quad corners run old start, old end, new end, new start. Example: with split
                // edge S'→E' mapped back to S and E, the quad is S, E, E', S'.
                polyBrep.CreateQuadPolyFromVertices(iwPolyEdge.PolyFace.PolyShell, value, value2, endVertex, startVertex, out newWireEdge, out folderWireEdge, out face1Edge, out face2Edge);
                if (newWireEdge != null && newWireEdge.PolyFace != null)
                {
                    // The new quad's face ID is recorded in the MakeFaces undo list.
                    this.MakeFacesUndoGet().Add(newWireEdge.PolyFace.UniqueId);
                }
                if (face1Edge != null && iwPolyEdge != null)
                {
                    // Attaches the quad's side to the split edge, copying the face's persistent ID
                    // when the brep freezes IDs.
                    polyBrep.GlueSimple(face1Edge, iwPolyEdge);
                    if (polyBrep.FreezePersistentID)
                    {
                        face1Edge.PolyFace.PersistentID = iwPolyEdge.PolyFace.PersistentID;
                    }
                    // The SubD attribute of the split edge's CCW neighbour is copied to
                    // face1Edge's CW neighbour and that neighbour's radial.
                    EdgeSubDAttr edgeSubDAttr = iwPolyEdge.CCWPolyEdge.GetSubDAttribute();
                    if (edgeSubDAttr != null)
                    {
                        face1Edge.CWPolyEdge.AddSubDAttribute(edgeSubDAttr);
                        if (face1Edge.CWPolyEdge.Radial != null)
                        {
                            face1Edge.CWPolyEdge.Radial.AddSubDAttribute(edgeSubDAttr);
                        }
                    }
                    // Carries over a BrepConstraintAttribute found by ID 325 on the split edge.
                    if (iwPolyEdge.FindAttribute(325) is BrepConstraintAttribute attr)
                    {
                        face1Edge.AddAttribute(attr);
                    }
                }
                if (iwPolyEdge3 != null && newWireEdge != null)
                {
                    if (iwPolyEdge3.FindAttribute(325) is BrepConstraintAttribute attr2)
                    {
                        newWireEdge.AddAttribute(attr2);
                    }
                    // A wire adjacent edge is replaced by the quad's edge, which then stands in
                    // adjacentEdges[i] and waits for sewing. A non-wire adjacent edge is glued to
                    // the quad's edge directly.
                    if (iwPolyEdge3.IsWire())
                    {
                        polyBrep.DeleteWireEdge(iwPolyEdge3);
                        iwTArray.Add(newWireEdge);
                        adjacentEdges[i] = newWireEdge;
                    }
                    else
                    {
                        polyBrep.GlueSimple(iwPolyEdge3, newWireEdge);
                    }
                }
                if (face2Edge != null)
                {
                    iwTArray.Add(face2Edge);
                }
                if (folderWireEdge != null)
                {
                    iwTArray.Add(folderWireEdge);
                }
            }
            // Sews all collected edges at the brep tolerance using topology only; the results are
            // discarded, and the method returns Success.
            polyBrep.SewWithTopologyOnly(iwTArray, polyBrep.Tolerance, true, false, 0.0, out var sewResult, out var _);
            return IwModelerErrorCodes.Success;
        }
    }
}
