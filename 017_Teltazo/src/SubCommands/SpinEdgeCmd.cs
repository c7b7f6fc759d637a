/*
 * Spins an edge of the SubD control mesh. The two selected edges are removed and replaced by one
 * new edge joining vertices reached two CCWPolyEdge steps from the first edge and from its mate,
 * and the new edge becomes the selection. The removal and creation operations stay in fields so
 * UndoInternal can reverse them in the opposite order.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands;

[PersistedContract("psiw.subcommands.spinedgecmd", 1)]
[Serializable]
public class SpinEdgeCmd : InteractiveSubDCommand
{    
    /// <summary>
    /// Stores the removal so UndoInternal can undo it after the edge creation has been undone.
    /// </summary>
    [PersistedField(1)]
    private IwRemoveEdgesPMO? m_removeEdgesPMO;

    [PersistedField(2)]
    private IwCreatePolyEdgePMO? m_createEdgePMO;

    public SpinEdgeCmd(SubDExecutive executive)
        : base(executive)
    {
        smartConstrain = true;
    }

    protected override void Dispose(bool disposing)
    {
        if (!IsDisposed)
        {
            if (disposing && m_removeEdgesPMO is not null)
            {
                m_removeEdgesPMO.Dispose();
            }

            base.Dispose(disposing);
        }
    }

    public override string GetName()
    {
        return "Spin Edge";
    }

    protected override GeomCommandExecutionResult ExecuteInternal()
    {
        IwPolyBrep controlMesh = SubDExec.ControlMesh;
        PolyEdgeSelection? currentSel = SubDExec.CurrentSelection as PolyEdgeSelection;
        IwAssert.NotNull(currentSel!);
        IwTArray<IwPolyEdge> selectedEdges = currentSel!.GetSelectedEdges(false);
        SetupTweakUndo(selectedEdges);

        // Exactly two selected edges are required; any other count returns an Error result without
        // changing the mesh.
        if (selectedEdges.Size != 2)
        {
            return new GeomCommandExecutionResult(GeomOperationTypes.Error | GeomOperationTypes.Error);
        }

        var firstEdge = selectedEdges[0];

        // Two CCWPolyEdge steps reach the edge two places on around the first edge's face: e2 on a
        // face of edges e0..e3 and e2 on a triangle. On a face of only two edges the steps lead
        // back to e0, which is rejected.
        var secondEdge = firstEdge.CCWPolyEdge.CCWPolyEdge;

        if (secondEdge == firstEdge)
        {
            return new GeomCommandExecutionResult(GeomOperationTypes.Error | GeomOperationTypes.Error);
        }

        // Both neighbours are found before the removal, while the first edge and its mate are
        // still in place. Their start vertices and face are read after the removal and feed the
        // new edge.
        var firstEdgeMate = firstEdge.Mate.CCWPolyEdge.CCWPolyEdge;
        m_removeEdgesPMO = new IwRemoveEdgesPMO(selectedEdges, true);
        m_removeEdgesPMO.ExecuteCommand(controlMesh);

        var firstEdgeStart = secondEdge.StartVertex;
        var firstEdgeMateStart = firstEdgeMate.StartVertex;

        var nextEdgeFirst = secondEdge;
        var nextEdgeMate = firstEdgeMate;

        var firstParentFace = secondEdge.PolyFace;
        var mateParentFace = secondEdge.PolyFace!;
        // The new edge runs from the start vertex of secondEdge to the start vertex of
        // firstEdgeMate, oriented with the normal of secondEdge's face.
        m_createEdgePMO = new IwCreatePolyEdgePMO(firstEdgeStart.Point, firstEdgeMateStart.Point, firstEdgeStart,
            firstEdgeMateStart, nextEdgeFirst, nextEdgeMate, firstParentFace!, mateParentFace, false, false, false, 360, false,
            firstParentFace!.GetNormal(true));
        m_createEdgePMO.ExecuteCommand(controlMesh);
        var newEdge = m_createEdgePMO.m_newEdge!;
        controlMesh.IDMappersUpdate();

        GeomCommandExecutionResult result = new GeomCommandExecutionResult(GeomOperationTypes.Geometry |
                                                                           GeomOperationTypes.Topology |
                                                                           GeomOperationTypes.Topology |
                                                                           GeomOperationTypes.None);
        
        PolyEdgeSelection sel = new PolyEdgeSelection(SubDExec);
        sel.Add(newEdge.UniqueId);
        result.NewSelection = sel;

        return result;
    }

    /// <summary>
    /// Undo runs in reverse: the created edge goes first, then the removed edges return, then tweak
    /// table edits are undone. Either operation is skipped if it was never built, as after an early
    /// Error return.
    /// </summary>
    protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
    {
        m_createEdgePMO?.Undo(SubDExec.ControlMesh);
        m_removeEdgesPMO?.Undo(SubDExec.ControlMesh);
        UndoTweakTableEdits();
        return GeomOperationTypes.Topology | GeomOperationTypes.Topology | GeomOperationTypes.Geometry |
               GeomOperationTypes.None;
    }

    protected override bool CanUpdateInPlace()
    {
        return false;
    }
}
