/*
 * Sets the smoothing-group value of every face to zero and can undo this. ExecuteCommandInternal
 * copies the current smoothing-group values into m_smoothingGroupUndo before writing zeros. Undo
 * replaces the mesh's values with that copy and then empties it. Update does nothing.
 */
using System;
using Teltazo.SolidsSharp.Mesh;
using System.Linq;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SubCommands
{
    [Serializable]
    public partial class IwClearQuadWrapLevelMO : IwMeshOperation
    {
        #region Constructors

        public IwClearQuadWrapLevelMO()
        {
        }

        #endregion

        #region Public/Protected methods

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwMesh mesh)
        {
            m_smoothingGroupUndo = new IwTArray<int>();
            m_smoothingGroupUndo.Append(mesh.FaceSmoothingGroups); //always save the UVLevels for undo

            IwTArray<int> currentUVs = mesh.FaceSmoothingGroups;
            if (currentUVs.Size != mesh.NumberOfFaces)
            {
                // Resizing first keeps the loop below in range: every index from 0 to
                // NumberOfFaces - 1 can then be written.
                currentUVs.SetSizeExact(mesh.NumberOfFaces);
            }

            for (int faceNum = 0; faceNum < mesh.NumberOfFaces; faceNum++)
            {
                currentUVs[faceNum] = 0;
            }

            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Update(IwMesh mesh)
        {
            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Undo(IwMesh mesh)
        {
            IwTArray<int> currentUVs = mesh.FaceSmoothingGroups;
            currentUVs.ReSet();
            currentUVs.Append(m_smoothingGroupUndo);
            // The saved copy is emptied after it is restored. A second Undo without a new Execute
            // therefore leaves the mesh's smoothing-group list empty.
            m_smoothingGroupUndo.ReSet();

            return IwModelerErrorCodes.Success;
        }
        #endregion

    }
}
