/*
 * Shows hidden mesh faces by clearing their user-visibility flag, and saves each face's previous
 * flags so Undo can restore them exactly; Update does nothing.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using System;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class IwUnHideFacesMO : IwMeshOperation
    {
        [NonSerialized]
        protected IwTArray<int> m_facesToUnHide;
        private IwTArray<int> m_undoFaces;
        private IwTArray<ListNodeBitFlags> m_visibilityUndo;

        public IwUnHideFacesMO(IwTArray<int> facesToHide)
        {
            m_facesToUnHide = new IwTArray<int>(facesToHide);

        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwMesh mesh)
        {
            m_undoFaces = new IwTArray<int>();
            // Unlike hiding, every listed ID is read without a range check, so each one-based ID
            // must lie in 1 to FaceBitFlags.Size.
            if (!UndoDisabled)
            {
                m_visibilityUndo = new IwTArray<ListNodeBitFlags>();
                m_visibilityUndo.SetSize(m_facesToUnHide.Size);
                m_undoFaces.SetSize(m_facesToUnHide.Size);

                for (int i = 0; i < m_facesToUnHide.Size; i++)
                {
                    m_visibilityUndo[i] = mesh.FaceBitFlags[m_facesToUnHide[i] - 1];
                        m_undoFaces[i] = m_facesToUnHide[i];
                }
            }


            foreach (int faceid in m_facesToUnHide)
            {
                // Only the visibility bit is cleared; the other bits in the face's flags stay as
                // they were.
                mesh.FaceBitFlags[faceid - 1] = IwListNode.ClearFlagStatic(mesh.FaceBitFlags[faceid - 1], ListNodeBitFlags.UserVisibility);
            }
            mesh.BVHTree = null;
            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Update(IwMesh mesh)
        {
            return IwModelerErrorCodes.Success;
        }

        /// <summary>
        /// Restores whole saved flag values in list order. The saved lists exist only if
        /// ExecuteCommandInternal ran with undo enabled.
        /// </summary>
        public override IwModelerErrorCodes Undo(IwMesh mesh)
        {
            for (int i = 0; i < m_visibilityUndo.Size; i++)
            {
                mesh.FaceBitFlags[m_undoFaces[i] - 1] = m_visibilityUndo[i];
            }
            mesh.BVHTree = null;
            return IwModelerErrorCodes.Success;
        }
    }
}
