/*
 * Bundles a mesh vertex with its valence and its topological distance from the boundary; all three
 * values are set once in the constructor and are read-only afterwards.
 */
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsSharp.BrepOperations.IwQuadMeshTopoCleanup
{
    class VertexInformation
    {
        public IwPolyVertex Vertex { get; private set; }
        public int Valence { get; private set; }
        public int DistanceFromBoundary { get; private set; }

        public VertexInformation(IwPolyVertex vertex, int valence, int distanceFromBoundary)
        {
            Vertex = vertex;
            Valence = valence;
            DistanceFromBoundary = distanceFromBoundary;
        }
    }
}
