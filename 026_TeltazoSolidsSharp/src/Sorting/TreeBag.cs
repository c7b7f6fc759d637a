using System;
using System.Collections;
using System.Collections.Generic;

namespace Teltazo.SolidsSharp.Sorting
{
    /// <summary>
    /// A sorted bag: items are kept in the order of their CompareTo (or of the given comparer),
    /// and items that compare equal may be held more than once. Contains and Remove find an item
    /// by comparison, not by reference.
    /// </summary>
    public class TreeBag<T> : IEnumerable<T>
    {
        private readonly IComparer<T> m_comparer;

        private readonly SortedSet<(T Item, long Sequence)> m_items;

        private long m_lNextSequence;

        public TreeBag() : this(Comparer<T>.Default)
        {
        }

        public TreeBag(IComparer<T> comparer)
        {
            m_comparer = comparer;
            m_items = new SortedSet<(T Item, long Sequence)>(Comparer<(T Item, long Sequence)>.Create((a, b) =>
            {
                int order = m_comparer.Compare(a.Item, b.Item);
                return order != 0 ? order : a.Sequence.CompareTo(b.Sequence);
            }));
        }

        public int Count
        {
            get { return m_items.Count; }
        }

        private SortedSet<(T Item, long Sequence)> EqualItems(T item)
        {
            return m_items.GetViewBetween((item, long.MinValue), (item, long.MaxValue));
        }

        public void Add(T item)
        {
            m_items.Add((item, m_lNextSequence++));
        }

        public bool Contains(T item)
        {
            return EqualItems(item).Count > 0;
        }

        /// <summary>
        /// Removes one item that compares equal to item; false when there is none.
        /// </summary>
        public bool Remove(T item)
        {
            SortedSet<(T Item, long Sequence)> equal = EqualItems(item);
            return equal.Count > 0 && m_items.Remove(equal.Min);
        }

        public void Clear()
        {
            m_items.Clear();
        }

        /// <summary>
        /// The least item (the default value when the bag is empty).
        /// </summary>
        public T First()
        {
            return m_items.Min.Item;
        }

        /// <summary>
        /// The greatest item (the default value when the bag is empty).
        /// </summary>
        public T Last()
        {
            return m_items.Max.Item;
        }

        public IEnumerator<T> GetEnumerator()
        {
            foreach ((T Item, long Sequence) entry in m_items)
            {
                yield return entry.Item;
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
