/*
 * A sorted collection that is disposable and can produce an ISorted snapshot.
 */
using System;

namespace Teltazo.SolidsSharp.Sorting
{
    public interface IPersistentSorted<T> : ISorted<T>, IDisposable
    {
        ISorted<T> Snapshot();
    }
}
