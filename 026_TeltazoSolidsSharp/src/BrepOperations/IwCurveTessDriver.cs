using System;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.BrepOperations
{
	/// <summary>
	/// Decides how IwTess cuts edge curves into polyline points: by bisection to the chord
	/// height, angle and 3D length tolerances, or, evaluator based, through a curve cache that
	/// also honours the minimum number of segments and the minimum parametric ratio. Subclasses
	/// change the step tests (view-based silhouettes, offsets).
	/// </summary>
	public class IwCurveTessDriver
	{
		/// <summary>
		/// Kinds of curve tessellation; kSegmentation cuts by the tolerances alone, with no
		/// minimum number of segments.
		/// </summary>
		public enum IwCurveTessType
		{
			kSegmentation
		}

		public int m_lMinimumNumberOfSegments;
		public double m_dChordHeight;
		public double m_dAngleToleranceDegrees;
		public double m_dMaximum3DDistanceBetweenPoints;
		public double m_dMinimumParametricRatio;
		public bool m_bEvaluatorBasedTessellation;

		public IwCurveTessDriver(int lMinimumNumberOfSegments, double dChordHeight, double dAngleToleranceDegrees,
			double dMaximum3DDistanceBetweenPoints, double dMinimumParametricRatio, bool bEvaluatorBasedTessellation)
		{
			m_lMinimumNumberOfSegments = lMinimumNumberOfSegments;
			m_dChordHeight = dChordHeight;
			m_dAngleToleranceDegrees = dAngleToleranceDegrees;
			m_dMaximum3DDistanceBetweenPoints = dMaximum3DDistanceBetweenPoints;
			m_dMinimumParametricRatio = dMinimumParametricRatio;
			m_bEvaluatorBasedTessellation = bEvaluatorBasedTessellation;
		}

		public IwCurveTessDriver(IwCurveTessType eType, double dChordHeight, double dAngleToleranceDegrees,
			double dMaximum3DDistanceBetweenPoints, double dMinimumParametricRatio, bool bEvaluatorBasedTessellation)
			: this(0, dChordHeight, dAngleToleranceDegrees, dMaximum3DDistanceBetweenPoints, dMinimumParametricRatio, bEvaluatorBasedTessellation)
		{
		}

		/// <summary>
		/// Step sizes for stepping along the interval: the first step from the chord height and
		/// angle at the start, capped by the minimum number of segments; the smallest step from
		/// the minimum parametric ratio.
		/// </summary>
		public virtual void Initialize(IwCurve curve, IwExtent1d interval, IwVector3d[] aInitialPntAndDerivs,
			out double rdFirstStepEstimate, out double rdMinStepSize, out double maximumStepSize)
		{
			double dLength = interval.Max - interval.Min;
			maximumStepSize = m_lMinimumNumberOfSegments > 1 ? dLength / m_lMinimumNumberOfSegments : dLength;
			rdFirstStepEstimate = Math.Min(IwTess.my_estimate_step(interval, aInitialPntAndDerivs, m_dChordHeight, m_dAngleToleranceDegrees), maximumStepSize);
			rdMinStepSize = m_dMinimumParametricRatio * dLength;
		}

		/// <summary>
		/// Tests a step from sCurPVV to sNextPVV (point and derivatives) against the 3D length
		/// and angle tolerances.
		/// </summary>
		public virtual void TestStep(double currentParameter, double paramStepSize, IwVector3d[] sCurPVV, IwVector3d[] sNextPVV, IwTessStepTestResultType reResult)
		{
			reResult = IwTessStepTestResultType.IncreaseStep;
			if (m_dMaximum3DDistanceBetweenPoints > 1e-12 && sCurPVV[0].DistanceBetween(sNextPVV[0]) > m_dMaximum3DDistanceBetweenPoints)
			{
				reResult = IwTessStepTestResultType.CutStep;
				return;
			}
			if (m_dAngleToleranceDegrees > 0.0 && sCurPVV[1].AngleBetweenInDegrees(sNextPVV[1]) > m_dAngleToleranceDegrees)
			{
				reResult = IwTessStepTestResultType.CutStep;
			}
		}

		/// <summary>
		/// Replaces the contents of the arrays (either may be null) with the parameters and
		/// points of the tessellation of the curve over the interval.
		/// </summary>
		public virtual void TessellateCurve(IwEdge edge, IwCurve curve, IwExtent1d interval, IwTArray<double> pParameters, IwTArray<IwVector3d> pPoints)
		{
			if (pParameters != null)
			{
				pParameters.ReSet();
			}
			if (pPoints != null)
			{
				pPoints.ReSet();
			}
			if (!m_bEvaluatorBasedTessellation)
			{
				curve.TessellateByBisection(interval, null, IwSrfParamType.UDirection, 0.0, m_dChordHeight,
					m_dAngleToleranceDegrees, m_dMaximum3DDistanceBetweenPoints, true, pParameters, pPoints);
				return;
			}
			IwCurveCacheRef curveCache = new IwCurveCacheRef(curve, interval, false, m_dChordHeight, m_dAngleToleranceDegrees,
				0.0, m_lMinimumNumberOfSegments, true, m_dMaximum3DDistanceBetweenPoints, m_dMinimumParametricRatio);
			try
			{
				curveCache.Tessellate();
				curveCache.GetTessellation(pParameters, pPoints);
			}
			finally
			{
				curveCache.Dispose();
			}
		}
	}
}
