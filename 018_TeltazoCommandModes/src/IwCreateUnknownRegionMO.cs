/*
 * Groups the selected faces into a face group that has no fitted surface. Execute creates that
 * group once under ResultingFaceGroupGuid with a unique name, and a re-execution that finds it
 * changes nothing. Undo clears each grouped face's group mapping and resets its material ID to 0.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.CommandModes {
    [Serializable]
    [PersistedContract("psiw.commandmodes.iwcreateunknownregionmo", 1)]
    public class IwCreateUnknownRegionMO : AbsCreateFaceGroupMO {
        #region Constructors & Destructors
        public IwCreateUnknownRegionMO() { }

        /// <summary>
        /// Only the faces are taken; SnapAngle and SurfaceIsFixed keep their defaults and are not
        /// read by this operation.
        /// </summary>
        public IwCreateUnknownRegionMO(IwTArray<int> faces) {
            
            Faces = new IwTArray<int>(faces);
        }
        #endregion Constructors & Destructors

        #region Methods

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwMesh mesh) {

            MeshFaceGroup mfg = mesh.FaceGroupContainer.FindFaceGroup(ResultingFaceGroupGuid);
            if(mfg == null) {
                // The surface is passed as null, so no fitting step runs.
                mfg = new MeshFaceGroup(mesh.FaceGroupContainer, new IwTArray<int>(Faces), null);
                mfg.Name = Global.OpenContext.GetUniqueName(mfg.Name);
                mfg.UniqueGUID = ResultingFaceGroupGuid;
            }

            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Update(IwMesh mesh) {
            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Undo(IwMesh mesh) {
            MeshFaceGroup mfg = mesh.FaceGroupContainer.FindFaceGroup(ResultingFaceGroupGuid);
            if(mfg != null) {
                
                // The group object stays, with only its faces' mapping and material reset.
                foreach(int f in mfg.FacesInGroup) {
                    mesh.FaceGroupContainer.FaceToFaceGroupMap[f] = null;
                    mesh.FaceMaterialIDs[f] = 0;
                }
                
            }
            return IwModelerErrorCodes.Success;
        }
        #endregion Methods
    }
}
