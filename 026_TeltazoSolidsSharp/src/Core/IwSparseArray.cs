/*
 * Stores a run of values addressed by indices that begin at StartIndex instead of 0: the indexer
 * maps index i to position i − StartIndex of the inherited storage. Reads outside the stored run
 * return default(TYPE), and writes there assert and change nothing. TotalSize is kept apart from
 * the stored count and bounds the indices ToString lists.
 */
using System;
using System.Text;

namespace Teltazo.SolidsSharp.Core
{
    /// <summary>
    /// Classical Array with a starting index based on T
    /// </summary>
    [Serializable]
    public class IwSparseArray<TYPE> : IwTArray<TYPE>
    {
        public int m_startIndex;
        /// <summary>
        /// Copies the source's elements with Append, then its start index and total size.
        /// </summary>
        public IwSparseArray(IwSparseArray<TYPE> crSource)
        {
            this.Append(crSource);
            this.StartIndex = crSource.StartIndex;
            this.TotalSize = crSource.TotalSize;
        }

        public IwSparseArray(int totalSize, int startIndex)
        {
            this.StartIndex = startIndex;
            this.TotalSize = totalSize;
        }

        public IwSparseArray(int count, int startIndex, IwTArray<TYPE> standardArray) 
        {
            this.StartIndex = startIndex;
            Append(standardArray);
        }

        /// <summary>
        /// Index = i – m_iStartIndex, for i between m_iStartIndex and m_iStartIndex + m_iCount –1.
        /// </summary>
        public int StartIndex { get => m_startIndex; set => m_startIndex = value; }

        public int TotalSize { get; set; }

        /// <summary>
        /// Clears the stored values before appending, so the array then holds exactly
        /// standardArray's elements, starting at startIndex.
        /// </summary>
        public void SetArray(int count, int startIndex, IwTArray<TYPE> standardArray)
        {
            this.StartIndex = startIndex;
            this.ReSet();
            this.Append(standardArray);
        }
        public int GetStartIter() { return m_startIndex; }

        /// <summary>
        /// One past the last valid index: with StartIndex 5 and three elements, valid indices are
        /// 5, 6 and 7, and this returns 8.
        /// </summary>
        public int GetEndIter() { return m_startIndex + this.Size; }

        public bool IndexInsideRange(int index)
        {
            if (index < m_startIndex)
                return false;
            if (index >= m_startIndex + this.Size)
                return false;
            return true;
        }

        /// <summary>
        /// Example: with StartIndex 5 and three elements, reading index 6 gives stored position 1,
        /// while reading 4 or 8 gives default(TYPE).
        /// </summary>
        public TYPE this[int index]
        {
            get
            {
                if (index < m_startIndex)
                    return default(TYPE);
                if (index >= (m_startIndex + this.Size))
                    return default(TYPE);
                return this.m_pData[index - m_startIndex];
            }

            set
            {
                if (index < m_startIndex)
                {
                    IwAssert.Fails();
                    return;
                }
                if (index >= (m_startIndex + this.Size))
                {
                    IwAssert.Fails();
                    return;
                }
                m_pData[index - m_startIndex] = value;
            }
        }

        /// <summary>
        /// Lists indices 0 to TotalSize − 1 through the indexer, so indices outside the stored run
        /// appear as default values.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("Total Size = {0} \n", this.TotalSize);
            for (int i = 0; i < TotalSize; ++i)
            {
                sb.AppendFormat("{0}:{1} \n", i, this[i].ToString());
            }
            return sb.ToString();
        }
    }
}
