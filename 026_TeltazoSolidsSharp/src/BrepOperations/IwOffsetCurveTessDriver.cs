using System;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.BrepOperations
{
	public class IwOffsetCurveTessDriver : IwCurveTessDriver
	{
		public IwOffsetCurveTessDriver(int lMinimumNumberOfSegments, double dChordHeight, double dAngleToleranceDegrees, double dMaximum3DDistanceBetweenPoints, double dMinimumParametricRatio, bool bEvaluatorBasedTessellation) : 
			base(lMinimumNumberOfSegments, dChordHeight, dAngleToleranceDegrees, dMaximum3DDistanceBetweenPoints, dMinimumParametricRatio, bEvaluatorBasedTessellation) { }

		private IwOffsetTess m_OffsetTess;

		public IwOffsetTess OffsetTess 
		{
			get { return m_OffsetTess;  }
			set { m_OffsetTess = value; } 
		}

		public override void TessellateCurve(IwEdge edge, IwCurve crCurve, IwExtent1d crInterval, IwTArray<double> pParameters, IwTArray<IwVector3d> pPoints)
		{
			// Both outputs null gives nothing to fill, so this asserts.
			if (pParameters == null && pPoints == null) {
				IwAssert.Fails();
			}
			// Clean out the output arrays incase there is something in them
			if (pParameters != null)
				pParameters.ReSet();
			if (pPoints != null)
				pPoints.ReSet();

			double derivMin, Mid, derivMax;
			IwVector3d[] p3dSecondDerivs = new IwVector3d[3];

			if (!m_bEvaluatorBasedTessellation) {
				try {
					// The result code is ignored; only an exception falls through to the evaluator
					// paths below.
					int lSuccess = crCurve.TessellateByBisection(crInterval, null, IwSrfParamType.UDirection,
					0.0, m_dChordHeight, m_dAngleToleranceDegrees, m_dMaximum3DDistanceBetweenPoints, true, pParameters, pPoints);
					return;
				}
				catch { }
			}

			// First, we will make a call to get the 2nd deriv info about the Curve
			crCurve.Evaluate(crInterval.Min, 2, true, p3dSecondDerivs);

			// If the plain bisection failed, fall back to the curve cache tessellation
			if (!m_bEvaluatorBasedTessellation && crCurve != null) {
				Initialize(crCurve, crInterval, p3dSecondDerivs, out derivMin, out Mid, out derivMax);

				// Now that we have valid min/mid/max derivatives
				// Go and call the new "EvalutorBased" technique to tessellate this Curve
				IwCurveCacheRef crvCache = new IwCurveCacheRef(crCurve, crInterval,
						false, m_dChordHeight, m_dAngleToleranceDegrees, 0.0,
						m_lMinimumNumberOfSegments, true, m_dMaximum3DDistanceBetweenPoints,
						m_dMinimumParametricRatio);

				crvCache.Tessellate();

				crvCache.GetTessellation(pParameters, pPoints);
				return;
			}

			if (crCurve.IsDegenerate()) {
				if (pParameters != null)
					pParameters.Add(crInterval.Min);
				if (pPoints != null)
					pPoints.Add(p3dSecondDerivs[0]);
				return;
			}
			
			// we need to populate the parameter values on the edge
			// Check if we have a NURBS curve - because we can sample it a little more intelligently
			IwBSplineCurve nurbsCurve = crCurve.GetNURBS(true);
			if (nurbsCurve != null && m_dMaximum3DDistanceBetweenPoints > 0) {
				// NOTE: We may not have used centripetal end segments so we
				// need to look at how much longer the parameter distance is
				// than the 3D length and adjust tessellation accordingly
				double newParamDist = crCurve.ApproximateLength(crInterval, 30);
				// Example: length 10 with max distance 2 gives tessVal 5 and 6 samples; length 2.2
				// gives 1.1, forced to 0.9, so 1 sample.
				double tessVal = newParamDist / m_dMaximum3DDistanceBetweenPoints;

				// NOTE: If we are really really close (within .2) we aren't going
				// to subdivide any more, so screw it - just go for it
				if (tessVal < 1.2)
					tessVal = 0.9;

				int samples = (int)(tessVal + 1);

				// HACK: For closed curves, if we don't have 4 segments, it may
				// fail to find edge candidates for SameLoopEdgeCloseAmount checks
				// and it will eventually fail to close the brep
				IwVector3d p3dMin, p3dMax;
				crCurve.EvaluatePoint(crInterval.Min, out p3dMin);
				crCurve.EvaluatePoint(crInterval.Max, out p3dMax);
				// Start and end coincide within 1e-6, so the curve is treated as closed.
				if (p3dMin.DistanceBetweenSquared(p3dMax) < 1.0e-12 && newParamDist > 1.0e-12)
					samples = Math.Max(4, samples);

				nurbsCurve.EquallySpacedPoints(crInterval.Min, crInterval.Max, samples,
					newParamDist / 1000.0, pPoints, pParameters);
				return;
			}

			// If we didn't get a nurbs curve, use the older technique of
			// bisecting through on the Curve to get the proper tessellation
			try {
				// Only reached when there is no NURBS form or no max 3D distance is set.
				int lSuccess = crCurve.TessellateByBisection(crInterval, null, IwSrfParamType.UDirection,
				0.0, m_dChordHeight, m_dAngleToleranceDegrees, m_dMaximum3DDistanceBetweenPoints, false, pParameters, pPoints);
				return;
			}
			catch { return; }

			// This path is no longer valid
			IwAssert.Message("WPF_/inc/Curve/TessDriver.cpp.");
			IwAssert.Fails();
		}
	}
}
