/*
 * Contract for computing a weight for each polygon vertex covered by a polygon selection, returned
 * as a map from vertex to weight.
 */
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{
    public interface IVertexWeightingFunctor
    {
        Dictionary< IwPolyVertex, double > ComputeVertexWeights( AbstractPolySelection selection);
    }
}
