using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Mesh;

namespace Teltazo.CommandModes
{
    /// <summary>
    /// Flip all of the normals of all of the faces in the mesh
    /// </summary>
    [PersistedContract("psiw.commandmodes.iwflipnormalsmo", 1)]
    [Serializable]
    public class IwFlipNormalsMO : IwMeshOperation
    {
        /// <summary>
        /// Default Contrstuctor for Serialization
        /// </summary>
        public IwFlipNormalsMO() : base()
        {
            
        }

        /// <summary>
        /// Flips all of the mesh normals
        /// </summary>
        /// <param name="mesh"></param>
        /// <returns></returns>
        protected override IwModelerErrorCodes ExecuteCommandInternal(IwMesh mesh)
        {
            // Flipping every face twice gives back the original orientation, so Undo calls this
            // same method again.
            mesh.SimpleFlipFaceNormals();
            return IwModelerErrorCodes.Success;
        }

        /// <summary>
        /// Function does not do anything but is required for the operation
        /// </summary>
        /// <param name="mesh"></param>
        /// <returns>OK</returns>
        public override IwModelerErrorCodes Update(IwMesh mesh)
        {
            return IwModelerErrorCodes.Success;
        }

        /// <summary>
        /// Flips the mesh normals back again.
        /// </summary>
        /// <param name="mesh"></param>
        /// <returns>OK</returns>
        public override IwModelerErrorCodes Undo(IwMesh mesh)
        {
            // Flipping again reverses Execute; no saved state is needed.
            mesh.SimpleFlipFaceNormals();
            return IwModelerErrorCodes.Success;
        }
    }

    /// <summary>
    /// Flip specific normals defined by a list of index values
    /// </summary>
    [PersistedContract("psiw.commandmodes.iwflipspecifiednormalsmo", 1)]
    [Serializable]
    public class IwFlipSpecifiedNormalsMO : IwMeshOperation
    {
        #region Protected Fields
        /// <summary>
        /// The normal indices to flip
        /// </summary>
        [NonSerialized]
        protected IwTArray<int> m_facesToFlip;
        #endregion
        #region Private Fields
        /// <summary>
        /// For undo the list of normals to flip back.
        /// </summary>
        [PersistedField(1)]
        private IwTArray<int> m_undoNormals;
        #endregion

        #region Constructors
        /// <summary>
        /// Default Contrstuctor for Serialization
        /// </summary>
        public IwFlipSpecifiedNormalsMO()
            : base()
        {
        }

        /// <summary>
        /// Construct a new operation with the specified list of faces that should be flipped
        /// </summary>
        /// <param name="facesToFlip">The list of normal indices to flip</param>
        public IwFlipSpecifiedNormalsMO(IwTArray<int> facesToFlip)
        {
            this.m_facesToFlip = new IwTArray<int>(facesToFlip);
        }
        #endregion

        #region Public Functions
        /// <summary>
        /// Flip the normals wit the specified list of normals
        /// </summary>
        /// <param name="mesh">The mesh to execute the operation on</param>
        /// <returns>The success of the operation</returns>
        protected override IwModelerErrorCodes ExecuteCommandInternal(IwMesh mesh)
        {
            // The same index list is kept for Undo; flipping those faces a second time restores
            // them.
            mesh.SimpleFlipSpecifiedFaceNormals(this.m_facesToFlip);
            // This stores a reference, not a copy, so Undo flips exactly the faces that Execute
            // flipped.
            this.m_undoNormals = this.m_facesToFlip;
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
        /// Undo the operation and flip the specified normals back again
        /// </summary>
        /// <param name="mesh">The mesh to undo the operation on</param>
        /// <returns>The success of the operation</returns>
        public override IwModelerErrorCodes Undo(IwMesh mesh)
        {
            mesh.SimpleFlipSpecifiedFaceNormals(this.m_undoNormals);
            return IwModelerErrorCodes.Success;
        }
        #endregion
    }

    /// <summary>
    /// An operation that recalculates all normals
    /// </summary>
    [PersistedContract("psiw.commandmodes.iwrecalculatenormalsmo", 1)]
    [Serializable]
    public class IwRecalculateNormalsMO : IwMeshOperation
    {
        #region Private Fields
        /// <summary>
        /// The undo normals
        /// </summary>
        [PersistedField(1)]
        private IwTArray<IwVector3d> m_undoNormals;
        #endregion

        #region Constructor
        /// <summary>
        /// Default Contrstuctor for Serialization
        /// </summary>
        public IwRecalculateNormalsMO()
            : base()
        {

        }

        #endregion

        #region Public Functions
        /// <summary>
        /// Recalculate all of the normals of the mesh
        /// </summary>
        /// <param name="mesh">The mesh to execute the operation on</param>
        /// <returns>The success of the operation</returns>
        protected override IwModelerErrorCodes ExecuteCommandInternal(IwMesh mesh)
        {
            // This stores the mesh's current normals array by reference before ComputeNormals
            // runs.
            m_undoNormals   = mesh.NormalVectors;
            // The normals are rebuilt from the mesh geometry with the argument 20; the stored
            // array is restored on Undo.
            mesh.ComputeNormals(20);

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
        /// Undo the operation and restore the normals from before the operation
        /// </summary>
        /// <param name="mesh">The mesh to undo the operation on</param>
        /// <returns>The success of the operation</returns>
        public override IwModelerErrorCodes Undo(IwMesh mesh)
        {
            // The normals saved before the recompute are assigned back.
            mesh.AssignNormals(m_undoNormals);
            return IwModelerErrorCodes.Success;
        }
        #endregion
    }
}
