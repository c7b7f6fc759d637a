using System;
using System.Collections.Generic;

namespace Teltazo.SolidsSharp.Core
{
    /// <summary>
    /// Gives an IwTArray a hash set for fast membership tests. AddUnique adds to the wrapped array;
    /// elements added to the array directly are picked up too, because the set is rebuilt from
    /// the array whenever their counts differ.
    /// </summary>
    public class IwHashArray<T> : IwAObject
    {
        private IwTArray<T> m_aArray;

        private HashSet<T> m_hashSet;

        public IwHashArray(IwTArray<T> array) : this(array, IwTArray<T>.DEFAULT_SIZE)
        {
        }

        /// <summary>
        /// Wraps array; initialSize is the expected number of elements.
        /// </summary>
        public IwHashArray(IwTArray<T> array, int initialSize)
        {
            m_aArray = array;
            m_hashSet = new HashSet<T>(Math.Max(initialSize, array.Size));
            Synchronize();
        }

        private void Synchronize()
        {
            if (m_hashSet.Count != m_aArray.Size)
            {
                m_hashSet.Clear();
                foreach (T element in m_aArray)
                {
                    m_hashSet.Add(element);
                }
            }
        }

        public bool Contains(T element)
        {
            Synchronize();
            return m_hashSet.Contains(element);
        }

        /// <summary>
        /// Adds the element to the array unless it is already there; true when it was added.
        /// </summary>
        public bool AddUnique(T element)
        {
            Synchronize();
            if (!m_hashSet.Add(element))
            {
                return false;
            }
            m_aArray.Add(element);
            return true;
        }

        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed && disposing)
            {
                m_hashSet.Clear();
            }
            base.Dispose(disposing);
        }
    }
}
