/*
 * Maps mesh face ids to unique ids one-to-one: face i has unique id i, so each lookup returns the
 * same ids it is given.
 */
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.VPGATopLevelObjects
{
    public class TriangleMeshMapper : MeshMapper
    {
        /// <summary>
        /// Fills the table with 0 to nFaces - 1; e.g. nFaces = 3 gives [0, 1, 2].
        /// </summary>
        public TriangleMeshMapper(int nFaces)
        {
            MeshIdToUniqueId = new IwTArray<int>(nFaces);
            for (int i = 0; i < nFaces; i++)
            {
                MeshIdToUniqueId.Add(i);
            }
        }

        /// <summary>
        /// Copies uniqueIds into a new array unchanged, keeping order and duplicates.
        /// </summary>
        public override IwTArray<int> GetCorrespondingMeshIDs(IwTArray<int> uniqueIds)
        {
            var meshIds = new IwTArray<int>();

            foreach (var id in uniqueIds)
            {
                meshIds.Add(id);
            }

            return meshIds;
        }

        public override void GetCorrespondingMeshIDs(int uniqueID, IwTArray<int> result)
        {
            result.Add(uniqueID);
        }
    }
}
