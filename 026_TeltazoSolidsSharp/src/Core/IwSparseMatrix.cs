using System;

namespace Teltazo.SolidsSharp.Core
{
    /// <summary>
    /// A single entry of a sparse row
    /// </summary>
    public struct IwSparseElement
    {
        /// <summary>
        /// column
        /// </summary>
        public int Col;

        /// <summary>
        /// entry
        /// </summary>
        public double Entry;

        public IwSparseElement(int column, double entry)
        {
            Col = column;
            Entry = entry;
        }
    }

    /// <summary>
    /// A simple sparse row with collection of elements
    /// </summary>
    public class IwSparseRow
    {
        public IwTArray<IwSparseElement> Data = new IwTArray<IwSparseElement>(4);
        public IwSparseRow() { }
        /// <summary>
        /// Linear search, which is fine because rows stay short. Output and foundIndex are only
        /// meaningful when the result is true.
        /// </summary>
        public bool FindElement(int Col, out IwSparseElement Output, out int foundIndex)
        {
            foundIndex = 0;
            bool Result = false;
            Output = new IwSparseElement();
            for (int i = 0; i < Data.Size && !Result; ++i)
            {
                IwSparseElement Element = Data[i];
                if (Element.Col == Col)
                {
                    foundIndex = i;
                    Result = true;
                    Output = Data[i];
                }
            }
            return Result;
        }
    }

    /// <summary>
    /// A simple sparse matrix based on an array of rows
    /// </summary>
    public class IwSparseMatrix
    {
        public IwTArray<IwSparseRow> Rows;
        private int _size;

        public IwSparseMatrix(int size)
        {
            Init(size);
        }

        public void Init(int size)
        {
            this._size = size;
            // One empty row is created per index, so the matrix is square with _size rows.
            Rows = new IwTArray<IwSparseRow>(_size, _size);
            for (int i = 0; i < Rows.Size; ++i)
            {
                Rows[i] = new IwSparseRow();
            }
        }

        /// <summary>
        /// A repeated (Row, Col) pair is added onto the existing entry instead of being duplicated,
        /// which lets fitting code accumulate contributions. The column bound only produces a
        /// message; an out-of-range Row is not checked.
        /// </summary>
        public void PushElement(int Row, int Col, double entry)
        {
            if (Col >= _size)
                IwAssert.Message("Sparse Matrix Col greater than _size");

            IwSparseElement Element;
            int Index;
            if (Rows[Row].FindElement(Col, out Element, out Index))
            {
                Element.Entry += entry;
                Rows[Row].Data[Index] = Element;
                return;
            }
            IwSparseElement element = new IwSparseElement(Col, entry);
            element.Col = Col;
            element.Entry = entry;
            Rows[Row].Data.Add(element);
        }

        public void Transpose(IwSparseMatrix O)
        {
            // Init rebuilds the rows, giving O the same size. Since elements are pushed into row
            // Col, duplicates merge there as well.
            O.Rows.ReSet();
            O.Init(this._size);
            for (int i = 0; i < Rows.Size; ++i)
            {
                for (int j = 0; j < Rows[i].Data.Size; ++j)
                {
                    IwSparseElement Element = Rows[i].Data[j];
                    O.PushElement(Element.Col, i, Element.Entry);
                }
            }
        }

        /// <summary>
        /// Output is resized to V's length and one row is used per output entry, so the matrix must
        /// have at least V.Size rows and every column must be below V.Size.
        /// </summary>
        public static void Multiply(IwTArray<double> Output, IwSparseMatrix M, IwTArray<double> V)
        {
            if (Output.Size != V.Size)
                Output.SetSize(V.Size);
            for (int i = 0; i < Output.Size; ++i)
            {
                double Entry = 0.0;
                for (int j = 0; j < M.Rows[i].Data.Size; ++j)
                {
                    IwSparseElement Element = M.Rows[i].Data[j];
                    Entry += Element.Entry * V[Element.Col];
                }
                Output[i] = Entry;
            }
        }

        /// <summary>
        /// Output must already be at least as long as V; it is not resized here.
        /// </summary>
        public static void Multiply(IwTArray<double> Output, double D, IwTArray<double> V)
        {
            for (int i = 0; i < V.Size; ++i)
                Output[i] = V[i] * D;
        }

        public static void Multiply(IwTArray<double> Output, IwTArray<double> V, double D)
        {
            Multiply(Output, D, V);
        }

        /// <summary>
        /// Dot product over L's length, so R must be at least as long as L.
        /// </summary>
        public static double Multiply(IwTArray<double> L, IwTArray<double> R)
        {
            double Result = 0;
            for (int i = 0; i < L.Size; ++i)
                Result += L[i] * R[i];
            return Result;
        }

        /// <summary>
        /// Output and R must be at least as long as L. Output may be the same array as L or R
        /// because each entry is read before it is written.
        /// </summary>
        public static void Add(IwTArray<double> Output, IwTArray<double> L, IwTArray<double> R)
        {
            for (int i = 0; i < L.Size; ++i)
                Output[i] = L[i] + R[i];
        }

        public static void Subtract(IwTArray<double> Output, IwTArray<double> L, IwTArray<double> R)
        {
            for (int i = 0; i < L.Size; ++i)
                Output[i] = L[i] - R[i];
        }

        public static void Scale(IwTArray<double> L, double dScale)
        {
            for (int i = 0; i < L.Size; ++i)
                L[i] = L[i] * dScale;
        }
    }
}
