using System;
using Teltazo.SolidsSharp.Core;

namespace A
{
    /// <summary>
    /// Dense and band linear algebra, Bezier and Chebyshev helpers behind the NURBS curve and
    /// surface code: LU solves for interpolation systems, the normal equations of least-squares
    /// fits, binomial tables for rational derivatives, Bezier segment evaluation and the
    /// power/Bezier basis matrices. The routines that take a curve function are in NurbsNumerics.Functions.cs.
    /// </summary>
    internal static partial class NurbsNumerics
    {
        /// <summary>
        /// Stands in for a zero pivot, so a singular matrix still gives finite factors.
        /// </summary>
        private const double TINY_PIVOT = 1.0e-20;

        /// <summary>
        /// The 4d distance between two homogeneous points.
        /// </summary>
        internal static double HomogeneousDistance(IwVector4d a, IwVector4d b)
        {
            return a.DistanceBetween(b);
        }

        /// <summary>
        /// The distance between two points.
        /// </summary>
        internal static double Distance(IwVector3d a, IwVector3d b)
        {
            return a.DistanceBetween(b);
        }

        /// <summary>
        /// Binomial coefficients: row j holds C(j, k) for k = 0..j, for j = 0..n.
        /// </summary>
        internal static int[][] BinomialCoefficients(int n)
        {
            int[][] binomials = new int[n + 1][];
            for (int j = 0; j <= n; j++)
            {
                binomials[j] = new int[n + 1];
                binomials[j][0] = 1;
                for (int k = 1; k <= j; k++)
                {
                    binomials[j][k] = binomials[j - 1][k - 1] + (k < j ? binomials[j - 1][k] : 0);
                }
            }
            return binomials;
        }

        /// <summary>
        /// Copies a plain array into a new IwTArray.
        /// </summary>
        internal static void CopyToIwTArray(double[] values, out IwTArray<double> array)
        {
            array = new IwTArray<double>(values.Length);
            for (int i = 0; i < values.Length; i++)
            {
                array.Add(values[i]);
            }
        }

        /// <summary>
        /// Copies an IwTArray into a new plain array.
        /// </summary>
        internal static void CopyToArray(IwTArray<double> array, out double[] values)
        {
            values = new double[array.Size];
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = array[i];
            }
        }

        /// <summary>
        /// LU decomposition with partial pivoting, in place: the matrix then holds L (unit
        /// diagonal, not stored) below the diagonal and U on and above it. pivots[k] is the row
        /// swapped with row k at step k; determinant is the determinant of the original matrix.
        /// </summary>
        internal static void LUDecompose(ref double[][] matrix, out int[] pivots, out double determinant)
        {
            int n = matrix.Length;
            pivots = new int[n];
            determinant = 1.0;
            for (int k = 0; k < n; k++)
            {
                int pivotRow = k;
                double largest = Math.Abs(matrix[k][k]);
                for (int i = k + 1; i < n; i++)
                {
                    if (Math.Abs(matrix[i][k]) > largest)
                    {
                        largest = Math.Abs(matrix[i][k]);
                        pivotRow = i;
                    }
                }
                pivots[k] = pivotRow;
                if (pivotRow != k)
                {
                    double[] swap = matrix[k];
                    matrix[k] = matrix[pivotRow];
                    matrix[pivotRow] = swap;
                    determinant = -determinant;
                }
                if (matrix[k][k] == 0.0)
                {
                    matrix[k][k] = TINY_PIVOT;
                }
                determinant *= matrix[k][k];
                for (int i = k + 1; i < n; i++)
                {
                    double factor = matrix[i][k] / matrix[k][k];
                    matrix[i][k] = factor;
                    for (int j = k + 1; j < n; j++)
                    {
                        matrix[i][j] -= factor * matrix[k][j];
                    }
                }
            }
        }

        /// <summary>
        /// Solves with the factors of the dense LU decomposition above; the right-hand side is
        /// replaced by the solution.
        /// </summary>
        internal static void LUBackSubstitute(ref double[][] matrix, ref int[] pivots, ref double[] values)
        {
            int n = matrix.Length;
            // Whole rows, multipliers included, were swapped, so every swap is applied first.
            for (int k = 0; k < n; k++)
            {
                double swap = values[k];
                values[k] = values[pivots[k]];
                values[pivots[k]] = swap;
            }
            for (int k = 0; k < n; k++)
            {
                for (int i = k + 1; i < n; i++)
                {
                    values[i] -= matrix[i][k] * values[k];
                }
            }
            for (int i = n - 1; i >= 0; i--)
            {
                double sum = values[i];
                for (int j = i + 1; j < n; j++)
                {
                    sum -= matrix[i][j] * values[j];
                }
                values[i] = sum / matrix[i][i];
            }
        }

        /// <summary>
        /// The dense LU solve for points, one coordinate at a time.
        /// </summary>
        internal static void LUBackSubstitute(ref double[][] matrix, ref int[] pivots, ref IwVector3d[] points)
        {
            double[][] coordinates = SplitCoordinates(points);
            for (int c = 0; c < 3; c++)
            {
                LUBackSubstitute(ref matrix, ref pivots, ref coordinates[c]);
            }
            SetCoordinates(coordinates, points);
        }

        /// <summary>
        /// Band LU decomposition with partial pivoting of a square matrix that has m1 diagonals
        /// below and m2 above the main one; entries outside the band are not read. Row i of upper
        /// holds U[i][i..i+m1+m2]; lower[k] holds the multipliers of step k; pivots[k] is the row
        /// swapped with row k at step k.
        /// </summary>
        internal static void BandLUDecompose(double[][] matrix, int m1, int m2, out double[][] upper, out double[][] lower, out int[] pivots)
        {
            int n = matrix.Length;
            int width = m1 + m2 + 1;
            upper = new double[n][];
            lower = new double[n][];
            pivots = new int[n];
            // Each row is stored from its first band column, so that at step k every row still
            // to be eliminated starts at column k.
            for (int i = 0; i < n; i++)
            {
                upper[i] = new double[width];
                lower[i] = new double[m1];
                int firstColumn = Math.Max(0, i - m1);
                for (int j = 0; j < width; j++)
                {
                    int column = firstColumn + j;
                    if (column < n && column <= i + m2)
                    {
                        upper[i][j] = matrix[i][column];
                    }
                }
            }
            for (int k = 0; k < n; k++)
            {
                int last = Math.Min(k + m1, n - 1);
                int pivotRow = k;
                for (int i = k + 1; i <= last; i++)
                {
                    if (Math.Abs(upper[i][0]) > Math.Abs(upper[pivotRow][0]))
                    {
                        pivotRow = i;
                    }
                }
                pivots[k] = pivotRow;
                if (pivotRow != k)
                {
                    double[] swap = upper[k];
                    upper[k] = upper[pivotRow];
                    upper[pivotRow] = swap;
                }
                if (upper[k][0] == 0.0)
                {
                    upper[k][0] = TINY_PIVOT;
                }
                for (int i = k + 1; i <= last; i++)
                {
                    double factor = upper[i][0] / upper[k][0];
                    lower[k][i - k - 1] = factor;
                    // The row moves one place left as its column k is eliminated.
                    for (int j = 1; j < width; j++)
                    {
                        upper[i][j - 1] = upper[i][j] - factor * upper[k][j];
                    }
                    upper[i][width - 1] = 0.0;
                }
            }
        }

        /// <summary>
        /// Solves with the factors of the band LU decomposition above; the right-hand side is
        /// replaced by the solution.
        /// </summary>
        internal static void BandLUBackSubstitute(double[][] upper, double[][] lower, int[] pivots, int m1, int m2, ref double[] values)
        {
            int n = upper.Length;
            int width = m1 + m2 + 1;
            for (int k = 0; k < n; k++)
            {
                double swap = values[k];
                values[k] = values[pivots[k]];
                values[pivots[k]] = swap;
                int last = Math.Min(k + m1, n - 1);
                for (int i = k + 1; i <= last; i++)
                {
                    values[i] -= lower[k][i - k - 1] * values[k];
                }
            }
            for (int i = n - 1; i >= 0; i--)
            {
                double sum = values[i];
                for (int j = 1; j < width && i + j < n; j++)
                {
                    sum -= upper[i][j] * values[i + j];
                }
                values[i] = sum / upper[i][0];
            }
        }

        /// <summary>
        /// The band LU solve for points, one coordinate at a time.
        /// </summary>
        internal static void BandLUBackSubstitute(double[][] upper, double[][] lower, int[] pivots, int m1, int m2, ref IwVector3d[] points)
        {
            double[][] coordinates = SplitCoordinates(points);
            for (int c = 0; c < 3; c++)
            {
                BandLUBackSubstitute(upper, lower, pivots, m1, m2, ref coordinates[c]);
            }
            SetCoordinates(coordinates, points);
        }

        /// <summary>
        /// The band LU solve for homogeneous points; each of the four coordinates is solved as
        /// independent data.
        /// </summary>
        internal static void BandLUBackSubstitute(double[][] upper, double[][] lower, int[] pivots, int m1, int m2, ref IwVector4d[] points)
        {
            double[][] coordinates = new double[4][];
            for (int c = 0; c < 4; c++)
            {
                coordinates[c] = new double[points.Length];
            }
            for (int i = 0; i < points.Length; i++)
            {
                coordinates[0][i] = points[i].x;
                coordinates[1][i] = points[i].y;
                coordinates[2][i] = points[i].z;
                coordinates[3][i] = points[i].w;
            }
            for (int c = 0; c < 4; c++)
            {
                BandLUBackSubstitute(upper, lower, pivots, m1, m2, ref coordinates[c]);
            }
            for (int i = 0; i < points.Length; i++)
            {
                points[i] = new IwVector4d(coordinates[0][i], coordinates[1][i], coordinates[2][i], coordinates[3][i]);
            }
        }

        /// <summary>
        /// The inverse of a band matrix (m1 diagonals below, m2 above), through its band LU
        /// decomposition; the inverse itself is dense.
        /// </summary>
        internal static double[][] BandInverse(double[][] matrix, int m1, int m2)
        {
            int n = matrix.Length;
            BandLUDecompose(matrix, m1, m2, out double[][] upper, out double[][] lower, out int[] pivots);
            double[][] inverse = new double[n][];
            for (int i = 0; i < n; i++)
            {
                inverse[i] = new double[n];
            }
            for (int j = 0; j < n; j++)
            {
                double[] column = new double[n];
                column[j] = 1.0;
                BandLUBackSubstitute(upper, lower, pivots, m1, m2, ref column);
                for (int i = 0; i < n; i++)
                {
                    inverse[i][j] = column[i];
                }
            }
            return inverse;
        }

        /// <summary>
        /// The transpose of a rectangular matrix.
        /// </summary>
        internal static double[][] Transpose(double[][] matrix)
        {
            int rows = matrix.Length;
            int columns = rows == 0 ? 0 : matrix[0].Length;
            double[][] transposed = new double[columns][];
            for (int j = 0; j < columns; j++)
            {
                transposed[j] = new double[rows];
                for (int i = 0; i < rows; i++)
                {
                    transposed[j][i] = matrix[i][j];
                }
            }
            return transposed;
        }

        /// <summary>
        /// The matrix product a b.
        /// </summary>
        internal static double[][] Multiply(double[][] a, double[][] b)
        {
            int inner = b.Length;
            int columns = inner == 0 ? 0 : b[0].Length;
            double[][] product = new double[a.Length][];
            for (int i = 0; i < a.Length; i++)
            {
                product[i] = new double[columns];
                for (int k = 0; k < inner; k++)
                {
                    double aik = a[i][k];
                    if (aik == 0.0)
                    {
                        continue;
                    }
                    for (int j = 0; j < columns; j++)
                    {
                        product[i][j] += aik * b[k][j];
                    }
                }
            }
            return product;
        }

        /// <summary>
        /// The product of a matrix and a vector.
        /// </summary>
        internal static double[] Multiply(double[][] matrix, double[] vector)
        {
            double[] product = new double[matrix.Length];
            for (int i = 0; i < matrix.Length; i++)
            {
                for (int j = 0; j < vector.Length; j++)
                {
                    product[i] += matrix[i][j] * vector[j];
                }
            }
            return product;
        }

        /// <summary>
        /// The product of a matrix and a column of points.
        /// </summary>
        internal static IwVector3d[] Multiply(double[][] matrix, IwVector3d[] points)
        {
            IwVector3d[] product = new IwVector3d[matrix.Length];
            for (int i = 0; i < matrix.Length; i++)
            {
                IwVector3d sum = new IwVector3d(0.0, 0.0, 0.0);
                for (int j = 0; j < points.Length; j++)
                {
                    sum += matrix[i][j] * points[j];
                }
                product[i] = sum;
            }
            return product;
        }

        /// <summary>
        /// The product of a matrix and a column of homogeneous points.
        /// </summary>
        internal static IwVector4d[] Multiply(double[][] matrix, IwVector4d[] points)
        {
            IwVector4d[] product = new IwVector4d[matrix.Length];
            for (int i = 0; i < matrix.Length; i++)
            {
                IwVector4d sum = new IwVector4d(0.0, 0.0, 0.0, 0.0);
                for (int j = 0; j < points.Length; j++)
                {
                    sum += matrix[i][j] * points[j];
                }
                product[i] = sum;
            }
            return product;
        }

        /// <summary>
        /// The difference a - b, entry by entry.
        /// </summary>
        internal static IwVector3d[] Subtract(IwVector3d[] a, IwVector3d[] b)
        {
            IwVector3d[] difference = new IwVector3d[a.Length];
            for (int i = 0; i < a.Length; i++)
            {
                difference[i] = a[i] - b[i];
            }
            return difference;
        }

        /// <summary>
        /// The difference a - b, entry by entry.
        /// </summary>
        internal static IwVector4d[] Subtract(IwVector4d[] a, IwVector4d[] b)
        {
            IwVector4d[] difference = new IwVector4d[a.Length];
            for (int i = 0; i < a.Length; i++)
            {
                difference[i] = a[i] - b[i];
            }
            return difference;
        }

        /// <summary>
        /// Transposes a rectangular net of homogeneous points: entry [j][i] of the result is
        /// entry [i][j] of the input.
        /// </summary>
        internal static IwVector4d[][] Transpose(IwVector4d[][] points)
        {
            int rows = points.Length;
            int columns = rows == 0 ? 0 : points[0].Length;
            IwVector4d[][] transposed = new IwVector4d[columns][];
            for (int j = 0; j < columns; j++)
            {
                transposed[j] = new IwVector4d[rows];
                for (int i = 0; i < rows; i++)
                {
                    transposed[j][i] = points[i][j];
                }
            }
            return transposed;
        }

        /// <summary>
        /// Evaluates a Bezier segment, given by its homogeneous control points, at the local
        /// parameter t in [0, 1] (de Casteljau).
        /// </summary>
        internal static IwVector4d EvaluateBezier(IwVector4d[] controlPoints, double t)
        {
            IwVector4d[] points = (IwVector4d[])controlPoints.Clone();
            for (int level = 1; level < points.Length; level++)
            {
                for (int i = 0; i < points.Length - level; i++)
                {
                    points[i] = (1.0 - t) * points[i] + t * points[i + 1];
                }
            }
            return points[0];
        }

        /// <summary>
        /// The derivatives of orders 0..number of a Bezier segment, given by its homogeneous
        /// control points, at the local parameter t in [0, 1]. Orders above the degree are zero.
        /// </summary>
        internal static IwVector4d[] EvaluateBezierDerivatives(IwVector4d[] controlPoints, int number, double t)
        {
            int degree = controlPoints.Length - 1;
            IwVector4d[] derivatives = new IwVector4d[number + 1];
            IwVector4d[] differences = (IwVector4d[])controlPoints.Clone();
            double factor = 1.0;
            for (int k = 0; k <= number; k++)
            {
                if (k > degree)
                {
                    derivatives[k] = new IwVector4d(0.0, 0.0, 0.0, 0.0);
                    continue;
                }
                IwVector4d[] segment = new IwVector4d[degree - k + 1];
                Array.Copy(differences, segment, segment.Length);
                // The k-th derivative is p!/(p-k)! times the Bezier curve of the k-th forward
                // differences.
                derivatives[k] = factor * EvaluateBezier(segment, t);
                for (int i = 0; i < degree - k; i++)
                {
                    differences[i] = differences[i + 1] - differences[i];
                }
                factor *= degree - k;
            }
            return derivatives;
        }

        /// <summary>
        /// The Bezier matrix of a degree: the power coefficients of a Bezier segment on [0, 1]
        /// are matrix[i][j] times control point j, with matrix[i][j] = (-1)^(i-j) C(p, j)
        /// C(p - j, i - j) for j &lt;= i.
        /// </summary>
        internal static void BezierMatrix(int degree, out double[][] matrix)
        {
            int[][] binomials = BinomialCoefficients(degree);
            matrix = new double[degree + 1][];
            for (int i = 0; i <= degree; i++)
            {
                matrix[i] = new double[degree + 1];
                for (int j = 0; j <= i; j++)
                {
                    double value = (double)binomials[degree][j] * binomials[degree - j][i - j];
                    matrix[i][j] = ((i - j) % 2 == 0) ? value : -value;
                }
            }
        }

        /// <summary>
        /// The inverse of the lower triangular Bezier matrix above: it turns power coefficients
        /// on [0, 1] into Bezier control values.
        /// </summary>
        internal static void InvertBezierMatrix(int degree, double[][] matrix, out double[][] inverse)
        {
            inverse = new double[degree + 1][];
            for (int i = 0; i <= degree; i++)
            {
                inverse[i] = new double[degree + 1];
            }
            for (int j = 0; j <= degree; j++)
            {
                // Forward substitution for column j of the inverse.
                for (int i = j; i <= degree; i++)
                {
                    double sum = (i == j) ? 1.0 : 0.0;
                    for (int k = j; k < i; k++)
                    {
                        sum -= matrix[i][k] * inverse[k][j];
                    }
                    inverse[i][j] = sum / matrix[i][i];
                }
            }
        }

        /// <summary>
        /// Turns a Chebyshev series c[0]/2 + sum c[k] T_k(y), y in [-1, 1], into the power
        /// coefficients of the same polynomial in y.
        /// </summary>
        internal static void ChebyshevToPower(double[] chebyshev, out double[] power)
        {
            int n = chebyshev.Length;
            power = new double[n];
            if (n == 0)
            {
                return;
            }
            double[] previous = new double[n];
            double[] current = new double[n];
            previous[0] = 1.0;
            power[0] = 0.5 * chebyshev[0];
            if (n == 1)
            {
                return;
            }
            current[1] = 1.0;
            for (int k = 1; k < n; k++)
            {
                for (int i = 0; i < n; i++)
                {
                    power[i] += chebyshev[k] * current[i];
                }
                // T_(k+1) = 2 y T_k - T_(k-1)
                double[] next = new double[n];
                for (int i = 0; i < n; i++)
                {
                    next[i] = (i > 0 ? 2.0 * current[i - 1] : 0.0) - previous[i];
                }
                previous = current;
                current = next;
            }
        }

        /// <summary>
        /// Rewrites, in place, power coefficients in y in [-1, 1] as power coefficients in x in
        /// [a, b], where y = (x - (b + a) / 2) / ((b - a) / 2).
        /// </summary>
        internal static void PowerCoefficientsToInterval(double a, double b, double[] coefficients)
        {
            int n = coefficients.Length;
            double scale = 2.0 / (b - a);
            double shift = -(b + a) / (b - a);
            double[] result = new double[n];
            // Horner's scheme with the linear polynomial scale x + shift.
            for (int k = n - 1; k >= 0; k--)
            {
                for (int i = n - 1; i >= 0; i--)
                {
                    result[i] = result[i] * shift + (i > 0 ? result[i - 1] * scale : 0.0);
                }
                result[0] += coefficients[k];
            }
            Array.Copy(result, coefficients, n);
        }

        /// <summary>
        /// Splits points into their x, y and z coordinate arrays.
        /// </summary>
        private static double[][] SplitCoordinates(IwVector3d[] points)
        {
            double[][] coordinates = new double[3][];
            for (int c = 0; c < 3; c++)
            {
                coordinates[c] = new double[points.Length];
            }
            for (int i = 0; i < points.Length; i++)
            {
                coordinates[0][i] = points[i].x;
                coordinates[1][i] = points[i].y;
                coordinates[2][i] = points[i].z;
            }
            return coordinates;
        }

        /// <summary>
        /// Writes coordinate arrays back into points.
        /// </summary>
        private static void SetCoordinates(double[][] coordinates, IwVector3d[] points)
        {
            for (int i = 0; i < points.Length; i++)
            {
                points[i] = new IwVector3d(coordinates[0][i], coordinates[1][i], coordinates[2][i]);
            }
        }
    }
}
