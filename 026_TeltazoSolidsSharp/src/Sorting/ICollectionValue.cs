using System.Collections.Generic;

namespace Teltazo.SolidsSharp.Sorting
{
    /// <summary>
    /// A collection that can be enumerated; the base of the directed and sequenced collection
    /// interfaces of this folder.
    /// </summary>
    public interface ICollectionValue<T> : IEnumerable<T>
    {
    }
}
