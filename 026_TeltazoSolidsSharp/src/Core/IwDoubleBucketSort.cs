using System;
using System.Linq;
using System.Threading;

namespace Teltazo.SolidsSharp.Core
{
    /// <summary>
    /// Abstraction of bucket logic for sorting.
    /// </summary>
    /// <typeparam name="TYPE">The type of object to hold for sorting.</typeparam>
    public class IwDoubleBucketSort<TYPE> : IwAObject
    {
        //Private         
        IwTArray<IwTArray<TYPE>> m_pBuckets;
        /// <summary>
        /// Values at or beyond Min or Max are clamped into the first or last bucket.
        /// </summary>
        IwExtent1d m_rSortInterval;
        int m_numberOfBuckets;

        /// <summary>
        /// Constructor to setup data listing for the sorting.
        /// </summary>
        /// <param name="sortingInterval">The interval in which the sorting should be placed into.</param>
        /// <param name="numberOfBuckets">Number of buckets to have in the sorting collection.</param>
        public IwDoubleBucketSort(IwExtent1d sortingInterval, int numberOfBuckets)
        {
            // Bucket count and interval must both be set before any Add; numberOfBuckets must be
            // at least 1.
            Buckets = new IwTArray<IwTArray<TYPE>>();
            Buckets.SetSize(numberOfBuckets);
            for (int i = 0; i < numberOfBuckets; i++)
            {
                Buckets[i] = new IwTArray<TYPE>();
            }
            this.SortInterval = sortingInterval;
            this.NumberOfBuckets = numberOfBuckets;
        }       
        /// <summary>
        /// The buckets to use for the search.
        /// </summary>
        public IwTArray<IwTArray<TYPE>> Buckets { get => m_pBuckets; set => m_pBuckets = value; }       
        /// <summary>
        /// The sorting interval in which the buckets are split by.
        /// </summary>
        public IwExtent1d SortInterval { get => m_rSortInterval; set => m_rSortInterval = value; }
        /// <summary>
        /// The number of buckets to split the collection to.
        /// </summary>
        public int NumberOfBuckets { get => m_numberOfBuckets; set => m_numberOfBuckets = value; }
        /// <summary>
        /// Return the number of elements in the buckets.
        /// </summary>
        public int Size
        {
            get
            {
                int totalSize = 0;
                // Sums across buckets on each call, so the cost is linear in the bucket count.
                foreach (IwTArray<TYPE> pBucket in Buckets)
                {
                    totalSize += pBucket.Size;
                }
                return totalSize;
            }
        }

        /// <summary>
        /// Thread safe addition of a new data item into the buckets.
        /// </summary>
        /// <param name="newElement">The new element to add to the buckets.</param>
        /// <param name="sortValue">The sorting value to make sure the element fits in.</param>
        public void ThreadSafeAdd(TYPE newElement, Double sortValue)
        {
            // Same index rule as Add: clamp at the ends, otherwise scale the normalised parameter
            // by the bucket count.
            int bucketIndex = 0;
            // Ensure within the sorting interval.
            if (sortValue <= SortInterval.Min)
            {
                bucketIndex = 0;
            }
            else if (sortValue >= SortInterval.Max)
            {
                bucketIndex = NumberOfBuckets - 1;
            }
            else
            {
                double dT;
                // Inversion maps sortValue into a fraction dT. With 10 buckets on [0,1], a value
                // of 0.37 gives dT 0.37 and bucket 3.
                SortInterval.Inversion(sortValue, out dT);
                bucketIndex = (int)Math.Floor(dT * NumberOfBuckets);
            }
            // Locks only the target bucket, so adds to different buckets do not block each other.
            // Mixing this with plain Add on the same instance is unlocked.
            lock (Buckets[bucketIndex])
            {
                Buckets[bucketIndex].Add(newElement);
            }
        }
        /// <summary>
        /// Add a new element to the set collection.
        /// </summary>
        /// <param name="newElement">The element to add.</param>
        /// <param name="sortValue">The sorting value to put the element.</param>
        public void Add(TYPE newElement, Double sortValue)
        {
            int bucketIndex = 0;
            // Ensure within the sorting interval.
            if (sortValue <= SortInterval.Min)
            {
                bucketIndex = 0;
            }
            else if (sortValue >= SortInterval.Max)
            {
                bucketIndex = NumberOfBuckets - 1;
            }
            else
            {
                double dT;
                SortInterval.Inversion(sortValue, out dT);
                bucketIndex = (int)Math.Floor(dT * NumberOfBuckets);
            }
            // Has no locking, so it is for single-threaded filling only.
            Buckets[bucketIndex].Add(newElement);
        }
        #region Dispose Code
        /// <summary>
        /// Handles the proper disposal of data.
        /// </summary>
        /// <param name="disposing">Is the class in the process of disposing.</param>
        protected override void Dispose(bool disposing)
        {
            if (!this.IsDisposed)
            {
                if (disposing)
                {
                    // Bucket disposal runs on a separate thread, so Dispose returns before the
                    // buckets are released and Buckets becomes null later.
                    Thread thread = new Thread( TheadDispose );
                    thread.Start();
                }
                base.Dispose(disposing);
            }
        }
        private void TheadDispose()
        {
            foreach (IwTArray<TYPE> pBucket in Buckets)
            {
                if (pBucket != null)
                {
                    pBucket.Dispose();
                }
            }
            Buckets.Dispose();
            Buckets = null;
        }
        #endregion
    }
}
