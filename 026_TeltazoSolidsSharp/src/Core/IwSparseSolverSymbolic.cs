using System;

namespace Teltazo.SolidsSharp.Core
    {
	/// <summary>
	/// Symbolic decomposition of matrix
	/// </summary>
	[CLSCompliant(false)]
	public class IwSparseSolverSymbolic
        {
		public int[] pinv;
		public int[] q;
		public int[] parent;
		public int[] cp;
		public int[] leftmost; /* Leftmost[i] = min(find(A(i,:)) */
		public int m2; /* # of rows for QR, after adding fictitious rows */
		public double lnz; /* # entries in L for LU or Cholesky; in V for QR */
		public double unz; /* # entries in U for LU; in R for QR */
		public IwSparseSolverSymbolic()
			{

			}

		/// <summary>
		/// Symbolic analysis step: applies a fill-reducing column ordering and, for QR, the
		/// elimination tree, column counts and entry estimates. Returns null for a non-compressed
		/// matrix or a failed ordering.
		/// </summary>
		static public IwSparseSolverSymbolic cs_sqr(int order, IwSparseSolver A, int qr)
			{
			if (!IwSparseSolver.CS_CSC(A))
				return null;
			int n = A.n;
			IwSparseSolverSymbolic S = new IwSparseSolverSymbolic();
			int[] temp;
			S.q = IwSparseSolver.cs_amd(order, A);
			// Order 0 means no ordering, so a null q is accepted only then.
			if ((order > 0) && (S.q == null))
				return null;
			if (qr == 1)
				{
				IwSparseSolver C = (order != 0) ? IwSparseSolver.cs_permute(A, null, S.q, 0) : A;
				S.parent = IwSparseSolver.cs_etree(C, true);
				temp = IwSparseSolver.cs_post(S.parent, n);
				S.cp = IwSparseSolver.cs_counts(C, S.parent, temp, true);
				bool ok = ((C != null && S.parent != null && S.cp != null) && IwSparseSolver.cs_vcount(C, S));
				if (ok)
					{
					S.unz = 0;
					for (int i = 0; i < n; i++)
						S.unz += S.cp[i];
					}
				// Only unz is summed here; lnz is left to cs_vcount. The result of this ok check
				// is never used afterwards.
				ok = ok && (S.lnz >= 0 && S.unz >= 0);
				}
			else
				{
				// The non-QR path only estimates sizes: 4 times the stored entry count plus n, for
				// both factors.
				S.unz = 4 * (A.p[n]) + n;
				S.lnz = S.unz;
				}
			return S;
			}
		/// <summary>
		/// Releases the arrays. lnz and unz are kept.
		/// </summary>
		public void ClearMemory()
			{
			this.pinv = null;
			this.q = null;
			this.parent = null;
			this.cp = null;
			this.leftmost = null;
			this.m2 = 0;
			}
		}
	}
