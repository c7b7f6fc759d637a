using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Fillet
{
    /// <summary>
    /// Self-intersection handling by blending (IwSeltIntersectionHandlingType.Blending), the
    /// counterpart of the smoothing IwMakeCurveBlendSIH. The fillet code smooths curves only for
    /// Smoothing handlers, so this handler leaves the fillet curves as they are; like the curve
    /// handler, it builds no blends of its own in CreateBlends.
    /// </summary>
    public class IwMakeSurfaceBlendSIH : IwSelfIntersectionHandler
    {
        /// <summary>
        /// Factor applied to the fillet radius to get the step-back distance.
        /// </summary>
        private double m_dStepBackDistFactor;

        public IwMakeSurfaceBlendSIH(double dStepBackDistFactor)
        {
            m_dStepBackDistFactor = dStepBackDistFactor;
        }

        public double StepBackDistFactor => m_dStepBackDistFactor;

        public override void CreateBlends(IwFilletGeom pOrigFilletGeom, IwFilletGeom pBlendFilletGeom, IwFilletGeom pNewFilletGeom, IwBSplineSurface pNewFilletSurface,
            IwCurve pCenterLine, IwCurve pRailCurve1, IwCurve pRailCurve2, IwCurve pUVCurve1, IwCurve pUVCurve2)
        {
        }

        public override void SmoothOutIntersection(IwFilletGeom pFilletGeom, IwTArray<IwBSplineCurve> r3DCurves, IwTArray<IwBSplineCurve> rUVCurves1, IwTArray<IwBSplineCurve> rUVCurves2)
        {
        }

        public override IwSeltIntersectionHandlingType AlgorithmType
        {
            get { return IwSeltIntersectionHandlingType.Blending; }
        }
    }
}
