/*
 * Creates a planar face group from the selected faces. On the first execution the stored plane is
 * used, or one is fitted to the faces with SnapAngle. Its explicit surface is built, and the group
 * is created under ResultingFaceGroupGuid with a unique name and material 1. Later executions find
 * the group by that Guid and rebuild its geometry unless SurfaceIsFixed is set. Undo resets the
 * faces' material ID to 0 and disposes the group.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.CommandModes {
    [Serializable]
    [PersistedContract("psiw.commandmodes.iwcreateplanarregionmo", 1)]
    public class IwCreatePlanarRegionMO : AbsCreateFaceGroupMO {
        #region Fields
        [PersistedField(1)] private ImplicitPlane ImplPlane = null;
        #endregion Fields

        #region Constructors & Destructors
        public IwCreatePlanarRegionMO() { }

        /// <summary>
        /// SnapAngle is used both for fitting the plane and for later geometry refreshes.
        /// </summary>
        public IwCreatePlanarRegionMO(IwTArray<int> faces, ImplicitPlane implPlane, double snapAngle) {

            ImplPlane = implPlane;
            SnapAngle = snapAngle;
            Faces = new IwTArray<int>(faces);
        }
        #endregion Constructors & Destructors

        #region Methods

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwMesh mesh) {

            MeshFaceGroup mfg = mesh.FaceGroupContainer.FindFaceGroup(ResultingFaceGroupGuid);
            // Plane fitting and material assignment happen only when no group exists under
            // ResultingFaceGroupGuid.
            if(mfg == null) {
                ImplicitPlane ip = ImplPlane;
                if(ip == null)
                    ip = mesh.BestFitPlaneWithDomainForFaces(Faces, SnapAngle, null);

                if(ip != null)
                    ip.CreateExplicitSurface();
                mfg = new MeshFaceGroup(mesh.FaceGroupContainer, new IwTArray<int>(Faces), ip);
                mfg.Name = Global.OpenContext.GetUniqueName(mfg.Name);
                mfg.UniqueGUID = ResultingFaceGroupGuid;
                // Material 1 tags the group's faces; Undo restores 0.
                mfg.SetMaterialID(mesh, 1);
            }
            else if(!SurfaceIsFixed) {
                // SurfaceIsFixed keeps an existing group's geometry as it is.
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
                
                // The material is reset before Dispose, while FacesInGroup can still be read.
                foreach(int f in mfg.FacesInGroup) {
                    mesh.FaceMaterialIDs[f] = 0;
                }
                mfg.Dispose();
            }
            return IwModelerErrorCodes.Success;
        }
        #endregion Methods
    }
}
