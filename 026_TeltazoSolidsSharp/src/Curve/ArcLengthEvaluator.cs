/*
 * Evaluates a NURBS curve by arc length, using per-span arc lengths given at construction, which
 * each method passes to the curve along with its input.
 */
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Curve
{
    internal class ArcLengthEvaluator
    {
        private IwNurbsCurve m_nurb;
        private IwTArray<double> m_spanArcLengths;

        internal ArcLengthEvaluator(IwNurbsCurve nurb, IwTArray<double> spanArcLengths)
        {
            m_nurb = nurb;
            m_spanArcLengths = spanArcLengths;
        }

        internal void GetPointArcLengthInv(double arcLength, out double pt)
        {
            pt = m_nurb.ParameterAtArcLength(arcLength, m_spanArcLengths);
        }

        internal void GetPointDerivArcLength(double param, out double pt, out double ptder)
        {
            m_nurb.EvaluateArcLength(20, param,
                m_spanArcLengths, out pt);

            // Slot 1 holds the first derivative. Its magnitude is the curve's speed at param, and
            // it is returned as ptder alongside pt.
            IwVector3d[] evalPts = new IwVector3d[2];
            m_nurb.EvaluateDerivatives(param, 1, true, evalPts);

            ptder = IwNurbsMath.AbsVal(evalPts[1]);
        }
    }
}
