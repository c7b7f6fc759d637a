using Teltazo.SolidsSharp.Curve;

namespace A
{
    /// <summary>
    /// A scalar B-spline function f(u) = sum N(i, degree)(u) values[i] over a knot vector, as
    /// built by scalar interpolation or by the piecewise approximation of a function; the knot
    /// vector must hold values.Length + degree + 1 knots.
    /// </summary>
    internal sealed class ScalarBSplineFunction
    {
        private IwNurbsBasis m_basis;
        private double[] m_dValues;
        private double[] m_dBasisValues;

        internal ScalarBSplineFunction(int degree, double[] knots, double[] values)
        {
            m_basis = new IwNurbsBasis(degree, knots);
            m_dValues = values;
            m_dBasisValues = new double[degree + 1];
        }

        /// <summary>
        /// The value of the function at u; u outside the knot range is clamped to it.
        /// </summary>
        internal double Evaluate(double u)
        {
            double[] knots = m_basis.m_knots;
            if (u < knots[0])
            {
                u = knots[0];
            }
            if (u > knots[knots.Length - 1])
            {
                u = knots[knots.Length - 1];
            }
            m_basis.ComputeBasisFcns(u, m_dBasisValues, out int span);
            double value = 0.0;
            for (int i = 0; i <= m_basis.m_degree; i++)
            {
                value += m_dBasisValues[i] * m_dValues[span - m_basis.m_degree + i];
            }
            return value;
        }

        internal IwNurbsBasis Basis => m_basis;

        internal double[] Values => m_dValues;

        /// <summary>
        /// Coefficients of the derivatives 0..d over values r1..r2: row k holds those of the k-th
        /// derivative, a spline of degree - k on the knots without k at each end.
        /// </summary>
        internal double[][] DerivativeCoefficients(int d, int r1, int r2)
        {
            double[] knots = m_basis.m_knots;
            int p = m_basis.m_degree;
            int r = r2 - r1;
            double[][] pk = new double[d + 1][];
            pk[0] = new double[r + 1];
            for (int i = 0; i <= r; i++)
            {
                pk[0][i] = m_dValues[r1 + i];
            }
            for (int k = 1; k <= d; k++)
            {
                pk[k] = new double[r - k + 1];
                int tmp = p - k + 1;
                for (int i = 0; i <= r - k; i++)
                {
                    double span = knots[r1 + i + p + 1] - knots[r1 + i + k];
                    pk[k][i] = span == 0.0 ? 0.0 : tmp * (pk[k - 1][i + 1] - pk[k - 1][i]) / span;
                }
            }
            return pk;
        }
    }
}
