using System;

namespace Teltazo.SolidsSharp.Core
{
	/// <summary>
	/// Linear algebra on nets of homogeneous points (IwVector4d[row][column]) and jagged matrices.
	/// </summary>
	public static class IwLinAl3d
	{
		/// <summary>
		/// The 4d distance between two points.
		/// </summary>
		public static double LengthD(IwVector4d crFirst, IwVector4d crSecond)
		{
			return crFirst.DistanceBetween(crSecond);
		}

		/// <summary>
		/// Each weighted point (w x, w y, w z, w) as its Cartesian point with the weight beside it.
		/// </summary>
		public static IwVector4d[][] Rationalize(IwVector4d[][] crPoints)
		{
			IwVector4d[][] result = new IwVector4d[crPoints.Length][];
			for (int i = 0; i < crPoints.Length; i++)
			{
				result[i] = new IwVector4d[crPoints[i].Length];
				for (int j = 0; j < crPoints[i].Length; j++)
					result[i][j] = crPoints[i][j].w == 0.0 ? crPoints[i][j] : crPoints[i][j].GetEuclidianRationalPoint();
			}
			return result;
		}

		/// <summary>
		/// The matrix that turns the degree + 1 Bezier control points of a span into the coefficients of
		/// its power form (row j gives the coefficient of t^j), so a patch P reads as Nu P Nvᵀ.
		/// </summary>
		public static void ModifiedBasis(int lDegree, out double[][] rBasis)
		{
			IwMatrix.ComputeBernsteinMatrix(lDegree, out double[][] bernstein);
			rBasis = transposed(bernstein);
		}

		/// <summary>
		/// The transpose: result[j][i] = A[i][j].
		/// </summary>
		public static double[][] transposed(double[][] crA)
		{
			return IwNurbsMatrix.Transpose(crA);
		}

		/// <summary>
		/// The product A P of a matrix and a net of points.
		/// </summary>
		public static IwVector4d[][] multiply(double[][] crA, IwVector4d[][] crPoints)
		{
			IwVector4d[][] result = new IwVector4d[crA.Length][];
			for (int i = 0; i < crA.Length; i++)
			{
				result[i] = new IwVector4d[crPoints[0].Length];
				for (int j = 0; j < crPoints[0].Length; j++)
				{
					IwVector4d sum = new IwVector4d(0.0, 0.0, 0.0, 0.0);
					for (int k = 0; k < crPoints.Length; k++)
						sum = sum + crA[i][k] * crPoints[k][j];
					result[i][j] = sum;
				}
			}
			return result;
		}

		/// <summary>
		/// The product P A of a net of points and a matrix.
		/// </summary>
		public static IwVector4d[][] multiply(IwVector4d[][] crPoints, double[][] crA)
		{
			IwVector4d[][] result = new IwVector4d[crPoints.Length][];
			for (int i = 0; i < crPoints.Length; i++)
			{
				result[i] = new IwVector4d[crA[0].Length];
				for (int j = 0; j < crA[0].Length; j++)
				{
					IwVector4d sum = new IwVector4d(0.0, 0.0, 0.0, 0.0);
					for (int k = 0; k < crA.Length; k++)
						sum = sum + crA[k][j] * crPoints[i][k];
					result[i][j] = sum;
				}
			}
			return result;
		}
	}
}
