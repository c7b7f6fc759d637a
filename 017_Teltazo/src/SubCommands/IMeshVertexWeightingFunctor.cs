/*
 * Contract for computing a weight for each mesh vertex covered by a mesh selection, returned as a
 * map from vertex to weight.
 */
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;


namespace Teltazo.SubCommands
{
    public interface IMeshVertexWeightingFunctor
    {
        Dictionary< IwMeshVertex, double > ComputeVertexWeights( AbstractMeshSelection selection);
    }
}
