/*
 * Reverses the normals of every face of a mesh. Undo runs the same flip again, which restores the
 * original orientation, so no undo state is stored.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;

namespace Teltazo.SubCommands
{
    [Serializable()]
    public class IwFlipNormalsMO : IwMeshOperation
    { 
        public IwFlipNormalsMO()
        {
        }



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
    }
}
