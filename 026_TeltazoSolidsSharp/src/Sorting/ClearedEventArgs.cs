using System;

namespace Teltazo.SolidsSharp.Sorting
{
    /// <summary>
    /// Tells handlers of CollectionCleared how many items were removed.
    /// </summary>
    public class ClearedEventArgs : EventArgs
    {
        public readonly int Count;

        public ClearedEventArgs(int count)
        {
            Count = count;
        }
    }
}
