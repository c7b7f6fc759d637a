using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Mesh;

namespace Teltazo.CommandModes
{
    /// <summary>
    /// Class for operation of unhiding faces to make them visible in the display again
    /// </summary>
    [PersistedContract("psiw.commandmodes.iwunhidefacesmo", 1)]
    [Serializable]
    public class IwUnHideFacesMO : IwMeshOperation
    {
        #region Private Fields
        /// <summary>
        /// The set of faces to be unhidden
        /// </summary>
        [NonSerialized]
        protected IwTArray<int> m_facesToUnHide;
        /// <summary>
        /// The undo list of face index values
        /// </summary>
        [PersistedField(1)]
        private IwTArray<int> m_undoFaces;
        /// <summary>
        /// The undo visibility list of flags
        /// </summary>
        [PersistedField(2)]
        private IwTArray<ListNodeBitFlags> m_visibilityUndo;
        #endregion

        #region Constructor
        /// <summary>
        /// Default Contrstuctor for Serialization
        /// </summary>
        public IwUnHideFacesMO()
            : base()
        {
        }

        /// <summary>
        /// Construct a new operation with the specified list of faces that should be unhidden
        /// </summary>
        /// <param name="facesToHide">The list of faces to unhide</param>
        public IwUnHideFacesMO(IwTArray<int> facesToHide)
        {
            // The list is copied so later changes to the caller's array do not change which faces
            // get unhidden.
            m_facesToUnHide = new IwTArray<int>(facesToHide);
        }

        #endregion

        #region Public Functions
        /// <summary>
        /// Unhide the specified faces
        /// </summary>
        /// <param name="mesh">The mesh to execute the operation on</param>
        /// <returns>The success of the operation</returns>
        protected override IwModelerErrorCodes ExecuteCommandInternal(IwMesh mesh)
        {
            m_undoFaces = new IwTArray<int>();
            if (!this.UndoDisabled)
            {
                m_visibilityUndo = new IwTArray<ListNodeBitFlags>();
                m_visibilityUndo.SetSize(m_facesToUnHide.Size);
                m_undoFaces.SetSize(m_facesToUnHide.Size);
                for (int i = 0; i < m_facesToUnHide.Size; ++i)
                {
                    // Face numbers are 1-based; the full flag word is saved so Undo restores every
                    // flag the face had.
                    m_visibilityUndo[i] = mesh.FaceBitFlags[m_facesToUnHide[i] - 1];
                    // m_undoFaces runs parallel to m_visibilityUndo, and Undo reads them together
                    // by index.
                    m_undoFaces[i] = m_facesToUnHide[i];
                }
            }

            foreach (int face in m_facesToUnHide)
            {
                // Clearing Faces_Visibility makes the face shown again; hiding sets this same bit.
                mesh.FaceBitFlags[face - 1] = IwListNode.ClearFlagStatic(mesh.FaceBitFlags[face - 1], ListNodeBitFlags.NotVisibleBitFlag);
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
            for (int i = 0; i < m_visibilityUndo.Size; ++i)
            {
                // Undo restores each saved flag word at its saved 1-based face number.
                mesh.FaceBitFlags[m_undoFaces[i] - 1] = m_visibilityUndo[i];
            }

            mesh.BVHTree = null; // Force them to rebuild the BVH Tree
            return IwModelerErrorCodes.Success;
        }

        #endregion
    }

    /// <summary>
    /// Operation to unhide all of the faces of the mesh
    /// </summary>
    [PersistedContract("psiw.commandmodes.iwunhideallfacesmo", 1)]
    [Serializable]
    public class IwUnHideAllFacesMO : IwMeshOperation
    {
        #region Private Fields
        /// <summary>
        /// For operation undo the list of faces back to hidden
        /// </summary>
        [NonSerialized]
        private IwTArray<int> m_undoFaces;
        /// <summary>
        /// The undop visibility flags back to hidden
        /// </summary>
        [PersistedField(1)]
        private IwTArray<ListNodeBitFlags> m_visibilityUndo;
        #endregion
        #region Constructor
        /// <summary>
        /// Default Contrstuctor for Serialization
        /// </summary>
        public IwUnHideAllFacesMO()
            : base()
        {
            
        }
        #endregion

        #region Internal Functions
        /// <summary>
        /// Unhide all hidden faces of the mesh
        /// </summary>
        /// <param name="mesh">The mesh to execute the operation on</param>
        /// <returns>The success of the operation</returns>
        protected override IwModelerErrorCodes ExecuteCommandInternal(IwMesh mesh)
        {
            // The undo lists are rebuilt on every execute, so they hold only faces hidden at that
            // moment.
            m_undoFaces = new IwTArray<int>();
            m_visibilityUndo = new IwTArray<ListNodeBitFlags>();

            for (int i = 0; i < mesh.FaceBitFlags.Size; ++i)
            {
                // Only faces that have the hidden bit set are touched and recorded; faces already
                // visible stay out of the undo lists.
                if (IwListNode.TestFlagStatic(mesh.FaceBitFlags[i], ListNodeBitFlags.NotVisibleBitFlag))
                {
                    if (!this.UndoDisabled)
                    {
                        // The index is stored 1-based, the same as the other face operations, so
                        // Undo subtracts one.
                        m_undoFaces.Add(i + 1);
                        // The flag word is saved before the bit is cleared, so it still has
                        // Faces_Visibility set.
                        m_visibilityUndo.Add(mesh.FaceBitFlags[i]);
                    }

                    mesh.FaceBitFlags[i] = IwListNode.ClearFlagStatic(mesh.FaceBitFlags[i], ListNodeBitFlags.NotVisibleBitFlag);
                }
            }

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
            for (int i = 0; i < m_visibilityUndo.Size; ++i)
            {
                // The value 0 is not a valid 1-based face number and is skipped.
                if (m_undoFaces[i] >= 1 )
                {
                    mesh.FaceBitFlags[m_undoFaces[i] - 1] = m_visibilityUndo[i];
                }
            }

            return IwModelerErrorCodes.Success;
        }

        #endregion
    }
}
