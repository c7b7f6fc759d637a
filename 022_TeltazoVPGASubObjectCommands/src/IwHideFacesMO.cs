/*
 * Hides mesh faces by setting their user-visibility flag, and keeps each face's previous flags so
 * Undo can write them back exactly. Face IDs are one-based, so ID n lives at FaceBitFlags[n - 1].
 * Update does nothing; hiding happens only in ExecuteCommandInternal.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Triangle;
using System;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class IwHideFacesMO : IwMeshOperation
    {
        [NonSerialized]
        protected IwTArray<int> m_facesToHide;
        private IwTArray<int> m_undoFaces;
        private IwTArray<ListNodeBitFlags> m_visibilityUndo;

        public IwHideFacesMO(IwTArray<int> facesToHide)
        {
            m_facesToHide = new IwTArray<int>(facesToHide);
        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwMesh mesh)
        {
            m_undoFaces = new IwTArray<int>();

            // Old flags are recorded only while undo is enabled, and IDs past the end of
            // FaceBitFlags get no recorded entry.
            if (!UndoDisabled)
            {
                m_visibilityUndo = new IwTArray<ListNodeBitFlags>();
                m_visibilityUndo.SetSize(m_facesToHide.Size);
                m_undoFaces.SetSize(m_facesToHide.Size);

                for (int i = 0; i < m_facesToHide.Size; i++)
                {
                    if (i < m_facesToHide.Size && m_facesToHide[i] - 1 < mesh.FaceBitFlags.Size)
                    {
                        m_visibilityUndo[i] = mesh.FaceBitFlags[m_facesToHide[i] - 1];
                        m_undoFaces[i] = m_facesToHide[i];
                    }
                }
            }


            foreach (int faceid in m_facesToHide)
            {
                mesh.FaceBitFlags[faceid - 1] = IwListNode.SetFlagStatic(mesh.FaceBitFlags[faceid - 1], ListNodeBitFlags.UserVisibility);
            }
            // The BVH tree is cleared after the flags change, so no tree built from the previous
            // visibility is kept.
            mesh.BVHTree = null;
            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Update(IwMesh mesh)
        {
            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Undo(IwMesh mesh)
        {
            // Walks the saved entries in step with m_undoFaces and restores whole flag values, not
            // just the visibility bit.
            for (int i = 0; i < m_visibilityUndo.Size; i++)
            {
                mesh.FaceBitFlags[m_undoFaces[i] - 1] = m_visibilityUndo[i];
            }
            mesh.BVHTree = null;
            return IwModelerErrorCodes.Success;
        }
    }
}
