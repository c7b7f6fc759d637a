/*
 * Hides faces as an undoable sub-command that can act on a subdivision control mesh, on a brep, or
 * on both, depending on which executives are present. On the mesh side it takes the faces the
 * current selection reports as adjacent to it and runs an IwHideFacesPMO on the control mesh. On
 * the brep side it hides the faces of a FaceSelection through an IwHideFacesNMO. Both operation
 * objects are held in persisted fields so that undo and disposal can reach them after execution,
 * but undo here reverts only the mesh operation.
 */
using System;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands;

[Serializable]
[PersistedContract("psiw.subcommands.topohidefacescmd", 1)]
public class TopoHideFacesCmd : SubDCommand
{
    [PersistedField(1)]
    private IwHideFacesPMO m_hideFacesCMD;

    [PersistedField(2)]
    private IwHideFacesNMO m_hideNurbFacesCMD;

    public TopoHideFacesCmd(AbstractExecutive executive)
        : base(executive) { }

    protected override void Dispose(bool disposing)
    {
        if (!IsDisposed)
        {
            if (disposing)
            {
                // Either operation object may be null, since each is created only when its
                // executive exists at execution time.
                m_hideFacesCMD?.Dispose();
                if (m_hideNurbFacesCMD != null)
                    m_hideNurbFacesCMD.Dispose();
            }

            base.Dispose(disposing);
        }
    }

    protected override GeomCommandExecutionResult ExecuteInternal()
    {
        // Starts as a no-op result, so a result is still returned when neither executive is set or
        // the brep selection is not a FaceSelection.
        GeomCommandExecutionResult result = new(GeomOperationTypes.None);
        if (SubDExec != null)
        {
            IwTArray<IwPolyFace> hidable = SubDExec.CurrentSelection.GetFacesAdjacentToSelection();

            m_hideFacesCMD = new(hidable);
            m_hideFacesCMD.ExecuteCommand(SubDExec.ControlMesh);

            result = new(GeomOperationTypes.None);
            // A new PolyFaceSelection built from the executive goes back in the result in place of
            // the current selection.
            PolyFaceSelection pfs = new(SubDExec);

            result.NewSelection = pfs; // To fix indexed state exceptions
        }

        // "Hides" NURB faces by removing them from the brep execution
        if (BrepExec != null)
        {
            if (BrepExec.CurrentSelection is FaceSelection selection)
            {
                IwTArray<IwFace> faces = selection.GetSelectedFaces();

                m_hideNurbFacesCMD = new(faces);
                m_hideNurbFacesCMD.ExecuteCommand(BrepExec.Brep);

                // When both executives are present, this result overwrites the mesh one, so the
                // returned selection is the brep FaceSelection.
                result = new(GeomOperationTypes.None);
                FaceSelection fs = new(BrepExec);

                result.NewSelection = fs; // To fix indexed state exceptions
            }
        }

        return result;
    }

    protected override GeomOperationTypes UndoInternal(
        CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack
    )
    {
        // Undo for the NURB sibling is handled by the BrepExecutive

        if (SubDExec != null && m_hideFacesCMD != null)
        {
            // The null check above covers an undo when execution never reached the mesh branch, so
            // there is no mesh operation to revert.
            m_hideFacesCMD.Undo(SubDExec.ControlMesh);
        }

        return GeomOperationTypes.None;
    }

    public override string GetName()
    {
        return "Hide";
    }
}
