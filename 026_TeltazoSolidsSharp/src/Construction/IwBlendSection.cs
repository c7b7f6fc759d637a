using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Construction
{
    /// <summary>
    /// One section of a blend or loft: a 3D curve, optionally attached to a surface that gives the
    /// cross-boundary direction. The surface is either a tangent field reached through a UV curve, or a
    /// derivative surface on which the 3D curve is an iso line (no UV curve). The UV curve and the
    /// derivative surface share the 3D curve's parameter.
    /// </summary>
    public class IwBlendSection : IDisposable
    {
        public IwBSplineCurve m_p3DCurve;
        public IwSurface m_pSurface;
        public IwCurve m_pUVCurve;
        /// <summary>Which surface parameter the 3D curve runs along is the other one: VDirection means the curve
        /// runs along u and the cross direction is v; UDirection swaps both.</summary>
        public IwSrfParamType m_eSurfParam;
        public IwCrossBoundaryType m_eCrossBoundaryType;
        public bool m_bFlipSurfaceTangentDirection;
        public double m_dTangentScale = 1.0;
        public bool m_surfaceIsNormalSection;
        /// <summary>The opposite section of a four-sided blend, and whether this one runs against it.</summary>
        public IwBlendSection m_pMateSection;
        public bool m_bReverseSectionOrder;
        private bool m_bOwnGeometry;

        /// <summary>A section on a surface: the UV curve on the surface and the matching 3D curve.</summary>
        public IwBlendSection(IwCurve pUVCurve, IwSurface pSurface, IwBSplineCurve p3DCurve, IwSrfParamType eSurfParam,
            IwCrossBoundaryType eCrossBoundaryType, bool bOwnGeometry)
        {
            m_pUVCurve = pUVCurve;
            m_pSurface = pSurface;
            m_p3DCurve = p3DCurve;
            m_eSurfParam = eSurfParam;
            m_eCrossBoundaryType = eCrossBoundaryType;
            m_bOwnGeometry = bOwnGeometry;
        }

        /// <summary>A section on a derivative surface along which the 3D curve is an iso line; the curve is
        /// taken to be a B-spline.</summary>
        public IwBlendSection(IwCurve p3DCurve, IwSurface pDerivSurface, IwSrfParamType eSurfParam, bool bOwnGeometry)
            : this(null, pDerivSurface, (IwBSplineCurve)p3DCurve, eSurfParam, IwCrossBoundaryType.GeometricContinuity1, bOwnGeometry)
        {
        }

        public IwBSplineCurve Curve3D => m_p3DCurve;

        public IwSurface Surface => m_pSurface;

        public IwBSplineCurve CurveUV => m_pUVCurve as IwBSplineCurve;

        public IwCrossBoundaryType CrossBoundaryType
        {
            get => m_eCrossBoundaryType;
            set => m_eCrossBoundaryType = value;
        }

        public bool FlipSurfaceTangentDirectionFlag
        {
            get => m_bFlipSurfaceTangentDirection;
            set => m_bFlipSurfaceTangentDirection = value;
        }

        public void SetTangentScale(double dTangentScale)
        {
            m_dTangentScale = dTangentScale;
        }

        public IwCurve GetUVAsCurve()
        {
            return m_pUVCurve;
        }

        /// <summary>
        /// Point and the first lNumDerivatives derivatives of the 3D curve at dT, a fraction of the curve's
        /// interval (0 start, 1 end); derivatives are taken with respect to dT.
        /// </summary>
        public void Evaluate(double dT, int lNumDerivatives, out IwVector3d rPoint, IwTArray<IwVector3d> rDerivatives)
        {
            EvaluateCurve(m_p3DCurve, dT, lNumDerivatives, out rPoint, rDerivatives);
        }

        /// <summary>As <see cref="Evaluate"/> for the UV curve (dT a fraction of its interval).</summary>
        public void EvaluateUV(double dT, int lNumDerivatives, out IwVector3d rPoint, IwTArray<IwVector3d> rDerivatives)
        {
            EvaluateCurve(m_pUVCurve, dT, lNumDerivatives, out rPoint, rDerivatives);
        }

        /// <summary>
        /// Surface point at the fraction dT of the section and the first lNumDerivatives derivatives across
        /// the section (along v for VDirection, u for UDirection), unflipped and unscaled.
        /// </summary>
        public void EvaluateDerivSurface(double dT, int lNumDerivatives, out IwVector3d rPoint, IwTArray<IwVector3d> rDerivatives)
        {
            double dParam = m_p3DCurve.NaturalInterval.Evaluate(dT);
            bool bAcrossU = m_eSurfParam == IwSrfParamType.UDirection;
            IwVector2d uv = bAcrossU ? new IwVector2d(0.0, dParam) : new IwVector2d(dParam, 0.0);
            if (m_pUVCurve != null)
            {
                m_pUVCurve.EvaluatePoint(dParam, out IwVector3d uvPoint);
                uv = new IwVector2d(uvPoint.x, uvPoint.y);
            }
            IwVector3d[,] aDerivatives = new IwVector3d[lNumDerivatives + 1, lNumDerivatives + 1];
            m_pSurface.Evaluate(uv, bAcrossU ? lNumDerivatives : 0, bAcrossU ? 0 : lNumDerivatives, true, true, false, aDerivatives);
            rPoint = aDerivatives[0, 0];
            rDerivatives.ReSet();
            for (int i = 1; i <= lNumDerivatives; i++)
                rDerivatives.Add(bAcrossU ? aDerivatives[i, 0] : aDerivatives[0, i]);
        }

        /// <summary>
        /// Point at the fraction dT of the section, the cross-boundary derivative rCrossDeriv (flipped and
        /// scaled as the section says; zero without a surface), the derivative rAlongDeriv along the section
        /// and the second cross-boundary derivative rCrossSecondDeriv.
        /// </summary>
        public void ComputeCrossDerivs(double dT, out IwVector3d rPoint, out IwVector3d rCrossDeriv, out IwVector3d rAlongDeriv, out IwVector3d rCrossSecondDeriv)
        {
            IwTArray<IwVector3d> derivatives = new IwTArray<IwVector3d>();
            Evaluate(dT, 1, out rPoint, derivatives);
            rAlongDeriv = derivatives[0];
            rCrossDeriv = new IwVector3d(0.0, 0.0, 0.0);
            rCrossSecondDeriv = new IwVector3d(0.0, 0.0, 0.0);
            if (m_pSurface == null)
                return;
            EvaluateDerivSurface(dT, 2, out IwVector3d surfacePoint, derivatives);
            double dSign = m_bFlipSurfaceTangentDirection ? -1.0 : 1.0;
            rCrossDeriv = derivatives[0] * (dSign * m_dTangentScale);
            rCrossSecondDeriv = derivatives[1] * (m_dTangentScale * m_dTangentScale);
        }

        private static void EvaluateCurve(IwCurve pCurve, double dT, int lNumDerivatives, out IwVector3d rPoint, IwTArray<IwVector3d> rDerivatives)
        {
            IwExtent1d interval = pCurve.NaturalInterval;
            IwVector3d[] aPointAndDerivatives = new IwVector3d[lNumDerivatives + 1];
            pCurve.Evaluate(interval.Evaluate(dT), lNumDerivatives, true, aPointAndDerivatives);
            rPoint = aPointAndDerivatives[0];
            rDerivatives.ReSet();
            double dScale = 1.0;
            for (int i = 1; i <= lNumDerivatives; i++)
            {
                dScale *= interval.Length;
                rDerivatives.Add(aPointAndDerivatives[i] * dScale);
            }
        }

        public void Dispose()
        {
            if (m_bOwnGeometry)
            {
                m_p3DCurve?.Dispose();
                m_pUVCurve?.Dispose();
                m_pSurface?.Dispose();
            }
        }
    }
}
