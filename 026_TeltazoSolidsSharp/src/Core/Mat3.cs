using System;
using System.Runtime.CompilerServices;

namespace Teltazo.SolidsSharp.Core
{
    /// <summary>
    /// A mutable struct. Copies are independent, and the indexer setter changes only the variable
    /// it is called on, which is why the eigen routines pass matrices by ref.
    /// </summary>
    public struct Mat3
    {
        public double M00, M01, M02;
        public double M10, M11, M12;
        public double M20, M21, M22;

        public Mat3(
            double m00, double m01, double m02,
            double m10, double m11, double m12,
            double m20, double m21, double m22)
        {
            M00 = m00; M01 = m01; M02 = m02;
            M10 = m10; M11 = m11; M12 = m12;
            M20 = m20; M21 = m21; M22 = m22;
        }

        public static Mat3 Identity => new Mat3(
            1, 0, 0,
            0, 1, 0,
            0, 0, 1);

        /// <summary>
        /// r and c must each be 0, 1 or 2. Any other value throws IndexOutOfRangeException on both
        /// get and set.
        /// </summary>
        public double this[int r, int c]
        {
            get
            {
                return r switch
                {
                    0 => c switch { 0 => M00, 1 => M01, 2 => M02, _ => throw new IndexOutOfRangeException() },
                    1 => c switch { 0 => M10, 1 => M11, 2 => M12, _ => throw new IndexOutOfRangeException() },
                    2 => c switch { 0 => M20, 1 => M21, 2 => M22, _ => throw new IndexOutOfRangeException() },
                    _ => throw new IndexOutOfRangeException(),
                };
            }
            set
            {
                switch (r)
                {
                    case 0:
                        switch (c)
                        {
                            case 0: M00 = value; break;
                            case 1: M01 = value; break;
                            case 2: M02 = value; break;
                            default: throw new IndexOutOfRangeException();
                        }
                        break;

                    case 1:
                        switch (c)
                        {
                            case 0: M10 = value; break;
                            case 1: M11 = value; break;
                            case 2: M12 = value; break;
                            default: throw new IndexOutOfRangeException();
                        }
                        break;

                    case 2:
                        switch (c)
                        {
                            case 0: M20 = value; break;
                            case 1: M21 = value; break;
                            case 2: M22 = value; break;
                            default: throw new IndexOutOfRangeException();
                        }
                        break;

                    default:
                        throw new IndexOutOfRangeException();
                }
            }
        }
    }

    public static class Eigen3x3
    {
        /// <summary>
        /// Symmetric 3x3 eigen-decomposition via cyclic Jacobi rotations.
        /// A is expected to be symmetric (covariance is). eps controls convergence.
        /// Returns A_diag = V^T A V, where V contains eigenvectors as columns (v0,v1,v2).
        /// </summary>
        public static void SymmetricEigenDecomposition(
            Mat3 A,
            out Mat3 V,
            out double e0, out double e1, out double e2,
            int maxSweeps = 32,
            double eps = 1e-12,
            bool sortDescending = true)
        {
            // V starts as identity and accumulates every rotation, so its columns stay orthonormal
            // and end as the eigenvectors.
            V = Mat3.Identity;

            // Each pass rotates only the single largest off-diagonal entry. maxSweeps caps the
            // number of rotations; if the cap is hit, off-diagonals may still exceed eps and the
            // eigenvalues are approximate.
            for (int sweep = 0; sweep < maxSweeps; sweep++)
            {
                double aAbs01 = Math.Abs(A.M01);
                double aAbs02 = Math.Abs(A.M02);
                double aAbs12 = Math.Abs(A.M12);

                // Choose largest off-diagonal
                int p, q;
                // Only the upper triangle is read, so A is assumed symmetric. On ties, (0,1) wins
                // over (0,2), and (0,2) wins over (1,2).
                if (aAbs01 >= aAbs02 && aAbs01 >= aAbs12) { p = 0; q = 1; }
                else if (aAbs02 >= aAbs01 && aAbs02 >= aAbs12) { p = 0; q = 2; }
                else { p = 1; q = 2; }

                // Stopping here also guarantees that apq is non-zero before it divides tau.
                double apq = A[p, q];
                if (Math.Abs(apq) < eps)
                    break;

                double app = A[p, p];
                double aqq = A[q, q];

                // Compute Jacobi rotation parameters
                double tau = (aqq - app) / (2.0 * apq);
                // t is the smaller root of t²+2τt−1=0, so |t| ≤ 1 and the angle stays within 45°.
                // For example, τ=0.75 gives t=0.5, c≈0.894 and s≈0.447. Math.Sign(0) is 0, which
                // would give t=0 and no rotation; the next line forces 45° instead.
                double t = Math.Sign(tau) / (Math.Abs(tau) + Math.Sqrt(1.0 + tau * tau));
                if (tau == 0) t = 1.0; // handle sign(0) edge-case

                // Derived from t so that c²+s²=1 and J stays orthogonal.
                double c = 1.0 / Math.Sqrt(1.0 + t * t);
                double s = t * c;

                // Apply the two-sided transform A' = J^T A J (implicitly) and accumulate V = V * J
                ApplyJacobiRotation(ref A, ref V, p, q, c, s);

                // Optional early-out if very small off-diagonals
                if (Math.Abs(A.M01) < eps && Math.Abs(A.M02) < eps && Math.Abs(A.M12) < eps)
                    break;
            }

            // Diagonal eigenvalues
            e0 = A.M00; e1 = A.M11; e2 = A.M22;

            if (sortDescending)
            {
                // Sort eigenvalues (and corresponding eigenvectors/columns of V)
                SortEigenpairsDescending(ref V, ref e0, ref e1, ref e2);
            }
        }

        /// <summary>
        /// Applies a 3x3 Jacobi rotation to (A, V) for the (p,q) pivot.
        /// Updates A in-place as A' = J^T A J and V = V J.
        /// </summary>
        private static void ApplyJacobiRotation(ref Mat3 A, ref Mat3 V, int p, int q, double c, double s)
        {
            // Indices for the rows/cols involved
            // For a 3x3, the “third index” is determined by p,q
            int r = 3 - p - q; // if p=0,q=2 => r=1; if p=0,q=1 => r=2, etc.

            // Save relevant entries
            double app = A[p, p];
            double aqq = A[q, q];
            double apq = A[p, q];

            // Diagonal updates
            double app_new = c * c * app - 2.0 * s * c * apq + s * s * aqq;
            // A rotation in the p–q plane leaves A[r,r] unchanged, so only the p, q and r rows and
            // columns are rewritten.
            double aqq_new = s * s * app + 2.0 * s * c * apq + c * c * aqq;

            // Updated off-diagonals in row/col p and q
            double arp = A[r, p];
            double arq = A[r, q];

            double arp_new = c * arp - s * arq;
            double arq_new = s * arp + c * arq;

            // Write back A symmetric updates
            A[p, p] = app_new;
            A[q, q] = aqq_new;
            // This entry is zero by construction. Writing an exact 0 avoids leaving a rounding
            // residue that the next pivot search could pick again.
            A[p, q] = 0.0;
            A[q, p] = 0.0;

            // Both halves are written because the next pivot search reads only the upper triangle.
            A[r, p] = arp_new; A[p, r] = arp_new;
            A[r, q] = arq_new; A[q, r] = arq_new;

            // Update V = V * J, where J acts on columns p and q
            for (int i = 0; i < 3; i++)
            {
                // Both old values are read before either is written; otherwise the second update
                // would use the new value.
                double vip = V[i, p];
                double viq = V[i, q];

                double vip_new = c * vip - s * viq;
                double viq_new = s * vip + c * viq;

                V[i, p] = vip_new;
                V[i, q] = viq_new;
            }
        }

        /// <summary>
        /// Three compare-and-swaps fully sort three values. Each eigenvalue swap swaps the matching
        /// V column so pairs stay aligned. Equal values and NaN comparisons cause no swap.
        /// </summary>
        private static void SortEigenpairsDescending(ref Mat3 V, ref double e0, ref double e1, ref double e2)
        {
            // (keep simple 3x3 sorting)
            if (e0 < e1)
            {
                Swap(ref e0, ref e1);
                SwapCols(ref V, 0, 1);
            }
            if (e0 < e2)
            {
                Swap(ref e0, ref e2);
                SwapCols(ref V, 0, 2);
            }
            if (e1 < e2)
            {
                Swap(ref e1, ref e2);
                SwapCols(ref V, 1, 2);
            }
        }

        private static void Swap(ref double a, ref double b)
        {
            var t = a; a = b; b = t;
        }

        private static void SwapCols(ref Mat3 M, int c0, int c1)
        {
            for (int r = 0; r < 3; r++)
            {
                double tmp = M[r, c0];
                M[r, c0] = M[r, c1];
                M[r, c1] = tmp;
            }
        }
    }
}
