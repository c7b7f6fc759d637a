using System;

namespace Teltazo.SolidsSharp.Core
{
	/// <summary>
	/// Solves the square sparse system A x = b by the biconjugate gradient method, which needs
	/// no symmetry of A: only products with A and with its transpose. Fill A with PushElement
	/// and b by index, then call BiCGradSolve; the answer is left in x.
	/// </summary>
	public class IwSparseLinearSolver
	{
		public IwSparseMatrix A;

		/// <summary>
		/// The right-hand side, of the size of the system.
		/// </summary>
		public IwTArray<double> b;

		/// <summary>
		/// The solution; it is also the starting guess of the iteration (zero at first).
		/// </summary>
		public IwTArray<double> x;

		/// <summary>
		/// The residual |b - A x| / |b| below which the iteration stops.
		/// </summary>
		public double Tolerance = 1.0e-12;

		private int m_lSize;

		public IwSparseLinearSolver(int lSize)
		{
			m_lSize = lSize;
			A = new IwSparseMatrix(lSize);
			b = new IwTArray<double>(lSize, lSize);
			x = new IwTArray<double>(lSize, lSize);
		}

		/// <summary>
		/// Adds dValue to the entry of A at (lRow, lCol).
		/// </summary>
		public void PushElement(int lRow, int lCol, double dValue)
		{
			A.PushElement(lRow, lCol, dValue);
		}

		/// <summary>
		/// Runs the biconjugate gradient iteration from the current x, for at most
		/// lMaximumIterations steps (10 times the size when 0 or less). Returns whether the
		/// residual fell below the tolerance; x holds the last iterate either way.
		/// </summary>
		public bool BiCGradSolve(int lMaximumIterations)
		{
			int n = m_lSize;
			if (lMaximumIterations <= 0)
			{
				lMaximumIterations = 10 * Math.Max(n, 1);
			}
			IwSparseMatrix AT = new IwSparseMatrix(n);
			A.Transpose(AT);

			IwTArray<double> r = new IwTArray<double>(n, n);
			IwTArray<double> rT = new IwTArray<double>(n, n);
			IwTArray<double> p = new IwTArray<double>(n, n);
			IwTArray<double> pT = new IwTArray<double>(n, n);
			IwTArray<double> q = new IwTArray<double>(n, n);
			IwTArray<double> qT = new IwTArray<double>(n, n);

			IwSparseMatrix.Multiply(q, A, x);
			IwSparseMatrix.Subtract(r, b, q);
			double dNormB = Math.Sqrt(IwSparseMatrix.Multiply(b, b));
			if (dNormB == 0.0)
			{
				dNormB = 1.0;
			}
			for (int i = 0; i < n; i++)
			{
				rT[i] = r[i];
				p[i] = r[i];
				pT[i] = r[i];
			}
			double dRho = IwSparseMatrix.Multiply(rT, r);
			for (int lIter = 0; lIter < lMaximumIterations; lIter++)
			{
				if (Math.Sqrt(IwSparseMatrix.Multiply(r, r)) <= Tolerance * dNormB)
				{
					return true;
				}
				IwSparseMatrix.Multiply(q, A, p);
				IwSparseMatrix.Multiply(qT, AT, pT);
				double dDenominator = IwSparseMatrix.Multiply(pT, q);
				if (dRho == 0.0 || dDenominator == 0.0)
				{
					// Breakdown: the shadow residual has become orthogonal.
					return false;
				}
				double dAlpha = dRho / dDenominator;
				for (int i = 0; i < n; i++)
				{
					x[i] += dAlpha * p[i];
					r[i] -= dAlpha * q[i];
					rT[i] -= dAlpha * qT[i];
				}
				double dRhoNew = IwSparseMatrix.Multiply(rT, r);
				double dBeta = dRhoNew / dRho;
				dRho = dRhoNew;
				for (int i = 0; i < n; i++)
				{
					p[i] = r[i] + dBeta * p[i];
					pT[i] = rT[i] + dBeta * pT[i];
				}
			}
			return Math.Sqrt(IwSparseMatrix.Multiply(r, r)) <= Tolerance * dNormB;
		}
	}
}
