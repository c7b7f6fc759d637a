/*
 * Pairs two vertices with a numeric weight and orders the pairs by that weight, so that a sorted
 * collection gives the lightest pair first.
 */
namespace Adjacency
{
    using Teltazo.SolidsSharp.Core;
    using Teltazo.SolidsSharp.Polygon;
    using System;

    internal sealed class WeightedVertexPair : IComparable<WeightedVertexPair>
    {
        internal IwPolyVertex StartVertex;
        internal IwPolyVertex EndVertex;
        internal double Weight;

        internal WeightedVertexPair(IwPolyVertex startVertex, IwPolyVertex endVertex, double weight)
        {
            this.StartVertex = startVertex;
            this.EndVertex = endVertex;
            this.Weight = weight;
        }

        /// <summary>
        /// Equal weights fall back to the start vertex's node number only; the end vertex is
        /// ignored, so pairs that share a weight and a start vertex compare equal.
        /// </summary>
        public int CompareTo(WeightedVertexPair that)
        {
            int num = this.Weight.CompareTo(that.Weight);
            if (num == 0)
            {
                int nodeNumber = this.StartVertex.NodeNumber;
                num = nodeNumber.CompareTo(that.StartVertex.NodeNumber);
            }
            return num;
        }

        /// <summary>
        /// The weight is labelled as a length here.
        /// </summary>
        public override string ToString()
        {
            return ("Length: " + this.Weight + ", v1: " + this.StartVertex.NodeNumber + ", v2: " + this.EndVertex.NodeNumber);
        }
    }
}
