/*
 * Represents one piece of a B-spline curve, limited to a curve-parameter interval, as it is seen
 * across a directed silhouette. Init must run before any other method, because the others read the
 * curve, silhouette and interval it stores. Init projects both interval ends onto the silhouette's
 * left-right vector through CurveParameterToLeftRight, which calls EvaluateProjection. From the
 * two results it keeps a sorted left-right interval and records which way left-right runs along
 * the curve. LeftRightToCurveParameter maps a left-right value back to a curve parameter with a
 * plane-intersection analysis.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Construction
{
    public class IwDSSpan
    {
        public IwDirectedSilhouette m_pDirectedSilhouette;
        public IwBSplineCurve m_pCurve;
        public IwExtent1d m_sInterval;
        /// <summary>
        /// Always holds Min &lt;= Max, whichever end of m_sInterval produced each value, so
        /// m_bDirection is needed to tell which curve end is which.
        /// </summary>
        public IwExtent1d m_sLRInterval;
        public bool m_bDirection;

        public IwDSSpan()
        {
        }

        public void Init(IwDirectedSilhouette pDirectedSilhouette, IwBSplineCurve pCurve, IwExtent1d rInterval)
        {
            m_pDirectedSilhouette = pDirectedSilhouette;
            m_pCurve = pCurve;
            m_sInterval = rInterval;

            double pdLRa;
            CurveParameterToLeftRight(m_sInterval.Min, out pdLRa);

            double pdLRb;
            CurveParameterToLeftRight(m_sInterval.Max, out pdLRb);

            // Example: if the ends project to 3.0 at Min and 1.0 at Max, m_bDirection is false and
            // the interval is [1.0, 3.0]; equal projections also take the false branch.
            if (pdLRa < pdLRb)
            {
                m_bDirection = true;
                m_sLRInterval.SetMinMax(pdLRa, pdLRb);
            }
            else
            {
                m_bDirection = false;
                m_sLRInterval.SetMinMax(pdLRb, pdLRa);
            }
        }

        public void LeftRightToCurveParameter(double dLeftRightParameter, out double rdCurveParameter)
        {
            // The negated target is passed as the plane constant, with the silhouette's left-right
            // vector as the plane direction.
            double l = -dLeftRightParameter;

            IwSolution psResults = new IwSolution();
            bool pbParallel;
            // The analysis is seeded at 50% of the interval, then 10%, then 90%; a call that
            // leaves pbParallel false moves on to the next seed, and the first call that sets it
            // true ends the search with its result in psResults.
            m_pCurve.LocalPropertyAnalysis(m_sInterval, IwCurvePropertyType.PlaneIntersection, m_sInterval.Evaluate(0.5), l, m_pDirectedSilhouette.m_vLeftRightVector, out pbParallel, ref psResults);
            if (!pbParallel)
            {
                m_pCurve.LocalPropertyAnalysis(m_sInterval, IwCurvePropertyType.PlaneIntersection, m_sInterval.Evaluate(0.10), l, m_pDirectedSilhouette.m_vLeftRightVector, out pbParallel, ref psResults);
                if (!pbParallel)
                {
                    m_pCurve.LocalPropertyAnalysis(m_sInterval, IwCurvePropertyType.PlaneIntersection, m_sInterval.Evaluate(0.90), l, m_pDirectedSilhouette.m_vLeftRightVector, out pbParallel, ref psResults);
                    if (!pbParallel)
                    {
                        double pdLeftRightParameter;

                        IwVector3d pvPoint = new IwVector3d();
                        double dLRAtMin = 0.0;
                        double dLRAtMax = 0.0;
                        m_pCurve.EvaluatePoint(m_sInterval.Min, out pvPoint);
                        dLRAtMin = m_pDirectedSilhouette.m_vLeftRightVector.Dot(pvPoint);
                        m_pCurve.EvaluatePoint(m_sInterval.Max, out pvPoint);
                        dLRAtMax = m_pDirectedSilhouette.m_vLeftRightVector.Dot(pvPoint);
                        // After all three seeds, the method falls back to the interval end whose
                        // left-right value is nearer the target; for example, with 2.0 at Min, 5.0
                        // at Max and target 4.0 it picks Max, and a tie also picks Max.
                        if (System.Math.Abs(dLRAtMin - dLeftRightParameter) < System.Math.Abs(dLRAtMax - dLeftRightParameter))
                        {
                            pdLeftRightParameter = m_sInterval.Min;
                            rdCurveParameter = pdLeftRightParameter;
                        }
                        else
                        {
                            pdLeftRightParameter = m_sInterval.Max;
                            rdCurveParameter = pdLeftRightParameter;
                        }
                        return;
                    }
                }
            }
            // Takes the first solution's start value, so this path expects the analysis to have
            // produced at least one result.
            rdCurveParameter = psResults.m_vStart[0];
        }

        /// <summary>
        /// x is the point's coordinate along the left-right vector and y its coordinate along the
        /// viewing direction, both as plain dot products with the evaluated curve point.
        /// </summary>
        public void EvaluateProjection(double dCurveParameter, IwVector2d rProjPlanePoint)
        {
            IwVector3d PT = new IwVector3d();
            m_pCurve.EvaluatePoint(dCurveParameter, out PT);
            rProjPlanePoint.x = m_pDirectedSilhouette.m_vLeftRightVector.Dot(PT);
            rProjPlanePoint.y = m_pDirectedSilhouette.m_vViewingDirection.Dot(PT);
        }

        public void CurveParameterToLeftRight(double dCurveParameter, out double rdLeftRightParameter)
        {
            IwVector2d pt = new IwVector2d();
            EvaluateProjection(dCurveParameter, pt);
            rdLeftRightParameter = pt.x;
        }

        /// <summary>
        /// Returns the larger or smaller left-right value regardless of m_bDirection, so "right"
        /// here means the larger projection, not a particular curve end.
        /// </summary>
        public double GetLRParameter(bool bDoRightEnd)
        {
            if (bDoRightEnd)
            {
                return m_sLRInterval.Max;
            }
            return m_sLRInterval.Min;
        }
    }
}
