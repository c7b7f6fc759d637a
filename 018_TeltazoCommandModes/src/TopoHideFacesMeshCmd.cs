/*
 * Hides the currently selected mesh faces as an undoable command. ExecuteInternal builds an
 * IwHideFacesMO from the selected ids, runs it and returns a new face selection on the executive.
 * UndoInternal reverts that same operation.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SubCommands;
using static Teltazo.SubCommands.CommandStack;
using System;

namespace Teltazo.CommandModes;

[Serializable]
[PersistedContract("psiw.commandmodes.topohidefacesmeshcmd", 1)]
public class TopoHideFacesMeshCmd : AbstractSubObjectCommand
{
    /// <summary>
    /// Persisted as field 1 so UndoInternal can reach the operation; each ExecuteInternal replaces
    /// it with a new one.
    /// </summary>
    [PersistedField(1)]
    private IwHideFacesMO m_hideFacesCMD;

    #region Constructors

    public TopoHideFacesMeshCmd(AbstractExecutive executive) : base(executive) { }

    #endregion

    #region Overridden Methods

    protected override void Dispose(bool disposing)
    {
        if (!IsDisposed)
        {
            if (disposing && m_hideFacesCMD is not null)
            {
                m_hideFacesCMD.Dispose();
            }

            base.Dispose(disposing);
        }
    }

    protected override GeomCommandExecutionResult ExecuteInternal()
    {
        var selectedFaces = MeshExec.CurrentSelection.GetSelectedIds();

        // The selected ids are captured when the command executes, so later selection changes do
        // not alter what undo reverts.
        m_hideFacesCMD = new IwHideFacesMO(selectedFaces);
        m_hideFacesCMD.ExecuteCommand(MeshExec.Mesh);

        var result = new GeomCommandExecutionResult(GeomOperationTypes.All);
        var sel = new MeshFaceSelection(MeshExec);
        result.NewSelection = sel;
        return result;
    }

    protected override GeomOperationTypes UndoInternal(StackChangeType change = StackChangeType.MoveBack)
    {
        // Reverts the operation on the mesh, but keeps it and does not dispose it; Dispose
        // releases it.
        m_hideFacesCMD.Undo(MeshExec.Mesh);
        return GeomOperationTypes.All;
    }

    #endregion

    /// <summary>
    /// Return the cover/user-interface name of the command.  A function frame could
    /// pass a different version of the command name to its dynamic region.
    /// </summary>
    public override string GetName()
    {
        return "Hide Selected Faces";
    }
}
