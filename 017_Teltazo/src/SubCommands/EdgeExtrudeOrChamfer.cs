/*
 * Cuts the faces around selected edges and moves the selected vertices, as the common step behind
 * edge extrude and chamfer. Selected edges are grouped by connectivity. A width is derived from
 * the shortest unselected edge at the selected vertices, and each face corner at a selected vertex
 * yields one cutting segment. Segments are then collated per face: a face enclosed on every side
 * is inset with a split-move-bridge operation, and the rest are sliced and their vertices moved in
 * one operation. Every mesh operation is appended to m_smbOperations in execution order, and
 * UndoInternal reverses them from last to first before undoing the tweak-table edits.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;
using System.Collections.Generic;

namespace Teltazo.SubCommands;

[PersistedContract("psiw.subcommands.edgeextrudeorchamfer", 1)]
public class EdgeExtrudeOrChamfer : InteractiveSubDCommand
{

    [PersistedField(4)]
    protected IwMovementType m_movementType;

    /// <summary>
    /// Set by any property change and cleared at the start of ExecuteInternal.
    /// </summary>
    [field: PersistedField(2)]
    bool ChangePreventsUpdateInPlace { get; set; }

    [field: PersistedField(1)]
    public IwMagnitudeType ExtrudeEdgeType { get; set; } = IwMagnitudeType.Relative;

    /// <summary>
    /// Holds the mesh operations of the last execution in the order they ran; UndoInternal walks it
    /// backwards and then empties it.
    /// </summary>
    [PersistedField(3)]
    protected IwTArray<IwUndoableOperation> m_smbOperations = new IwTArray<IwUndoableOperation>();

    /// <summary>
    /// Subclasses supply the extrusion height; here it is zero and setting it does nothing.
    /// </summary>
    public virtual Distance ExtrudeHeightDistance
    {
        get => new Distance(0); set  { }
    }
    [DialogDefaultable]
    [PercentParam(Title = "Relative Width", Default = 10, Min = 0.01, Max = 95, Inc = 1)]
    public Percent ExtrudeWidthParameter
    {
        get => GetValue<Percent>("ExtrudeWidthParameter");
        set => SetValue("ExtrudeWidthParameter", value);
    }

    public EdgeExtrudeOrChamfer(SubDExecutive executive) : base(executive)
    {
        PropertyChanged += OnPropertyChange;
    }

    void OnPropertyChange(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        ChangePreventsUpdateInPlace = true;
    }

    protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
    {
        // Walked from last to first because each operation was applied to the mesh left by the
        // previous one.
        for (int i = m_smbOperations.Size - 1; i >= 0; i--)
        {
            m_smbOperations[i].Undo(SubDExec.ControlMesh);
        }
        // Cleared so a later execution starts with an empty record.
        m_smbOperations.ReSet();
        UndoTweakTableEdits();
        return GeomOperationTypes.None | GeomOperationTypes.None | GeomOperationTypes.None;
    }

    protected override GeomCommandExecutionResult ExecuteInternal()
    {
        IwTArray<IwPolyEdge>? edges = null;
        ChangePreventsUpdateInPlace = false;
        IwPolyBrep polyModel = SubDExec.ControlMesh;
        var edgeSel = SubDExec.CurrentSelection as PolyEdgeSelection;
        IwAssert.NotNull(edgeSel);
        edges = edgeSel.GetSelectedEdges(false);
        edgeSel.GetPolyVertices();
        // Recorded before any mesh change; UndoInternal pairs it with UndoTweakTableEdits.
        SetupTweakUndo(edges);
        IwTGroups<IwPolyEdge> edgeGroups = new IwTGroups<IwPolyEdge>();
        // Each group of connected edges gets its own set of cutting segments in the loop further
        // down.
        IwPolyModelerFunctions.GroupEdgesIfConnected(edges, edgeGroups);
        IwTArray<IwPolyVertex> vertices = new IwTArray<IwPolyVertex>();
        IwTArray<IwPolyEdge> tmpEdgeList = new IwTArray<IwPolyEdge>();
        IwTArray<IwPolyEdge> ccwEdges = new IwTArray<IwPolyEdge>();
        IwTArray<IwPolyEdge> cwEdges = new IwTArray<IwPolyEdge>();
        IwTArray<IwPolyVertex> selVerts = new IwTArray<IwPolyVertex>();
        IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
        IwTArray<IwPolyFace> tmpFaceArray = new IwTArray<IwPolyFace>();
        // selVerts collects each selected endpoint once. cwEdges holds every selected edge
        // together with its Radial twin, so later membership tests match either direction. faces
        // gathers every face touching a selected endpoint.
        for (int i = 0; i < edges.Size; i++)
        {
            selVerts.AddUnique(edges[i].StartVertex);
            selVerts.AddUnique(edges[i].EndVertex);
            cwEdges.Add(edges[i]);
            cwEdges.Add(edges[i].Radial);
            edges[i].StartVertex.GetPolyFaces(tmpFaceArray);
            for (int j = 0; j < tmpFaceArray.Size; j++)
            {
                faces.AddUnique(tmpFaceArray[j]);
            }

            edges[i].EndVertex.GetPolyFaces(tmpFaceArray);
            for (int j = 0; j < tmpFaceArray.Size; j++)
            {
                faces.AddUnique(tmpFaceArray[j]);
            }
        }
        // Starts very large so the first qualifying length replaces it.
        double minLength = 1.7976931348623158e+307;
        var edgeList = new IwTArray<IwPolyEdge>();
        foreach (var vertex in selVerts)
        {
            vertex.GetStartingPolyEdges(edgeList);

            foreach (var edge in edgeList)
            {
                // Only edges outside the selection count, because cwEdges holds both directions of
                // every selected edge. Example: a selected vertex with unselected edges of lengths
                // 4 and 6 gives minLength 4.
                if (!cwEdges.DoesContainElement(edge))
                {
                    if (edge.Length() < minLength)
                        minLength = edge.Length();
                }
            }
        }

        // Vertex moves follow normals from each vertex's selected faces; the distance is the
        // subclass's height in universal units, which is zero for chamfer.
        var moveDesc = new IwVertexMovementDescription(m_movementType);
        moveDesc.NormalType = IwNormalComputationType.EachVertexSelFaces;
        moveDesc.FirstMovementDistance = ExtrudeHeightDistance.InUniversal();
        moveDesc.MagnitudeType = ExtrudeEdgeType;
        var vertexMovement = new Dictionary<IwPolyEdge, IwVector3d>();
        var fGroups = new IwTGroups<IwPolyFace>();
        // All gathered faces go into a single group, so the moves are computed over the whole
        // neighbourhood at once.
        fGroups.NewGroup();
        for (int i = 0; i < faces.Size; i++)
        {
            fGroups.AddObjectToCurrentGroup(faces[i]);

        }

        IwPolyModelerFunctions.ComputeFaceGroupsVertexMoves(fGroups, moveDesc, vertexMovement, null);

        var magnitudeType = ExtrudeEdgeType;
        if (magnitudeType == IwMagnitudeType.Relative)
        {
            magnitudeType = IwMagnitudeType.Relative;
        }
        // Example: a width of 10 percent and a minLength of 4 give a magnitude of 0.4.
        double magnitude = ExtrudeWidthParameter.PercentValue / 100 * minLength;
        var vertexCornerOnFace = new Dictionary<IwPolyEdge, IwVector3d>();
        // For each corner where a selected vertex's starting edge and its CW neighbour are both
        // selected, a corner point is stored under that starting edge. Keys cannot repeat, because
        // each half-edge starts at one vertex and selVerts holds no duplicates.
        for (int i = 0; i < selVerts.Size; i++)
        {
            var selVertex = selVerts[i];
            selVertex.GetStartingPolyEdges(ccwEdges);

            for (int j = 0; j < ccwEdges.Size; j++)
            {
                var edge = ccwEdges[j];
                if (!edge.IsWire())
                {
                    var edge2 = edge.CWPolyEdge;
                    int pos = 0;
                    if (cwEdges.FindElement(edge, out pos) && cwEdges.FindElement(edge2, out pos))
                    {
                        IwPolyModelerFunctions.ComputeVertexCornerPointOnFace(edge.PolyFace, selVertex, magnitudeType,
                            magnitude, out var cornerPoint);
                        vertexCornerOnFace.Add(edge, cornerPoint);
                    }
                }
            }
        }

        var facesToSplit = new IwTArray<IwPolyFace>();
        var offset2 = new IwTArray<IwVector3d>();
        var offset1 = new IwTArray<IwVector3d>();
        var splitIdx = new IwTArray<int>();
        int splitPos = 0;
        // Within a group, cwEdges is reset to hold only that group's edges and their twins, so the
        // selection tests below apply per group. selVerts still covers the whole selection.
        for (int i = 0; i < edgeGroups.Size; i++)
        {
            edgeGroups.GetObjectsInGroup(i, tmpEdgeList);
            vertices.ReSet();
            cwEdges.ReSet();
            for (int j = 0; j < tmpEdgeList.Size; j++)
            {
                cwEdges.Add(tmpEdgeList[j]);
                cwEdges.Add(tmpEdgeList[j].Radial);
                vertices.AddUnique(tmpEdgeList[j].StartVertex);
                vertices.AddUnique(tmpEdgeList[j].EndVertex);
            }

            for (int j = 0; j < vertices.Size; j++)
            {
                var vertex = vertices[j];
                vertex.GetStartingPolyEdges(ccwEdges);
                // Each face corner at the vertex is classified by whether its two edges, the
                // starting edge and its CW neighbour, are selected. Every case below adds a face
                // together with one offset1 and one offset2 point, so the three arrays stay
                // index-aligned.
                for (int k = 0; k < ccwEdges.Size; k++)
                {
                    var edge = ccwEdges[k];
                    if (!edge.IsWire())
                    {
                        var edge2 = edge.CWPolyEdge;
                        bool edgeIsSelEdge = false;
                        bool edgeIsSelEdgeCW = false;
                        if (cwEdges.FindElement(edge, out splitPos))
                        {
                            edgeIsSelEdge = true;
                        }

                        if (cwEdges.FindElement(edge2, out splitPos))
                        {
                            edgeIsSelEdgeCW = true;
                        }

                        if (!edgeIsSelEdge && !edgeIsSelEdgeCW)
                        {
                            // Neither edge is selected, so the segment joins split points on both
                            // edges. The factor drops from 100 to 50 when the far end of the edge
                            // is also a selected vertex, which can give that edge split points
                            // from both ends.
                            double factor1 = 100;
                            double factor2 = 100;
                            if (selVerts.FindElement(edge.EndVertex, out splitPos))
                                factor1 = 50;
                            if (selVerts.FindElement(edge2.StartVertex, out splitPos))
                                factor2 = 50;
                            IwPolyModelerFunctions.ComputeSplitPointOnEdge(edge, magnitudeType, magnitude, factor1, false,
                                out var offsetElement1);
                            IwPolyModelerFunctions.ComputeSplitPointOnEdge(edge2, magnitudeType, magnitude, factor2, true,
                                out var offsetElement2);
                            facesToSplit.Add(edge.PolyFace);
                            offset2.Add(offsetElement2);
                            offset1.Add(offsetElement1);
                        }
                        else if (edgeIsSelEdge && edgeIsSelEdgeCW)
                        {
                            // Both edges are selected: the corner point computed earlier must
                            // exist. A segment runs from it to the vertex itself, and another
                            // joins it to the corner point on the CCW side when that one exists.
                            if (!vertexCornerOnFace.ContainsKey(edge))
                            {
                                IwAssert.Fails();
                            }

                            var corner = vertexCornerOnFace[edge];
                            var edge3 = edge.CCWPolyEdge;
                            if (vertexCornerOnFace.ContainsKey(edge3))
                            {
                                var corner2 = vertexCornerOnFace[edge3];

                                facesToSplit.Add(edge.PolyFace);
                                offset2.Add(corner2);
                                offset1.Add(corner);
                            }

                            facesToSplit.Add(edge.PolyFace);
                            offset2.Add(corner);
                            offset1.Add(vertex.Point);
                        }
                        else
                        {
                            IwPolyFace currentFaceToSplit;
                            // Exactly one edge is selected. The end next to the selected edge
                            // reuses a stored corner point when there is one and otherwise splits
                            // the adjacent edge. The end on the unselected edge always gets a
                            // split point.
                            if (edgeIsSelEdge)
                            {
                                var edge3 = edge.CCWPolyEdge;

                                IwVector3d corner1;
                                if (vertexCornerOnFace.ContainsKey(edge3))
                                {
                                    corner1 = vertexCornerOnFace[edge3];
                                }
                                else
                                {
                                    double fct1 = 100;
                                    if (selVerts.FindElement(edge3.EndVertex, out splitPos))
                                        fct1 = 50;
                                    IwPolyModelerFunctions.ComputeSplitPointOnEdge(edge3, magnitudeType, magnitude, fct1,
                                        false, out corner1);
                                }

                                double fct2 = 100;
                                if (selVerts.FindElement(edge2.StartVertex, out splitPos))
                                    fct2 = 50;
                                IwPolyModelerFunctions.ComputeSplitPointOnEdge(edge2, magnitudeType, magnitude, fct2, true,
                                    out var corner2);
                                offset1.Add(corner2);
                                offset2.Add(corner1);
                            }
                            else
                            {
                                var edge3 = edge2.CWPolyEdge;
                                IwVector3d corner1;
                                if (vertexCornerOnFace.ContainsKey(edge2))
                                {
                                    corner1 = vertexCornerOnFace[edge2];
                                }
                                else
                                {
                                    double fct1 = 100;
                                    if (selVerts.FindElement(edge3.StartVertex, out splitPos))
                                        fct1 = 50;
                                    IwPolyModelerFunctions.ComputeSplitPointOnEdge(edge3, magnitudeType, magnitude, fct1,
                                        true, out corner1);
                                }

                                double fct2 = 100;
                                if (selVerts.FindElement(edge.EndVertex, out splitPos))
                                    fct2 = 50;
                                IwPolyModelerFunctions.ComputeSplitPointOnEdge(edge, magnitudeType, magnitude, fct2, false,
                                    out var corner2);
                                offset1.Add(corner1);
                                offset2.Add(corner2);
                            }

                            currentFaceToSplit = edge.PolyFace;
                            facesToSplit.Add(currentFaceToSplit);
                        }
                    }
                }
            }
        }

        // Collates segments per face. The first entry for a face is copied, and later entries for
        // the same face are nulled out. A later segment is kept only if one of its points lies
        // farther than 1e-12 squared distance from the matching point of the last kept segment.
        // pos counts the segments kept for the face.
        var facesToSplit2 = new IwTArray<IwPolyFace>();
        var offset21 = new IwTArray<IwVector3d>();
        var offset11 = new IwTArray<IwVector3d>();
        for (int i = 0; i < facesToSplit.Size; i++)
        {
            var f = facesToSplit[i];
            if (f != null)
            {
                facesToSplit2.Add(f);
                offset21.Add(offset2[i]);
                offset11.Add(offset1[i]);
                facesToSplit[i] = null;
                var pos = 1;
                for (int j = i + 1; j < facesToSplit.Size; j++)
                {
                    var f1 = facesToSplit[j];
                    if (f1 != null && f1 == f)
                    {
                        facesToSplit[j] = null;
                        var dist21 = offset2[j].DistanceBetweenSquared(offset21[offset21.Size - 1]);
                        var dist11 = offset1[j].DistanceBetweenSquared(offset11[offset11.Size - 1]);
                        if (!(dist21 <= 1e-12 && dist11 <= 1e-12))
                        {
                            pos += 1;
                            offset21.Add(offset2[j]);
                            offset11.Add(offset1[j]);
                        }
                    }
                }
                f.GetPolyEdges(cwEdges);
                // A face with twice as many segments as edges is treated as enclosed and inset
                // instead of sliced. Example: a quad face with 8 segments is inset, and a width of
                // 10 percent gives a scale of 0.9.
                if (cwEdges.Size * 2 == pos)
                {
                    var fa = new IwTArray<IwPolyFace>();
                    fa.Add(f);
                    var adjGroups = new IwTGroups<IwPolyFace>();
                    IwPolyModelerFunctions.GetAdjacentFaceGroups(fa, IwPolyFaceGroupingType.EdgeGrouping, adjGroups);
                    var vertexMovements = new Dictionary<IwPolyEdge, IwVector3d>();
                    var insetDescription = new IwVertexMovementDescription(IwMovementType.Inset);
                    insetDescription.FirstMovementDistance = 0;
                    insetDescription.EdgeLengthProportionalInsetAngle = false;
                    insetDescription.MagnitudeType = IwMagnitudeType.Relative;
                    insetDescription.Scale = 1 - ExtrudeWidthParameter.PercentValue / 100;
                    IwPolyModelerFunctions.ComputeFaceGroupsVertexMoves(adjGroups, insetDescription, vertexMovements, null);
                    var pmo = new IwSplitMoveBridgePMO(adjGroups, vertexMovements, false);
                    pmo.ExecuteCommand(polyModel);
                    m_smbOperations.Add(pmo);
                    // The face was the last one added, so RemoveLast drops it, and its pos
                    // segments are the last pos entries, starting at pos1.
                    int pos1 = offset21.Size - pos;
                    facesToSplit2.RemoveLast();
                    offset21.RemoveAt(pos1, pos);
                    offset11.RemoveAt(pos1, pos);
                }
                else
                {
                    // Gives the segment count for the face just added, keeping splitIdx aligned
                    // with facesToSplit2 so the slicer can divide offset11 and offset21 per face.
                    splitIdx.Add(pos);
                }
            }
        }

        var movedVertices = new Dictionary<IwPolyEdge, IwVector3d>();
        for (int i = 0; i < selVerts.Size; i++)
        {
            var selVertex = selVerts[i];
            // Only the first movement keyed by an edge starting at the vertex is used, so each
            // selected vertex moves once. Keys differ between vertices, so Add never meets a
            // duplicate.
            foreach (var ck in vertexMovement.Keys)
            {
                if (ck.StartVertex == selVertex)
                {
                    movedVertices.Add(ck, vertexMovement[ck]);
                    break;
                }
            }
        }
        // Slices the remaining faces along the collated segments and moves the selected vertices;
        // recorded so UndoInternal can reverse it.
        var pmo1 = new IwSliceFacesWithLinesAndMovePMO(facesToSplit2, splitIdx, offset11, offset21, movedVertices, false);
        pmo1.ExecuteCommand(polyModel);
        m_smbOperations.Add(pmo1);
        SubDExec.Invalidate(ValidationTypes.Geometry);
        SubDExec.Invalidate(ValidationTypes.Geometry);
        return new GeomCommandExecutionResult(GeomOperationTypes.None | GeomOperationTypes.None |
                                              GeomOperationTypes.None);
    }
}
