/*
 * Flips the normals of a given list of mesh faces and undoes this by flipping the same faces a
 * second time.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;

namespace Teltazo.SubCommands
{
    [Serializable()]
    public class IwFlipSpecifiedNormalsMO : IwMeshOperation
    {
        [NonSerialized()]
        protected IwTArray<Int32> m_facesToFlip;
        IwTArray<Int32> m_undoNormals;
        public IwFlipSpecifiedNormalsMO(IwTArray<Int32> facesToFlip)
        {
            m_facesToFlip = new IwTArray<Int32>(facesToFlip);
        }



        protected override IwModelerErrorCodes ExecuteCommandInternal(IwMesh mesh)
        {
            mesh.SimpleFlipSpecifiedFaceNormals(m_facesToFlip);
            // Undo keeps a reference to the same face list rather than the earlier normals,
            // because flipping those faces again restores them.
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
    }

}
