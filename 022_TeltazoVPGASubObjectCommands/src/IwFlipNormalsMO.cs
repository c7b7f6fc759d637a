/*
 * Reverses face normals through the mesh's SimpleFlipFaceNormals call and stores no state. Undo
 * repeats the same call, so the mesh only returns to its earlier state if flipping twice restores
 * it. Update does nothing.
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
    public partial class IwFlipNormalsMO : IwMeshOperation
    {
        #region Constructors

        public IwFlipNormalsMO()
        {
        }

        #endregion

        #region Public/Protected methods

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwMesh mesh)
        {
            mesh.SimpleFlipFaceNormals();

            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Update(IwMesh mesh)
        {
            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Undo(IwMesh mesh)
        {
            mesh.SimpleFlipFaceNormals();

            return IwModelerErrorCodes.Success;
        }
        #endregion

    }
}
