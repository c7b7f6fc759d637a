using System;

namespace Teltazo.SolidsSharp.Core
{
    //! An IwArray<Type> in 2D likeness. relies on the array having sufficient space.
    public struct Iw2DOffsetArray<TYPE>
    {
        //! the offset of this array in terms of cyclically cycled one long array
        public int m_lOffset;

        private int m_lNumberRows;

        private int m_lNumberColumns;

        //! The producer array for this class (the array that is 2D)
        public IwTArray<TYPE> m_vArray;

        //! Constructors that produce a new Iw2DOffsetArray based on the offset size which has row * column entries
        public Iw2DOffsetArray(int lNumRows, int lNumColumns, IwTArray<TYPE> cpArray)
        {
            m_vArray = cpArray;
            m_lOffset = cpArray.Size;
            m_lNumberRows = lNumRows;
            m_lNumberColumns = lNumColumns;
            cpArray.SetSize(cpArray.Size + (lNumRows * lNumColumns));
        }

        //! Constructors that produce a new Iw2DOffsetArray based on an offset of the lOffset starting from 0+lNumRows*lNumColumns
        public Iw2DOffsetArray(int lOffset, int lNumRows, int lNumColumns, IwTArray<TYPE> cpArray)
        {
            m_lOffset = lOffset;
            m_lNumberRows = lNumRows;
            m_lNumberColumns = lNumColumns;
            m_vArray = cpArray;
        }

        //! Access to the base array in its entirety
        public IwTArray<TYPE> BaseArray
        {
            get
            {
                return m_vArray;
            }
        }

        //! Access to the base array in its entirety
        public TYPE[] BaseDataArray
        {
            get
            {
                return m_vArray.m_pData;
            }
        }

        public int Offset
        {
            get
            {
                return m_lOffset;
            }
        }

        //! Access to number of columns
        public int NumberColumns
        {
            get
            {
                return m_lNumberColumns;
            }
        }

        //! Acess to number of rows
        public int NumberRows
        {
            get
            {
                return m_lNumberRows;
            }
        }

        //! Return the element of a point in the offset array
        public TYPE this[int rowIndex, int columnIndex]
        {
            get
            {
                return m_vArray.m_pData[m_lOffset + rowIndex * m_lNumberColumns + columnIndex];
            }
            set
            {
                m_vArray.m_pData[m_lOffset + rowIndex * m_lNumberColumns + columnIndex] = value;
            }
        }
    }
}
