/*
 * Clears the not-visible flag on a given list of mesh faces, addressed by one-based index. Unless
 * undo is disabled, it records each face's previous flags for Undo. Both execution and Undo drop
 * the mesh's BVH tree after changing visibility.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Performance;

namespace Teltazo.SubCommands
{
    [Serializable()]
    public class IwUnHideFacesMO : IwMeshOperation
    {
        [NonSerialized()]
        protected IwTArray<Int32> m_facesToUnHide;
        IwTArray<Int32> m_undoFaces;
        IwTArray<ListNodeBitFlags> m_visibilityUndo;
        /// <summary>
        /// Each entry is a one-based face index, so 1 addresses FaceBitFlags[0].
        /// </summary>
        public IwUnHideFacesMO(IwTArray<Int32> facesToHide)
        {
            m_facesToUnHide = new IwTArray<Int32>(facesToHide);
        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwMesh mesh)
        {
            m_undoFaces = new IwTArray<int>();
            if (!UndoDisabled)
            {
                m_visibilityUndo = new IwTArray<ListNodeBitFlags>();
                m_visibilityUndo.SetSize(m_facesToUnHide.Size);
                m_undoFaces.SetSize(m_facesToUnHide.Size);
                for (int i = 0; i < m_facesToUnHide.Size; i++)
                {
                    // The whole flag value is saved, not only the visibility bit, so Undo puts
                    // back the exact prior state of each face.
                    m_visibilityUndo[i] = mesh.FaceBitFlags[m_facesToUnHide[i] - 1];
                    m_undoFaces[i] = m_facesToUnHide[i];
                }

            }

            foreach (int i in m_facesToUnHide)
            {

                mesh.FaceBitFlags[i - 1] = IwAObject.ClearFlagStatic(mesh.FaceBitFlags[i - 1], ListNodeBitFlags.NotVisibleBitFlag);

            }

            // Set to null so the mesh does not keep a tree built under the old visibility.
            mesh.BVHTree = null;
            return IwModelerErrorCodes.Success;
        }
        public override IwModelerErrorCodes Update(IwMesh mesh)
        {
            return IwModelerErrorCodes.Success;
        }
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
