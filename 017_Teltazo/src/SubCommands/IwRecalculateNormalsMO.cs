/*
 * Recomputes the mesh normals and keeps the normals that were in place before, so that Undo can
 * assign them back.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;

namespace Teltazo.SubCommands
{
    [Serializable()]
    public class IwRecalculateNormalsMO : IwMeshOperation
    {
        IwTArray<IwVector3d> m_undoNormals;
                               
        public IwRecalculateNormalsMO()
        {
        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwMesh mesh)
        {
            // This is captured before ComputeNormals runs. Undo hands this same value back through
            // AssignNormals.
            m_undoNormals = mesh.NormalVectors;
            mesh.ComputeNormals(20.0);
            return IwModelerErrorCodes.Success;
        }
        public override IwModelerErrorCodes Update(IwMesh mesh)
        {
            return IwModelerErrorCodes.Success;
        }
        public override IwModelerErrorCodes Undo(IwMesh mesh)
        {
            mesh.AssignNormals(m_undoNormals);
            return IwModelerErrorCodes.Success;
        }
    }


}
