/*
 * Disconnects groups of faces from the rest of a poly brep along their boundary edges, moves the
 * split vertices, and then bridges the old boundary to the new edges. Each group in
 * m_facesToDisconnect goes through the same sequence: release reference constraints, split with
 * SplitMeshAtEdges, strip constraint attributes, log the new geometry, move vertices with the
 * inherited movement table, clean flags, and call BridgeEdges. The static helpers find a face
 * group's interior vertices, interior edges and touching vertices. Undo runs the base undo, then
 * restores the reference constraints released here.
 */
using System;
using System.Collections.Generic;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{
    [Serializable]
    [PersistedContract("psiw.subcommands.iwsplitmovebridgepmo", 1)]
    public class IwSplitMoveBridgePMO : IwMoveVerticesPMO
    {
        /// <summary>
        /// Face groups to split off, one group per index; not serialized, and left null by the
        /// parameterless constructor.
        /// </summary>
        [NonSerialized]
        protected IwTGroups<IwPolyFace> m_facesToDisconnect;

        /// <summary>
        /// When set, boundary vertices keep their symmetry-plane flags during flag cleanup, and the
        /// flag is passed on to BridgeEdges.
        /// </summary>
        [PersistedField(1)]
        protected bool m_symmetryCrossing;

        /// <summary>
        /// UniqueIds of vertices whose reference constraint was released, accumulated over all
        /// groups and replayed by Undo; null until the first such vertex.
        /// </summary>
        [PersistedField(2)]
        private IwTArray<int> m_undoRemoveReferenceVertices;

        /// <summary>
        /// ConstrainedMove is set to false through the base constructor, and ExecuteCommandInternal
        /// also passes false to MoveVertices.
        /// </summary>
        public IwSplitMoveBridgePMO(IwTGroups<IwPolyFace> facesToDisconnect,
                                    Dictionary<IwPolyEdge, IwVector3d> vertexMovements,
                                    bool symmetryCrossing)
            : base(vertexMovements, false)
        {
            m_symmetryCrossing = symmetryCrossing;
            m_facesToDisconnect = new IwTGroups<IwPolyFace>(facesToDisconnect);
        }

        public IwSplitMoveBridgePMO() { }

        /// <summary>
        /// Returns true when every face around pVert is in faceHash, stopping at the first face
        /// outside it; a vertex with no faces returns true. Example: a vertex shared by four quads,
        /// three of them in the set, returns false.
        /// </summary>
        private static bool IsFacesSurroundVertex(IwPolyVertex pVert, HashSet<IwPolyFace> faceHash)
        {
            bool isSurround = true;
            IwTArray<IwPolyFace> pFacesSurroundg = new IwTArray<IwPolyFace>();
            pVert.GetPolyFaces(pFacesSurroundg);
            int numFaces = pFacesSurroundg.Size;
            for (int j = 0; j < numFaces; j++)
            {
                IwPolyFace pFace = pFacesSurroundg[j];
                if (!faceHash.Contains(pFace))
                {
                    isSurround = false;
                    break;
                }
            }
            return isSurround;
        }

        /// <summary>
        /// Finds the group's interior vertices, those whose whole fan of faces lies in pFaces;
        /// polyVertHash ensures each shared vertex is tested and added once. Example: for a 2x2
        /// block of quads inside a larger mesh, only the centre vertex of the nine qualifies.
        /// </summary>
        private static void GetFacesSurroundVertices(IwTArray<IwPolyFace> pFaces, IwTArray<IwPolyVertex> surroundVerts)
        {
            surroundVerts.ReSet();

            HashSet<IwPolyFace> polyFaceHash = new HashSet<IwPolyFace>();
            int numFaces = pFaces.Size;
            for (int j = 0; j < numFaces; j++)
            {
                IwPolyFace pFace = pFaces[j];
                polyFaceHash.Add(pFace);
            }

            HashSet<IwPolyVertex> polyVertHash = new HashSet<IwPolyVertex>();
            IwTArray<IwPolyVertex> pFaceVerts = new IwTArray<IwPolyVertex>();
            for (int j = 0; j < numFaces; j++)
            {
                pFaces[j].GetPolyVertices(pFaceVerts);
                int numVerts = pFaceVerts.Size;
                for (int k = 0; k < numVerts; k++)
                {
                    IwPolyVertex pVert = pFaceVerts[k];
                    if (!polyVertHash.Contains(pVert))
                    {
                        polyVertHash.Add(pVert);
                        if (IsFacesSurroundVertex(pVert, polyFaceHash))
                        {
                            surroundVerts.Add(pVert);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The IwHashArray is built over touchingVerts, and the caller reads touchingVerts
        /// afterwards, so AddUnique fills the output; a vertex shared by several faces appears
        /// once.
        /// </summary>
        private static void GetVerticesTouchingFaces(IwTArray<IwPolyFace> pFaces, IwTArray<IwPolyVertex> touchingVerts)
        {
            touchingVerts.ReSet();

            IwHashArray<IwPolyVertex> touchingVertsUnique = new IwHashArray<IwPolyVertex>(touchingVerts, 20);
            IwTArray<IwPolyVertex> tempPolyVerts = new IwTArray<IwPolyVertex>();
            int numFaces = pFaces.Size;
            for (int j = 0; j < numFaces; j++)
            {
                pFaces[j].GetPolyVertices(tempPolyVerts);
                int numVerts = tempPolyVerts.Size;
                for (int k = 0; k < numVerts; k++)
                {
                    IwPolyVertex vert = tempPolyVerts[k];
                    touchingVertsUnique.AddUnique(vert);
                }
            }
        }

        /// <summary>
        /// Finds interior edges: a half edge qualifies when its radial exists and its radial's face
        /// is in the set. Both are added and hashed as a pair, so the radial is skipped when its
        /// own face is visited; boundary edges and edges without a radial are left out. Example:
        /// two adjacent quads have eight half edges, and only the shared edge's two end up in
        /// surroundEs.
        /// </summary>
        private static void GetFacesSurroundEdges(IwTArray<IwPolyFace> Faces, IwTArray<IwPolyEdge> surroundEs)
        {
            surroundEs.ReSet();

            HashSet<IwPolyFace> polyFaceHash = new HashSet<IwPolyFace>();
            int numFaces = Faces.Size;
            for (int j = 0; j < numFaces; j++)
            {
                IwPolyFace pFace = Faces[j];
                polyFaceHash.Add(pFace);
            }

            HashSet<IwPolyEdge> polyEdgeHash = new HashSet<IwPolyEdge>();
            IwTArray<IwPolyEdge> pFaceEs = new IwTArray<IwPolyEdge>();
            for (int j = 0; j < numFaces; j++)
            {
                Faces[j].GetPolyEdges(pFaceEs);
                int numVerts = pFaceEs.Size;
                for (int k = 0; k < numVerts; k++)
                {
                    IwPolyEdge pEdge = pFaceEs[k];
                    if (!polyEdgeHash.Contains(pEdge))
                    {
                        IwPolyEdge radial = pEdge.Radial;
                        if (radial != null)
                        {
                            IwPolyFace radialFace = radial.PolyFace;
                            if (polyFaceHash.Contains(radialFace))
                            {
                                polyEdgeHash.Add(pEdge);
                                polyEdgeHash.Add(radial);
                                surroundEs.Add(pEdge);
                                surroundEs.Add(radial);
                            }
                        }
                    }
                }
            }
        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
        {
            // These containers are created once and reset or cleared per group, except
            // pLoggedVertices, which keeps every vertex logged so far across all groups.
            IwTArray<IwPolyFace> pFaces = new IwTArray<IwPolyFace>();
            IwTArray<IwPolyEdge> edgesSurroundingFaces = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> newEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> pSurroundEdges = new IwTArray<IwPolyEdge>();

            Dictionary<IwPolyVertex, IwPolyVertex> pOldNewVertexMapper = new Dictionary<IwPolyVertex, IwPolyVertex>();
            Dictionary<IwPolyVertex, IwPolyVertex> pNewOldVertexMapper = new Dictionary<IwPolyVertex, IwPolyVertex>();
            Dictionary<IwPolyVertex, IwPolyVertex> pLoggedVertices = new Dictionary<IwPolyVertex, IwPolyVertex>();

            IwTArray<IwPolyVertex> pTouchingVertices = new IwTArray<IwPolyVertex>();
            IwTArray<IwPolyVertex> pSurroundVertices = new IwTArray<IwPolyVertex>();
            IwTArray<IwPolyEdge> pFaceEdges = new IwTArray<IwPolyEdge>();

            for (int i = 0; i < m_facesToDisconnect.Size; i++)
            {
                #region Step 1
                m_facesToDisconnect.GetObjectsInGroup(i, pFaces);

                edgesSurroundingFaces.ReSet();
                IwPolyModelerFunctions.GetEdgesSurroundingFaces(pFaces, edgesSurroundingFaces);

                // Endpoints of boundary edges that are SubD creases with an angle above 99 are
                // collected here; those vertices keep their reference constraint in the next loop.
                HashSet<IwPolyVertex> pCornersAroundEdges = new HashSet<IwPolyVertex>();
                foreach (IwPolyEdge pEdge in edgesSurroundingFaces)
                {
                    double angle = 0;
                    if (pEdge.IsSubDCrease(out angle) && angle > 99)
                    {
                        pCornersAroundEdges.Add(pEdge.StartVertex);
                        pCornersAroundEdges.Add(pEdge.EndVertex);
                    }
                }

                GetVerticesTouchingFaces(pFaces, pTouchingVertices);
                // Every other vertex of the group that is constrained to the reference is
                // released, and its UniqueId is recorded so Undo can constrain it again.
                foreach (IwPolyVertex pVert in pTouchingVertices)
                {
                    if (pVert.IsConstrainedToReference && !pCornersAroundEdges.Contains(pVert))
                    {
                        if (m_undoRemoveReferenceVertices == null)
                            m_undoRemoveReferenceVertices = new IwTArray<int>();
                        m_undoRemoveReferenceVertices.Add(pVert.UniqueId);
                        pVert.IsConstrainedToReference = false;
                    }
                }

                // Both mappers and newEdges are cleared so SplitMeshAtEdges fills them for this
                // group only.
                pOldNewVertexMapper.Clear();
                pNewOldVertexMapper.Clear();
                newEdges.ReSet();

                // Split geom
                SplitMeshAtEdges(edgesSurroundingFaces, pFaces, true, false,
                                 newEdges, m_vertexMovements, pOldNewVertexMapper, pNewOldVertexMapper);

                // Each pair from pNewOldVertexMapper, key first, is appended to SplitVertices,
                // which is created on first use.
                foreach (KeyValuePair<IwPolyVertex, IwPolyVertex> kvp in pNewOldVertexMapper)
                {
                    if (SplitVertices == null)
                        SplitVertices = new IwTArray<Tuple<IwPolyVertex, IwPolyVertex>>();
                    SplitVertices.Add(new Tuple<IwPolyVertex, IwPolyVertex>(kvp.Key, kvp.Value));
                }

                // Attribute 324 is removed from the boundary edges, and 325 from those edges,
                // their vertices and the group's faces.
                RemoveAttributeFromEdges(edgesSurroundingFaces, 324);
                RemoveAttributeFromEdgesAndTheirVertices(edgesSurroundingFaces, 325);
                RemoveAttributeFromFaces(pFaces, 325);

                pSurroundVertices.ReSet();
                // Attribute 325 is also stripped from the group's interior vertices when it is a
                // BrepConstraintAttribute; unless undo is disabled, the UniqueId and attribute are
                // saved first.
                GetFacesSurroundVertices(pFaces, pSurroundVertices);
                int numSurround = pSurroundVertices.Size;
                for (int k = 0; k < numSurround; k++)
                {
                    IwPolyVertex pOldVert = pSurroundVertices[k];
                    BrepConstraintAttribute pAtt = pOldVert.FindAttribute(325) as BrepConstraintAttribute;
                    if (pAtt != null)
                    {
                        if (!UndoDisabled)
                            RemoveVertexAttributesUndoGet().Add(new KeyValuePair<int, IwAttribute>(pOldVert.UniqueId, pAtt));
                        pOldVert.RemoveAttribute(pAtt);
                    }
                }

                pSurroundEdges.ReSet();
                // Interior edges get the same treatment, with both half edges handled and recorded
                // in the same undo list as the vertices.
                GetFacesSurroundEdges(pFaces, pSurroundEdges);
                int numEdges = pSurroundEdges.Size;
                for (int k = 0; k < numEdges; k++)
                {
                    IwPolyEdge pOldEdge = pSurroundEdges[k];
                    BrepConstraintAttribute pAtt = pOldEdge.FindAttribute(325) as BrepConstraintAttribute;
                    if (pAtt != null)
                    {
                        if (!UndoDisabled)
                            RemoveVertexAttributesUndoGet().Add(new KeyValuePair<int, IwAttribute>(pOldEdge.UniqueId, pAtt));
                        pOldEdge.RemoveAttribute(pAtt);
                    }
                }

                // log new geom
                foreach (IwPolyFace pFace in pFaces)
                {
                    // UserLong1 is reset and each face is logged as new; edges are logged only
                    // when the edge log exists, and inside that branch each start vertex is logged
                    // once, across all groups.
                    pFace.UserLong1 = 0;
                    polyBrep.newFacesLog.Add(pFace);
                    pFace.GetPolyEdges(pFaceEdges);
                    foreach (IwPolyEdge pEdge in pFaceEdges)
                    {
                        if (polyBrep.newEdgesLog != null)
                        {
                            polyBrep.newEdgesLog.Add(pEdge);
                            if (polyBrep.newVerticesLog != null && !pLoggedVertices.ContainsKey(pEdge.StartVertex))
                            {
                                polyBrep.newVerticesLog.Add(pEdge.StartVertex);
                                pLoggedVertices.Add(pEdge.StartVertex, pEdge.StartVertex);
                            }
                        }
                    }
                }

                #endregion

                #region Step 2
                // Step 2 passes this group's faces to MoveVertices with constrained moving off.
                MoveVertices(m_vertexMovements, pFaces, false);
                #endregion

                #region Step 3 clean up edges
                // Flags are cleared on each boundary edge and its end vertices. Symmetry-plane
                // flags are read before the clear and set again only when m_symmetryCrossing is
                // true; otherwise they are cleared with the rest.
                foreach (IwPolyEdge pEdge in edgesSurroundingFaces)
                {
                    pEdge.ClearAllFlags();
                    bool isSymX = pEdge.StartVertex.IsOnSymmetryXPlane;
                    bool isSymY = pEdge.StartVertex.IsOnSymmetryYPlane;
                    bool isSymZ = pEdge.StartVertex.IsOnSymmetryZPlane;
                    pEdge.StartVertex.ClearAllFlags();
                    if (isSymX && m_symmetryCrossing)
                        pEdge.StartVertex.IsOnSymmetryXPlane = true;
                    if (isSymY && m_symmetryCrossing)
                        pEdge.StartVertex.IsOnSymmetryYPlane = true;
                    if (isSymZ && m_symmetryCrossing)
                        pEdge.StartVertex.IsOnSymmetryZPlane = true;
                    isSymX = pEdge.EndVertex.IsOnSymmetryXPlane;
                    isSymY = pEdge.EndVertex.IsOnSymmetryYPlane;
                    isSymZ = pEdge.EndVertex.IsOnSymmetryZPlane;
                    pEdge.EndVertex.ClearAllFlags();
                    if (isSymX && m_symmetryCrossing)
                        pEdge.EndVertex.IsOnSymmetryXPlane = true;
                    if (isSymY && m_symmetryCrossing)
                        pEdge.EndVertex.IsOnSymmetryYPlane = true;
                    if (isSymZ && m_symmetryCrossing)
                        pEdge.EndVertex.IsOnSymmetryZPlane = true;
                }

                // Old and new edges are paired by index, which assumes newEdges follows the order
                // of edgesSurroundingFaces; an empty newEdges records nothing.
                for (int k = 0; k < newEdges.Size; k++)
                {
                    IwPolyEdge newEdge = newEdges[k];
                    IwPolyEdge oldEdge = edgesSurroundingFaces[k];
                    if (SplitEdges == null)
                        SplitEdges = new IwTArray<Tuple<IwPolyEdge, IwPolyEdge>>();
                    SplitEdges.Add(new Tuple<IwPolyEdge, IwPolyEdge>(oldEdge, newEdge));
                }

                // BridgeEdges joins the old boundary edges to the new ones, using the vertex map
                // from this group's split.
                BridgeEdges(polyBrep, edgesSurroundingFaces, newEdges, m_symmetryCrossing, pNewOldVertexMapper);


                // After bridging, each non-null new edge that has a radial passes its SubD
                // attribute, if present, to that radial.
                foreach (IwPolyEdge pBrigde in newEdges)
                {
                    if (pBrigde != null)
                    {
                        IwPolyEdge radial = pBrigde.Radial;
                        if (radial != null)
                        {
                            EdgeSubDAttr pSubDAttr = pBrigde.GetSubDAttribute();
                            if (pSubDAttr != null)
                                radial.AddSubDAttribute(pSubDAttr);
                        }
                    }
                }

                #endregion
            }

            // Runs once, after every group has been processed.
            polyBrep.CreateWireEdgesOnLaminas();

            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Undo(IwPolyBrep polyBrep)
        {
            // The base undo runs first. The restore list is then disposed and set to null, so a
            // second Undo restores nothing and a later execution starts a fresh list.
            base.Undo(polyBrep);

            if (m_undoRemoveReferenceVertices != null)
            {
                foreach (int vUniqueId in m_undoRemoveReferenceVertices)
                {
                    polyBrep.IDMappersGetPolyVertex(vUniqueId).IsConstrainedToReference = true;
                }
                m_undoRemoveReferenceVertices.Dispose();
                m_undoRemoveReferenceVertices = null;
            }

            return IwModelerErrorCodes.Success;
        }
    }
}
