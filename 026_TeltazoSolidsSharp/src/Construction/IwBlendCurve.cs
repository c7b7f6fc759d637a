/*
 * Turns a list of blend points into one B-spline curve, and only the first and last points'
 * derivatives shape it. The constructor and setters store options that CreateBlendCurve later
 * reads. When the blend type is a line segment blend, or neither end matches a derivative, the
 * points are simply interpolated. Otherwise the end derivatives are gathered in start/end pairs
 * and scaled by the blend scale. They then go either to a scaled fair blend (two points, fair flag
 * off) or to a Hermite interpolation whose order follows the highest matched derivative.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Construction
{
    /// <summary>
    /// Builds a curve through blend points that meets each end point's derivatives (G0 to G3): a line for
    /// a line segment blend or when no derivative is matched, otherwise a Hermite B-spline of degree 3, 5
    /// or 7, with fair (fairness-sized) or chord-scaled end derivatives.
    /// </summary>
    public class IwBlendCurve
    {
        private IwBlendCurveType m_eBlendType;
        private IwTArray<IwBlendPoint> m_vBlendPoints;
        private int m_lMaxSpans;
        private double m_dMultiplierForMaxSpans;
        private int m_lMaxDegree;
        private double m_dMinLength;
        private int m_lBlendPointSelection;
        private bool m_bOptimize;
        private bool m_bFastBlend;
        /// <summary>
        /// Both interpolation paths in CreateBlendCurve use this, and it starts as uniform.
        /// </summary>
        private IwCurveParameterizationType m_eParameterization = IwCurveParameterizationType.Uniform;
        private int m_lInternalContinuity;
        private double m_dAccuracy;
        private bool m_bFairBlend;
        private bool m_bPreventInflection;
        private bool m_bTwoSidedBlend;
        private double m_dTwoSidedMiddleBulge;
        private bool m_bProportionalBlending;
        /// <summary>
        /// The default of 1 leaves every end derivative at its given length.
        /// </summary>
        private double m_dBlendScale = 1.0;
        private IwVector3d m_vSpinePlaneNormal;
        private IwVector3d m_vSpinePlanePoint;

        public IwBlendCurve(IwBlendCurveType eBlendType, IwTArray<IwBlendPoint> crBlendPoints, int lMaxSpans, double dMultiplierForMaxSpans,
            int lMaxDegree, double dMinLength, int lBlendPointSelection, bool bOptimize, bool bFastBlend)
        {
            m_eBlendType = eBlendType;
            m_vBlendPoints = crBlendPoints;
            m_lMaxSpans = lMaxSpans;
            m_dMultiplierForMaxSpans = dMultiplierForMaxSpans;
            m_lMaxDegree = lMaxDegree;
            m_dMinLength = dMinLength;
            m_lBlendPointSelection = lBlendPointSelection;
            m_bOptimize = bOptimize;
            m_bFastBlend = bFastBlend;
        }

        public void SetParameterization(IwCurveParameterizationType eParameterization) { m_eParameterization = eParameterization; }
        public void SetInternalContinuity(int lContinuity) { m_lInternalContinuity = lContinuity; }
        public void SetAccuracy(double dAccuracy) { m_dAccuracy = dAccuracy; }
        public void SetFairBlend(bool bFairBlend) { m_bFairBlend = bFairBlend; }
        public void SetPreventInflection(bool bPreventInflection) { m_bPreventInflection = bPreventInflection; }
        public void SetTwoSidedBlend(bool bTwoSidedBlend) { m_bTwoSidedBlend = bTwoSidedBlend; }
        public void SetTwoSidedMiddleBulge(double dBulge) { m_dTwoSidedMiddleBulge = dBulge; }
        public void SetProportionalBlending(bool bProportional) { m_bProportionalBlending = bProportional; }
        /// <summary>Scales the end derivatives of a fair blend: the k-th by dBlendScale to the power k.</summary>
        public void SetBlendScale(double dBlendScale) { m_dBlendScale = dBlendScale; }
        public void SetSpinePlaneNormal(IwVector3d crNormal) { m_vSpinePlaneNormal = crNormal; }
        public void SetSpinePlanePoint(IwVector3d crPoint) { m_vSpinePlanePoint = crPoint; }

        /// <summary>Creates the blend curve from the first to the last blend point.</summary>
        public void CreateBlendCurve(double dMaxDistance, out IwBSplineCurve rpCurve)
        {
            // The list must hold at least one point; with a single point, start and end are the
            // same object.
            IwBlendPoint pStart = m_vBlendPoints[0];
            IwBlendPoint pEnd = m_vBlendPoints.LastElement;
            IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
            for (int i = 0; i < m_vBlendPoints.Size; i++)
                points.Add(m_vBlendPoints[i].m_vPoint);

            // The larger end order decides how many derivative pairs are built; for example, a G1
            // start and a G3 end give 3.
            int lOrder = Math.Max(pStart.m_lOrder, pEnd.m_lOrder);
            if (m_eBlendType == IwBlendCurveType.LineSegmentBlend || lOrder == 0)
            {
                // Two points give a straight segment; more points are interpolated with order
                // min(3, n-1), so three points give order 2.
                if (points.Size == 2)
                    IwBSplineCurve.CreateLineSegment(3, points[0], points[1], out rpCurve);
                else
                    IwBSplineCurve.CreateInterpolatingCurve(m_eParameterization, 3, Math.Min(3, points.Size - 1), points, null, null, false, out rpCurve);
                return;
            }

            // End derivatives in start/end pairs: tangents, then second and third derivatives (an end
            // that matches fewer derivatives than the other gets zero vectors).
            IwTArray<IwVector3d> tangents = new IwTArray<IwVector3d>();
            tangents.Add(pStart.m_vDerivatives[0]);
            // An end that matches nothing gets a zero tangent, so each pair keeps its start/end
            // layout.
            tangents.Add(pEnd.m_lOrder > 0 ? pEnd.m_vDerivatives[0] : pStart.m_vDerivatives[0] * 0.0);
            if (pStart.m_lOrder == 0)
                tangents[0] = tangents[1] * 0.0;
            IwTArray<IwVector3d> higher = null;
            if (lOrder > 1)
            {
                higher = new IwTArray<IwVector3d>();
                for (int k = 1; k < lOrder; k++)
                {
                    // For lOrder 3 this appends start2, end2, start3, end3, and an end matching
                    // fewer derivatives gets zeros in its slots.
                    higher.Add(k < pStart.m_lOrder ? pStart.m_vDerivatives[k] : new IwVector3d(0.0, 0.0, 0.0));
                    higher.Add(k < pEnd.m_lOrder ? pEnd.m_vDerivatives[k] : new IwVector3d(0.0, 0.0, 0.0));
                }
            }

            // This path returns early and hands m_dBlendScale to the builder itself, so the
            // scaling below is not applied here.
            if (!m_bFairBlend && points.Size == 2)
            {
                rpCurve = IwBSplineCurve.CreateScaledFairBlendCurve(m_dBlendScale, points, tangents, higher, m_bPreventInflection);
                return;
            }
            if (m_bFairBlend && points.Size == 2)
                IwBSplineCurve.FairBlendCurveDerivatives(points, tangents, higher, m_bPreventInflection);
            double dScale = m_dBlendScale;
            tangents[0] = tangents[0] * dScale;
            tangents[1] = tangents[1] * dScale;
            for (int i = 0; higher != null && i < higher.Size; i++)
                higher[i] = higher[i] * Math.Pow(dScale, 2 + i / 2);
            // The order 2*lOrder+1 gives 3, 5 or 7 for one to three matched derivatives.
            IwBSplineCurve.CreateInterpolatingCurve(m_eParameterization, 3, 2 * lOrder + 1, points, tangents, higher, false, out rpCurve);
        }
    }
}
