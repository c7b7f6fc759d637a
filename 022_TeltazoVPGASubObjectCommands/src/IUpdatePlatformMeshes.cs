/*
 * Declares operations for creating, deleting, splitting, joining and refreshing display meshes,
 * where each mesh is named by a MeshTypes value rather than held as an object reference. Creation
 * and geometry updates are overloaded by the kind of source geometry passed in. No order of calls
 * is enforced here, so it is up to the implementer to require, for example, that a slot exists
 * before it is updated or split.
 */
using System.Collections.Generic;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.VPGASubObjectCommands {
    public interface IUpdatePlatformMeshes {
        void CreateMesh(MeshTypes hMeshToCreate, IwSSBrep pMeshData);

        /// <summary>
        /// Callers who leave out the last two arguments pass a null faceSubset and a false flag.
        /// </summary>
        void CreateMesh(MeshTypes hMeshToCreate, IwPolyBrep pMeshData, IwTArray<IwPolyFace> faceSubset = null,
            bool showControlFacesDuringSectioning = false);

        void CreateMesh(MeshTypes hMeshToCreate, IwBrep pBrepData);

        void CreateMesh(MeshTypes hMeshToCreate, IwSketch sketch);

        void CreateMesh(MeshTypes hMeshToCreate, IwMesh mesh);

        void CreateCrossSectionMesh(MeshTypes hMeshToCreate, IwMesh mesh);

        void DeleteMesh(MeshTypes hMeshToDelete);

        /// <summary>
        /// SplitMesh and JoinMeshes take the same SortedList&lt;int,int&gt; of split face IDs, so
        /// the map passed to a split can be handed back unchanged to the matching join.
        /// </summary>
        void SplitMesh(MeshTypes hBaseMesh, SortedList<int, int> aSplitFaceIDs, MeshTypes hSplitMesh,
            MeshTypes hRestoreData);

        void JoinMeshes(MeshTypes hBaseMesh, MeshTypes hSplitMeshOrRestoreData, SortedList<int, int> aSplitFaceIDs);

        void UpdateMeshGeometry(MeshTypes hMeshToUpdate, IwSSBrep pMeshData);

        void UpdateMeshGeometry(MeshTypes hMeshToUpdate, IwPolyBrep pMeshData);

        void UpdateMeshGeometry(MeshTypes hMeshToUpdate, IwBrep pBrepData);
    }
}
