/*
 * Holds reusable buffers for one vertex neighbourhood: neighbour indices, their squared distances,
 * and cached weights with first and second derivatives and gradients, each IwTArray created with
 * the argument 256.
 */
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Mesh
{
    public class NeighborhoodData
    {
        /// <summary>
        /// Releases the neighbour, distance, weight, derivative and gradient arrays through
        /// Dispose.
        /// </summary>
        public void Clean()
        {
            NeighborVertices.Dispose();
            NeighborDistancesSquared.Dispose();
            CachedWeights.Dispose();
            CachedWeightDerivatives.Dispose();
            CachedWeightGradients.Dispose();
        }
        public IwTArray<int> NeighborVertices { get; set; } = new IwTArray<int>(256);
        public IwTArray<double> NeighborDistancesSquared { get; set; } = new IwTArray<double>(256);
        public IwTArray<double> CachedWeights { get; set; } = new IwTArray<double>(256);
        public IwTArray<double> CachedWeightDerivatives { get; set; } = new IwTArray<double>(256);
        public IwTArray<IwVector3d> CachedWeightGradients { get; set; } = new IwTArray<IwVector3d>(256);
        public IwTArray<double> CachedWeightSecondDerivatives { get; set; } = new IwTArray<double>(256);
    }
}
