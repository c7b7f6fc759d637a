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

        /// <summary>
        /// The nonzero entries of a square nested matrix. Each entry stands for a lBlockRows x
        /// lBlockColumns diagonal block of the full system (3 x 3 when x, y and z are solved with
        /// the same matrix), so the coordinates are solved one by one with this matrix.
        /// </summary>
        public IwSparseMatrix(IwNestedMatrix crMatrix, int lBlockRows, int lBlockColumns)
        {
            Init(crMatrix.NumberRows);
            int nestRows = crMatrix.m_lNestRows;
            int nestColumns = crMatrix.m_lNestColumns;
            for (int blockRow = 0; blockRow < crMatrix.m_ppdM.GetLength(0); blockRow++)
            {
                for (int blockColumn = 0; blockColumn < crMatrix.m_ppdM.GetLength(1); blockColumn++)
                {
                    double[,] block = crMatrix.m_ppdM[blockRow, blockColumn];
                    if (block == null)
                        continue;
                    for (int i = 0; i < nestRows; i++)
                    {
                        int row = blockRow * nestRows + i;
                        if (row >= _size)
                            break;
                        for (int j = 0; j < nestColumns; j++)
                        {
                            int col = blockColumn * nestColumns + j;
                            if (col < _size && block[i, j] != 0.0)
                                PushElement(row, col, block[i, j]);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Solves this x = b for the three right-hand sides into the three solutions (resized to
        /// fit). True when all three are solved. The variational fits this serves weigh their
        /// constraints as penalties ten orders above the other entries, so the banded system is
        /// solved directly, by elimination.
        /// </summary>
        public bool SolveBiCGStab(IwTArray<double> crBX, IwTArray<double> crBY, IwTArray<double> crBZ,
            IwTArray<double> rX, IwTArray<double> rY, IwTArray<double> rZ)
        {
            bool bSolvedX = SolveBanded(crBX, rX);
            bool bSolvedY = SolveBanded(crBY, rY);
            bool bSolvedZ = SolveBanded(crBZ, rZ);
            return bSolvedX && bSolvedY && bSolvedZ;
        }

        /// <summary>
        /// Gaussian elimination within the band of the rows' entries, without pivoting (the
        /// fitting matrices are symmetric positive definite).
        /// </summary>
        private bool SolveBanded(IwTArray<double> crB, IwTArray<double> rX)
        {
            int n = _size;
            int w = 0;
            for (int i = 0; i < n; i++)
                for (int j = 0; j < Rows[i].Data.Size; j++)
                    w = Math.Max(w, Math.Abs(Rows[i].Data[j].Col - i));
            // Row i holds columns i - w .. i + w at offsets 0 .. 2w.
            double[,] band = new double[n, 2 * w + 1];
            double[] b = new double[n];
            for (int i = 0; i < n; i++)
            {
                b[i] = crB[i];
                for (int j = 0; j < Rows[i].Data.Size; j++)
                    band[i, Rows[i].Data[j].Col - i + w] += Rows[i].Data[j].Entry;
            }
            for (int k = 0; k < n; k++)
            {
                double pivot = band[k, w];
                if (pivot == 0.0)
                    return false;
                for (int i = k + 1; i <= Math.Min(n - 1, k + w); i++)
                {
                    double factor = band[i, k - i + w] / pivot;
                    if (factor == 0.0)
                        continue;
                    for (int j = k; j <= Math.Min(n - 1, k + w); j++)
                        band[i, j - i + w] -= factor * band[k, j - k + w];
                    b[i] -= factor * b[k];
                }
            }
            rX.ReSet();
            rX.SetSize(n);
            for (int i = n - 1; i >= 0; i--)
            {
                double sum = b[i];
                for (int j = i + 1; j <= Math.Min(n - 1, i + w); j++)
                    sum -= band[i, j - i + w] * rX[j];
                rX[i] = sum / band[i, w];
            }
            return true;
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
