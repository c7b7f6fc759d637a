/*
 * Numerical helpers for NURBS curve work: binomial coefficients, Newton root finding with
 * bracketing, Gauss-Legendre and Romberg quadrature, Chebyshev fitting with conversion to power
 * coefficients and interval shifts, power/Bezier basis matrices, dense and banded LU factorization
 * with solvers, and small matrix and point-array products. Curve code passes IwNurbsCurve
 * delegates in, and the routines call them to sample values and derivatives. Per-thread caches
 * hold binomial tables and Chebyshev cosine tables, and GetChebyshevCoeffs rebuilds the cosine
 * tables through ChebCosines whenever K changes. Factorizations must run before their solvers with
 * the same arguments: LUDecomp feeds LUSolver and Invert, and BandedLUDecomposition feeds
 * BandMatrixSolver and InvertBanded, whose pivot indices are one-based while LUDecomp's are
 * zero-based.
 */
using Teltazo.SolidsSharp.Core;
using System;

namespace Teltazo.SolidsSharp.Curve
{
    internal static class IwNurbsMath
    {
        /// <summary>
        /// Read-only value that replaces an exactly zero pivot in LUDecomp and in the banded
        /// decomposition, so elimination can divide and carry on instead of stopping at a singular
        /// column.
        /// </summary>
        private static double m_Tol = 0.0001;
        /// <summary>
        /// Per-thread cache of binomial tables indexed by their largest n. The seven slots allow
        /// BinomialCoeffs arguments 0 through 6. Callers receive the cached array itself, so
        /// writing into it changes later results on that thread.
        /// </summary>
        [ThreadStatic]
        internal static int[][][] s_SavedBinomialCoeffs = null;
        /// <summary>
        /// Chebyshev nodes cos(pi (j + 0.5) / K) for the current K, built per thread by
        /// ChebCosines.
        /// </summary>
        [ThreadStatic]
        internal static double[] m_chebCos = null;
        /// <summary>
        /// Table m_chebCos2[j][k] = cos(pi k (j + 0.5) / K), the value of the k-th Chebyshev
        /// polynomial at node j. Its column 1 repeats m_chebCos.
        /// </summary>
        [ThreadStatic]
        internal static double[][] m_chebCos2 = null;
        /// <summary>
        /// The K that both tables were last built for on this thread. Its start value 0 means no
        /// table yet, so the first call with a positive K builds them.
        /// </summary>
        [ThreadStatic]
        internal static int m_chebCosK = 0;

        /// <summary>
        /// computes coefficients with no repetitions binomial coefficients as if using pascal's triangle.  also caches these coefficients
        /// </summary>
        internal static int[][] BinomialCoeffs(int max)
        {
            // Row n of the returned table holds C(n, i) for i up to n and zeros beyond. For max =
            // 3 the rows are [1,0,0,0], [1,1,0,0], [1,2,1,0] and [1,3,3,1]. The table is built
            // once per thread for each max and reused afterwards.
            if (s_SavedBinomialCoeffs == null)
            {
                s_SavedBinomialCoeffs = new int[7][][];
            }
            if (s_SavedBinomialCoeffs[max] != null)
            {
                return s_SavedBinomialCoeffs[max];
            }
            if (max < 0)
            {
                throw new Exception("Binomial coefficients must be positive");
            }
            int[][] coeffs;
            coeffs = new int[max + 1][];
            for (int n = 0; n <= max; n++)
            {
                coeffs[n] = new int[max + 1];
                for (int i = 0; i <= n; i++)
                {
                    coeffs[n][i] = Choose(n, i);
                }
            }
            s_SavedBinomialCoeffs[max] = coeffs;
            return coeffs;
        }
        /// <summary>
        /// Computes n! / (i! (n - i)!) in int arithmetic and returns 0 when i exceeds n. The result
        /// is exact only while n is at most 12, since 13! exceeds the int range; tables from
        /// BinomialCoeffs stop at n = 6. A negative i reaches Factorial with a negative argument
        /// and throws.
        /// </summary>
        internal static int Choose(int n, int i)
        {
            if (i > n)
            {
                return 0;
            }
            return (Factorial(n) / (Factorial(i) * (Factorial(n - i))));
        }
        /// <summary>
        /// Recursive factorial in which 0 and 1 both give 1 and each level multiplies by n, so
        /// Factorial(4) = 4 * 3 * 2 * 1 = 24.
        /// </summary>
        internal static int Factorial(int n)
        {
            if (n < 0)
            {
                throw new Exception("Can't take a factorial of a negative number");
            }
            if (n > 1)
            {
                return n * Factorial(n - 1);
            }
            return 1;
        }

        /// <summary>
        /// Euclidean distance over all four components with w included, so points that differ only
        /// in w come out a nonzero distance apart.
        /// </summary>
        internal static double Distance4d(IwVector4d vec1, IwVector4d vec2)
        {
            return Math.Sqrt(Math.Pow(vec1.x - vec2.x, 2) + Math.Pow(vec1.y - vec2.y, 2) + Math.Pow(vec1.z - vec2.z, 2) + Math.Pow(vec1.w - vec2.w, 2));
        }

        /// <summary>
        /// Straight-line distance between two 3D points; AbsVal below applies the same formula
        /// against the origin.
        /// </summary>
        internal static double Distance3d(IwVector3d vec1, IwVector3d vec2)
        {
            return Math.Sqrt(Math.Pow(vec1.x - vec2.x, 2) + Math.Pow(vec1.y - vec2.y, 2) + Math.Pow(vec1.z - vec2.z, 2));
        }

        internal static double AbsVal(IwVector3d vec)
        {
            return Math.Sqrt(Math.Pow(vec.x, 2) + Math.Pow(vec.y, 2) + Math.Pow(vec.z, 2));
        }

        /// <summary>
        /// Returns false only when LineLineClosestPoint fails. Otherwise param1 and param2 are the
        /// closest-point parameters on each line, and intersection is point1 + vec1 * param1. Skew
        /// lines also return true: a gap above 1e-11 produces only a console message, so callers
        /// that need a real crossing must compare the two points themselves.
        /// </summary>
        internal static bool Intersect3DLines(IwVector3d point1, IwVector3d vec1, IwVector3d point2, IwVector3d vec2, ref double param1, ref double param2, ref IwVector3d intersection)
        {
            param1 = 1.7976931348623158e+307;
            param2 = 1.7976931348623158e+307;
            if (!IwGeometryUtilities.LineLineClosestPoint(point1, vec1, point2, vec2, out param1, out param2))
            {
                return false;
            }
            IwVector3d point11, point22;
            point11 = point1 + vec1 * param1;
            point22 = point2 + vec2 * param2;
            double distance;
            distance = point11.DistanceBetween(point22);
            intersection = point11;
            if (distance > 1e-11)
            {
                Console.WriteLine("something went wrong");
            }
            return true;
        }

        /// <summary>
        /// Copies the IwTArray elements in index order into a new array of the same size.
        /// CopyArrayToIwTArray below does the reverse, appending each element to a new IwTArray.
        /// </summary>
        internal static void CopyIwTArrayToArray(IwTArray<double> array, out double[] arrayCopy)
        {
            arrayCopy = new double[array.Size];
            for (int i = 0; i < array.Size; i++)
            {
                arrayCopy[i] = array[i];
            }
        }
        internal static void CopyArrayToIwTArray(double[] array, out IwTArray<double> arrayCopy)
        {
            arrayCopy = new IwTArray<double>();
            for (int i = 0; i < array.Length; i++)
            {
                arrayCopy.Add(array[i]);
            }
        }

        /// <summary>
        /// Plain Newton iteration for func(x) = value, starting from the midpoint of [x1, x2] and
        /// running at most 20 steps. It returns once a step is shorter than xacc. It throws as soon
        /// as an iterate leaves the interval, so a zero derivative with a nonzero residual fails at
        /// once through its infinite step. Unlike the bracketed variants it never bisects.
        /// </summary>
        internal static double NewtonMethodReal(IwNurbsCurve.ValueAndDerivativeFunction func, double x1, double x2, double xacc, double value)
        {
            const int MAX_ITERATIONS = 20;
            int count;
            double delx;
            double f, df;
            double rtn;

            rtn = 0.5 * (x1 + x2);

            for (count = 0; count < MAX_ITERATIONS; count++)
            {
                func.Invoke(rtn, out f, out df);
                f -= value;

                delx = f / df;
                rtn -= delx;
                // (x1 - rtn) * (rtn - x2) is negative exactly when rtn lies outside the interval,
                // whichever of x1 and x2 is larger; an iterate landing on an endpoint gives zero
                // and is kept.
                if ((x1 - rtn) * (rtn - x2) < 0.0)
                {
                    throw new Exception("Newton's method has jumped out of brackets");
                }
                else if (Math.Abs(delx) < xacc)
                {
                    return rtn;
                }
            }
            throw new Exception("Maximum number of iterations exceeded");
        }

        /// <summary>
        /// Bracketed Newton solve of func(x) = value on [x1, x2], mixing Newton steps with
        /// bisection so each iterate stays inside the shrinking bracket, for up to 100 iterations.
        /// An endpoint whose residual is under 1e-12 is returned at once, with x2 checked before
        /// x1. Endpoints whose residuals share a sign throw.
        /// </summary>
        internal static double NewtonMethodRealSafe(IwNurbsCurve.ValueAndDerivativeFunction func, double x1, double x2, double xacc, double value)
        {
            const int MAX_ITERATIONS = 100;
            int count;
            double df;
            double dx, dxold, f, fh, fl;
            double temp;
            double xh, xl;
            double rts;
            func(x1, out fl, out df);
            fl -= value;
            func(x2, out fh, out df);
            fh -= value;
            if (Math.Abs(fh) < 1.0e-12)
            {
                return x2;
            }
            else if (Math.Abs(fl) < 1.0e-12)
            {
                return x1;
            }
            else if ((fl > 0.0 && fh > 0.0) ||
              (fl < 0.0 && fh < 0.0))
            {
                throw new Exception("Root must be bracketed");
            }
            else if (fl == 0.0)
            {
                return x1;
            }
            else if (fh == 0.0)
            {
                return x2;
            }
            else
            {
                // xl is kept on the side where the residual is negative and xh on the side where
                // it is positive, which the bracket update at the end of the loop relies on. With
                // fl = -1 and fh = 2 this gives xl = x1 and xh = x2.
                if (fl < 0.0)
                {
                    xl = x1;
                    xh = x2;
                }
                else
                {
                    xh = x1;
                    xl = x2;
                }
                // Worked case with value 2 and func(x) = x*x on [1, 2]: rts = 1.5 gives f = 0.25
                // and df = 3. The bracket factors -1.75 and 1.25 have opposite signs, and |2f| =
                // 0.5 is not above |dxold * df| = 3, so a Newton step of 0.0833 moves rts to
                // 1.4167. Its residual 0.0069 is positive, so that point becomes the new xh.
                rts = 0.5 * (x1 + x2);
                dxold = Math.Abs(x2 - x1);
                dx = dxold;
                func(rts, out f, out df);
                f -= value;
                for (count = 0; count < MAX_ITERATIONS; count++)
                {
                    // Bisect when the Newton step would land outside [xl,xh] or would not halve
                    // the step from two iterations back. Both factors use the current bracket
                    // ends xh and xl.
                    if (((rts - xh) * df - f) *
                      ((rts - xl) * df - f) > 0.0 ||
                      Math.Abs(2.0 * f) > Math.Abs(dxold * df))
                    {
                        // Bisection sets dx to half the current bracket. If the midpoint equals
                        // xl, the bracket can no longer be split in floating point and rts is
                        // returned.
                        dxold = dx;
                        dx = 0.5 * (xh - xl);
                        rts = xl + dx;
                        if (xl == rts)
                        {
                            return rts;
                        }
                    }
                    else
                    {
                        // dxold keeps the previous step length, which the halving test at the top
                        // of the next pass compares against. An rts left unchanged by the Newton
                        // step means the step fell below rounding, so it is returned.
                        dxold = dx;
                        dx = f / df;
                        temp = rts;
                        rts -= dx;
                        if (temp == rts)
                        {
                            return rts;
                        }
                    }
                    // Converged once the step just taken, Newton or bisection, is shorter than
                    // xacc. Otherwise a fresh residual and derivative are taken, and the bracket
                    // end with the matching sign moves to rts.
                    if (Math.Abs(dx) < xacc)
                    {
                        return rts;
                    }
                    func(rts, out f, out df);
                    f -= value;
                    if (f < 0.0)
                    {
                        xl = rts;
                    }
                    else
                    {
                        xh = rts;
                    }
                }
            }
            throw new Exception("Maximum number of iterations exceeded");
        }
        /// <summary>
        /// Fills x and w with the Gauss-Legendre abscissas and weights for x.Length points on [x1,
        /// x2]; w must be at least as long as x. The roots are symmetric about the midpoint, so
        /// only (n + 1) / 2 of them are found and each is mirrored. For an odd count the middle
        /// root is written twice.
        /// </summary>
        internal static void GaussLegendre(double x1, double x2, ref double[] x, ref double[] w)
        {
            const double ACC = 0.00000000000001;
            int m, j, i;
            double z1, z, xm, xl, pp, p3, p2, p1;
            int n = x.Length;
            m = (n + 1) / 2;
            xm = 0.5 * (x2 + x1);
            xl = 0.5 * (x2 - x1);
            for (i = 0; i < m; i++)
            {
                // The starting guess cos(pi (i + 0.75) / (n + 0.5)) is largest for i = 0. Newton
                // then refines it until successive values differ by at most 1e-14.
                z = Math.Cos(Math.PI * (i + 0.75) / (n + 0.5));
                do
                {
                    p1 = 1.0;
                    p2 = 0.0;
                    // The three-term recurrence leaves P_n(z) in p1 and P_{n-1}(z) in p2. pp is
                    // then P_n'(z), computed as n (z P_n - P_{n-1}) / (z^2 - 1).
                    for (j = 0; j < n; j++)
                    {
                        p3 = p2;
                        p2 = p1;
                        p1 = ((2 * j + 1) * z * p2 - j * p3) / (j + 1);
                    }
                    pp = n * (z * p1 - p2) / (z * z - 1.0);
                    z1 = z;
                    z = z1 - p1 / pp;
                } while (Math.Abs(z - z1) > ACC);
                // Roots are mapped by xm - xl z and xm + xl z with the smaller abscissa first, so
                // x ascends; the weight is 2 xl / ((1 - z^2) P_n'(z)^2). For two points on [0, 1],
                // z = 0.5774 and P_2' = 1.732 give x = 0.2113 and 0.7887, with both weights 0.5,
                // which sum to the interval length.
                x[i] = xm - xl * z;
                x[n - 1 - i] = xm + xl * z;
                w[i] = 2.0 * xl / ((1.0 - z * z) * pp * pp);
                w[n - 1 - i] = w[i];
            }
        }
        /// <summary>
        /// Simple integration with gaussian quadrature
        /// </summary>
        internal static void Integrate(IwNurbsCurve.ValueFunction func, int N, double x1, double x2, out double ans)
        {
            // Weighted sum of func at the N Gauss-Legendre points of [x1, x2], exact for
            // polynomials up to degree 2N - 1; N of zero yields 0.
            double sum = 0.0;
            double[] x = new double[N], w = new double[N];
            GaussLegendre(x1, x2, ref x, ref w);
            for (int i = 0; i < N; i++)
            {
                double f;
                func(x[i], out f);
                sum += w[i] * f;
            }
            ans = sum;
        }
        internal static void RombIntegrate(IwNurbsCurve.ValueFunction func, double x1, double x2, out double ans)
        {
            // Romberg integration: trapezoid estimates with 1, 2, 4, ... intervals are
            // extrapolated to zero step size. It allows up to 20 refinements and throws if none
            // meets the relative tolerance RITOL.
            const int MAX_STEPS = 20, MAX_DEVEL_TABLE = MAX_STEPS + 1,
                NUM_DEVEL_APX = 5;

            double RITOL = 0.000000001;

            int k, j;
            double sum = 0.0, dSlarge, dSsma;
            double[] nSsteps = new double[MAX_STEPS];
            double[] dSstep_table = new double[MAX_DEVEL_TABLE];
            double[] dSstep_apx = new double[NUM_DEVEL_APX];
            double[] dSsumm_apx = new double[NUM_DEVEL_APX];

            //first estimate
            dSstep_table[0] = 1.0;
            // Each pass hands trapzd the previous sum by reference, and trapzd needs the passes in
            // the order k = 1, 2, 3, ... to refine it. nSsteps[k - 1] then holds the estimate with
            // 2^(k - 1) intervals.
            for (k = 1; k <= MAX_STEPS; k++)
            {
                trapzd(func, ref sum, x1, x2, k);
                nSsteps[k - 1] = sum;
                //approximate it each time after the first NUM_DEVEL_APX are determined
                if (k >= NUM_DEVEL_APX)
                {
                    // From the fifth pass on, the latest five (step, estimate) pairs go to polint
                    // and are extrapolated to step 0. dSsma, the last correction polint added,
                    // serves as the error estimate.
                    for (j = 0; j < NUM_DEVEL_APX; j++)
                    {
                        //pull out the correct step and summ points to approximate
                        dSstep_apx[j] = dSstep_table[k - NUM_DEVEL_APX + j];
                        dSsumm_apx[j] = nSsteps[k - NUM_DEVEL_APX + j];
                    }
                    dSlarge = 0.0;
                    dSsma = 0.0;
                    //where the approximation happens and the estimated error is gotten
                    polint(dSstep_apx, dSsumm_apx, 0.0, out dSlarge, out dSsma);
                    // The result is accepted when the error estimate is at most 1e-9 times the
                    // result's size. An integral whose value is near zero can therefore run
                    // through all 20 passes and throw.
                    if (Math.Abs(dSsma) <= RITOL * Math.Abs(dSlarge))
                    {
                        ans = dSlarge;
                        return;
                    }
                }
                // Entry k is the squared relative step of the next pass, a quarter of the one
                // before because each pass halves the step. The trapezoid error of a smooth
                // integrand runs in even powers of the step, so extrapolation is done in this
                // variable.
                dSstep_table[k] = 0.25 * dSstep_table[k - 1];
            }
            throw new Exception("Too many steps in routine");
        }
        /// <summary>
        /// Neville-style polynomial interpolation of the points (xa, ya) at x: y is the value and
        /// dy is the last correction added, used as an error estimate. The tables c and d hold
        /// corrections that move the current value up or down the tableau, starting from the
        /// tabulated point nearest x.
        /// </summary>
        internal static void polint(double[] xa, double[] ya, double x, out double y, out double dy)
        {
            int i, m;
            int ns = 0;
            double den, dif, dift, ho, hp, w;
            int N = xa.Length;
            double[] c = new double[N];
            double[] d = new double[N];
            dy = 0.0;
            // ns ends at the index of the xa nearest x, and y starts from its ya. ns is then
            // decremented so it points at the entry just below the current path.
            dif = Math.Abs(x - xa[0]);
            for (i = 0; i < N; i++)
            {
                if ((dift = Math.Abs(x - xa[i])) < dif)
                {
                    ns = i;
                    dif = dift;
                }
                c[i] = ya[i];
                d[i] = ya[i];
            }
            y = ya[ns];
            ns--;
            // Passes run from m = 1 to N - 2, each adding one correction to y. Equal xa values
            // within a pass make den zero and throw.
            for (m = 1; m < N - 1; m++)
            {
                for (i = 0; i < N - m; i++)
                {
                    ho = xa[i] - x;
                    hp = xa[i + m] - x;
                    w = c[i + 1] - d[i];
                    if ((den = ho - hp) == 0.0)
                    {
                        throw new Exception("Error in routine polint");
                    }
                    den = w / den;
                    d[i] = hp * den;
                    c[i] = ho * den;
                }
                // The c correction (moving up) is taken while the current position lies in the
                // lower half of the remaining entries; otherwise the d correction is taken (moving
                // down, with ns decreasing). This keeps the path centred on x.
                if ((2 * (ns + 1)) < (N - m))
                {
                    dy = c[ns + 1];
                }
                else
                {
                    dy = d[ns];
                    ns--;
                }
                y += dy;
            }
        }
        /// <summary>
        /// Trapezoid refinement for Romberg. n = 1 sets s to the single-interval rule. Each later n
        /// adds 2^(n - 2) midpoints of the previous intervals and averages them with the incoming
        /// s, so s must be the result of the call with n - 1. After n calls s equals the rule with
        /// 2^(n - 1) intervals.
        /// </summary>
        private static void trapzd(IwNurbsCurve.ValueFunction func, ref double s, double x1, double x2, int n)
        {
            double x, tnm, sum, del, func1, func2;
            int it, j;

            if (n == 1)
            {
                func(x1, out func1);
                func(x2, out func2);
                s = 0.5 * (x2 - x1) * (func1 + func2);
            }
            else
            {
                //will return the answer to n-1 timesc
                it = 1;
                // it doubles n - 2 times, giving 2^(n - 2) new points spaced del apart from x1 +
                // del / 2. For n = 2 that is one point at the midpoint, and s becomes 0.5 (s + (x2
                // - x1) f(mid)), the two-interval trapezoid rule.
                for (j = 0; j < n - 2; j++)
                {
                    it <<= 1;
                }
                tnm = it;
                del = (x2 - x1) / tnm;
                x = x1 + 0.5 * del;
                sum = 0.0;
                double tsum;
                for (j = 0; j < it; j++, x += del)
                {
                    func(x, out tsum);
                    sum += tsum;
                }
                s = 0.5 * (s + (x2 - x1) * sum / tnm);
            }
        }

        internal static void ChebToPoly(double[] chebCoeffs, out double[] polyCoeffs)
        {
            // Converts Chebyshev coefficients into the power coefficients of the same polynomial
            // in the normalized variable y on [-1, 1], halving the first coefficient as
            // GetChebyshevCoeffs' output requires. sv holds the previous stage of the recurrence.
            // Two coefficients [c0, c1] give [0.5 c0, c1], that is 0.5 c0 + c1 y. An empty input
            // throws on chebCoeffs[n - 1].
            int n = chebCoeffs.Length;
            int j, h;
            double tmp;
            double[] sv = new double[n];
            polyCoeffs = new double[n];
            for (j = 0; j < n; j++)
            {
                polyCoeffs[j] = sv[j] = 0.0;
            }
            polyCoeffs[0] = chebCoeffs[n - 1];
            // Working down from the highest coefficient, each pass doubles the running polynomial
            // and shifts it up one power (multiplying by 2y), subtracts the previous stage and
            // adds the next Chebyshev coefficient. This applies T_{k+1} = 2y T_k - T_{k-1} to
            // coefficient arrays.
            for (j = n - 2; j > 0; j--)
            {
                for (h = n - j; h > 0; h--)
                {
                    tmp = polyCoeffs[h];
                    polyCoeffs[h] = 2.0 * polyCoeffs[h - 1] - sv[h];
                    sv[h] = tmp;
                }
                tmp = polyCoeffs[0];
                polyCoeffs[0] = -sv[0] + chebCoeffs[j];
                sv[0] = tmp;
            }
            // The last stage multiplies by y once more without doubling, subtracts sv, and adds
            // half of chebCoeffs[0].
            for (j = n - 1; j > 0; j--)
            {
                polyCoeffs[j] = polyCoeffs[j - 1] - sv[j];
            }
            polyCoeffs[0] = -sv[0] + 0.5 * chebCoeffs[0];
        }

        /// <summary>
        /// shifts the polynomial, beg and end are the new begin and end that the polynomial is taken over
        /// polyCoeffs are the polynomial coeffs in there new interval
        /// </summary>
        internal static void PolyShift(double beg, double end, double[] polyCoeffs)
        {
            // Rewrites in place the power coefficients in y = 2 (x - mid) / (end - beg), where mid
            // is the interval centre, as coefficients in x; polyDegree holds the coefficient
            // count. Scaling coefficient i by (2 / (end - beg))^i gives a polynomial in x - mid,
            // and the nested loop then expands the powers of (x - mid). For beg = 0 and end = 2,
            // the input y with coefficients [0, 1] becomes [-1, 1], that is x - 1.
            double dis, cMul;
            int d, i;
            int polyDegree = polyCoeffs.Length;
            dis = 2.0 / (end - beg);
            cMul = dis;
            //now multiple to get new normalized coeffs
            for (i = 1; i < polyDegree; i++)
            {
                polyCoeffs[i] *= cMul;
                cMul *= dis;
            }
            dis = 0.5 * (beg + end);
            // Repeated synthetic division by (x - mid): pass d finalizes coefficient d, and after
            // polyDegree - 1 passes every coefficient belongs to a plain power of x.
            for (d = 0; d <= polyDegree - 2; d++)
            {
                for (i = polyDegree - 2; i >= d; i--)
                {
                    polyCoeffs[i] -= dis * polyCoeffs[i + 1];
                }
            }
        }
        /// <summary>
        /// Same rewrite for homogeneous point coefficients, except that the input variable is t =
        /// (x - beg) / (end - beg) on [0, 1], so coefficients are scaled by (1 / (end - beg))^i and
        /// shifted by beg. For beg = 1 and end = 3, the coefficients [0, 1] for t become [-0.5,
        /// 0.5], that is (x - 1) / 2.
        /// </summary>
        internal static void PolyShift(double beg, double end, IwVector4d[] polyCoeffs)
        {
            double dis, cMul;
            int d, i;
            int polyDegree = polyCoeffs.Length;
            dis = 1.0 / (end - beg);
            cMul = dis;
            //now multiple to get new normalized coeffs
            for (i = 1; i < polyDegree; i++)
            {
                polyCoeffs[i] *= cMul;
                cMul *= dis;
            }
            dis = beg;
            for (d = 0; d <= polyDegree - 2; d++)
            {
                for (i = polyDegree - 2; i >= d; i--)
                {
                    polyCoeffs[i] -= dis * polyCoeffs[i + 1];
                }
            }
        }
        /// <summary>
        /// Chebyshev coefficients of func on [a, b] from K samples at the Chebyshev nodes, mapped
        /// by x = y (b - a) / 2 + (b + a) / 2, with coeffs[k] = (2 / K) Σ_j f(x_j) T_k(y_j). The
        /// node tables are rebuilt only when K differs from the one cached on this thread. func is
        /// still called K times for each k, K * K calls in all. The output fits ChebToPoly followed
        /// by PolyShift(a, b, ...) on the double array.
        /// </summary>
        internal static void GetChebyshevCoeffs(IwNurbsCurve.ValueFunction func, double a, double b, int K, out double[] coeffs)
        {
            double arg2, fac, bmab2, bmab2cos;
            int j, k;
            bool same_dim = K == m_chebCosK;
            double sum;
            double pt;
            coeffs = new double[K];
            bmab2 = 0.5 * (b - a);
            bmab2cos = 0.5 * (b + a);
            fac = 2.0 / K;
            if (!same_dim)
            {
                ChebCosines(K);
            }
            for (k = 0; k < K; k++)
            {
                sum = 0.0;
                for (j = 0; j < K; j++)
                {
                    arg2 = m_chebCos[j];
                    func(arg2 * bmab2 + bmab2cos, out pt);
                    pt *= m_chebCos2[j][k];
                    sum += pt;
                }
                coeffs[k] = fac * sum;
            }
        }
        /// <summary>
        /// Builds both node tables for K points and records K last, so m_chebCosK always matches
        /// the tables. K of zero leaves empty tables.
        /// </summary>
        internal static void ChebCosines(int K)
        {
            int j, k;
            m_chebCos = new double[K];
            m_chebCos2 = new double[K][];
            for (j = 0; j < K; j++)
            {
                m_chebCos[j] = Math.Cos(Math.PI * (j + 0.5) / K);
                m_chebCos2[j] = new double[K];
                for (k = 0; k < K; k++)
                {
                    m_chebCos2[j][k] = Math.Cos(Math.PI * k * (j + 0.5) / K);
                }
            }
            m_chebCosK = K;
        }
        /// <summary>
        /// Evaluates Σ controlPoint[i] t^i with a running power of param. degree here is the
        /// coefficient count, so three coefficients give c0 + c1 t + c2 t^2.
        /// </summary>
        internal static IwVector4d ComputePointPowerBasis(IwVector4d[] controlPoint, double param)
        {
            int degree = controlPoint.Length;
            double tPower = 1.0;
            IwVector4d point = new IwVector4d(0, 0, 0, 0);
            for (int i = 0; i < degree; i++)
            {
                point += controlPoint[i] * tPower;
                tPower *= param;
            }
            return point;
        }

        /// <summary>
        /// Value and derivatives up to nthDeriv of a rational curve from homogeneous power
        /// coefficients. The first loop differentiates term by term: pow runs through (i + 1), (i +
        /// 1)(i + 2), ..., the factor (i + j)! / i! that t^(i + j) picks up after j derivatives.
        /// Terms past the last coefficient are skipped, so derivatives of order degree or more
        /// receive none.
        /// </summary>
        internal static IwVector4d[] ComputePointDerivPowerBasis(IwVector4d[] controlPoint, int nthDeriv, double param)
        {
            //this is done in 4d to make things easier for nurbs curves
            int degree = controlPoint.Length;
            IwVector4d[] point = new IwVector4d[nthDeriv + 1];
            double tPow = 1.0;
            for (int i = 0; i < degree; i++)
            {
                point[0] += controlPoint[i] * tPow;
                int pow = i + 1;
                for (int j = 1; j <= nthDeriv && i + j < degree; j++)
                {
                    point[j] += controlPoint[i + j] * tPow * pow;
                    pow *= i + j + 1;
                }
                tPow *= param;
            }

            int[][] binomialCoeffs = new int[nthDeriv + 1][];
            binomialCoeffs = IwNurbsMath.BinomialCoeffs(nthDeriv);
            double[] weights = new double[nthDeriv + 1];
            for (int k = 0; k <= nthDeriv; k++)
            {
                weights[k] = point[k].w;
            }
            // The xyz of each derivative is reduced by Σ C(j, i) w^(i) P[j - i] / w, using weights
            // captured before any change. Because P[0] stays homogeneous, P[j] ends up holding w
            // times the Cartesian derivative. The final loop gives it the w of P[0], so dividing
            // xyz by w yields the derivative. A zero weight skips the reduction. nthDeriv is
            // capped at 6 by the binomial cache.
            for (int j = 1; j <= Math.Min(nthDeriv, degree - 1); j++)
            {
                IwVector3d v = new IwVector3d(point[j].x, point[j].y, point[j].z);
                for (int i = 1; i <= j; i++)
                {
                    if (weights[0] != 0)
                    {
                        v -= binomialCoeffs[j][i] * weights[i] * new IwVector3d(point[j - i].x, point[j - i].y, point[j - i].z) / weights[0];
                    }
                }
                point[j] = v.CreateVector4d();
            }
            // Example with coefficients (0,0,0,1) and (2,0,0,1) at t = 1: P[0] = (2,0,0,2) and
            // P[1] = (2,0,0,1). The reduction gives (2,0,0) - 1 * 1 * (2,0,0) / 2 = (1,0,0) with w
            // 2, and 1 / 2 = 0.5 matches the derivative of 2t / (1 + t) at t = 1.
            for (int i = 1; i <= Math.Min(nthDeriv, degree - 1); i++)
            {
                point[i] = new IwVector4d(point[i].x, point[i].y, point[i].z, point[0].w);
            }
            return point;
        }

        /// <summary>
        // For a normalized interval [0 1], computes the matrix that will convert
        // a vector of coefficients of the polynomial in the power basis into a
        // vector of Bezier control points,
        // Vector B = M Vector A
        // mat[deg - indices out of degree's + 1][deg - indices out of degree's +1].
        // Note that M[i][j] = M[deg-i][deg-j] ... there's symmetry here.
        /// </summary>
        internal static void BezierToPowerMatrix(int deg, out double[][] M)
        {
            // The matrix built is lower triangular with M[i][j] = (-1)^(i - j) C(deg, i) C(i, j)
            // for j ≤ i, so multiplying it by Bezier control points on [0, 1] yields power
            // coefficients. For deg = 2 its rows are [1, 0, 0], [-2, 2, 0] and [1, -2, 1], so b0,
            // b1, b2 give a1 = 2 b1 - 2 b0 and a2 = b0 - 2 b1 + b2. deg is limited to 6 by the
            // binomial cache.
            double sign;
            int half, j, mid;
            int i;
            int[][] coef = BinomialCoeffs(deg);

            M = new double[deg + 1][];
            for (i = 0; i <= deg; i++)
            {
                M[i] = new double[deg + 1];
                for (j = i + 1; j <= deg; j++)
                {
                    M[i][j] = 0.0;
                }
            }
            M[0][0] = M[deg][deg] = 1.0;
            if (deg % 2 == 1)
            {
                M[deg][0] = -1;
            }
            else
            {
                M[deg][0] = 1;
            }
            sign = -1;
            // The diagonal and the first column are set directly, with signs alternating down the
            // column, and each first-column entry of row i is mirrored into the last row at column
            // deg - i.
            for (i = 1; i < deg; i++)
            {
                M[i][i] = coef[deg][i];
                M[i][0] = M[deg][deg - i] = sign * M[i][i];
                sign = -sign;
            }
            half = (deg + 1) / 2;
            mid = deg - 1;
            // Interior entries use C(deg, i) C(deg - i, j - i), which equals C(deg, j) C(j, i).
            // Each is mirrored to row deg - i, column deg - j, so only columns below half are
            // visited, and mid shrinks by one per column.
            for (i = 1; i < half; i++)
            {
                sign = -1;
                for (j = i + 1; j <= mid; j++)
                {
                    M[j][i] = M[mid][deg - j] = sign * coef[deg][i] *
                        coef[deg - i][j - i];
                    sign = -sign;
                }
                --mid;
            }
        }

        /// <summary>
        /// For a normalized interval [0 1], computes the matrix that will convert
        /// a vector of coefficients of the polynomial in the Bezier basis to a vector
        /// of coefficients in the power basis
        /// Vector A = M^{-1} Vector B
        /// mat[deg - indices out of degree's + 1][deg - indices out of degree's +1].
        /// Note that M^{-1}[i][j] = M^{-1}[deg-i][deg-j] ... there's symmetry here.
        /// </summary>
        internal static void PowerToBezierMatrix(int deg, double[][] M, out double[][] MI)
        {
            // Inverts the lower triangular M from BezierToPowerMatrix for the same deg by forward
            // substitution, column by column. The result maps power coefficients on [0, 1] to
            // Bezier control points. Its first column and last row are all ones and its diagonal
            // is 1 / M[i][i]. For deg = 2 its rows are [1, 0, 0], [1, 0.5, 0] and [1, 1, 1], so b1
            // = a0 + a1 / 2.
            int i, j, mid, half;
            MI = new double[deg + 1][];

            for (i = 0; i <= deg; i++)
            {
                MI[i] = new double[deg + 1];
                for (j = i + 1; j <= deg; j++)
                {
                    MI[i][j] = 0.0;
                }
            }
            for (i = 0; i <= deg; i++)
            {
                MI[i][0] = MI[deg][i] = 1;
                MI[i][i] = 1.0 / M[i][i];
            }
            half = (deg + 1) / 2;
            mid = deg - 1;
            for (i = 1; i < half; i++)
            {
                // Each interior entry solves row j of M times column i of MI equal to zero, using
                // the entries k from i to j - 1 already found. It is mirrored to row deg - i,
                // column deg - j, the same symmetry M has.
                for (j = i + 1; j <= mid; j++)
                {
                    double sum = 0;
                    for (int k = i; k < j; k++)
                    {
                        sum -= M[j][k] * MI[k][i];
                    }
                    MI[j][i] = sum / M[j][j];
                    MI[mid][deg - j] = MI[j][i];
                }
                --mid;
            }
        }
        /// <summary>
        /// LU factorization of a square matrix with m1 bands below the diagonal and m2 above, with
        /// partial pivoting inside the band. Each upperA row holds U from the diagonal rightwards,
        /// lowerA row k holds the multipliers used to clear the rows below pivot k, and indx[k] is
        /// the one-based row swapped into position k. BandMatrixSolver and InvertBanded read these
        /// three outputs with the same m1 and m2.
        /// </summary>
        internal static void BandedLUDecomposition(double[][] A, int m1, int m2, out double[][] upperA, out double[][] lowerA, out int[] indx)
        {
            int n = A.GetLength(0);
            int i, j, k, l;
            int mm = m1 + m2 + 1;
            upperA = new double[n][];
            lowerA = new double[n][];
            indx = new int[n];
            // When the band is wider than the matrix, the dense LUDecomp runs on a copy and its
            // factors are packed into the same layout. U row k is stored at offsets from its
            // diagonal, L row k goes into lowerA[k - 1], and the pivot indices are raised to
            // one-based so BandMatrixSolver can treat both layouts alike.
            if (mm > n)
            {
                for (i = 0; i < n; i++)
                {
                    upperA[i] = new double[n];
                    lowerA[i] = new double[n];
                }
                double d;
                double[][] A2 = new double[n][];
                for (i = 0; i < n; i++)
                {
                    A2[i] = new double[n];
                    for (j = 0; j < n; j++)
                    {
                        A2[i][j] = A[i][j];
                    }
                }
                LUDecomp(ref A2, out indx, out d);
                for (k = 0; k < n; k++)
                {
                    for (l = k; l < n; l++)
                    {
                        upperA[k][l - k] = A2[k][l];
                    }
                    for (l = 0; l < k; l++)
                    {
                        if (k > 0)
                        {
                            lowerA[k - 1][l] = A2[k][l];
                        }
                    }
                }
                for (i = 0; i < n; i++)
                {
                    indx[i] = indx[i] + 1;
                }
                return;
            }
            for (i = 0; i < n; i++)
            {
                upperA[i] = new double[mm];
                lowerA[i] = new double[m1];
            }
            double pvmax;
            // Compact storage puts A[i][c] at upperA[i][c - i + m1], so column m1 is the diagonal
            // and out-of-range positions are zero. The first m1 rows are then shifted left to drop
            // their leading zeros. For a tridiagonal 4 by 4 matrix (m1 = m2 = 1), row 0 becomes
            // [A00, A01, 0] while row 1 stays [A10, A11, A12].
            for (i = 0; i < n; i++)
            {
                for (j = 0; j < mm; j++)
                {
                    upperA[i][j] = ((j + i - m1 < 0) || (j + i - m1 >= n)) ? 0 : A[i][j + i - m1];
                }
            }
            l = m1;
            for (i = 0; i < m1; i++)
            {
                for (j = m1 - i; j < mm; j++)
                {
                    upperA[i][j - l] = upperA[i][j];
                }
                --l;
                for (j = mm - l - 1; j < mm; j++)
                {
                    upperA[i][j] = 0.0;
                }
            }

            int row;
            double dm = 1.0;
            l = m1;
            // l is one past the last row that can hold a nonzero in the current column. It starts
            // at m1, grows by one per pivot and stops at n. The pivot is the entry of largest
            // magnitude in column 0 among rows k to l - 1.
            for (k = 0; k < upperA.Length; k++)
            {
                pvmax = upperA[k][0];
                row = k;
                if (l < n)
                {
                    l++;
                }

                for (j = k + 1; j < l; j++)
                {
                    if (Math.Abs(upperA[j][0]) > Math.Abs(pvmax))
                    {
                        pvmax = upperA[j][0];
                        row = j;
                    }
                }
                indx[k] = row + 1;
                // An exactly zero pivot is replaced by m_Tol. A swap exchanges whole compact rows,
                // because at this step column 0 of every candidate row holds original column k.
                if (pvmax == 0.0) // this is just added
                {
                    upperA[k][0] = m_Tol;
                }
                if (row != k) // row swap
                {
                    dm = -dm;
                    SwapRows(ref upperA, k, row);
                }
                // Each row below is reduced by the multiplier times the pivot row and shifted left
                // one place, so its column 0 is again its diagonal for the next step and its last
                // slot is cleared. The multiplier is saved in lowerA[k][i - k - 1].
                for (i = k + 1; i < l; i++)
                {
                    if (Math.Abs(upperA[k][0]) > 0.000000000001) // this is just added
                    {
                        pvmax = upperA[i][0] / upperA[k][0];
                    }
                    lowerA[k][i - k - 1] = pvmax;
                    // Do the row subtract
                    for (j = 1; j < mm; j++)
                    {
                        upperA[i][j - 1] = upperA[i][j] - (pvmax) * upperA[k][j];
                    }
                    upperA[i][mm - 1] = 0;
                }
            }
        }

        /// <summary>
        /// Given a matrix A[deg+1][deg+1] 
        /// This routine replaces it by the LU decomposition of a rowwise
        /// permutation of itself. A and indx are input.indx are output
        /// comes straight from numerical recipies in C
        /// </summary>
        internal static void LUDecomp(ref double[][] A, out int[] indx, out double d)
        {
            // Overwrites A with the factors of a row-permuted copy: U on and above the diagonal,
            // and the multipliers of a unit lower L below it. indx[j] records the zero-based row
            // swapped with row j at step j, and d flips sign with each swap, ending at +1 or -1 by
            // swap parity. A row of all zeros throws, and a zero pivot is replaced by m_Tol.
            int i, j, imax = 0;  // first size = n;
            int k;
            double big, dum, sum, temp;
            int n = A.Length;  // Old definition ifrom nm[1]
            indx = new int[n];
            double[] vv = new double[n]; // Stores the implicit scaling of each row
            d = 1.0;
            // vv holds the reciprocal of each row's largest magnitude, so the pivot choice
            // compares entries scaled to their row's size rather than raw values.
            for (i = 0; i < n; i++)
            {
                big = 0.0;
                for (j = 0; j < n; j++)
                {
                    if ((temp = Math.Abs(A[i][j])) > big)
                    {
                        big = temp;
                    }
                }
                if (big == 0.0)
                {
                    throw new Exception("Singular Matrix cannot be used in LUDecomp");
                }
                vv[i] = 1.0 / big;
            }
            // Works column by column: entries above the diagonal become U, and the rest are
            // reduced, with the scaled largest picking the pivot row. Rows are swapped whole along
            // with their scale factor, and entries below the pivot are divided by it to become L.
            // Because the test is dum >= big, a tie picks the later row.
            for (j = 0; j < n; j++)
            {
                for (i = 0; i < j; i++)
                {
                    sum = A[i][j];
                    for (k = 0; k < i; k++)
                    {
                        sum -= A[i][k] * A[k][j];
                    }
                    A[i][j] = sum;
                }
                big = 0.0;
                for (i = j; i < n; i++)
                {
                    sum = A[i][j];
                    for (k = 0; k < j; k++)
                    {
                        sum -= A[i][k] * A[k][j];
                    }
                    A[i][j] = sum;
                    dum = vv[i] * Math.Abs(sum);
                    if (dum >= big)
                    {
                        big = dum;
                        imax = i;
                    }
                }
                if (j != imax)
                {
                    for (k = 0; k < n; k++)
                    {
                        dum = A[imax][k];
                        A[imax][k] = A[j][k];
                        A[j][k] = dum;
                    }
                    d = -(d);
                    vv[imax] = vv[j];
                }
                indx[j] = imax;
                if (A[j][j] == 0.0)
                {
                    A[j][j] = m_Tol;
                }
                if (j != n - 1)
                {
                    dum = 1.0 / A[j][j];
                    for (i = j + 1; i < n; i++)
                    {
                        A[i][j] = dum * A[i][j];
                    }
                }
            }
        }
        /// <summary>
        /// given the LU decomposition of a matrix A derived from LU decomp and an indx given off of LU decomp
        /// this will use forward and backward substritution to solve the matrix Ax=b
        /// </summary>
        internal static void LUSolver(ref double[][] A, ref int[] indx, ref double[] b)
        {
            // Solves A x = b in place from LUDecomp's factors and zero-based indx. The forward
            // pass applies the recorded swaps in order while substituting through L. ii becomes
            // one more than the first index with a nonzero entry, so the leading zeros of b are
            // skipped. The backward pass divides through U. A and indx are only read, so they can
            // serve any number of right-hand sides.
            int i, ii = 0, ip, j;
            double sum; // hold temp values
            int n = A.Length;  // Old definition ifrom nm[1]
            for (i = 0; i < n; i++)
            {
                ip = indx[i];
                sum = b[ip];
                b[ip] = b[i];
                if (ii != 0)
                {
                    for (j = ii - 1; j < i; j++)
                    {
                        sum -= A[i][j] * b[j];
                    }
                }
                else if (sum != 0.0)
                {
                    ii = i + 1;
                }
                b[i] = sum;
            }
            for (i = n - 1; i >= 0; i--)
            {
                sum = b[i];
                for (j = i + 1; j < n; j++)
                {
                    sum -= A[i][j] * b[j];
                }
                b[i] = sum / A[i][i];
            }
        }
        /// <summary>
        /// Gets the inverse of A and returns it... uses a LU decomposition
        /// </summary>
        internal static double[][] Invert(double[][] A)
        {
            // Non-square input throws. A is copied so the caller's matrix keeps its values. The
            // copy is factored once and solved against each unit vector, and solution i becomes
            // column i of the inverse.
            int m = A.GetLength(0);
            int n = A[0].Length;
            if (m != n)
            {
                throw new Exception();
            }
            double[][] inv = new double[m][];
            double[][] A1 = new double[m][]; // hold temp matrix
            for (int i = 0; i < m; i++)
            {
                inv[i] = new double[m];
                A1[i] = new double[m];
                for (int j = 0; j < m; j++)
                {
                    A1[i][j] = A[i][j];
                }
            }
            int[] indx = new int[m];
            double d;
            LUDecomp(ref A1, out indx, out d);
            //now one at a time solve the individual lu positions;
            for (int i = 0; i < m; i++)
            {
                double[] b = new double[m];
                for (int j = 0; j < m; j++)
                {
                    b[j] = 0;
                }
                b[i] = 1.0;
                LUSolver(ref A1, ref indx, ref b);
                for (int j = 0; j < m; j++)
                {
                    inv[j][i] = b[j];
                }
            }
            return inv;
        }
        internal static void SwapRows(ref double[][] A, int index1, int index2)
        {
            // Swaps the contents of two rows element by element over A[0].Length entries, so the
            // row arrays stay in place and references to them see the new values. Equal indices
            // return at once.
            if (index1 == index2)
            {
                return;
            }
            int j = A[0].Length;
            double[] swap = new double[j];
            int i;
            for (i = 0; i < j; i++)
            {
                swap[i] = A[index1][i];
            }
            for (i = 0; i < j; i++)
            {
                A[index1][i] = A[index2][i];
            }
            for (i = 0; i < j; i++)
            {
                A[index2][i] = swap[i];
            }
        }
        /// <summary>
        /// given a upper and lower banded decomposition solve the matrix
        /// </summary>
        internal static void BandMatrixSolver(double[][] upperA, double[][] lowerA, int[] indx, int m1, int m2, ref double[] b)
        {
            // Solves using the factors from BandedLUDecomposition with the same m1 and m2,
            // overwriting b with the solution.
            int n = upperA.GetLength(0);
            int i, k, l, mm;
            double sum;
            mm = m1 + m2 + 1;
            l = m1;
            // For the dense layout the full LU matrix is rebuilt, and indx is lowered to
            // zero-based for LUSolver and raised back afterwards, so the caller's indx is
            // unchanged for the next right-hand side.
            if (mm > n)
            {
                double[][] A = new double[upperA.Length][];
                for (int j = 0; j < n; j++)
                {
                    A[j] = new double[n];
                    for (int j2 = j; j2 < n; j2++)
                    {
                        A[j][j2] = upperA[j][j2 - j];
                    }
                }

                for (int j = 0; j < n; j++)
                {
                    for (int j2 = 0; j2 < j; j2++)
                    {
                        A[j][j2] = lowerA[j - 1][j2];
                    }
                    indx[j] = indx[j] - 1;
                }
                LUSolver(ref A, ref indx, ref b);
                for (int j = 0; j < n; j++)
                {
                    indx[j] = indx[j] + 1;
                }
                return;
            }

            // The forward pass repeats the decomposition's row swaps in the same order and
            // subtracts each stored multiplier times b[k] from the up to m1 rows below, with l
            // tracking the band end as in the decomposition.
            for (k = 0; k < n; k++)
            {
                i = indx[k] - 1;
                if (i != k)
                {
                    double dum = b[k];
                    b[k] = b[i];
                    b[i] = dum;
                }
                if (l < n)
                {
                    ++l;
                }
                //forward substitution
                for (i = k + 1; i < l; i++)
                {
                    b[i] = b[i] - lowerA[k][i - k - 1] * b[k];
                }
            }
            // Back substitution from the last row: row i uses up to mm stored entries of U, so l
            // starts at 1 for the final row and grows to mm. Each upperA[i][k] multiplies b[i +
            // k].
            l = 1;
            //finish off the solution
            for (i = n - 1; i >= 0; i--)
            {
                sum = b[i];
                for (k = 1; k < l; k++)
                {
                    sum = sum - upperA[i][k] * b[k + i];
                }
                if (Math.Abs(upperA[i][0]) > 0.000000000001) // this is just added
                {
                    b[i] = (sum) / upperA[i][0];
                }
                if (l < mm)
                {
                    l++;
                }
            }
        }
        /// <summary>
        /// Solves the x, y, z and w components as four separate right-hand sides against one
        /// factorization and writes the results back into b in place.
        /// </summary>
        internal static void BandMatrixSolver(double[][] upperA, double[][] lowerA, int[] indx, int m1, int m2, ref IwVector4d[] b)
        {
            double[] b1 = new double[b.Length];
            for (int i = 0; i < b.Length; i++)
            {
                b1[i] = b[i].x;
            }
            double[] b2 = new double[b.Length];
            for (int i = 0; i < b.Length; i++)
            {
                b2[i] = b[i].y;
            }
            double[] b3 = new double[b.Length];
            for (int i = 0; i < b.Length; i++)
            {
                b3[i] = b[i].z;
            }
            double[] b4 = new double[b.Length];
            for (int i = 0; i < b.Length; i++)
            {
                b4[i] = b[i].w;
            }

            BandMatrixSolver(upperA, lowerA, indx, m1, m2, ref b1);
            BandMatrixSolver(upperA, lowerA, indx, m1, m2, ref b2);
            BandMatrixSolver(upperA, lowerA, indx, m1, m2, ref b3);
            BandMatrixSolver(upperA, lowerA, indx, m1, m2, ref b4);

            for (int i = 0; i < b.Length; i++)
            {
                b[i].x = b1[i];
            }
            for (int i = 0; i < b.Length; i++)
            {
                b[i].y = b2[i];
            }
            for (int i = 0; i < b.Length; i++)
            {
                b[i].z = b3[i];
            }
            for (int i = 0; i < b.Length; i++)
            {
                b[i].w = b4[i];
            }
        }

        /// <summary>
        /// Same as the four-component overload, for x, y and z only.
        /// </summary>
        internal static void BandMatrixSolver(double[][] upperA, double[][] lowerA, int[] indx, int m1, int m2, ref IwVector3d[] b)
        {
            double[] b1 = new double[b.Length];
            for (int i = 0; i < b.Length; i++)
            {
                b1[i] = b[i].x;
            }
            double[] b2 = new double[b.Length];
            for (int i = 0; i < b.Length; i++)
            {
                b2[i] = b[i].y;
            }
            double[] b3 = new double[b.Length];
            for (int i = 0; i < b.Length; i++)
            {
                b3[i] = b[i].z;
            }

            BandMatrixSolver(upperA, lowerA, indx, m1, m2, ref b1);
            BandMatrixSolver(upperA, lowerA, indx, m1, m2, ref b2);
            BandMatrixSolver(upperA, lowerA, indx, m1, m2, ref b3);

            for (int i = 0; i < b.Length; i++)
            {
                b[i].x = b1[i];
            }
            for (int i = 0; i < b.Length; i++)
            {
                b[i].y = b2[i];
            }
            for (int i = 0; i < b.Length; i++)
            {
                b[i].z = b3[i];
            }
        }
        /// <summary>
        /// The new matrix has the row and column counts of A swapped, and entry (i,j) of A
        /// becomes entry (j,i).
        /// </summary>
        internal static IwMatrix Transpose(IwMatrix A)
        {
            IwMatrix atrans = new IwMatrix(A.NumberColumns, A.NumberRows);
            for (int i = 0; i < A.NumberRows; i++)
            {
                for (int j = 0; j < A.NumberColumns; j++)
                {
                    atrans.SetAt(j, i, A.GetAt(i, j));
                }
            }
            return atrans;
        }

        /// <summary>
        /// The row count comes from the outer array and the column count from row 0, so the input
        /// must be rectangular. Each result row is a new array.
        /// </summary>
        internal static double[][] Transpose(double[][] A)
        {
            int cols = A[0].Length;
            int rows = A.GetLength(0);
            double[][] atrans = new double[cols][];
            for (int i = 0; i < cols; i++)
            {
                atrans[i] = new double[rows];
            }
            for (int i = 0; i < cols; i++)
            {
                for (int j = 0; j < rows; j++)
                {
                    atrans[i][j] = A[j][i];
                }
            }
            return atrans;
        }

        /// <summary>
        /// Inverse of a banded matrix from one banded factorization, solving against each unit
        /// vector. When m1 + m2 + 1 exceeds the size, Invert handles it densely instead. A1 and
        /// inv1 receive the upper and lower factors. The inverse of a banded matrix is in general
        /// full, so the result is a dense m by m array.
        /// </summary>
        internal static double[][] InvertBanded(double[][] A, int m1, int m2)
        {
            int m = A.GetLength(0);
            int n = A[0].Length;
            if (m != n)
            {
                throw new Exception();
            }
            double[][] inv = new double[m][];
            double[][] A1, inv1;
            if (m1 + m2 + 1 > m)
            {
                inv = Invert(A);
                return inv;
            }

            for (int i = 0; i < m; i++)
            {
                inv[i] = new double[m];
            }
            int[] indx = new int[m];
            BandedLUDecomposition(A, m1, m2, out A1, out inv1, out indx);
            //now one at a time solve the individual lu positions;
            for (int i = 0; i < m; i++)
            {
                double[] b = new double[m];
                for (int j = 0; j < m; j++)
                {
                    b[j] = 0;
                }
                b[i] = 1;
                BandMatrixSolver(A1, inv1, indx, m1, m2, ref b);
                for (int j = 0; j < m; j++)
                {
                    inv[j][i] = b[j];
                }
            }
            return inv;
        }
        /// <summary>
        /// Product A B, checking A's column count against B's row count. Sizes are read from row 0
        /// of each, so jagged inputs must be rectangular.
        /// </summary>
        internal static double[][] Mult(double[][] A, double[][] B)
        {
            int am = A.GetLength(0);
            int an = A[0].Length;
            int bm = B.GetLength(0);
            int bn = B[0].Length;
            if (an != bm)
            {
                throw new Exception("matrices must have compatible dimensions to multiply");
            }
            double[][] res = new double[am][];
            for (int i = 0; i < am; i++)
            {
                res[i] = new double[bn];
            }
            for (int j = 0; j < bn; j++)
            {
                for (int i = 0; i < am; i++)
                {
                    double sum = 0;
                    for (int k = 0; k < an; k++)
                    {
                        sum += A[i][k] * B[k][j];
                    }
                    res[i][j] = sum;
                }
            }
            return res;
        }
        /// <summary>
        /// Matrix times a column of points: output point i is Σ_k A[i][k] B[k]. A matrix from
        /// BezierToPowerMatrix can therefore map control points to power coefficients in one call.
        /// </summary>
        internal static IwVector4d[] Mult4d(double[][] A, IwVector4d[] B)
        {
            int am = A.GetLength(0);
            int an = A[0].Length;
            IwVector4d[] com = new IwVector4d[am];
            if (an != B.Length)
            {
                throw new Exception("matrices must have compatible dimensions to multiply");
            }
            for (int i = 0; i < am; i++)
            {
                IwVector4d sum = new IwVector4d(0, 0, 0, 0);
                for (int k = 0; k < an; k++)
                {
                    sum += A[i][k] * B[k];
                }
                com[i] = sum;
            }
            return com;
        }

        /// <summary>
        /// Same as Mult4d, for 3D points.
        /// </summary>
        internal static IwVector3d[] Mult3d(double[][] A, IwVector3d[] B)
        {
            int am = A.GetLength(0);
            int an = A[0].Length;
            IwVector3d[] com = new IwVector3d[am];
            if (an != B.Length)
            {
                throw new Exception("matrices must have compatible dimensions to multiply");
            }
            for (int i = 0; i < am; i++)
            {
                IwVector3d sum = new IwVector3d(0, 0, 0);
                for (int k = 0; k < an; k++)
                {
                    sum += A[i][k] * B[k];
                }
                com[i] = sum;
            }
            return com;
        }
        /// <summary>
        /// Matrix times vector of doubles, with the same dimension check.
        /// </summary>
        internal static double[] MultArray(double[][] A, double[] B)
        {
            int am = A.GetLength(0);
            int an = A[0].Length;
            double[] com = new double[am];
            if (an != B.Length)
            {
                throw new Exception("matrices must have compatible dimensions to multiply");
            }
            for (int i = 0; i < am; i++)
            {
                double sum = 0;
                for (int k = 0; k < an; k++)
                {
                    sum += A[i][k] * B[k];
                }
                com[i] = sum;
            }
            return com;
        }
        /// <summary>
        /// B is bm x bn and A is am x an; bn must equal am, and the result is bm x an.
        /// </summary>
        internal static IwVector4d[][] Mult(IwVector4d[][] B, double[][] A)
        {
            int am = A.GetLength(0);
            int an = A[0].Length;
            int bm = B.GetLength(0);
            int bn = B[0].Length;
            if (bn != am)
            {
                throw new Exception("matrices must have compatible dimensions to multiply");
            }
            IwVector4d[][] res = new IwVector4d[bm][];
            for (int i = 0; i < bm; i++)
            {
                res[i] = new IwVector4d[an];
            }
            // Entry (i, j) is Σ_k B[i][k] A[k][j], each point scaled by a matrix entry.
            for (int j = 0; j < an; j++)
            {
                for (int i = 0; i < bm; i++)
                {
                    IwVector4d sum = new IwVector4d(0, 0, 0, 0);
                    for (int k = 0; k < bn; k++)
                    {
                        sum += B[i][k] * A[k][j];
                    }
                    res[i][j] = sum;
                }
            }
            return res;
        }

        /// <summary>
        /// Element-wise difference of two arrays of equal length into a new array; differing
        /// lengths throw.
        /// </summary>
        internal static IwVector4d[] Minus(IwVector4d[] A, IwVector4d[] B)
        {
            if (A.Length != B.Length)
            {
                throw new Exception("Arrays can only be subtracted if they are the same length");
            }
            IwVector4d[] subtract = new IwVector4d[A.Length];
            for (int i = 0; i < A.Length; i++)
            {
                subtract[i] = A[i] - B[i];
            }
            return subtract;
        }
        internal static IwVector3d[] Minus(IwVector3d[] A, IwVector3d[] B)
        {
            if (A.Length != B.Length)
            {
                throw new Exception("Arrays can only be subtracted if they are the same length");
            }
            IwVector3d[] subtract = new IwVector3d[A.Length];
            for (int i = 0; i < A.Length; i++)
            {
                subtract[i] = A[i] - B[i];
            }
            return subtract;
        }
        /// <summary>
        /// Transpose of a rectangular grid of points, with sizes taken from the outer array and row
        /// 0.
        /// </summary>
        internal static IwVector4d[][] Transpose(IwVector4d[][] A)
        {
            int cols = A[0].Length;
            int rows = A.GetLength(0);
            IwVector4d[][] atrans = new IwVector4d[cols][];
            for (int i = 0; i < cols; i++)
            {
                atrans[i] = new IwVector4d[rows];
            }
            for (int i = 0; i < cols; i++)
            {
                for (int j = 0; j < rows; j++)
                {
                    atrans[i][j] = A[j][i];
                }
            }
            return atrans;
        }

        /// <summary>
        /// Solves three right-hand sides, the x, y and z columns, against one LUDecomp
        /// factorization and writes the solutions back into b.
        /// </summary>
        internal static void LUSolver(ref double[][] A, ref int[] indx, ref IwVector3d[] b)
        {
            double[] b1 = new double[b.Length];
            for (int i = 0; i < b.Length; i++)
            {
                b1[i] = b[i].x;
            }
            double[] b2 = new double[b.Length];
            for (int i = 0; i < b.Length; i++)
            {
                b2[i] = b[i].y;
            }
            double[] b3 = new double[b.Length];
            for (int i = 0; i < b.Length; i++)
            {
                b3[i] = b[i].z;
            }

            LUSolver(ref A, ref indx, ref b1);
            LUSolver(ref A, ref indx, ref b2);
            LUSolver(ref A, ref indx, ref b3);

            for (int i = 0; i < b.Length; i++)
            {
                b[i].x = b1[i];
            }
            for (int i = 0; i < b.Length; i++)
            {
                b[i].y = b2[i];
            }
            for (int i = 0; i < b.Length; i++)
            {
                b[i].z = b3[i];
            }
        }

        /// <summary>
        /// Product A B where the entries of B are points; each result point is the matrix-weighted
        /// sum of one column of B.
        /// </summary>
        internal static IwVector4d[][] Mult(double[][] A, IwVector4d[][] B)
        {
            int am = A.GetLength(0);
            int an = A[0].Length;
            int bm = B.GetLength(0);
            int bn = B[0].Length;
            if (an != bm)
            {
                throw new Exception("matrices must have compatible dimensions to multiply");
            }
            IwVector4d[][] res = new IwVector4d[am][];
            for (int i = 0; i < am; i++)
            {
                res[i] = new IwVector4d[bn];
            }
            for (int j = 0; j < bn; j++)
            {
                for (int i = 0; i < am; i++)
                {
                    IwVector4d sum = new IwVector4d(0, 0, 0, 0);
                    for (int k = 0; k < an; k++)
                    {
                        sum += A[i][k] * B[k][j];
                    }
                    res[i][j] = sum;
                }
            }
            return res;
        }
        /// <summary>
        /// Bracketed Newton solve like NewtonMethodRealSafe, but with an integer target, a ±1e-12
        /// tolerance in the bracket test and no early return at the ends. Endpoints whose residuals
        /// are both above 1e-12, or both below -1e-12, throw, so fl = 5e-13 with fh = 3 passes. The
        /// ends are ordered by fl &lt; fh rather than by the sign of fl, with xl taking the lower
        /// residual, and the loop then keeps negative residuals on the xl side.
        /// </summary>
        internal static double NewtonMethodRealStrict(IwNurbsCurve.ValueAndDerivativeFunction func, double x1, double x2, double xacc, int value)
        {
            const int MAX_ITERATIONS = 100;
            int count;
            double df;
            double dx, dxold, f, fh, fl;
            double temp;
            double xh, xl;
            double rts;
            func(x1, out fl, out df);
            fl -= value;
            func(x2, out fh, out df);
            fh -= value;
            if (fl > 0.000000000001 && fh > 0.000000000001 ||
              fl < -0.000000000001 && fh < -0.000000000001) // Now made this checking for 0 here
            {
                throw new Exception("Root must be bracketed");
            }
            else
            {
                if (fl < fh)
                {
                    xl = x1;
                    xh = x2;
                }
                else
                {
                    xh = x1;
                    xl = x2;
                }
                rts = 0.5 * (x1 + x2);
                dxold = Math.Abs(x2 - x1);
                dx = dxold;
                func(rts, out f, out df);
                f -= value;
                for (count = 0; count < MAX_ITERATIONS; count++)
                {
                    // Same test as in NewtonMethodRealSafe: bisect when the Newton step would
                    // leave [xl, xh] or would not halve the step from two iterations back.
                    if (((rts - xh) * df - f) *
                      ((rts - xl) * df - f) > 0.0 ||
                      Math.Abs(2.0 * f) > Math.Abs(dxold * df))
                    {
                        dxold = dx;
                        dx = 0.5 * (xh - xl);
                        rts = xl + dx;
                        if (xl == rts)
                        {
                            return rts;
                        }
                    }
                    else
                    {
                        dxold = dx;
                        dx = f / df;
                        temp = rts;
                        rts -= dx;
                        if (temp == rts)
                        {
                            return rts;
                        }
                    }
                    if (Math.Abs(dx) < xacc)
                    {
                        return rts;
                    }
                    func(rts, out f, out df);
                    f -= value;
                    if (f < 0.0)
                    {
                        xl = rts;
                    }
                    else
                    {
                        xh = rts;
                    }
                }
            }
            throw new Exception("Maximum number of iterations exceeded");
        }
        ///<summary>
        // Computes the distance from a point to a line (axis) x = pointAxis + t* vectorAxis.
		// point is projected to the line and projected point is outputted.
        ///</summary>
        internal static void PointToLine(IwVector3d pointAxis, IwVector3d vectorAxis, IwVector3d point, out IwVector3d projectedPoint)
        {
            // Projects point onto the line through pointAxis along vectorAxis: the axis is
            // unitized to u, then t = (point - pointAxis) · u and projectedPoint = pointAxis + t
            // u. With pointAxis at the origin, axis (0, 0, 2) and point (1, 2, 3), u = (0, 0, 1)
            // and t = 3, so the projection is (0, 0, 3).
            vectorAxis.Unitize();
            double dist;
            dist = (point - pointAxis).Dot(vectorAxis);
            IwVector3d v1;
            v1 = dist * vectorAxis;
            projectedPoint = v1 + pointAxis;
        }
    }
}
