
namespace Teltazo.SolidsSharp.Core
{
    //! Treats an IwTArray as a continuous block starting at a given offset.
    public struct IwOffsetArray<TYPE>
    {
        //! The starting offset for the block.
        public int m_lOffset;
        private int m_lNumElements;

        //! The underlying array containing the elements
        public IwTArray<TYPE> m_vArray;

        //! Default constructor creates a new block at the end of the given array.
        public IwOffsetArray(int lCount, IwTArray<TYPE> cpArray)
        {
            m_lOffset = cpArray.Size;
            m_lNumElements = lCount;
            m_vArray = cpArray;
            m_vArray.SetSize(m_lOffset + m_lNumElements);
        }

        //! Creates an instance referencing a block in the given array starting at the given offset and extending the
        //! given number of elements.
        public IwOffsetArray(int lOffset, int lCount, IwTArray<TYPE> cpArray)
        {
            m_lOffset = lOffset;
            m_lNumElements = lCount;
            m_vArray = cpArray;
        }

        //! The source array.
        public IwTArray<TYPE> BaseArray
        {
            get
            {
                return m_vArray;
            }
        }

        //! The source array.
        public TYPE[] BaseDataArray
        {
            get
            {
                return m_vArray.m_pData;
            }
        }

        //! The starting offset of this block.
        public int Offset
        {
            get
            {
                return m_lOffset;
            }
        }

        //! Access to an element in the given block.
        public TYPE this[int index]
        {
            get
            {
                return m_vArray[m_lOffset + index];
            }
            set
            {
                m_vArray[m_lOffset + index] = value;
            }
        }

        //! Resizes the array block taken by expanding it an ample amount
        public void ExpandArray(int lCount)
        {
            m_lOffset = m_vArray.Size;
            m_vArray.SetSize(m_lOffset + lCount);
        }

        //! Write the status of this offset array as a string
        public override string ToString()
        {
            return string.Format("[{0}, {1}] = {2}...{3}", m_lOffset, m_lNumElements, this[0], this[m_lNumElements - 1]);
        }
    }
}
