/*
 * Creates a planar face group offset from a base surface given by an axis and a point. All fitting
 * happens only on the first execution: the plane is taken or fitted, its normal is aligned with
 * the base axis, the offset distance is measured and the fit statistics are stored before the
 * group is created with material 1. Later executions refresh the group's geometry unless
 * SurfaceIsFixed is set. Undo resets the faces' material to 0 and disposes the group.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.CommandModes {
    [Serializable]
    [PersistedContract("psiw.commandmodes.iwcreateoffsetplanarregionmo", 1)]
    public class IwCreateOffsetPlanarRegionMO : AbsCreateFaceGroupMO {
        #region Fields
        [PersistedField(1)] private ImplicitPlane ImplPlane = null;
        [PersistedField(2)] public double OffsetDistance;
        [PersistedField(3)] public IwVector3d BaseSurfaceAxis;
        [PersistedField(4)] public IwVector3d BaseSurfacePoint;
        #endregion Fields

        #region Constructors & Destructors
        public IwCreateOffsetPlanarRegionMO() { }

        public IwCreateOffsetPlanarRegionMO(IwTArray<int> faces, ImplicitPlane implPlane, IwVector3d axis, IwVector3d point) {

            BaseSurfaceAxis = axis;
            BaseSurfacePoint = point;
            ImplPlane = implPlane;
            Faces = new IwTArray<int>(faces);
        }
        #endregion Constructors & Destructors

        #region Methods

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwMesh mesh) {
            
            // Everything below, including OffsetDistance, is computed only when the group does not
            // exist yet.
            MeshFaceGroup mfg = mesh.FaceGroupContainer.FindFaceGroup(ResultingFaceGroupGuid);
            if(mfg == null) {
                ImplicitPlane ip = ImplPlane;
                if(ip == null)
                    ip = mesh.BestFitPlaneWithDomainForFaces(Faces, 0, null);
                // The normal is replaced by the base axis, signed to match the fitted side: a
                // fitted axis (0,0,-0.9) against base axis (0,0,1) gives a dot of -0.9, so the
                // axis becomes (0,0,-1).
                if(ip.Axis.Dot(BaseSurfaceAxis) > 0)
                    ip.Axis = BaseSurfaceAxis;
                else
                    ip.Axis = -BaseSurfaceAxis;

                double distance;
                // The distance comes from LineClosestPoint for the plane origin against the line
                // through BaseSurfacePoint along BaseSurfaceAxis.
                IwGeometryUtilities.LineClosestPoint(BaseSurfacePoint,BaseSurfaceAxis,ip.Origin,out distance);
                // Overwrites any offset passed in, so the persisted value is the one measured at
                // creation.
                OffsetDistance = distance;

                if(ip != null)
                    ip.CreateExplicitSurface();
                var unqiuePoints = mesh.GetUniquePointsOfFaces(Faces);
                double shift;
                double maxDist;
                double avgDist;
                double rms;
                // Distances are measured over the unique points of the faces, with shift and rms
                // discarded.
                ip.ComputeShiftAndParameters(unqiuePoints, out avgDist, out maxDist, out shift, out rms);
                ip.AverageDistanceToSurface = avgDist;
                ip.MaximumDistanceToSurface = maxDist;
                mfg = new MeshFaceGroup(mesh.FaceGroupContainer, new IwTArray<int>(Faces), ip);
                mfg.Name = Global.OpenContext.GetUniqueName("Offset Plane ");
                mfg.UniqueGUID = ResultingFaceGroupGuid;
                // Material 1 marks the group's faces; Undo sets them back to 0.
                mfg.SetMaterialID(mesh, 1);
            }
            else if(!SurfaceIsFixed) {
                // With SurfaceIsFixed set, an existing group's geometry is left unchanged.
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
                
                // Faces are reset before Dispose so the group's face list is read while the group
                // is still intact.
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
