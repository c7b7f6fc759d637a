/*
 * Runs IwMesh.UnSewFaces on a given set of faces as an undoable step: the full mesh is snapshotted
 * into the inherited undo stream beforehand, and Undo restores that snapshot in place of the base
 * class's vertex-movement undo.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Mesh;

namespace Teltazo.CommandModes;

/// <summary>
/// A mesh operation that un sew faces
/// </summary>
[Serializable]
[PersistedContract("psiw.commandmodes.iwunsewsubsetmo", 1)]
public class IwUnsewSubsetMO : IwMeshOperation
{
    [NonSerialized]
    protected IwTArray<int> m_facesToDetach;


    /// <summary>
    /// Create a new mesh operation for unsewing faces 
    /// </summary>
    public IwUnsewSubsetMO(IwTArray<int> facesToDelete)
    {
        m_facesToDetach = new IwTArray<int>(facesToDelete);
    }


    protected override IwModelerErrorCodes ExecuteCommandInternal(IwMesh mesh)
    {
        if (m_facesToDetach != null)
        {
            // The snapshot precedes setting UndoDisabled because WriteMeshToUndoStream does
            // nothing while the flag is set; the prior value comes back in finally even if
            // UnSewFaces throws, and a null face list only asserts and still reports Success.
            bool oldUndo = UndoDisabled;
            WriteMeshToUndoStream(mesh);
            UndoDisabled = true;
            try
            {
                mesh.UnSewFaces(m_facesToDetach);
            }
            finally
            {
                UndoDisabled = oldUndo;
            }
        }
        else
        {
            IwAssert.Fails();
        }

        return IwModelerErrorCodes.Success;
    }

    public override IwModelerErrorCodes Update(IwMesh mesh)
    {
        return IwModelerErrorCodes.Success;
    }

    public override IwModelerErrorCodes Undo(IwMesh mesh)
    {
        return UpdateMeshFromUndoStream(mesh);
    }
}
