/*
 * Recomputes the mesh's normals and can undo this. ExecuteCommandInternal reads NormalVectors into
 * m_undoNormals before calling ComputeNormals. Undo passes those saved vectors to AssignNormals.
 * Update does nothing.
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
    public partial class IwRecalculateNormalsMO : IwMeshOperation
    {
        #region Constructors

        public IwRecalculateNormalsMO()
        {
        }

        #endregion

        #region Public/Protected methods

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwMesh mesh)
        {
            // The old normals are read before ComputeNormals runs, so the saved set is the
            // pre-operation state.
            m_undoNormals = mesh.NormalVectors;
            mesh.ComputeNormals(20d);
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

        #endregion

    }
}
