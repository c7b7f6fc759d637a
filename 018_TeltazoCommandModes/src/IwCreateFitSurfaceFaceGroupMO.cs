/*
 * Builds a face group whose surface is a free-form fit through the selected faces. When no fit
 * surface was supplied, Execute collects the points and normals of the faces' vertices, builds a
 * surface with the given subdivision count and records its average and maximum distance to those
 * points. The group is then created under ResultingFaceGroupGuid, or, if it already exists, its
 * old surface is swapped for the new one and its geometry refreshed. Undo clears each face's group
 * mapping and resets its material ID to 0.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Mesh;

namespace Teltazo.CommandModes {
    [Serializable]
    [PersistedContract("psiw.commandmodes.iwcreatefitsurfacefacegroupmo", 1)]
    public class IwCreateFitSurfaceFaceGroupMO : AbsCreateFaceGroupMO {
        #region Fields
        [PersistedField(1)] ImplicitFitSurface ImplicitFit = null;
        /// <summary>
        /// Persisted subdivision count, passed to the surface only when the fit is computed here,
        /// not when a surface was supplied.
        /// </summary>
        [PersistedField(2)] public int Subdivisions = 3;
        #endregion Fields

        #region Constructors & Destructors
        public IwCreateFitSurfaceFaceGroupMO() { }

        public IwCreateFitSurfaceFaceGroupMO(IwTArray<int> faces, ImplicitFitSurface impFit, int subdivisions) {

            ImplicitFit = impFit;
            Subdivisions = subdivisions;
            Faces = new IwTArray<int>(faces);
        }
        #endregion Constructors & Destructors

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwMesh mesh) {

            ImplicitFitSurface ifs = ImplicitFit;
            if(ifs == null) {
                IwTArray<int> verts = mesh.GetVertexIndicesOfFaceIndices(Faces);
                IwTArray<IwVector3d> fitPoints = new IwTArray<IwVector3d>();
                IwTArray<IwVector3d> fitNormals = new IwTArray<IwVector3d>();
                // Points and normals are added in the same vertex order, so FitPoints[i] and
                // FitNormals[i] belong to the same vertex.
                foreach(int v in verts) {
                    fitPoints.Add(mesh.VertexPoints[v]);
                    fitNormals.Add(mesh.NormalVectors[v]);
                }
                ifs = new ImplicitFitSurface();
                ifs.FitPoints = fitPoints;
                ifs.FitNormals = fitNormals;
                ifs.SubDivisions = Subdivisions;
                // The surface is created only after its points, normals and subdivisions are
                // assigned, and the distance figures are computed after that from the same fit
                // points.
                ifs.CreateExplicitSurface();
                double shift;
                double maxDist;
                double avgDist;
                double rms;
                // Only the average and maximum distances are kept on the surface; shift and rms
                // are discarded.
                ifs.ComputeShiftAndParameters(fitPoints, out avgDist, out maxDist, out shift, out rms);
                ifs.AverageDistanceToSurface = avgDist;
                ifs.MaximumDistanceToSurface = maxDist;
            }

            if(ifs == null)
                return IwModelerErrorCodes.UnknownError;

            // The Guid lookup decides between first creation and refresh, so repeated executions
            // reuse one group.
            MeshFaceGroup mfg = mesh.FaceGroupContainer.FindFaceGroup(ResultingFaceGroupGuid);
            if(mfg == null) {
                
                mfg = new MeshFaceGroup(mesh.FaceGroupContainer, new IwTArray<int>(Faces), ifs);
                mfg.Name = mfg.Name;
                mfg.UniqueGUID = ResultingFaceGroupGuid;
            }
            else {
                // For an existing group, an old surface other than the new fit is disposed and replaced
                // by the new fit before the geometry is refreshed from the mesh faces.
                if(!ReferenceEquals(mfg.ImplicitSurface, ifs))
                    mfg.ImplicitSurface.Dispose();
                mfg.ImplicitSurface = ifs;
                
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
            if(mfg != null) {
                
				// The group stays in the container; only each face's mapping and material ID are
				// cleared.
				foreach(int f in mfg.FacesInGroup) {
					 mesh.FaceGroupContainer.FaceToFaceGroupMap[f] = null;
					 mesh.FaceMaterialIDs[f] = 0;
				}
            }
            return IwModelerErrorCodes.Success;
        }
    }
}
