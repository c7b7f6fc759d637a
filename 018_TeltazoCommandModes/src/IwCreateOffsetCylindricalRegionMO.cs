/*
 * Creates a cylindrical face group for an offset region from the selected faces. Execute takes the
 * stored cylinder or fits one to the faces using SnapAngle, then creates the group under
 * ResultingFaceGroupGuid on the first run. On later runs it finds the group by that Guid and only
 * rebuilds its geometry from the mesh faces. Undo clears the mapping and material ID of every face
 * in the group.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Mesh;

namespace Teltazo.CommandModes {
    [Serializable]
    [PersistedContract("psiw.commandmodes.iwcreateoffsetcylindricalregionmo", 1)]
    public class IwCreateOffsetCylindricalRegionMO : AbsCreateFaceGroupMO {
        #region Fields
        [PersistedField(1)] ImplicitCylinder ImplicitCyl = null;
        /// <summary>
        /// Persisted with the operation; ExecuteCommandInternal does not read it.
        /// </summary>
        [PersistedField(2)] double OffsetDistance;
        #endregion Fields

        #region Constructors & Destructors
        public IwCreateOffsetCylindricalRegionMO() { }

        public IwCreateOffsetCylindricalRegionMO(IwTArray<int> faces, ImplicitCylinder impCyl, double offsetDistance) {


            ImplicitCyl = impCyl;
            OffsetDistance = offsetDistance;
            Faces = new IwTArray<int>(faces);
        }
        #endregion Constructors & Destructors

        #region Methods

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwMesh mesh) {

            ImplicitCylinder imps = ImplicitCyl;
            // The fitted cylinder lives only in this local, so with no stored cylinder the fit is
            // repeated on every execution.
            if(imps == null) {

                imps = mesh.BestFitCylinderFromFaces(Faces, 1.7976931348623158e+307, 1.7976931348623158e+307, SnapAngle, null);


            }

            MeshFaceGroup mfg = mesh.FaceGroupContainer.FindFaceGroup(ResultingFaceGroupGuid);

            if(mfg == null) {
                mfg = new MeshFaceGroup(mesh.FaceGroupContainer, new IwTArray<int>(Faces), imps);
                mfg.Name = mfg.Name;
                mfg.UniqueGUID = ResultingFaceGroupGuid;
            }
            else {
                
                // An existing group keeps its current surface here, and imps is not applied to it.
                mfg.UpdateGeometryFromMeshFaces(mesh, SnapAngle);  
            }
            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Update(IwMesh mesh) {
            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Undo(IwMesh mesh) {
            MeshFaceGroup mfg = mesh.FaceGroupContainer.FindFaceGroup(ResultingFaceGroupGuid);
            if(mfg != null) {

                // Faces lose their group mapping and return to material 0, while the group object
                // is left undisposed.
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
