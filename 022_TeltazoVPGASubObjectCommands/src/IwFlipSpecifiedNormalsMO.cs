/*
 * Reverses the normals of a chosen set of faces and can undo this. The constructor stores the face
 * indices. ExecuteCommandInternal flips those faces, and Undo flips the same faces a second time.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Errors;
using Teltazo.SolidsSharp.Mesh;
using VPGACallbacks;
using VPGACommon;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public partial class IwFlipSpecifiedNormalsMO : IwMeshOperation
    {
        #region Constructors

        public IwFlipSpecifiedNormalsMO(IwTArray<int> facesToFlip)
        {
            // The operation builds its own array from the caller's list rather than keeping the
            // caller's reference.
            m_facesToFlip = new IwTArray<int>(facesToFlip);
        }

        #endregion

        #region Public/Protected methods

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwMesh mesh)
        {
            mesh.SimpleFlipSpecifiedFaceNormals(m_facesToFlip);
            //save flips for undo cmd
            m_undoNormals = m_facesToFlip;
            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Update(IwMesh mesh)
        {
            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Undo(IwMesh mesh)
        {
            mesh.SimpleFlipSpecifiedFaceNormals(m_undoNormals);

            return IwModelerErrorCodes.Success;
        }

        #endregion

    }
}
