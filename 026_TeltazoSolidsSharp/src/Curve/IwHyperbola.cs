/*
 * Evaluates, inverts, reverses and moves one branch of a hyperbola placed by an origin and two
 * axes. Points and derivatives come from cosh and sinh of the parameter, after clamping it into
 * the analytic interval held as a periodic extent. ReverseParameterization, Transform and
 * AdjustSTEPInterval change the placement, the semi axes or that interval in place, so any later
 * evaluation uses the new state. GetNURBS hands the same data to an IwBSHyperbola, and
 * CreateCanonical builds a branch whose interval IsBounded reports as unbounded.
 */
using Teltazo.SolidsSharp.Core;
using System;

namespace Teltazo.SolidsSharp.Curve
{
    /// <summary>
    /// IwHyperbola defines one branch of a hyperbolic conic section: the point at t is
    /// origin + SemiAxis*cosh(t)*XAxis + SemiImageAxis*sinh(t)*YAxis.
    /// </summary>
    public class IwHyperbola : IwAnalyticCurve
    {
        /// <summary>
        /// Scales the cosh term along the X axis, while m_dSemiImageAxis scales the sinh term along
        /// the Y axis.
        /// </summary>
        private Double m_dSemiAxis;
        private Double m_dSemiImageAxis;

        public IwHyperbola(IwVector3d crCenter, IwVector3d crXAxis, IwVector3d crYAxis, IwPeriodicExtent1d crAnalDomain, Double dSemiAxis, Double dSemiImageAxis, Int32 lDimension)
            : base(lDimension, crCenter, crXAxis, crYAxis)
        {
            // Both semi axes must be above 1e-12, and STEPInversion divides by the semi image
            // axis.
            IwAssert.IsTrue(dSemiAxis > 1.0e-12 && dSemiImageAxis > 1.0e-12);
            m_vAnalInterval = crAnalDomain;
            m_dSemiAxis = dSemiAxis;
            m_dSemiImageAxis = dSemiImageAxis;
        }

        public IwHyperbola(IwHyperbola crSourceCurve)
            : base(crSourceCurve)
        {
            m_dSemiAxis = crSourceCurve.m_dSemiAxis;
            m_dSemiImageAxis = crSourceCurve.m_dSemiImageAxis;
        }

        public override void Evaluate(Double dParameter, Int32 lNumDerivatives, Boolean bFromLeft, IwVector3d[] aPointAndDerivatives)
        {
            IwAssert.IsTrue(aPointAndDerivatives.Length > lNumDerivatives);
            // A parameter outside the analytic interval is clamped first, so past either end the
            // point and its derivatives are those at that end.
            if (!m_vAnalInterval.ContainsValue(dParameter))
            {
                dParameter = m_vAnalInterval.ClampValue(dParameter);
            }
            Double dCosh = Math.Cosh(dParameter);
            Double dSinh = Math.Sinh(dParameter);
            // Derivatives alternate between the sinh and cosh forms.
            for (int i = 0; i <= lNumDerivatives; i++)
            {
                // Since cosh' = sinh and sinh' = cosh, even orders pair cosh with X and sinh with
                // Y, and odd orders swap them; for i = 1 this gives a*sinh(t)*X + b*cosh(t)*Y.
                bool bEven = (i & 1) == 0;
                IwVector3d v = m_dSemiAxis * (bEven ? dCosh : dSinh) * m_vPosition.XAxis + m_dSemiImageAxis * (bEven ? dSinh : dCosh) * m_vPosition.YAxis;
                // Only the point itself is offset by the origin; derivatives are directions.
                aPointAndDerivatives[i] = i == 0 ? m_vPosition.Origin + v : v;
            }
        }

        public override void EvaluatePoint(Double dParameter, out IwVector3d rPoint)
        {
            if (!m_vAnalInterval.ContainsValue(dParameter))
            {
                dParameter = m_vAnalInterval.ClampValue(dParameter);
            }
            // Same formula as derivative order 0 in Evaluate, with the same clamping.
            rPoint = m_vPosition.Origin + m_dSemiAxis * Math.Cosh(dParameter) * m_vPosition.XAxis + m_dSemiImageAxis * Math.Sinh(dParameter) * m_vPosition.YAxis;
        }

        public Double GetSemiAxis() => m_dSemiAxis;

        public Double GetSemiImageAxis() => m_dSemiImageAxis;

        /// <summary>
        /// Converts to the analytic NURBS form (IwBSHyperbola, exact); the nonrational form is the
        /// same rational Bezier, which no polynomial spline represents exactly.
        /// </summary>
        public override IwBSplineCurve GetNURBS(Boolean bAnalytic)
        {
            // Both values of bAnalytic give the same curve; the periodic interval is copied into a
            // plain extent and the result always has dimension 3.
            return new IwBSHyperbola(m_vPosition.Origin, m_vPosition.XAxis, m_vPosition.YAxis, new IwExtent1d(m_vAnalInterval.Min, m_vAnalInterval.Max), m_dSemiAxis, m_dSemiImageAxis, 3);
        }

        /// <summary>
        /// A hyperbola is bounded unless its parameterization interval is unbounded at both ends.
        /// </summary>
        public override Boolean IsBounded
        {
            get
            {
                // The curve counts as unbounded only when both ends equal exactly the bounds that
                // CreateCanonical sets.
                return !((m_vAnalInterval.Min == -1.234567e+06) && (m_vAnalInterval.Max == 1.234567e+06));
            }
        }

        public override Boolean IsAnalytic { get => true; }

        public override void AdjustSTEPInterval(IwExtent1d crNewSTEPInterval)
        {
            // The old analytic interval is replaced as a whole by the new bounds.
            m_vAnalInterval = new IwPeriodicExtent1d(crNewSTEPInterval.Min, crNewSTEPInterval.Max);
        }

        public override void Copy(out IwCurve rpNewCurve)
        {
            rpNewCurve = new IwHyperbola(this);
        }

        public static void CreateCanonical(IwAxis2Placement crOrigin, Double dSemiAxis, Double dSemiImageAxis, out IwHyperbola rpNewHyperbola)
        {
            // Built with the interval bounds that IsBounded treats as unbounded, and always with
            // dimension 3.
            rpNewHyperbola = new IwHyperbola(crOrigin.Origin, crOrigin.XAxis, crOrigin.YAxis, new IwPeriodicExtent1d(-1.234567e+06, 1.234567e+06), dSemiAxis, dSemiImageAxis, 3);
        }

        /// <summary>
        /// Reverses the direction (t to -t, with the Y axis flipped) and returns the interval on
        /// the reversed parameterization.
        /// </summary>
        public override void ReverseParameterization(IwExtent1d crOldInterval, ref IwExtent1d rNewInterval)
        {
            // The old interval [1, 3] becomes [-3, -1].
            rNewInterval.SetMinMax(-crOldInterval.Max, -crOldInterval.Min);
            m_vAnalInterval.SetMinMax(-m_vAnalInterval.Max, -m_vAnalInterval.Min);
            // With t replaced by -t, cosh is unchanged and sinh changes sign, so flipping the Y
            // axis keeps every point on the same place.
            IwVector3d vYAxis = -m_vPosition.YAxis;
            m_vPosition.SetCanonical(m_vPosition.Origin, m_vPosition.XAxis, vYAxis);
        }

        public override void STEPInversion(IwVector3d crPointOnCurve, out Double rdAnalyticParameter)
        {
            // Taking the point's offset along the Y axis divided by the semi image axis gives
            // sinh(t), and asinh keeps the sign of t; with b = 2 and an offset of 2.3504, t comes
            // out as 1.
            rdAnalyticParameter = Math.Asinh((crPointOnCurve - m_vPosition.Origin).Dot(m_vPosition.YAxis) / m_dSemiImageAxis);
        }


        public override void Transform(IwAxis2Placement crRotateNMove, IwVector3d? cpOptScale)
        {
            // The notification goes out before any member is changed.
            Notify(IwNotifyOperation.PreEditNotification, null, null);
            // Only the x component of the scale vector is used, so the scaling is uniform.
            Double dScale = cpOptScale != null ? cpOptScale.Value.x : 1.0;
            IwAxis2Placement rpTransformedAxis = new IwAxis2Placement(false);
            IwAxis2Placement aAxis = new IwAxis2Placement(false);
            // The origin is scaled before the rotation and move, and the axes keep their direction
            // while the semi axes take the scale.
            aAxis.SetCanonical(m_vPosition.Origin * dScale, m_vPosition.XAxis, m_vPosition.YAxis);
            aAxis.TransformAxis2Placement(crRotateNMove, ref rpTransformedAxis);
            m_vPosition = rpTransformedAxis;
            m_dSemiAxis *= dScale;
            m_dSemiImageAxis *= dScale;
        }
    }
}
