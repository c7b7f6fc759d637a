/*
 * Runs UnSewFaces on a fixed list of faces; Undo reloads a full snapshot of the mesh taken just
 * before.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using System;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class IwUnsewSubsetMO : IwMeshOperation
    {
        [NonSerialized]
        protected IwTArray<int> m_facesToDetach;

        public IwUnsewSubsetMO(IwTArray<int> facesToDelete)
        {
            m_facesToDetach = new IwTArray<int>(facesToDelete);
        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwMesh mesh)
        {
            if (m_facesToDetach != null)
            {
                // The snapshot follows the caller's undo setting. The flag is forced true only
                // around UnSewFaces and restored in the finally block, even if the call throws.
                bool holdDisable = UndoDisabled;
                WriteMeshToUndoStream(mesh);
                UndoDisabled = true;
                try
                {
                    mesh.UnSewFaces(m_facesToDetach);
                }
                finally
                {
                    UndoDisabled = holdDisable;
                }
            }
            else { IwAssert.Fails(); }

            return IwModelerErrorCodes.Success;
        }

        /// <summary>
        /// Update does nothing, so the unsew is applied only once per execution, while Undo reloads
        /// the snapshot.
        /// </summary>
        public override IwModelerErrorCodes Update(IwMesh mesh)
        {
            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Undo(IwMesh mesh)
        {
            return UpdateMeshFromUndoStream(mesh);
        }
    }
}
