using System;

namespace Teltazo.SolidsSharp.Sorting
{
    /// <summary>
    /// Tells handlers of ItemsAdded/ItemsRemoved which item changed and how many times.
    /// </summary>
    public class ItemCountEventArgs<T> : EventArgs
    {
        public readonly T Item;

        public readonly int Count;

        public ItemCountEventArgs(T item, int count)
        {
            Item = item;
            Count = count;
        }
    }
}
