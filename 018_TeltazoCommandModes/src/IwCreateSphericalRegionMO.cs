/*
 * Creates a spherical face group from the selected faces. Execute takes the stored sphere or fits
 * one to the faces, and stops with UnknownError if no sphere results. Otherwise it creates the
 * group under ResultingFaceGroupGuid on the first run, or finds it by that Guid and refreshes its
 * geometry from the mesh faces with SnapAngle. Undo clears each face's group mapping and resets
 * its material ID to 0.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.CommandModes {
    [Serializable]
    [PersistedContract("psiw.commandmodes.iwcreatesphericalregionmo", 1)]
    public class IwCreateSphericalRegionMO : AbsCreateFaceGroupMO {
        #region Fields
        [PersistedField(1)] ImplicitSphere ImplicitSph = null;
        #endregion Fields

        #region Constructors & Destructors
        public IwCreateSphericalRegionMO() { }

        /// <summary>
        /// snapAngle is used only when refreshing an existing group; the sphere fit does not take
        /// it.
        /// </summary>
        public IwCreateSphericalRegionMO(IwTArray<int> faces, ImplicitSphere impSph, double snapAngle) {

            ImplicitSph = impSph;
            SnapAngle = snapAngle;
            Faces = new IwTArray<int>(faces);
        }
        #endregion Constructors & Destructors

        #region Methods

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwMesh mesh) {

            ImplicitSphere imps = ImplicitSph;
            // The fitted sphere is held only locally, so with no stored sphere it is refitted on
            // each execution.
            if(imps == null) {

                imps = mesh.BestFitSphereFromFaces(Faces, 1.7976931348623158e+307, null);
            }

            // A failed fit returns before any group is created or changed.
            if(imps == null)
                return IwModelerErrorCodes.UnknownError;

            MeshFaceGroup mfg = mesh.FaceGroupContainer.FindFaceGroup(ResultingFaceGroupGuid);
            if(mfg == null) {
                mfg = new MeshFaceGroup(mesh.FaceGroupContainer, new IwTArray<int>(Faces), imps);
                mfg.Name = Global.OpenContext.GetUniqueName(mfg.Name);
                mfg.UniqueGUID = ResultingFaceGroupGuid;
            }
            else {
                // An existing group keeps its surface, so a new fit is not applied to it.
                mfg.UpdateGeometryFromMeshFaces(mesh, SnapAngle);  // get rid of any holes that may be there
            }
            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Update(IwMesh mesh) {
            return IwModelerErrorCodes.Success;
        }

        // no updates for deadifications


        public override IwModelerErrorCodes Undo(IwMesh mesh) {
			MeshFaceGroup mfg = mesh.FaceGroupContainer.FindFaceGroup(ResultingFaceGroupGuid);
			if (mfg != null) {

				// The group itself is not disposed, only detached from its faces.
				foreach (int f in mfg.FacesInGroup) {
					mesh.FaceGroupContainer.FaceToFaceGroupMap[f] = null;
					mesh.FaceMaterialIDs[f] = 0;
				}
			}
			return IwModelerErrorCodes.Success;
		}
        #endregion Methods
    }
}
