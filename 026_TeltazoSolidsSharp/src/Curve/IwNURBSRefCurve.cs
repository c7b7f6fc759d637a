using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Curve
{
    /// <summary>
    /// An implicitly definedcurve. Invaluable for reference constructions.
    /// </summary>
    public class IwNURBSRefCurve : IwCurve
    {
        /// <summary>
        /// Held by value, so later changes to the struct passed in do not reach this curve.
        /// </summary>
        public IwNurbsCurve_ref m_nurbRef;

        public IwNURBSRefCurve(int lDimension, IwNurbsCurve_ref pNURBRef)
            : base(lDimension)
        {
            m_nurbRef = pNURBRef;
        }

        /// <summary>
        /// Defaults to three dimensions with an empty reference; Init must be called before
        /// evaluating, or m_nurb is null.
        /// </summary>
        public IwNURBSRefCurve()
            : base(3)
        {

        }

        /// Initializes an IwNurbsCurve_ref-based curve.
        public void Init(int lDimension, IwNurbsCurve_ref pNURBRef)
        {
            // Replaces both dimension and reference, so one instance can be reused across spans.
            Dimension = lDimension;
            m_nurbRef = pNURBRef;
        }

        /// <summary>
        /// Returns the Natural interval for the curve.
        /// </summary>
        public override IwExtent1d NaturalInterval => m_nurbRef.m_interval;

        public void GetEndsRef(ref IwVector3d rStartPoint, ref IwVector3d rEndPoint)
        {
            m_nurbRef.GetEnds(ref rStartPoint, ref rEndPoint);
        }

        /// <summary>
        /// Evaluate the IwNurbsCurve_ref at [dParameter]. Up to three
        /// derivatives as per [lNumDerivatives] can be returned. The memory for
        /// [aPointAndDerivatives] must be allocated by the caller.
        /// </summary>
        /// <param name="dParameter"></param>
        /// <param name="lNumDerivatives"></param>
        /// <param name="bFromLeft"></param>
        /// <param name="aPointAndDerivatives"></param>
        public override void Evaluate(double dParameter, int lNumDerivatives, bool bFromLeft, IwVector3d[] aPointAndDerivatives)
        {
            // bFromLeft is passed on but the reference ignores it, so left and right limits are
            // treated the same.
            m_nurbRef.Evaluate(dParameter, lNumDerivatives, bFromLeft, aPointAndDerivatives);
        }

        /// <summary>
        /// Second derivative evaluation at c_dParamater.
        /// </summary>
        /// <param name="dParameter">Parameter value in the normalized interval that this NURBS is defined over.</param>
        /// <param name="bFromLeft"></param>
        /// <param name="point">Point evaluated at c_dParameter in this body's space.</param>
        /// <param name="firstDerivative">First derivative evaluated at c_dParameter.</param>
        /// <param name="secondDerivative">Second derivative evaluated at c_dParameter.</param>
        public override void Evaluate2nd(double dParameter, bool bFromLeft, out IwVector3d point, out IwVector3d firstDerivative, out IwVector3d secondDerivative)
        {
            // bFromLeft is dropped here; the reference evaluation takes no side.
            m_nurbRef.Evaluate2nd(dParameter, out point, out firstDerivative, out secondDerivative);
        }

        /// <summary>
        /// First derivative evaluation at <paramref name="dParameter"/>.
        /// </summary>
        /// <param name="dParameter">Parameter value in this NURBS' natural domain to evaluate at.</param>
        /// <param name="bFromLeft"></param>
        /// <param name="point">Point evaluated at dParamater in this NURBs' coordinate space.</param>
        /// <param name="firstDerivative">First derivative evaluated at dParameter.</param>
        public override void Evaluate1st(double dParameter, bool bFromLeft, out IwVector3d point, out IwVector3d firstDerivative)
        {
            m_nurbRef.Evaluate1st(dParameter, out point, out firstDerivative);
        }

        /// <summary>
        /// Evaluation at a specified parameter (in natural interval coordinates).
        /// </summary>
        /// <param name="dParameter">Parameter in natural domain of curve.</param>
        /// <param name="rPoint">Point evaluated at dParamater in this NURBs' coordinate space.</param>
        public override void EvaluatePoint(double dParameter, out IwVector3d rPoint)
        {
            m_nurbRef.EvaluatePoint(dParameter, out rPoint);
        }

        /// <summary>
        /// Knots of the NURBS Curve. c_rKnots are unique; so c_rKnotMultiplicities, at
        /// corresponding indices, specifies the multiplicty of each knot.
        /// </summary>
        /// <param name="rKnots">Knots of the NURBS.</param>
        /// <param name="pKnotMultiplicities">Multiplicities of the Knots.</param>
        public override void GetKnots(IwTArray<double> rKnots, IwTArray<int> pKnotMultiplicities)
        {
            // The span is reported as a single Bezier piece: each end knot has multiplicity degree
            // + 1 and there are no inner knots, so degree 3 over [0,1] gives knots 0 and 1, each
            // repeated four times.
            int degree = m_nurbRef.m_nurb.Degree;
            // Both arrays are cleared first so whatever the caller held is replaced, not appended
            // to.
            rKnots.ReSet();
            pKnotMultiplicities.ReSet();

            pKnotMultiplicities.Add(degree + 1);
            pKnotMultiplicities.Add(degree + 1);

            rKnots.Add(m_nurbRef.m_interval.Min);
            rKnots.Add(m_nurbRef.m_interval.Max);
        }
    }
}
