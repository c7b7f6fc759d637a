using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Construction;

namespace Teltazo.SolidsSharp.Surface
{
    /// <summary>
    /// A curve given as a UV curve on a base surface together with the cross tangents along it,
    /// which run from a start vector to an end vector. Built from a UV curve on an existing
    /// surface, or from a 3D curve alone (CreateFromVectors), whose base surface is then the ruled
    /// surface C(u) + v * T(u) of the curve and the linearly interpolated vectors T, with the
    /// curve as its v = 0 line.
    /// </summary>
    public class IwTangentField
    {
        private IwCurve m_pUVCurve;
        private IwSurface m_pBaseSurface;
        private IwTangentDirType m_eTangentDirType;
        private IwVector3d m_vStartVector;
        private IwVector3d m_vEndVector;

        /// <summary>
        /// pOptLaw (a law for the tangent size along the curve) is not used.
        /// </summary>
        public IwTangentField(IwCurve pUVCurve, IwSurface pBaseSurface, IwTangentDirType eTangentDirType, IwVector3d crStartVector, IwVector3d crEndVector, IwLawCurve pOptLaw)
        {
            m_pUVCurve = pUVCurve;
            m_pBaseSurface = pBaseSurface;
            m_eTangentDirType = eTangentDirType;
            m_vStartVector = crStartVector;
            m_vEndVector = crEndVector;
        }

        public IwCurve UVCurve => m_pUVCurve;

        public IwSurface BaseSurface => m_pBaseSurface;

        public IwTangentDirType TangentDirType => m_eTangentDirType;

        public IwExtent1d NaturalInterval => m_pUVCurve.NaturalInterval;

        /// <summary>
        /// The point of the base surface at the UV curve's point.
        /// </summary>
        public void EvaluatePoint(double dParameter, out IwVector3d rPoint)
        {
            m_pUVCurve.EvaluatePoint(dParameter, out IwVector3d vUV);
            m_pBaseSurface.EvaluatePoint(new IwVector2d(vUV.x, vUV.y), out rPoint);
        }

        /// <summary>
        /// The tangent field of a 3D curve with cross tangents running linearly in its parameter
        /// from crStartVector to crEndVector. The ruled base surface is exact for a non-rational
        /// curve: the moved control points sit at the curve's Greville abscissae.
        /// </summary>
        public static void CreateFromVectors(IwBSplineCurve pCurve, IwVector3d crStartVector, IwVector3d crEndVector, out IwTangentField rpNewField)
        {
            IwExtent1d interval = pCurve.NaturalInterval;
            IwNurbsCurve pNurbs = new IwNurbsCurve(pCurve.NurbsCurve);
            double[] aKnots = pNurbs.KnotVector;
            int lDegree = pNurbs.Degree;
            double[] aWeights = pNurbs.Weights;
            for (int i = 0; i < pNurbs.NumberControlPoints; i++)
            {
                double dGreville = 0.0;
                for (int k = 1; k <= lDegree; k++)
                    dGreville += aKnots[i + k];
                dGreville /= Math.Max(lDegree, 1);
                double dRatio = interval.Length > 0.0 ? (dGreville - interval.Min) / interval.Length : 0.0;
                IwVector3d vOffset = (1.0 - dRatio) * crStartVector + dRatio * crEndVector;
                double dWeight = aWeights != null ? aWeights[i] : 1.0;
                pNurbs.ControlPoints[i] = pNurbs.ControlPoints[i] + dWeight * vOffset;
            }
            IwBSplineCurve pOffsetCurve = new IwBSplineCurve(pCurve.Dimension, pNurbs);
            IwBSplineSurface pRuled;
            IwBSplineSurface.CreateRuledSurfaceFromSynchCurves(new IwBSplineCurve(pCurve), pOffsetCurve, IwSrfParamType.VDirection, out pRuled);
            IwCurve pLine;
            IwCurve.CreateLineSegment(2, false, new IwVector3d(interval.Min, 0.0, 0.0), new IwVector3d(interval.Max, 0.0, 0.0), out pLine);
            pLine.EditParameterization(interval);
            rpNewField = new IwTangentField(pLine, pRuled, IwTangentDirType.IW_INTERPOLATE_DIR, crStartVector, crEndVector, null);
        }
    }
}
