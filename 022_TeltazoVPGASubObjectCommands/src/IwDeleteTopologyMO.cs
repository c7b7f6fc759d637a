/*
 * Deletes a fixed list of faces from a mesh; Undo reloads a full snapshot of the mesh taken just
 * before the deletion.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using System;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class IwDeleteTopologyMO : IwMeshOperation
    {
        [NonSerialized]
        protected IwTArray<int> m_facesToDelete;

        public IwDeleteTopologyMO(IwTArray<int> facesToDelete)
        {
            m_facesToDelete = new IwTArray<int>(facesToDelete);
        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwMesh mesh)
        {
            if (m_facesToDelete != null)
            {
                // The snapshot is written under the caller's undo setting. The flag is then held
                // true during the deletion and put back in the finally block, even if DeleteFaces
                // throws.
                bool holdDisable = UndoDisabled;
                WriteMeshToUndoStream(mesh);
                UndoDisabled = true;
                try
                {
                    mesh.DeleteFaces(m_facesToDelete);
                }
                finally
                {
                    UndoDisabled = holdDisable;
                }
            }
            else { IwAssert.Fails(); }

            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Update(IwMesh mesh)
        {
            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Undo(IwMesh mesh)
        {
            // Undo reloads the saved snapshot; if no snapshot is stored, the reload reports an
            // error instead.
            return UpdateMeshFromUndoStream(mesh);
        }
    }
}
