/*
 * Duplicates each group of faces in a poly brep and can join every copy to its source with
 * bridging faces. Each group is copied into a scratch brep, flipped if bridging, and copied back
 * into the working brep. The two copy maps are then chained to find the final counterpart of each
 * original object. MoveVertices shifts the copy by the stored offsets, open edges are bridged and
 * given wire edges, and created face ids go to the undo list.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using System;
using System.Collections.Generic;
using System.Linq;
using VPGAApplicationTools;
using VPGASubObjectCommands;

namespace Teltazo.VPGASubObjectCommands
{
    /// <summary>
    /// Of the fields declared here only m_makeBridge is serialized, so a deserialized instance has
    /// no face groups and its execution changes nothing.
    /// </summary>
    [Serializable]
    public class IwCloneFacesPMO : IwMoveVerticesPMO
    {
        /// <summary>
        /// Each group is cloned in its own pass of the execution loop, selected by index.
        /// </summary>
        [NonSerialized]
        protected IwTGroups<IwPolyFace> m_facesToClone;
        /// <summary>
        /// When true, copies are flipped before insertion and bridged to the open boundary of their
        /// source faces.
        /// </summary>
        protected bool m_makeBridge;
        [NonSerialized]
        public IwTArray<IwPolyFace> m_newFaces = new IwTArray<IwPolyFace>();
        [NonSerialized]
        public Dictionary<Object, Object> m_forwardPointers = new Dictionary<object, object>();

        /// <summary>
        /// Offsets are keyed by edge, but execution uses only each key's start vertex to find the
        /// vertex to move.
        /// </summary>
        public IwCloneFacesPMO(IwTGroups<IwPolyFace> faceGroups, bool makeBridge, Dictionary<IwPolyEdge, IwVector3d> vertexMovements)
            : base(vertexMovements, false)
        {
            m_facesToClone = new IwTGroups<IwPolyFace>(faceGroups);
            m_makeBridge = makeBridge;
        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
        {
            // Receives the output of CreateWireEdgeOnLamina, which is not used afterwards.
            IwPolyEdge dummy = null;
            // Null after deserialization, in which case execution returns Success without touching
            // the brep.
            if (m_facesToClone != null)
            {
                m_newFaces.ReSet();
                IwTArray<IwPolyFace> faceList = new IwTArray<IwPolyFace>();
                IwTArray<IwPolyFace> newFaces = new IwTArray<IwPolyFace>();
                IwTArray<IwPolyEdge> edgeList = new IwTArray<IwPolyEdge>();
                // Gathers the offsets re-keyed onto copies from every group.
                Dictionary<IwPolyEdge, IwVector3d> clonedMovements = new Dictionary<IwPolyEdge, IwVector3d>();
                for (int i = 0; i < m_facesToClone.Size; ++i)
                {
                    m_facesToClone.GetObjectsInGroup(i, faceList);
                    // Boundary edges of the original group, taken before copying, so bridging can
                    // use them later.
                    IwPolyModelerFunctions.GetEdgesSurroundingFaces(faceList, edgeList);

                    // copy the faces to be cloned
                    IwPolyBrep newBrep = new IwPolyBrep(polyBrep.Tolerance);
                    // Maps original objects to their scratch-brep copies.
                    Dictionary<Object, Object> newVertexMap = new Dictionary<object, object>();
                    // Maps scratch-brep objects to their copies in the working brep.
                    Dictionary<Object, Object> facesMap = new Dictionary<object, object>();
                    newBrep.CopyFacesFrom(polyBrep, faceList, true, true, null, newVertexMap, false, false);

                    // create the faces in the target PolyBrep
                    newBrep.GetPolyFaces(newFaces);

                    if (m_makeBridge)
                    {
                        foreach (IwPolyFace f in newFaces)
                        {
                            // Flipping in the scratch brep gives the inserted copies the reversed
                            // orientation that bridging works with.
                            f.ReverseOrientation();
                        }
                    }

                    polyBrep.CopyFacesFrom(newBrep, newFaces, true, true, null, facesMap, true, false);

                    IwTArray<int> createdFaceIds = new IwTArray<int>();
                    foreach (IwPolyFace f in newFaces)
                    {
                        IwPolyFace f2 = facesMap[f] as IwPolyFace;
                        createdFaceIds.Add(f2.UniqueId);
                    }
                    // Chains the maps: original vertex A maps to scratch A', and A' maps to
                    // working A'', so A → A'' is recorded.
                    foreach (KeyValuePair<Object,Object> kvp in newVertexMap)
                    {
                        Object key = kvp.Key;
                        Object value = kvp.Value;
                        Object o = facesMap[value];
                        m_forwardPointers[key] = o;
                    }             
                    // Registers the new face ids so undo can remove them.
                    MakeFacesUndoGet.Append(createdFaceIds);

                    // move the given vertices
                    Dictionary<IwPolyEdge, IwVector3d> vertexMovements = new Dictionary<IwPolyEdge, IwVector3d>();
                    foreach (KeyValuePair<IwPolyEdge, IwVector3d> kvp in m_vertexMovements)
                    {
                        IwPolyVertex startVertex = kvp.Key.StartVertex;
                        // An offset whose start vertex lies outside this group's copy is left out
                        // for this group.
                        if (newVertexMap.ContainsKey(startVertex))
                        {
                            IwPolyVertex cloneredStartVertex = newVertexMap[startVertex] as IwPolyVertex;
                            IwPolyVertex realStartVertex = facesMap[cloneredStartVertex] as IwPolyVertex;
                            // The copied vertex's FirstPolyEdge becomes the key under which its
                            // offset is applied.
                            IwPolyEdge newPolyEdge = realStartVertex.FirstPolyEdge;
                            vertexMovements.Add(newPolyEdge, kvp.Value);
                            clonedMovements.Add(newPolyEdge, kvp.Value);
                        }
                    }
                    // The offsets are applied through ones keyed on edges of the clone, so only cloned
                    // vertices move and originals stay put. The stored offsets are kept for the
                    // next group, and an edge whose start vertex is not in this group's copy is
                    // skipped.
                    MoveVertices(vertexMovements, null, false);

                    if (m_makeBridge)
                    {
                        IwTArray<IwPolyEdge> targetEdges = new IwTArray<IwPolyEdge>();
                        IwTArray<IwPolyEdge> sourceEdges = new IwTArray<IwPolyEdge>();

                        Dictionary<IwPolyVertex, IwPolyVertex> newPinnedVerts = new Dictionary<IwPolyVertex, IwPolyVertex>();

                        // copy the edges to be bridged
                        foreach (IwPolyEdge e in edgeList)
                        {
                            // Only edges of the original group for which IsLamina holds get
                            // bridged.
                            if (e.IsLamina())
                            {
                                // The original edge is the bridge target and its copy in the
                                // working brep is the source.
                                IwPolyEdge targetEdge = newVertexMap[e] as IwPolyEdge;
                                IwPolyEdge sourceEdge = facesMap[targetEdge] as IwPolyEdge;
                                targetEdges.Add(e);
                                sourceEdges.Add(sourceEdge);
                                // A start vertex shared by several lamina edges keeps the first
                                // pairing only.
                                if (!newPinnedVerts.ContainsKey(sourceEdge.StartVertex))
                                {
                                    newPinnedVerts.Add(sourceEdge.StartVertex, e.EndVertex);
                                }
                            }
                        }
                        // Skips bridging when the group has no lamina edges.
                        if (targetEdges.Size > 0)
                        {
                            BridgeEdges(polyBrep, sourceEdges, targetEdges, false, newPinnedVerts);
                        }
                    }
                    IwTArray<IwPolyEdge> allEdges = new IwTArray<IwPolyEdge>(); 
                    foreach (IwPolyFace f in newFaces)
                    {
                        IwPolyFace realFace = facesMap[f] as IwPolyFace;
                        if (realFace == null)
                        {
                            IwAssert.Message("Failure in Clone");
                        }
                        m_newFaces.Add(realFace);
                        realFace.GetPolyEdges(allEdges);

                        foreach (IwPolyEdge edge in allEdges)
                        {
                            // Open edges of each copied face receive a wire edge.
                            if (edge.IsLamina())
                            {                                
                                polyBrep.CreateWireEdgeOnLamina(edge, ref dummy);
                            }
                        }
                    }
                }
                // The clones' offsets of all groups replace the stored ones, for the caller's snap.
                m_vertexMovements = clonedMovements;
            }
            // Success is returned whether or not any group was cloned.
            return IwModelerErrorCodes.Success;
        }
    }
}
