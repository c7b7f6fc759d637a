/*
 * Chamfers selected edges of the subdivision control mesh in three stages. The shared
 * extrude-or-chamfer step runs first with a zero height, so it only cuts faces. The mesh edges
 * running between the original selection's vertices are then deleted, and finally those vertices
 * are removed or dissolved. The vertex list is read from the selection before the base step
 * changes the mesh, and every later stage works from it. The edge removal is kept in a field so
 * undo can reverse it before the base class reverses its own recorded operations.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;
using System;
using System.Collections.Generic;

namespace Teltazo.SubCommands;

[Serializable]
[PersistedContract("psiw.subcommands.edgechamfercmd", 1)]
public class EdgeChamferCmd : EdgeExtrudeOrChamfer
{
    /// <summary>
    /// Created by ExecuteInternal and reversed by UndoInternal.
    /// </summary>
    [PersistedField(1)]
    IwRemoveEdgesPMO m_removeEdgesPMO;

    [PersistedField(2)]
    IwRemoveVerticesPMO m_removeVertsPMO;


    /// <summary>
    /// Reports zero and discards assignments, so the base step computes vertex moves with no
    /// height.
    /// </summary>
    public override Distance ExtrudeHeightDistance
    {
        get => new Distance(0); set { }
    }

    public static string GetCommandName() => "Edge Chamfer";

    public static string GetToolTip() =>
        "Chamfer Selected Edges. [SubD command: requires one or more selected edges.]";

    public static Uri GetURI24Resource() => new Uri(
        "avares://PowerSurfacingStudio/Resources/SubD/S_Chamfer_24.png");

    public static Uri GetURI32Resource() => new Uri(
        "avares://PowerSurfacingStudio/Resources/SubD/S_Chamfer_32.png");

    public override string GetTypeName() => GetCommandName();

    public override Uri GetURI() => GetURI32Resource();

    public EdgeChamferCmd(SubDExecutive executive) : base(executive) {
        ExtrudeHeightDistance = new Distance(10);
    }

    public override string GetName() => GetCommandName();

    /// <summary>
    /// Reverses in the opposite order to ExecuteInternal: the edge removal ran last, so it is
    /// undone before the base class undoes the slicing it recorded.
    /// </summary>
    protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
    {
        if (m_removeEdgesPMO != null)
        {
            m_removeEdgesPMO.Undo(SubDExec.ControlMesh);
        }
        return base.UndoInternal(change);
    }

    protected override GeomCommandExecutionResult ExecuteInternal()
    {
        var edgeSel = SubDExec.CurrentSelection as PolyEdgeSelection;
        IwAssert.NotNull(edgeSel);
        // Read before base.ExecuteInternal alters the mesh; these vertex objects are what the
        // later stages look up.
        IwTArray<IwPolyVertex> verts = edgeSel.GetPolyVertices();
        base.ExecuteInternal();
        IwPolyBrep polyModel = SubDExec.ControlMesh;
        var edges = new IwTArray<IwPolyEdge>();
        var edgeSet = new HashSet<IwPolyVertex>();
        foreach (var vertex in verts)
        {
            edgeSet.Add(vertex);
        }
        IwTArray<IwPolyEdge> edgeList = new IwTArray<IwPolyEdge>();
        var edgesList2 = new IwTArray<IwPolyEdge>();
        // Gathers each edge whose both ends are selection vertices, once per pair: an edge is
        // skipped if it or its Radial twin is already listed. Example: with vertices A and B
        // selected, A→B is added and B→A is skipped as its radial.
        foreach (var vertex in verts)
        {
            vertex.GetStartingPolyEdges(edgeList);
            foreach (var edge in edgeList)
            {
                if (verts.FindElement(edge.EndVertex, out var pos))
                {
                    if (!edgesList2.FindElement(edge, out var pos2) &&
                        !edgesList2.FindElement(edge.Radial,
                            out pos2))
                    {
                        edgesList2.Add(edge);
                    }
                }
            }
        }

        m_removeEdgesPMO = new IwRemoveEdgesPMO(edgesList2, true);
        m_removeEdgesPMO.ExecuteCommand(polyModel);
        var vertices = new IwTArray<IwPolyVertex>();
        var warpVertices = new IwTArray<IwPolyVertex>();
        // A vertex left with more than two starting edges still sits at a junction and is handled
        // separately; one with two or fewer is deleted outright.
        foreach (var vertex in verts)
        {
            vertex.GetStartingPolyEdges(edgeList);
            if (edgeList.Size > 2)
            {
                warpVertices.Add(vertex);
            }
            else
            {
                vertices.Add(vertex);
            }
        }

        if (vertices.Size > 0)
        {
            // Disposed and cleared at once, so UndoInternal has no vertex removal to reverse.
            m_removeVertsPMO = new IwRemoveVerticesPMO(vertices);
            m_removeVertsPMO.ExecuteCommand(polyModel);
            m_removeVertsPMO.Dispose();
            m_removeVertsPMO = null;
        }
        // Each face around a junction vertex is first split by a new edge between the corner's two
        // neighbouring edges.
        foreach (var vertex in warpVertices)
        {
            vertex.GetStartingPolyEdges(edgeList);
            foreach (var edge in edgeList)
            {
                edge.PolyFace.MakeManifoldEdge(edge.CCWPolyEdge, edge.CWPolyEdge, false, out var newEdge, out var newLoop, out var newFace, false);
            }
            // Re-read because the splits above changed which edges start at the vertex.
            vertex.GetStartingPolyEdges(edgeList);
            var edgesPMO = new IwRemoveEdgesPMO(edgeList, true);
            edgesPMO.ExecuteCommand(polyModel);
        }

        SubDExec.Invalidate(ValidationTypes.Geometry);
        SubDExec.Invalidate(ValidationTypes.Geometry);
        return new GeomCommandExecutionResult(GeomOperationTypes.None | GeomOperationTypes.None |
                                              GeomOperationTypes.None | GeomOperationTypes.None);
    }
}
