/*
 * Deletes a given set of faces from a mesh as an undoable step: before IwMesh.DeleteFaces runs,
 * the whole mesh is written to the undo stream kept by IwMeshOperation, and Undo reads that
 * snapshot back rather than replaying recorded vertex moves.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Mesh;

namespace Teltazo.CommandModes;

/// <summary>
/// A mesh operation that deletes topology
/// </summary>
[Serializable]
[PersistedContract("psiw.commandmodes.iwdeletetopologymo", 1)]
public class IwDeleteTopologyMO : IwMeshOperation
{
    [NonSerialized]
    protected IwTArray<int> m_facesToDelete;


    /// <summary>
    /// Create a new mesh operation for deleting topology 
    /// </summary>
    public IwDeleteTopologyMO(IwTArray<int> facesToDelete)
    {
        m_facesToDelete = new IwTArray<int>(facesToDelete);
    }


    protected override IwModelerErrorCodes ExecuteCommandInternal(IwMesh mesh)
    {
        if (m_facesToDelete != null)
        {
            // The snapshot is taken before UndoDisabled is set, because WriteMeshToUndoStream does
            // nothing while the flag is true; the caller's flag value comes back in the finally
            // block even if DeleteFaces throws.
            bool oldUndo = UndoDisabled;
            WriteMeshToUndoStream(mesh);
            UndoDisabled = true;
            try
            {
                mesh.DeleteFaces(
                    m_facesToDelete
                );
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
