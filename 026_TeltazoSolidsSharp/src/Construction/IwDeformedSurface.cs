using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Construction
{
    /// <summary>
    /// Samples a surface moved through space by a space deformer, for IwSurfaceSampleGrid: each
    /// sample is the deformer's image of the surface point, with derivatives and twist by central
    /// differences. The largest distance a point has been moved is kept for
    /// CheckDeformationMagnitude.
    /// </summary>
    public class IwDeformedSurface : IwSurfSampler
    {
        private IwSpaceDeformer m_pDeformer;
        private IwSurface m_pSurface;
        private bool m_bSampleUVDomainOfFace;
        private double m_dMaxDeformation;

        /// <param name="bSampleUVDomainOfFace">With true, the sampled domain is the UV domain of the
        /// face owning the surface instead of the surface's natural domain.</param>
        public IwDeformedSurface(IwSpaceDeformer pDeformer, IwSurface pSurface, bool bSampleUVDomainOfFace)
        {
            m_pDeformer = pDeformer;
            m_pSurface = pSurface;
            m_bSampleUVDomainOfFace = bSampleUVDomainOfFace;
        }

        /// <summary>True when some point sampled so far was moved farther than dLimit.</summary>
        public bool CheckDeformationMagnitude(double dLimit)
        {
            return m_dMaxDeformation > dLimit;
        }

        private IwVector3d DeformedPoint(IwVector2d sUV)
        {
            m_pSurface.EvaluatePoint(sUV, out IwVector3d sOriginal);
            IwVector3d sPoint = m_pDeformer.DeformPoint(sOriginal);
            double dMoved = sPoint.DistanceBetween(sOriginal);
            if (dMoved > m_dMaxDeformation)
                m_dMaxDeformation = dMoved;
            return sPoint;
        }

        public override void EvaluateSample(IwVector2d sNormUV, out IwSurfacePointData sPointData, IwSurfaceSampleGrid sGrid, int iUIndex, int iVIndex)
        {
            IwExtent2d sDomain = GetNaturalDomain();
            double hu = 1e-5 * sDomain.GetXInterval().Length, hv = 1e-5 * sDomain.GetYInterval().Length;
            IwVector2d sUV = sDomain.Evaluate(sNormUV.x, sNormUV.y);
            double u0 = Math.Max(sDomain.Min.x, sUV.x - hu), u1 = Math.Min(sDomain.Max.x, sUV.x + hu);
            double v0 = Math.Max(sDomain.Min.y, sUV.y - hv), v1 = Math.Min(sDomain.Max.y, sUV.y + hv);
            sPointData = new IwSurfacePointData();
            sPointData.m_vUV = sUV;
            sPointData.m_vP = DeformedPoint(sUV);
            sPointData.m_vDU = (1.0 / (u1 - u0)) * (DeformedPoint(new IwVector2d(u1, sUV.y)) - DeformedPoint(new IwVector2d(u0, sUV.y)));
            sPointData.m_vDV = (1.0 / (v1 - v0)) * (DeformedPoint(new IwVector2d(sUV.x, v1)) - DeformedPoint(new IwVector2d(sUV.x, v0)));
            sPointData.m_vDUV = (1.0 / ((u1 - u0) * (v1 - v0))) * (DeformedPoint(new IwVector2d(u1, v1)) - DeformedPoint(new IwVector2d(u1, v0))
                - DeformedPoint(new IwVector2d(u0, v1)) + DeformedPoint(new IwVector2d(u0, v0)));
            sPointData.m_twistComputed = true;
        }

        /// <summary>
        /// A segment passes when the Hermite segment between the samples stays within the grid's
        /// tolerance (or a thousandth of the chord when the grid has none) of the deformed surface.
        /// </summary>
        public override void TestSegment(IwSrfParamType eIsolineType, ref IwSurfacePointData sP1, ref IwSurfacePointData sP2, IwSurfaceSampleGrid sSampleGrid, int iP1UIndex, int iP1VIndex, IwTArray<double> aTestParams, out bool bPassSegment)
        {
            bPassSegment = true;
            IwVector2d vDiff = sP2.m_vUV - sP1.m_vUV;
            IwHermiteCurve hermCurve = CreateSegmentCurve(eIsolineType, sP1, sP2);
            double dTolerance = sSampleGrid != null && sSampleGrid.m_d3DTolerance > 0.0
                ? sSampleGrid.m_d3DTolerance : 1e-3 * sP1.m_vP.DistanceBetween(sP2.m_vP);
            IwExtent1d sInterval = hermCurve.NaturalInterval;
            for (int i = 0; i < aTestParams.Size; i++)
            {
                double f = aTestParams[i];
                hermCurve.EvaluatePoint(sInterval.Evaluate(f), out IwVector3d sCurvePoint);
                if (sCurvePoint.DistanceBetween(DeformedPoint(sP1.m_vUV + f * vDiff)) > dTolerance)
                {
                    bPassSegment = false;
                    return;
                }
            }
        }

        public override void ApproxUVSize(out IwVector2d sUVSize)
        {
            m_pSurface.ApproximateUVSize(out sUVSize);
        }

        public override IwExtent2d GetNaturalDomain()
        {
            if (m_bSampleUVDomainOfFace && m_pSurface.SurfaceOwner is Brep.IwFace pFace)
                return pFace.UVDomain;
            return m_pSurface.NaturalUVDomain;
        }

        public override void GetKnots(IwSrfParamType eDir, IwTArray<double> sKnots)
        {
            m_pSurface.GetKnots(eDir, sKnots);
        }

        public override void DrawSurf()
        {
            m_pSurface.DrawUV(7, 7);
        }
    }
}
