/*
 * Serves as the parent node for a mesh's face groups. Its children are MeshFaceGroup nodes, and it
 * holds the owning mesh and a per-face lookup of each face's group, both excluded from
 * serialization. Groups read these two members when they are disposed.
 */
using System;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Mesh
{
    [Serializable]
    [Teltazo.SolidsSharp.Core.Persistence.PersistedContract("psiw.solidsharp.mesh.meshfacegroupcontainer", 1)]
    public class MeshFaceGroupContainer : GraphNode
    {
        [NonSerialized]
        public IwTArray<MeshFaceGroup>? FaceToFaceGroupMap;

        [field: NonSerialized]
        public IwMesh? OwningMesh { get; set; }

        public MeshFaceGroupContainer() { }

        public MeshFaceGroupContainer(IwMesh? owningMesh)
        {
            OwningMesh = owningMesh;
        }

        public IwTArray<MeshFaceGroup> GetFaceGroups()
        {
            var results = new IwTArray<MeshFaceGroup>();
            foreach (var node in GetChildren())
            {
                if (node is MeshFaceGroup faceGroup)
                    results.Add(faceGroup);
            }
            return results;
        }

        /// <summary>
        /// Returns the first child whose GUID matches. If that child is not a MeshFaceGroup, the
        /// result is null and the search does not continue.
        /// </summary>
        public MeshFaceGroup? FindFaceGroup(Guid guidOfMFG)
        {
            foreach (var childNode in GetChildren())
            {
                if (childNode.UniqueGUID == guidOfMFG)
                    return childNode as MeshFaceGroup;
            }
            return null;
        }

        public override bool HasBackPointerConstructor() => false;
    }
}
