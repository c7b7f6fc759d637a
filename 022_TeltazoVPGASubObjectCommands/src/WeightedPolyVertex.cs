/*
 * Immutable pairing of a poly vertex with a weight, as produced by
 * SoftVertexSelection.GetWeightedVertices.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
namespace Teltazo.VPGASubObjectCommands
{
    public class WeightedPolyVertex
    {
        public IwPolyVertex Vertex { get; private set; }

        public double Weight { get; private set; }

        public WeightedPolyVertex(IwPolyVertex v, double w)
        {
            this.Vertex = v;
            this.Weight = w;
        }
    }
}
