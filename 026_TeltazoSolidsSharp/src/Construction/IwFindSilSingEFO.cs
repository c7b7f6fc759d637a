/*
 * Serves as the function a root finder evaluates along the straight uv segment from m_uvStart to
 * m_uvEnd on one surface. Each call to Evaluate returns f(t) and a forward-difference estimate of
 * df/dt. When m_bZeroGauss is set, f is the Gaussian curvature. Otherwise, f is the
 * smaller-magnitude dot product of the view direction with the two principal directions. An answer
 * is flagged when |f| falls below 1e-24.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Construction
{
    public class IwFindSilSingEFO : IwEvalFunctionObject
    {
        private IwSurface m_pSurface;
        private IwVector2d m_uvStart;
        private IwVector2d m_uvEnd;
        private bool m_bZeroGauss;
        /// <summary>
        /// Selects how m_eye is read: false means m_eye is itself the view direction, true means
        /// m_eye is an eye position.
        /// </summary>
        private bool m_bPerspective;
        private IwVector3d m_eye;

        public IwFindSilSingEFO(IwSurface crSurface, 
                                IwVector2d crUVStart, 
                                IwVector2d crUVEnd, 
                                bool bZeroGauss, 
                                bool bPerspective, 
                                IwVector3d crEye)
        {
            this.m_pSurface = crSurface;
            this.m_uvStart = crUVStart;
            this.m_uvEnd = crUVEnd;
            this.m_bZeroGauss = bZeroGauss;
            this.m_bPerspective = bPerspective;
            this.m_eye = crEye;
        }

        /// <summary>
        /// rdFPrimeOfT is a derivative with respect to t, not u or v, so it scales with the length
        /// of the uv segment.
        /// </summary>
        public override IwStatus Evaluate(double dT, out double rdFOfT, out double rdFPrimeOfT, out bool rbFoundAnswer)
        {
            rbFoundAnswer = false;

            // Linear map in t: t=0 gives m_uvStart, t=1 gives m_uvEnd, t=0.25 gives the point a
            // quarter of the way along; t outside [0,1] extrapolates past the ends.
            IwVector2d uv = m_uvStart + dT * (m_uvEnd - m_uvStart);

            double gauss, normalCurvature, principalCurvature1, principalCurvature2;
            IwVector3d efgFirstForm = new IwVector3d();
            IwVector3d lmnSecondForm = new IwVector3d();
            IwVector3d principalDir1 = new IwVector3d();
            IwVector3d principalDir2 = new IwVector3d();

            m_pSurface.EvaluateGeometric(uv, true, true, out gauss, out normalCurvature, out principalCurvature1, out principalCurvature2, out efgFirstForm, out lmnSecondForm, out principalDir1, out principalDir2);

            if (m_bZeroGauss)
            {
                rdFOfT = gauss;

                // The second sample is taken 1e-08 ahead in t, so at t=1 it lies just beyond
                // m_uvEnd.
                IwVector2d uvNext = m_uvStart + (dT + 1e-08) * (m_uvEnd - m_uvStart);

                Double gaussNext;
                m_pSurface.EvaluateGeometric(uvNext, true, true, out gaussNext, out normalCurvature, out principalCurvature1, out principalCurvature2, out efgFirstForm, out lmnSecondForm, out principalDir1, out principalDir2);

                // Forward difference over the same 1e-08 step; e.g. gauss 0.002 and gaussNext
                // 0.00200001 give a slope of 1.
                rdFPrimeOfT = (gaussNext - gauss) / 1e-08;

                if (System.Math.Abs(rdFOfT) < 1e-24)
                {
                    rbFoundAnswer = true;
                }
            }
            else
            {
                // For parallel projection the view direction is constant along the segment.
                IwVector3d viewDir = m_eye;

                if (m_bPerspective)
                {
                    IwVector3d point = new IwVector3d();
                    m_pSurface.EvaluatePoint(uv, out point);
                    viewDir = point - m_eye;

                }

                // A near-zero view direction arises when the eye vector is zero or, in perspective
                // mode, when the eye lies on the surface.
                if (viewDir.LengthSquared() < 1e-12)
                {
                    IwAssert.Fails();
                }

                // Of the two dot products, the one smaller in magnitude is kept, so f reaches zero
                // when viewDir is perpendicular to either principalDir1 or principalDir2.
                double value = viewDir.Dot(principalDir1);

                if (System.Math.Abs(viewDir.Dot(principalDir2)) < System.Math.Abs(value))
                {
                    value = viewDir.Dot(principalDir2);
                }

                rdFOfT = value;

                IwVector2d uvNext = m_uvStart + (dT + 1e-08) * (m_uvEnd - m_uvStart);

                // This call overwrites principalDir1 and principalDir2 with their values at uvNext. The
                // derivative below needs the same min-magnitude choice at both samples.
                m_pSurface.EvaluateGeometric(uvNext, true, true, out gauss, out normalCurvature, out principalCurvature1, out principalCurvature2, out efgFirstForm, out lmnSecondForm, out principalDir1, out principalDir2);

                // Without perspective, viewDir keeps the value of m_eye set above.
                if (m_bPerspective)
                {
                    IwVector3d pointNext = new IwVector3d();
                    m_pSurface.EvaluatePoint(uvNext, out pointNext);
                    viewDir = pointNext - m_eye;
                }

                if (viewDir.LengthSquared() < 1e-12)
                {
                    IwAssert.Fails();
                }

                double valueNext = viewDir.Dot(principalDir1);
                if (System.Math.Abs(viewDir.Dot(principalDir2)) < System.Math.Abs(valueNext))
                {
                    valueNext = viewDir.Dot(principalDir2);
                }

                // Uses the value and valueNext computed with identical selection rules, step
                // 1e-08.
                rdFPrimeOfT = (valueNext - value) / 1e-08;

                if (System.Math.Abs(rdFOfT) < 1e-24)
                {
                    rbFoundAnswer = true;
                }
            }

            return IwStatus.Success;
        }
    }
}
