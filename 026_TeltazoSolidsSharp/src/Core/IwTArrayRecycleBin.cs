using System;

namespace Teltazo.SolidsSharp.Core
{
    /// <summary>
    /// A pool of empty IwTArray objects, so that often used temporary arrays are not allocated
    /// again and again. Owners keep one bin per thread ([ThreadStatic]), so the bin itself is not
    /// locked.
    /// </summary>
    public class IwTArrayRecycleBin<T>
    {
        /// <summary>
        /// At most this many arrays are kept; further returned arrays are left to the collector.
        /// </summary>
        private const int RECYCLE_LIMIT = 32;

        private readonly IwTArray<IwTArray<T>> m_aRecycled = new IwTArray<IwTArray<T>>(RECYCLE_LIMIT);

        /// <summary>
        /// Returns an empty array, a recycled one when the bin has one.
        /// </summary>
        public IwTArray<T> RecycleArray()
        {
            IwTArray<T> array;
            if (m_aRecycled.Pop(out array))
            {
                return array;
            }
            return new IwTArray<T>();
        }

        /// <summary>
        /// Empties a used array and keeps it for a later RecycleArray(); the caller must not use it
        /// afterwards.
        /// </summary>
        public void RecycleArray(IwTArray<T> usedArray)
        {
            if (usedArray == null || m_aRecycled.Size >= RECYCLE_LIMIT || m_aRecycled.DoesContainElement(usedArray))
            {
                return;
            }
            usedArray.ReSet();
            m_aRecycled.Push(usedArray);
        }
    }
}
