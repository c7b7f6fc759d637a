/*
 * Unsews the control mesh along the edges that surround the current selection. Those edges are
 * collected and passed to an IwUnSewSubsetPMO, which runs on the mesh and is kept for undo and
 * disposal. Without a mesh executive, execution changes nothing but still reports a graphical
 * change.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SubCommands;

[Serializable]
[PersistedContract("psiw.subcommands.topounsewselectedcmd", 1)]
public class TopoUnSewSelectedCmd : SubDCommand
{
    [PersistedField(1)]
    private IwUnSewSubsetPMO m_unSewCMD;

    public TopoUnSewSelectedCmd(SubDExecutive executive)
        : base(executive) { }

    protected override void Dispose(bool disposing)
    {
        if (!IsDisposed)
        {
            if (disposing && m_unSewCMD != null)
                m_unSewCMD.Dispose();

            base.Dispose(disposing);
        }
    }

    protected override GeomCommandExecutionResult ExecuteInternal()
    {
        if (SubDExec != null)
        {
            // Geometry and all graphics are marked for rebuild before the mesh changes.
            SubDExec.Invalidate(ValidationTypes.Geometry);
            SubDExec.Invalidate(ValidationTypes.AllGraphics);

            // Only the edges bounding the selection are passed on, not the selected elements
            // themselves.
            var sewnEdges = SubDExec.CurrentSelection.GetEdgesSurroundingSelection();
            m_unSewCMD = new(sewnEdges);

            m_unSewCMD.ExecuteCommand(SubDExec.ControlMesh);
        }

        // Returned even when nothing ran; all three operands are the same flag.
        return new(
            GeomOperationTypes.GraphicalChangeOnly
                | GeomOperationTypes.GraphicalChangeOnly
                | GeomOperationTypes.GraphicalChangeOnly
        );
    }

    protected override GeomOperationTypes UndoInternal(
        CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack
    )
    {
        // Undo is skipped when execution never created the operation.
        if (m_unSewCMD != null)
            m_unSewCMD.Undo(SubDExec.ControlMesh);

        return GeomOperationTypes.GraphicalChangeOnly
            | GeomOperationTypes.GraphicalChangeOnly
            | GeomOperationTypes.GraphicalChangeOnly;
    }

    public override string GetName()
    {
        return "UnSew";
    }
}
