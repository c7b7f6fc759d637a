/*
 * An enumerable that exposes its EnumerationDirection and a Backwards counterpart of itself.
 */
using System.Collections.Generic;

namespace Teltazo.SolidsSharp.Sorting
{
    public interface IDirectedEnumerable<T> : IEnumerable<T>
    {
        IDirectedEnumerable<T> Backwards();

        EnumerationDirection Direction { get; }
    }
}
