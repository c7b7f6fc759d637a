using Teltazo.SolidsSharp.Curve;

namespace A
{
    /// <summary>
    /// A scalar B-spline function f(u) = sum N(i, degree)(u) values[i] over a knot vector, as
    /// built by scalar interpolation or by the piecewise approximation of a function; the knot
    /// vector must hold values.Length + degree + 1 knots.
    /// </summary>
    internal sealed class bu
    {
        private IwNurbsBasis m_basis;
        private double[] m_dValues;
        private double[] m_dBasisValues;

        internal bu(int degree, double[] knots, double[] values)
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
    }
}
