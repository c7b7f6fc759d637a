/*
 * Declares the operations through which display meshes, each addressed by a MeshTypes slot, are
 * created from several kinds of geometry, updated, deleted, split and joined. CreateMesh is
 * overloaded per source type, and UpdateMeshGeometry covers only solid, polygon and
 * boundary-representation data.
 */
using System.Collections.Generic;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Sketch;

namespace Teltazo.SubCommands
{
    /// <summary>
    /// For use by ParametricExecutive for creating and update GLS and other graphics 
    /// </summary>
    public interface IUpdatePlatformMeshes
    {
        void CreateMesh( MeshTypes hMeshToCreate, IwSSBrep pMeshData );
        /// <summary>
        /// faceSubset defaults to null and the sectioning flag to false, so callers may pass only
        /// the slot and the polygon data.
        /// </summary>
        void CreateMesh( MeshTypes hMeshToCreate, IwPolyBrep pMeshData, IwTArray<IwPolyFace> faceSubset = null, bool showControlFacesDuringSectioning = false );
        void CreateMesh( MeshTypes hMeshToCreate, IwBrep pBrepData );
        void CreateMesh( MeshTypes hMeshToCreate, IwSketch sketch );
        void CreateMesh( MeshTypes hMeshToCreate, IwMesh mesh );
        void CreateCrossSectionMesh( MeshTypes hMeshToCreate, IwMesh mesh );
        void DeleteMesh( MeshTypes hMeshToDelete );
        void SplitMesh( MeshTypes hBaseMesh, SortedList<int, int> aSplitFaceIDs, MeshTypes hSplitMesh, MeshTypes hRestoreData );
        /// <summary>
        /// Takes the base slot, a split or restore slot, and a sorted face-ID list of the same
        /// shape that SplitMesh takes.
        /// </summary>
        void JoinMeshes( MeshTypes hBaseMesh, MeshTypes hSplitMeshOrRestoreData, SortedList<int, int> aSplitFaceIDs );
        void UpdateMeshGeometry( MeshTypes hMeshToUpdate, IwSSBrep pMeshData );
        void UpdateMeshGeometry( MeshTypes hMeshToUpdate, IwPolyBrep pMeshData );
        void UpdateMeshGeometry( MeshTypes hMeshToUpdate, IwBrep pBrepData );
    };
}
