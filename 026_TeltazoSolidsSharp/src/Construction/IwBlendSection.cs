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

        /// <summary>
        /// Appends the constraints this section puts on a cross curve at the fraction dT: its point to rPoints,
        /// its cross-boundary derivative to rTangents and, for G2 and G3 sections, the second (and third)
        /// cross derivatives to rHigherDerivs. bReversed marks the section at the end of the cross curve, whose
        /// odd derivatives are negated. With bScaleToMate and a mate section the tangent is given the length of
        /// the chord to the mate's point at dT.
        /// </summary>
        public void ComputeCrossConstraints(double dT, bool bScaleToMate, IwTArray<IwVector3d> rPoints, IwTArray<IwVector3d> rTangents,
            IwTArray<IwVector3d> rHigherDerivs, IwBlendSection pMate, bool bReversed)
        {
            int lNumDerivs = m_eCrossBoundaryType == IwCrossBoundaryType.GeometricContinuity2 ? 2
                : m_eCrossBoundaryType == IwCrossBoundaryType.GeometricContinuity3 ? 3 : 1;
            IwVector3d point;
            IwTArray<IwVector3d> derivs = new IwTArray<IwVector3d>();
            Evaluate(dT, 0, out point, derivs);
            derivs.ReSet();
            if (m_pSurface != null)
                EvaluateDerivSurface(dT, lNumDerivs, out IwVector3d surfacePoint, derivs);
            while (derivs.Size < lNumDerivs)
                derivs.Add(new IwVector3d(0.0, 0.0, 0.0));
            double dSign = m_bFlipSurfaceTangentDirection ? -1.0 : 1.0;
            double dScale = 1.0;
            for (int i = 0; i < lNumDerivs; i++)
            {
                dScale *= m_dTangentScale;
                double dOddSign = (i % 2 == 0) ? dSign * (bReversed ? -1.0 : 1.0) : 1.0;
                derivs[i] = derivs[i] * (dOddSign * dScale);
            }
            if (bScaleToMate && pMate != null && derivs[0].Length() > 1e-12)
            {
                pMate.Evaluate(dT, 0, out IwVector3d matePoint, new IwTArray<IwVector3d>());
                IwVector3d tangent = derivs[0];
                tangent.Unitize();
                derivs[0] = tangent * point.DistanceBetween(matePoint);
            }
            rPoints.Add(point);
            rTangents.Add(derivs[0]);
            for (int i = 1; i < lNumDerivs; i++)
                rHigherDerivs.Add(derivs[i]);
        }

        /// <summary>
        /// As <see cref="ComputeCrossConstraints"/> for a section met at the surface parameters crUV (the 3D
        /// curve at dT without a surface): appends the point, the cross derivative and, for arc type 4 the
        /// second and for arc type 5 the second and third cross derivatives.
        /// </summary>
        public void ComputeIsoCrossConstraints(double dT, int lArcType, IwVector2d crUV, IwTArray<IwVector3d> rPoints, IwTArray<IwVector3d> rTangents,
            IwTArray<IwVector3d> rHigherDerivs)
        {
            int lNumDerivs = lArcType == 4 ? 2 : lArcType == 5 ? 3 : 1;
            IwVector3d point;
            IwTArray<IwVector3d> derivs = new IwTArray<IwVector3d>();
            if (m_pSurface == null)
            {
                Evaluate(dT, 0, out point, derivs);
                derivs.ReSet();
            }
            else
            {
                bool bAcrossU = m_eSurfParam == IwSrfParamType.UDirection;
                IwVector3d[,] aDerivatives = new IwVector3d[lNumDerivs + 1, lNumDerivs + 1];
                m_pSurface.Evaluate(crUV, bAcrossU ? lNumDerivs : 0, bAcrossU ? 0 : lNumDerivs, true, true, false, aDerivatives);
                point = aDerivatives[0, 0];
                double dSign = m_bFlipSurfaceTangentDirection ? -1.0 : 1.0;
                double dScale = 1.0;
                for (int i = 1; i <= lNumDerivs; i++)
                {
                    dScale *= m_dTangentScale;
                    derivs.Add((bAcrossU ? aDerivatives[i, 0] : aDerivatives[0, i]) * ((i % 2 == 1 ? dSign : 1.0) * dScale));
                }
            }
            while (derivs.Size < lNumDerivs)
                derivs.Add(new IwVector3d(0.0, 0.0, 0.0));
            rPoints.Add(point);
            rTangents.Add(derivs[0]);
            for (int i = 1; i < lNumDerivs; i++)
                rHigherDerivs.Add(derivs[i]);
        }

        /// <summary>
        /// Constraints for a cross curve lying in the plane with normal crPlaneNormal: appends the point at the
        /// fraction dT, the surface tangent in that plane (the normal section direction, on the side of the cross
        /// derivative and of its length) and the second cross derivative with its component along the plane
        /// normal removed. Without a surface the two derivatives are zero.
        /// </summary>
        public void ComputeSectionCrossConstraints(double dT, IwVector3d crPlaneNormal, IwTArray<IwVector3d> rPoints, IwTArray<IwVector3d> rTangents,
            IwTArray<IwVector3d> rSecondDerivs)
        {
            ComputeCrossDerivs(dT, out IwVector3d point, out IwVector3d cross, out IwVector3d along, out IwVector3d cross2);
            IwVector3d planeNormal = crPlaneNormal;
            planeNormal.Unitize();
            IwVector3d tangent = (along * cross) * planeNormal;
            if (tangent.Length() > 1e-12)
            {
                tangent.Unitize();
                if (tangent.Dot(cross) < 0.0)
                    tangent = -tangent;
                tangent = tangent * cross.Length();
            }
            rPoints.Add(point);
            rTangents.Add(tangent);
            rSecondDerivs.Add(cross2 - planeNormal * cross2.Dot(planeNormal));
        }

        /// <summary>
        /// Makes rSurface tangent to this section's surface along one boundary: the row of control points next
        /// to the boundary (across eSurfParam; the first rows when bTop, else the last) loses its offset along
        /// the section surface's normal at the point where the boundary control point drops onto the section.
        /// Nothing changes for a section without a surface.
        /// </summary>
        public void ForceTangency(IwBSplineSurface rSurface, IwSrfParamType eSurfParam, bool bTop)
        {
            if (m_pSurface == null || rSurface == null)
                return;
            bool bAcrossU = eSurfParam == IwSrfParamType.UDirection;
            int lNumAcross = rSurface.GetNumberControlPoints(eSurfParam);
            int lNumAlong = rSurface.GetNumberControlPoints(bAcrossU ? IwSrfParamType.VDirection : IwSrfParamType.UDirection);
            if (lNumAcross < 2)
                return;
            int lBoundary = bTop ? 0 : lNumAcross - 1;
            int lInner = bTop ? 1 : lNumAcross - 2;
            IwExtent1d interval = m_p3DCurve.NaturalInterval;
            for (int k = 0; k < lNumAlong; k++)
            {
                rSurface.GetControlPoint(IwControlPointFormType.EuclidianRational, bAcrossU ? lBoundary : k, bAcrossU ? k : lBoundary, out IwVector3d p0, out double w0);
                rSurface.GetControlPoint(IwControlPointFormType.EuclidianRational, bAcrossU ? lInner : k, bAcrossU ? k : lInner, out IwVector3d p1, out double w1);
                m_p3DCurve.DropPoint(p0, 1e-10, out bool bSuccess, out double dParam, out double dDistance);
                if (!bSuccess)
                    continue;
                interval.Inversion(dParam, out double dFraction);
                ComputeCrossDerivs(dFraction, out IwVector3d point, out IwVector3d cross, out IwVector3d along, out IwVector3d cross2);
                IwVector3d normal = along * cross;
                if (normal.Length() < 1e-12)
                    continue;
                normal.Unitize();
                p1 = p1 - normal * (p1 - p0).Dot(normal);
                rSurface.SetControlPoint(IwControlPointFormType.EuclidianRational, bAcrossU ? lInner : k, bAcrossU ? k : lInner, p1, w1);
            }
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
