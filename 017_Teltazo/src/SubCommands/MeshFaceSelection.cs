/*
 * Selects individual mesh faces by 1-based id, where id N names the face at 0-based index N-1, so
 * the largest id is the face count. Selected ids are turned into face indices, then into unique
 * 1-based vertex ids. They also yield face normals for an orientation. As IwMeshFace objects, they
 * are grown by surrounding faces or reduced to outer faces. Vertex counts cover the whole mesh
 * rather than the selection.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;

using Teltazo.SolidsSharp.Mesh;

namespace Teltazo.SubCommands
{
    [PersistedContract("psiw.subcommands.meshfaceselection", 1)]
    [Serializable]
    public class MeshFaceSelection : AbstractMeshSelection
    {
        public override TopologyType SelectionType => TopologyType.Face;

        public MeshFaceSelection(MeshExecutive pExecutive) : base(pExecutive)
        {
        }

        public override int GetMaxUniqueId()
        {
            return Mesh.NumberOfFaces;
        }

        protected override IIdentifiable? GetObjectFromID(int id)
        {
            return Mesh.GetFaceFromID(id);
        }

        public override bool IsSubObjectHidden(int id)
        {
            // Id 1 maps to face index 0; visibility is checked on that index.
            if (Mesh.IsFaceVisible(id - 1))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Shifts each selected id down by one in the array GetSelectedIds returns, e.g. ids 1,4
        /// become indices 0,3.
        /// </summary>
        public IwTArray<int> GetSelectedFaceIndices()
        {
            IwTArray<int> aFaceIndices = GetSelectedIds();
            for (int i = 0; i < aFaceIndices.Size; i++)
                aFaceIndices[i] = aFaceIndices[i] - 1;
            return aFaceIndices;
        }

        public IwTArray<IwMeshFace> GetMeshFaces()
        {
            return GetSelected<IwMeshFace>();
        }

        /// <summary>
        /// Wraps every mesh vertex point, so GetNumberOfVertices reports the mesh total rather than
        /// a selection count.
        /// </summary>
        protected override IwTArray<IwMeshVertex> GetMeshVertices()
        {
            IwTArray<IwMeshVertex> aVertices = new IwTArray<IwMeshVertex>();

            for (int vertexIndex = 0; vertexIndex < Mesh.VertexPoints.Size; vertexIndex++)
            {
                aVertices.Add(new IwMeshVertex(Mesh, vertexIndex));
            }

            return aVertices;
        }

        public override int GetNumberOfVertices()
        {
            IwTArray<IwMeshVertex> vertices = GetMeshVertices();
            return vertices.Size;
        }

        public override IwTArray<int> GetVertexIDs()
        {
            IwTArray<int> aFaceIndices = GetSelectedFaceIndices();
            IwTArray<int> aVertexIds = new IwTArray<int>();
            // AddUnique writes through the hash into aVertexIds and drops repeats; the +1 below
            // turns 0-based vertex indices into 1-based ids.
            IwHashArray<int> aHash = new IwHashArray<int>(aVertexIds, 20);

            int nSize = aFaceIndices.Size;
            int[] pFaceIndicies = aFaceIndices.DataArray;
            IwTArray<int> aFaceVertexIndices = new IwTArray<int>();
            for (int index = 0; index < nSize; index++)
            {
                int nFaceIndex = pFaceIndicies[index];
                Mesh.GetVertexIndicesOfFaceIndex(nFaceIndex, aFaceVertexIndices);
                int nVertexSize = aFaceVertexIndices.Size;
                for (int vertexIndex = 0; vertexIndex < nVertexSize; vertexIndex++)
                {
                    aHash.AddUnique(aFaceVertexIndices[vertexIndex] + 1);
                }
            }

            return aVertexIds;
        }

        public override IwAxis2Placement GetSelectionTransform(IwAxis2Placement nodeTransform, out int dimension, out IwVector3d dimensionVector)
        {
            dimension = 3;
            dimensionVector = new IwVector3d(1, 1, 1);
            IwVector3d vTotalNormal = IwVector3d.Zero;
            // Works from raw 1-based ids, so the lambda subtracts one per face; e.g. id 3 gives
            // the normal of face index 2.
            IwTArray<int> aFaceIndices = GetSelectedIds();
            if (aFaceIndices.Size == 0)
            {
                return new IwAxis2Placement(false);
            }

            IwTArray<IwVector3d> aNormals = new IwTArray<IwVector3d>();
            int nSize = aFaceIndices.Size;
            aNormals.SetSize(nSize);

            // Each iteration writes only its own preallocated slot, and summing happens afterwards
            // in index order.
            System.Threading.Tasks.Parallel.For(0, nSize, i =>
            {
                IwVector3d n = Mesh.ComputeFaceNormal(aFaceIndices[i] - 1);
                n = nodeTransform.TransformVector(n);
                aNormals[i] = n;
            });

            for (int i = 0; i < nSize; i++)
            {
                vTotalNormal += aNormals[i];
            }

            // A near-zero sum (length below 1e-12) falls back to UnitZ before the frame is
            // derived.
            if (vTotalNormal.LengthSquared() < 1e-24)
            {
                vTotalNormal = IwVector3d.UnitZ;
            }
            else
            {
                vTotalNormal.Unitize();
            }

            IwVector3d xVector = default;
            IwVector3d yVector = default;
            vTotalNormal.MakeUnitOrthoVectors(null, out vTotalNormal, out xVector, out yVector);
            return new IwAxis2Placement(GetSelectionCenter(nodeTransform, out dimension, out dimensionVector), xVector, yVector);
        }

        /// <summary>
        /// A null face list gives an empty result, and numberRings of 0 returns the current faces
        /// unchanged.
        /// </summary>
        public override IwTArray<IIdentifiable> GetTopologyForSelectionGrow(int numberRings, double maximumAngle)
        {
            IwTArray<IIdentifiable> aIdsToShow = new IwTArray<IIdentifiable>();

            IwTArray<IwMeshFace>? aSelectedFaces = GetMeshFaces();
            if (aSelectedFaces == null)
            {
                return aIdsToShow;
            }

            // The hash adds into the selected faces, so each ring iterates against the expanded set.
            IwHashArray<IwMeshFace> aClonedFaces = new IwHashArray<IwMeshFace>(aSelectedFaces, 20);

            for (int nRing = 0; nRing < numberRings; nRing++)
            {
                // aSelectedFaces has grown by the previous rings, so ring two asks for the
                // neighbours of the ring-one result; maximumAngle is handed to GetSurroundingFaces
                // unchanged.
                IwTArray<IwMeshFace> aSurroundingFaces = IwMeshFace.GetSurroundingFaces(aSelectedFaces, maximumAngle);
                foreach (IwMeshFace aSurroundingFace in aSurroundingFaces)
                {
                    if (!aClonedFaces.Contains(aSurroundingFace))
                    {
                        aClonedFaces.AddUnique(aSurroundingFace);
                    }
                }
            }

            // Returns the original faces plus every face added by the rings, in the order they
            // entered the array.
            foreach (IwMeshFace aFace in aSelectedFaces)
            {
                aIdsToShow.Add(aFace);
            }

            return aIdsToShow;
        }

        public override IwTArray<IIdentifiable> GetTopologyForSelectionShrink()
        {
            IwTArray<IIdentifiable> aIdsToShow = new IwTArray<IIdentifiable>();

            IwTArray<IwMeshFace> aSelectedFaces = GetMeshFaces();
            IwTArray<IwMeshFace> aOuterFaces = IwMeshFace.GetOuterFaces(aSelectedFaces);
            // Outer faces are returned only when they are fewer than the selection; if every
            // selected face is outer, such as a single face, the result is empty.
            if (aOuterFaces.Size < aSelectedFaces.Size)
            {
                foreach (IwMeshFace aOuterFace in aOuterFaces)
                {
                    aIdsToShow.Add(aOuterFace);
                }
            }

            return aIdsToShow;
        }

    }
}
