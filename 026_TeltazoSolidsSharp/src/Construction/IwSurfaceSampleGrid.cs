using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Construction
{
    /// <summary>
    /// A rectangular grid of Hermite samples (point, first derivatives and twist) of a surface
    /// given by an IwSurfSampler, over the normalized parameter square. The grid is refined where
    /// the sampler finds that a Hermite segment between neighbouring samples strays from the
    /// surface, and it is turned into a bicubic Hermite B-spline surface.
    /// </summary>
    public class IwSurfaceSampleGrid
    {
        /// <summary>Number of lines of constant v: the number of v parameters.</summary>
        public int m_iNumULines;
        /// <summary>Number of lines of constant u: the number of u parameters.</summary>
        public int m_iNumVLines;
        /// <summary>
        /// The 3D tolerance given to ApproximateWithPoints (0 when none was), for samplers that
        /// test segments against the grid's tolerance.
        /// </summary>
        public double m_d3DTolerance;

        private IwSurfSampler m_pSampler;
        // Normalized parameters, ascending from 0 to 1.
        private List<double> m_aU = new List<double> { 0.0, 1.0 };
        private List<double> m_aV = new List<double> { 0.0, 1.0 };
        private IwSurfacePointData[,] m_aSamples;
        private Dictionary<(double, double), IwSurfacePointData> m_mEvaluated = new Dictionary<(double, double), IwSurfacePointData>();

        // Fractions of a segment at which the sampler tests it.
        private static readonly double[] s_aTestFractions = { 0.25, 0.5, 0.75 };
        // Refinement stops when a direction would exceed this many parameters.
        private const int MaxLines = 257;

        public IwSurfaceSampleGrid(IwSurfSampler pSampler)
        {
            IwAssert.NotNull(pSampler);
            m_pSampler = pSampler;
            m_iNumVLines = m_aU.Count;
            m_iNumULines = m_aV.Count;
        }

        /// <summary>Starts the grid at the sampler's knots in both directions.</summary>
        public void OriginalKnotsSubdivide()
        {
            ManualSubdivide(null, null);
        }

        /// <summary>
        /// Starts the grid at the given parameters (in the sampler's natural domain) or, for a null
        /// array, at the sampler's knots in that direction. The domain ends are always included.
        /// </summary>
        public void ManualSubdivide(IwTArray<double> cpOptUParams, IwTArray<double> cpOptVParams)
        {
            IwExtent2d sDomain = m_pSampler.GetNaturalDomain();
            m_aU = NormalizedParameters(IwSrfParamType.UDirection, cpOptUParams, sDomain.GetXInterval());
            m_aV = NormalizedParameters(IwSrfParamType.VDirection, cpOptVParams, sDomain.GetYInterval());
            m_aSamples = null;
        }

        private List<double> NormalizedParameters(IwSrfParamType eDirection, IwTArray<double> cpOptParams, IwExtent1d sInterval)
        {
            IwTArray<double> aParams = cpOptParams;
            if (aParams == null)
            {
                aParams = new IwTArray<double>();
                m_pSampler.GetKnots(eDirection, aParams);
            }
            SortedSet<double> sorted = new SortedSet<double> { 0.0, 1.0 };
            double dLength = sInterval.Length;
            for (int i = 0; i < aParams.Size && dLength > 0.0; i++)
            {
                double t = (aParams[i] - sInterval.Min) / dLength;
                if (t > 1e-9 && t < 1.0 - 1e-9)
                    sorted.Add(t);
            }
            List<double> result = new List<double>();
            foreach (double t in sorted)
                if (result.Count == 0 || t - result[result.Count - 1] > 1e-9)
                    result.Add(t);
            return result;
        }

        /// <summary>Samples the grid and refines it until the sampler accepts every segment.</summary>
        public void ApproximateWithPoints()
        {
            ApproximateWithPoints(0.0);
        }

        /// <summary>
        /// Samples the grid and halves each span whose segment the sampler rejects, along either
        /// parameter, until every segment passes (or a direction reaches its line limit).
        /// d3DTolerance is kept in m_d3DTolerance for the sampler's tests.
        /// </summary>
        public void ApproximateWithPoints(double d3DTolerance)
        {
            m_d3DTolerance = d3DTolerance;
            IwTArray<double> aTestParams = new IwTArray<double>();
            foreach (double t in s_aTestFractions)
                aTestParams.Add(t);
            while (true)
            {
                EvaluateGrid();
                bool[] aSplitU = new bool[m_aU.Count - 1];
                bool[] aSplitV = new bool[m_aV.Count - 1];
                bool bSplit = false;
                for (int iu = 0; iu < m_aU.Count; iu++)
                {
                    for (int iv = 0; iv < m_aV.Count; iv++)
                    {
                        if (iu + 1 < m_aU.Count && !aSplitU[iu] && m_aU.Count < MaxLines)
                            bSplit |= aSplitU[iu] = FailsTest(IwSrfParamType.UDirection, iu, iv, iu + 1, iv, aTestParams);
                        if (iv + 1 < m_aV.Count && !aSplitV[iv] && m_aV.Count < MaxLines)
                            bSplit |= aSplitV[iv] = FailsTest(IwSrfParamType.VDirection, iu, iv, iu, iv + 1, aTestParams);
                    }
                }
                if (!bSplit)
                    return;
                m_aU = Split(m_aU, aSplitU);
                m_aV = Split(m_aV, aSplitV);
            }
        }

        private bool FailsTest(IwSrfParamType eIsoline, int iu1, int iv1, int iu2, int iv2, IwTArray<double> aTestParams)
        {
            IwSurfacePointData sP1 = m_aSamples[iu1, iv1];
            IwSurfacePointData sP2 = m_aSamples[iu2, iv2];
            m_pSampler.TestSegment(eIsoline, ref sP1, ref sP2, this, iu1, iv1, aTestParams, out bool bPass);
            return !bPass;
        }

        private static List<double> Split(List<double> aParams, bool[] aSplit)
        {
            List<double> result = new List<double>(aParams.Count * 2);
            for (int i = 0; i < aParams.Count; i++)
            {
                result.Add(aParams[i]);
                if (i < aSplit.Length && aSplit[i])
                    result.Add(0.5 * (aParams[i] + aParams[i + 1]));
            }
            return result;
        }

        // Samples every grid point; points sampled before are reused.
        private void EvaluateGrid()
        {
            m_iNumVLines = m_aU.Count;
            m_iNumULines = m_aV.Count;
            m_aSamples = new IwSurfacePointData[m_aU.Count, m_aV.Count];
            for (int iu = 0; iu < m_aU.Count; iu++)
            {
                for (int iv = 0; iv < m_aV.Count; iv++)
                {
                    if (!m_mEvaluated.TryGetValue((m_aU[iu], m_aV[iv]), out IwSurfacePointData sData))
                    {
                        m_pSampler.EvaluateSample(new IwVector2d(m_aU[iu], m_aV[iv]), out sData, this, iu, iv);
                        m_mEvaluated[(m_aU[iu], m_aV[iv])] = sData;
                    }
                    m_aSamples[iu, iv] = sData;
                }
            }
        }

        /// <summary>The sample at the iUIndex-th u parameter and the iVIndex-th v parameter.</summary>
        public IwSurfacePointData GetPointSample(int iUIndex, int iVIndex)
        {
            if (m_aSamples == null)
                EvaluateGrid();
            return m_aSamples[iUIndex, iVIndex];
        }

        /// <summary>The bicubic Hermite surface through the grid samples (sampled first if needed).</summary>
        public void GetBezierSurface(out IwBSplineSurface rpSurface)
        {
            if (m_aSamples == null)
                EvaluateGrid();
            IwTArray<IwTArray<IwSurfacePointData>> rows = new IwTArray<IwTArray<IwSurfacePointData>>();
            for (int iu = 0; iu < m_aU.Count; iu++)
            {
                IwTArray<IwSurfacePointData> row = new IwTArray<IwSurfacePointData>();
                for (int iv = 0; iv < m_aV.Count; iv++)
                    row.Add(m_aSamples[iu, iv]);
                rows.Add(row);
            }
            IwSurfaceReconstructor.CreateSurfaceUsingHermite(rows, true, out rpSurface);
        }
    }
}
