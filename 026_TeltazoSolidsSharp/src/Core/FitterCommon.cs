/*
 * Numeric helpers shared by the primitive fitters: weighted centroid, covariance, median,
 * percentile and line fit, normal-based eigen analysis, a 4x4 linear solver, and construction of a
 * perpendicular basis. Samples with zero or negative weight are ignored throughout. Near-zero
 * lengths or weight sums fall back to +Z, zero or a flat line instead of dividing by zero. The
 * eigen helpers sort eigenvalues descending, so the first output vector pairs with the largest
 * eigenvalue.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Teltazo.SolidsSharp.Core;

/// <summary>
/// Shared utilities for primitive surface fitting (plane/cylinder/cone/sphere):
/// - Weighted eigen-decomposition of sample normals
/// - Robust axis refinement + line-fit for cone slope
/// - Candidate axes
/// </summary>
namespace Teltazo.SolidsSharp.Core
{
    /// <summary>Shared helpers used by PlaneFitter, CylinderFitter, ConeFitter, and SphereFitter.</summary>
    public static class FitterCommon
    {
        /// <summary>
        /// Sums the three terms of Rodrigues' rotation formula, with the vector-vector * operator
        /// as the middle term. The sum is normalized, so a unit direction is returned whatever the
        /// length of v.
        /// </summary>
        public static IwVector3d RotateAroundAxis(IwVector3d v, IwVector3d k, double angleRad)
        {
            k = NormalizeSafe(k);
            double c = Math.Cos(angleRad);
            double s = Math.Sin(angleRad);
            IwVector3d term1 = v * c;
            IwVector3d term2 = k * v * s;
            IwVector3d term3 = k * (Dot(k, v) * (1.0 - c));
            return NormalizeSafe(term1 + term2 + term3);
        }

        public static double Clamp01(double x)
        {
            if (x < 0) return 0;
            if (x > 1) return 1;
            return x;
        }

        /// <summary>
        /// Returns the first sorted value at which the cumulative weight reaches half the total.
        /// Example: values {3,1,2} with weights {1,1,2} sort to (1,1),(2,2),(3,1); the total is 4
        /// and the target 2; the cumulative weight goes 1, then 3, so 2 is returned.
        /// </summary>
        public static double WeightedMedian(double[] values, double[] weights)
        {
            int n = values.Length;
            var pairs = new (double v, double w)[n];
            int m = 0;
            double wsum = 0;
            for (int i = 0; i < n; i++)
            {
                double w = weights[i];
                if (w <= 0) continue;
                pairs[m++] = (values[i], w);
                wsum += w;
            }
            // With no positive weight, 0 is returned.
            if (m == 0) return 0;

            // Only the first m entries hold data, so the sort is limited to them.
            Array.Sort(pairs, 0, m, Comparer<(double v, double w)>.Create((a, b) => a.v.CompareTo(b.v)));

            double target = 0.5 * wsum;
            double accum = 0;
            for (int i = 0; i < m; i++)
            {
                accum += pairs[i].w;
                if (accum >= target) return pairs[i].v;
            }
            return pairs[m - 1].v;
        }

        /// <summary>
        /// Decomposes Σ w·n·nᵀ and returns its eigenvectors, u0 for the largest eigenvalue. On a
        /// plane, u0 is the normal. On a cylinder, the normals are perpendicular to the axis, so Σ
        /// w(n·axis)² is 0 and the axis comes out as u2.
        /// </summary>
        internal static void GetAxisCandidatesFromNormals(IwTArray<TriangleSampleCentroidNormal> samples,
            out IwVector3d u0, out IwVector3d u1, out IwVector3d u2,
            out double e0, out double e1, out double e2)
        {
            Mat3 M = BuildNormalOuterProductMatrix(samples);
            Eigen3x3.SymmetricEigenDecomposition(M,
                out Mat3 V, out e0, out e1, out e2, 32, 1e-12, sortDescending: true);

            u0 = NormalizeSafe(new IwVector3d((float)V.M00, (float)V.M10, (float)V.M20));
            u1 = NormalizeSafe(new IwVector3d((float)V.M01, (float)V.M11, (float)V.M21));
            u2 = NormalizeSafe(new IwVector3d((float)V.M02, (float)V.M12, (float)V.M22));
        }

        /// <summary>
        /// Each m33 entry is read as one matrix row; the decomposition assumes the matrix is
        /// symmetric.
        /// </summary>
        internal static void ComputeEigenFrom3x3(IwVector3d[] m33,
            out IwVector3d u0, out IwVector3d u1, out IwVector3d u2,
            out double e0, out double e1, out double e2)
        {
            double a00 = m33[0].x, a01 = m33[0].y, a02 = m33[0].z;
            double a10 = m33[1].x, a11 = m33[1].y, a12 = m33[1].z;
            double a20 = m33[2].x, a21 = m33[2].y, a22 = m33[2].z;

            Mat3 M = new Mat3(a00, a01, a02, a10, a11, a12, a20, a21, a22);

            Eigen3x3.SymmetricEigenDecomposition(M,
                out Mat3 V, out e0, out e1, out e2, 32, 1e-12, sortDescending: true);

            u0 = NormalizeSafe(new IwVector3d((float)V.M00, (float)V.M10, (float)V.M20));
            u1 = NormalizeSafe(new IwVector3d((float)V.M01, (float)V.M11, (float)V.M21));
            u2 = NormalizeSafe(new IwVector3d((float)V.M02, (float)V.M12, (float)V.M22));
        }

        /// <summary>
        /// Gauss-Jordan elimination with partial pivoting on the augmented 4x5 matrix. It returns
        /// false, with all outputs 0, when a pivot column is effectively zero.
        /// </summary>
        internal static bool Solve4x4(
            double a00, double a01, double a02, double a03,
            double a10, double a11, double a12, double a13,
            double a20, double a21, double a22, double a23,
            double a30, double a31, double a32, double a33,
            double b0, double b1, double b2, double b3,
            out double x0, out double x1, out double x2, out double x3)
        {
            // Gaussian elimination with pivoting on 4x5 augmented matrix
            double[,] A = new double[4, 5]
            {
                { a00, a01, a02, a03, b0 },
                { a10, a11, a12, a13, b1 },
                { a20, a21, a22, a23, b2 },
                { a30, a31, a32, a33, b3 }
            };

            for (int col = 0; col < 4; col++)
            {
                int piv = col;
                double best = Math.Abs(A[col, col]);

                for (int r = col + 1; r < 4; r++)
                {
                    double av = Math.Abs(A[r, col]);
                    // Picking the largest remaining entry as pivot limits the growth of rounding
                    // error.
                    if (av > best) { best = av; piv = r; }
                }

                if (best < 1e-30)
                {
                    x0 = x1 = x2 = x3 = 0;
                    return false;
                }

                if (piv != col)
                {
                    for (int c = col; c < 5; c++)
                    {
                        double tmp = A[col, c];
                        A[col, c] = A[piv, c];
                        A[piv, c] = tmp;
                    }
                }

                // Scaling the pivot row to 1 and then clearing the column in every other row,
                // above and below, leaves the identity on the left. Column 4 then holds the
                // solution directly.
                double invp = 1.0 / A[col, col];
                for (int c = col; c < 5; c++) A[col, c] *= invp;

                for (int r = 0; r < 4; r++)
                {
                    if (r == col) continue;
                    double f = A[r, col];
                    if (Math.Abs(f) < 1e-30) continue;

                    for (int c = col; c < 5; c++) A[r, c] -= f * A[col, c];
                }
            }

            x0 = A[0, 4]; x1 = A[1, 4]; x2 = A[2, 4]; x3 = A[3, 4];
            return true;
        }

        /// <summary>
        /// Returns e1 and e2 perpendicular to u. The result depends only on u, so equal axes always
        /// give the same basis.
        /// </summary>
        internal static void BuildOrthonormalBasis(IwVector3d u, out IwVector3d e1, out IwVector3d e2)
        {
            u = NormalizeSafe(u);
            // The helper axis is X unless u lies close to X, which keeps u*a far from zero.
            IwVector3d a = (Math.Abs(u.x) < 0.9) ? IwVector3d.UnitX : IwVector3d.UnitY;
            e1 = NormalizeSafe(u * a);
            e2 = u * e1;
        }

        /// <summary>
        /// q is clamped to 0..1. The function returns the first sorted masked value at which the
        /// cumulative weight reaches q times the total, so q = 0 gives the smallest value and q = 1
        /// the largest.
        /// </summary>
        internal static double WeightedPercentile(double[] t, double[] w, bool[] mask, double q)
        {
            q = Math.Clamp(q, 0, 1);

            int n = t.Length;
            var pairs = new (double v, double w)[n];
            int m = 0;
            double wsum = 0;

            for (int i = 0; i < n; i++)
            {
                if (!mask[i]) continue;
                double ww = w[i];
                if (ww <= 0) continue;
                pairs[m++] = (t[i], ww);
                wsum += ww;
            }
            if (m == 0) return 0;

            Array.Sort(pairs, 0, m,
                Comparer<(double v, double w)>.Create((a, b) => a.v.CompareTo(b.v)));

            double target = q * wsum;
            double accum = 0;

            for (int i = 0; i < m; i++)
            {
                accum += pairs[i].w;
                if (accum >= target)
                    return pairs[i].v;
            }
            return pairs[m - 1].v;
        }

        /// <summary>
        /// Weighted least squares for y = k*x + b. Example: x {0,1,2}, y {1,3,5}, unit weights give
        /// means 1 and 3, num = 4 and den = 2, so k = 2 and b = 1.
        /// </summary>
        internal static void FitWeightedLine(double[] x, double[] y, double[] w, out double k, out double b)
        {
            double wsum = 0, sx = 0, sy = 0;
            int n = x.Length;

            // weighted means
            for (int i = 0; i < n; i++)
            {
                double ww = w[i];
                if (ww <= 0) continue;
                wsum += ww;
                sx += ww * x[i];
                sy += ww * y[i];
            }

            // With no positive weight, both outputs are 0.
            if (wsum <= 1e-30)
            {
                k = 0;
                b = 0;
                return;
            }

            sx /= wsum;
            sy /= wsum;

            // slope
            double num = 0, den = 0;
            for (int i = 0; i < n; i++)
            {
                double ww = w[i];
                if (ww <= 0) continue;
                double dx = x[i] - sx;
                num += ww * dx * (y[i] - sy);
                den += ww * dx * dx;
            }

            // When all x values are equal, the slope is undefined, so a flat line at the weighted
            // mean of y is returned.
            if (den <= 1e-30)
            {
                k = 0;
                b = sy;
                return;
            }

            k = num / den;
            b = sy - k * sx;
        }

        // ---------- internals ----------
        public static Mat3 BuildNormalOuterProductMatrix(IwTArray<TriangleSampleCentroidNormal> samples, bool normalizeNormals = true)
        {
            // Builds Σ w·n·nᵀ with no mean removed. n and -n add the same term, so flipped normals
            // do not change the result.
            double m00 = 0, m01 = 0, m02 = 0;
            double m11 = 0, m12 = 0, m22 = 0;

            for (int i = 0; i < samples.Size; i++)
            {
                IwVector3d n = samples[i].N;
                double w = samples[i].W;
                if (w <= 0) continue;

                if (normalizeNormals)
                {
                    double len = n.Length();
                    if (len <= 1e-20) continue;
                    n /= len;
                }

                double nx = n.x, ny = n.y, nz = n.z;

                // Sigma += w * n n^T
                m00 += w * nx * nx;
                m01 += w * nx * ny;
                m02 += w * nx * nz;

                m11 += w * ny * ny;
                m12 += w * ny * nz;

                m22 += w * nz * nz;
            }

            return new Mat3(
                m00, m01, m02,
                m01, m11, m12,
                m02, m12, m22);
        }

        /// <summary>
        /// Spreads maxSamples indices evenly over 0..n-1. Example: n = 10 and maxSamples = 4 give
        /// step 2.5 and indices 0, 2, 5, 7.
        /// </summary>
        internal static int[] BuildSubsetIndices(int n, int maxSamples)
        {
            if (n <= maxSamples)
            {
                var all = new int[n];
                for (int i = 0; i < n; i++) all[i] = i;
                return all;
            }

            int M = maxSamples;
            var idx = new int[M];
            double step = n / (double)M;

            for (int i = 0; i < M; i++)
            {
                int t = (int)(i * step);
                if (t >= n) t = n - 1;
                idx[i] = t;
            }
            return idx;
        }

        /// <summary>
        /// An empty array yields NaN from 0/0.
        /// </summary>
        internal static double Average(double[] arrayOfDouble)
        {
            double total = 0;
            foreach (double value in arrayOfDouble)
                total += value;
            return total / arrayOfDouble.Length;
        }

        /// <summary>
        /// Sorts a copy, so the caller's array keeps its order. An even count averages the two
        /// middle values, and an empty array throws IndexOutOfRangeException.
        /// </summary>
        internal static double Median(double[] a)
        {
            double[] copy = (double[])a.Clone();
            Array.Sort(copy);

            int n = copy.Length;
            if ((n & 1) == 1) return copy[n / 2];
            return 0.5 * (copy[n / 2 - 1] + copy[n / 2]);
        }

        internal static double Dot(IwVector3d a, IwVector3d b)
            => a.x * b.x + a.y * b.y + a.z * b.z;

        internal static IwVector3d NormalizeSafe(IwVector3d v)
        {
            double len = v.Length();
            return (len <= 1e-20) ? IwVector3d.UnitZ : v / len;
        }

        /// <summary>
        /// Covariance of positions about c, divided by the total positive weight. If there is no
        /// positive weight, the result is all zeros.
        /// </summary>
        internal static Mat3 BuildWeightedCovariance(IwTArray<TriangleSampleCentroidNormal> samples, IwVector3d c)
        {
            double xx = 0, xy = 0, xz = 0;
            double yy = 0, yz = 0, zz = 0;
            double wsum = 0;

            for (int i = 0; i < samples.Size; i++)
            {
                double w = Math.Max(0.0, samples[i].W);
                if (w <= 0) continue;

                IwVector3d p = samples[i].P - c;

                double px = p.x;
                double py = p.y;
                double pz = p.z;

                xx += w * px * px;
                xy += w * px * py;
                xz += w * px * pz;

                yy += w * py * py;
                yz += w * py * pz;

                zz += w * pz * pz;

                wsum += w;
            }

            if (wsum > 1e-30)
            {
                double inv = 1.0 / wsum;
                xx *= inv; xy *= inv; xz *= inv;
                yy *= inv; yz *= inv;
                zz *= inv;
            }

            return new Mat3(xx, xy, xz,
                            xy, yy, yz,
                            xz, yz, zz);
        }

        /// <summary>
        /// Only the listed indices count, and a repeated index is counted once for each time it
        /// appears. With no positive weight, the origin is returned.
        /// </summary>
        internal static IwVector3d WeightedCentroid(IwTArray<TriangleSampleCentroidNormal> samples, int[] idx)
        {
            double wsum = 0;
            double sx = 0, sy = 0, sz = 0;
            int n = idx.Length;

            for (int k = 0; k < n; k++)
            {
                TriangleSampleCentroidNormal s = samples[idx[k]];
                double w = Math.Max(0.0, s.W);
                if (w <= 0) continue;

                sx += w * s.P.x;
                sy += w * s.P.y;
                sz += w * s.P.z;
                wsum += w;
            }

            return (wsum <= 1e-30)
                ? new IwVector3d(0, 0, 0)
                : new IwVector3d(sx / wsum, sy / wsum, sz / wsum);
        }

        internal static IwVector3d WeightedCentroid(IwTArray<TriangleSampleCentroidNormal> samples)
        {
            double wsum = 0;
            double sx = 0, sy = 0, sz = 0;

            for (int i = 0; i < samples.Size; i++)
            {
                TriangleSampleCentroidNormal s = samples[i];
                double w = Math.Max(0.0, s.W);
                if (w <= 0) continue;

                sx += w * s.P.x;
                sy += w * s.P.y;
                sz += w * s.P.z;
                wsum += w;
            }
            return (wsum <= 1e-30)
                ? new IwVector3d(0, 0, 0)
                : new IwVector3d(sx / wsum, sy / wsum, sz / wsum);
        }
        /// <summary>
        /// For example, 180 degrees gives π.
        /// </summary>
        public static double DegreesToRadians(double deg)
        {
            return deg * Math.PI / 180.0;
        }
    }
}
