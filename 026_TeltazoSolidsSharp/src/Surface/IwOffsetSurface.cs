using System;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Surface
{
    /// <summary>
    /// The surface O(u, v) = S(u, v) + d N(u, v) at a signed distance d along the unit normal
    /// N = (Su x Sv) / |Su x Sv| of a base surface S, on the base surface's domain. With extension
    /// allowed, a B-spline base is evaluated through a copy extended by its domain's diagonal, so
    /// points a little outside the domain can be evaluated too.
    /// </summary>
    public class IwOffsetSurface : IwSurface
    {
        private IwSurface m_pBaseSurface;
        private IwSurface m_pExtendedBaseSurface;
        private double m_dOffsetDistance;
        private bool m_bOwnsBaseSurface;
        private bool m_bAllowExtension;

        public IwOffsetSurface(double dOffsetDistance, IwSurface pBaseSurface)
            : this(dOffsetDistance, pBaseSurface, false)
        {
        }

        /// <summary>
        /// An owned base surface is disposed with the offset.
        /// </summary>
        public IwOffsetSurface(double dOffsetDistance, IwSurface pBaseSurface, bool bOwnsBaseSurface)
        {
            m_dOffsetDistance = dOffsetDistance;
            m_pBaseSurface = pBaseSurface;
            m_bOwnsBaseSurface = bOwnsBaseSurface;
        }

        public IwSurface BaseSurface => m_pBaseSurface;

        public double OffsetDistance => m_dOffsetDistance;

        public void SetOffsetDistance(double dOffsetDistance)
        {
            Notify(IwNotifyOperation.PreEditNotification, null, null);
            m_dOffsetDistance = dOffsetDistance;
            Notify(IwNotifyOperation.PostEditNotification, null, null);
        }

        public void SetBaseSurface(IwSurface pBaseSurface)
        {
            Notify(IwNotifyOperation.PreEditNotification, null, null);
            if (m_bOwnsBaseSurface && m_pBaseSurface != null)
                m_pBaseSurface.Dispose();
            m_pBaseSurface = pBaseSurface;
            m_bOwnsBaseSurface = true;
            ClearExtension();
            Notify(IwNotifyOperation.PostEditNotification, null, null);
        }

        public void SetAllowExtension(bool bAllowExtension)
        {
            m_bAllowExtension = bAllowExtension;
            if (!bAllowExtension)
                ClearExtension();
        }

        /// <summary>
        /// The extended copy of a B-spline base surface, made on first use when extension is
        /// allowed; null otherwise.
        /// </summary>
        public IwSurface GetExtendedBaseSurface()
        {
            IwBSplineSurface pBSpline = m_pBaseSurface as IwBSplineSurface;
            if (m_pExtendedBaseSurface == null && m_bAllowExtension && pBSpline != null)
            {
                IwExtent2d domain = pBSpline.NaturalUVDomain;
                IwVector2d diagonal = domain.DiagonalVector;
                domain.ExpandAbsolute(diagonal.x, diagonal.y);
                pBSpline.CreateExtendedTrimmedSurface(domain, IwContinuityType.MathContinuityInfinity, out m_pExtendedBaseSurface);
            }
            return m_pExtendedBaseSurface;
        }

        private void ClearExtension()
        {
            if (m_pExtendedBaseSurface != null)
                m_pExtendedBaseSurface.Dispose();
            m_pExtendedBaseSurface = null;
        }

        private IwSurface EvaluationSurface
        {
            get { return GetExtendedBaseSurface() ?? m_pBaseSurface; }
        }

        public override IwExtent2d NaturalUVDomain
        {
            get { return m_pBaseSurface.NaturalUVDomain; }
        }

        public override int GetDegree(IwSrfParamType eSurfParam)
        {
            return m_pBaseSurface.GetDegree(eSurfParam);
        }

        public override void GetKnots(IwSrfParamType eSurfParam, IwTArray<double> rKnots, IwTArray<int> pKnotMultiplicities)
        {
            m_pBaseSurface.GetKnots(eSurfParam, rKnots, pKnotMultiplicities);
        }

        public override void Copy(out IwSurface rpNewSurface)
        {
            IwSurface pBaseCopy;
            m_pBaseSurface.Copy(out pBaseCopy);
            IwOffsetSurface pCopy = new IwOffsetSurface(m_dOffsetDistance, pBaseCopy, true);
            pCopy.m_bAllowExtension = m_bAllowExtension;
            rpNewSurface = pCopy;
        }

        public override void EvaluatePoint(IwVector2d crUV, out IwVector3d rPoint)
        {
            IwVector3d[,] aDerivatives = new IwVector3d[1, 1];
            Evaluate(crUV, 0, 0, true, true, false, aDerivatives);
            rPoint = aDerivatives[0, 0];
        }

        /// <summary>
        /// Up to second partials. With n = Su x Sv and m = |n|, N = n / m, and each derivative of
        /// N follows from n = m N: N' = (n' - m' N) / m with m' = N . n', and
        /// N'' = (n'' - m'' N - m'_a N_b - m'_b N_a) / m with m'' = N_b . n'_a + N . n''.
        /// </summary>
        public override void Evaluate(IwVector2d crUV, int lHighestUDeriv, int lHighestVDeriv, bool bUFromLeft, bool bVFromLeft, bool bOnlyUpperHalf, IwVector3d[,] aDerivatives)
        {
            int order = Math.Max(lHighestUDeriv, lHighestVDeriv);
            if (order > 2)
                IwAssert.Fails();
            IwVector3d[,] s = new IwVector3d[order + 2, order + 2];
            EvaluationSurface.Evaluate(crUV, order + 1, order + 1, bUFromLeft, bVFromLeft, true, s);
            IwVector3d[,] n = new IwVector3d[3, 3];
            IwVector3d[,] nn = new IwVector3d[3, 3];
            n[0, 0] = s[1, 0] * s[0, 1];
            double m = n[0, 0].Length();
            if (m < 1.0e-12)
                IwAssert.Fails();
            nn[0, 0] = n[0, 0] / m;
            if (order >= 1)
            {
                n[1, 0] = s[2, 0] * s[0, 1] + s[1, 0] * s[1, 1];
                n[0, 1] = s[1, 1] * s[0, 1] + s[1, 0] * s[0, 2];
                nn[1, 0] = (n[1, 0] - nn[0, 0].Dot(n[1, 0]) * nn[0, 0]) / m;
                nn[0, 1] = (n[0, 1] - nn[0, 0].Dot(n[0, 1]) * nn[0, 0]) / m;
            }
            if (order >= 2)
            {
                n[2, 0] = s[3, 0] * s[0, 1] + 2.0 * (s[2, 0] * s[1, 1]) + s[1, 0] * s[2, 1];
                n[1, 1] = s[2, 1] * s[0, 1] + s[2, 0] * s[0, 2] + s[1, 0] * s[1, 2];
                n[0, 2] = s[1, 2] * s[0, 1] + 2.0 * (s[1, 1] * s[0, 2]) + s[1, 0] * s[0, 3];
                int[,] pairs = { { 1, 0, 1, 0 }, { 1, 0, 0, 1 }, { 0, 1, 0, 1 } };
                for (int k = 0; k < 3; k++)
                {
                    int ai = pairs[k, 0], aj = pairs[k, 1], bi = pairs[k, 2], bj = pairs[k, 3];
                    int i = ai + bi, j = aj + bj;
                    double ma = nn[0, 0].Dot(n[ai, aj]), mb = nn[0, 0].Dot(n[bi, bj]);
                    double mab = nn[bi, bj].Dot(n[ai, aj]) + nn[0, 0].Dot(n[i, j]);
                    nn[i, j] = (n[i, j] - mab * nn[0, 0] - ma * nn[bi, bj] - mb * nn[ai, aj]) / m;
                }
            }
            for (int i = 0; i <= lHighestUDeriv; i++)
                for (int j = 0; j <= lHighestVDeriv; j++)
                    if (i + j <= order)
                        aDerivatives[i, j] = s[i, j] + m_dOffsetDistance * nn[i, j];
        }

        /// <summary>
        /// A cubic B-spline approximation of the offset (CreateReapproximatingSurface), starting at
        /// 8 by 8 control points and doubling both counts, up to 128, until the approximation is
        /// within dApproximationTol of the offset at the centres of a 16 by 16 sample grid. The last
        /// approximation is returned even when it misses the tolerance.
        /// </summary>
        public void CreateExplicitOffset(double dApproximationTol, out IwBSplineSurface rpExplicitSurface)
        {
            rpExplicitSurface = null;
            IwExtent2d domain = NaturalUVDomain;
            for (int count = 8; count <= 128; count *= 2)
            {
                CreateReapproximatingSurface(true, false, count, 3, count, 3, out IwBSplineSurface approximation);
                if (approximation == null)
                {
                    continue;
                }
                rpExplicitSurface = approximation;
                IwExtent2d approxDomain = approximation.NaturalUVDomain;
                double maxError = 0.0;
                for (int i = 0; i < 16; i++)
                {
                    for (int j = 0; j < 16; j++)
                    {
                        double su = (i + 0.5) / 16.0, sv = (j + 0.5) / 16.0;
                        EvaluatePoint(domain.Evaluate(su, sv), out IwVector3d exact);
                        approximation.EvaluatePoint(approxDomain.Evaluate(su, sv), out IwVector3d approx);
                        maxError = Math.Max(maxError, exact.DistanceBetween(approx));
                    }
                }
                if (maxError <= dApproximationTol)
                {
                    return;
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                ClearExtension();
                if (m_bOwnsBaseSurface && m_pBaseSurface != null)
                    m_pBaseSurface.Dispose();
            }
            m_pBaseSurface = null;
            base.Dispose(disposing);
        }
    }
}
