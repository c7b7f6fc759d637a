using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Construction
{
    /// <summary>
    /// Samples the surface through a network of curves: the U-direction curves run along u and
    /// follow each other across v, the V-direction curves run along v and follow each other across
    /// u. The surface is the Gordon surface of the network, each family interpolated by cubic
    /// (Catmull-Rom) Hermite blending over the curve nodes, on the unit parameter square. A node is
    /// where a curve crosses the first curve of the other family. An optional offset curve beside a
    /// border curve acts as a node one spacing outside the border, so the surface leaves that
    /// border in line with the neighbouring surface the offset curve lies on.
    /// </summary>
    public class IwBorderAlignSurfSampler : IwSurfSampler
    {
        private double m_dAngleToleranceDeg;
        private IwTArray<IwBSplineCurve> m_aUCurves;
        private IwTArray<IwBSplineCurve> m_aVCurves;
        private IwBSplineCurve m_pMinUOffset, m_pMaxUOffset, m_pMinVOffset, m_pMaxVOffset;
        // Nodes of the U-direction curves across v, and of the V-direction curves across u.
        private double[] m_aVNodes;
        private double[] m_aUNodes;

        public IwBorderAlignSurfSampler(double dBoundaryAngleToleranceDeg, IwTArray<IwBSplineCurve> crUCurves,
            IwTArray<IwBSplineCurve> crVCurves, IwBSplineCurve pMinUCurveOffset, IwBSplineCurve pMaxUCurveOffset,
            IwBSplineCurve pMinVCurveOffset, IwBSplineCurve pMaxVCurveOffset)
        {
            IwAssert.IsTrue(crUCurves.Size > 1 && crVCurves.Size > 1);
            m_dAngleToleranceDeg = dBoundaryAngleToleranceDeg;
            m_aUCurves = crUCurves;
            m_aVCurves = crVCurves;
            m_pMinUOffset = pMinUCurveOffset;
            m_pMaxUOffset = pMaxUCurveOffset;
            m_pMinVOffset = pMinVCurveOffset;
            m_pMaxVOffset = pMaxVCurveOffset;
            m_aUNodes = Nodes(crUCurves[0], crVCurves);
            m_aVNodes = Nodes(crVCurves[0], crUCurves);
        }

        // Normalized parameters on pFirst closest to the start points of the curves, or even
        // spacing when those are not strictly increasing.
        private static double[] Nodes(IwBSplineCurve pFirst, IwTArray<IwBSplineCurve> crCurves)
        {
            int n = crCurves.Size;
            double[] aNodes = new double[n];
            IwExtent1d sInterval = pFirst.NaturalInterval;
            bool bIncreasing = true;
            for (int i = 0; i < n; i++)
            {
                IwVector3d sStart;
                crCurves[i].EvaluatePoint(crCurves[i].NaturalInterval.Min, out sStart);
                aNodes[i] = (pFirst.ClosestPoint(sStart) - sInterval.Min) / sInterval.Length;
                if (i > 0 && aNodes[i] <= aNodes[i - 1] + 1e-9)
                    bIncreasing = false;
            }
            if (!bIncreasing || aNodes[0] > 1e-6 || aNodes[n - 1] < 1.0 - 1e-6)
            {
                for (int i = 0; i < n; i++)
                    aNodes[i] = i / (double)(n - 1);
            }
            aNodes[0] = 0.0;
            aNodes[n - 1] = 1.0;
            return aNodes;
        }

        private static IwVector3d Point(IwCurve pCurve, double dNormalized)
        {
            IwVector3d sPoint;
            pCurve.EvaluatePoint(pCurve.NaturalInterval.Evaluate(dNormalized), out sPoint);
            return sPoint;
        }

        // Catmull-Rom interpolation at t of the values at the nodes; a phantom value, when given,
        // is taken one spacing outside the first (last) node.
        private static IwVector3d Blend(double[] aNodes, IwVector3d[] aValues, IwVector3d? pOptBefore, IwVector3d? pOptAfter, double t)
        {
            int n = aNodes.Length;
            int k = 0;
            while (k < n - 2 && t > aNodes[k + 1])
                k++;
            double t0 = aNodes[k], t1 = aNodes[k + 1], h = t1 - t0;
            IwVector3d m0 = Tangent(aNodes, aValues, pOptBefore, pOptAfter, k);
            IwVector3d m1 = Tangent(aNodes, aValues, pOptBefore, pOptAfter, k + 1);
            double s = (t - t0) / h, s2 = s * s, s3 = s2 * s;
            return (2 * s3 - 3 * s2 + 1) * aValues[k] + ((s3 - 2 * s2 + s) * h) * m0
                + (-2 * s3 + 3 * s2) * aValues[k + 1] + ((s3 - s2) * h) * m1;
        }

        private static IwVector3d Tangent(double[] aNodes, IwVector3d[] aValues, IwVector3d? pOptBefore, IwVector3d? pOptAfter, int k)
        {
            int n = aNodes.Length;
            if (k == 0)
                return pOptBefore.HasValue ? (1.0 / (2.0 * (aNodes[1] - aNodes[0]))) * (aValues[1] - pOptBefore.Value)
                    : (1.0 / (aNodes[1] - aNodes[0])) * (aValues[1] - aValues[0]);
            if (k == n - 1)
                return pOptAfter.HasValue ? (1.0 / (2.0 * (aNodes[n - 1] - aNodes[n - 2]))) * (pOptAfter.Value - aValues[n - 2])
                    : (1.0 / (aNodes[n - 1] - aNodes[n - 2])) * (aValues[n - 1] - aValues[n - 2]);
            return (1.0 / (aNodes[k + 1] - aNodes[k - 1])) * (aValues[k + 1] - aValues[k - 1]);
        }

        // The U-direction family at u, interpolated across v.
        private IwVector3d AcrossV(double u, double v)
        {
            IwVector3d[] aValues = new IwVector3d[m_aUCurves.Size];
            for (int k = 0; k < aValues.Length; k++)
                aValues[k] = Point(m_aUCurves[k], u);
            return Blend(m_aVNodes, aValues, m_pMinUOffset != null ? Point(m_pMinUOffset, u) : null,
                m_pMaxUOffset != null ? Point(m_pMaxUOffset, u) : null, v);
        }

        /// <summary>The Gordon surface point at the normalized parameters.</summary>
        public IwVector3d SurfacePoint(double u, double v)
        {
            IwVector3d? pBefore = m_pMinVOffset != null ? Point(m_pMinVOffset, v) : null;
            IwVector3d? pAfter = m_pMaxVOffset != null ? Point(m_pMaxVOffset, v) : null;
            IwVector3d[] aVValues = new IwVector3d[m_aVCurves.Size];
            IwVector3d[] aTensorValues = new IwVector3d[m_aVCurves.Size];
            for (int l = 0; l < aVValues.Length; l++)
            {
                aVValues[l] = Point(m_aVCurves[l], v);
                aTensorValues[l] = AcrossV(m_aUNodes[l], v);
            }
            IwVector3d sAcrossU = Blend(m_aUNodes, aVValues, pBefore, pAfter, u);
            IwVector3d sTensor = Blend(m_aUNodes, aTensorValues, pBefore, pAfter, u);
            return AcrossV(u, v) + sAcrossU - sTensor;
        }

        public override void EvaluateSample(IwVector2d sNormUV, out IwSurfacePointData sPointData, IwSurfaceSampleGrid sGrid, int iUIndex, int iVIndex)
        {
            // Derivatives by central differences, one-sided at the borders of the unit square.
            const double h = 1e-5;
            double u = sNormUV.x, v = sNormUV.y;
            double u0 = Math.Max(0.0, u - h), u1 = Math.Min(1.0, u + h);
            double v0 = Math.Max(0.0, v - h), v1 = Math.Min(1.0, v + h);
            sPointData = new IwSurfacePointData();
            sPointData.m_vUV = sNormUV;
            sPointData.m_vP = SurfacePoint(u, v);
            sPointData.m_vDU = (1.0 / (u1 - u0)) * (SurfacePoint(u1, v) - SurfacePoint(u0, v));
            sPointData.m_vDV = (1.0 / (v1 - v0)) * (SurfacePoint(u, v1) - SurfacePoint(u, v0));
            sPointData.m_vDUV = (1.0 / ((u1 - u0) * (v1 - v0))) * (SurfacePoint(u1, v1) - SurfacePoint(u1, v0) - SurfacePoint(u0, v1) + SurfacePoint(u0, v0));
            sPointData.m_twistComputed = true;
        }

        /// <summary>
        /// A segment passes when, at every test fraction, the Hermite segment's point lies within
        /// chord × sin(angle tolerance) of the surface and its tangent within the angle tolerance of
        /// the surface's derivative along the isoline.
        /// </summary>
        public override void TestSegment(IwSrfParamType eIsolineType, ref IwSurfacePointData sP1, ref IwSurfacePointData sP2, IwSurfaceSampleGrid sSampleGrid, int iP1UIndex, int iP1VIndex, IwTArray<double> aTestParams, out bool bPassSegment)
        {
            bPassSegment = true;
            bool bU = eIsolineType == IwSrfParamType.UDirection;
            IwVector2d vDiff = sP2.m_vUV - sP1.m_vUV;
            IwHermiteCurve hermCurve = CreateSegmentCurve(eIsolineType, sP1, sP2);
            double dAngle = IwMath.DegreesToRadians(m_dAngleToleranceDeg);
            double dMaxDistance = sP1.m_vP.DistanceBetween(sP2.m_vP) * Math.Sin(dAngle);
            IwExtent1d sInterval = hermCurve.NaturalInterval;
            for (int i = 0; i < aTestParams.Size; i++)
            {
                double f = aTestParams[i];
                hermCurve.Evaluate1st(sInterval.Evaluate(f), true, out IwVector3d sCurvePoint, out IwVector3d sCurveTangent);
                IwVector2d sUV = sP1.m_vUV + f * vDiff;
                EvaluateSample(sUV, out IwSurfacePointData sSurface, sSampleGrid, iP1UIndex, iP1VIndex);
                IwVector3d sSurfaceTangent = bU ? sSurface.m_vDU : sSurface.m_vDV;
                if (sCurvePoint.DistanceBetween(sSurface.m_vP) > dMaxDistance)
                {
                    bPassSegment = false;
                    return;
                }
                double dLengths = sCurveTangent.Length() * sSurfaceTangent.Length();
                if (dLengths > 1e-24 && sCurveTangent.Dot(sSurfaceTangent) < dLengths * Math.Cos(dAngle))
                {
                    bPassSegment = false;
                    return;
                }
            }
        }

        /// <summary>The mean lengths of the U-direction and of the V-direction curves.</summary>
        public override void ApproxUVSize(out IwVector2d sUVSize)
        {
            double dU = 0.0, dV = 0.0;
            for (int i = 0; i < m_aUCurves.Size; i++)
                dU += m_aUCurves[i].ApproximateLength(10);
            for (int i = 0; i < m_aVCurves.Size; i++)
                dV += m_aVCurves[i].ApproximateLength(10);
            sUVSize = new IwVector2d(dU / m_aUCurves.Size, dV / m_aVCurves.Size);
        }

        public override IwExtent2d GetNaturalDomain()
        {
            return new IwExtent2d(new IwVector2d(0.0, 0.0), new IwVector2d(1.0, 1.0));
        }

        /// <summary>The curve nodes: where the V-direction curves sit in u, or the U-direction curves in v.</summary>
        public override void GetKnots(IwSrfParamType eDir, IwTArray<double> sKnots)
        {
            sKnots.ReSet();
            foreach (double t in eDir == IwSrfParamType.UDirection ? m_aUNodes : m_aVNodes)
                sKnots.Add(t);
        }

        public override void DrawSurf()
        {
            for (int i = 0; i < m_aUCurves.Size; i++)
                m_aUCurves[i].Draw();
            for (int i = 0; i < m_aVCurves.Size; i++)
                m_aVCurves[i].Draw();
        }
    }
}
