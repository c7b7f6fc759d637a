/*
 * Vertex selection on a mesh, where ids are 1-based vertex ids that GetVertexIDs hands to the base
 * centroid code unchanged. GetSelectionTransform builds a frame from the averaged transformed
 * vertex normals, or along the line when exactly two vertices are picked. It takes the frame's
 * origin from GetSelectionCenter. Growing and shrinking are not offered, and both return empty
 * lists.
 */
using System;
using System.Xml.Serialization;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class MeshVertexSelection : AbstractMeshSelection
    {
        #region constructor

        /// <summary>
        /// Internal, so outside code creates it through AbstractMeshSelection.CreateSelection.
        /// </summary>
        internal MeshVertexSelection(MeshExecutive pExecutive)
            : base(pExecutive, TopologyType.Vertices)
        {
            
        }
        #endregion

        #region methods

        public override int GetMaxUniqueId()
        {
            return Mesh.NumberOfVertices;
        }

        protected override IIdentifiable GetObjectFromID(int id)
        {
            var vertex = Mesh.GetVertexFromID(id);
            return vertex;
        }

        protected override IwTArray<IwMeshVertex> GetMeshVertices()
        {
            IwTArray<IwMeshVertex> vertices = new IwTArray<IwMeshVertex>();
            vertices.Append(GetSelectedVertices());
            return vertices;
        }

        /// <summary>
        /// Resolves each selected id to its mesh vertex through GetSelected.
        /// </summary>
        public IwTArray<IwMeshVertex> GetSelectedVertices() { return GetSelected<IwMeshVertex>(); }

        public override IwAxis2Placement GetSelectionTransform(IwAxis2Placement nodeTransform, out int dimension, out IwVector3d dimensionVector)
        {

            dimension = 3;
            dimensionVector = new IwVector3d(1.0, 1.0, 1.0);
            IwVector3d zAxis = IwVector3d.Zero;
            var meshvertexSelection = GetSelectedVertices();
            var pntCount = meshvertexSelection.Size;

            if (pntCount == 0)
            {
                return new IwAxis2Placement(false);
            }


            var accNormals = new IwTArray<IwVector3d>();
            foreach (var edgeID in meshvertexSelection)
            {
                // Null entries are skipped and add no normal to the sum.
                if (edgeID != null)
                {
                    var normal = edgeID.GetNormal();
                    normal = nodeTransform.TransformVector(normal);
                    accNormals.Add(normal);
                    zAxis += normal;

                }
            }


            // If any normal lies more than 20 degrees from the summed direction, the normals
            // disagree and z falls back to the world z axis.
            foreach (var dir in accNormals)
            {
                if (dir.LengthSquared() > 1.0e-24 && zAxis.LengthSquared() > 1.0e-24)
                {
                    double angle = dir.AngleBetweenInDegrees(zAxis);
                    if (angle > 20)
                    {
                        zAxis = IwVector3d.UnitZ;
                        break;
                    }
                }
            }

            bool valid = false;
            IwVector3d xAxis = new IwVector3d(0.0, 0.0, 0.0), yAxis = new IwVector3d(0.0, 0.0, 0.0);
            // A zero sum, as from opposite normals, falls back to (0,0,1).
            if (zAxis.LengthSquared() < 1.0e-24) // back in local
            {
                zAxis = new IwVector3d(0.0, 0.0, 1.0);
            }

            // With two vertices, x runs from the first to the second transformed point.
            if (meshvertexSelection.Size == 2)
            {
                IwVector3d xAxisOrg = nodeTransform.TransformPoint(meshvertexSelection[1].Point) - nodeTransform.TransformPoint(meshvertexSelection[0].Point);
                if (xAxisOrg.LengthSquared() > 1.0e-24)
                {
                    xAxisOrg.Unitize();
                    valid = true;
                    // (x*z)*x removes z's part along unit x; for x=(1,0,0) and z=(1,0,1) it gives
                    // (0,0,1).
                    zAxis = xAxisOrg * zAxis * xAxisOrg;
                    // When z lay along x the result is near zero, so the same projection is tried
                    // with (1,0,0).
                    if (zAxis.LengthSquared() < 1E-12)
                    {
                        zAxis.Set(1.0, 0.0, 0.0);
                        zAxis = xAxisOrg * zAxis * xAxisOrg;
                    }

                    zAxis.MakeUnitOrthoVectors(xAxisOrg, ref zAxis, ref xAxis, ref yAxis);
                }
            }

            // Covers every count other than two, and also two coincident points.
            if (!valid)
            {
                zAxis.MakeUnitOrthoVectors(null, ref zAxis, ref xAxis, ref yAxis);
            }

            // Overwrites dimension and dimensionVector with the base classification of the
            // selected points.
            var center = GetSelectionCenter(nodeTransform, out dimension, out dimensionVector);

            return new IwAxis2Placement(center, xAxis, yAxis);
        }

        public override IwTArray<int> GetVertexIDs()
        {
            return GetSelectedIds();
        }

        public override IwTArray<IIdentifiable> GetTopologyForSelectionGrow(int numberRings, double maximumAngle)
        {
            // Vertex selections offer nothing to grow into.
            return new IwTArray<IIdentifiable>();
        }

        public override IwTArray<IIdentifiable> GetTopologyForSelectionShrink()
        {
            return new IwTArray<IIdentifiable>();
        }
        #endregion
    }
}
