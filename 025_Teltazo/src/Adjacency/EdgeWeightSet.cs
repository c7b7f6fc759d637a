/*
 * Keeps weight entries two ways: a dictionary from an edge to its entry for direct lookup, and a
 * TreeBag of entries.
 */
namespace Adjacency
{
    using Teltazo.SolidsSharp.Sorting;
    using Teltazo.SolidsSharp.Core;
    using Teltazo.SolidsSharp.Polygon;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;

    internal sealed class EdgeWeightSet : IwAObject
    {
        internal Dictionary<IwPolyEdge, EdgeAngleWeight> EdgeEntries = new Dictionary<IwPolyEdge, EdgeAngleWeight>();
        internal TreeBag<EdgeAngleWeight> Entries = new TreeBag<EdgeAngleWeight>();

        public EdgeWeightSet()
        {
        }

        /// <summary>
        /// Reports the bag's size, not the dictionary's.
        /// </summary>
        internal int EntryCount
        {
            get
            {
                return this.Entries.Count;
            }
        }
    }
}
