/*
 * Samples a surface onto a grid and checks how well cubic Hermite pieces built from those samples
 * follow the surface. Subclasses supply sample evaluation, the segment test, the domain, the UV
 * size and the knots. IwDefSurfSampler does this for an existing surface. EvaluateSample maps
 * normalized UV into the surface's natural domain and stores the position, both first derivatives
 * and the twist. TestSegment builds a curve with CreateSegmentCurve and compares it with the
 * surface at the requested fractions. GetHermitePatch turns the four samples at a grid cell's
 * corners into a B-spline patch.
 */
using Teltazo.SolidsSharp.Core;
using System;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Construction
{
    public abstract class IwSurfSampler
    {
        public abstract void EvaluateSample(
            IwVector2d sNormUV,
            out IwSurfacePointData sPointData,
            IwSurfaceSampleGrid sGrid,
            int iUIndex,
            int iVIndex);

        public static IwSurface GetHermitePatch(int iUFirstIndex, int iVFirstIndex, IwSurfaceSampleGrid sGrid)
        {
            // Negative start indices have no patch, so the caller gets null instead of an
            // exception.
            if (iUFirstIndex < 0 || iVFirstIndex < 0)
            {
                return null;
            }

            // The u index is bounded by the V line count and the v index by the U line count, each
            // minus 2, so that index+1 still exists. For example, with 5 V lines the largest u
            // start is 3.
            if (iUFirstIndex > sGrid.m_iNumVLines - 2 || iVFirstIndex > sGrid.m_iNumULines - 2)
            {
                return null;
            }

            IwSurfacePointData pointA, pointB, pointC, pointD;
            pointA = sGrid.GetPointSample(iUFirstIndex, iVFirstIndex);
            pointB = sGrid.GetPointSample(iUFirstIndex + 1, iVFirstIndex);
            pointC = sGrid.GetPointSample(iUFirstIndex, iVFirstIndex + 1);
            pointD = sGrid.GetPointSample(iUFirstIndex + 1, iVFirstIndex + 1);

            // Each row holds one u index at increasing v: row 0 is A then C (u), row 1 is B then D
            // (u+1).
            IwTArray<IwTArray<IwSurfacePointData>> rows = new IwTArray<IwTArray<IwSurfacePointData>>
            {
                new IwTArray<IwSurfacePointData>()
            };
            rows[0].Add(pointA);
            rows[0].Add(pointC);

            rows.Add(new IwTArray<IwSurfacePointData>());
            rows[1].Add(pointB);
            rows[1].Add(pointD);

            IwBSplineSurface gotSurf;
            // The result is whatever the reconstructor writes to its out argument.
            IwSurfaceReconstructor.CreateSurfaceUsingHermite(rows, true, out gotSurf);
            return gotSurf;
        }

        public abstract void TestSegment(
            IwSrfParamType eIsolineType,
            ref IwSurfacePointData sP1,
            ref IwSurfacePointData sP2,
            IwSurfaceSampleGrid sSampleGrid,
            int iP1UIndex,
            int iP1VIndex,
            IwTArray<Double> aTestParams,
            out bool bPassSegment);

        public abstract void ApproxUVSize(out IwVector2d sUVSize);

        public abstract IwExtent2d GetNaturalDomain();

        public abstract void GetKnots(IwSrfParamType eDir, IwTArray<Double> sKnots);

        public abstract void DrawSurf();

        /// <summary>
        /// The cubic Hermite segment between two samples along an isoline. Tangents are scaled by
        /// the UV step so that the curve's tangents match the surface's tangents over the segment;
        /// for a U isoline only the u step matters.
        /// </summary>
        protected static IwHermiteCurve CreateSegmentCurve(IwSrfParamType eIsolineType, IwSurfacePointData sP1, IwSurfacePointData sP2)
        {
            // Only one component of this UV step is used, depending on the isoline direction.
            IwVector2d vDiff = sP2.m_vUV - sP1.m_vUV;
            if (eIsolineType == IwSrfParamType.VDirection)
            {
                // For a V isoline from v=0.2 to v=0.5, each DV is scaled by 0.3.
                return new IwHermiteCurve(sP1.m_vP, sP1.m_vDV * vDiff.y, sP2.m_vP, sP2.m_vDV * vDiff.y, 3);
            }
            return new IwHermiteCurve(sP1.m_vP, sP1.m_vDU * vDiff.x, sP2.m_vP, sP2.m_vDU * vDiff.x, 3);
        }
    }

    public class IwDefSurfSampler : IwSurfSampler
    {
        /// <summary>
        /// The surface that is both sampled and used as the reference in TestSegment.
        /// </summary>
        public IwSurface m_rOrigSurface;
        /// <summary>
        /// The largest 3D distance between segment curve and surface that TestSegment still
        /// accepts.
        /// </summary>
        public double m_d3DTolerance;

        public IwDefSurfSampler(IwSurface rSurface, double d3DTolerance)
        {
            m_rOrigSurface = rSurface;
            m_d3DTolerance = d3DTolerance;
        }

        public override void EvaluateSample(
            IwVector2d sNormUV,
            out IwSurfacePointData sPointData,
            IwSurfaceSampleGrid sGrid,
            int iUIndex,
            int iVIndex)
        {
            IwExtent2d sSurfUVDom = m_rOrigSurface.NaturalUVDomain;
            // Normalized grid coordinates become real surface parameters here; the stored m_vUV is
            // in surface parameters, not normalized.
            IwVector2d sUV = sSurfUVDom.Evaluate(sNormUV.x, sNormUV.y);
            sPointData.m_vUV = sUV;

            // Indexed [u derivative order, v derivative order], filled up to order 1 in each, so
            // [1,1] is the mixed (twist) derivative.
            IwVector3d[,] aaEval = new IwVector3d[2, 2];

            // We use a major algorithmic shortcut: We happily evaluate the
            // surface at line parameters that are outside the valid interval.
            // For e.g. iris profile sections the end can be ouside the valid
            // interval. The algorithm will calculate all points properly.
            // If we use no strict parameter checking, we will be able to
            // do this. Bug #259.
            m_rOrigSurface.Evaluate(
                sUV, 1, 1, true, true, false, aaEval);

            sPointData.m_vP = aaEval[0, 0];
            sPointData.m_vDU = aaEval[1, 0];
            sPointData.m_vDV = aaEval[0, 1];
            sPointData.m_vDUV = aaEval[1, 1];

            // Marks m_vDUV as valid for later users of this sample.
            sPointData.m_twistComputed = true;

        }

        public override void TestSegment(IwSrfParamType eIsolineType, ref IwSurfacePointData sP1, ref IwSurfacePointData sP2, IwSurfaceSampleGrid sSampleGrid, int iP1UIndex, int iP1VIndex, IwTArray<Double> aTestParams, out bool bPassSegment)
        {
            // Starts as passing, so an empty aTestParams list always passes.
            bPassSegment = true;

            IwHermiteCurve hermCurve = CreateSegmentCurve(eIsolineType, sP1, sP2);

            Double dEvalPar;
            Double dLocalPar;

            for (int iTestIter = 0; iTestIter < aTestParams.Size; iTestIter++)
            {
                dEvalPar = aTestParams[iTestIter];

                IwExtent1d sCurve1DInterval = hermCurve.NaturalInterval;
                // The test parameter is a fraction of the segment mapped into the curve's own
                // interval.
                dLocalPar = sCurve1DInterval.Evaluate(dEvalPar);


                IwVector3d vCurvePt;
                hermCurve.EvaluatePoint(dLocalPar, out vCurvePt);


                IwVector3d vSurfPt;
                // The same fraction is applied linearly in UV, e.g. 0.25 between (0,0) and (0.4,0)
                // gives (0.1,0).
                IwVector2d sConvertedUV = sP1.m_vUV + dEvalPar * (sP2.m_vUV - sP1.m_vUV);
                m_rOrigSurface.EvaluatePoint(sConvertedUV, out vSurfPt);

                double d;
                d = vCurvePt.DistanceBetween(vSurfPt);
                // The first point beyond tolerance fails the segment and ends the loop; remaining
                // parameters are not checked.
                if (d > m_d3DTolerance)
                {
                    bPassSegment = false;
                    return;
                }

            }//for
        }

        public override void ApproxUVSize(out IwVector2d sUVSize)
        {
            m_rOrigSurface.ApproximateUVSize(out sUVSize);
        }

        public override IwExtent2d GetNaturalDomain()
        {
            return m_rOrigSurface.NaturalUVDomain;
        }

        public override void GetKnots(IwSrfParamType eSurfParam, IwTArray<double> sKnots)
        {
            if (m_rOrigSurface is IwBSplineSurface)
            {
                m_rOrigSurface.GetKnots(eSurfParam, sKnots);
            }
            else
            {
                m_rOrigSurface.GetKnots(eSurfParam, sKnots);
            }
        }

        public override void DrawSurf()
        {
            m_rOrigSurface.DrawUV(7, 7);
        }
    }
}
