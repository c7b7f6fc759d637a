/*
 * Thickens groups of polygon-mesh faces. Each group is split from the rest of the mesh along its
 * boundary and duplicated through a temporary brep, and exactly one of the two face sets is
 * reversed so the duplicate faces the opposite way from the source. The source faces are then
 * displaced by the inherited vertex movements, and the old and new boundary loops are handed to
 * BridgeEdges and sewn. Along the way, constraint and tangency-override attributes are shifted by
 * the thicken distance and spread to edges and vertices, and SubD creases go on seams that do not
 * lie on a symmetry plane. Source and copy pairs are recorded in the inherited pair lists, and
 * Undo restores a snapshot taken before any change.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.VPGASubObjectCommands
{

    /// <summary>
    /// A vertex-move command that also duplicates faces. It calls the inherited SplitMeshAtEdges,
    /// MoveVertices and BridgeEdges, and fills the inherited lists that record which elements were
    /// split or copied.
    /// </summary>
    [Serializable]
    public class IwThickenPMO : IwMoveVerticesPMO
    {
        /// <summary>
        /// Attribute ids passed to FindAttribute. Results are cast to BrepConstraintAttribute and
        /// BrepTangencyOverrideAttribute, so an attribute of another type under the same id is
        /// treated as absent.
        /// </summary>
        const int ConstraintAttributeId = 325;
        const int TangencyOverrideAttributeId = 329;

        /// <summary>
        /// Face groups to thicken, each processed in turn by ExecuteCommandInternal. Being
        /// NonSerialized, a deserialized instance holds null here, and execution then returns
        /// Success without touching the brep.
        /// </summary>
        [NonSerialized]
        IwTGroups<IwPolyFace> m_facesToThicken;

        /// <summary>
        /// Selects which face set gets flipped: the duplicates when false, the moved source faces
        /// when true.
        /// </summary>
        [NonSerialized]
        bool m_reverseOrientation;

        /// <summary>
        /// Added to the ConstraintOffset of each copied constraint and face tangency override; e.g.
        /// an offset of 0.5 with a distance of 2 becomes 2.5.
        /// </summary>
        [NonSerialized]
        double m_thickenDistance;

        [NonSerialized]
        public IwTArray<IwPolyFace> m_newFaces = new IwTArray<IwPolyFace>();

        /// <summary>
        /// vertexMovements goes to the base class and is read later as m_vertexMovements by both
        /// the split and the move steps. faceGroups is wrapped in a new IwTGroups rather than
        /// stored directly.
        /// </summary>
        public IwThickenPMO(IwTGroups<IwPolyFace> faceGroups, Dictionary<IwPolyEdge, IwVector3d> vertexMovements,
            bool reverseOrientation, double thickenDistance)
            : base(vertexMovements, false)
        {
            m_facesToThicken = new IwTGroups<IwPolyFace>(faceGroups);
            m_reverseOrientation = reverseOrientation;
            m_thickenDistance = thickenDistance;
        }

        /// <summary>
        /// Runs every group against the one brep. modifiedEdges collects boundary edges from all
        /// groups, so the final tangency pass runs once, after every group has been sewn.
        /// </summary>
        protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
        {
            if (m_facesToThicken != null)
            {
                // The snapshot is written before any topology change, since Undo restores the
                // whole brep from it rather than reversing each step.
                WritePolyBrepToUndoStream(polyBrep);
                UndoDisabled = true;
                IwTArray<IwPolyFace> sourceFaces = new IwTArray<IwPolyFace>();
                IwTArray<IwPolyEdge> surroundingEdges = new IwTArray<IwPolyEdge>();
                IwTArray<IwPolyEdge> newSurroundingEdges = new IwTArray<IwPolyEdge>();
                IwTArray<IwPolyEdge> modifiedFaceEdges = new IwTArray<IwPolyEdge>();
                Dictionary<IwPolyVertex, IwPolyVertex> newStartVertices = new Dictionary<IwPolyVertex, IwPolyVertex>();
                Dictionary<IwPolyVertex, IwPolyVertex> newEndVertices = new Dictionary<IwPolyVertex, IwPolyVertex>();
                // Declared outside the group loop, so a vertex shared by several groups is added
                // to newVerticesLog only once.
                Dictionary<IwPolyVertex, IwPolyVertex> movedVerticesMap = new Dictionary<IwPolyVertex, IwPolyVertex>();

                // A single crease attribute instance, linear with strength 100, is attached to
                // every seam and lamina edge that passes the symmetry tests below.
                EdgeSubDAttr edgeSubDAttr = new EdgeSubDAttr();
                edgeSubDAttr.CreaseStrength = 100.0;
                edgeSubDAttr.Style = EdgeSubDStyle.LinearCrease;

                IwTArray<IwPolyEdge> modifiedEdges = new IwTArray<IwPolyEdge>();
                IwTArray<IwPolyEdge> newLaminaEdges = new IwTArray<IwPolyEdge>();
                // Output slot for IsSubDCrease, reused across every vertex check in the crease
                // transfer.
                double creaseStrength = 0.0;

                // Each group runs the whole split, duplicate, move, bridge, crease and sew
                // sequence before the next group starts.
                for (int i = 0; i < m_facesToThicken.Size; i++)
                {
                    m_facesToThicken.GetObjectsInGroup(i, sourceFaces);

                    // These boundary edges must get the SubD crease attribute.
                    IwPolyModelerFunctions.GetEdgesSurroundingFaces(sourceFaces, surroundingEdges);
                    // Splits the group from the mesh along its boundary. newSurroundingEdges must
                    // stay index-aligned with surroundingEdges, because later the j-th entries of
                    // the two arrays are paired into SplitEdges.
                    SplitMeshAtEdges(surroundingEdges, sourceFaces, true, false, newSurroundingEdges, m_vertexMovements, newStartVertices, newEndVertices);
                    // Each key/value pair of newEndVertices is recorded as a split-vertex pair.
                    // SplitVertices is created lazily, so it stays null if no pair is ever
                    // produced.
                    foreach (var vertices in newEndVertices)
                    {
                        if (SplitVertices == null)
                        {
                            SplitVertices = new IwTArray<Tuple<IwPolyVertex, IwPolyVertex>>();
                        }
                        SplitVertices.Add(new Tuple<IwPolyVertex,IwPolyVertex>(vertices.Key, vertices.Value));
                    }

                    IwPolyBrep tempBrep = new IwPolyBrep(polyBrep.Tolerance);
                    IwTArray<IwPolyFace> newFaces = new IwTArray<IwPolyFace>();
                    // The lookups below chain the two maps: the first is indexed by an original
                    // element and yields its temp copy, and the second is indexed by a temp
                    // element and yields its copy in polyBrep, whatever the names suggest.
                    Dictionary<object, object> tempToSourceElementMap = new Dictionary<object, object>();
                    Dictionary<object, object> sourceToTempElementMap = new Dictionary<object, object>();
                    // Copies the group's faces into the temp brep, which uses the same tolerance
                    // as polyBrep, filling the first map.
                    tempBrep.CopyFacesFrom(polyBrep, sourceFaces, true, true, null, tempToSourceElementMap, false, false);
                    tempBrep.GetPolyFaces(newFaces);
                    // Flipping the temp faces before copying them back makes the duplicates face
                    // opposite the sources. When m_reverseOrientation is set, this is skipped and
                    // the sources are flipped after moving instead.
                    if (!m_reverseOrientation)
                    {
                        foreach (var newFace in newFaces)
                        {
                            newFace.ReverseOrientation();
                        }
                    }
                    // Copies the temp faces back into polyBrep, filling sourceToTempElementMap
                    // keyed by temp element. The duplicates keep the original positions, and only
                    // the source faces are moved later.
                    polyBrep.CopyFacesFrom(tempBrep, newFaces, true, true, null, sourceToTempElementMap, 
                        true, false);

                    IwTArray<IwPolyEdge> newFaceEdges = new IwTArray<IwPolyEdge>();
                    HashSet<IwPolyVertex> vertexSet = new HashSet<IwPolyVertex>();
                    // For each source face with a constraint, the constraint is shifted and one
                    // shared constraint instance (and override, if any) is placed on the face, its
                    // edges, their radial partners and their vertices. Source/copy pairs are then
                    // recorded.
                    foreach (var sourceFace in sourceFaces)
                    {
                        BrepConstraintAttribute sourceFaceConstraint = sourceFace.FindAttribute(ConstraintAttributeId) as BrepConstraintAttribute;
                        BrepTangencyOverrideAttribute tangencyOverride = sourceFace.FindAttribute(TangencyOverrideAttributeId) as BrepTangencyOverrideAttribute;
                        if (sourceFaceConstraint != null)
                        {
                            BrepTangencyOverrideAttribute newTangencyOverride = null;
                            // The face's override is replaced by a copy whose offset is shifted by
                            // the thicken distance and whose one-off type is NoChange. Without a
                            // face override, edges and vertices below only lose their own.
                            if (tangencyOverride != null)
                            {
                                sourceFace.RemoveAttribute(tangencyOverride);
                                newTangencyOverride = tangencyOverride.MakeCopy() as BrepTangencyOverrideAttribute;
                                newTangencyOverride.ConstraintOffset += m_thickenDistance;
                                newTangencyOverride.TypeOfOneOffConstraint = OneOffConstraintType.NoChange;
                                sourceFace.AddAttribute(newTangencyOverride);
                            }

                            // The constraint copy is registered on the brep and then shifted. This
                            // one instance is attached to the face and to every edge, radial and
                            // vertex below, so they all reference the same object.
                            sourceFace.RemoveAttribute(sourceFaceConstraint);
                            var sourceFaceConstraintCopy = sourceFaceConstraint.MakeCopy() as BrepConstraintAttribute;
                            polyBrep.AddAttribute(sourceFaceConstraintCopy);
                            sourceFaceConstraintCopy.ConstraintOffset += m_thickenDistance;
                            sourceFace.AddAttribute(sourceFaceConstraintCopy);

                            // Sometime the initial orientation of the faces given to the thicken command ends up
                            // opposite the direction of the constraint.  So we find the edges of the pre-thicken faces
                            // and change their constraints to match.  The will give us nice edge loops when the faces 
                            // get inflated.
                            IwTArray<IwPolyEdge> sourceFaceEdges = new IwTArray<IwPolyEdge>();
                            sourceFace.GetPolyEdges(sourceFaceEdges);
                            // Each edge, radial and vertex drops its existing constraint and
                            // override before receiving this face's. Where faces share an edge or
                            // vertex, the face processed last decides what it keeps.
                            foreach (var sourceEdge in sourceFaceEdges)
                            {
                                // With "inside-out" orientation, edges may have them.
                                BrepConstraintAttribute sourceEdgeConstraint = sourceEdge.FindAttribute(ConstraintAttributeId) as BrepConstraintAttribute;
                                BrepTangencyOverrideAttribute edgeTangencyOverride = sourceEdge.FindAttribute(TangencyOverrideAttributeId) as BrepTangencyOverrideAttribute;
                                if (edgeTangencyOverride != null)
                                {
                                    sourceEdge.RemoveAttribute(edgeTangencyOverride);
                                }
                                if (sourceEdgeConstraint != null)
                                {
                                    sourceEdge.RemoveAttribute(sourceEdgeConstraint);
                                }
                                sourceEdge.AddAttribute(sourceFaceConstraintCopy);
                                if (newTangencyOverride != null)
                                {
                                    sourceEdge.AddAttribute(newTangencyOverride);
                                }
                                // Some edges will be lamina but still have a radial 
                                if (sourceEdge.Radial != null)
                                {
                                    BrepConstraintAttribute oppositeConstraint 
                                        = sourceEdge.Radial.FindAttribute(ConstraintAttributeId) as BrepConstraintAttribute;
                                    BrepTangencyOverrideAttribute oppositeTangencyOverride
                                        = sourceEdge.Radial.FindAttribute(TangencyOverrideAttributeId) as BrepTangencyOverrideAttribute;
                                    if (oppositeTangencyOverride != null)
                                    {
                                        sourceEdge.Radial.RemoveAttribute(oppositeTangencyOverride);
                                    }
                                    if (oppositeConstraint != null)
                                    {
                                        sourceEdge.Radial.RemoveAttribute(oppositeConstraint);
                                    }
                                    sourceEdge.Radial.AddAttribute(sourceFaceConstraintCopy);
                                    if (newTangencyOverride != null)
                                    {
                                        sourceEdge.Radial.AddAttribute(newTangencyOverride);
                                    }
                                }

                                // Vertices need the same treatment.  Otherwise internal edges can get corners.
                                BrepConstraintAttribute startVertexConstraint = sourceEdge.StartVertex.FindAttribute(ConstraintAttributeId) as BrepConstraintAttribute;
                                if (startVertexConstraint != null)
                                {
                                    sourceEdge.StartVertex.RemoveAttribute(startVertexConstraint);
                                }
                                sourceEdge.StartVertex.AddAttribute(sourceFaceConstraintCopy);
                                BrepTangencyOverrideAttribute startVertexTangencyOverride = sourceEdge.StartVertex.FindAttribute(TangencyOverrideAttributeId) as BrepTangencyOverrideAttribute;
                                if (startVertexTangencyOverride != null)
                                {
                                    sourceEdge.StartVertex.RemoveAttribute(startVertexTangencyOverride);
                                }
                                if (newTangencyOverride != null)
                                {
                                    sourceEdge.StartVertex.AddAttribute(newTangencyOverride);
                                }
                                BrepConstraintAttribute endVertexConstraint = sourceEdge.EndVertex.FindAttribute(ConstraintAttributeId) as BrepConstraintAttribute;
                                if (endVertexConstraint != null)
                                {
                                    sourceEdge.EndVertex.RemoveAttribute(endVertexConstraint);
                                }
                                sourceEdge.EndVertex.AddAttribute(sourceFaceConstraintCopy);
                                BrepTangencyOverrideAttribute endVertexTangencyOverride = sourceEdge.EndVertex.FindAttribute(TangencyOverrideAttributeId) as BrepTangencyOverrideAttribute;
                                if (endVertexTangencyOverride != null)
                                {
                                    sourceEdge.EndVertex.RemoveAttribute(endVertexTangencyOverride);
                                }
                                if (newTangencyOverride != null)
                                {
                                    sourceEdge.EndVertex.AddAttribute(newTangencyOverride);
                                }
                            }
                        }

                        // Chains the two maps to reach this face's duplicate in polyBrep. A
                        // missing key makes the Dictionary indexer throw; the null branch only
                        // covers a value that is not a face.
                        var newFace = sourceToTempElementMap[tempToSourceElementMap[sourceFace]] as IwPolyFace;
                        if (newFace != null)
                        {
                            // Pair lists are created lazily and appended for every group, so they
                            // accumulate pairs across the whole command.
                            if (CopiedFaces == null)
                            {
                                CopiedFaces = new IwTArray<Tuple<IwPolyFace, IwPolyFace>>();
                            }
                            CopiedFaces.Add(new Tuple<IwPolyFace, IwPolyFace>(sourceFace, newFace));

                            sourceFace.GetPolyEdges(newFaceEdges);
                            foreach (var edge in newFaceEdges)
                            {
                                var newEdge = sourceToTempElementMap[tempToSourceElementMap[edge]] as IwPolyEdge;
                                if (newEdge != null)
                                {
                                    if (CopiedEdges == null)
                                    {
                                        CopiedEdges = new IwTArray<Tuple<IwPolyEdge, IwPolyEdge>>();
                                    }
                                    CopiedEdges.Add(new Tuple<IwPolyEdge, IwPolyEdge>(edge, newEdge));

                                    // Only start vertices are recorded, and vertexSet keeps each
                                    // one to a single CopiedVertices entry within this group.
                                    var vertex = edge.StartVertex;
                                    if (!vertexSet.Contains(vertex))
                                    {
                                        vertexSet.Add(vertex);
                                        var newVertex = sourceToTempElementMap[tempToSourceElementMap[vertex]] as IwPolyVertex;
                                        if (newVertex != null)
                                        {
                                            if (CopiedVertices == null)
                                            {
                                                CopiedVertices = new IwTArray<Tuple<IwPolyVertex, IwPolyVertex>>();
                                            }
                                            CopiedVertices.Add(new Tuple<IwPolyVertex,IwPolyVertex>(vertex, newVertex));
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            IwAssert.Fails(); // Reverse mapping, from sources to temps is broken
                        }
                    }

                    // Specify Creases of Created Edge,
                    IwTArray<IwPolyEdge> newFaceEdgeList = new IwTArray<IwPolyEdge>();
                    // Replaced for every group, so only this group's lamina edges are creased and
                    // sewn below.
                    newLaminaEdges = new IwTArray<IwPolyEdge>();
                    foreach (var newFace in newFaces)
                    {
                        // Despite the variable name, this is the polyBrep duplicate of a temp
                        // face. Its lamina edges are the ones creased and sewn later.
                        var sourceFace = sourceToTempElementMap[newFace] as IwPolyFace;
                        sourceFace.GetPolyEdges(newFaceEdgeList);
                        foreach (var newEdge in newFaceEdgeList)
                        {
                            if (newEdge.IsLamina())
                            {
                                newLaminaEdges.Add(newEdge);
                            }
                        }
                    }

                    // Move edges, and make manifold.
                    MoveVertices(m_vertexMovements, sourceFaces, false);

                    // Revert back to original orientation, so the edge pairs get flagged as splits.
                    foreach (var sourceFace in sourceFaces)
                    {
                        // Applies the deferred flip for m_reverseOrientation. Together with the
                        // flip of the temp faces, this leaves exactly one of source and duplicate
                        // reversed in either case.
                        if (m_reverseOrientation)
                        {
                            sourceFace.ReverseOrientation();
                        }
                    }

                    // log edges with split flags.
                    foreach (var modifiedFace in sourceFaces)
                    {
                        // Each source face and its edges are logged. Start vertices are logged
                        // only when newVerticesLog exists, and movedVerticesMap limits each to one
                        // entry across all groups.
                        polyBrep.newFacesLog.Add(modifiedFace);
                        modifiedFace.GetPolyEdges(modifiedFaceEdges);
                        foreach (var modifiedEdge in modifiedFaceEdges)
                        {
                            if (polyBrep.newEdgesLog != null)
                            {
                                polyBrep.newEdgesLog.Add(modifiedEdge);
                                if (polyBrep.newVerticesLog != null && !movedVerticesMap.ContainsKey(modifiedEdge.StartVertex))
                                {
                                    polyBrep.newVerticesLog.Add(modifiedEdge.StartVertex);
                                    movedVerticesMap.Add(modifiedEdge.StartVertex, modifiedEdge.StartVertex);
                                }
                            }
                        }
                    }

                    // Preserve vertex symmetry flags in interior edges
                    foreach (var edge in surroundingEdges)
                    {
                        // Clears every flag on the boundary edges and their vertices. Each
                        // vertex's X, Y and Z symmetry flags are read first and restored, so a
                        // vertex on the Z plane keeps IsOnSymmetryZPlane and loses everything
                        // else. The symmetry tests below depend on these flags surviving.
                        edge.ClearAllFlags();
                        bool isZSymmetric = edge.StartVertex.IsOnSymmetryZPlane;
                        bool isXSymmetric = edge.StartVertex.IsOnSymmetryXPlane;
                        bool isYSymmetric = edge.StartVertex.IsOnSymmetryYPlane;
                        edge.StartVertex.ClearAllFlags();
                        if (isZSymmetric)
                        {
                            edge.StartVertex.IsOnSymmetryZPlane = true;
                        }
                        if (isXSymmetric)
                        {
                            edge.StartVertex.IsOnSymmetryXPlane = true;
                        }
                        if (isYSymmetric)
                        {
                            edge.StartVertex.IsOnSymmetryYPlane = true;
                        }

                        isZSymmetric = edge.EndVertex.IsOnSymmetryZPlane;
                        isXSymmetric = edge.EndVertex.IsOnSymmetryXPlane;
                        isYSymmetric = edge.EndVertex.IsOnSymmetryYPlane;
                        edge.EndVertex.ClearAllFlags();
                        if (isZSymmetric)
                        {
                            edge.EndVertex.IsOnSymmetryZPlane = true;
                        }
                        if (isXSymmetric)
                        {
                            edge.EndVertex.IsOnSymmetryXPlane = true;
                        }
                        if (isYSymmetric)
                        {
                            edge.EndVertex.IsOnSymmetryYPlane = true;
                        }
                    }
                    // Hands both boundary loops and the split vertex map to BridgeEdges. It must
                    // run before the crease transfer, which looks up edges between each split
                    // vertex pair.
                    BridgeEdges(polyBrep, surroundingEdges, newSurroundingEdges, true, newEndVertices);

                    // Kept across groups for the tangency pass that follows the group loop.
                    modifiedEdges.Append(surroundingEdges);
                    modifiedEdges.Append(newSurroundingEdges);

                    IwTArray<IwPolyEdge> edgesBetween = new IwTArray<IwPolyEdge>();
                    foreach (var vertices in newEndVertices)
                    {
                        var newStartVertex = vertices.Value;
                        var newEndVertex = vertices.Key;
                        // A vertex crease on either vertex of a split pair moves onto the edges
                        // joining the pair. For example, a vertex crease of 3 is set to 0 on the
                        // vertex, and each edge between the two vertices gets a new linear edge
                        // crease of 3.
                        if (newEndVertex.IsSubDCrease(ref creaseStrength))
                        {
                            newEndVertex.GetSubDAttribute().CreaseStrength = 0.0; // We need to overwrite,
                            newStartVertex.FindPolyEdgesBetween(newEndVertex, edgesBetween);
                            var edgeAttribute = new EdgeSubDAttr();
                            edgeAttribute.CreaseStrength = creaseStrength;
                            edgeAttribute.Style = EdgeSubDStyle.LinearCrease;
                            foreach (var vertexEdge in edgesBetween)
                            {
                                vertexEdge.AddSubDAttribute(edgeAttribute);
                            }
                        }
                        if (newStartVertex.IsSubDCrease(ref creaseStrength))
                        {
                            newStartVertex.GetSubDAttribute().CreaseStrength = 0.0; // We need to overwrite,
                            newStartVertex.FindPolyEdgesBetween(newEndVertex, edgesBetween);
                            var edgeAttribute = new EdgeSubDAttr();
                            edgeAttribute.CreaseStrength = creaseStrength;
                            edgeAttribute.Style = EdgeSubDStyle.LinearCrease;
                            foreach (var vertexEdge in edgesBetween)
                            {
                                vertexEdge.AddSubDAttribute(edgeAttribute);
                            }
                        }
                    }

                    // Tag new surrounding edges for subdivison, so they don't appear sharp.
                    // But don't do it on symmetry planes.
                    for (int j = 0; j < newSurroundingEdges.Size; j++)
                    {
                        // Entries that are null or disposed are skipped and get no SplitEdges
                        // record.
                        var edge = newSurroundingEdges[j];
                        if (edge != null && !edge.IsDisposed)
                        {
                            var sourceEdge = surroundingEdges[j];
                            if (SplitEdges == null)
                            {
                                SplitEdges = new IwTArray<Tuple<IwPolyEdge, IwPolyEdge>>();
                            }
                            SplitEdges.Add(new Tuple<IwPolyEdge, IwPolyEdge>(sourceEdge, edge));
                            // An edge counts as lying on a symmetry plane only when both its ends
                            // are on the same plane, so an edge with one end on X and the other on
                            // Y is still creased. Both the source edge and the new edge must pass
                            // the test.
                            if (!(sourceEdge.StartVertex.IsOnSymmetryZPlane && sourceEdge.EndVertex.IsOnSymmetryZPlane)
                                && !(sourceEdge.StartVertex.IsOnSymmetryXPlane && sourceEdge.EndVertex.IsOnSymmetryXPlane)
                                && !(sourceEdge.StartVertex.IsOnSymmetryYPlane && sourceEdge.EndVertex.IsOnSymmetryYPlane))
                            {
                                if (!(edge.StartVertex.IsOnSymmetryZPlane && edge.EndVertex.IsOnSymmetryZPlane)
                                    && !(edge.StartVertex.IsOnSymmetryXPlane && edge.EndVertex.IsOnSymmetryXPlane)
                                    && !(edge.StartVertex.IsOnSymmetryYPlane && edge.EndVertex.IsOnSymmetryYPlane))
                                {
                                    edge.AddSubDAttribute(edgeSubDAttr);
                                    var radial = edge.Radial;
                                    if (radial != null)
                                    {
                                        radial.AddSubDAttribute(edgeSubDAttr);
                                    }
                                }
                            }
                        }
                    }
                    // Add subD attributes to sourceEdges.
                    foreach (IwPolyEdge edge in surroundingEdges)
                    {
                        // Same symmetry test for the original boundary edges; the shared crease
                        // goes on each edge and on its radial partner.
                        if (edge != null && !edge.IsDisposed)
                        {
                            if (!(edge.StartVertex.IsOnSymmetryZPlane && edge.EndVertex.IsOnSymmetryZPlane)
                                && !(edge.StartVertex.IsOnSymmetryXPlane && edge.EndVertex.IsOnSymmetryXPlane)
                                && !(edge.StartVertex.IsOnSymmetryYPlane && edge.EndVertex.IsOnSymmetryYPlane))
                            {
                                edge.AddSubDAttribute(edgeSubDAttr);
                                var radial = edge.Radial;
                                if (radial != null)
                                {
                                    radial.AddSubDAttribute(edgeSubDAttr);
                                }
                            }
                        }
                    }
                    // Add subD attributes to unconstrained mesh edges
                    foreach (var modifiedEdge in newLaminaEdges)
                    {
                        // Only the lamina edge itself gets the crease here; no radial partner is
                        // touched.
                        if (!(modifiedEdge.StartVertex.IsOnSymmetryZPlane && modifiedEdge.EndVertex.IsOnSymmetryZPlane)
                            && !(modifiedEdge.StartVertex.IsOnSymmetryXPlane && modifiedEdge.EndVertex.IsOnSymmetryXPlane)
                            && !(modifiedEdge.StartVertex.IsOnSymmetryYPlane && modifiedEdge.EndVertex.IsOnSymmetryYPlane))
                        {
                            modifiedEdge.AddSubDAttribute(edgeSubDAttr);
                        }
                    }
                    // Sew edges.
                    newLaminaEdges.Append(newSurroundingEdges);
                    // The duplicates' open edges and the new boundary edges are sewn together in
                    // one call.
                    polyBrep.SewEdges(newLaminaEdges);

                }

                // Each surrounding edge should have its subD attribute, but with PMO split edges, those get plain attributes.
                foreach (var surroundingEdge in modifiedEdges)
                {
                    // Edges that are disposed or have no ListOwner are skipped; only those
                    // carrying a constraint get an override.
                    if (!surroundingEdge.IsDisposed && surroundingEdge.ListOwner != null)
                    {
                        BrepConstraintAttribute surroundingEdgeEnforcedConstraint = 
                            surroundingEdge.FindAttribute(ConstraintAttributeId) as BrepConstraintAttribute;
                        if (surroundingEdgeEnforcedConstraint != null)
                        {
                            BrepTangencyOverrideAttribute tangentOverride
                                = surroundingEdge.FindAttribute(TangencyOverrideAttributeId)
                                as BrepTangencyOverrideAttribute;
                            BrepTangencyOverrideAttribute newTangentOverride = null;
                            // An existing override is replaced by a copy with one-off type
                            // NoChange and its offset left as it was. Otherwise a new override is
                            // built from the constraint's offset, tangency strength and tangent
                            // angle, with the angle going to RotationAngle.
                            if (tangentOverride != null)
                            {
                                surroundingEdge.RemoveAttribute(tangentOverride);
                                newTangentOverride = tangentOverride.MakeCopy() as BrepTangencyOverrideAttribute;
                                newTangentOverride.TypeOfOneOffConstraint = OneOffConstraintType.NoChange;
                            }
                            else
                            {
                                newTangentOverride = new BrepTangencyOverrideAttribute();
                                newTangentOverride.TypeOfOneOffConstraint = OneOffConstraintType.NoChange;
                                newTangentOverride.ConstraintOffset = surroundingEdgeEnforcedConstraint.ConstraintOffset;
                                newTangentOverride.TangencyStrength = surroundingEdgeEnforcedConstraint.TangencyStrength;
                                newTangentOverride.RotationAngle = surroundingEdgeEnforcedConstraint.TangentAngle;
                            }

                            // The same override instance goes on the edge, its radial partner and
                            // both vertices, each of which first loses any override it had.
                            surroundingEdge.AddAttribute(newTangentOverride);

                            var radial = surroundingEdge.Radial;
                            if (radial != null)
                            {
                                tangentOverride = radial.FindAttribute(TangencyOverrideAttributeId) as BrepTangencyOverrideAttribute;
                                if (tangentOverride != null)
                                {
                                    radial.RemoveAttribute(tangentOverride);
                                }
                                radial.AddAttribute(newTangentOverride);
                            }

                            tangentOverride = surroundingEdge.StartVertex.FindAttribute(TangencyOverrideAttributeId) as BrepTangencyOverrideAttribute;
                            if (tangentOverride != null)
                            {
                                surroundingEdge.StartVertex.RemoveAttribute(tangentOverride);
                            }
                            surroundingEdge.StartVertex.AddAttribute(newTangentOverride);
                            tangentOverride = surroundingEdge.EndVertex.FindAttribute(TangencyOverrideAttributeId) as BrepTangencyOverrideAttribute;
                            if (tangentOverride != null)
                            {
                                surroundingEdge.EndVertex.RemoveAttribute(tangentOverride);
                            }
                            surroundingEdge.EndVertex.AddAttribute(newTangentOverride);
                        }
                    }
                }
            }
            // Success is returned on every path; the outcomes of the split, move, bridge and sew
            // calls are not checked.
            return IwModelerErrorCodes.Success;
        }

        /// <summary>
        /// Restores polyBrep from the snapshot written at the start of ExecuteCommandInternal, so
        /// all groups are undone in one step.
        /// </summary>
        public override IwModelerErrorCodes Undo(IwPolyBrep polyBrep)
        {
            return base.UpdatePolyBrepFromUndoStream(polyBrep);
        }
    }
}
