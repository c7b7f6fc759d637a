using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace A
{
    /// <summary>
    /// The arc length of a NURBS curve as a function of its parameter, with its derivative (the
    /// speed), for the Newton search that finds the parameter at a given arc length. The span
    /// lengths must come from ComputeSpanArcLengths of the same curve.
    /// </summary>
    internal sealed class NurbsCurveArcLengthFunction
    {
        /// <summary>
        /// The integration order for the partial span, as in FitOverArcLength.
        /// </summary>
        private const int INTEGRATION_ORDER = 10;

        private IwNurbsCurve m_curve;
        private IwTArray<double> m_spanLengths;
        private IwVector3d[] m_derivatives = new IwVector3d[2];

        internal NurbsCurveArcLengthFunction(IwNurbsCurve curve, IwTArray<double> spanLengths)
        {
            m_curve = curve;
            m_spanLengths = spanLengths;
        }

        /// <summary>
        /// The arc length from the start of the curve to u, and the speed |C'(u)|.
        /// </summary>
        internal void EvaluateArcLengthAndSpeed(double u, out double arcLength, out double speed)
        {
            m_curve.EvaluateArcLength(INTEGRATION_ORDER, u, m_spanLengths, out arcLength);
            m_curve.EvaluateDerivatives(u, 1, true, m_derivatives);
            speed = m_derivatives[1].Length();
        }
    }
}
