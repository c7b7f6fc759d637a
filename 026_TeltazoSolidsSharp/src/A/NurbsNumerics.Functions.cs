using System;
using Teltazo.SolidsSharp.Curve;

namespace A
{
    /// <summary>
    /// The routines of NurbsNumerics that take a function of one parameter: Gauss-Legendre integration, a
    /// Chebyshev fit and a safeguarded Newton root search.
    /// </summary>
    internal static partial class NurbsNumerics
    {
        /// <summary>
        /// Integrates the function over [start, end] with the Gauss-Legendre rule of the given
        /// order (exact for polynomials up to degree 2 order - 1).
        /// </summary>
        internal static void GaussLegendreIntegrate(IwNurbsCurve.ValueFunction function, int order, double start, double end, out double integral)
        {
            double half = 0.5 * (end - start);
            double middle = 0.5 * (end + start);
            integral = 0.0;
            // The nodes are the roots of the Legendre polynomial P_order, symmetric about 0;
            // each is found by Newton's method from the Chebyshev-like first guess.
            for (int i = 0; i < (order + 1) / 2; i++)
            {
                double x = Math.Cos(Math.PI * (i + 0.75) / (order + 0.5));
                double derivative = 1.0;
                for (int iteration = 0; iteration < 100; iteration++)
                {
                    double p0 = 1.0;
                    double p1 = 0.0;
                    for (int j = 1; j <= order; j++)
                    {
                        double p2 = p1;
                        p1 = p0;
                        p0 = ((2.0 * j - 1.0) * x * p1 - (j - 1.0) * p2) / j;
                    }
                    derivative = order * (x * p0 - p1) / (x * x - 1.0);
                    double step = p0 / derivative;
                    x -= step;
                    if (Math.Abs(step) < 1.0e-15)
                    {
                        break;
                    }
                }
                double weight = 2.0 / ((1.0 - x * x) * derivative * derivative);
                function(middle - half * x, out double left);
                if (2 * i + 1 == order)
                {
                    // The middle node of an odd rule is counted once.
                    integral += weight * left;
                }
                else
                {
                    function(middle + half * x, out double right);
                    integral += weight * (left + right);
                }
            }
            integral *= half;
        }

        /// <summary>
        /// The Chebyshev coefficients c[0..count-1] of the function over [start, end], so that
        /// f ≈ c[0]/2 + sum c[k] T_k(y) with y the parameter mapped onto [-1, 1]; the function is
        /// sampled at the count Chebyshev nodes.
        /// </summary>
        internal static void ChebyshevCoefficients(IwNurbsCurve.ValueFunction function, double start, double end, int count, out double[] coefficients)
        {
            double half = 0.5 * (end - start);
            double middle = 0.5 * (end + start);
            double[] values = new double[count];
            for (int k = 0; k < count; k++)
            {
                function(middle + half * Math.Cos(Math.PI * (k + 0.5) / count), out values[k]);
            }
            coefficients = new double[count];
            for (int j = 0; j < count; j++)
            {
                double sum = 0.0;
                for (int k = 0; k < count; k++)
                {
                    sum += values[k] * Math.Cos(Math.PI * j * (k + 0.5) / count);
                }
                coefficients[j] = 2.0 / count * sum;
            }
        }

        /// <summary>
        /// Finds x in [start, end] where the function equals target, by Newton steps on the
        /// function and its derivative, falling back to bisection whenever a step leaves the
        /// bracket. The function must rise through target on the interval; when it does not
        /// cross it, the nearer end is returned.
        /// </summary>
        internal static double FindParameterAtValue(IwNurbsCurve.ValueAndDerivativeFunction function, double start, double end, double tolerance, double target)
        {
            function(start, out double low, out double derivative);
            if (low - target >= 0.0)
            {
                return start;
            }
            function(end, out double high, out derivative);
            if (high - target <= 0.0)
            {
                return end;
            }
            double lower = start;
            double upper = end;
            double x = 0.5 * (start + end);
            for (int iteration = 0; iteration < 100; iteration++)
            {
                function(x, out double value, out derivative);
                value -= target;
                if (value < 0.0)
                {
                    lower = x;
                }
                else
                {
                    upper = x;
                }
                double next = derivative != 0.0 ? x - value / derivative : lower - 1.0;
                if (next <= lower || next >= upper)
                {
                    next = 0.5 * (lower + upper);
                }
                if (Math.Abs(next - x) < tolerance || upper - lower < tolerance)
                {
                    return next;
                }
                x = next;
            }
            return x;
        }
    }
}
