/*
 * Groups mesh faces that share one fitted analytic surface (plane, cylinder, cone, sphere or fit
 * surface) and keeps that surface, a material ID and a persisted identifier with the group. Groups
 * live as children of a MeshFaceGroupContainer. When a group is disposed under such a container,
 * it clears its slots in the container's face-to-group map and resets its faces' material IDs in
 * the owning mesh. The surface can be refitted from the group's faces, and its explicit form can
 * be sampled into iso-curve line segments for drawing.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Mesh
{
    [Serializable]
    [PersistedContract("psiw.solidsharp.mesh.meshfacegroup", 1)]
    public class MeshFaceGroup : GraphNode, IIdentifiable
    {
        [PersistedField(1)]
        internal int m_uniqueId;

        /// <summary>
        /// Shared by every instance in the process. Each constructor increments it and uses the new
        /// value as both InstanceCount and UniqueId, so the first group created gets 1.
        /// </summary>
        private static int m_instanceCounter;

        [PersistedField(2)]
        public HashSet<int> FacesInGroup = null!;

        [PersistedField(3)]
        public int m_faceGroupType;
        public int UniqueId { get => m_uniqueId; set => m_uniqueId = value; }
        /// <summary>
        /// Count of groups made in this run when this one was made.
        /// </summary>
        [field: NonSerialized]
        public int InstanceCount { get; private set; }
        public FaceGroupType TypeOfFaceGroup { get => (FaceGroupType)m_faceGroupType; set => m_faceGroupType = (int)value; }

        [field: PersistedField(4)]
        public int MaterialID { get; set; }

        [field: PersistedField(5)]
        public ImplicitSurfaceDefinition? ImplicitSurface { get; set; }

        /// <summary>
        /// Leaves FacesInGroup null and Name unset. The faces must be assigned before
        /// SetMaterialID, refitting or disposal under a container iterate them.
        /// </summary>
        public MeshFaceGroup(GraphNode parent) : base(parent)
        {
            m_instanceCounter++;
            InstanceCount = m_instanceCounter;
            UniqueId = m_instanceCounter;
        }

        public MeshFaceGroup(GraphNode parent, IwTArray<int> meshFaces, ImplicitSurfaceDefinition implicitSurface) : base(parent)
        {
            m_instanceCounter++;
            InstanceCount = m_instanceCounter;
            UniqueId = m_instanceCounter;

            // The first match in the order plane, cylinder, cone, sphere, fit surface decides the
            // Name.
            var isPlane = implicitSurface as ImplicitPlane;
            var isCyl = implicitSurface as ImplicitCylinder;
            var isCone = implicitSurface as ImplicitCone;
            var isSphere = implicitSurface as ImplicitSphere;
            var isFitSurf = implicitSurface as ImplicitFitSurface;

            if (isPlane != null)
            {
                string prefix = "Plane ";
                var planeAxis = isPlane.Axis;
                var angleZ = planeAxis.AngleBetweenInDegrees(IwVector3d.UnitZ);
                var angleX = planeAxis.AngleBetweenInDegrees(IwVector3d.UnitX);
                var angleY = planeAxis.AngleBetweenInDegrees(IwVector3d.UnitY);
                // A world-axis letter is prepended when the axis is parallel or antiparallel to
                // that world axis within 1e-6 degrees. Checks run Z, X, Y, so a later match goes
                // in front. Example: a plane axis of (0,0,-1) gives angleZ 180 and the name "Z
                // Plane ", while a tilted axis keeps "Plane ".
                if (angleZ < 1.0e-6 || angleZ > 179.999999) prefix = "Z " + prefix;
                if (angleX < 1.0e-6 || angleX > 179.999999) prefix = "X " + prefix;
                if (angleY < 1.0e-6 || angleY > 179.999999) prefix = "Y " + prefix;
                Name = prefix;
            }
            else if (isCyl != null)
            {
                string cylPrefix = "Cylinder ";
                var cylAxis = isCyl.Axis;
                var angleZ = cylAxis.AngleBetweenInDegrees(IwVector3d.UnitZ);
                var angleX = cylAxis.AngleBetweenInDegrees(IwVector3d.UnitX);
                var angleY = cylAxis.AngleBetweenInDegrees(IwVector3d.UnitY);
                if (angleZ < 1.0e-6 || angleZ > 179.999999) cylPrefix = "Z " + cylPrefix;
                if (angleX < 1.0e-6 || angleX > 179.999999) cylPrefix = "X " + cylPrefix;
                if (angleY < 1.0e-6 || angleY > 179.999999) cylPrefix = "Y " + cylPrefix;
                Name = cylPrefix;
            }
            else if (isCone != null)
            {
                Name = "Cone ";
            }
            else if (isSphere != null)
            {
                Name = "Sphere ";
            }
            else if (isFitSurf != null)
            {
                Name = "Fit Surface ";
            }
            else
            {
                Name = "Unknown";
            }

            // Copying the indices into a set collapses duplicate faces. The surface object is
            // stored by reference.
            FacesInGroup = new HashSet<int>(meshFaces);
            ImplicitSurface = implicitSurface;
        }

        /// <summary>
        /// Does nothing, not even updating MaterialID, when the mesh or its material array is null.
        /// Otherwise it writes newID into the slot of every face in the group.
        /// </summary>
        public void SetMaterialID(IwMesh? mesh, int newID)
        {
            if (mesh == null || mesh.FaceMaterialIDs == null) return;
            MaterialID = newID;
            foreach (var faceIndex in FacesInGroup)
                mesh.FaceMaterialIDs[faceIndex] = newID;
        }

        /// <summary>
        /// Runs only on the first disposing call. A map slot is cleared only while it still points
        /// at this group, so a face that has moved to another group keeps its new owner.
        /// Out-of-range indices are skipped in both arrays, and material IDs go back to 0. The
        /// faces and surface are released only when the parent is a container.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed && disposing)
            {
                var parentContainer = Parent as MeshFaceGroupContainer;

                if (parentContainer != null)
                {
                    var owningMesh = parentContainer.OwningMesh;

                    foreach (var faceIndex in FacesInGroup)
                    {
                        if (parentContainer.FaceToFaceGroupMap != null &&
                            faceIndex >= 0 &&
                            faceIndex < parentContainer.FaceToFaceGroupMap.Size &&
                            ReferenceEquals(parentContainer.FaceToFaceGroupMap[faceIndex], this))
                        {
                            parentContainer!.FaceToFaceGroupMap![faceIndex] = null;
                        }

                        if (owningMesh != null && !owningMesh.IsDisposed &&
                            owningMesh.FaceMaterialIDs != null &&
                            faceIndex >= 0 && faceIndex < owningMesh.FaceMaterialIDs.Size)
                        {
                            owningMesh.FaceMaterialIDs[faceIndex] = 0;
                        }
                    }

                    FacesInGroup = null!;
                    ImplicitSurface?.Dispose();
                }

                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Refits the current surface kind from the group's faces, replaces ImplicitSurface with
        /// the result and builds its explicit surface. mesh must be non-null whenever the surface
        /// is a plane, cylinder, cone or sphere. If a fit returns null, an assertion fires and the
        /// old surface stays. A fit surface or a null surface is left unchanged.
        /// </summary>
        public void UpdateGeometryFromMeshFaces(IwMesh? mesh, double axisSnapAngle)
        {
            if (ImplicitSurface is ImplicitPlane)
            {
                var bestFitPlane = mesh!.BestFitPlaneWithDomainForFaces(FacesInGroup, axisSnapAngle, null);
                if (bestFitPlane == null)
                {
                    IwAssert.Fails();
                    return;
                }
                ImplicitSurface = bestFitPlane;
                ImplicitSurface.CreateExplicitSurface();
            }
            else if (ImplicitSurface is ImplicitCylinder)
            {
                var bestFitCyl = mesh!.BestFitCylinderFromFaces(FacesInGroup, 1.7976931348623158e+307, 1.7976931348623158e+307, axisSnapAngle, null);
                if (bestFitCyl == null)
                {
                    IwAssert.Fails();
                    return;
                }
                ImplicitSurface = bestFitCyl;
                ImplicitSurface.CreateExplicitSurface();
            }
            if (ImplicitSurface is ImplicitCone)
            {
                var bestFitCone = mesh!.BestFitConeFromFaces(FacesInGroup, 1.7976931348623158e+307, 1.7976931348623158e+307, axisSnapAngle, null);
                if (bestFitCone == null)
                {
                    IwAssert.Fails();
                    return;
                }
                ImplicitSurface = bestFitCone;
                ImplicitSurface.CreateExplicitSurface();
            }
            if (ImplicitSurface is ImplicitSphere)
            {
                var bestFitSphere = mesh!.BestFitSphereFromFaces(FacesInGroup, 1.7976931348623158e+307, null);
                if (bestFitSphere == null)
                {
                    IwAssert.Fails();
                    return;
                }
                ImplicitSurface = bestFitSphere;
                ImplicitSurface.CreateExplicitSurface();
            }
        }

        /// <summary>
        /// Returns line segments as consecutive point pairs along iso-curves of the explicit
        /// surface, or an empty array when either surface is missing. It places numU + 1 U-curves
        /// and numV + 1 V-curves at even fractions of the natural domain; numU = 2 samples U at the
        /// start, middle and end. Tessellation allows a chordal deviation of one thousandth of the
        /// bounding-box diagonal.
        /// </summary>
        public IwTArray<IwVector3d> GetSurfacePoints(int numU, int numV)
        {
            var retData = new IwTArray<IwVector3d>();

            if (ImplicitSurface == null) return retData;

            if (ImplicitSurface.ExplicitSurface == null) return retData;

            var scrData = new IwTArray<IwVector3d>();

            IwSurface cadSurf = ImplicitSurface.ExplicitSurface;

            IwExtent3d bBoxSurf = new();
            cadSurf.CalculateBoundingBox(ref bBoxSurf);

            var diag = bBoxSurf.DiagonalVector.Length();
            var maxChordalDev = diag / 1000.0;

            IwExtent1d uInterval = cadSurf.NaturalUVDomain.GetXInterval();
            IwExtent1d vInterval = cadSurf.NaturalUVDomain.GetYInterval();

            //cad U iso curves
            var numLines = numU;
            for (int i = 0; i <= numLines; i++)
            {
                var uValue = uInterval.Evaluate((i * 1.0) / numLines);
                cadSurf.CreateIsoParametricCurve(IwSrfParamType.UDirection, uValue, 1e-12, out IwCurve isoCurve);
                isoCurve.Tessellate(isoCurve.NaturalInterval, maxChordalDev, 10, 2, null, scrData);

                // A polyline of n points gives n - 1 segments. Shared interior points are pushed
                // twice so that every segment is a self-contained pair.
                for (int j = 1; j < scrData.Size; j++)
                {
                    retData.Add(scrData[j - 1]);
                    retData.Add(scrData[j]);
                }
            }
            //cad V iso curves
            numLines = numV;
            for (int i = 0; i <= numLines; i++)
            {
                var vValue = vInterval.Evaluate((i * 1.0) / numLines);
                cadSurf.CreateIsoParametricCurve(IwSrfParamType.VDirection, vValue, 1e-12, out IwCurve isoCurve);
                isoCurve.Tessellate(isoCurve.NaturalInterval, maxChordalDev, 10, 2, null, scrData);

                for (int j = 1; j < scrData.Size; j++)
                {
                    retData.Add(scrData[j - 1]);
                    retData.Add(scrData[j]);
                }
            }
            return retData;
        }
    }
}
