using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Curve {
	/// <summary>
	/// Base class for all curve objects.
	/// </summary>
	/// <remarks>
	/// <para>In PConnect curves are represented by parametric functions where the parameters range over a
	/// finite interval. The finite interval for any curve is fixed at creation and is called the "Natural Parameter Space".
	///  The 2-space that a planar curve occupies is called simply "2-space" and 3-space is the euclidean space that 
	/// PConnect  models occupy</para>
	/// <para>
	/// References:
	/// 1) "The NURBS Book" by Les Piegl and Wayne Tiller, Springer-Verlag, 1995
	/// </para>
	/// </remarks>
	/// <seealso cref="Teltazo.SolidsSharp.Core.IwAObject"/>
	abstract public partial class IwCurve : IwAObject {
		// Per-instance scratch objects of the methods below, made on first use.
		[NonSerialized] private IwHermiteCurve m_hermiteChordCurve;
		[NonSerialized] private IwTArray<double> m_aParameterDivisions, m_aKnotsBuffer, m_aParametersBuffer;
		[NonSerialized] private IwTArray<IwVector3d> m_aPvvsBuffer, m_aNormalsBuffer;
		#region Public Methods and Operators

		/// <summary>
		/// Snap curve parameter to the nearest knot if within dUVSnapTolerance.
		/// Original and snapped parameters must be in parameteric space.
		/// </summary>
		/// <param name="dOriginalParameter">Original curve parameter.</param>
		/// <param name="dUVSnapTolerance">Snap to knot tolerance.</param>
		/// <param name="rdSnappedParameter">Snapped parameter</param>
		public void SnapToKnots(double dOriginalParameter, double dUVSnapTolerance, out double rdSnappedParameter) {
			// Left unchanged when neither end of the surrounding knot span is strictly closer than
			// the tolerance.
			rdSnappedParameter = dOriginalParameter;
			IwExtent1d saKnotSpanInterval = GetKnotSpanInterval(dOriginalParameter, true);
			// The minimum end of the knot span is checked first, so when both ends lie within
			// tolerance the lower knot wins.
			if (Math.Abs(dOriginalParameter - saKnotSpanInterval.Min) < dUVSnapTolerance) {
				rdSnappedParameter = saKnotSpanInterval.Min;
				return;
			}
			if (Math.Abs(dOriginalParameter - saKnotSpanInterval.Max) < dUVSnapTolerance) {
				rdSnappedParameter = saKnotSpanInterval.Max;
			}
		}

		/// <summary>
		/// This function is used in STEP file import and currently unsupported.
		/// </summary>
		/// <param name="crPointOnCurve"></param>
		/// <param name="rdAnalyticParameter"></param>
		public virtual void STEPInversion(IwVector3d crPointOnCurve, out double rdAnalyticParameter) {
			rdAnalyticParameter = 0.0;
			IwAssert.Fails();
		}

		/// <summary>
		/// Subdivides the curve's natural interval into subintervals so that the deviation between the curve and 
		/// line segments whose endpoints are the evaluated curve at the subinterval bounds is within the specified tolerances.
		/// </summary>
		/// <param name="sInterval">The interval to subdivide.</param>
		/// <param name="dAngleToleranceDeg">Supremum of the angle between the tangent and secant vectors.  
		/// Set to zero to disable the angle tolerance test.  Must be non-negative.</param>
		/// <param name="dChordHeightTolerance">Supremum of the chord height tolerance.  
		/// Set to zero to disable the chord height tolerance test.  Must be non-negative.</param>
		/// <param name="dMax3DDistance">Supremum of the distance between two evaluated endpoints.  
		/// Set to zero to disable the absolute parametric ratio test.  Must be non-negative.</param>
		/// <param name="dMinimumNumberOfSegments">The maximum parametric distance between two subdivision bounds. 
		/// Set to zero to disable this parametric test.  Must be non-negative.</param>
		/// <param name="dOffAxisTolerance">Supremum of the off-axis (xyz) test.  Set to zero to disable the xyz test.
		///  Must be non-negative.</param>
		/// <param name="dMinimumParametricRatio">Dynamically computed the above parameter associated with dMinimumNumberOfSegments; 
		/// can be set to zero to force only use of dMinimumNumberOfSegments.</param>
		/// <param name="aOptMaxTurningAngles">If non-null will contain maximum turning angles for each returned extent.</param>
		/// <param name="aOptMaxChordHeights">If non-null will contain maximum chord height deviations for each returned extent.</param>
		/// <param name="aOptMaxLengths">If non-null will contain maximum arc lengths for each returned extent.</param>
		/// <returns>An array of subintervals in parameter space that partitions the input interval subject to the tolerance criteria.</returns>
		/// <remarks>
		/// Tesssellation (faceting) of a Surface B-Spline involves approximating the surface with a set of 
		/// polygons (facets) - the more facets used, the better the approximation.  These facets represent 
		/// the surface in all IwTriMesh operations.  The intersection operation specifically uses facets 
		/// to approximate intersection curves.  This method is called by IwTriMesh::Scan.
		/// </remarks>
		virtual public IwExtent1d[] SubdivideToTolerances(IwExtent1d sInterval, double dAngleToleranceDeg,
			double dChordHeightTolerance, double dMax3DDistance, double dMinimumNumberOfSegments,
			double dOffAxisTolerance, double dMinimumParametricRatio, IwTArray<double> aOptMaxTurningAngles,
			IwTArray<double> aOptMaxChordHeights, IwTArray<double> aOptMaxLengths) {
			double dChordHeightToleranceSquared = dChordHeightTolerance * dChordHeightTolerance;
			double dMax3DDistance2 = dMax3DDistance * dMax3DDistance;

			IwVector3d[] vFrame1 = new IwVector3d[2];
			IwVector3d[] vFrame2 = new IwVector3d[2];

			var asaIntervalsArray = new IwTArray<IwExtent1d>(20);
			var daEvalIntervalsStack = new IwTArray<IwExtent1d>(20); // Indicates which extents are left to be examined.

			// initialize the extent array with the full natural space for this curve.
			double dMid = sInterval.Min + (sInterval.Length / 2);
			// The right half is pushed first so the left half pops first; intervals are examined
			// left to right and the result array comes out in increasing parameter order.
			daEvalIntervalsStack.Push(new IwExtent1d(dMid, sInterval.Max));
			daEvalIntervalsStack.Push(new IwExtent1d(sInterval.Min, dMid));

			// Depth-first bisection: a failing extent is replaced by its two halves, a passing one
			// is emitted. With all tolerances zero and no ratio, the two initial halves are
			// returned unchanged.
			while (daEvalIntervalsStack.Size != 0) {
				bool bPopped = daEvalIntervalsStack.Pop(out IwExtent1d sCheckExtent);
				double dMax = sCheckExtent.Max;
				double dMin = sCheckExtent.Min;

				Evaluate(dMin, 1, vFrame1);
				Evaluate(dMax, 1, vFrame2);

				IwVector3d vTan1 = vFrame1[1];
				IwVector3d vTan2 = vFrame2[1];
				bool bTie = true;

				double dAngle = 0.0;
				if (dAngleToleranceDeg != 0.0) {
					dAngle = vTan1.AngleBetweenInDegrees(vTan2);
					if (dAngle > dAngleToleranceDeg) {
						bTie = false;
					}
				}

				double dChordHeightSquared = 0.0;
				if (bTie && dChordHeightTolerance != 0.0) {
					IwGeometryUtilities.LineLineClosestPoint(vFrame1[0], vTan1, vFrame2[0], vTan2, out double s, out double t);

					IwVector3d v1 = vFrame1[0] + (s * vTan1);
					IwVector3d v2 = (vFrame1[0] + vFrame2[0]) * .5;
					double dMidDistanceSquared = v1.DistanceBetweenSquared(v2);

					var dChordDeflectionRatio = 0.5;
					// The squared tangent-intersection distance is halved as an estimate of the
					// squared chord height; only if that estimate exceeds the tolerance is the
					// more exact perpendicular distance below computed.
					dChordHeightSquared = dMidDistanceSquared * dChordDeflectionRatio;
					if (dMidDistanceSquared * dChordDeflectionRatio > dChordHeightToleranceSquared) {
						IwVector3d d = vFrame2[0] - vFrame1[0];
						IwVector3d d2 = v1 - vFrame1[0];
						// Projects the tangent intersection onto the chord; if both end points
						// coincide, LengthSquared is zero and q is not finite.
						double q = (d.Dot(d2) / d.LengthSquared());
						IwVector3d p4 = vFrame1[0] + (q * d);
						var dist = v1.DistanceBetweenSquared(p4);
						dChordHeightSquared = dist * dChordDeflectionRatio;
						if (dist * dChordDeflectionRatio > dChordHeightToleranceSquared) {
							bTie = false;
						}
					}
				}

				double dSquaredDistance = 0.0;
				if (bTie && dMax3DDistance != 0.0) {
					dSquaredDistance = vFrame1[0].DistanceBetweenSquared(vFrame2[0]);
					if (dSquaredDistance > dMax3DDistance2) {
						bTie = false;
					}
				}

				double len = sInterval.Max - sInterval.Min;
				// Extents wider than the interval length divided by this count are split; values
				// of one or less disable the test.
				if (bTie && dMinimumNumberOfSegments > 1.0) {
					len /= dMinimumNumberOfSegments;
					if (dMax - dMin > len) {
						bTie = false;
					}
				}

				if (bTie && dOffAxisTolerance != 0.0) {
					var offAxis = vFrame2[0] - vFrame1[0];
					offAxis.x = Math.Abs(offAxis.x);
					offAxis.y = Math.Abs(offAxis.y);
					offAxis.z = Math.Abs(offAxis.z);
					double max;
					// Finds the dominant axis of the chord and takes the larger of the other two
					// components, so a chord running along one coordinate axis passes regardless
					// of its length.
					if (offAxis.x >= offAxis.y && offAxis.x >= offAxis.z) {
						max = Math.Max(offAxis.y, offAxis.z);
					} else if (offAxis.y >= offAxis.x && offAxis.y >= offAxis.z) {
						max = Math.Max(offAxis.x, offAxis.z);
					} else {
						max = Math.Max(offAxis.x, offAxis.y);
					}
					if (max > dOffAxisTolerance) {
						bTie = false;
					}
				}

				if (dMinimumParametricRatio != 0.0) {
					// This override runs after every other test and forces acceptance once half
					// the extent is smaller than the ratio times the whole interval. It is the
					// only bound on recursion depth, so with a zero ratio and an unreachable
					// tolerance the loop keeps splitting.
					if (dMinimumParametricRatio * sInterval.Length > ((dMax - dMin) / 2.0)) {
						bTie = true;
					}
				}

				if (!bTie) {
					dMid = (sCheckExtent.Max + sCheckExtent.Min) / 2.0;
					daEvalIntervalsStack.Push(new IwExtent1d(dMid, sCheckExtent.Max));
					daEvalIntervalsStack.Push(new IwExtent1d(sCheckExtent.Min, dMid));
				} else {
					asaIntervalsArray.Add(sCheckExtent);
					if (aOptMaxTurningAngles != null) {
						aOptMaxTurningAngles.Add(dAngle);
					}

					if (aOptMaxChordHeights != null) {
						// The recorded chord height, like the length below, is the squared value,
						// not the distance itself.
						aOptMaxChordHeights.Add(dChordHeightSquared);
					}

					if (aOptMaxLengths != null) {
						aOptMaxLengths.Add(dSquaredDistance);
					}
				}
			}

			asaIntervalsArray.SetDataSize(asaIntervalsArray.Size);
			return asaIntervalsArray.DataArray;
		}

		/// <summary>
		/// Subdivides the curve's natural interval into subintervals so that the deviation between the curve 
		/// and line segments whose endpoints are the evaluated curve at the subinterval bounds is within the specified tolerances.
		/// </summary>
		/// <param name="pCC">cache of parameters for subdivisons computation.</param>
		/// <param name="aOptMaxTurningAngles">If non-NULL will contain maximum turning angles for each returned extent.</param>
		/// <param name="aOptMaxChordHeights">If non-NULL will contain maximum chord height deviations for each returned extent.</param>
		/// <param name="aOptMaxLengths">If non-NULL will contain maximum arc lengths for each returned extent.</param>
		/// <returns>An array of subintervals in parameter space that partitions the input interval subject to the tolerance criteria.</returns>
		/// <remarks>
		/// Tesssellation (faceting) of a Curve B-Spline involves approximating the curve with 
		/// polygons (facets): the more facets, the better the approximation.  
		/// </remarks>
		public IwExtent1d[] SubdivideToTolerances(IwCurveCacheRef pCC, IwTArray<double> aOptMaxTurningAngles,
			IwTArray<double> aOptMaxChordHeights, IwTArray<double> aOptMaxLengths) {
			return SubdivideToTolerances(pCC.Interval, pCC.AngleToleranceDeg,
				pCC.ChordHeightTolerance, pCC.Max3DDistance, pCC.MinimumNumberOfSegments, pCC.OffAxisTolerance,
				pCC.MinimumParametricRatio, aOptMaxTurningAngles, aOptMaxChordHeights, aOptMaxLengths);
		}

		public override string ToString() {
			IwVector3d startPoint = new IwVector3d();
			IwVector3d endPoint = new IwVector3d();

			IwExtent1d sInterval = NaturalInterval;

			EvaluatePoint(sInterval.Min, out startPoint);
			EvaluatePoint(sInterval.Max, out endPoint);

			return String.Format("{0}: {1}, Domain ({2},{3}), Evaluated at ({4},{5},{6}) to ({7},{8},{9})", GetType().ToString(),
				NodeNumber, sInterval.Min, sInterval.Max, startPoint.x, startPoint.y, startPoint.z,
				endPoint.x, endPoint.y, endPoint.z);
		}

		/// <summary>
		/// Tessellate the curve in 3D really just a special case of the surface tessellation
		/// </summary>
		/// <param name="crInterval">The interval to tessellate.</param>
		/// <param name="dChordHeightTolerance">Chord height deviation tolerance</param>
		/// <param name="dAngleToleranceDeg">Angle tolerance in degrees</param>
		/// <param name="lMinimumNumberOfSegments">Minimum number of segments in the parameteric direction</param>
		/// <param name="pParameters">The output parameters.</param>
		/// <param name="pPoints">The output points</param>
		virtual public void Tessellate(IwExtent1d crInterval, double dChordHeightTolerance, double dAngleToleranceDeg,
			int lMinimumNumberOfSegments, IwTArray<double> pParameters, IwTArray<IwVector3d> pPoints) {
			double dLength = ApproximateLength(crInterval, 5);
			double dMaximum3DDistance = 0;
			if (lMinimumNumberOfSegments > 1) {
				// A minimum segment count is turned into a maximum 3D chord length from the
				// approximate arc length; for example a length of 10 and 4 segments gives a limit
				// of 2.5. Counts of one or less leave the length test off.
				dMaximum3DDistance = dLength / (lMinimumNumberOfSegments * 1.0);
			}

			int iRetVal = TessellateByBisection(crInterval, null, IwSrfParamType.UDirection, 0,
				dChordHeightTolerance, dAngleToleranceDeg, dMaximum3DDistance, false, pParameters, pPoints);
		}

		#endregion

		#region Methods

		/// <summary>
		/// Compute the "Radius of Curvature" of a circle that passes through three points.
		/// </summary>
		/// <param name="dSideLength1">Triangle side length 1</param>
		/// <param name="dSideLength2">Triangle side length 2</param>
		/// <param name="dSideAngleDeg">Triangle angle made up by dSideLength1 and dSideLength2</param>
		/// <returns></returns>
		private static double RadiusCircleThroughPoints(double dSideLength1, double dSideLength2,
			double dSideAngleDeg)
		{
			double dCircleRadius = 1.7976931348623158e+307;
			const double dEpsilon = 1E-12;
			double dsideAngleRad = dSideAngleDeg * Math.PI / 180.0;

			if (dSideLength2 > dEpsilon)
			{
				double dHalf = dSideLength1 - dSideLength2;
				double dArea = Math.Sqrt(Math.Abs(dSideLength1 * dSideLength1 - dHalf * dHalf));
				dCircleRadius = Math.Min(dCircleRadius, 2.0 * dArea);
			}

			if (dsideAngleRad > dEpsilon)
			{
				double dRadius2 = 2.0 * Math.Sin(dsideAngleRad / 2.0) * dSideLength1;
				dCircleRadius = Math.Min(dCircleRadius, dRadius2);
			}

			return dCircleRadius;
		}

		/// <summary>
		/// Compute the "Radius of Curvature" of a circle that passes through three points.
		/// </summary>
		/// <param name="axVectors"></param>
		/// <param name="dSideLength1"></param>
		/// <param name="dSideLength2"></param>
		/// <returns></returns>
		private static double RadiusCircleThroughPoints(IwVector3d[] axVectors, double dSideLength1, double dSideLength2)
		{
			if (IwMath.IsZero(axVectors[2].Length()))
			{
				return axVectors[1].Length();
			}

			// The first argument is the inverse of the second-derivative length, so the result is
			// scaled by the first-derivative length; a zero second derivative returns that length
			// directly.
			return RadiusCircleThroughPoints(1.0 / axVectors[2].Length(), dSideLength1, dSideLength2) *
				axVectors[1].Length();
		}

		private static void AddParameterToTessellation(IwVector3d sPoint, double dCurParamValue,
			IwTArray<double> ppParameters, IwTArray<IwVector3d> ppPoints) {
			if (ppParameters != null) {
				ppParameters.Add(dCurParamValue);
			}

			if (ppPoints != null) {
				ppPoints.Add(sPoint);
			}
		}
		
		public void my_test_step(double dCurrentParameter, double dParamStepSize,
			IwVector3d sCurPVV0, IwVector3d sCurPVV1, IwVector3d currNorm,
			IwVector3d sNextPVV0, IwVector3d sNextPVV1, IwVector3d nextNorm,
			double dChordHeightToleranceSquared,
			double dAngleToleranceDeg, double dMaximum3DDistanceSquared,
			out IwTessStepTestResultType reResult, ref bool bChordHeightSatisfied,
			ref bool bAngleSatisfied)
		{
			reResult = IwTessStepTestResultType.IncreaseStep;
			double distance = 0.0;

			// Chords shorter than a quarter of the squared limit, that is under half the limit in
			// length, ask for a larger step; chords between that and the limit are accepted.
			if (dMaximum3DDistanceSquared > 1.0E-12)
			{
				distance = sCurPVV0.DistanceBetweenSquared(sNextPVV0);
				if (distance > dMaximum3DDistanceSquared)
				{
					reResult = IwTessStepTestResultType.CutStep;
					return;
				}
				else if (distance < dMaximum3DDistanceSquared/4.0)
				{
					reResult = IwTessStepTestResultType.IncreaseStep;
				}
				else
				{
					reResult = IwTessStepTestResultType.AcceptStep;
				}
			}
			if (!bChordHeightSatisfied && dChordHeightToleranceSquared > 1.0E-12)
			{
				IwVector3d sDiff=sNextPVV0-sCurPVV0;
				double dChordHeightSquared = 0.0;
				// When the step's end points nearly coincide the chord direction is meaningless,
				// so a cubic Hermite segment built from the end tangents supplies the chord height
				// instead.
				if (sDiff.LengthSquared() < 1.0E-06)
				{
					//  start and end points are about the same. Do a hermite and get the chord height
					//
					if (m_hermiteChordCurve == null) {
						m_hermiteChordCurve = new IwHermiteCurve();
					}
					var hermiteCurve = m_hermiteChordCurve;
					hermiteCurve.Init(sCurPVV0, sCurPVV1 * dParamStepSize, sNextPVV0, sNextPVV1 * dParamStepSize, 3);
					dChordHeightSquared = hermiteCurve.ComputeChordHeightSquared(out _);
				}
				else
				{
					//  if the first derivative is tiny relative to the second derivative, we can get big chord heights with
					//  the standard chord height computation... let's compute the chord height from the curve, itself.
					double dStepSize3=dParamStepSize/3.0;
					IwVector3d PStart=sCurPVV0 + dStepSize3 * sCurPVV1;
					IwVector3d PEnd=sNextPVV0 - dStepSize3 * sNextPVV1;
					IwVector3d closestPointOnChord=IwGeometryUtilities.LineClosestPoint(sCurPVV0, sDiff, PStart);
					IwVector3d closestPointOnChord2 =IwGeometryUtilities.LineClosestPoint(sCurPVV0, sDiff, PEnd);
					dChordHeightSquared=0.5625*
						Math.Max(PStart.DistanceBetweenSquared(closestPointOnChord),
						PEnd.DistanceBetweenSquared(closestPointOnChord2));
				}

				if (dChordHeightSquared > dChordHeightToleranceSquared)
				{
					reResult = IwTessStepTestResultType.CutStep;
					return;
				}
				else
				{
					bChordHeightSatisfied = true;
					// A chord height below a sixth of the squared tolerance asks for a larger step
					// unless an earlier test already settled the result.
					if (dChordHeightSquared < dChordHeightToleranceSquared/6.0 &&
						reResult!=IwTessStepTestResultType.Untested)
					{
						reResult = IwTessStepTestResultType.IncreaseStep;
					}
					else
					{
						reResult = IwTessStepTestResultType.AcceptStep;
					}
				}
			}
			double currDerivMag=sCurPVV1.LengthSquared();
			if (!bAngleSatisfied && dAngleToleranceDeg > 1.0E-12)
			{
				if (sCurPVV1.LengthSquared() < (1e-12 * 1e-12) || sNextPVV1.LengthSquared() < (1e-12 * 1e-12))
				{
					reResult = IwTessStepTestResultType.AcceptStep;
					return;
				}
				var dAngle=0.0;
				// With a surface normal available, both tangents are projected onto the plane
				// normal to the cross product of the averaged normal and the chord, so only
				// turning within that plane is measured.
				IwVector3d currAvgNorm = (currNorm + nextNorm)*0.5;
				if (currAvgNorm.LengthSquared() > 1e-24)
				{
					currAvgNorm.Unitize();
					IwVector3d difference=sNextPVV0 - sCurPVV0;
					if (difference.LengthSquared() > 1e-24)
					{
						IwVector3d crossProduct=currAvgNorm * difference;
						if (crossProduct.LengthSquared() > 1e-24)
						{
							crossProduct.Unitize();
							IwGeometryUtilities.VectorProjectToPlane(sCurPVV1, crossProduct, out sCurPVV1);
							IwGeometryUtilities.VectorProjectToPlane(sNextPVV1, crossProduct, out sNextPVV1);
						}
					}
				}
				sCurPVV1.Unitize();
				sNextPVV1.Unitize();
				double dCosAngle=((sCurPVV1.x*sNextPVV1.x) + (sCurPVV1.y*sNextPVV1.y) + (sCurPVV1.z*sNextPVV1.z));
				// Rounding can push the dot product of unit vectors just past plus or minus one;
				// clamping keeps Acos from returning NaN.
				if (dCosAngle > 1.0)
				{
					dAngle = 0.0;
				}
				else if (dCosAngle < -1.0)
				{
					dAngle = Math.PI;
				}
				else
				{
					dAngle = Math.Acos(dCosAngle);
				}
				double dAngleDeg=dAngle*180.0/Math.PI;
				if (dAngleDeg > dAngleToleranceDeg + 1.0E-12)
				{
					reResult = IwTessStepTestResultType.CutStep;
					return;
				}
				else
				{
					bAngleSatisfied = true;
					if (dAngleDeg < dAngleToleranceDeg/2.0 && reResult!=IwTessStepTestResultType.Untested)
					{
						reResult = IwTessStepTestResultType.IncreaseStep;
					}
					else
					{
						reResult = IwTessStepTestResultType.AcceptStep;
					}
				}
			}

			if (distance <= 1.0E-12)
			{
				distance = sCurPVV0.DistanceBetweenSquared(sNextPVV0);
			}
			if (distance > 1.0E-12)
			{
				// Compares the squared first-derivative step length with the squared chord; a
				// ratio below 0.05 or above 20 means the parametrisation is far from uniform over
				// this step and it is cut.
				double deriv2Criterion = currDerivMag*dParamStepSize*dParamStepSize/distance;
				if (Math.Abs(deriv2Criterion) < 0.05 || Math.Abs(deriv2Criterion) > 20)
				{
					reResult = IwTessStepTestResultType.CutStep;
					return;
				}
			}
		}
		
		public void my_test_interval(double dParamStepSize,
			IwVector3d sCurPVV0, IwVector3d sCurPVV1,
			IwVector3d sNextPVV0, IwVector3d sNextPVV1,
			IwVector3d sTestPoint,
			double dChordHeightToleranceSquared, out IwTessStepTestResultType reResult)
		{
			reResult = IwTessStepTestResultType.IncreaseStep;

			if (dChordHeightToleranceSquared > 1.0E-12)
			{
				IwVector3d sDiff=sNextPVV0-sCurPVV0;
				var dDist = 0.0;
				if (sDiff.LengthSquared() < 1.0E-06)
				{
					//  start and end points are about the same. Do a hermite and get the chord height
					//
					if (m_hermiteChordCurve == null) {
						m_hermiteChordCurve = new IwHermiteCurve();
					}
					var hermiteCurve = m_hermiteChordCurve;
					hermiteCurve.Init(sCurPVV0, sCurPVV1 * dParamStepSize, sNextPVV0, sNextPVV1 * dParamStepSize, 3);
					dDist = hermiteCurve.ComputeChordHeightSquared(out _);
				}
				else
				{
					IwGeometryUtilities.LinePointDistance(sCurPVV0, sDiff, sTestPoint, out double dDist_squart);
					dDist = dDist_squart * dDist_squart;
				}
				if (dDist > dChordHeightToleranceSquared)
				{
					reResult = IwTessStepTestResultType.CutStep;
					return;
				}
			}
		}

		private void ComputeKnotSpanTestParameters(double dStart, double dEnd, int iDegree, IwTArray<double> aKnots,
			IwTArray<double> aParameters) {
			int kvSize=aKnots.Size;
			double[] kvPtr=aKnots.DataArray;
			aParameters.ReSet();

			if (kvSize == 0)
			{
				aParameters.Add(dStart);
				aParameters.Add(dEnd);
				return;
			}

			int s = 0;
			// Finds the first knot at or past the start and the last knot at or before the end,
			// with a tolerance of 1e-12.
			while (kvPtr[s] < dStart - 1.0E-12 && s < kvSize - 1)
			{
				s++;
			}

			int e1 = kvSize - 1;
			while (e1 > 0 && kvPtr[e1] - 1.0E-12 > dEnd)
			{
				e1--;
			}

			// No interior knot lies between start and end, so only the midpoint is tested.
			if (s >= e1)
			{
				aParameters.Add(dStart + 0.5 * (dEnd - dStart));
				return;
			}

			// Each knot span inside the step, plus the partial spans at both ends, gets its
			// midpoint and quarter points as test parameters, so a feature confined to one span is
			// not missed.
			aParameters.Add(dStart + 0.5 * (kvPtr[s] - dStart));
			aParameters.Add(dStart + 0.25 * (kvPtr[s] - dStart));
			aParameters.Add(dStart + 0.75 * (kvPtr[s] - dStart));
			for (int i = s + 1; i <= e1; i++)
			{
				double start = kvPtr[i - 1];
				double end = kvPtr[i];
				aParameters.Add(start + 0.5 * (end - start));
				aParameters.Add(start + 0.25 * (end - start));
				aParameters.Add(start + 0.75 * (end - start));
			}

			aParameters.Add(kvPtr[e1] + 0.5 * (dEnd - kvPtr[e1]));
			aParameters.Add(kvPtr[e1] + 0.25 * (dEnd - kvPtr[e1]));
			aParameters.Add(kvPtr[e1] + 0.75 * (dEnd - kvPtr[e1]));
		}

		protected IwVector3d my_getSurfNormal(IwSurface surface, IwSrfParamType isoParam, double isoValue,
			double otherValue) {
			var normal = IwVector3d.Zero;
			if (surface == null) {
				return normal;
			}
			if (isoParam == IwSrfParamType.UDirection) {
				IwVector2d uv = new IwVector2d(isoValue, otherValue);
				surface.EvaluateNormal(uv, true, true, out normal);
			}
			else {
				IwVector2d uv = new IwVector2d(otherValue, isoValue);
				surface.EvaluateNormal(uv, true, true, out normal);
			}
			return normal;
		}
		
		/// <summary>
		/// Tesselate the curve by bisection refinement
		/// </summary>
		public int TessellateByBisection(IwExtent1d crInterval, IwSurface optSurface, IwSrfParamType surfaceIsoParameter,
			double isoParamValue, double dChordHeightTolerance, double dAngleToleranceDeg, 
			double dMaximum3DDistance, bool fastestTessellation, IwTArray<double> pParameters, IwTArray<IwVector3d> pPoints) {
			if (!crInterval.IsContainedBy(NaturalInterval))
			{
				IwAssert.Fails("crInterval is not contained by natural interval --> null parameter lists");
			}

			try {
			IwVector3d sCurPoint;
			IwVector3d sCurVec;
			IwVector3d nextTan;
			IwVector3d testPoint;
			IwVector3d nextPVV1;
			IwVector3d nextPVV0;
			IwVector3d curNorm;
			IwVector3d nextNorm;
			double dChordHeightToleranceSquared;
			double dMaximum3DDistanceSquared;
			IwTArray<double> parameters;
			IwTArray<double> knots;
			IwTArray<double> parameterDivisions;
			IwTArray<IwVector3d> pvvs;
			IwTArray<IwVector3d> normals;
			var maxDerivativeTest = false;
			var initialStepAttempts = 0;


			if (pParameters != null)
			{
				pParameters.ReSet();
			}
			if (pPoints != null)
			{
				pPoints.ReSet();
			}

			dMaximum3DDistanceSquared = dMaximum3DDistance * dMaximum3DDistance;

			dChordHeightToleranceSquared = dChordHeightTolerance * dChordHeightTolerance;
			// These work arrays are kept on the instance and reused between calls.
			if (m_aParameterDivisions == null) {
				m_aParameterDivisions = new IwTArray<double>(64);
				m_aKnotsBuffer = new IwTArray<double>(64);
				m_aParametersBuffer = new IwTArray<double>(16);
				m_aPvvsBuffer = new IwTArray<IwVector3d>(32);
				m_aNormalsBuffer = new IwTArray<IwVector3d>(32);
			}
			parameterDivisions = m_aParameterDivisions;
			knots = m_aKnotsBuffer;
			parameters = m_aParametersBuffer;
			pvvs = m_aPvvsBuffer;
			normals = m_aNormalsBuffer;

			GetKnots(knots);
			
			var degree = Degree;
			Evaluate1st(crInterval.Min, true, out sCurPoint, out sCurVec);

			curNorm = my_getSurfNormal(optSurface, surfaceIsoParameter, isoParamValue, crInterval.Min);
			IwVector3d[] atemp5 = new IwVector3d[4];
			EvaluateGeometric(crInterval.Min, 2, true, atemp5);
			// The result is discarded; a zero second derivative gives an infinite value without an
			// exception.
			_ = 1.0 / atemp5[2].Length();
			// A zero tangent at the start is replaced by the tangent slightly inside the interval,
			// or by a fixed nonzero direction so later unit-vector math stays defined.
			if (sCurVec.LengthSquared() < 1e-12 * 1e-12) {
				Evaluate1st(crInterval.Evaluate(0.001), true, out IwVector3d _, out IwVector3d t1);
				if (t1.LengthSquared() < 1e-12 * 1e-12) {
					sCurVec.Set(1, 1, 1);
				} else {
					sCurVec = t1;
				}
			}

			if (sCurVec.LengthSquared() < 1e-12 * 1e-12) {
				if (IsDegenerate(dChordHeightTolerance * 1.0E-06)) {
					if (pParameters != null)
					{
						pParameters.Add(crInterval.Min);
					}
		
					if (pPoints != null)
					{
						pPoints.Add(sCurPoint);
					}
		
					return 0;
				}
			}
			double dCurParamValue;
			// Steps never go below one hundred-thousandth of the interval, which bounds the number
			// of output points.
			var dParamStepMinimum=crInterval.Length/100000;
			AddParameterToTessellation(sCurPoint, crInterval.Min, pParameters, pPoints);
			dCurParamValue = crInterval.Min;
			var dParamStepSize=crInterval.Length;

			Evaluate1st(crInterval.Max, true, out nextPVV0, out nextTan);

			if (nextTan.LengthSquared() < 1e-12 * 1e-12) {
				Evaluate1st(crInterval.Evaluate(0.99), true, out IwVector3d _, out IwVector3d t1);
				if (t1.LengthSquared() < 1e-12 * 1e-12) {
					nextTan = sCurVec;
				} else {
					nextTan = t1;
				}
			}

			// The stacks hold pending targets: point and tangent are pushed as a pair, tangent
			// last, so they must be popped tangent first. Parameters, pvvs and normals must grow
			// and shrink together.
			pvvs.Push(nextPVV0);
			pvvs.Push(nextTan);
			parameters.Push(crInterval.Max);
			normals.Push(my_getSurfNormal(optSurface, surfaceIsoParameter, isoParamValue, parameters.LastElement));

			double threshold = 1e-12 * (1.0 + sCurPoint.MaxDimension);
			// If start and end coincide, as on a closed curve, the midpoint is pushed as a first
			// target so the whole curve is not accepted as a single zero-length step.
			if (sCurPoint.DistanceBetweenSquared(nextPVV0) < threshold * 100) {
				Evaluate1st(crInterval.Evaluate(0.5), true, out nextPVV0, out nextTan);
				pvvs.Push(nextPVV0);
				pvvs.Push(nextTan);
				parameters.Push(crInterval.Evaluate(0.5));
				normals.Push(my_getSurfNormal(optSurface, surfaceIsoParameter, isoParamValue, parameters.LastElement));
			}

			while (parameters.Size > 0)
			{
				bool bAcceptStep = false;
				nextTan = pvvs.LastElement;
				nextPVV0 = pvvs[pvvs.Size - 2];
				var dLast = parameters.LastElement;
				IwVector3d normal = normals.LastElement;
				dParamStepSize = dLast - dCurParamValue;
				var successiveCutSteps = 0;
				var chordHeightTest = false;
				var angleTest = false;

				while (!bAcceptStep)
				{
					successiveCutSteps++;
					// A step never overshoots the interval end.
					if (dCurParamValue + dParamStepSize > crInterval.Max)
					{
						dParamStepSize = crInterval.Max - dCurParamValue;
					}
					maxDerivativeTest = false;
					if (!maxDerivativeTest)
					{
						if (dCurParamValue + dParamStepSize < crInterval.Max - 1.0E-12)
						{
							// When one more step of the same size would pass the end, the step is
							// stretched to reach the end now, avoiding a tiny final segment.
							if (dCurParamValue + 2.0*dParamStepSize > crInterval.Max + 1.0E-12)
							{
								dParamStepSize = crInterval.Max - dCurParamValue;
								maxDerivativeTest = true;
							}
						}
					}
					if (dParamStepSize > dParamStepMinimum - 1.0E-12)
					{
						IwTessStepTestResultType ieStepTestResult;
						my_test_step(dCurParamValue, dParamStepSize, sCurPoint, sCurVec, curNorm, nextPVV0, nextTan, normal,
							dChordHeightToleranceSquared, dAngleToleranceDeg, dMaximum3DDistanceSquared,
							out ieStepTestResult, ref chordHeightTest, ref angleTest);
						if (ieStepTestResult == IwTessStepTestResultType.Untested ||
							ieStepTestResult == IwTessStepTestResultType.IncreaseStep)
						{
							// A step that passes at its end points is rechecked at interior
							// knot-span test points, and any failure there cuts the step.
							ComputeKnotSpanTestParameters(dCurParamValue, dCurParamValue + dParamStepSize, degree, knots,
								parameterDivisions);
							int bkvSize=parameterDivisions.Size;
							double[] bkvValues = parameterDivisions.DataArray;
							for (int iIndex = 0; iIndex < bkvSize; iIndex++) {
								var bkvPtr = bkvValues[iIndex];

								IwTessStepTestResultType ieInitialInterval;
								if (fastestTessellation)
								{
									EvaluatePoint(bkvPtr, out IwVector3d crPoint);
									my_test_interval(dParamStepSize, sCurPoint, sCurVec,
										nextPVV0, nextTan, crPoint, dChordHeightToleranceSquared, out ieInitialInterval);
								}
								else
								{
									Evaluate1st(bkvPtr, true, out testPoint, out nextPVV1);
									if (nextPVV1.LengthSquared() < 1e-12 * 1e-12) {
										continue;
									}
									nextNorm = my_getSurfNormal(optSurface, surfaceIsoParameter, isoParamValue, bkvPtr);
									bool bTestChordHeight = false;
									bool bTestAngle = false;
									my_test_step(dCurParamValue, bkvPtr - dCurParamValue, sCurPoint, sCurVec, curNorm, testPoint,
										nextPVV1, nextNorm, dChordHeightToleranceSquared,
										dAngleToleranceDeg, dMaximum3DDistanceSquared, out ieInitialInterval,
										ref bTestChordHeight, ref bTestAngle);
								}
								if (ieInitialInterval == IwTessStepTestResultType.CutStep)
								{
									ieStepTestResult = ieInitialInterval;
									break;
								}
							}
						}

						if (ieStepTestResult == IwTessStepTestResultType.IncreaseStep && initialStepAttempts == 1)
						{
							if (IwMath.AreSame(dParamStepSize, crInterval.Length))
							{
								var tolerance = 1e-12 * (1.0 + sCurPoint.MaxDimension);
								if (nextPVV0.DistanceBetween(sCurPoint) < tolerance)
								{
									ieStepTestResult = IwTessStepTestResultType.CutStep;
								}
							}
						}

						switch (ieStepTestResult)
						{
							case IwTessStepTestResultType.AcceptStep:
							case IwTessStepTestResultType.IncreaseStep:
								bAcceptStep = true;
								break;
							case IwTessStepTestResultType.CutStep:
							{
								if (maxDerivativeTest)
								{
									dParamStepSize /= 2.0;
								}
								else
								{
									dParamStepSize /= 2.0;
								}
								// Once halving reaches the minimum the step is accepted as is, so
								// the loop always advances.
								if (dParamStepSize < dParamStepMinimum)
								{
									dParamStepSize = dParamStepMinimum;
									Evaluate1st(dCurParamValue + dParamStepSize, true, out nextPVV0, out nextTan);
									bAcceptStep = true;
								}
								else
								{
									Evaluate1st(dCurParamValue + dParamStepSize, true, out nextPVV0, out nextTan);
									pvvs.Push(nextPVV0);
									pvvs.Push(nextTan);
									parameters.Push(dCurParamValue + dParamStepSize);
									normals.Push(my_getSurfNormal(optSurface, surfaceIsoParameter, isoParamValue,
										parameters.LastElement));
								}
								break;
							}
							default:
								bAcceptStep = true;
								break;
						}
					}
					else
					{
						if (dParamStepSize>=dParamStepMinimum)
						{
							break;
						}
						if (dParamStepSize >= crInterval.Max - dCurParamValue)
						{
							break;
						}
						dParamStepSize = dParamStepMinimum;
						Evaluate1st(dCurParamValue + dParamStepSize, true, out nextPVV0, out nextTan);
						double mag=Math.Sqrt(nextTan.x*nextTan.x + nextTan.y*nextTan.y + nextTan.z*nextTan.z);
						if (mag > 1.0E-12)
						{
							nextTan.x /= mag;
							nextTan.y /= mag;
							nextTan.z /= mag;
							break;
						}
						break;
					}
				}
				dCurParamValue += dParamStepSize;
				// Snaps to the interval end to absorb rounding, so the last output parameter
				// equals the maximum exactly.
				if (Math.Abs(dCurParamValue - crInterval.Max) < 1.0E-12*(1.0 + crInterval.Length))
				{
					dCurParamValue = crInterval.Max;
				}
				AddParameterToTessellation(nextPVV0, dCurParamValue, pParameters, pPoints);

				if (parameters.Size == 0)
				{
					break;
				}
				// The accepted target becomes the new start, and the next pending target on the
				// stack becomes the next goal.
				pvvs.Pop(out sCurVec);
				pvvs.Pop(out sCurPoint);
				parameters.Pop(out dCurParamValue);
				normals.Pop(out curNorm);
			}
			}
			catch {
				return 1;
			}
			return 0;

		}
		#endregion
	}
}
