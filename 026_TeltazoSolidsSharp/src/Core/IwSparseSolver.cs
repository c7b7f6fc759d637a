using System;
using System.Collections.Generic;

namespace Teltazo.SolidsSharp.Core
{
	/// <summary>
	/// A sparse matrix in triplet form (nz entries (i[k], p[k], x[k])) or in compressed column
	/// form (nz == -1: the rows i and values x of column j at p[j] .. p[j+1]-1), with the
	/// operations of a sparse QR least-squares solve: cs_qrsol solves A x = b (least squares
	/// when A has more rows, minimum norm when it has fewer), after the symbolic analysis of
	/// IwSparseSolverSymbolic.cs_sqr (column ordering, elimination tree, column counts of R,
	/// Householder counts). The numeric factorisation is done on a dense copy of the matrix.
	/// </summary>
	[CLSCompliant(false)]
	public class IwSparseSolver
	{
		#region Data

		/// <summary>
		/// The room for entries.
		/// </summary>
		public int nzmax;

		/// <summary>
		/// Rows and columns.
		/// </summary>
		public int m;
		public int n;

		/// <summary>
		/// Column pointers (n+1) when compressed, column indices (nzmax) in triplet form.
		/// </summary>
		public int[] p;

		/// <summary>
		/// Row indices.
		/// </summary>
		public int[] i;

		/// <summary>
		/// Values, or null for a pattern only.
		/// </summary>
		public double[] x;

		/// <summary>
		/// The number of entries in triplet form, -1 when compressed.
		/// </summary>
		public int nz;

		#endregion

		/// <summary>
		/// An m by n matrix with room for lNzMax entries, with values when bValues is set, in
		/// triplet form when bTriplet is set, else compressed.
		/// </summary>
		public IwSparseSolver(int lRows, int lColumns, int lNzMax, bool bValues, bool bTriplet)
		{
			m = lRows;
			n = lColumns;
			nzmax = Math.Max(lNzMax, 1);
			nz = bTriplet ? 0 : -1;
			p = new int[bTriplet ? nzmax : n + 1];
			i = new int[nzmax];
			x = bValues ? new double[nzmax] : null;
		}

		/// <summary>
		/// Adds the entry (lRow, lColumn) = dValue to a triplet matrix, growing it as needed.
		/// Repeated entries are summed when the matrix is used.
		/// </summary>
		public bool PushElement(int lRow, int lColumn, double dValue)
		{
			if (!CS_TRIPLET(this) || lRow < 0 || lColumn < 0)
			{
				return false;
			}
			if (nz >= nzmax)
			{
				nzmax *= 2;
				Array.Resize(ref p, nzmax);
				Array.Resize(ref i, nzmax);
				if (x != null)
				{
					Array.Resize(ref x, nzmax);
				}
			}
			if (x != null)
			{
				x[nz] = dValue;
			}
			i[nz] = lRow;
			p[nz++] = lColumn;
			m = Math.Max(m, lRow + 1);
			n = Math.Max(n, lColumn + 1);
			return true;
		}

		/// <summary>
		/// The compressed column form of this triplet matrix.
		/// </summary>
		public IwSparseSolver CreateColumnCompressedMatrix()
		{
			if (!CS_TRIPLET(this))
			{
				return null;
			}
			IwSparseSolver C = new IwSparseSolver(m, n, nz, x != null, false);
			int[] w = new int[n];
			for (int k = 0; k < nz; k++)
			{
				w[p[k]]++;
			}
			CumulativeSum(C.p, w, n);
			for (int k = 0; k < nz; k++)
			{
				int lPos = w[p[k]]++;
				C.i[lPos] = i[k];
				if (x != null)
				{
					C.x[lPos] = x[k];
				}
			}
			return C;
		}

		#region Tests

		/// <summary>
		/// Whether A is in compressed column form.
		/// </summary>
		public static bool CS_CSC(IwSparseSolver A)
		{
			return A != null && A.nz == -1;
		}

		/// <summary>
		/// Whether A is in triplet form.
		/// </summary>
		public static bool CS_TRIPLET(IwSparseSolver A)
		{
			return A != null && A.nz >= 0;
		}

		#endregion

		#region Symbolic analysis

		/// <summary>
		/// p[0..n] = cumulative sum of c[0..n-1]; c is overwritten with p[0..n-1]. Returns the sum.
		/// </summary>
		private static int CumulativeSum(int[] pp, int[] c, int lCount)
		{
			int lSum = 0;
			for (int k = 0; k < lCount; k++)
			{
				pp[k] = lSum;
				lSum += c[k];
				c[k] = pp[k];
			}
			pp[lCount] = lSum;
			return lSum;
		}

		/// <summary>
		/// A fill-reducing column ordering: null for order 0 (natural order), else the columns
		/// by ascending number of entries (order 3, for QR, counts those of A; orders 1 and 2
		/// those of A + A' as far as the matrix is square), ties kept in natural order.
		/// </summary>
		public static int[] cs_amd(int order, IwSparseSolver A)
		{
			if (!CS_CSC(A) || order <= 0 || order > 3)
			{
				return null;
			}
			int[] alCount = new int[A.n];
			for (int j = 0; j < A.n; j++)
			{
				alCount[j] = A.p[j + 1] - A.p[j];
				if (order != 3)
				{
					for (int k = A.p[j]; k < A.p[j + 1]; k++)
					{
						if (A.i[k] < A.n && A.i[k] != j)
						{
							alCount[A.i[k]]++;
						}
					}
				}
			}
			int[] q = new int[A.n];
			for (int j = 0; j < A.n; j++)
			{
				q[j] = j;
			}
			Array.Sort(q, (a, b) => alCount[a] != alCount[b] ? alCount[a].CompareTo(alCount[b]) : a.CompareTo(b));
			return q;
		}

		/// <summary>
		/// C = P A Q, where pinv[i] is the new row of row i (null: rows kept) and q[k] the old
		/// column of new column k (null: columns kept). Values are copied when values is not 0.
		/// </summary>
		public static IwSparseSolver cs_permute(IwSparseSolver A, int[] pinv, int[] q, int values)
		{
			if (!CS_CSC(A))
			{
				return null;
			}
			bool bValues = values != 0 && A.x != null;
			IwSparseSolver C = new IwSparseSolver(A.m, A.n, A.p[A.n], bValues, false);
			int lNz = 0;
			for (int k = 0; k < A.n; k++)
			{
				C.p[k] = lNz;
				int j = q != null ? q[k] : k;
				for (int t = A.p[j]; t < A.p[j + 1]; t++)
				{
					if (bValues)
					{
						C.x[lNz] = A.x[t];
					}
					C.i[lNz++] = pinv != null ? pinv[A.i[t]] : A.i[t];
				}
			}
			C.p[A.n] = lNz;
			return C;
		}

		/// <summary>
		/// The elimination tree of A (its upper triangle taken as symmetric), or of A'A when ata
		/// is set: parent[j] is the parent of column j, -1 at a root.
		/// </summary>
		public static int[] cs_etree(IwSparseSolver A, bool ata)
		{
			if (!CS_CSC(A))
			{
				return null;
			}
			int[] parent = new int[A.n];
			int[] ancestor = new int[A.n];
			int[] prev = null;
			if (ata)
			{
				prev = new int[A.m];
				for (int r = 0; r < A.m; r++)
				{
					prev[r] = -1;
				}
			}
			for (int k = 0; k < A.n; k++)
			{
				parent[k] = -1;
				ancestor[k] = -1;
				for (int t = A.p[k]; t < A.p[k + 1]; t++)
				{
					// For A'A, row r links column k to the last column before k with an entry in r.
					int lNode = ata ? prev[A.i[t]] : A.i[t];
					while (lNode != -1 && lNode < k)
					{
						int lNext = ancestor[lNode];
						ancestor[lNode] = k;
						if (lNext == -1)
						{
							parent[lNode] = k;
							break;
						}
						lNode = lNext;
					}
					if (ata)
					{
						prev[A.i[t]] = k;
					}
				}
			}
			return parent;
		}

		/// <summary>
		/// A postorder of the forest given by parent (children before their parent).
		/// </summary>
		public static int[] cs_post(int[] parent, int lCount)
		{
			if (parent == null)
			{
				return null;
			}
			List<int>[] aChildren = new List<int>[lCount];
			for (int j = 0; j < lCount; j++)
			{
				aChildren[j] = new List<int>();
			}
			for (int j = 0; j < lCount; j++)
			{
				if (parent[j] != -1)
				{
					aChildren[parent[j]].Add(j);
				}
			}
			int[] post = new int[lCount];
			int k = 0;
			Stack<(int lNode, int lNextChild)> stack = new Stack<(int, int)>();
			for (int j = 0; j < lCount; j++)
			{
				if (parent[j] != -1)
				{
					continue;
				}
				stack.Push((j, 0));
				while (stack.Count > 0)
				{
					(int lNode, int lNextChild) = stack.Pop();
					if (lNextChild < aChildren[lNode].Count)
					{
						stack.Push((lNode, lNextChild + 1));
						stack.Push((aChildren[lNode][lNextChild], 0));
					}
					else
					{
						post[k++] = lNode;
					}
				}
			}
			return post;
		}

		/// <summary>
		/// The number of entries in each column of the Cholesky factor L of A (its upper
		/// triangle taken as symmetric), or of A'A when ata is set, which is the number in each
		/// row of R of a QR factorisation. Columns are visited in the postorder post, so that a
		/// column's pattern is the union of its own and of its children's below it.
		/// </summary>
		public static int[] cs_counts(IwSparseSolver A, int[] parent, int[] post, bool ata)
		{
			if (!CS_CSC(A) || parent == null || post == null)
			{
				return null;
			}
			int lCount = A.n;
			HashSet<int>[] aPattern = new HashSet<int>[lCount];
			for (int j = 0; j < lCount; j++)
			{
				aPattern[j] = new HashSet<int> { j };
			}
			if (ata)
			{
				// Columns with a common row are coupled in A'A.
				List<int>[] aRowColumns = new List<int>[A.m];
				for (int j = 0; j < lCount; j++)
				{
					for (int t = A.p[j]; t < A.p[j + 1]; t++)
					{
						(aRowColumns[A.i[t]] ??= new List<int>()).Add(j);
					}
				}
				foreach (List<int> alColumns in aRowColumns)
				{
					if (alColumns == null)
					{
						continue;
					}
					int lFirst = int.MaxValue;
					foreach (int j in alColumns)
					{
						lFirst = Math.Min(lFirst, j);
					}
					// The rest is brought in by the elimination tree.
					foreach (int j in alColumns)
					{
						aPattern[lFirst].Add(j);
					}
				}
			}
			else
			{
				for (int j = 0; j < lCount; j++)
				{
					for (int t = A.p[j]; t < A.p[j + 1]; t++)
					{
						if (A.i[t] < j)
						{
							aPattern[A.i[t]].Add(j);
						}
					}
				}
			}
			int[] alCounts = new int[lCount];
			foreach (int j in post)
			{
				alCounts[j] = aPattern[j].Count;
				if (parent[j] != -1)
				{
					foreach (int r in aPattern[j])
					{
						if (r != j)
						{
							aPattern[parent[j]].Add(r);
						}
					}
				}
			}
			return alCounts;
		}

		/// <summary>
		/// The row structure of the Householder vectors V of a QR factorisation: leftmost[i]
		/// is the first column of row i; column k takes as pivot one row whose leftmost column
		/// is k (a fictitious row is added when there is none), and its other rows go on to the
		/// parent column. Sets S.pinv (the row of each pivot), S.leftmost, S.m2 and S.lnz.
		/// </summary>
		public static bool cs_vcount(IwSparseSolver A, IwSparseSolverSymbolic S)
		{
			if (!CS_CSC(A) || S == null || S.parent == null)
			{
				return false;
			}
			int lRows = A.m, lCount = A.n;
			int[] leftmost = new int[lRows];
			for (int r = 0; r < lRows; r++)
			{
				leftmost[r] = -1;
			}
			for (int k = lCount - 1; k >= 0; k--)
			{
				for (int t = A.p[k]; t < A.p[k + 1]; t++)
				{
					leftmost[A.i[t]] = k;
				}
			}
			List<int>[] aRowsOfColumn = new List<int>[lCount];
			for (int k = 0; k < lCount; k++)
			{
				aRowsOfColumn[k] = new List<int>();
			}
			for (int r = 0; r < lRows; r++)
			{
				if (leftmost[r] != -1)
				{
					aRowsOfColumn[leftmost[r]].Add(r);
				}
			}
			int[] pinv = new int[lRows + lCount];
			for (int r = 0; r < pinv.Length; r++)
			{
				pinv[r] = -1;
			}
			int m2 = lRows;
			double lnz = 0;
			for (int k = 0; k < lCount; k++)
			{
				List<int> alRows = aRowsOfColumn[k];
				lnz += Math.Max(alRows.Count, 1);
				if (alRows.Count == 0)
				{
					// A structurally empty column gets a fictitious row.
					pinv[m2++] = k;
					continue;
				}
				pinv[alRows[0]] = k;
				if (S.parent[k] != -1)
				{
					for (int t = 1; t < alRows.Count; t++)
					{
						aRowsOfColumn[S.parent[k]].Add(alRows[t]);
					}
				}
			}
			// The rows that pivot on no column come last.
			int lNext = lCount;
			for (int r = 0; r < lRows; r++)
			{
				if (pinv[r] == -1)
				{
					pinv[r] = lNext++;
				}
			}
			Array.Resize(ref pinv, m2);
			S.pinv = pinv;
			S.leftmost = leftmost;
			S.m2 = m2;
			S.lnz = lnz;
			return true;
		}

		#endregion

		#region Solve

		/// <summary>
		/// Solves A x = b by QR with the column ordering order (see cs_amd): the least-squares
		/// solution when A has at least as many rows as columns, the minimum-norm one when it has
		/// fewer. b holds max(m, n) values; x replaces its first n. Returns 1 on success, 0 when A
		/// is not compressed, b is too short or A is rank deficient.
		/// </summary>
		public static int cs_qrsol(int order, IwSparseSolver A, double[] b)
		{
			if (!CS_CSC(A) || b == null || b.Length < Math.Max(A.m, A.n) || A.x == null)
			{
				return 0;
			}
			IwSparseSolverSymbolic S = IwSparseSolverSymbolic.cs_sqr(order, A, 1);
			if (S == null)
			{
				return 0;
			}
			int lRows = A.m, lCount = A.n;
			int[] q = S.q;
			bool bTall = lRows >= lCount;
			// The (column-ordered) matrix, transposed for a wide one: rows by columns r x c.
			int r = bTall ? lRows : lCount, c = bTall ? lCount : lRows;
			double[,] M = new double[r, c];
			for (int k = 0; k < lCount; k++)
			{
				int j = q != null ? q[k] : k;
				for (int t = A.p[j]; t < A.p[j + 1]; t++)
				{
					if (bTall)
					{
						M[A.i[t], k] += A.x[t];
					}
					else
					{
						M[k, A.i[t]] += A.x[t];
					}
				}
			}
			double[] adBeta = new double[c];
			if (!HouseholderQR(M, r, c, adBeta))
			{
				return 0;
			}
			double[] y = new double[lCount];
			if (bTall)
			{
				// x = R \ (Q' b)
				double[] v = new double[r];
				Array.Copy(b, v, r);
				for (int k = 0; k < c; k++)
				{
					ApplyHouseholder(M, r, k, adBeta[k], v);
				}
				for (int k = c - 1; k >= 0; k--)
				{
					double dSum = v[k];
					for (int t = k + 1; t < c; t++)
					{
						dSum -= M[k, t] * y[t];
					}
					y[k] = dSum / M[k, k];
				}
			}
			else
			{
				// A' = Q R, so x = Q (R' \ b)
				double[] v = new double[r];
				for (int k = 0; k < c; k++)
				{
					double dSum = b[k];
					for (int t = 0; t < k; t++)
					{
						dSum -= M[t, k] * v[t];
					}
					v[k] = dSum / M[k, k];
				}
				for (int k = c - 1; k >= 0; k--)
				{
					ApplyHouseholder(M, r, k, adBeta[k], v);
				}
				Array.Copy(v, y, lCount);
			}
			for (int k = 0; k < lCount; k++)
			{
				b[q != null ? q[k] : k] = y[k];
			}
			return 1;
		}

		/// <summary>
		/// Householder QR in place: R above the diagonal (and on it), the Householder vector of
		/// column k below it with an implicit 1 at k, its factor in adBeta[k]. False when a
		/// diagonal entry of R vanishes (rank deficiency).
		/// </summary>
		private static bool HouseholderQR(double[,] M, int r, int c, double[] adBeta)
		{
			double dScale = 0.0;
			for (int a = 0; a < r; a++)
			{
				for (int k = 0; k < c; k++)
				{
					dScale = Math.Max(dScale, Math.Abs(M[a, k]));
				}
			}
			for (int k = 0; k < c; k++)
			{
				double dSigma = 0.0;
				for (int a = k + 1; a < r; a++)
				{
					dSigma += M[a, k] * M[a, k];
				}
				double dAlpha = M[k, k];
				double dNorm = Math.Sqrt(dAlpha * dAlpha + dSigma);
				if (dNorm <= 1e-14 * dScale)
				{
					return false;
				}
				// v = x - s e1 with s of the opposite sign to x[0], scaled so that v[0] = 1.
				double s = dAlpha <= 0 ? dNorm : -dNorm;
				double v0 = dAlpha - s;
				adBeta[k] = -v0 / s;
				for (int a = k + 1; a < r; a++)
				{
					M[a, k] /= v0;
				}
				M[k, k] = s;
				for (int j = k + 1; j < c; j++)
				{
					double dDot = M[k, j];
					for (int a = k + 1; a < r; a++)
					{
						dDot += M[a, k] * M[a, j];
					}
					dDot *= adBeta[k];
					M[k, j] -= dDot;
					for (int a = k + 1; a < r; a++)
					{
						M[a, j] -= dDot * M[a, k];
					}
				}
			}
			return true;
		}

		/// <summary>
		/// v = (I - beta h h') v with the Householder vector h of column k.
		/// </summary>
		private static void ApplyHouseholder(double[,] M, int r, int k, double dBeta, double[] v)
		{
			double dDot = v[k];
			for (int a = k + 1; a < r; a++)
			{
				dDot += M[a, k] * v[a];
			}
			dDot *= dBeta;
			v[k] -= dDot;
			for (int a = k + 1; a < r; a++)
			{
				v[a] -= dDot * M[a, k];
			}
		}

		#endregion
	}
}
