/*
 * Poly-modeling operations that change an IwPolyBrep and keep what their Undo needs.
 * IwSplitMoveBridgePMO handles each face group in turn. It finds the edges around the group,
 * splits the mesh along them, clears constraint attributes and flags, and logs the group's faces,
 * edges and vertices as new. It then moves vertices and bridges the old outer edges to the new
 * inner ones, keeping vertex IDs so Undo can restore reference constraints. The other operations
 * cut faces at edge split parameters, copy another brep's faces into the target, copy chosen faces
 * into a fresh brep, delete faces or edges after saving the whole brep to the undo stream, or only
 * save the brep so a later Undo reloads it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

using Teltazo.SolidsSharp.Actions;
using Teltazo.SolidsSharp.Analysis;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Details;
using Teltazo.SolidsSharp.Export;
using Teltazo.SolidsSharp.Import;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.VPGASubObjectCommands
{
    /// <summary>
    /// Detaches groups of faces along their surrounding edges, moves them by the given movements
    /// and bridges the gap. The base class gets the movement map, and its Undo runs before this
    /// class restores reference constraints.
    /// </summary>
    [Serializable]
    public class IwSplitMoveBridgePMO : IwMoveVerticesPMO
    {
        /// <summary>
        /// Groups are copied in the constructor and handled one group per loop pass in
        /// ExecuteCommandInternal, so one group's split does not alter the edges gathered for
        /// another.
        /// </summary>
        [NonSerialized]
        protected IwTGroups<IwPolyFace> m_facesToDisconnect ;
        /// <summary>
        /// When true, the symmetry-plane flags on boundary vertices survive the flag reset, and the
        /// value is also handed to BridgeEdges.
        /// </summary>
        protected bool m_symmetryCrossing;
        /// <summary>
        /// Unique IDs, not vertex references, so Undo can find the vertices again through
        /// IDMappersGetPolyVertex. Stays null until a constraint is actually cleared.
        /// </summary>
        private IwTArray<int> m_undoRemoveReferenceVertices ; 

        /// <summary>
        /// The movements go to the base class, which stores them in m_vertexMovements. That map
        /// later feeds both SplitMeshAtEdges and MoveVertices.
        /// </summary>
        public IwSplitMoveBridgePMO(IwTGroups<IwPolyFace> facesToDisconnect
                                   , Dictionary<IwPolyEdge, IwVector3d> vertexMovements
                                   , bool symmetryCrossing) :
                                   base(vertexMovements, false)   
        {
            m_symmetryCrossing = symmetryCrossing;
            // Copies the groups, so later changes to the caller's collection do not reach this
            // operation.
            m_facesToDisconnect = new IwTGroups<IwPolyFace>(facesToDisconnect);
        }


        /// <summary>
        /// Returns true only when every face touching pVert is in faceHash, and stops at the first
        /// face outside it. A vertex with no adjacent faces returns true, because the loop never
        /// runs.
        /// </summary>
        private static bool IsFacesSurroundVertex(IwPolyVertex pVert, HashSet<IwPolyFace> faceHash)
        {
            bool retVal = true;
            var adjacentFaces = new IwTArray<IwPolyFace>();

            pVert.GetPolyFaces(adjacentFaces);

            for (int i = adjacentFaces.Size, j = 0; j < i; j++)
            {
                IwPolyFace adjacent = adjacentFaces[j];

                if (faceHash.Contains(adjacent) == false)
                {
                    retVal = false;
                    break;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Fills surroundVerts with the interior vertices of pFaces: those whose every adjacent
        /// face is in the set. Example: a 2x2 quad patch cut from a larger mesh has 9 vertices, and
        /// only the centre one is added. The output is reset first, and the processed set tests
        /// each shared vertex once, so it is also added once.
        /// </summary>
        private static void GetFacesSurroundVertices(IwTArray<IwPolyFace> pFaces, IwTArray<IwPolyVertex> surroundVerts)
        {
            surroundVerts.ReSet();

            var hFace = new HashSet<IwPolyFace>();
            int nFaces = pFaces.Size;

            for (int i = 0; i < nFaces; i++)
            {
                IwPolyFace face = pFaces[i];
                hFace.Add(face);
            }

            var processed = new HashSet<IwPolyVertex>();
            var pVerts = new IwTArray<IwPolyVertex>();

            for (int i = 0; i < nFaces; i++)
            {
                pFaces[i].GetPolyVertices(pVerts);

                for (int j = pVerts.Size, k = 0; k < j; k++)
                {
                    IwPolyVertex v = pVerts[k];

                    if (processed.Contains(v) == false)
                    {
                        processed.Add(v);

                        if (IsFacesSurroundVertex(v, hFace))
                        {
                            surroundVerts.Add(v);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gathers each distinct vertex of any face in pFaces. AddUnique on the hash array, which
        /// is built over touchingVerts after the reset, is how the output is written.
        /// </summary>
        private static void GetVerticesTouchingFaces(IwTArray<IwPolyFace> pFaces, IwTArray<IwPolyVertex> touchingVerts)
        {
            touchingVerts.ReSet();
            var hashTouchingVerts = new IwHashArray<IwPolyVertex>(touchingVerts, 20);

            var pVerts = new IwTArray<IwPolyVertex>();

            for (int i = pFaces.Size, j = 0; j < i; j++)
            {
                pFaces[j].GetPolyVertices(pVerts);

                for (int k = pVerts.Size, l = 0; l < k; l++)
                {
                    IwPolyVertex edge = pVerts[l];

                    hashTouchingVerts.AddUnique(edge);
                }
            }
        }

        /// <summary>
        /// Fills surroundEs with interior edges, meaning edges whose radial lies on another face of
        /// the set. Both halves are added and marked processed together, so visiting the radial's
        /// face adds nothing twice. Example: two quads sharing one edge give 2 entries. Boundary
        /// edges, whose radial is null or outside the set, are skipped.
        /// </summary>
        private static void GetFacesSurroundEdges(IwTArray<IwPolyFace> Faces, IwTArray<IwPolyEdge> surroundEs)
        {
            surroundEs.ReSet();

            var hFace = new HashSet<IwPolyFace>();
            int nFaces = Faces.Size;

            for (int i = 0; i < nFaces; i++)
            {
                IwPolyFace face = Faces[i];
                hFace.Add(face);
            }

            var processed = new HashSet<IwPolyEdge>();
            var pEdges = new IwTArray<IwPolyEdge>();

            for (int i = 0; i < nFaces; i++)
            {
                Faces[i].GetPolyEdges(pEdges);

                for (int j = pEdges.Size, k = 0; k < j; k++)
                {
                    IwPolyEdge e = pEdges[k];

                    if (processed.Contains(e) == false)
                    {
                        IwPolyEdge radial = e.Radial;

                        if (radial != null)
                        {
                            IwPolyFace face = radial.PolyFace;

                            if (hFace.Contains(face))
                            {
                                processed.Add(e);
                                processed.Add(radial);

                                surroundEs.Add(e);
                                surroundEs.Add(radial);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For each group: split, clear constraints, log new topology, move vertices, reset flags,
        /// record split pairs, then bridge. The order matters, because the attribute and flag
        /// clean-up works on the edges gathered before the split.
        /// </summary>
        protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
        {
            var facesToDisconnect = new IwTArray<IwPolyFace>();
            var edgesOnFaces = new IwTArray<IwPolyEdge>();
            var newInnerEdges = new IwTArray<IwPolyEdge>();
            var edgesToMoveNew = new IwTArray<IwPolyEdge>();
            var newVerts = new Dictionary<IwPolyVertex, IwPolyVertex>();
            var oldVerts = new Dictionary<IwPolyVertex, IwPolyVertex>();
            var processedVertices = new Dictionary<IwPolyVertex, IwPolyVertex>();
            var touchingVertices = new IwTArray<IwPolyVertex>();
            var verticesSurroundingFaces = new IwTArray<IwPolyVertex>();
            int i;

            for (i = 0; i < m_facesToDisconnect.Size; i++)
            {
                // MAKE THE COLLECTION ONE FACE AT A TIME SO THE SPLITS DON'T EFFECT EACH OTHER
                m_facesToDisconnect.GetObjectsInGroup(i, facesToDisconnect);

                // Get Edges
                IwPolyModelerFunctions.GetEdgesSurroundingFaces(facesToDisconnect, edgesOnFaces);

                // Vertices on edges with a crease value above 99 are collected so they keep their
                // reference constraint in the next loop.
                var hashSubDCreaseVertex = new HashSet<IwPolyVertex>();
                foreach (var e in edgesOnFaces)
                {
                    double creaseness = 0;
                    if (e.IsSubDCrease(ref creaseness) && creaseness > 99)
                    {
                        hashSubDCreaseVertex.Add(e.StartVertex);
                        hashSubDCreaseVertex.Add(e.EndVertex);
                    }
                }

                GetVerticesTouchingFaces(facesToDisconnect, touchingVertices);
                // remove the ConstrainedToReferenceFlags for these vertices
                foreach (var touchingVert in touchingVertices)
                {
                    // Every other vertex touching the group loses IsConstrainedToReference, and
                    // its ID is stored so Undo can set the flag again.
                    if (touchingVert.IsConstrainedToReference && !hashSubDCreaseVertex.Contains(touchingVert))
                    {
                        if (m_undoRemoveReferenceVertices == null)
                        {
                            m_undoRemoveReferenceVertices = new IwTArray<int>();
                        }
                        m_undoRemoveReferenceVertices.Add(touchingVert.UniqueId);
                        touchingVert.IsConstrainedToReference = false;
                    }
                }

                 // Split the edges
                SplitMeshAtEdges(edgesOnFaces, facesToDisconnect, true, false, newInnerEdges, m_vertexMovements, newVerts, oldVerts);

                // The old-to-new vertex pairs produced by the split are appended to SplitVertices,
                // which is created on first use.
                foreach (var v in oldVerts)
                {
                    if (this.SplitVertices == null)
                    {
                        this.SplitVertices = new IwTArray<Tuple<IwPolyVertex, IwPolyVertex>>();
                    }
                    this.SplitVertices.Add(new Tuple<IwPolyVertex, IwPolyVertex>(v.Key, v.Value));
                }
                
                
                // REMOVE THE SYMMETRY_CUT ATTRIBUTE FROM THE POLY EDGES ON THE FACES
                RemoveAttributeFromEdges(edgesOnFaces, 324);

                // Attribute 325 is stripped from the boundary edges, their end vertices and the
                // group's faces. The interior vertices and edges are cleared in the two loops
                // below.
                RemoveAttributeFromEdgesAndTheirVertices(edgesOnFaces, 325);
                RemoveAttributeFromFaces(facesToDisconnect, 325);
                

                // Interior vertices are found only after the split, so adjacency is judged on the
                // detached faces.
                GetFacesSurroundVertices(facesToDisconnect, verticesSurroundingFaces);
                
                // remove the UserDefinedConstraintAttribute for these vertices
                for (int j = verticesSurroundingFaces.Size, k = 0; k < j; k++)
                {
                    IwPolyVertex v = verticesSurroundingFaces[k];

                    // The removed attribute is stored for undo, keyed by the vertex's UniqueId,
                    // only while UndoDisabled is false. It is removed from the vertex in every
                    // case.
                    var attribT = v.FindAttribute(325) as BrepConstraintAttribute;
                    if (attribT != null)
                    {
                        if (UndoDisabled == false)
                        {
                            RemoveVertexAttributesUndoGet.Add(new KeyValuePair<int, IwAttribute>(v.UniqueId, attribT));
                        }
                        v.RemoveAttribute(attribT);
                    }
                }

                // The interior edges of the group follow the same rule as the vertices above.
                var surroundEs = new IwTArray<IwPolyEdge>();

                // surrounding edges were duplicated non-manifold edges
                GetFacesSurroundEdges(facesToDisconnect, surroundEs);

                // remove the constrained edges
                for (int j = surroundEs.Size, k = 0; k < j; k++)
                {
                    // Edge attributes go into the same RemoveVertexAttributesUndoGet list, keyed
                    // by the edge's UniqueId.
                    IwPolyEdge v = surroundEs[k];

                    var attribT = v.FindAttribute(325) as BrepConstraintAttribute;
                    if (attribT != null)
                    {
                        if (UndoDisabled == false)
                        {
                            RemoveVertexAttributesUndoGet.Add(new KeyValuePair<int, IwAttribute>(v.UniqueId, attribT));
                        }
                        v.RemoveAttribute(attribT);
                    }
                }
                
                // Log the newFaces:

                foreach (var f in facesToDisconnect)
                {
                    // UserLong1 is reset to 0 on each face before the face is logged as new.
                    f.UserLong1 = 0;

                    polyBrep.newFacesLog.Add(f);
                    f.GetPolyEdges(edgesToMoveNew);

                    foreach (var e in edgesToMoveNew)
                    {
                        // Edges are logged only when newEdgesLog exists, and vertices only inside
                        // that check. Only start vertices are logged. In a closed face loop every
                        // vertex starts some edge, so the face's vertices are still covered.
                        // processedVertices is declared outside the group loop, so a vertex is
                        // logged once across all groups.
                        if (polyBrep.newEdgesLog != null)
                        {
                            polyBrep.newEdgesLog.Add(e);

                            // Log only one of the vertices of the edge.
                            if (polyBrep.newVerticesLog != null && processedVertices.TryGetValue(e.StartVertex, out var _) == false)
                            {
                                polyBrep.newVerticesLog.Add(e.StartVertex);
                                processedVertices.Add(e.StartVertex, e.StartVertex);
                            }
                        }
                    }
                }

                 // Movement runs after splitting and logging, so it acts on the detached faces.
                 MoveVertices(m_vertexMovements, facesToDisconnect, false);

                // STORE/MEMORIZE SYMMETRY CONSTRAINT FLAGS
                // AND CLEAR ALL ORIGINAL FLAGS
                // THIS IS TO ALLOW NEW FLAGS SO THIS TAKES CARE OF THE NON-SYMMETRIC CASE CROSSING SYMMETRIC PLANES
                foreach (var e in edgesOnFaces)
                {
                    // Each boundary edge and both its end vertices lose all flags. The vertex's
                    // three symmetry-plane flags are read before ClearAllFlags, and set again only
                    // when m_symmetryCrossing is true. Otherwise the vertex ends with no flags at
                    // all.
                    e.ClearAllFlags();

                    bool startSymmetryXPlane = e.StartVertex.IsOnSymmetryXPlane;
                    bool startSymmetryYPlane = e.StartVertex.IsOnSymmetryYPlane;
                    bool startSymmetryZPlane = e.StartVertex.IsOnSymmetryZPlane;

                    e.StartVertex.ClearAllFlags();

                    if (startSymmetryXPlane && m_symmetryCrossing)
                    {
                        e.StartVertex.IsOnSymmetryXPlane = true;
                    }
                    if (startSymmetryYPlane && m_symmetryCrossing)
                    {
                        e.StartVertex.IsOnSymmetryYPlane = true;
                    }
                    if (startSymmetryZPlane && m_symmetryCrossing)
                    {
                        e.StartVertex.IsOnSymmetryZPlane = true;
                    }

                    startSymmetryXPlane = e.EndVertex.IsOnSymmetryXPlane;
                    startSymmetryYPlane = e.EndVertex.IsOnSymmetryYPlane;
                    startSymmetryZPlane = e.EndVertex.IsOnSymmetryZPlane;

                    e.EndVertex.ClearAllFlags();

                    if (startSymmetryXPlane && m_symmetryCrossing)
                    {
                        e.EndVertex.IsOnSymmetryXPlane = true;
                    }

                    if (startSymmetryYPlane && m_symmetryCrossing)
                    {
                        e.EndVertex.IsOnSymmetryYPlane = true;
                    }

                    if (startSymmetryZPlane && m_symmetryCrossing)
                    {
                        e.EndVertex.IsOnSymmetryZPlane = true;
                    }
                }

                // STORE THE NEW EDGES FOR LATER BRIDGING

                for (int j = 0; j < newInnerEdges.Size; j++)
                {
                    // Inner and outer edges are paired by index, so this relies on newInnerEdges
                    // following the order of edgesOnFaces. Each tuple stores (outer, inner).
                    IwPolyEdge e1 = newInnerEdges[j];
                    IwPolyEdge e2 = edgesOnFaces[j];

                    if (this.SplitEdges == null)
                    {
                        this.SplitEdges = new IwTArray<Tuple<IwPolyEdge, IwPolyEdge>>();
                    }
                    this.SplitEdges.Add(new Tuple<IwPolyEdge, IwPolyEdge>(e2, e1));
                }

                // BRIDGE THE INNER AND OUTER EDGES
                BridgeEdges(polyBrep,  edgesOnFaces, newInnerEdges, m_symmetryCrossing, oldVerts);
                
                // After bridging, each non-null inner edge that has both a radial and a SubD
                // attribute passes that attribute to its radial.
                foreach (var e in newInnerEdges)
                {
                    if (e != null)
                    {
                        var radial = e.Radial;
                        if (radial != null)
                        {
                            var subDattribE2 = e.GetSubDAttribute();
                            if (subDattribE2 != null)
                            {
                                radial.AddSubDAttribute(subDattribE2);
                            }
                        }
                    }
                }
            }

            // Runs once after all groups, not once per group.
            polyBrep.CreateWireEdgesOnLaminas();

            return IwModelerErrorCodes.Success;
        }

        /// <summary>
        /// The base Undo runs first. The recorded vertices then get their reference constraint
        /// back, and the list is disposed and set to null so a second Undo does not apply it again.
        /// </summary>
        public override IwModelerErrorCodes Undo(IwPolyBrep polyBrep)
        {
            base.Undo(polyBrep);

            if (m_undoRemoveReferenceVertices != null)
            {
                foreach (var polyVertexID in m_undoRemoveReferenceVertices)
                {
                    var pVertex = polyBrep.IDMappersGetPolyVertex(polyVertexID);
                    pVertex.IsConstrainedToReference = true;
                }
                m_undoRemoveReferenceVertices.Dispose();
                m_undoRemoveReferenceVertices = null;
            }

            return IwModelerErrorCodes.Success;
        }

    }

    /// <summary>
    /// Splits the given edges at the given parameters and cuts the faces through the new points,
    /// all in SplitEdgesAndSplitFaces. Both arrays are copied in the constructor.
    /// </summary>
    [Serializable]
    public class IwSplitEdgesAndCutFacePMO : IwPolyModelingOperation
    {
        [NonSerialized]
        protected IwTArray<IwPolyEdge> m_edgesToSplit;
        public IwTArray<double> m_splitParameterOnEdges;

        public IwSplitEdgesAndCutFacePMO(IwTArray<IwPolyEdge> edgesToSplit, 
                                        IwTArray<double> splitParameters)
        {
            m_edgesToSplit = new IwTArray<IwPolyEdge>(edgesToSplit) ;
            m_splitParameterOnEdges = new IwTArray<double>(splitParameters) ;
        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
        {
            SplitEdgesAndSplitFaces(polyBrep, m_edgesToSplit, m_splitParameterOnEdges)  ;
            return IwModelerErrorCodes.Success ;
        }

        /// <summary>
        /// Update has nothing to redo, so it returns Success.
        /// </summary>
        public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
        {
            return IwModelerErrorCodes.Success ;
        }
    }

    /// <summary>
    /// Copies every face of BrepToInsert into the target brep. Only the constructor that takes a
    /// brep sets BrepToInsert. When it is null, Execute calls IwAssert.Fails and still returns
    /// Success.
    /// </summary>
    [Serializable]
    public class IwInsertFacesPMO : IwPolyModelingOperation
    {
        [NonSerialized]
        public IwPolyBrep BrepToInsert ; 

        [NonSerialized]
        protected IwTArray<IwPolyFace> m_facesToInsert ;
        [NonSerialized]
        protected IwTArray<IwPolyEdge> m_edgesToInsert ;

        public IwInsertFacesPMO(IwPolyBrep brepToInsert)
        {
            BrepToInsert = brepToInsert ;
        }
        public IwInsertFacesPMO(IwTArray<IwPolyFace> facesToInsert)
        {
            m_facesToInsert = facesToInsert ;
        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
        {
            if (BrepToInsert != null)
            {
                IwPolyBrep targetBrep = polyBrep ;
                IwTArray<IwPolyFace> polyFaces = new IwTArray<IwPolyFace>() ;
                polyFaces = BrepToInsert.GetPolyFaces();

                // CopyFacesFrom fills copyMap from each source face to its copy. The lookup below
                // turns that into the IDs of the created faces for MakeFacesUndoGet. A source face
                // missing from the map would make the indexer throw KeyNotFoundException.
                var copyMap = new Dictionary<object, object>();

                targetBrep.CopyFacesFrom(BrepToInsert, polyFaces, true, true, null, copyMap, true, false);

                IwTArray<int> faceIDsCreated = new IwTArray<int>();
                foreach(var face in polyFaces)
                {
                    var createdFace = copyMap[face] as IwPolyFace;
                    faceIDsCreated.Add(createdFace.UniqueId);
                }
                this.MakeFacesUndoGet.Append(faceIDsCreated);
            }
            else
            {
                IwAssert.Fails() ;
            }

            return IwModelerErrorCodes.Success ;
        }

        public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
        {
            return IwModelerErrorCodes.Success ;
        }
    }

    /// <summary>
    /// Copies the chosen faces into a new brep with the source's tolerance, and leaves it in
    /// NewCopyBrep for the caller. The source brep is only read here. The edge constructor leaves
    /// m_facesToExtract null, which leads to IwAssert.Fails.
    /// </summary>
    [Serializable]
    public class IwExtractFacesPMO : IwPolyModelingOperation
    {
        [NonSerialized]
        protected IwTArray<IwPolyFace> m_facesToExtract ;
        [NonSerialized]
        protected IwTArray<IwPolyEdge> m_edgesToExtract ;
        [NonSerialized]
        public IwPolyBrep NewCopyBrep ;

        public IwExtractFacesPMO(IwTArray<IwPolyFace> facesToExtract)
        {
            m_facesToExtract = new IwTArray<IwPolyFace>(facesToExtract);
        }
        public IwExtractFacesPMO(IwTArray<IwPolyEdge> edgesToExtract)
        {
            m_edgesToExtract = new IwTArray<IwPolyEdge>(edgesToExtract);
        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
        {
            if (m_facesToExtract != null)
            {
                IwPolyBrep sourceBrep = polyBrep;
                this.NewCopyBrep = new IwPolyBrep(sourceBrep.Tolerance);
                this.NewCopyBrep.CopyFacesFrom(sourceBrep, this.m_facesToExtract, true, true, null, null, true, false);
                this.NewCopyBrep.IDMappersGenerateUniqueIDs(); // We need this for setting pid references in viewers.
            }
            else
            {
                IwAssert.Fails();
            }

            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
        {
            return IwModelerErrorCodes.Success;
        }
    }

    /// <summary>
    /// Deletes faces, or else edges, after saving the whole brep to the undo stream. Undo reloads
    /// that snapshot instead of undoing each deletion.
    /// </summary>
    [Serializable]
    public class IwDeleteTopologyPMO : IwPolyModelingOperation
    {
        [NonSerialized]
        protected IwTArray<IwPolyFace> m_facesToDelete ;
        [NonSerialized]
        protected IwTArray<IwPolyEdge> m_edgesToDelete ;

        public IwDeleteTopologyPMO(IwTArray<IwPolyFace> facesToDelete)
        {
            m_facesToDelete = new IwTArray<IwPolyFace>(facesToDelete);
        }
        public IwDeleteTopologyPMO(IwTArray<IwPolyEdge> edgesToDelete)
        {
            m_edgesToDelete = new IwTArray<IwPolyEdge>(edgesToDelete);
        }


        protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
        {
            if (m_facesToDelete != null)
            {
                // The current UndoDisabled value is saved, and the snapshot is written before
                // deletion starts. Deletion then runs with UndoDisabled set, and the finally block
                // restores the old value even if deletion throws.
                var tempUndoStore = this.UndoDisabled;
                this.WritePolyBrepToUndoStream(polyBrep);
                this.UndoDisabled = true;
                try
                {
                    this.DeleteFaces(m_facesToDelete);
                    this.m_facesToDelete.ReSet();
                 }
                finally
                {
                    this.m_facesToDelete.ReSet();
                    this.UndoDisabled = tempUndoStore;
                }
            }
            else if (m_edgesToDelete != null)
            {
                var tempUndoStore = this.UndoDisabled;
                this.WritePolyBrepToUndoStream(polyBrep);
                this.UndoDisabled = true;
                try
                {
                    // The edge branch works like the face branch: it writes the snapshot, turns
                    // off undo recording, deletes, then empties the list and restores the flag in
                    // finally.
                    this.DeleteEdges(m_edgesToDelete);
                }
                finally
                {
                    this.m_edgesToDelete.ReSet();
                    this.UndoDisabled = tempUndoStore;
                }
            }
            else
            {
                IwAssert.Fails();
            }

            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
        {
            return IwModelerErrorCodes.Success;
        }

        /// <summary>
        /// Replaces the brep with the snapshot written in ExecuteCommandInternal.
        /// </summary>
        public override IwModelerErrorCodes Undo(IwPolyBrep polyBrep)
        {
            return this.UpdatePolyBrepFromUndoStream(polyBrep);
          }
    }

    /// <summary>
    /// Only writes the current brep to the undo stream when executed, so its Undo brings the brep
    /// back to that state.
    /// </summary>
    [Serializable]
    public class IwSavePolyBrepIntoUNDOStreamPMO : IwPolyModelingOperation
    {
        public IwSavePolyBrepIntoUNDOStreamPMO()
        {
        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
        {
            this.WritePolyBrepToUndoStream(polyBrep);
            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
        {
            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Undo(IwPolyBrep polyBrep)
        {
            return this.UpdatePolyBrepFromUndoStream(polyBrep);
        }
    }
}
