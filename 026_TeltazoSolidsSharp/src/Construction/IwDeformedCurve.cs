using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Construction
{
    /// <summary>
    /// A curve moved through space by a space deformer: each point is the deformer's image of the
    /// base curve's point, over the given domain. Derivatives are central differences with a step
    /// of dStepRatio of the domain. The largest distance a point has been moved is kept, so that
    /// CheckDeformationMagnitude can tell whether the deformation matters.
    /// </summary>
    [Serializable]
    public class IwDeformedCurve : IwCurve
    {
        private IwCurve m_pBaseCurve;
        private IwSpaceDeformer m_pDeformer;
        private IwExtent1d m_sDomain;
        private double m_dStepRatio;
        private double m_dTolerance;
        private double m_dMaxDeformation;

        /// <param name="lDimension">Dimension of the curve.</param>
        /// <param name="dStepRatio">Step of the difference derivatives, as a fraction of the domain.</param>
        /// <param name="dTolerance">Tolerance of the deformed curve; returned by DeformationTolerance.</param>
        public IwDeformedCurve(int lDimension, double dStepRatio, double dTolerance, IwExtent1d crDomain, IwCurve pBaseCurve, IwSpaceDeformer pDeformer)
            : base(lDimension)
        {
            m_pBaseCurve = pBaseCurve;
            m_pDeformer = pDeformer;
            m_sDomain = crDomain;
            m_dStepRatio = dStepRatio;
            m_dTolerance = dTolerance;
        }

        public IwDeformedCurve(IwDeformedCurve crSource)
            : base(crSource)
        {
            m_pBaseCurve = crSource.m_pBaseCurve;
            m_pDeformer = crSource.m_pDeformer;
            m_sDomain = crSource.m_sDomain;
            m_dStepRatio = crSource.m_dStepRatio;
            m_dTolerance = crSource.m_dTolerance;
            m_dMaxDeformation = crSource.m_dMaxDeformation;
        }

        public double DeformationTolerance => m_dTolerance;

        /// <summary>True when some point evaluated so far was moved farther than dLimit.</summary>
        public bool CheckDeformationMagnitude(double dLimit)
        {
            return m_dMaxDeformation > dLimit;
        }

        public override void Copy(out IwCurve rpNewCurve)
        {
            rpNewCurve = new IwDeformedCurve(this);
        }

        public override IwExtent1d NaturalInterval => m_sDomain;

        public override void EvaluatePoint(double dParameter, out IwVector3d rPoint)
        {
            m_pBaseCurve.EvaluatePoint(dParameter, out IwVector3d sOriginal);
            rPoint = m_pDeformer.DeformPoint(sOriginal);
            double dMoved = rPoint.DistanceBetween(sOriginal);
            if (dMoved > m_dMaxDeformation)
                m_dMaxDeformation = dMoved;
        }

        public override void Evaluate(double dParameter, int lNumDerivatives, bool bFromLeft, IwVector3d[] aPointAndDerivatives)
        {
            EvaluatePoint(dParameter, out aPointAndDerivatives[0]);
            if (lNumDerivatives < 1)
                return;
            double h = Math.Max(m_dStepRatio, 1e-6) * m_sDomain.Length;
            double t0 = Math.Max(m_sDomain.Min, dParameter - h), t1 = Math.Min(m_sDomain.Max, dParameter + h);
            EvaluatePoint(t0, out IwVector3d sBefore);
            EvaluatePoint(t1, out IwVector3d sAfter);
            aPointAndDerivatives[1] = (1.0 / (t1 - t0)) * (sAfter - sBefore);
            if (lNumDerivatives >= 2)
            {
                double dHalf = 0.5 * (t1 - t0);
                EvaluatePoint(0.5 * (t0 + t1), out IwVector3d sMid);
                aPointAndDerivatives[2] = (1.0 / (dHalf * dHalf)) * (sAfter - 2.0 * sMid + sBefore);
                for (int i = 3; i <= lNumDerivatives; i++)
                    aPointAndDerivatives[i] = new IwVector3d(0.0, 0.0, 0.0);
            }
        }

        public override int Degree => m_pBaseCurve.Degree;
    }
}
