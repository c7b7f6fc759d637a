/*
 * Stores a matrix sparsely as a grid of dense blocks, each m_lNestRows by m_lNestColumns,
 * allocated only when a nonzero value is first written into them. The indexer maps a (row, column)
 * to a block by integer division and to a cell inside it by remainder, reading 0.0 for any cell of
 * a missing block. Add, Subtract, the static Scale and MultiplyVector test block presence directly
 * to skip missing blocks, while copying, in-place scaling and printing go through the indexer.
 * Because zero writes never allocate, results stay as sparse as their inputs, but an allocated
 * block is only released by Dispose.
 */
using System;
using System.Text;



namespace Teltazo.SolidsSharp.Core
{
    public class IwNestedMatrix : IwAObject
    {
        //////////////////////I w N e s t e d P// M a t r i x///////////////////*+*/

        public Int32 m_lNestRows;
        public Int32 m_lNestColumns;

        public Int32 m_lNumRows;
        public Int32 m_lNumColumns;

        /// <summary>
        /// Grid of blocks, indexed [block row, block column]; a null entry stands for a block of
        /// all zeros.
        /// </summary>
        public double[,][,] m_ppdM;


        public IwNestedMatrix() : base()
        {

        }

        /////////////////////I w N e s t e d P// M a t r i x/////////////////////*+*/
        public IwNestedMatrix(Int32 lNumRows, Int32 lNumColumns, Int32 lNestRows, Int32 lNestColumns)
          : base()
        {

          IwAssert.IsTrue(lNumRows > 0 && lNumColumns > 0);

          m_lNumColumns = lNumColumns;
          m_lNumRows = lNumRows;

          m_lNestRows = lNestRows;
          m_lNestColumns = lNestColumns;

          // One extra block per dimension is reserved beyond the integer quotient. Example: 10
          // rows in blocks of 4 gives 10/4+1 = 3 block rows covering rows 0 to 11; 8 rows also
          // gives 3, with the last block row unused.
          int nestedArrays = (m_lNumRows/m_lNestRows+1);
          int colNestedArrays = (m_lNumColumns/m_lNestColumns+1);

          m_ppdM = new double[nestedArrays, colNestedArrays][,];

        }
        protected override void Dispose(bool disposing)
        {
            // Repeat calls do nothing, and base.Dispose runs only on the first call.
            if (!this.IsDisposed)
            {
              if (disposing)
              {
                // The grid is walked with the same size formula as the constructor, dropping each
                // block and then the grid itself.
                int nestedArrays = (m_lNumRows/m_lNestRows+1);
                int colNestedArrays = (m_lNumColumns/m_lNestColumns+1);

                for (int nestedArrRow=0;nestedArrRow<nestedArrays;nestedArrRow++)
                {
                  for (int nestedArrCol=0;nestedArrCol<colNestedArrays;nestedArrCol++)
                  {
                    m_ppdM[nestedArrRow,nestedArrCol] = null;
                  }
                }
                m_ppdM = null;
              }
              base.Dispose(disposing);
            }
        }

        public double this[int row, int column]
        {
            get
            {
                // Example with 4 by 4 blocks: (9, 5) maps to block (2, 1) and cell (1, 1).
                int row1 = row / m_lNestRows;
                int col1 = column / m_lNestColumns;
                double[,] dummyArr = m_ppdM[row1,col1];

                // A missing block reads as zero without being allocated.
                if (dummyArr == null)
                  return 0.0;

                int row2 = row % m_lNestRows;
                int col2 = column % m_lNestColumns;

                return dummyArr[row2,col2];
            }
            set
            {

                int row1 = row / m_lNestRows;
                int col1 = column / m_lNestColumns;
                double[,] dummyArr = m_ppdM[row1,col1];
                //if value is not 0 or array already exists, store it (allocating the array first if needed)
                if ((value != 0) || (dummyArr != null))
                {
                  // A block is only created here, and an existing block stores zeros in place
                  // rather than being released.
                  if (dummyArr == null)
                  {
                    dummyArr = new double[m_lNestRows,m_lNestColumns];
                    m_ppdM[row1,col1] = dummyArr;
                  }

                  int row2 = row % m_lNestRows;
                  int col2 = column % m_lNestColumns;

                  dummyArr[row2,col2] = value;  

                }//if ((value != 0) || (dummyArr != null))
            }
        }

        public Int32 NumberRows
        {
          get
          {
            return m_lNumRows;
          }
        }

        public Int32 NumberColumns
        {
          get
          {
            return m_lNumColumns;
          }
        }

        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendFormat("rows={0}, cols={1}", this.NumberRows, this.NumberColumns).AppendLine();


            for (int row = 0; row < this.NumberRows; row++)
            {
                builder.AppendFormat("row[{0}]", row);
                for (int col = 0; col < this.NumberColumns; col++)
                {
                    // Cells in missing blocks print as 0 because they are read through the
                    // indexer.
                    builder.AppendFormat("[{0}]", this[row,col]);
                }
                builder.AppendLine(" ");
            }
            return builder.ToString();
        }


        //*+*****************M u l t i p l y *** V e c*** t o o*** r*********+*//

        public void MultiplyVector( IwTArray<double> crVector, IwTArray<double> rResult)
        {
            // The vector must have one entry per column; rResult is rebuilt with Add in row order,
            // so it ends with one entry per row.
            if (crVector.Size != this.NumberColumns)
            {
                IwAssert.Fails();
            }

            rResult.ReSet();

            Int32 rows = this.NumberRows;
            Int32 cols = this.NumberColumns;

            for (Int32 row = 0; row < rows; row++)
            {
                // The block row depends only on the row, so it is computed once outside the column
                // loop.
                Int32 nestedRow = row/m_lNestRows;
        
                double answer = 0.0;
                for (Int32 col = 0; col < cols; col++)
                {
                Int32 nestedCol = col/m_lNestColumns;
                double[,] workArray = m_ppdM[nestedRow, nestedCol];

                // Missing blocks add nothing to the row sum, so only allocated blocks cost
                // multiplications.
                if (workArray != null)
                {
                  Int32 r = row%m_lNestRows;
                  Int32 c = col%m_lNestColumns;
                  answer += workArray[r, c] * crVector[col];
                }
                }     
                rResult.Add( answer );
            }
        }

        public void CopyMatrix(IwNestedMatrix copyResultMatrix)
        {
          // The destination must have the same size; its block sizes may differ since every cell
          // goes through the indexers. Zero source cells leave missing destination blocks
          // unallocated but overwrite cells of existing ones.
          if ((copyResultMatrix.NumberColumns != this.NumberColumns) ||
            (copyResultMatrix.NumberRows != this.NumberRows))
          {
            IwAssert.Fails();
          }
          for (Int32 row = 0; row < this.NumberRows; row++)
          {
            for (Int32 col = 0; col < this.NumberColumns; col++)
            {
              copyResultMatrix[row,col] = this[row,col];
            }
          }
        }

        //////////////////////H e l p e r // F u n c t i o n s////////////////////*+*/

        public static void Subtract(IwNestedMatrix a, IwNestedMatrix b, IwNestedMatrix result)
        {
            // All three matrices must have equal size. b is probed with a's block index, which
            // assumes a and b share block sizes; result is written through its indexer.
            if ((a.NumberRows != b.NumberRows) || (a.NumberRows != result.NumberRows) ||
                (b.NumberRows != result.NumberRows) || (a.NumberColumns != b.NumberColumns) ||
                (a.NumberColumns != result.NumberColumns) || (b.NumberColumns != result.NumberColumns))
            {
                IwAssert.Fails();
            }

            Int32 rows = a.NumberRows;
            Int32 cols = a.NumberColumns;

            for (Int32 row = 0; row < rows; row++)
            {
                Int32 row1 = row/a.m_lNestRows;
                
                for (Int32 col = 0; col < cols; col++)
                {
                  Int32 col1 = col/a.m_lNestColumns;
                  // Positions where a or b has an allocated block get the difference; elsewhere
                  // zero is written, which never allocates a block in result.
                  if ((a.m_ppdM[row1,col1] != null) || (b.m_ppdM[row1,col1] != null))
                  {
                    double temp1 = a[row,col];
                    double temp2 = b[row,col];
                    result[row,col] = temp1 - temp2;
                  }
                  else
                  {
                    result[row,col] = 0.0;
                  }
                }            
            }
        }

        public static void Add( IwNestedMatrix a, IwNestedMatrix b, IwNestedMatrix result)
        {


            // Same size rule as Subtract, and b is likewise probed with a's block index.
            if ((a.NumberRows != b.NumberRows) || (a.NumberRows != result.NumberRows) ||
                (b.NumberRows != result.NumberRows) || (a.NumberColumns != b.NumberColumns) ||
                (a.NumberColumns != result.NumberColumns) || (b.NumberColumns != result.NumberColumns))
            {
                IwAssert.Fails();
            }

            Int32 rows = a.NumberRows;
            Int32 cols = a.NumberColumns;

            

            for (Int32 row = 0; row < rows; row++)
            {
              Int32 row1 = row/a.m_lNestRows;
              for (int col = 0; col < cols; col++)
              {
                Int32 col1 = col/a.m_lNestColumns;
                // A position is summed when either operand has a block there, and zero is written
                // elsewhere. A zero is also stored, which never allocates a missing block in result.
                if ((a.m_ppdM[row1,col1] != null) || (b.m_ppdM[row1,col1] != null))
                {
                  // Example: a = 2 with b's block missing (read as 0) gives 2; a = 3 with b = -3
                  // gives 0, which lands only if result already has that block.
                  double temp = (a[row,col] + b[row,col]);
                  result[row,col] = temp;
                }
                else
                {
                  result[row,col] = 0.0;
                }

              }      
            }
        }

        public static void Scale(double dScale, IwNestedMatrix input, IwNestedMatrix result)
        {
            // Scaling by 0 writes zeros, which keep result's existing blocks allocated but never
            // create new ones.
            if ((input.NumberColumns != result.NumberColumns) ||
                (input.NumberRows != result.NumberRows))
            {
                IwAssert.Fails();
            }

            Int32 rows = input.NumberRows;
            Int32 cols = input.NumberColumns;

            for (Int32 row = 0; row < rows; row++)
            {
                Int32 row1 = row/input.m_lNestRows;
                for (Int32 col = 0; col < cols; col++)
                {
                  Int32 col1 = col/input.m_lNestColumns;
                  // Positions in missing input blocks are written as zero, which never allocates
                  // a block in result.
                  if (input.m_ppdM[row1,col1] != null)
                  {
                    result[row, col] = dScale * input[row, col];
                  }
                  else
                  {
                    result[row, col] = 0.0;
                  }
                }
            }
        }

        public void Scale(double dScale)
        {
            for (Int32 row = 0; row < this.NumberRows; row++)
            {
                for (Int32 col = 0; col < this.NumberColumns; col++)
                {

                // Cells in missing blocks read 0, so the product 0 is dropped and those blocks
                // stay unallocated; only allocated cells change in effect.
                this[row, col] = dScale * this[row, col];
                }
            }
        }

    
    }
}
