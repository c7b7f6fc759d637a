/*
 * Treats each mesh face group as a selectable item, keyed by the group's UniqueId, on top of the
 * base mesh selection. Selected ids from GetSelectedIds are matched against the mesh's face group
 * container to get groups. Those groups are then flattened into face numbers. The face numbers
 * feed both the unique 1-based vertex ids and a placement whose orientation follows the summed
 * face normals. Every lookup rescans the full group list, so results reflect the container at call
 * time. Grow and shrink return no topology for groups.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;

using Teltazo.SolidsSharp.Mesh;

namespace Teltazo.SubCommands
{
    [PersistedContract("psiw.subcommands.meshfacegroupselection", 1)]
    [Serializable]
    public class MeshFaceGroupSelection : AbstractMeshSelection
    {
        public override TopologyType SelectionType => TopologyType.MeshFaceGroup;

        public MeshFaceGroupSelection(MeshExecutive pExecutive) : base(pExecutive)
        {
        }

        /// <summary>
        /// Scans every group for the largest UniqueId; with no groups, or none above zero, the
        /// result is 0.
        /// </summary>
        public override int GetMaxUniqueId()
        {
            IwTArray<MeshFaceGroup> aFaceGroups = Mesh.FaceGroupContainer.GetFaceGroups();
            int nMaxUniqueId = 0;

            foreach (MeshFaceGroup aFaceGroup in aFaceGroups)
            {
                if (aFaceGroup.UniqueId > nMaxUniqueId)
                {
                    nMaxUniqueId = aFaceGroup.UniqueId;
                }
            }

            return nMaxUniqueId;
        }

        /// <summary>
        /// Linear search over the container: the first group whose UniqueId matches wins, and an id
        /// with no group gives null.
        /// </summary>
        protected override IIdentifiable? GetObjectFromID(int id)
        {
            foreach (MeshFaceGroup aFaceGroup in Mesh.FaceGroupContainer.GetFaceGroups())
            {
                if (aFaceGroup.UniqueId == id)
                {
                    return aFaceGroup;
                }
            }

            return null;
        }

        /// <summary>
        /// Ids here are face group UniqueIds; the group counts as hidden when none of its faces is
        /// visible.
        /// </summary>
        public override bool IsSubObjectHidden(int id)
        {
            // An id with no matching group, or a group with no faces, falls through to the final
            // return and is reported hidden.
            if (GetObjectFromID(id) is MeshFaceGroup aFaceGroup)
            {
                foreach (int nFace in aFaceGroup.FacesInGroup)
                {
                    if (Mesh.IsFaceVisible(nFace))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        public IwTArray<MeshFaceGroup> GetSelectedFaceGroups()
        {
            IwTArray<MeshFaceGroup> aSelectedFaceGroups = new IwTArray<MeshFaceGroup>();
            IwTArray<int> aSelectedIds = GetSelectedIds();

            // The result follows container order rather than selection order, and selected ids
            // with no matching group are dropped.
            IwTArray<MeshFaceGroup> aAllFaceGroups = Mesh.FaceGroupContainer.GetFaceGroups();
            for (int i = 0; i < aAllFaceGroups.Size; i++)
            {
                MeshFaceGroup aFaceGroup = aAllFaceGroups[i];
                if (aSelectedIds.DoesContainElement(aFaceGroup.UniqueId))
                {
                    aSelectedFaceGroups.Add(aFaceGroup);
                }
            }

            return aSelectedFaceGroups;
        }

        /// <summary>
        /// Face numbers come from FacesInGroup unchanged, as 0-based face indices; a face in two
        /// selected groups appears twice.
        /// </summary>
        public IwTArray<int> GetSelectedFaceIndices()
        {
            IwTArray<int> aSelectedFaceIndices = new IwTArray<int>();
            IwTArray<int> aSelectedIds = GetSelectedIds();

            IwTArray<MeshFaceGroup> aAllFaceGroups = Mesh.FaceGroupContainer.GetFaceGroups();
            for (int i = 0; i < aAllFaceGroups.Size; i++)
            {
                MeshFaceGroup aFaceGroup = aAllFaceGroups[i];
                if (aSelectedIds.DoesContainElement(aFaceGroup.UniqueId))
                {
                    // Groups are appended in container order, so with groups A = {4,5} and B =
                    // {5,9} both selected the result is 4,5,5,9.
                    aSelectedFaceIndices.Append(new IwTArray<int>(aFaceGroup.FacesInGroup));
                }
            }

            return aSelectedFaceIndices;
        }

        /// <summary>
        /// Builds a vertex wrapper for every point of the mesh, not only those of the selected
        /// groups.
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
            // Counts every mesh vertex point, because GetMeshVertices lists the whole mesh.
            IwTArray<IwMeshVertex> vertices = GetMeshVertices();
            return vertices.Size;
        }

        public override IwTArray<int> GetVertexIDs()
        {
            IwTArray<int> aFaceIndices = GetSelectedFaceIndices();
            IwTArray<int> aVertexIds = new IwTArray<int>();
            // The hash is built over aVertexIds, so each AddUnique lands in the returned array and
            // repeats are dropped.
            IwHashArray<int> aHash = new IwHashArray<int>(aVertexIds, 20);

            int nSize = aFaceIndices.Size;
            int[] pFaceIndicies = aFaceIndices.DataArray;
            IwTArray<int> aFaceVertexIndices = new IwTArray<int>();
            for (int index = 0; index < nSize; index++)
            {
                // Group face numbers are already the 0-based index the mesh lookup wants.
                int nFaceIndex = pFaceIndicies[index];
                // The same aFaceVertexIndices buffer is passed for every face, and only its Size
                // after the call is read.
                Mesh.GetVertexIndicesOfFaceIndex(nFaceIndex, aFaceVertexIndices);
                int nVertexSize = aFaceVertexIndices.Size;
                for (int vertexIndex = 0; vertexIndex < nVertexSize; vertexIndex++)
                {
                    // Shifts to 1-based vertex ids: a face with vertex indices 0,1,2 adds ids
                    // 1,2,3, and a second face sharing index 2 adds nothing new for it.
                    aHash.AddUnique(aFaceVertexIndices[vertexIndex] + 1);
                }
            }

            return aVertexIds;
        }

        public override IwAxis2Placement GetSelectionTransform(IwAxis2Placement nodeTransform, out int dimension, out IwVector3d dimensionVector)
        {
            // These defaults are what the empty-selection return hands back; on the normal path
            // GetSelectionCenter overwrites both outs.
            dimension = 3;
            dimensionVector = new IwVector3d(1, 1, 1);
            IwVector3d vTotalNormal = IwVector3d.Zero;
            IwTArray<int> aFaceIndices = GetSelectedFaceIndices();
            if (aFaceIndices.Size == 0)
            {
                return new IwAxis2Placement(false);
            }

            IwTArray<IwVector3d> aNormals = new IwTArray<IwVector3d>();
            int nSize = aFaceIndices.Size;
            // Slots are sized up front, so each parallel iteration writes only its own index and
            // never resizes the array.
            aNormals.SetSize(nSize);

            System.Threading.Tasks.Parallel.For(0, nSize, i =>
            {
                // Indices here are passed as they come from GetSelectedFaceIndices, as in
                // GetVertexIDs.
                IwVector3d n = Mesh.ComputeFaceNormal(aFaceIndices[i]);
                n = nodeTransform.TransformVector(n);
                aNormals[i] = n;
            });

            // The sum is taken sequentially after the parallel pass, so the addition order follows
            // face order.
            for (int i = 0; i < nSize; i++)
            {
                vTotalNormal += aNormals[i];
            }

            // A squared length below 1e-24 means a length below 1e-12, as when opposite normals
            // (0,0,1) and (0,0,-1) cancel; UnitZ then stands in for the direction.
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
            // Passes no preferred direction and keeps the x and y vectors it returns; together
            // with the selection center these fix the placement.
            vTotalNormal.MakeUnitOrthoVectors(null, out vTotalNormal, out xVector, out yVector);
            return new IwAxis2Placement(GetSelectionCenter(nodeTransform, out dimension, out dimensionVector), xVector, yVector);
        }

        /// <summary>
        /// Face groups take no part in ring growth or shrinking; both methods return an empty list.
        /// </summary>
        public override IwTArray<IIdentifiable> GetTopologyForSelectionGrow(int numberRings, double maximumAngle)
        {
            return new IwTArray<IIdentifiable>();
        }

        public override IwTArray<IIdentifiable> GetTopologyForSelectionShrink()
        {
            return new IwTArray<IIdentifiable>();
        }

    }
}
