/*
 * Thickens groups of poly-brep faces into shells. Each group is cut loose along its surrounding
 * edges and copied through a temporary brep. The original faces are then moved by the vertex
 * movements held by the base class, while the copy stays behind, and exactly one of the two sides
 * is reversed. The split edges, the boundary and the vertex mapping go to BridgeEdges. Creases and
 * fixed tangency overrides are laid on the new rim, and open edges are sewn.
 * ExecuteCommandInternal writes the whole brep to the undo stream before changing it, and Undo
 * restores that snapshot.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{
    /// <summary>
    /// Carries the face groups, the orientation choice and the offset added to constraints. The
    /// vertex movements go to the base class, with false as its second argument. All four fields
    /// are NonSerialized, so standard serialization leaves them out.
    /// </summary>
    [Serializable]
    [PersistedContract("psiw.subcommands.iwthickenpmo", 1)]
    public class IwThickenPMO : IwMoveVerticesPMO
    {
        [NonSerialized]
        public IwTArray<IwPolyFace> m_newFaces = [];
        [NonSerialized]
        private IwTGroups<IwPolyFace> m_facesToThicken;
        [NonSerialized]
        private bool m_reverseOrientation;
        [NonSerialized]
        private double m_thickenDistance;

        /// <summary>
        /// Leaves m_facesToThicken null, so ExecuteCommandInternal skips all work and returns
        /// Success.
        /// </summary>
        public IwThickenPMO() { }

        public IwThickenPMO(IwTGroups<IwPolyFace> faceGroups, Dictionary<IwPolyEdge, IwVector3d> vertexMovements, bool reverseOrientation, double thickenDistance) : base(vertexMovements, false)
        {
            m_facesToThicken = new(faceGroups);
            m_reverseOrientation = reverseOrientation;
            m_thickenDistance = thickenDistance;
        }

        /// <summary>
        /// Runs the thicken for each group in order and returns Success on its only return path.
        /// Problems show only as exceptions or the assertion below. The collections declared before
        /// the group loop are shared by every group, and symmetrics gathers edges from all groups
        /// for a final tangency pass after the loop.
        /// </summary>
        protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
        {
            if (m_facesToThicken != null)
            {
                // The snapshot is taken before any change below, and it is the state Undo
                // restores.
                WritePolyBrepToUndoStream(polyBrep);
                // Set right after the snapshot and not reset anywhere in this method.
                UndoDisabled = true;

                IwTArray<IwPolyFace> facesInThisMesh = new();
                IwTArray<IwPolyEdge> boundaryEdges = new();
                IwTArray<IwPolyEdge> faceEdges = new();

                IwTArray<IwPolyEdge> symmetrics = new();
                IwTArray<IwPolyEdge> newThickenEdges = new();

                Dictionary<IwPolyVertex, IwPolyVertex> modifiedVertices = new();
                Dictionary<IwPolyVertex, IwPolyVertex> oldToNewMapping = new();
                // Maps each vertex to itself and is used only as a set. Because it is declared
                // outside the group loop, a vertex reached from two groups still enters
                // newVerticesLog once.
                Dictionary<IwPolyVertex, IwPolyVertex> thickenFacesMappings = new();

                // One crease attribute of strength 100 is shared by every edge it is added to
                // below, rather than one per edge.
                EdgeSubDAttr attr = new();
                attr.CreaseStrength = 100;
                attr.Style = EdgeSubDStyle.Crease;

                for (int curFaceMeshIdx = 0; curFaceMeshIdx < m_facesToThicken.Size; ++curFaceMeshIdx)
                {
                    // Created fresh for each group: it gathers this group's open duplicate edges,
                    // then the split edges are appended, and the whole list is sewn.
                    IwTArray<IwPolyEdge> filletableEdges = new IwTArray<IwPolyEdge>();
                    m_facesToThicken.GetObjectsInGroup(curFaceMeshIdx, facesInThisMesh);
                    IwPolyModelerFunctions.GetEdgesSurroundingFaces(facesInThisMesh, boundaryEdges);
                    // newThickenEdges and oldToNewMapping are read afterwards as the results of
                    // this split. BridgeEdges, the crease transfer and the symmetry pass use them,
                    // and the symmetry pass pairs newThickenEdges[i] with boundaryEdges[i] by
                    // position.
                    SplitMeshAtEdges(boundaryEdges, facesInThisMesh, true, false, newThickenEdges, m_vertexMovements, modifiedVertices, oldToNewMapping);

                    // Save the new control points that were inserted when splitting the mesh
                    foreach (var vtx in oldToNewMapping)
                    {
                        // The list is created on first use and then receives one pair per entry of
                        // the vertex mapping.
                        if (SplitVertices == null)
                        {
                            SplitVertices = new IwTArray<Tuple<IwPolyVertex, IwPolyVertex>>();
                        }

                        SplitVertices.Add(new Tuple<IwPolyVertex, IwPolyVertex>(vtx.Key, vtx.Value));
                    }
                    
                    IwPolyBrep tempBrepForThicken = new IwPolyBrep(polyBrep.Tolerance);
                    IwTArray<IwPolyFace> newThickenFaces = new IwTArray<IwPolyFace>();
                    // The copy goes through a separate brep with the same tolerance. The first
                    // CopyFacesFrom fills solidIdsToTempIds (original to temporary), and the
                    // second fills tempIdsToSolidIds (temporary to final). So the duplicate of an
                    // original in polyBrep is tempIdsToSolidIds[solidIdsToTempIds[original]].
                    Dictionary<object, object> solidIdsToTempIds = new Dictionary<object, object>();
                    Dictionary<object, object> tempIdsToSolidIds = new Dictionary<object, object>();
                    tempBrepForThicken.CopyFacesFrom(polyBrep, facesInThisMesh, true, true, null, solidIdsToTempIds, false, false);
                    // newThickenFaces holds the temporary faces, not the ones later added to
                    // polyBrep; the loops below map them through tempIdsToSolidIds.
                    tempBrepForThicken.GetPolyFaces(newThickenFaces);

                    // The copies are flipped here only when the originals will not be flipped
                    // after the move. For example, with m_reverseOrientation false the duplicate
                    // is reversed and the moved originals keep their direction.
                    if (!m_reverseOrientation)
                    {
                        for (int faceIdx = 0; faceIdx < newThickenFaces.Size; ++faceIdx)
                        {
                            newThickenFaces[faceIdx].ReverseOrientation();
                        }
                    }

                    // The duplicates are taken from the faces as they are before MoveVertices and
                    // before the constraint offsets below are applied to the originals'
                    // attributes.
                    polyBrep.CopyFacesFrom(tempBrepForThicken, newThickenFaces, true, true, null, tempIdsToSolidIds, true, false);

                    // Assign proper constraints to the maps to the duplicates
                    HashSet<IwPolyVertex> existingVerts = new HashSet<IwPolyVertex>();
                    foreach (var toThickenFace in facesInThisMesh)
                    {
                        // A face with no constraint attribute keeps its attributes, even if it
                        // carries a tangency override.
                        BrepConstraintAttribute origConstraint = toThickenFace.FindAttribute(BrepConstraintAttribute.BrepConstraintAttributeID) as BrepConstraintAttribute;
                        BrepTangencyOverrideAttribute origTangency = toThickenFace.FindAttribute(BrepTangencyOverrideAttribute.BrepTangencyOverrideAttributeID) as BrepTangencyOverrideAttribute;
                        if (origConstraint != null)
                        {
                            BrepTangencyOverrideAttribute tangencyOverrideAttrib = null;
                            if (origTangency != null)
                            {
                                toThickenFace.RemoveAttribute(origTangency);
                                // The override is replaced by a copy whose offset grows by
                                // m_thickenDistance and whose type is Fixed. For example, an
                                // offset of 1.5 with a distance of 0.5 becomes 2.0.
                                tangencyOverrideAttrib = origTangency.MakeCopy() as BrepTangencyOverrideAttribute;
                                tangencyOverrideAttrib.ConstraintOffset += m_thickenDistance;
                                tangencyOverrideAttrib.TypeOfOneOffConstraint = OneOffConstraintType.Fixed;
                                toThickenFace.AddAttribute(tangencyOverrideAttrib);
                            }

                            toThickenFace.RemoveAttribute(origConstraint);
                            BrepConstraintAttribute constraint = origConstraint.MakeCopy() as BrepConstraintAttribute;
                            // The same constraint instance is attached to the brep, the face and,
                            // below, to every edge, radial edge and endpoint of the face, so they
                            // all share one offset. The increment after AddAttribute still shows
                            // on the brep because it is the same object.
                            polyBrep.AddAttribute(constraint);
                            constraint.ConstraintOffset += m_thickenDistance;

                            toThickenFace.AddAttribute(constraint);
                            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
                            toThickenFace.GetPolyEdges(edges);
                            // On each edge, its radial partner and both endpoints, any existing
                            // constraint and tangency attributes are removed first. Each element
                            // then holds only the face's new constraint and, when one was made,
                            // its tangency override.
                            foreach (var edge in edges)
                            {
                                BrepConstraintAttribute oldConstraint = edge.FindAttribute(BrepConstraintAttribute.BrepConstraintAttributeID) as BrepConstraintAttribute;
                                BrepTangencyOverrideAttribute oldTangency = edge.FindAttribute(BrepTangencyOverrideAttribute.BrepTangencyOverrideAttributeID) as BrepTangencyOverrideAttribute;
                                if (oldTangency != null) { edge.RemoveAttribute(oldTangency); }
                                if (oldConstraint != null) { edge.RemoveAttribute(oldConstraint); }
                                edge.AddAttribute(constraint);
                                if (tangencyOverrideAttrib != null) { edge.AddAttribute(tangencyOverrideAttrib); }
                                if (edge.Radial != null)
                                {
                                    BrepConstraintAttribute radOldConstraint = edge.Radial.FindAttribute(BrepConstraintAttribute.BrepConstraintAttributeID) as BrepConstraintAttribute;
                                    BrepTangencyOverrideAttribute radOldTangency = edge.Radial.FindAttribute(BrepTangencyOverrideAttribute.BrepTangencyOverrideAttributeID) as BrepTangencyOverrideAttribute;

                                    if (radOldTangency != null) { edge.Radial.RemoveAttribute(radOldTangency); }
                                    if (radOldConstraint != null) { edge.Radial.RemoveAttribute(radOldConstraint); }
                                    
                                    edge.Radial.AddAttribute(constraint);
                                    if (tangencyOverrideAttrib != null) { edge.Radial.AddAttribute(tangencyOverrideAttrib); }
                                }

                                var startVertConstr = edge.StartVertex.FindAttribute(BrepConstraintAttribute.BrepConstraintAttributeID) as BrepConstraintAttribute;

                                if (startVertConstr != null) { edge.StartVertex.RemoveAttribute(startVertConstr); }

                                edge.StartVertex.AddAttribute(constraint);
                                
                                var startVertTangency = edge.StartVertex.FindAttribute(BrepTangencyOverrideAttribute.BrepTangencyOverrideAttributeID) as BrepTangencyOverrideAttribute;
                                
                                if (startVertTangency != null) { edge.StartVertex.RemoveAttribute(startVertTangency); }
                                if (tangencyOverrideAttrib != null) { edge.StartVertex.AddAttribute(tangencyOverrideAttrib); }
                                
                                var endVertConstraint = edge.EndVertex.FindAttribute(BrepConstraintAttribute.BrepConstraintAttributeID) as BrepConstraintAttribute;
                                if (endVertConstraint != null) 
                                { edge.EndVertex.RemoveAttribute(endVertConstraint); }
                                edge.EndVertex.AddAttribute(constraint);
                                BrepTangencyOverrideAttribute endVertTangency = edge.EndVertex.FindAttribute(BrepTangencyOverrideAttribute.BrepTangencyOverrideAttributeID) as BrepTangencyOverrideAttribute;
                                if (endVertTangency != null) { edge.EndVertex.RemoveAttribute(endVertTangency); }
                                if (tangencyOverrideAttrib != null) { edge.EndVertex.AddAttribute(tangencyOverrideAttrib); }
                            }
                        }
                        // The dictionary indexers throw if an object is missing from either map.
                        // The assertion branch runs only when the mapped object is not a face.
                        IwPolyFace dupFace = tempIdsToSolidIds[solidIdsToTempIds[toThickenFace]] as IwPolyFace;
                        if (dupFace != null)
                        {
                            if (CopiedFaces == null) { CopiedFaces = new IwTArray<Tuple<IwPolyFace, IwPolyFace>>(); }
                            CopiedFaces.Add(new Tuple<IwPolyFace, IwPolyFace>(toThickenFace, dupFace));
                            toThickenFace.GetPolyEdges(faceEdges);
                            foreach (var edge in faceEdges)
                            {
                                IwPolyEdge dupEdge = tempIdsToSolidIds[solidIdsToTempIds[edge]] as IwPolyEdge;
                                if (dupEdge != null)
                                {
                                    if (CopiedEdges == null) { CopiedEdges = new IwTArray<Tuple<IwPolyEdge, IwPolyEdge>>(); }
                                    CopiedEdges.Add(new Tuple<IwPolyEdge, IwPolyEdge>(edge, dupEdge));
                                    // Only start vertices are recorded, and each one only once per
                                    // group, through existingVerts.
                                    var vertex = edge.StartVertex;
                                    if (existingVerts.Contains(vertex) == false)
                                    {
                                        existingVerts.Add(vertex);
                                        // The pattern test adds a pair only when the mapped object
                                        // is a vertex.
                                        if (tempIdsToSolidIds[solidIdsToTempIds[vertex]] is IwPolyVertex dupVertex)
                                        {
                                            if (CopiedVertices == null) { CopiedVertices = new IwTArray<Tuple<IwPolyVertex, IwPolyVertex>>(); }
                                            CopiedVertices.Add(new Tuple<IwPolyVertex, IwPolyVertex>(vertex, dupVertex));
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            IwAssert.Fails();
                        }
                    }
                    
                    IwTArray<IwPolyEdge> thickenFaceEdges = new IwTArray<IwPolyEdge>();

                    // Gather the edges on the newly duplicated side of the thicken Brep
                    foreach (var thickenFace in newThickenFaces)
                    {
                        // thickenFace belongs to the temporary brep, so it is mapped to its
                        // counterpart in polyBrep before its edges are read.
                        IwPolyFace brepFace = tempIdsToSolidIds[thickenFace] as IwPolyFace;
                        brepFace.GetPolyEdges(thickenFaceEdges);
                        foreach (var thickenFaceEdge in thickenFaceEdges)
                        {
                            // All of the edges left lamina in the thickened mesh will be the now disconnected edges on the thickened side
                            if (thickenFaceEdge.IsLamina())
                            {
                                filletableEdges.Add(thickenFaceEdge);
                            }
                        }
                    }

                    // The originals move only after the duplicate was copied and its open edges
                    // collected. The duplicate therefore comes from the faces in their starting
                    // place, and the gap between the two sides comes from m_vertexMovements.
                    MoveVertices(m_vertexMovements, facesInThisMesh, false);

                    foreach (var toReverse in facesInThisMesh)
                    {
                        // This is the counterpart of the earlier flip: with m_reverseOrientation
                        // true, the originals are reversed and the copies were left as they were.
                        if (m_reverseOrientation)
                        {
                            toReverse.ReverseOrientation();
                        }
                    }

                    foreach (var thickenTrackingFace in facesInThisMesh)
                    {
                        // newFacesLog must exist at this point; the edge and vertex logs are
                        // optional and are skipped when null.
                        polyBrep.newFacesLog.Add(thickenTrackingFace);
                        thickenTrackingFace.GetPolyEdges(faceEdges);
                        foreach (var newEdge in faceEdges)
                        {
                            if (polyBrep.newEdgesLog != null)
                            {
                                polyBrep.newEdgesLog.Add(newEdge);

                                // The newEdgesLog hold the edge on the thicken faces
                                // Insert the start vertex onto the newVerticesLog to ensure we only do this once
                                if (polyBrep.newVerticesLog != null && thickenFacesMappings.ContainsKey(newEdge.StartVertex) == false)
                                {
                                    polyBrep.newVerticesLog.Add(newEdge.StartVertex);
                                    thickenFacesMappings.Add(newEdge.StartVertex, newEdge.StartVertex);
                                }
                            }
                        }
                    }

                    foreach (var processedEdge in boundaryEdges)
                    {
                        // Flags are cleared on each boundary edge and its endpoints before
                        // BridgeEdges. The three symmetry-plane flags are read first and set back
                        // afterwards so that membership survives the clear. For example, a vertex
                        // on the X plane still reports IsOnSymmetryXPlane afterwards.
                        processedEdge.ClearAllFlags();

                        bool startNormalZ = processedEdge.StartVertex.IsOnSymmetryZPlane;
                        bool startNormalX = processedEdge.StartVertex.IsOnSymmetryXPlane;
                        bool startNormalY = processedEdge.StartVertex.IsOnSymmetryYPlane;
                        processedEdge.StartVertex.ClearAllFlags();
                        if (startNormalZ) { processedEdge.StartVertex.IsOnSymmetryZPlane = true; }
                        if (startNormalX) { processedEdge.StartVertex.IsOnSymmetryXPlane = true; }
                        if (startNormalY) { processedEdge.StartVertex.IsOnSymmetryYPlane = true; }

                        bool endNormalZ = processedEdge.EndVertex.IsOnSymmetryZPlane;
                        bool endNormalX = processedEdge.EndVertex.IsOnSymmetryXPlane;
                        bool endNormalY = processedEdge.EndVertex.IsOnSymmetryYPlane;
                        processedEdge.EndVertex.ClearAllFlags();
                        if (endNormalZ) { processedEdge.EndVertex.IsOnSymmetryZPlane = true; }
                        if (endNormalX) { processedEdge.EndVertex.IsOnSymmetryXPlane = true; }
                        if (endNormalY) { processedEdge.EndVertex.IsOnSymmetryYPlane = true; }
                    }

                    // Runs after the flag reset and receives the boundary edges, the split edges
                    // and the old-to-new vertex mapping.
                    BridgeEdges(polyBrep, boundaryEdges, newThickenEdges, true, oldToNewMapping);

                    // Both edge sets are kept for the tangency pass after the group loop, which
                    // runs once over the edges of every group.
                    symmetrics.Append(boundaryEdges);
                    symmetrics.Append(newThickenEdges);

                    // In the process of snapping to models, a tiny crease can get inserted onto a mating crease edge.
                    // At this point in time, the only way to elimate this is to kill the creaminess. This might not be the way
                    // to do this ultimately, but it works.

                    IwTArray<IwPolyEdge> modifiedEdgesArray = new();
                    // Moves vertex creases onto edges. When a vertex of a split pair is a SubD
                    // crease, its own crease strength is set to 0, and each edge found between the
                    // new and old vertex gets an edge crease of that strength. For example, an
                    // old-vertex crease of 3 becomes a vertex crease of 0 plus crease 3 on the
                    // connecting edges. The old vertex is handled before the new one.
                    foreach (var modifiedVertexPair in oldToNewMapping)
                    {
                        var newVertex = modifiedVertexPair.Value;
                        var oldVertex = modifiedVertexPair.Key;
                        double startVertCreaseVal = 0;
                        if (oldVertex.IsSubDCrease(out startVertCreaseVal))
                        {
                            oldVertex.GetSubDAttribute().CreaseStrength = 0;
                            newVertex.FindPolyEdgesBetween(oldVertex, modifiedEdgesArray);
                            EdgeSubDAttr attr1 = new();
                            attr1.CreaseStrength = startVertCreaseVal;
                            attr1.Style = EdgeSubDStyle.Crease;
                            foreach (var creaseEdge in modifiedEdgesArray)
                            {
                                creaseEdge.AddSubDAttribute(attr1);
                            }
                        }
                        // The starting value is overwritten by the out argument of IsSubDCrease,
                        // so the second block uses the new vertex's own strength.
                        double endVertCreaseVal = startVertCreaseVal;
                        if (newVertex.IsSubDCrease(out endVertCreaseVal))
                        {
                            newVertex.GetSubDAttribute().CreaseStrength = 0;
                            newVertex.FindPolyEdgesBetween(oldVertex, modifiedEdgesArray);
                            EdgeSubDAttr attr1 = new();
                            attr1.CreaseStrength = endVertCreaseVal;
                            attr1.Style = EdgeSubDStyle.Crease;
                            foreach (var creaseEdge in modifiedEdgesArray)
                            {
                                creaseEdge.AddSubDAttribute(attr1);
                            }
                        }
                    }

                    // Black magic fiddling to make this work on symmetry.
                    for (int i = 0; i < newThickenEdges.Size; ++i)
                    {
                        // Null or disposed split edges are skipped. Each remaining split edge is
                        // paired with the boundary edge at the same index and recorded in
                        // SplitEdges.
                        IwPolyEdge symmetricEdge = newThickenEdges[i];
                        if (symmetricEdge != null && !symmetricEdge.IsDisposed)
                        {
                            IwPolyEdge origEdge = boundaryEdges[i];
                            if (SplitEdges == null)
                            {
                                SplitEdges = new IwTArray<Tuple<IwPolyEdge, IwPolyEdge>>();
                            }
                            SplitEdges.Add(new Tuple<IwPolyEdge, IwPolyEdge>(origEdge, symmetricEdge));
                            // The crease goes on the split edge and its radial partner only when
                            // neither edge of the pair lies wholly on any symmetry plane. Each
                            // test fails only when both endpoints are on that plane. For example,
                            // an original edge with both ends on the Z plane gets no crease, while
                            // one with a single end on it can still get it.
                            if (!origEdge.StartVertex.IsOnSymmetryZPlane || !origEdge.EndVertex.IsOnSymmetryZPlane)
                            {
                                if (!origEdge.StartVertex.IsOnSymmetryXPlane || !origEdge.EndVertex.IsOnSymmetryXPlane)
                                {
                                    if (!origEdge.StartVertex.IsOnSymmetryYPlane || !origEdge.EndVertex.IsOnSymmetryYPlane)
                                    {
                                        if (!symmetricEdge.StartVertex.IsOnSymmetryZPlane || !symmetricEdge.EndVertex.IsOnSymmetryZPlane)
                                        {
                                            if (!symmetricEdge.StartVertex.IsOnSymmetryXPlane || !symmetricEdge.EndVertex.IsOnSymmetryXPlane)
                                            {
                                                if (!symmetricEdge.StartVertex.IsOnSymmetryYPlane || !symmetricEdge.EndVertex.IsOnSymmetryYPlane)
                                                {
                                                    symmetricEdge.AddSubDAttribute(attr);
                                                    IwPolyEdge radialEdge = symmetricEdge.Radial;
                                                    if (radialEdge != null) { radialEdge.AddSubDAttribute(attr); }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Boundary edges that are still alive get the same crease by the same rule, on
                    // the edge and its radial partner.
                    foreach (var thickenSide in boundaryEdges)
                    {
                        if (thickenSide != null && !thickenSide.IsDisposed)
                        {
                            if (!thickenSide.StartVertex.IsOnSymmetryZPlane || !thickenSide.EndVertex.IsOnSymmetryZPlane)
                            {
                                if (!thickenSide.StartVertex.IsOnSymmetryXPlane || !thickenSide.EndVertex.IsOnSymmetryXPlane)
                                {
                                    if (!thickenSide.StartVertex.IsOnSymmetryYPlane || !thickenSide.EndVertex.IsOnSymmetryYPlane)
                                    {
                                        thickenSide.AddSubDAttribute(attr);
                                        IwPolyEdge radialEdge = thickenSide.Radial;
                                        if (radialEdge != null) { radialEdge.AddSubDAttribute(attr); }
                                    }
                                }
                            }
                        }
                    }

                    // Open edges of the duplicate get the crease by the same symmetry rule, on the
                    // edge only, with no radial step.
                    foreach (var edge in filletableEdges)
                    {
                        if (!edge.StartVertex.IsOnSymmetryZPlane || !edge.EndVertex.IsOnSymmetryZPlane)
                        {
                            if (!edge.StartVertex.IsOnSymmetryXPlane || !edge.EndVertex.IsOnSymmetryXPlane)
                            {
                                if (!edge.StartVertex.IsOnSymmetryYPlane || !edge.EndVertex.IsOnSymmetryYPlane)
                                {
                                    edge.AddSubDAttribute(attr);
                                }
                            }
                        }
                    }
                    
                    // The split edges join the duplicate's open edges, so a single SewEdges call
                    // handles both.
                    filletableEdges.Append(newThickenEdges);
                    polyBrep.SewEdges(filletableEdges);
                }

                // After all groups, each edge that is still alive, still held by a list and
                // carries a constraint gets a Fixed tangency override. It replaces any override on
                // the edge, its radial partner and both endpoints. An existing override is copied
                // with its offset unchanged; otherwise one is built from the constraint's offset,
                // tangency strength and tangent angle.
                foreach (var edge in symmetrics)
                {
                    // Edges disposed during bridging or sewing, or no longer held in a list, are
                    // skipped.
                    if (!edge.IsDisposed && edge.ListOwner != null)
                    {
                        BrepConstraintAttribute constraint = edge.FindAttribute(BrepConstraintAttribute.BrepConstraintAttributeID) as BrepConstraintAttribute;

                        if (constraint != null)
                        {
                            BrepTangencyOverrideAttribute oldTangency = edge.FindAttribute(BrepTangencyOverrideAttribute.BrepTangencyOverrideAttributeID) as BrepTangencyOverrideAttribute;
                            BrepTangencyOverrideAttribute tangencyOverrideAttrib = null;
                            if (oldTangency != null)
                            {
                                edge.RemoveAttribute(oldTangency);
                                tangencyOverrideAttrib = oldTangency.MakeCopy() as BrepTangencyOverrideAttribute;
                                tangencyOverrideAttrib.TypeOfOneOffConstraint = OneOffConstraintType.Fixed;
                            }
                            else
                            {
                                tangencyOverrideAttrib = new BrepTangencyOverrideAttribute();
                                tangencyOverrideAttrib.TypeOfOneOffConstraint = OneOffConstraintType.Fixed;
                                tangencyOverrideAttrib.ConstraintOffset = constraint.ConstraintOffset;
                                tangencyOverrideAttrib.TangencyStrength = constraint.TangencyStrength;
                                tangencyOverrideAttrib.RotationAngle = constraint.TangentAngle;
                            }

                            // A single override instance is shared by the edge, its radial partner
                            // and both endpoints.
                            edge.AddAttribute(tangencyOverrideAttrib);
                            IwPolyEdge radialEdge = edge.Radial;
                            if (radialEdge != null)
                            {
                                oldTangency = radialEdge.FindAttribute(BrepTangencyOverrideAttribute.BrepTangencyOverrideAttributeID) as BrepTangencyOverrideAttribute;
                                if (oldTangency != null)
                                {
                                    radialEdge.RemoveAttribute(oldTangency);
                                }
                                radialEdge.AddAttribute(tangencyOverrideAttrib);
                            }
                            oldTangency = edge.StartVertex.FindAttribute(BrepTangencyOverrideAttribute.BrepTangencyOverrideAttributeID) as BrepTangencyOverrideAttribute;
                            if (oldTangency != null)
                            {
                                edge.StartVertex.RemoveAttribute(oldTangency);
                            }
                            edge.StartVertex.AddAttribute(tangencyOverrideAttrib);
                            oldTangency = edge.EndVertex.FindAttribute(BrepTangencyOverrideAttribute.BrepTangencyOverrideAttributeID) as BrepTangencyOverrideAttribute;
                            if (oldTangency != null)
                            {
                                edge.EndVertex.RemoveAttribute(oldTangency);
                            }
                            edge.EndVertex.AddAttribute(tangencyOverrideAttrib);
                        }
                    }
                }
            }
            // Also reached when m_facesToThicken is null, in which case the brep is left
            // untouched.
            return IwModelerErrorCodes.Success;
        }

        /// <summary>
        /// Restores the whole-brep snapshot written at the start of ExecuteCommandInternal and
        /// returns the result of that restore.
        /// </summary>
        public override IwModelerErrorCodes Undo(IwPolyBrep polyBrep)
        {
            return UpdatePolyBrepFromUndoStream(polyBrep);
        }
    }
}
