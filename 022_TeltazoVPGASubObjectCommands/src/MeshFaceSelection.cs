/*
 * Face selection on a mesh, where selected ids are 1-based face ids resolved through the mesh.
 * GetVertexIDs turns the faces into a unique list of 1-based vertex ids, which the base
 * GetSelectionCenter uses for the centroid and shape. GetMeshVertices does the same with vertex
 * objects, for bounding boxes and weights. GetSelectionTransform builds an axis frame whose z is
 * the averaged transformed face normal and whose origin is that centroid, while the grow and
 * shrink methods supply faces for changing the selection.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class MeshFaceSelection : AbstractMeshSelection
    {
        #region constructor

        public MeshFaceSelection(MeshExecutive pExecutive)
            : base(pExecutive, TopologyType.Faces)
        {
        }

        #endregion


        #region methods

        /// <summary>
        /// Returns the mesh's face count as the largest id.
        /// </summary>
        public override int GetMaxUniqueId()
        {
            return Mesh.NumberOfFaces;
        }

        protected override IIdentifiable GetObjectFromID(int id)
        {
            var face = Mesh.GetFaceFromID(id);
            return face;
        }

        /// <summary>
        /// Inverts IsFaceVisible, so true means hidden.
        /// </summary>
        public override bool IsSubObjectHidden(int id)
        {
            return Mesh.IsFaceVisible(id) == false;
        }

        public IwTArray<IwMeshFace> GetMeshFaces()
        {
            return GetSelected<IwMeshFace>();
        }

        public static IwTArray<IwMeshFace> GetAllConnectedFaces(IwTArray<IwMeshFace> faces)
        {
            // The ring faces come first, followed by the input faces appended at the end.
            var connectedFaces = IwMeshFace.GetSurroundingFaceRings(faces, 99999999);
            connectedFaces.Append(faces);
            return connectedFaces;
        }

        protected override IwTArray<IwMeshVertex> GetMeshVertices()
        {
            IwTArray<IwMeshVertex> vertices = new IwTArray<IwMeshVertex>();
            // The set stops vertices shared by adjacent faces from repeating, and the array keeps
            // first-seen order.
            HashSet<IwMeshVertex> vertexSet = new HashSet<IwMeshVertex>();
            IwTArray<IwMeshVertex> scratch = new IwTArray<IwMeshVertex>();
            foreach (var face in GetMeshFaces())
            {
                face.GetVertices(scratch);
                foreach (var vertex in scratch)
                {
                    if (!vertexSet.Contains(vertex))
                    {
                        vertexSet.Add(vertex);
                        vertices.Add(vertex);
                    }
                }
            }
            return vertices;
        }

        public override int GetNumberOfVertices()
        {
            return GetMeshVertices().Size;
        }

        public override IwTArray<int> GetVertexIDs()
        {
            var faceIndices = GetSelectedIds();
            IwTArray<int> vertexIndicesUnique = new IwTArray<int>();
            // AddUnique through this hash array fills vertexIndicesUnique, the array returned
            // below, without duplicates.
            var vertexSetTestLike = new IwHashArray<int>(vertexIndicesUnique);
            var faceCount = faceIndices.Size;
            var faceIndicesPtr = faceIndices.DataArray;
            IwTArray<int> vertexIndices = new IwTArray<int>();
            for (int faceCounter = 0; faceCounter < faceCount; faceCounter++)
            {
                // Face ids are shifted to 0-based for the mesh call, and vertex indices are
                // shifted back to 1-based. So face id 5 reads face 4, and its vertices 0, 1, 2
                // come back as ids 1, 2, 3.
                int faceIndex = faceIndicesPtr[faceCounter] - 1;  // zero based for face access
                // vertexIndices is reused and refilled for each face.
                Mesh.GetVertexIndicesOfFaceIndex(faceIndex, vertexIndices);

                var vertexCount = vertexIndices.Size;
                for (int vertexCounter = 0; vertexCounter < vertexCount; vertexCounter++)
                {
                    vertexSetTestLike.AddUnique(vertexIndices[vertexCounter] + 1); // all face index returns 1 based indices
                }
            }

            return vertexIndicesUnique;
        }

        public override IwAxis2Placement GetSelectionTransform(IwAxis2Placement nodeTransform, out int dimension, out IwVector3d dimensionVector)
        {
            dimension = 3;
            dimensionVector = new IwVector3d(1.0, 1.0, 1.0);
            IwVector3d zAxis = IwVector3d.Zero;

            //get all the faces

            var faces = GetSelectedIds();

            if (faces.Size == 0)
            {
                // An empty selection gets a default placement.
                return new IwAxis2Placement(false);
            }

            var normals = new IwTArray<IwVector3d>();
            var sz = faces.Size;
            normals.SetSize(sz);

            // Each iteration writes only its own slot of the presized array, so normals stay in
            // face order.
            System.Threading.Tasks.Parallel.For(0, sz, (i) =>
            {
                var normal = Mesh.ComputeFaceNormal(faces[i] - 1);
                normal = nodeTransform.TransformVector(normal);
                normals[i] = normal;
            });

            foreach (var normal in normals)
            {
                zAxis += normal;
            }


            // Normals that cancel, as for two opposite faces, fall back to the world z axis.
            if (zAxis.LengthSquared() < 1e-24)
            {
                zAxis = IwVector3d.UnitZ;
            }
            else
            {
                zAxis.Unitize();
            }

            IwVector3d xAxis = default(IwVector3d), yAxis = default(IwVector3d);
            // Derives x and y perpendicular to z with no preferred x direction.
            zAxis.MakeUnitOrthoVectors(null, ref zAxis, ref xAxis, ref yAxis);


            // GetSelectionCenter overwrites dimension and dimensionVector, so the caller receives
            // its classification.
            return new IwAxis2Placement(GetSelectionCenter(nodeTransform, out dimension, out dimensionVector), xAxis, yAxis);
        }

        public override IwTArray<IIdentifiable> GetTopologyForSelectionGrow(int numberRings, double maximumAngle)
        {
            var list = new IwTArray<IIdentifiable>();
            var faces = GetMeshFaces();
            // A null face array yields an empty list.
            if (faces == null)
            {
                return list;
            }

            var faceSet = new IwHashArray<IwMeshFace>(faces);

            for (int index = 0; index < numberRings; index++)
            {
                var outerFaces = IwMeshFace.GetSurroundingFaces(faces, maximumAngle);
                foreach (var face in outerFaces)
                {
                    if (!faceSet.Contains(face))
                    {
                        faceSet.AddUnique(face);
                    }
                }
            }

            foreach (var face in faces)
            {
                list.Add(face);
            }

            return list;
        }

        public override IwTArray<IIdentifiable> GetTopologyForSelectionShrink()
        {
            var list = new IwTArray<IIdentifiable>();
            var faces = GetMeshFaces();
            // Only outer faces are offered. When every face is outer, as with a single face, the
            // list stays empty.
            var outerFaces = IwMeshFace.GetOuterFaces(faces);
            if (outerFaces.Size < faces.Size) // dont wipe selection
            {
                foreach (var face in outerFaces)
                {
                    list.Add(face);
                }
            }

            return list;
        }

        #endregion
    }
}
