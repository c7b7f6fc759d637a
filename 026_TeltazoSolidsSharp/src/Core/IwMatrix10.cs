/*
 * Holds a matrix of at most 10 by 10 in a fixed 10 by 10 backing array, and inverts it or solves a
 * linear system through an LU decomposition with scaled partial pivoting. Invert and
 * SolveLinearSystem each copy this matrix into a thread-static scratch matrix, call LUDecompose on
 * that copy, and then call SolveWithLUMatrix with the recorded row swaps. The scratch objects and
 * the scaling array are allocated once per thread and reused by later calls, so a call only
 * touches scratch data of its own thread. Both entry points return 0 on success and 1 when
 * decomposition or solving fails.
 */
using System;
using System.Text;



namespace Teltazo.SolidsSharp.Core
{
    public class IwMatrix10 : IwMatrix
    {
        /////////////////////IwMatrix10INTERN/////////////////////////*+*/

        [ThreadStatic] 
        private static IwMatrix10 m_pMatrix;

        /// <summary>
        /// Right-hand side column for Invert; it is also passed as the output of the solve, so each
        /// column of the inverse comes back in it.
        /// </summary>
        [ThreadStatic] 
        private static IwTArray<double> m_pOutArray;

        /// <summary>
        /// Row-swap record filled by LUDecompose during Invert.
        /// </summary>
        [ThreadStatic] 
        private static int[] m_plIndex;

        /// <summary>
        /// Per-row reciprocal of the largest absolute entry, filled by LUDecompose and shared by
        /// both decomposing paths of the thread.
        /// </summary>
        [ThreadStatic] 
        private static double[] m_pdScaling;

        /// <summary>
        /// Scratch pair for SolveLinearSystem, kept apart from Invert's so neither path overwrites
        /// the other's copy.
        /// </summary>
        [ThreadStatic] 
        private static IwMatrix10 m_pLUDecomp;

        [ThreadStatic] 
        private static int[] m_plLUDecompIndices;



        /////////////////////IwMatrix10CONST/////////////////////////*+*/

        public IwMatrix10(int lNumRows, int lNumColumns)
        {
          Init(lNumRows, lNumColumns);
        }

        public IwMatrix10(IwMatrix10 crSource)
        {
          Init(crSource);
        }

        /////////////////////IwMatrix10INIT/////////////////////////*+*/

        public void Init(IwMatrix10 crSource)
        {
          // Only the logical size and the used top-left block are copied; cells beyond it keep
          // whatever this instance held before.
          m_lNumberRows = crSource.m_lNumberRows;
          m_lNumColumns = crSource.m_lNumColumns;

          IwAssert.IsTrue(m_lNumberRows > 0 && m_lNumColumns > 0);

          //these numbers are max dimensions per class because
          //arrays are fixed size.

          IwAssert.IsTrue(m_lNumberRows <= 10 && m_lNumColumns <= 10);

          // Storage is allocated at the full 10 by 10 once and reused by later Init calls, so
          // resizing never reallocates.
          if (m_ppdM == null)
            m_ppdM = AllocateMatrix(10, 10);

          for (int i = 0; i < m_lNumberRows; i++)
            for (int j = 0; j < m_lNumColumns; j++)
              m_ppdM[i][j] = crSource.m_ppdM[i][j];

        }


        public void Init(int lNumRows, int lNumColumns)
        {
          IwAssert.IsTrue(lNumRows > 0 && lNumColumns > 0);
          IwAssert.IsTrue(lNumRows <= 10 && lNumColumns <= 10);

          // Only the logical size changes; existing entries are not cleared, so a reused instance
          // keeps its earlier values.
          m_lNumColumns = lNumColumns;
          m_lNumberRows = lNumRows;

          if (m_ppdM == null)
            m_ppdM = AllocateMatrix(10, 10);

        }  


        /////////////////////G E N E R A L//////////////////////////*+*/

        public Int32 Invert()
        {
          Int32 lStatus;

          // Only square matrices can be inverted

          if (m_lNumberRows != m_lNumColumns)
            IwAssert.Fails();

          // Initialize static controls

          if (m_pMatrix == null)
          {
            m_pMatrix = new IwMatrix10(10, 10);
            m_pOutArray = new IwTArray<double>(10);
            m_plIndex = new Int32[10];
          }

          IwMatrix10 pMatrix = m_pMatrix;
          // Decomposing the copy leaves this matrix unchanged until the inverse columns are
          // written back below.
          pMatrix.Init(this);

          IwTArray<double> pOutArray = m_pOutArray;
          pOutArray.SetSize(m_lNumberRows);

          Int32[] plIndex = m_plIndex;

          // Perform the decomposition

          lStatus = pMatrix.LUDecompose(plIndex);

          // On failure this matrix is left unchanged.
          if (lStatus != 0)
            return 1;

          // Process on a column by column basis

          for (int lCol = 0; lCol < m_lNumberRows; lCol++)
          {
            // Build Full RHS column

            for (int lRow = 0; lRow < m_lNumberRows; lRow++)
              pOutArray[lRow] = 0;

            // Solving against the unit vector for column lCol yields column lCol of the inverse;
            // for a 2 by 2 matrix, lCol 1 solves against (0, 1).
            pOutArray[lCol] = 1.0;

            // Solve decompposed system

            lStatus = pMatrix.SolveWithLUMatrix(plIndex, pOutArray, pOutArray);

            if (lStatus != 0)
              return 1;

            // Load colummn of inverse

            for (int lRow = 0; lRow < m_lNumberRows; lRow++)
              m_ppdM[lRow][lCol] = pOutArray[lRow];
          }

          return 0;
        }


        /////////////////////IwMatrix10LUD//////////////////////////*+*/

        public Int32 LUDecompose(Int32[] plIndx) 
        {

          double[] dScales;

          // Only square matrices can be decomposed

          if (m_lNumberRows != m_lNumColumns)
            IwAssert.Fails();

          if (m_pdScaling == null)
            m_pdScaling = new Double[10];


          // shorthand
          dScales = m_pdScaling;

          // compute the scales
          double[][] ppdData = m_ppdM;
          // Each row's scale is 1 over its largest absolute entry, e.g. row (2, -8, 4) gives 1/8 =
          // 0.125, so pivot candidates are compared relative to their row's size.
          for (int lRow = 0; lRow < m_lNumberRows; lRow++)
          {
            double dMax = 0.0;
            for (int lCol = 0; lCol < m_lNumColumns; lCol++)
            {
              double dAbsVal = Math.Abs(ppdData[lRow][lCol]);

              if (dMax < dAbsVal)
                dMax = dAbsVal;
            }

            // A row whose entries are all below 1e-24 in absolute value makes the decomposition
            // fail.
            if (dMax < 1e-24)
              return 1;

            dScales[lRow] = 1.0 / dMax;
          }


          // Crout's method, column by column: the first loop finishes the entries above the
          // diagonal, the second computes those on and below it while tracking the best scaled
          // pivot.
          for (int j = 0; j < m_lNumColumns; j++)
          {
            double dMax, dPivot;

            int k;
            int i = 0;
            for (; i < j; i++)
            {
              double dSum = ppdData[i][j];
              for (int p = 0; p < i; p++)
                dSum -= ppdData[i][p] * ppdData[p][j];

              ppdData[i][j] = dSum;
            }

            dMax = 0.0;
            k = 0;

            for (i = j; i < m_lNumberRows; i++)
            {
              double dSum = ppdData[i][j];

              for (int p = 0; p < j; p++)
                dSum -= ppdData[i][p] * ppdData[p][j];

              ppdData[i][j] = dSum;

              dPivot = dScales[i] * Math.Abs(dSum);

              // With >= a tie goes to the later row. Example: column-0 values 2 and 3 with scales
              // 1/8 and 1/3 give 0.25 and 1.0, so row 1 becomes the pivot.
              if (dPivot >= dMax)
              {
                dMax = dPivot;
                k = i;
              }
            }

            // Whole rows are swapped, including finished L entries, and row j's old scale follows
            // its row to position k.
            if (j != k)
            {
              for (int i2 = 0; i2 < m_lNumberRows; i2++)
              {
                double dSwap = ppdData[k][i2];
                ppdData[k][i2] = ppdData[j][i2];
                ppdData[j][i2] = dSwap;
              }

              dScales[k] = dScales[j];
            }

            // plIndx[j] records which row was swapped with j at step j, for SolveWithLUMatrix to
            // use with this same decomposition.
            plIndx[j] = k;

            if (Math.Abs(ppdData[j][j]) < 1e-24)
            {
              // gets at singularity, add small number as a work around
              ppdData[j][j] = 1e-12;
            }

            // Entries below the pivot are divided by it to become the L multipliers; the last
            // column has none. Afterwards U sits on and above the diagonal and L below it, with an
            // implied unit diagonal.
            if (j != m_lNumberRows - 1)
            {
              double dScale = 1.0 / ppdData[j][j];

              for (int z = j + 1; z < m_lNumColumns; z++)
              {
                ppdData[z][j] *= dScale;
              }
            }
          }

          return 0;
        }


        public Int32 SolveLinearSystem(IwTArray<double> crRightHandSide, IwTArray<double> rSolutionVector )
        { 


          Int32 lStatus;

          // Only square matrices can be handled

          if (m_lNumberRows != m_lNumColumns)
          {
            IwAssert.Fails();
          }

          // The right-hand side must match the size exactly, while the solution vector is resized
          // to fit.
          if (crRightHandSide.Size != m_lNumberRows)
          {
            IwAssert.Fails();
          }

          if (rSolutionVector.Size != m_lNumberRows)
          {
            rSolutionVector.SetSize(m_lNumberRows);
          }

          if (m_pLUDecomp == null)
          {
            m_pLUDecomp = new IwMatrix10(10, 10);
            m_plLUDecompIndices = new Int32[10];
          }

          IwMatrix10 pMatrix = m_pLUDecomp;
          // The decomposition works on the scratch copy, so this matrix keeps its values.
          pMatrix.Init(this);

          Int32[] plIndex = m_plLUDecompIndices;


          // Perform decomposition

          lStatus = pMatrix.LUDecompose(plIndex);

          if (lStatus != 0)
            return 1;


          // Do row vector calculation

          lStatus = pMatrix. SolveWithLUMatrix(plIndex, crRightHandSide, rSolutionVector);

          if (lStatus != 0)
            return 1;

          return 0;
        }

        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            // Output looks like "rows=2, cols=2" followed by one line per row such as
            // "row[0][1][0] ".
            builder.AppendFormat("rows={0}, cols={1}", this.NumberRows, this.NumberColumns).AppendLine();


            for (int row = 0; row < this.NumberRows; row++)
            {
                builder.AppendFormat("row[{0}]", row);
                for (int col = 0; col < this.NumberColumns; col++)
                {
                    builder.AppendFormat("[{0}]", m_ppdM[row][col]);
                }
                builder.AppendLine(" ");
            }
            return builder.ToString();
        }

    }
}
