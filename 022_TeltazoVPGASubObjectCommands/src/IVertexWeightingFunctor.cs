/*
 * Lets callers assign a double weight to each vertex of either a polygon selection or a sketch
 * selection, returned as a dictionary keyed by vertex.
 */
using System.Collections.Generic;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.VPGASubObjectCommands
{
    public interface IVertexWeightingFunctor
    {
        Dictionary<IwPolyVertex, double> ComputeVertexWeights(AbstractPolySelection selection);
        Dictionary<IwSketchVertex, double> ComputeVertexWeights(AbstractSketchSelection selection);
    }
}
