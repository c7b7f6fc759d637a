using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Mesh;

namespace Teltazo.CommandModes
{
    /// <summary>
    /// Class for operation of hiding faces to visualy remove them from the display
    /// </summary>
    [PersistedContract("psiw.commandmodes.iwhidefacesmo", 1)]
    [Serializable]
    public class IwHideFacesMO : IwMeshOperation 
    {
        #region Protected Fields
        /// <summary>
        /// The set of faces to be hidden
        /// </summary>
        [NonSerialized]
        protected IwTArray<int> m_facesToHide;
        #endregion

        #region Private Fields
        /// <summary>
        /// The set of faces to be hidden
        /// </summary>
        [PersistedField(1)]
        private IwTArray<int> m_undoFaces;
        /// <summary>
        /// he visibility list of flags
        /// </summary>
        [PersistedField(2)]
        private IwTArray<ListNodeBitFlags> m_visibilityUndo;
        #endregion
        #region Constructor(s)
        /// <summary>
        /// Default Contrstuctor for Serialization
        /// </summary>
        public IwHideFacesMO() : base()
        {
            
        }

        /// <summary>
        /// Construct a new operation with the specified list of faces that should be hidden
        /// </summary>
        /// <param name="facesToHide">The list of faces to hide</param>
        public IwHideFacesMO(IwTArray<int> facesToHide)
        {
            // The list is copied so that later changes to the caller's array do not change which
            // faces get hidden.
            m_facesToHide = new IwTArray<int>(facesToHide);
        }

        #endregion

        #region Internal Functions
        /// <summary>
        /// Hide the faced specified faces
        /// </summary>
        /// <param name="mesh">The mesh to execute the operation on</param>
        /// <returns>The success of the operation</returns>
        protected override IwModelerErrorCodes ExecuteCommandInternal(IwMesh mesh)
        {
            // m_undoFaces is allocated even when undo is disabled; m_visibilityUndo stays unset in
            // that case.
            m_undoFaces = new IwTArray<int>();
            if (!this.UndoDisabled)
            {
                m_visibilityUndo = new IwTArray<ListNodeBitFlags>();
                m_visibilityUndo.SetSize(m_facesToHide.Size);
                // Both undo arrays share the selection's size, so index i in one matches index i
                // in the other.
                m_undoFaces.SetSize(m_facesToHide.Size);
                for (int i = 0; i < m_facesToHide.Size; ++i)
                {
                    if (i < m_facesToHide.Size)
                    {
                        // Face numbers are 1-based, so face n is stored at FaceBitFlags[n - 1].
                        if (m_facesToHide[i] - 1 < mesh.FaceBitFlags.Size)
                        {
                            // The whole flag word is saved, not just the visibility bit, so Undo
                            // restores every flag the face had.
                            m_visibilityUndo[i] = mesh.FaceBitFlags[m_facesToHide[i] - 1];
                            m_undoFaces[i] = m_facesToHide[i];
                        }
                        
                    }
                }
            }

            foreach (int face in m_facesToHide)
            {
                // Setting Faces_Visibility marks the face hidden; the unhide operations clear the
                // same bit.
                mesh.FaceBitFlags[face - 1] = IwListNode.SetFlagStatic(mesh.FaceBitFlags[face - 1], ListNodeBitFlags.NotVisibleBitFlag);
            }

            // The BVH is cleared so the next query rebuilds it from the new visibility.
            mesh.BVHTree = null; // Force them to rebuild the BVH Tree

            return IwModelerErrorCodes.Success;
        }

        /// <summary>
        /// Function Does not do anything and is used for the operation
        /// </summary>
        /// <param name="mesh"></param>
        /// <returns>OK</returns>
        public override IwModelerErrorCodes Update(IwMesh mesh)
        {
            return IwModelerErrorCodes.Success;
        }

        /// <summary>
        /// Undo the operation and set the visibility status to what is was before the operation
        /// </summary>
        /// <param name="mesh">The mesh to undo the operation on</param>
        /// <returns>The success of the operation</returns>
        public override IwModelerErrorCodes Undo(IwMesh mesh)
        {
            // Undo writes back the saved flag words at the saved 1-based face numbers.
            for (int i = 0; i < m_visibilityUndo.Size; ++i)
            {
                mesh.FaceBitFlags[m_undoFaces[i] - 1] = m_visibilityUndo[i];
            }
            mesh.BVHTree = null; // Force them to rebuild the BVH Tree
            return IwModelerErrorCodes.Success;
        }

        #endregion
    }
}
