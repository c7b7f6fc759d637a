using System;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.BrepOperations
{
	/// <summary>
	/// Curve tessellation driver that samples against the silhouette chord height and angle
	/// tolerance rather than only the ordinary ones, so edges seen edge-on stay smooth.
	/// </summary>
	public class IwViewBasedCurveTessDriver : IwCurveTessDriver
	{
		private IwVector4d m_viewVector;

		private double m_silhouetteChordHeight;

		private double m_silhouetteAngleToleranceDeg;

		public IwViewBasedCurveTessDriver(IwVector4d viewVector, double silhouetteChordHeight, double silhouetteAngleToleranceDeg, int lMinimumNumberOfSegments, double chordHeightTolerance, double angleToleranceDegrees, double maximum3DDistanceBetweenPoints, double minimumParametricRatio, bool evaluatorBasedTessellation)
            : base(lMinimumNumberOfSegments, chordHeightTolerance, angleToleranceDegrees, maximum3DDistanceBetweenPoints, minimumParametricRatio, evaluatorBasedTessellation)
		{
			m_viewVector = viewVector;
			m_silhouetteChordHeight = silhouetteChordHeight;
			m_silhouetteAngleToleranceDeg = silhouetteAngleToleranceDeg;
			// The base constructor receives the same values; they are assigned again here so the
			// fields hold them regardless of what the base does.
			m_lMinimumNumberOfSegments = lMinimumNumberOfSegments;
			m_dChordHeight = chordHeightTolerance;
			m_dAngleToleranceDegrees = angleToleranceDegrees;
			m_dMaximum3DDistanceBetweenPoints = maximum3DDistanceBetweenPoints;
			m_dMinimumParametricRatio = minimumParametricRatio;
			m_bEvaluatorBasedTessellation = evaluatorBasedTessellation;
		}

		public override void Initialize(IwCurve curve, IwExtent1d interval, IwVector3d[] aInitialPntAndDerivs, out double rdFirstStepEstimate, out double rdMinStepSize, out double maximumStepSize)
		{
			// All silhouettes are G1, so we ignore the curve's G1 ness flag.
			double silhouetteStep = IwTess.my_estimate_step(interval, aInitialPntAndDerivs, m_silhouetteChordHeight, m_silhouetteAngleToleranceDeg);

			// what is the total length of the curve?
			double curveLength = interval.Max - interval.Min;

			// The maximum step size spreads the interval over the minimum number of segments.
			double m_maximumStepSize;
			// A minimum of 0 or 1 segments would divide by zero or give no cap tighter than the
			// whole interval, so both fall back to the full length; e.g. length 10 with 4 segments
			// caps each step at 2.5.
			if (m_lMinimumNumberOfSegments > 1)
			{
				m_maximumStepSize = (curveLength / (m_lMinimumNumberOfSegments));
			}
			else
			{
				m_maximumStepSize = curveLength;
			}

			// estimate step is defined over the entire domain, but this curve
			// is sectored.  To get it to work properly we need to limit
			// the step size to cover at most the curve length that we're tessellating
			silhouetteStep = Math.Min(silhouetteStep, m_maximumStepSize);

			// Use m_dMinimumParametricRatio to estimate for the minimum step size.
			double minimumStepSize = m_dMinimumParametricRatio * (interval.Max - interval.Min);

			// The first step is the silhouette estimate clamped to the maximum step, and the
			// minimum step is the parametric ratio times the interval width, e.g. 0.01 over width
			// 10 gives 0.1.
			rdFirstStepEstimate = silhouetteStep;
			rdMinStepSize = minimumStepSize;
			maximumStepSize = m_maximumStepSize;
		}

		/// <summary>
		/// reResult is a by-value parameter, so every result set in this method stays local and the
		/// caller never sees it.
		/// </summary>
		public override void TestStep(double currentParameter, double paramStepSize, IwVector3d[] sCurPVV, IwVector3d[] sNextPVV, IwTessStepTestResultType reResult)
		{
			// default to increasing step
			reResult = IwTessStepTestResultType.IncreaseStep;

			// check for chord len
			double chord_len = 0.0;

			// Tolerances at or below 1e-12 count as switched off, and that test is skipped.
			if (m_dMaximum3DDistanceBetweenPoints > 1e-12)
			{
				chord_len = (sCurPVV[0].DistanceBetween(sNextPVV[0]));

				// A chord 1.13 or more times below the limit asks for a larger step; between that
				// and the limit the step is accepted, e.g. limit 1.0 gives a band of about 0.885
				// to 1.0.
				if (chord_len > m_dMaximum3DDistanceBetweenPoints)
				{
					reResult = IwTessStepTestResultType.CutStep;
					return;
				}

				// Use 13% slack in order to treat the most important edges higher.
				if (chord_len < m_dMaximum3DDistanceBetweenPoints / 1.13)
				{
					reResult = IwTessStepTestResultType.IncreaseStep;
				}
				else
				{
					reResult = IwTessStepTestResultType.AcceptStep;
				}
			}

			// The tangents are scaled by the parameter step so the Hermite span matches the
			// curve's derivative over this step.
			IwHermiteCurve hCrv = new IwHermiteCurve(sCurPVV[0],
				(sCurPVV[1] * paramStepSize),
				sNextPVV[0],
				(sNextPVV[1] * paramStepSize), (3));

			double chord_sq, t;
			double max_chord_height;

			// The gate is the ordinary chord height, but the comparison is against the silhouette
			// chord height; a chord under half of it asks for a larger step.
			if (m_dChordHeight > 1e-12)
			{
				chord_sq = hCrv.ComputeChordHeightSquared(out t);

				max_chord_height = Math.Sqrt(chord_sq);

				if (max_chord_height > m_silhouetteChordHeight)
				{
					reResult = IwTessStepTestResultType.CutStep;
					return;
				}
				else if (max_chord_height < m_silhouetteChordHeight / 2.0 && reResult != IwTessStepTestResultType.CutStep)
				{
					reResult = IwTessStepTestResultType.IncreaseStep;
				}
				else
				{
					reResult = IwTessStepTestResultType.AcceptStep;
				}
			}
			if (m_silhouetteAngleToleranceDeg > 1e-12)
			{
				double angle_rads;
				// A zero-length tangent makes the angle undefined; that case is accepted and ends
				// the test early.
				try
				{
					sCurPVV[1].AngleBetweenInRadians(sNextPVV[1], out angle_rads);
				}
				catch (Exception e) when (IwTess.IsRecoverableFailure(e))
				{
					// Angle tolerance again cannot be tested for parameter-step sized
					// first and last tangents; assume ok.
					reResult = IwTessStepTestResultType.AcceptStep;
					return;
				}
				double angle_degs = angle_rads * 180.0 / Math.PI;

				// The angle is compared in degrees; under half the tolerance asks for a larger
				// step unless a cut is already pending.
				if (angle_degs > m_silhouetteAngleToleranceDeg)
				{
					reResult = IwTessStepTestResultType.CutStep;
					return;
				}
				else if (angle_degs < m_silhouetteAngleToleranceDeg / 2.0 && reResult != IwTessStepTestResultType.CutStep)
				{
					reResult = IwTessStepTestResultType.IncreaseStep;
				}
				else
				{
					reResult = IwTessStepTestResultType.AcceptStep;
				}
			}

			// For now, we allow only 50% differences in length of the tangent
			// and the chord.
			if (chord_len < 1e-12)
			{
				// The chord is measured here when the distance test was skipped, so the ratio
				// below has a denominator.
				chord_len = (sCurPVV[0].DistanceBetween(sNextPVV[0]));
			}
			double length_ratio;
			// If the two points coincide the chord is zero and the ratio is infinite or NaN;
			// infinity forces a cut.
			length_ratio = sCurPVV[1].Length() * paramStepSize / chord_len;

			// Tangent length times step must lie within 0.5 to 2 times the chord, e.g. tangent 3
			// with step 1 needs a chord between 1.5 and 6.
			if (Math.Abs(length_ratio) < 0.5 ||
				Math.Abs(length_ratio) > 2.0)
			{
				reResult = IwTessStepTestResultType.CutStep;
				return;
			}
		}

		public override void TessellateCurve(IwEdge edge, IwCurve curve, IwExtent1d interval, IwTArray<double> pParameters, IwTArray<IwVector3d> pPoints)
		{
			// At least one output array is required; when both are null only an assertion fires
			// and the method carries on.
			if (pParameters == null && pPoints == null)
			{
				// This should not happen.  We're expecting to get back a set of points or parameters after this method is complete.
				IwAssert.Fails();	
			}

			// Clean-up result arrays.
			if(pParameters!=null)
				pParameters.ReSet();
			if(pPoints!=null)
				pPoints.ReSet();

			if (m_bEvaluatorBasedTessellation == false)
			{
				try
				{
					// A G1 edge uses the ordinary tolerances, any other edge the silhouette
					// tolerances.
					if (edge.IsG1ContinuityEdge(2.0, 10) == true)
						curve.TessellateByBisection(interval,
							null,
							IwSrfParamType.UDirection,
							0.0,
							m_dChordHeight,
							m_dAngleToleranceDegrees,
							m_dMaximum3DDistanceBetweenPoints,
							true,
							pParameters,
							pPoints);
					else
						curve.TessellateByBisection(interval,
							null,
							IwSrfParamType.UDirection,
							0.0,
							m_silhouetteChordHeight,
							m_silhouetteAngleToleranceDeg,
							m_dMaximum3DDistanceBetweenPoints,
							true,
							pParameters,
							pPoints);

					// Success skips the stepping path; a recoverable bisection failure falls
					// through to it.
					return;
				}
				catch (Exception e) when (IwTess.IsRecoverableFailure(e))
				{
					// Bisection can fail under boundary conditions; fall back to stepping.
				}
			}

			IwVector3d[] aIntialPntAndDerivativesIn = new IwVector3d[3];

			// Point plus two derivatives at the start, used by Initialize and by the degenerate
			// case.
			curve.Evaluate(interval.Min,
				(2),
				true,
				aIntialPntAndDerivativesIn);
			// The null check on curve comes after curve was already dereferenced above, so it
			// never protects those calls.
			if (!m_bEvaluatorBasedTessellation && curve != null)
			{
				double firstStep;
				double minStep;
				double maximumStepSize;
				// Initialize the maximum test step size, first derivatives, and do any other custom work
				Initialize(curve, interval, aIntialPntAndDerivativesIn, out firstStep, out minStep, out maximumStepSize);
				{
					// use curve cache object to tessellate.
					IwCurveCacheRef curveCache = new IwCurveCacheRef(curve,
							interval,
							false, // for now...
							m_silhouetteChordHeight,
							m_silhouetteAngleToleranceDeg,
							0.0,
							m_lMinimumNumberOfSegments,
							true, // force sectoring
							m_dMaximum3DDistanceBetweenPoints,
							m_dMinimumParametricRatio);

					// force new tessellation
					curveCache.Tessellate();

					// Get the raw parametric values.
					curveCache.GetTessellation(pParameters, pPoints);
				}
			} // !m_bEvaluatorBasedTessellation   
			else
			{
				if (curve.IsDegenerate())
				{
					// For degenerate curves, there are no points on the curve other than
					// the initial start point.  This is for edges that are on the pole
					// of a sphere, for example.
					if (pParameters != null)
						pParameters.Add(interval.Min);
					if (pPoints != null)
						pPoints.Add(aIntialPntAndDerivativesIn[0]);
				}
				else
				{
					// check nurbs.  Silhouettes are always parameterized
					// evenly.
					IwBSplineCurve nurbsCurve = curve.GetNURBS(true);
					// Evenly spaced sampling needs both a NURBS form and a positive spacing;
					// otherwise bisection is used.
					if (nurbsCurve != null && m_dMaximum3DDistanceBetweenPoints > 0)
					{
						// Try to use the maximimum 3d distance for determining 
						// the number of sample points.
						double length;
						length = curve.ApproximateLength(interval, 30);

						double samplesDouble = length / m_dMaximum3DDistanceBetweenPoints;

						// To compensate for having skimmed the endpoints early
						// in the curve's setup, we need to subtract off less.
						if (samplesDouble < 1.2)
							samplesDouble = .9;

						int segments = (int)(samplesDouble + 1);

						// A closed curve of non-zero length needs at least four segments.
						IwVector3d pntStart, pntEnd;
						curve.EvaluatePoint(interval.Min, out pntStart);
						curve.EvaluatePoint(interval.Max, out pntEnd);
						// Coinciding endpoints with nonzero length mean a closed curve, which gets
						// at least four segments so it does not collapse.
						if (pntEnd.DistanceBetweenSquared(pntStart) < 1e-12
							&& length > 1e-12)
						{
							segments = Math.Max(4, segments);
						}

						nurbsCurve.EquallySpacedPoints(interval.Min,
							interval.Max,
							segments,
							length/1000.0,
							pPoints,
							pParameters);
					}
					else
					{
						try
						{
							curve.TessellateByBisection(interval,
								null,
								IwSrfParamType.UDirection,
								0.0,
								m_silhouetteChordHeight,
								m_silhouetteAngleToleranceDeg,
								m_dMaximum3DDistanceBetweenPoints,
								false,
								pParameters,
								pPoints);
						}
						catch (Exception e) when (IwTess.IsRecoverableFailure(e))
						{
							// Do nothing; repackaging failure.
							return;
						}
						// Reaching here after a successful bisection is reported as an assertion.
						IwAssert.Message("Possible Problem");
						IwAssert.Fails();
					}
				}
			} // if m_bEvaluatorBasedTessellation
		}

	}
}
