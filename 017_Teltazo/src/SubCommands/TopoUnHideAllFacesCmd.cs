/*
 * Makes all hidden faces visible again on the control mesh and on the brep. Each side uses its own
 * operation object, created only when the matching executive exists. Both objects are persisted
 * and disposed together, but undo here reverts only the mesh operation.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SubCommands;

[Serializable]
[PersistedContract("psiw.subcommands.topounhideallfacescmd", 1)]
public class TopoUnHideAllFacesCmd : SubDCommand
{
    [PersistedField(1)]
    private IwUnHideAllFacesPMO m_unHideAllFacesCMD;

    [PersistedField(2)]
    private IwUnHideAllFacesNMO m_unHideAllNurbFacesCMD;

    public TopoUnHideAllFacesCmd(SubDExecutive executive)
        : base(executive) { }

    protected override void Dispose(bool disposing)
    {
        if (!IsDisposed)
        {
            if (disposing)
            {
                // Either operation object may be null if its executive was absent at execution
                // time.
                if (m_unHideAllFacesCMD != null)
                    m_unHideAllFacesCMD.Dispose();
                if (m_unHideAllNurbFacesCMD != null)
                    m_unHideAllNurbFacesCMD.Dispose();
            }

            base.Dispose(disposing);
        }
    }

    protected override GeomCommandExecutionResult ExecuteInternal()
    {
        if (SubDExec != null)
        {
            // A new operation object is created on each run and replaces any earlier one.
            m_unHideAllFacesCMD = new();
            m_unHideAllFacesCMD.ExecuteCommand(SubDExec.ControlMesh);
        }

        if (BrepExec != null)
        {
            m_unHideAllNurbFacesCMD = new();
            m_unHideAllNurbFacesCMD.ExecuteCommand(BrepExec.Brep);
        }

        // All three operands are the same flag, so the result equals GraphicalChangeOnly alone.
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
        // Undo for the NURB sibling is handled by the BrepExecutive
        if (SubDExec != null)
        {
            // The null-conditional covers an undo when execution never created the mesh operation.
            m_unHideAllFacesCMD?.Undo(SubDExec.ControlMesh);
        }
        return GeomOperationTypes.GraphicalChangeOnly | GeomOperationTypes.GraphicalChangeOnly;
    }

    public override string GetName()
    {
        return "Un-hide";
    }
}
