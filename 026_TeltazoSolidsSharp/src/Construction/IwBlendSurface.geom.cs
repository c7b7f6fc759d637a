using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Construction
{
    public partial class IwBlendSurface
    {
        /// <summary>
        /// Sweeps a cross section along the two rails (m_pRail1, m_pRail2) between the sections m_pSection and m_pTopSection:
        /// the boundary curves of m_pSection and m_pTopSection are the first and last profiles, and the interior ones
        /// are found at m_lNumberRailSteps evenly spaced parameters of the rail m_pRail2 by
        /// FindProfileAtKnot with the spine type as cross-section type and the blend scale. The
        /// profiles are skinned at those rail parameters, guided by the rails when rail usage is
        /// on (CreateSurface). bAccountForUndefinedWhenSmall is not used.
        /// </summary>
        public void CreateRailSweepCornerBlend(bool bAccountForUndefinedWhenSmall, int lSpineType, double dBlendScale, out IwBSplineSurface rpBlendingSurface)
        {
            m_vProfileCurves.ReSet();
            m_vRailCurves.ReSet();
            m_vRailCurves.Add(new IwBSplineCurve(m_pRail2.Curve3D));
            m_vRailCurves.Add(new IwBSplineCurve(m_pRail1.Curve3D));

            IwBSplineCurve pFirstProfile;
            IwBSplineCurve pLastProfile;
            ApproximateBoundaryCurves(m_pSection, m_pTopSection, m_lNumberProfileSteps, out pFirstProfile, out pLastProfile);

            IwExtent1d railInterval = m_pRail2.Curve3D.NaturalInterval;
            int lSteps = m_lNumberRailSteps < 1 ? 1 : m_lNumberRailSteps;
            IwTArray<double> profileParameters = new IwTArray<double>();
            m_vProfileCurves.Add(pFirstProfile);
            profileParameters.Add(railInterval.Min);
            for (int i = 1; i < lSteps; i++)
            {
                double dKnot = railInterval.Evaluate((double)i / lSteps);
                FindProfileAtKnot(dKnot, lSpineType, dBlendScale, new IwVector3d(), new IwVector3d(), out IwCurve pProfile);
                if (pProfile == null)
                    continue;
                m_vProfileCurves.Add(pProfile as IwBSplineCurve ?? pProfile.GetNURBS(true));
                profileParameters.Add(dKnot);
            }
            m_vProfileCurves.Add(pLastProfile);
            profileParameters.Add(railInterval.Max);
            CreateSurface(profileParameters, out rpBlendingSurface);
        }

        /// <summary>
        /// Blends a three- or four-sided corner bounded by the curves (in loop order; an
        /// OppositeOrientation curve runs against the loop), each with its UV curve on its
        /// surface. Four sides give a Coons patch over the sections (Create4SidedCornerBlend), with
        /// the first curve along u at v = 0 and the second along v at u = 1. Three sides give the
        /// three-sided blend (Create3SidedCornerBlend, G1 cross sections) over the first curve, with
        /// the other two running from its ends to the far corner; it needs every UV curve, and
        /// dOptPercentOfBlendPortion sets the portion of those two that is blended. Other side
        /// counts give no surface. The patches are appended to rBlendSurfaces; rNewBoundaryCurves
        /// gains no curves. rlResult is 1 when a surface was made, else 0. The two flags are not
        /// used.
        /// </summary>
        public static void CreateCornerBlend(IwTArray<IwCurve> cr3DCurves, IwTArray<IwOrientationType> crCurveOrients, IwTArray<IwBSplineCurve> crUVCurves,
            IwTArray<IwSurface> crSurfaces, double dApproximationTol, double dTangencyTolRadians, bool bFirstOption, bool bSecondOption,
            double? dOptPercentOfBlendPortion, IwTArray<IwSurface> rBlendSurfaces, IwTArray<IwBSplineCurve> rNewBoundaryCurves, out int rlResult)
        {
            rlResult = 0;
            int lSides = cr3DCurves.Size;
            if (lSides < 3 || lSides > 4)
                return;
            // Sections in the Coons layout: m_pSection = side 0, m_pRail2 = side 1, then the remaining sides
            // reversed so that m_pTopSection runs from m_pRail1's end to m_pRail2's end and m_pRail1 from m_pSection's start.
            IwBlendSection[] aSections = new IwBlendSection[lSides];
            for (int i = 0; i < lSides; i++)
            {
                if (lSides == 3 && crUVCurves[i] == null)
                    return;
                bool bReverse = (crCurveOrients[i] == IwOrientationType.OppositeOrientation) != (i >= 2);
                IwBSplineCurve p3DCurve = cr3DCurves[i] as IwBSplineCurve;
                p3DCurve = p3DCurve != null ? new IwBSplineCurve(p3DCurve) : cr3DCurves[i].GetNURBS(true);
                IwBSplineCurve pUVCurve = crUVCurves[i] != null ? new IwBSplineCurve(crUVCurves[i]) : null;
                if (bReverse)
                {
                    p3DCurve.ReverseParameterization();
                    pUVCurve?.ReverseParameterization();
                }
                aSections[i] = new IwBlendSection(pUVCurve, crSurfaces[i], p3DCurve, IwSrfParamType.UDirection, IwCrossBoundaryType.GeometricContinuity1, true);
            }
            double dAngleTolDeg = IwMath.RadiansToDegrees(dTangencyTolRadians);
            int lBefore = rBlendSurfaces.Size;
            if (lSides == 4)
            {
                IwBlendSurface pBlend = new IwBlendSurface(aSections[3], aSections[1], aSections[0], aSections[2], dApproximationTol, dAngleTolDeg);
                pBlend.Create4SidedCornerBlend(dApproximationTol, rBlendSurfaces, rNewBoundaryCurves);
            }
            else
            {
                IwBlendSurface pBlend = new IwBlendSurface(aSections[2], aSections[1], aSections[0], null, dApproximationTol, dAngleTolDeg);
                pBlend.Create3SidedCornerBlend(dApproximationTol, dOptPercentOfBlendPortion, 3, false, rBlendSurfaces);
            }
            rlResult = rBlendSurfaces.Size > lBefore ? 1 : 0;
        }
    }
}
