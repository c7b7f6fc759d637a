/*
 * Immutable pairing of a mesh vertex with a weight, as produced by
 * MeshSoftVertexSelection.GetWeightedVertices.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
namespace Teltazo.VPGASubObjectCommands
{
    public class WeightedMeshVertex
    {
        public IwMeshVertex Vertex { get; private set; }

        public double Weight { get; private set; }

        public WeightedMeshVertex(IwMeshVertex v, double w)
        {
            this.Vertex = v;
            this.Weight = w;
        }
    }
}
