using System;

namespace Teltazo.SolidsSharp.Core
{
	/// <summary>
	/// Dense matrix helpers on jagged arrays (m[row][column]) for NURBS fitting: products,
	/// transposes and an LU solve with vector right-hand sides.
	/// </summary>
	public static class IwNurbsMatrix
	{
		/// <summary>
		/// The product A B.
		/// </summary>
		public static double[][] MatrixMultiply(double[][] crA, double[][] crB)
		{
			int lInner = crB.Length;
			int lColumns = crB[0].Length;
			double[][] result = new double[crA.Length][];
			for (int i = 0; i < crA.Length; i++)
			{
				result[i] = new double[lColumns];
				for (int k = 0; k < lInner; k++)
				{
					double dA = crA[i][k];
					if (dA == 0.0)
						continue;
					for (int j = 0; j < lColumns; j++)
						result[i][j] += dA * crB[k][j];
				}
			}
			return result;
		}

		/// <summary>
		/// The transpose: result[j][i] = A[i][j].
		/// </summary>
		public static double[][] Transpose(double[][] crA)
		{
			double[][] result = new double[crA[0].Length][];
			for (int j = 0; j < result.Length; j++)
			{
				result[j] = new double[crA.Length];
				for (int i = 0; i < crA.Length; i++)
					result[j][i] = crA[i][j];
			}
			return result;
		}

		/// <summary>
		/// Replaces the square matrix by its LU factors (unit lower part below the diagonal, upper part on
		/// and above it), choosing the largest pivot of each column. rlPivots[i] is the row swapped into
		/// row i; rdSign is +1 or -1 for an even or odd number of swaps. A singular matrix asserts.
		/// </summary>
		public static void MatrixLU_factor(ref double[][] rM, out int[] rlPivots, out double rdSign)
		{
			int n = rM.Length;
			rlPivots = new int[n];
			rdSign = 1.0;
			for (int k = 0; k < n; k++)
			{
				int lPivot = k;
				for (int i = k + 1; i < n; i++)
					if (Math.Abs(rM[i][k]) > Math.Abs(rM[lPivot][k]))
						lPivot = i;
				rlPivots[k] = lPivot;
				if (lPivot != k)
				{
					double[] row = rM[k];
					rM[k] = rM[lPivot];
					rM[lPivot] = row;
					rdSign = -rdSign;
				}
				double dPivot = rM[k][k];
				if (dPivot == 0.0)
				{
					IwAssert.Fails();
					continue;
				}
				for (int i = k + 1; i < n; i++)
				{
					double dFactor = rM[i][k] / dPivot;
					rM[i][k] = dFactor;
					if (dFactor == 0.0)
						continue;
					for (int j = k + 1; j < n; j++)
						rM[i][j] -= dFactor * rM[k][j];
				}
			}
		}

		/// <summary>
		/// Solves M x = b in place in b, with M factored by <see cref="MatrixLU_factor"/>.
		/// </summary>
		public static void MatrixLU_solve(ref double[][] rM, ref int[] rlPivots, ref IwVector3d[] rB)
		{
			int n = rM.Length;
			for (int k = 0; k < n; k++)
			{
				int lPivot = rlPivots[k];
				if (lPivot != k)
				{
					IwVector3d swap = rB[k];
					rB[k] = rB[lPivot];
					rB[lPivot] = swap;
				}
			}
			for (int i = 0; i < n; i++)
				for (int j = 0; j < i; j++)
					rB[i] = rB[i] - rM[i][j] * rB[j];
			for (int i = n - 1; i >= 0; i--)
			{
				for (int j = i + 1; j < n; j++)
					rB[i] = rB[i] - rM[i][j] * rB[j];
				rB[i] = rB[i] / rM[i][i];
			}
		}

		/// <summary>
		/// The values of the array as a new plain array.
		/// </summary>
		public static void ToArray(IwTArray<double> crValues, out double[] rValues)
		{
			rValues = new double[crValues.Size];
			for (int i = 0; i < rValues.Length; i++)
				rValues[i] = crValues[i];
		}

		public static double DistanceBetween(IwVector3d crFirst, IwVector3d crSecond)
		{
			return crFirst.DistanceBetween(crSecond);
		}
	}
}
