/*
 * Turns a set of mesh faces into a cylindrical face group. Execute uses the stored cylinder or,
 * when none was given, fits one to the faces. It then creates the group under
 * ResultingFaceGroupGuid on the first run, and on later runs finds that group by the Guid and
 * refreshes its geometry. Undo walks the group's faces, clearing each face's group mapping and
 * resetting its material ID to 0.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.CommandModes {
    [Serializable]
    [PersistedContract("psiw.commandmodes.iwcreatecylindricalregionmo", 1)]
    public class IwCreateCylindricalRegionMO : AbsCreateFaceGroupMO {
        #region Fields
        [PersistedField(1)] ImplicitCylinder ImplicitCyl = null;
        #endregion Fields
        #region Constructors & Destructors
        public IwCreateCylindricalRegionMO() { }

        public IwCreateCylindricalRegionMO(IwTArray<int> faces, ImplicitCylinder impCyl, double snapAngle) {

            ImplicitCyl = impCyl;
            SnapAngle = snapAngle;
            Faces = new IwTArray<int>(faces);
        }
        #endregion Constructors & Destructors

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwMesh mesh) {

            ImplicitCylinder imps = ImplicitCyl;
            // The fit is kept only in a local, so with no stored cylinder it is recomputed on each
            // execution.
            if(imps == null) {

                imps = mesh.BestFitCylinderFromFaces(Faces, 1.7976931348623158e+307, 1.7976931348623158e+307, SnapAngle, null);
            }

            MeshFaceGroup mfg = mesh.FaceGroupContainer.FindFaceGroup(ResultingFaceGroupGuid);
            if(mfg == null) {
                mfg = new MeshFaceGroup(mesh.FaceGroupContainer, new IwTArray<int>(Faces), imps);
                mfg.Name = Global.OpenContext.GetUniqueName(mfg.Name);
                mfg.UniqueGUID = ResultingFaceGroupGuid;
            }
            else {
                // On re-execution imps goes unused; the existing group keeps its surface and only
                // its geometry is rebuilt from the mesh faces with SnapAngle.
                mfg.UpdateGeometryFromMeshFaces(mesh, SnapAngle);
            }
            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Update(IwMesh mesh) {
            return IwModelerErrorCodes.Success;
        }

        // no updates for deadifications


        public override IwModelerErrorCodes Undo(IwMesh mesh) {
            MeshFaceGroup mfg = mesh.FaceGroupContainer.FindFaceGroup(ResultingFaceGroupGuid);
            if(mfg != null) {

                // The group object itself is not disposed here; only the per-face mapping and
                // material are reset.
                foreach(int f in mfg.FacesInGroup) {
                    mesh.FaceGroupContainer.FaceToFaceGroupMap[f] = null;
                    mesh.FaceMaterialIDs[f] = 0;
                }
            }
            return IwModelerErrorCodes.Success;
        }
    }
}
