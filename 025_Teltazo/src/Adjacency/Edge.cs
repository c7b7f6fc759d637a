/*
 * Holds an edge as two vertex indices plus a length, and gives edges a total order for sorting:
 * shorter edges come first, and ties are broken by the first and then the second vertex index.
 */
using System;
using Teltazo.SolidsSharp.Core;

namespace Adjacency
{
    internal struct Edge : IComparable<Edge>
    {
        internal double Length;
        internal int FirstVertex;
        internal int SecondVertex;

        /// <summary>
        /// Stores ind as FirstVertex and originalInd as SecondVertex; which index goes first
        /// matters, because CompareTo breaks ties on FirstVertex before SecondVertex.
        /// </summary>
        internal Edge(int ind, int originalInd, double dist)
        {
            FirstVertex = ind;
            SecondVertex = originalInd;
            Length = dist;
        }
        public int CompareTo(Edge that)
        {
            // double.CompareTo ranks NaN below every number, so an edge with a NaN length sorts
            // before all others.
            int cmp = this.Length.CompareTo(that.Length);
            if (cmp == 0 ) // Equally long edges are ordered by their first vertex, then by their second vertex.
            {
                cmp = this.FirstVertex.CompareTo(that.FirstVertex);
                if (cmp == 0)
                {
                    cmp = this.SecondVertex.CompareTo(that.SecondVertex);
                }
            }
            return cmp;
        }

        public override string ToString()
        {
            return "Weight = " + Length + " Ind = " + FirstVertex + " OriginalIndex =" + SecondVertex;
        }
    }

}
