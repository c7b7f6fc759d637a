/*
 * Reveals hidden mesh faces around the current selection. It takes the faces the selection reports
 * as adjacent to it, runs an IwUnHideFacesPMO on them and keeps that object for undo.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands;

[Serializable]
[PersistedContract("psiw.subcommands.topounhidefacescmd", 1)]
public class TopoUnHideFacesCmd : SubDCommand
{
    [PersistedField(1)]
    private IwUnHideFacesPMO m_unHideFacesCMD;

    public TopoUnHideFacesCmd(SubDExecutive executive)
        : base(executive) { }

    protected override void Dispose(bool disposing)
    {
        if (!IsDisposed)
        {
            if (disposing && m_unHideFacesCMD != null)
                m_unHideFacesCMD.Dispose();

            base.Dispose(disposing);
        }
    }

    protected override GeomCommandExecutionResult ExecuteInternal()
    {
        // The faces come from the selection's GetFacesAdjacentToSelection query rather than from
        // the selected IDs directly.
        IwTArray<IwPolyFace> hidable = SubDExec.CurrentSelection.GetFacesAdjacentToSelection();

        m_unHideFacesCMD = new(hidable);
        m_unHideFacesCMD.ExecuteCommand(SubDExec.ControlMesh);

        // Reports GeomOperationTypes.None and returns a new PolyFaceSelection in place of the
        // current one.
        var result = new GeomCommandExecutionResult(GeomOperationTypes.None);
        var pfs = new PolyFaceSelection(SubDExec);

        result.NewSelection = pfs; // To fix indexed state exceptions
        return result;
    }

    protected override GeomOperationTypes UndoInternal(
        CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack
    )
    {
        // Relies on ExecuteInternal having created m_unHideFacesCMD; there is no null check here.
        m_unHideFacesCMD.Undo(SubDExec.ControlMesh);
        return GeomOperationTypes.None;
    }

    public override string GetName()
    {
        return "Un-hide Selected";
    }
}
