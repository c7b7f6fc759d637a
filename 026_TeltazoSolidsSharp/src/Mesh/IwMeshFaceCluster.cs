using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Mesh
{
    /// <summary>
    /// A set of mesh faces with the surface, if any, that they were fitted to. The mesh writes and
    /// reads its clusters with its other tables.
    /// </summary>
    public class IwMeshFaceCluster
    {
        public IwMeshFaceCluster(IwMesh mesh, IwTArray<int> faces, IwSurface surface)
        {
            Mesh = mesh;
            Faces = faces;
            Surface = surface;
        }

        public IwMesh Mesh { get; }

        public IwTArray<int> Faces { get; }

        public IwSurface Surface { get; set; }
    }
}
