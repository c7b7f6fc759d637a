using System;

namespace Teltazo.SolidsSharp.Sorting
{
    /// <summary>
    /// Tells handlers of ItemInserted/ItemRemovedAt which item changed at which index.
    /// </summary>
    public class ItemAtEventArgs<T> : EventArgs
    {
        public readonly T Item;

        public readonly int Index;

        public ItemAtEventArgs(T item, int index)
        {
            Item = item;
            Index = index;
        }
    }
}
