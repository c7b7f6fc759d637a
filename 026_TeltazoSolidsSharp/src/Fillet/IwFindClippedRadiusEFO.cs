using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Fillet
{
    /// <summary>
    /// For a constant-distance fillet clipped at a boundary of one of its surfaces: f(t) is the
    /// distance between the two rail points minus the fillet distance, where t is the travel
    /// (offset) distance, the clipped surface's rail point lies on its boundary iso-line and the
    /// offset surfaces meet over both rail points. f' is a central difference. The rail points of
    /// the last evaluation are kept in m_rUV (clipped surface) and m_rOtherUV.
    /// </summary>
    public class IwFindClippedRadiusEFO : IwEvalFunctionObject
    {
        public double m_dTargetDistance;
        public IwVector2d m_rUV;
        public IwVector2d m_rOtherUV;

        private IwFilletSolver m_pSolver;
        private int m_lClippedIndex;
        private IwExtent2d[] m_aUVDomains;
        private IwSrfParamType m_eIsoParam;
        private double m_dIsoValue;
        private double m_dIsoGuess;

        public IwFindClippedRadiusEFO(IwFilletSolver pSolver, int lClippedIndex, IwExtent2d[] aUVDomains, IwSrfParamType eIsoParam, double dIsoValue, IwVector2d[] aUVGuesses)
        {
            m_pSolver = pSolver;
            m_lClippedIndex = lClippedIndex;
            m_aUVDomains = aUVDomains;
            m_eIsoParam = eIsoParam;
            m_dIsoValue = dIsoValue;
            m_rUV = aUVGuesses[lClippedIndex];
            m_rOtherUV = aUVGuesses[1 - lClippedIndex];
            m_dIsoGuess = eIsoParam == IwSrfParamType.UDirection ? m_rUV.y : m_rUV.x;
            m_dTargetDistance = ((IwConstantDistanceFS)pSolver).Distance;
        }

        public override IwStatus Evaluate(double dT, out double rdFOfT, out double rdFPrimeOfT, out bool rbFoundAnswer)
        {
            rbFoundAnswer = false;
            rdFPrimeOfT = 0.0;
            if (!RailDistance(dT, true, out rdFOfT))
                return IwStatus.Error;
            double dH = 1.0e-6 * (1.0 + Math.Abs(dT));
            if (!RailDistance(dT + dH, false, out double dPlus) || !RailDistance(dT - dH, false, out double dMinus))
                return IwStatus.Error;
            rdFPrimeOfT = (dPlus - dMinus) / (2.0 * dH);
            // Leave the offsets at the travel distance of the value returned.
            RailDistance(dT, true, out rdFOfT);
            return IwStatus.Success;
        }

        private bool RailDistance(double dT, bool bKeep, out double rdF)
        {
            rdF = 0.0;
            IwOffsetSurface pClipped = m_pSolver.GetSurface(m_lClippedIndex);
            IwOffsetSurface pOther = m_pSolver.GetSurface(1 - m_lClippedIndex);
            pClipped.SetOffsetDistance(dT * m_pSolver.GetOrientation(m_lClippedIndex));
            pOther.SetOffsetDistance(dT * m_pSolver.GetOrientation(1 - m_lClippedIndex));
            IwIsoCurve pIso = new IwIsoCurve(pClipped, m_eIsoParam, m_dIsoValue, true);
            IwVector2d vOtherUV = m_rOtherUV;
            pOther.LocalCurveIntersect(m_aUVDomains[1 - m_lClippedIndex], pIso, pIso.NaturalInterval, m_pSolver.ApproximationTol, m_rOtherUV, m_dIsoGuess,
                out bool bFound, ref vOtherUV, out double dIsoParam, out double dDeviation);
            if (!bFound)
                return false;
            IwVector2d vUV = m_eIsoParam == IwSrfParamType.UDirection ? new IwVector2d(m_dIsoValue, dIsoParam) : new IwVector2d(dIsoParam, m_dIsoValue);
            pClipped.BaseSurface.EvaluatePoint(vUV, out IwVector3d vRail);
            pOther.BaseSurface.EvaluatePoint(vOtherUV, out IwVector3d vOtherRail);
            rdF = vRail.DistanceBetween(vOtherRail) - m_dTargetDistance;
            if (bKeep)
            {
                m_rUV = vUV;
                m_rOtherUV = vOtherUV;
                m_dIsoGuess = dIsoParam;
            }
            return true;
        }
    }
}
