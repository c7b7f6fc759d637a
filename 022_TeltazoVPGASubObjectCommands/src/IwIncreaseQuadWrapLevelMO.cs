/*
 * Adds one to the smoothing-group value of each listed face and can undo this.
 * ExecuteCommandInternal takes a snapshot of all values unless undo is disabled, then increments,
 * then drops the mesh's BVH tree. Undo replaces the mesh's values with the snapshot.
 */
using System;
using Teltazo.SolidsSharp.Mesh;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Performance;

namespace Teltazo.SubCommands
{
    [Serializable]
    public partial class IwIncreaseQuadWrapLevelMO : IwMeshOperation
    {
        #region Constructors

        public IwIncreaseQuadWrapLevelMO(IwTArray<int> facesToSet)
        {
            m_facesToSet = new IwTArray<int>(facesToSet);
        }

        #endregion

        #region Public/Protected methods

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwMesh mesh)
        {
            // With undo disabled, no snapshot is taken and m_smoothingGroupsUndo keeps whatever it
            // held before.
            if (!UndoDisabled)
            {
                m_smoothingGroupsUndo = new IwTArray<int>(mesh.FaceSmoothingGroups);
            }

            IwTArray<int> currentUVLevels = mesh.FaceSmoothingGroups;
            if (currentUVLevels.Size != mesh.NumberOfFaces)
            {
                currentUVLevels.SetSizeExact(mesh.NumberOfFaces);
            }

            // Each entry adds one, so a face listed twice is raised by two: for indices {3, 3},
            // face 3 goes from 0 to 2.
            foreach (int t in m_facesToSet)
            {
                currentUVLevels[t]++;
            }

            mesh.BVHTree = null; //mark invalid

            return IwModelerErrorCodes.Success;
        }



        public override IwModelerErrorCodes Update(IwMesh mesh)
        {
            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Undo(IwMesh mesh)
        {
            IwTArray<int> currentUVLevels = mesh.FaceSmoothingGroups;

            // The snapshot is appended, not consumed, so repeated Undo calls restore the same
            // values.
            currentUVLevels.ReSet();
            currentUVLevels.Append(m_smoothingGroupsUndo);

            return IwModelerErrorCodes.Success;
        }
        #endregion

    }
}
