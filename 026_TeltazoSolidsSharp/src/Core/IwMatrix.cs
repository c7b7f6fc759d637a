using System;

namespace Teltazo.SolidsSharp.Core
{
	/// <summary>
	/// A dense matrix of doubles, read as m[row][column] or m[row, column]. As a 4x4 transform it
	/// acts on row vectors: a point p maps to [p 1] M, so rows 0..2 hold the (scaled) axes and
	/// row 3 the translation, as <see cref="IwAxis2Placement.GetIwMatrix"/> writes them.
	/// </summary>
	public class IwMatrix
	{
		/// <summary>
		/// Number of rows in use.
		/// </summary>
		protected int m_lNumberRows;

		/// <summary>
		/// Number of columns in use.
		/// </summary>
		protected int m_lNumColumns;

		/// <summary>
		/// The rows.
		/// </summary>
		protected double[][] m_ppdM;

		/// <summary>
		/// An empty matrix; subclasses set the size themselves.
		/// </summary>
		public IwMatrix()
		{
		}

		/// <summary>
		/// A rows x columns matrix of zeros.
		/// </summary>
		public IwMatrix(int lNumRows, int lNumColumns)
		{
			m_lNumberRows = lNumRows;
			m_lNumColumns = lNumColumns;
			m_ppdM = AllocateMatrix(lNumRows, lNumColumns);
		}

		/// <summary>
		/// A copy of the source.
		/// </summary>
		public IwMatrix(IwMatrix crSource) : this(crSource.m_lNumberRows, crSource.m_lNumColumns)
		{
			for (int i = 0; i < m_lNumberRows; i++)
				Array.Copy(crSource.m_ppdM[i], m_ppdM[i], m_lNumColumns);
		}

		/// <summary>
		/// The 3x3 matrix whose rows are the three vectors.
		/// </summary>
		public IwMatrix(IwVector3d crRow0, IwVector3d crRow1, IwVector3d crRow2) : this(3, 3)
		{
			IwVector3d[] rows = { crRow0, crRow1, crRow2 };
			for (int i = 0; i < 3; i++)
				for (int j = 0; j < 3; j++)
					m_ppdM[i][j] = rows[i][j];
		}

		/// <summary>
		/// Allocates rows x columns zeros.
		/// </summary>
		protected static double[][] AllocateMatrix(int lNumRows, int lNumColumns)
		{
			double[][] rows = new double[lNumRows][];
			for (int i = 0; i < lNumRows; i++)
				rows[i] = new double[lNumColumns];
			return rows;
		}

		public int NumberRows { get { return m_lNumberRows; } }

		public int NumberColumns { get { return m_lNumColumns; } }

		/// <summary>
		/// The row, to be indexed by column.
		/// </summary>
		public double[] this[int lRow]
		{
			get { return m_ppdM[lRow]; }
		}

		public double this[int lRow, int lColumn]
		{
			get { return m_ppdM[lRow][lColumn]; }
			set { m_ppdM[lRow][lColumn] = value; }
		}

		public double GetAt(int lRow, int lColumn)
		{
			return m_ppdM[lRow][lColumn];
		}

		public void SetAt(int lRow, int lColumn, double dValue)
		{
			m_ppdM[lRow][lColumn] = dValue;
		}

		/// <summary>
		/// Ones on the diagonal, zeros elsewhere.
		/// </summary>
		public void MakeIdentity()
		{
			for (int i = 0; i < m_lNumberRows; i++)
				for (int j = 0; j < m_lNumColumns; j++)
					m_ppdM[i][j] = i == j ? 1.0 : 0.0;
		}

		/// <summary>
		/// Writes this x other into the result (which may be neither operand's storage only if
		/// sized already; it is resized when its size differs).
		/// </summary>
		public void Multiply(IwMatrix crOther, IwMatrix rResult)
		{
			IwAssert.IsTrue(m_lNumColumns == crOther.m_lNumberRows);
			double[][] product = AllocateMatrix(m_lNumberRows, crOther.m_lNumColumns);
			for (int i = 0; i < m_lNumberRows; i++)
				for (int j = 0; j < crOther.m_lNumColumns; j++)
				{
					double sum = 0.0;
					for (int k = 0; k < m_lNumColumns; k++)
						sum += m_ppdM[i][k] * crOther.m_ppdM[k][j];
					product[i][j] = sum;
				}
			if (rResult.m_ppdM == null || rResult.m_lNumberRows != m_lNumberRows || rResult.m_lNumColumns != crOther.m_lNumColumns)
			{
				rResult.m_lNumberRows = m_lNumberRows;
				rResult.m_lNumColumns = crOther.m_lNumColumns;
				rResult.m_ppdM = product;
				return;
			}
			for (int i = 0; i < m_lNumberRows; i++)
				Array.Copy(product[i], rResult.m_ppdM[i], crOther.m_lNumColumns);
		}

		/// <summary>
		/// The product this x other as a new matrix.
		/// </summary>
		public IwMatrix Multiply(IwMatrix crOther)
		{
			IwMatrix result = new IwMatrix(m_lNumberRows, crOther.m_lNumColumns);
			Multiply(crOther, result);
			return result;
		}

		/// <summary>
		/// Writes this x vector (a column) into the result, which gets one entry per row.
		/// </summary>
		public void MultiplyVector(IwTArray<double> crVector, IwTArray<double> rResult)
		{
			IwAssert.IsTrue(crVector.Size == m_lNumColumns);
			double[] values = new double[m_lNumberRows];
			for (int i = 0; i < m_lNumberRows; i++)
			{
				double sum = 0.0;
				for (int k = 0; k < m_lNumColumns; k++)
					sum += m_ppdM[i][k] * crVector[k];
				values[i] = sum;
			}
			rResult.SetSize(m_lNumberRows);
			for (int i = 0; i < m_lNumberRows; i++)
				rResult[i] = values[i];
		}

		public void MultiplyAllElementsByValue(double dValue)
		{
			for (int i = 0; i < m_lNumberRows; i++)
				for (int j = 0; j < m_lNumColumns; j++)
					m_ppdM[i][j] *= dValue;
		}

		/// <summary>
		/// Adds the value to every element on the main diagonal.
		/// </summary>
		public void AddValueToDiagonal(double dValue)
		{
			for (int i = 0; i < Math.Min(m_lNumberRows, m_lNumColumns); i++)
				m_ppdM[i][i] += dValue;
		}

		/// <summary>
		/// this + other as a new matrix.
		/// </summary>
		public IwMatrix CreateAdd(IwMatrix crOther)
		{
			IwMatrix result = new IwMatrix(this);
			for (int i = 0; i < m_lNumberRows; i++)
				for (int j = 0; j < m_lNumColumns; j++)
					result.m_ppdM[i][j] += crOther.m_ppdM[i][j];
			return result;
		}

		/// <summary>
		/// this - other as a new matrix.
		/// </summary>
		public IwMatrix CreateSubtract(IwMatrix crOther)
		{
			IwMatrix result = new IwMatrix(this);
			for (int i = 0; i < m_lNumberRows; i++)
				for (int j = 0; j < m_lNumColumns; j++)
					result.m_ppdM[i][j] -= crOther.m_ppdM[i][j];
			return result;
		}

		/// <summary>
		/// Inverts a square matrix in place by Gauss-Jordan elimination with partial pivoting.
		/// Returns false, leaving the matrix unchanged, when it is singular.
		/// </summary>
		public bool Invert()
		{
			int n = m_lNumberRows;
			if (n != m_lNumColumns)
			{
				IwAssert.Fails();
				return false;
			}
			double[][] a = AllocateMatrix(n, n);
			double[][] inv = AllocateMatrix(n, n);
			double maxAbs = 0.0;
			for (int i = 0; i < n; i++)
			{
				Array.Copy(m_ppdM[i], a[i], n);
				inv[i][i] = 1.0;
				for (int j = 0; j < n; j++)
					maxAbs = Math.Max(maxAbs, Math.Abs(a[i][j]));
			}
			double singular = 1e-14 * Math.Max(maxAbs, 1e-300);
			for (int col = 0; col < n; col++)
			{
				int pivot = col;
				for (int row = col + 1; row < n; row++)
					if (Math.Abs(a[row][col]) > Math.Abs(a[pivot][col]))
						pivot = row;
				if (Math.Abs(a[pivot][col]) <= singular)
					return false;
				if (pivot != col)
				{
					IwMath.Swap(ref a[pivot], ref a[col]);
					IwMath.Swap(ref inv[pivot], ref inv[col]);
				}
				double scale = 1.0 / a[col][col];
				for (int j = 0; j < n; j++)
				{
					a[col][j] *= scale;
					inv[col][j] *= scale;
				}
				for (int row = 0; row < n; row++)
				{
					if (row == col)
						continue;
					double factor = a[row][col];
					if (factor == 0.0)
						continue;
					for (int j = 0; j < n; j++)
					{
						a[row][j] -= factor * a[col][j];
						inv[row][j] -= factor * inv[col][j];
					}
				}
			}
			m_ppdM = inv;
			return true;
		}

		/// <summary>
		/// Solves this x = rhs for a square matrix into the solution (resized to fit). Returns
		/// Error when the matrix is singular.
		/// </summary>
		public IwStatus SolveLinearSystem(IwTArray<double> crRightHandSide, IwTArray<double> rSolutionVector)
		{
			IwMatrix inverse = new IwMatrix(this);
			if (!inverse.Invert())
				return IwStatus.Error;
			inverse.MultiplyVector(crRightHandSide, rSolutionVector);
			return IwStatus.Success;
		}

		/// <summary>
		/// The least-squares solution x of this x = rhs (more rows than columns), from the normal
		/// equations (AᵀA) x = Aᵀ rhs. Null when AᵀA is singular.
		/// </summary>
		public IwTArray<double> SolveLeastSquaresMatrix(IwTArray<double> crRightHandSide)
		{
			int n = m_lNumColumns;
			IwMatrix normal = new IwMatrix(n, n);
			IwTArray<double> rhs = new IwTArray<double>();
			for (int i = 0; i < n; i++)
			{
				double sum = 0.0;
				for (int k = 0; k < m_lNumberRows; k++)
					sum += m_ppdM[k][i] * crRightHandSide[k];
				rhs.Add(sum);
				for (int j = 0; j < n; j++)
				{
					double dot = 0.0;
					for (int k = 0; k < m_lNumberRows; k++)
						dot += m_ppdM[k][i] * m_ppdM[k][j];
					normal.m_ppdM[i][j] = dot;
				}
			}
			IwTArray<double> solution = new IwTArray<double>();
			if (normal.SolveLinearSystem(rhs, solution) != IwStatus.Success)
				return null;
			return solution;
		}

		/// <summary>
		/// Solves with a matrix that holds the LU decomposition made by
		/// <see cref="IwMatrix10.LUDecompose"/> (unit lower part below the diagonal, upper part on
		/// and above it, row swaps in the index). The right-hand side and the solution may be the
		/// same array. Returns 0.
		/// </summary>
		public int SolveWithLUMatrix(int[] plIndex, IwTArray<double> crRightHandSide, IwTArray<double> rSolutionVector)
		{
			int n = m_lNumberRows;
			double[] b = new double[n];
			for (int i = 0; i < n; i++)
				b[i] = crRightHandSide[i];
			int firstNonZero = -1;
			for (int i = 0; i < n; i++)
			{
				int ip = plIndex[i];
				double sum = b[ip];
				b[ip] = b[i];
				if (firstNonZero >= 0)
				{
					for (int j = firstNonZero; j < i; j++)
						sum -= m_ppdM[i][j] * b[j];
				}
				else if (sum != 0.0)
				{
					firstNonZero = i;
				}
				b[i] = sum;
			}
			for (int i = n - 1; i >= 0; i--)
			{
				double sum = b[i];
				for (int j = i + 1; j < n; j++)
					sum -= m_ppdM[i][j] * b[j];
				b[i] = sum / m_ppdM[i][i];
			}
			if (rSolutionVector.Size != n)
				rSolutionVector.SetSize(n);
			for (int i = 0; i < n; i++)
				rSolutionVector[i] = b[i];
			return 0;
		}

		/// <summary>
		/// The determinant of the leading 3x3 block.
		/// </summary>
		public void Compute3x3Determinant(out double rdDeterminant)
		{
			double[][] m = m_ppdM;
			rdDeterminant = m[0][0] * (m[1][1] * m[2][2] - m[1][2] * m[2][1])
				- m[0][1] * (m[1][0] * m[2][2] - m[1][2] * m[2][0])
				+ m[0][2] * (m[1][0] * m[2][1] - m[1][1] * m[2][0]);
		}

		/// <summary>
		/// Eigenvalues and unit eigenvectors of a symmetric 3x3 matrix (Jacobi rotations), largest
		/// eigenvalue first. rlRootCount is the number of distinct eigenvalues (3, 2 for a double
		/// one, 1 when all are equal), or 0 when the iteration does not converge.
		/// </summary>
		public void Compute3x3EigenVectors(out int rlRootCount, double[] rEigenValues, IwVector3d[] rEigenVectors)
		{
			double[,] a = new double[3, 3];
			double[,] v = { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };
			double scale = 0.0;
			for (int i = 0; i < 3; i++)
				for (int j = 0; j < 3; j++)
				{
					a[i, j] = m_ppdM[i][j];
					scale = Math.Max(scale, Math.Abs(a[i, j]));
				}
			bool converged = false;
			for (int sweep = 0; sweep < 50 && !converged; sweep++)
			{
				double off = Math.Abs(a[0, 1]) + Math.Abs(a[0, 2]) + Math.Abs(a[1, 2]);
				if (off <= 1e-15 * Math.Max(scale, 1e-300))
				{
					converged = true;
					break;
				}
				for (int p = 0; p < 2; p++)
					for (int q = p + 1; q < 3; q++)
					{
						if (a[p, q] == 0.0)
							continue;
						double theta = (a[q, q] - a[p, p]) / (2.0 * a[p, q]);
						double t = Math.Sign(theta) / (Math.Abs(theta) + Math.Sqrt(theta * theta + 1.0));
						if (theta == 0.0)
							t = 1.0;
						double c = 1.0 / Math.Sqrt(t * t + 1.0);
						double s = t * c;
						for (int k = 0; k < 3; k++)
						{
							double akp = a[k, p];
							double akq = a[k, q];
							a[k, p] = c * akp - s * akq;
							a[k, q] = s * akp + c * akq;
						}
						for (int k = 0; k < 3; k++)
						{
							double apk = a[p, k];
							double aqk = a[q, k];
							a[p, k] = c * apk - s * aqk;
							a[q, k] = s * apk + c * aqk;
						}
						for (int k = 0; k < 3; k++)
						{
							double vkp = v[k, p];
							double vkq = v[k, q];
							v[k, p] = c * vkp - s * vkq;
							v[k, q] = s * vkp + c * vkq;
						}
					}
			}
			int[] order = { 0, 1, 2 };
			Array.Sort(order, (x, y) => a[y, y].CompareTo(a[x, x]));
			for (int i = 0; i < 3; i++)
			{
				int k = order[i];
				rEigenValues[i] = a[k, k];
				IwVector3d vector = new IwVector3d(v[0, k], v[1, k], v[2, k]);
				vector.UnitizeIfNonZero();
				rEigenVectors[i] = vector;
			}
			if (!converged)
			{
				rlRootCount = 0;
				return;
			}
			double tol = 1e-12 * Math.Max(scale, 1e-300);
			rlRootCount = 1;
			if (rEigenValues[0] - rEigenValues[1] > tol)
				rlRootCount++;
			if (rEigenValues[1] - rEigenValues[2] > tol)
				rlRootCount++;
		}

		/// <summary>
		/// Maps a point as a row vector: [p 1] M, divided by the fourth coordinate when it is not 1.
		/// </summary>
		public IwVector3d TransformPoint(IwVector3d crPoint)
		{
			double[][] m = m_ppdM;
			double x = crPoint.x * m[0][0] + crPoint.y * m[1][0] + crPoint.z * m[2][0] + m[3][0];
			double y = crPoint.x * m[0][1] + crPoint.y * m[1][1] + crPoint.z * m[2][1] + m[3][1];
			double z = crPoint.x * m[0][2] + crPoint.y * m[1][2] + crPoint.z * m[2][2] + m[3][2];
			double w = crPoint.x * m[0][3] + crPoint.y * m[1][3] + crPoint.z * m[2][3] + m[3][3];
			if (w != 1.0 && w != 0.0)
				return new IwVector3d(x / w, y / w, z / w);
			return new IwVector3d(x, y, z);
		}

		/// <summary>
		/// Reads a 4x4 transform back into a placement: row 3 is the origin, the lengths of rows
		/// 0..2 the scale and their directions the axes.
		/// </summary>
		public void GetPlacementWithScale(ref IwAxis2Placement rPlacement)
		{
			IwVector3d[] axes = new IwVector3d[3];
			IwVector3d scale = new IwVector3d();
			for (int i = 0; i < 3; i++)
			{
				axes[i] = new IwVector3d(m_ppdM[i][0], m_ppdM[i][1], m_ppdM[i][2]);
				scale[i] = axes[i].Length();
				axes[i].UnitizeIfNonZero();
			}
			rPlacement = new IwAxis2Placement(new IwVector3d(m_ppdM[3][0], m_ppdM[3][1], m_ppdM[3][2]), axes[0], axes[1], axes[2]);
			rPlacement.Scale = scale;
		}

		/// <summary>
		/// The 4x4 transform scaling x, y and z by the vector's coordinates.
		/// </summary>
		public static IwMatrix GetScaleMatrix(IwVector3d crScale)
		{
			IwMatrix result = new IwMatrix(4, 4);
			result.m_ppdM[0][0] = crScale.x;
			result.m_ppdM[1][1] = crScale.y;
			result.m_ppdM[2][2] = crScale.z;
			result.m_ppdM[3][3] = 1.0;
			return result;
		}

		/// <summary>
		/// The power-basis coefficients of the Bernstein polynomials of the degree: row k holds
		/// those of B(k, degree), so rM[k][j] = (-1)^(j-k) C(degree, k) C(degree-k, j-k) for j &gt;= k.
		/// </summary>
		public static void ComputeBernsteinMatrix(int lDegree, out double[][] rM)
		{
			rM = new double[lDegree + 1][];
			for (int k = 0; k <= lDegree; k++)
			{
				rM[k] = new double[lDegree + 1];
				for (int j = k; j <= lDegree; j++)
					rM[k][j] = ((j - k) % 2 == 0 ? 1.0 : -1.0) * IwMath.Binomial(lDegree, k) * IwMath.Binomial(lDegree - k, j - k);
			}
		}

		/// <summary>
		/// Rows 0..degree of Pascal's triangle: result[j][l] = C(j, l), 0 where l &gt; j.
		/// </summary>
		public static int[][] GetPascalsTrianglePositive(int lDegree)
		{
			int[][] triangle = new int[lDegree + 1][];
			for (int j = 0; j <= lDegree; j++)
			{
				triangle[j] = new int[lDegree + 1];
				triangle[j][0] = 1;
				for (int l = 1; l <= j; l++)
					triangle[j][l] = triangle[j - 1][l - 1] + (l < j ? triangle[j - 1][l] : 0);
			}
			return triangle;
		}

		/// <summary>
		/// Aᵀ B: result[j][i] is the sum over k of A[k][j] B[k][i].
		/// </summary>
		public static IwVector4d[][] MatrixMultiplyTranspose(double[][] crA, IwVector4d[][] crB)
		{
			int lRows = crA[0].Length;
			int lColumns = crB[0].Length;
			IwVector4d[][] result = new IwVector4d[lRows][];
			for (int j = 0; j < lRows; j++)
			{
				result[j] = new IwVector4d[lColumns];
				for (int i = 0; i < lColumns; i++)
				{
					IwVector4d sum = new IwVector4d(0.0, 0.0, 0.0, 0.0);
					for (int k = 0; k < crA.Length; k++)
						sum = sum + crA[k][j] * crB[k][i];
					result[j][i] = sum;
				}
			}
			return result;
		}

		/// <summary>
		/// The transpose: result[i][j] = A[j][i].
		/// </summary>
		public static IwVector4d[][] MatrixMultiplyTranspose(IwVector4d[][] crA)
		{
			IwVector4d[][] result = new IwVector4d[crA[0].Length][];
			for (int i = 0; i < result.Length; i++)
			{
				result[i] = new IwVector4d[crA.Length];
				for (int j = 0; j < crA.Length; j++)
					result[i][j] = crA[j][i];
			}
			return result;
		}
	}
}
