using System;

namespace Teltazo.SolidsSharp.Core
{
    /// <summary>
    /// Holds a grid of 3D points as three parallel scalar matrices of equal size, one for each
    /// coordinate.
    /// </summary>
    public class IwPointMatrix
    {
        // Matrix to keep vertex points

        private IwMatrix m_pMatrixX;

        private IwMatrix m_pMatrixY;

        private IwMatrix m_pMatrixZ;


        public IwPointMatrix(Int32 lNumRows, Int32 lNumColumns)
        {
            m_pMatrixX = new IwMatrix(lNumRows, lNumColumns);
            m_pMatrixY = new IwMatrix(lNumRows, lNumColumns);
            m_pMatrixZ = new IwMatrix(lNumRows, lNumColumns);
        }


        public IwVector3d GetAt(Int32 lRow, Int32 lCol)
        {
            IwVector3d result = new IwVector3d(
                m_pMatrixX.GetAt(lRow, lCol),
                m_pMatrixY.GetAt(lRow, lCol),
                m_pMatrixZ.GetAt(lRow, lCol));
            return result;
        }


        public void SetAt(Int32 lRow, Int32 lCol, IwVector3d crPoint)
        {
            m_pMatrixX.SetAt(lRow, lCol, crPoint.x);
            m_pMatrixY.SetAt(lRow, lCol, crPoint.y);
            m_pMatrixZ.SetAt(lRow, lCol, crPoint.z);
        }


        /// <summary>
        /// Computes pre * P * post for each coordinate separately: pre is 1 x m, the grid is m x n,
        /// post is n x 1, giving one point.
        /// </summary>
        public IwVector3d PrePostMultiply(IwMatrix crPre, IwMatrix crPost)
        {

          // IwMatrices row and col

          IwAssert.IsTrue(crPre.NumberRows == 1 && crPre.NumberColumns == m_pMatrixX.NumberRows);

          // Pre must have as many columns as the grid has rows, since pre times a grid with m
          // rows needs m columns.
          IwAssert.IsTrue(crPost.NumberRows == m_pMatrixX.NumberColumns && crPost.NumberColumns == 1);

          // Multiply it out, component wise


          IwMatrix MatrixTempX = new IwMatrix(1, m_pMatrixX.NumberColumns);
          // Temporaries are 1 x n because pre (1 x m) times grid (m x n) has n columns.
          IwMatrix MatrixTempY = new IwMatrix(1, m_pMatrixX.NumberColumns);
          IwMatrix MatrixTempZ = new IwMatrix(1, m_pMatrixX.NumberColumns);


          crPre.Multiply(m_pMatrixX, MatrixTempX);
          crPre.Multiply(m_pMatrixY, MatrixTempY);
          crPre.Multiply(m_pMatrixZ, MatrixTempZ);

          IwMatrix MatrixOutX = new IwMatrix(1, 1);
          IwMatrix MatrixOutY = new IwMatrix(1, 1);
          IwMatrix MatrixOutZ = new IwMatrix(1, 1);


          MatrixTempX.Multiply(crPost, MatrixOutX);
          MatrixTempY.Multiply(crPost, MatrixOutY);
          MatrixTempZ.Multiply(crPost, MatrixOutZ);

          IwVector3d crPoint;
          
          crPoint.x = MatrixOutX.GetAt(0, 0);
          crPoint.y = MatrixOutY.GetAt(0, 0);
          crPoint.z = MatrixOutZ.GetAt(0, 0);

          return crPoint;
        }

    }
}
