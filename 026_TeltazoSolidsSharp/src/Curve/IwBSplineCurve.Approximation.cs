/*
 * Builds non-rational cubic B-spline approximations of circular arcs, point sets and existing
 * curves. ApproximateArc wraps the arc in an IwEllipse, and ConvertCircularArc splits its angle
 * range at multiples of 90 degrees with SplitAngleRange. Each piece is one cubic quarter arc in
 * axes rotated to its quadrant, trimmed by point projection (CreateArcSegment, CreateQuarterArc).
 * The pieces are joined, and ends off a quadrant boundary are snapped onto the exact arc.
 * ApproximatePoints and the first ApproximateNURBSCurveG2 refit with more control points until a
 * measured maximum distance meets the tolerance; ApproximatePoints measures through the parallel
 * CheckPointsCurveAccuracy. DampenKnotPointSpacing inserts knots where neighbouring spans differ
 * too much in chord length.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Teltazo.SolidsSharp.Core;
namespace Teltazo.SolidsSharp.Curve
{
	public partial class IwBSplineCurve : IwCurve
	{
		/// <summary>
		/// Approximates this rational curve by a non-rational cubic within dApproximationTol
		/// (ApproximateCurve over its distinct knots, so its breaks are kept).
		/// </summary>
		public void ApproximateRationalCurve(double dApproximationTol, out IwBSplineCurve rpNewCurve)
		{
			IwTArray<double> breaks = new IwTArray<double>();
			GetKnots(breaks);
			// The achieved deviation that ApproximateCurve reports is discarded, so callers get
			// only the new curve.
			ApproximateCurve(IwApproxAlgorithmType.Hermite, breaks, dApproximationTol, out double dAchieved, out rpNewCurve, false);
		}

		/// <summary>
		/// Debug consistency hook called before edits; checks nothing here, as for IwBSPlane.
		/// </summary>
		public virtual void AssertValid()
		{
		}

		/// <summary>
		/// Builds one quarter circle from center + radius*xDirection (angle 0) to center +
		/// radius*yDirection (angle 90) in the plane of the two directions. A direction is
		/// normalised only when longer than 1E-12, so a zero vector stays zero.
		/// </summary>
		private static void CreateQuarterArc(IwVector3d center, IwVector3d xDirection, IwVector3d yDirection, double radius, out IwBSplineCurve arc)
		{
			arc = null;
			if (xDirection.Length() > 1E-12)
			{
				xDirection.Unitize();
			}
			if (yDirection.Length() > 1E-12)
			{
				yDirection.Unitize();
			}
			double startAngle = IwMath.DegreesToRadians(0.0);
			double endAngle = IwMath.DegreesToRadians(90.0);
			IwVector3d startPoint = center + radius * xDirection * Math.Cos(startAngle) + radius * yDirection * Math.Sin(startAngle);
			IwVector3d endPoint = center + radius * xDirection * Math.Cos(endAngle) + radius * yDirection * Math.Sin(endAngle);
			// The two inner handles sit handleFactor*radius away from the end points, along the
			// tangent at each end.
			double handleFactor = 0.55191496;
			IwTArray<IwVector3d> controlPoints = new IwTArray<IwVector3d>();
			double midAngleDeg = 45.0;
			double midAngle = IwMath.DegreesToRadians(midAngleDeg);
			double normalAngle = IwMath.DegreesToRadians(midAngleDeg + 90.0);
			IwVector3d midRadial = xDirection * Math.Cos(midAngle) + yDirection * Math.Sin(midAngle);
			IwVector3d midNormal = xDirection * Math.Cos(normalAngle) + yDirection * Math.Sin(normalAngle);
			// Here midRadial = (x+y)/√2, midNormal = (-x+y)/√2 and sin 45 = cos 45 = 1/√2, so
			// startHandleDirection reduces to yDirection and endHandleDirection (next line)
			// reduces to xDirection. For radius 1 on unit x/y axes, the control points become
			// (1,0), (1,k), (k,1), (0,1) with k = handleFactor.
			IwVector3d startHandleDirection = midRadial * Math.Sin(midAngle) + midNormal * Math.Cos(midAngle);
			IwVector3d endHandleDirection = midRadial * Math.Sin(midAngle) - midNormal * Math.Cos(midAngle);
			IwVector3d startHandle = startPoint + handleFactor * radius * startHandleDirection;
			IwVector3d endHandle = endPoint + handleFactor * radius * endHandleDirection;
			controlPoints.Add(startPoint);
			controlPoints.Add(startHandle);
			controlPoints.Add(endHandle);
			controlPoints.Add(endPoint);
			// Two knots of multiplicity 4 with four control points give a clamped single-span
			// cubic on the parameter range [0,1].
			IwTArray<double> knots = new IwTArray<double>();
			knots.Add(0.0);
			knots.Add(1.0);
			IwTArray<int> multiplicities = new IwTArray<int>();
			multiplicities.Add(4);
			multiplicities.Add(4);
			IwBSplineCurve result = null;
			IwBSplineCurve.CreateCanonical(3, 3, controlPoints, IwBSplineCurveForm.Unspecified, multiplicities, knots, IwKnotType.UnspecifiedKnots, null, null, out result);
			IwAssert.NotNull(result);
			arc = result;
		}
		/// <summary>
		/// Maps an angle in degrees to quadrant 1 to 4. A start angle uses strict bounds and an end
		/// angle uses inclusive ones, so a boundary belongs to the quadrant the arc lies in: 90 is
		/// quadrant 2 as a start but quadrant 1 as an end. Angles outside the tested ranges
		/// (negative, at least 360 as a start, above 360 as an end) keep the default 1.
		/// </summary>
		private static int GetQuadrant(double angleDeg, bool isStart = true)
		{
			int result = 1;
			if (isStart)
			{
				if (angleDeg < 90.0)
				{
					result = 1;
				}
				else if (angleDeg < 180.0)
				{
					result = 2;
				}
				else if (angleDeg < 270.0)
				{
					result = 3;
				}
				else if (angleDeg < 360.0)
				{
					result = 4;
				}
			}
			else if (angleDeg <= 90.0)
			{
				result = 1;
			}
			else if (angleDeg <= 180.0)
			{
				result = 2;
			}
			else if (angleDeg <= 270.0)
			{
				result = 3;
			}
			else if (angleDeg <= 360.0)
			{
				result = 4;
			}
			return result;
		}
		/// <summary>
		/// Turns the frame axes by 90 degrees per quadrant past the first, so CreateQuarterArc,
		/// which runs from its x axis to its y axis, lands in the requested quadrant. For example,
		/// quadrant 2 uses (yAxis, -xAxis), whose quarter runs from 90 to 180 degrees. Any other
		/// quadrant number asserts and leaves both outputs default.
		/// </summary>
		private static void GetQuadrantAxes(int quadrant, IwVector3d xAxis, IwVector3d yAxis, out IwVector3d quadrantXAxis, out IwVector3d quadrantYAxis)
		{
			quadrantXAxis = default(IwVector3d);
			quadrantYAxis = default(IwVector3d);
			if (quadrant == 1)
			{
				quadrantXAxis = xAxis;
				quadrantYAxis = yAxis;
				return;
			}
			if (quadrant == 2)
			{
				quadrantXAxis = yAxis;
				quadrantYAxis = -1.0 * xAxis;
				return;
			}
			if (quadrant == 3)
			{
				quadrantXAxis = -1.0 * xAxis;
				quadrantYAxis = -1.0 * yAxis;
				return;
			}
			if (quadrant == 4)
			{
				quadrantXAxis = -1.0 * yAxis;
				quadrantYAxis = xAxis;
				return;
			}
			IwAssert.Fails();
		}
		/// <summary>
		/// Returns false when the angle lies within 1E-12 of 0, 90, 180, 270 or 360 degrees, where
		/// a quarter arc already ends, so no trimming or snapping is needed there; any other angle
		/// returns true.
		/// </summary>
		private static void IsOffQuadrantBoundary(double angleDeg, out bool isOffBoundary)
		{
			isOffBoundary = true;
			if (Math.Abs(angleDeg) <= 1E-12)
			{
				isOffBoundary = false;
				return;
			}
			if (Math.Abs(angleDeg - 90.0) <= 1E-12)
			{
				isOffBoundary = false;
				return;
			}
			if (Math.Abs(angleDeg - 180.0) <= 1E-12)
			{
				isOffBoundary = false;
				return;
			}
			if (Math.Abs(angleDeg - 270.0) <= 1E-12)
			{
				isOffBoundary = false;
				return;
			}
			if (Math.Abs(angleDeg - 360.0) <= 1E-12)
			{
				isOffBoundary = false;
			}
		}
		/// <summary>
		/// Builds the arc piece between two angles in one quadrant: the full quarter arc of the
		/// start angle's quadrant, trimmed at each end that is off a quadrant boundary. A span
		/// wider than 90 degrees, a failed projection or an empty trim range asserts and leaves
		/// segment null.
		/// </summary>
		private static void CreateArcSegment(IwAxis2Placement frame, double tolerance, double radius, double startAngleDeg, double endAngleDeg, out IwBSplineCurve segment)
		{
			segment = null;
			IwVector3d origin = frame.Origin;
			IwVector3d xAxis = frame.XAxis;
			IwVector3d yAxis = frame.YAxis;
			if (xAxis.Length() > 1E-12)
			{
				xAxis.Unitize();
			}
			if (yAxis.Length() > 1E-12)
			{
				yAxis.Unitize();
			}
			if (endAngleDeg - startAngleDeg > 90.0)
			{
				IwAssert.Fails();
				return;
			}
			double startAngle = IwMath.DegreesToRadians(startAngleDeg);
			double endAngle = IwMath.DegreesToRadians(endAngleDeg);
			IwVector3d quadrantXAxis;
			IwVector3d quadrantYAxis;
			IwBSplineCurve.GetQuadrantAxes(IwBSplineCurve.GetQuadrant(startAngleDeg, true), xAxis, yAxis, out quadrantXAxis, out quadrantYAxis);
			IwBSplineCurve result = null;
			IwBSplineCurve.CreateQuarterArc(origin, quadrantXAxis, quadrantYAxis, radius, out result);
			IwAssert.NotNull(result);
			bool trimStart;
			IwBSplineCurve.IsOffQuadrantBoundary(startAngleDeg, out trimStart);
			bool trimEnd;
			IwBSplineCurve.IsOffQuadrantBoundary(endAngleDeg, out trimEnd);
			if (trimStart | trimEnd)
			{
				// The exact arc points use the unrotated frame axes, because the angles are
				// measured from the frame's x axis. DropPoint then projects them onto the quarter
				// arc to get the trim parameters.
				IwVector3d startPoint = origin + radius * xAxis * Math.Cos(startAngle) + radius * yAxis * Math.Sin(startAngle);
				IwVector3d endPoint = origin + radius * xAxis * Math.Cos(endAngle) + radius * yAxis * Math.Sin(endAngle);
				IwExtent1d naturalInterval = result.NaturalInterval;
				double trimMin = naturalInterval.Min;
				double trimMax = naturalInterval.Max;
				if (trimStart)
				{
					bool startFound;
					double startParam;
					double startDistance;
					result.DropPoint(naturalInterval, startPoint, null, tolerance, null, out startFound, out startParam, out startDistance);
					if (!startFound)
					{
						IwAssert.Fails();
						return;
					}
					trimMin = startParam;
				}
				if (trimEnd)
				{
					bool endFound;
					double endParam;
					double endDistance;
					result.DropPoint(naturalInterval, endPoint, null, tolerance, null, out endFound, out endParam, out endDistance);
					if (!endFound)
					{
						IwAssert.Fails();
						return;
					}
					trimMax = endParam;
				}
				// For 30 to 60 degrees, both angles project to parameters inside the quarter arc's
				// interval, and the arc is trimmed to that range; an inverted or zero-length pair
				// is rejected here.
				if (trimMin >= trimMax)
				{
					IwAssert.Fails();
					return;
				}
				IwExtent1d range = new IwExtent1d(trimMin, trimMax);
				result.Trim(ref range);
			}
			segment = result;
		}
		/// <summary>
		/// Fills bounds with one (start, end) pair per segment, cutting at the next multiple of 90
		/// after each start. For example, 30 to 200 degrees with three segments gives (30,90),
		/// (90,180), (180,200). The last pair ends at endAngleDeg, and each later pair starts where
		/// the one before ended.
		/// </summary>
		private static void SplitAngleRange(double startAngleDeg, double endAngleDeg, int segmentCount, IwTArray<double> bounds)
		{
			bounds.ReSet();
			if (segmentCount == 1)
			{
				bounds.Add(startAngleDeg);
				bounds.Add(endAngleDeg);
				return;
			}
			double segmentStart = 0.0;
			double segmentEnd = 0.0;
			for (int i = 0; i < segmentCount; i++)
			{
				if (i == 0)
				{
					segmentStart = startAngleDeg;
				}
				// A start exactly on a boundary counts as the next quadrant, so after 90 the next
				// cut falls at 180.
				int quadrant = IwBSplineCurve.GetQuadrant(segmentStart, true);
				if (i == segmentCount - 1)
				{
					segmentEnd = endAngleDeg;
				}
				else if (quadrant == 1)
				{
					segmentEnd = 90.0;
				}
				else if (quadrant == 2)
				{
					segmentEnd = 180.0;
				}
				else if (quadrant == 3)
				{
					segmentEnd = 270.0;
				}
				bounds.Add(segmentStart);
				bounds.Add(segmentEnd);
				segmentStart = segmentEnd;
			}
		}
		/// <summary>
		/// Replaces one end control point of curve with point. Its neighbour moves to point +
		/// param*tangent, with param taken from LineClosestPoint for that neighbour, so the end leg
		/// lies on the tangent line. The changed array is copied back into
		/// curve.NurbsCurve.ControlPoints, so the curve passed in is modified in place.
		/// </summary>
		private static void SnapEndToTangent(IwBSplineCurve curve, IwVector3d point, IwVector3d tangent, bool atStart)
		{
			int count = curve.NurbsCurve.ControlPoints.Length;
			IwVector3d[] controlPoints = new IwVector3d[count];
			Array.Copy(curve.NurbsCurve.ControlPoints, controlPoints, count);
			if (atStart)
			{
				controlPoints[0] = point;
				double param = 0.0;
				IwGeometryUtilities.LineClosestPoint(point, tangent, controlPoints[1], out param);
				IwVector3d projected = point + param * tangent;
				controlPoints[1] = projected;
			}
			else
			{
				int length = controlPoints.Length;
				controlPoints[length - 1] = point;
				double param = 0.0;
				IwGeometryUtilities.LineClosestPoint(point, tangent, controlPoints[length - 2], out param);
				IwVector3d projected = point + param * tangent;
				controlPoints[length - 2] = projected;
			}
			Array.Copy(controlPoints, curve.NurbsCurve.ControlPoints, count);
		}
		/// <summary>
		/// Converts a circular IwEllipse arc to a single B-spline by building one segment per
		/// quadrant it touches and joining them. The radii must be equal and the angles must
		/// satisfy 0 &lt;= start &lt; end &lt;= 360; otherwise the call asserts and returns null.
		/// </summary>
		private static void ConvertCircularArc(IwEllipse arc, double tolerance, out IwBSplineCurve curve)
		{
			curve = null;
			IwAxis2Placement position = arc.Position;
			IwVector3d xAxis = position.XAxis;
			IwVector3d yAxis = position.YAxis;
			if (xAxis.Length() >= 1E-12)
			{
				xAxis.Unitize();
			}
			if (yAxis.Length() >= 1E-12)
			{
				yAxis.Unitize();
			}
			double xRadius = arc.XRadius;
			double yRadius = arc.YRadius;
			if (Math.Abs(xRadius - yRadius) > 1E-12)
			{
				IwAssert.Fails();
				return;
			}
			double startAngleInDegrees = arc.StartAngleInDegrees;
			double endAngleInDegrees = arc.EndAngleInDegrees;
			if (startAngleInDegrees >= endAngleInDegrees || startAngleInDegrees < 0.0 || endAngleInDegrees > 360.0)
			{
				IwAssert.Fails();
				return;
			}
			int startQuadrant = IwBSplineCurve.GetQuadrant(startAngleInDegrees, true);
			// The segment count is the number of quadrants touched. For 30 to 200,
			// GetQuadrant(30,true)=1 and GetQuadrant(200,false)=3, giving 3 segments; for 0 to 90
			// both calls give 1, so there is 1 segment.
			int segmentCount = IwBSplineCurve.GetQuadrant(endAngleInDegrees, false) - startQuadrant + 1;
			IwTArray<double> bounds = new IwTArray<double>();
			IwBSplineCurve.SplitAngleRange(startAngleInDegrees, endAngleInDegrees, segmentCount, bounds);
			IwTArray<IwBSplineCurve> segments = new IwTArray<IwBSplineCurve>();
			for (int i = 0; i < segmentCount; i++)
			{
				double segmentStart = bounds[2 * i];
				double segmentEnd = bounds[2 * i + 1];
				IwBSplineCurve segment = null;
				IwBSplineCurve.CreateArcSegment(position, tolerance, xRadius, segmentStart, segmentEnd, out segment);
				// A segment whose construction failed is left out of the join.
				if (segment != null)
				{
					segments.Add(segment);
				}
			}
			IwBSplineCurve joined = new IwBSplineCurve(segments[0]);
			int index = 1;
			while (index < segments.Size)
			{
				IwBSplineCurve next = segments[index];
				// Segments are appended in angle order, so the joined curve follows the arc from
				// the start angle to the end angle.
				joined.JoinWith(1, next, 0, false);
				index++;
			}
			bool snapStart;
			IwBSplineCurve.IsOffQuadrantBoundary(startAngleInDegrees, out snapStart);
			bool snapEnd;
			IwBSplineCurve.IsOffQuadrantBoundary(endAngleInDegrees, out snapEnd);
			// Ends off a quadrant boundary came from trimming by projection. They are reset to the
			// ellipse's exact end points and first derivatives.
			if (snapStart)
			{
				IwVector3d[] startDerivatives = new IwVector3d[2];
				arc.Evaluate(arc.NaturalInterval.Min, 1, true, startDerivatives);
				IwBSplineCurve.SnapEndToTangent(joined, startDerivatives[0], startDerivatives[1], true);
			}
			if (snapEnd)
			{
				IwVector3d[] endDerivatives = new IwVector3d[2];
				arc.Evaluate(arc.NaturalInterval.Max, 1, true, endDerivatives);
				IwBSplineCurve.SnapEndToTangent(joined, endDerivatives[0], -1.0 * endDerivatives[1], false);
			}
			curve = joined;
		}
		/// <summary>
		/// Builds a circle of radius dRadius in the frame's XY plane over the degree range, as an
		/// IwEllipse with equal radii, and converts it with ConvertCircularArc. The range must
		/// satisfy 0 &lt;= start &lt; end &lt;= 360, otherwise the call asserts and returns null.
		/// </summary>
		public static void ApproximateArc(int lDimensionOfResult, int? plOptNumberOfControlPoints, IwAxis2Placement crReferenceFrame, double dRadius, double dStartAngleDeg, double dEndAngleDeg, double dTolPercentRadius, out IwBSplineCurve rpCurve)
		{
			rpCurve = null;
			if (dStartAngleDeg < 0.0 || dEndAngleDeg > 360.0 || dStartAngleDeg >= dEndAngleDeg)
			{
				IwAssert.Fails();
				return;
			}
			IwPeriodicExtent1d interval = new IwPeriodicExtent1d(dStartAngleDeg, dEndAngleDeg);
			IwEllipse ellipse = new IwEllipse(crReferenceFrame.Origin, crReferenceFrame.XAxis, crReferenceFrame.YAxis, interval, dRadius, dRadius, lDimensionOfResult);
			IwAssert.NotNull(ellipse);
			// The projection tolerance is dRadius times dTolPercentRadius as given: radius 10 with
			// 0.001 gives 0.01.
			double tolerance = dRadius * dTolPercentRadius;
			IwBSplineCurve result = null;
			IwBSplineCurve.ConvertCircularArc(ellipse, tolerance, out result);
			IwAssert.NotNull(result);
			rpCurve = result;
		}
		/// <summary>
		/// Sets errDist to the largest distance from any test point to BSC;
		/// PointDistanceContext.MeasureRange measures the points in parallel. An empty point list
		/// yields 0.
		/// </summary>
		public static void CheckPointsCurveAccuracy(IwBSplineCurve BSC, IwTArray<IwVector3d> testPnts, out double errDist)
		{
			PointDistanceContext context = new PointDistanceContext();
			context.TestPoints = testPnts;
			context.Curve = BSC;
			errDist = 1.7976931348623158E+307;
			double maxDistance = 0.0;
			int size = context.TestPoints.Size;
			context.Distances = new IwTArray<double>();
			context.Distances.SetSize(size);
			int processorCount = Environment.ProcessorCount;
			// Ranges cover [0, max(1,size)) in chunks of size/ProcessorCount, at least 1: 1000
			// points on 8 processors give eight chunks of 125. Each chunk writes only its own
			// indices of Distances, which was sized beforehand.
			Parallel.ForEach<Tuple<int, int>>(Partitioner.Create(0, Math.Max(1, size), Math.Max(1, size / processorCount)), new Action<Tuple<int, int>, ParallelLoopState>(context.MeasureRange));
			foreach (double distance in context.Distances)
			{
				maxDistance = Math.Max(distance, maxDistance);
			}
			errDist = maxDistance;
			if (errDist == 1.7976931348623158E+307)
			{
				IwAssert.Fails();
			}
		}
		/// <summary>
		/// Fits a cubic to crPoints, starting at 4 control points and adding 2 per failed fit. It
		/// stops when the maximum point distance is at most pdOptTolerance, or returns the last fit
		/// after more than 20 attempts (the 21st uses 44 control points). A closed curve gets its
		/// first point appended when its ends are more than 1E-3 apart (squared distance 1E-6).
		/// </summary>
		public static void ApproximatePoints(IwTArray<IwVector3d> crPoints, IwCurveParameterizationType parameterizationType, int lDegree, IwVector3d? pOptStartTangent, IwVector3d? pOptEndTangent, bool bIsClosedCurve, double pdOptTolerance, out IwBSplineCurve rpNewCurve)
		{
			rpNewCurve = null;
			double dMaxError = pdOptTolerance;
			IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
			points.Append(crPoints);
			if (bIsClosedCurve)
			{
				IwVector3d firstElement = points.FirstElement;
				IwVector3d lastElement = points.LastElement;
				if (firstElement.DistanceBetweenSquared(lastElement) > 1E-06)
				{
					points.Add(firstElement);
				}
			}
			IwTArray<IwVector3d> tangents = new IwTArray<IwVector3d>();
			// End tangents are constrained only for open curves, and only when both are supplied.
			if (pOptStartTangent != null && pOptEndTangent != null && !bIsClosedCurve)
			{
				tangents.Add(pOptStartTangent.Value);
				tangents.Add(pOptEndTangent.Value);
			}
			int controlPointCount = 4;
			bool done = false;
			int maxIterations = 20;
			int iteration = 0;
			while (!done)
			{
				iteration++;
				IwBSplineCurve result = null;
				IwBSplineCurve.CreateApproximatingCurve(controlPointCount, parameterizationType, 3, 3, points, null, tangents, null, out result, false);
				IwAssert.NotNull(result);
				if (!bIsClosedCurve)
				{
					double error = 0.0;
					IwBSplineCurve.CheckPointsCurveAccuracy(result, points, out error);
					if (error <= dMaxError || iteration > maxIterations)
					{
						rpNewCurve = result;
						return;
					}
					controlPointCount += 2;
				}
				else
				{
					IwVector3d[] derivatives = new IwVector3d[2];
					IwExtent1d naturalInterval = result.NaturalInterval;
					result.Evaluate(naturalInterval.Min, 1, true, derivatives);
					IwVector3d startTangent = derivatives[1];
					result.Evaluate(naturalInterval.Max, 1, true, derivatives);
					IwVector3d endTangent = derivatives[1];
					// A closed fit whose start and end derivatives already agree is measured as it
					// is. Otherwise it is refitted with both ends constrained to their average
					// tangent, so the two ends share one tangent.
					if (startTangent.DistanceBetweenSquared(endTangent) <= 1E-12)
					{
						double error = 0.0;
						IwBSplineCurve.CheckPointsCurveAccuracy(result, points, out error);
						if (error <= dMaxError || iteration > maxIterations)
						{
							rpNewCurve = result;
							return;
						}
						controlPointCount += 2;
					}
					else
					{
						IwVector3d averageTangent = (startTangent + endTangent) / 2.0;
						// Tangents are reset to just the two averaged entries each time this branch
						// runs.
						tangents.ReSet();
						tangents.Add(averageTangent);
						tangents.Add(averageTangent);
						IwBSplineCurve closedResult = null;
						IwBSplineCurve.CreateApproximatingCurve(controlPointCount, parameterizationType, 3, 3, points, null, tangents, null, out closedResult, false);
						IwAssert.NotNull(closedResult);
						double error = 0.0;
						IwBSplineCurve.CheckPointsCurveAccuracy(closedResult, points, out error);
						if (error <= dMaxError || iteration > maxIterations)
						{
							rpNewCurve = closedResult;
							return;
						}
						controlPointCount += 2;
					}
				}
			}
		}
		/// <summary>
		/// Refits this curve with CurveReconstruction, using more control points each time, until
		/// CurveMaxDistanceBetween reports a deviation below dApproximationTol. The count rises
		/// once at the loop top and again after a failure. For lDegree 3 the fits use 5, 7, …, 19,
		/// then from 21 they step by 6, and from past 100 by 21. Once a failed count reaches 1000
		/// or more, the call asserts and returns null.
		/// </summary>
		public void ApproximateNURBSCurveG2(double dApproximationTol, int lDegree, IwCurveParameterizationType eParameterization, out IwBSplineCurve rpNewCurve)
		{
			rpNewCurve = null;
			bool done = false;
			IwExtent1d naturalInterval = this.NaturalInterval;
			int controlPointCount = lDegree + 1;
			while (!done)
			{
				controlPointCount++;
				IwBSplineCurve candidate = null;
				// The sample count grows with the control point count: 5 control points use 200 +
				// 20 = 220 samples.
				CurveReconstruction(IwCurveReconstructionType.ApproximatePoints, 1, true, 200 + 4 * controlPointCount, 0.0, 10.0, 0.0, lDegree, controlPointCount, eParameterization, out candidate);
				IwExtent1d candidateInterval = candidate.NaturalInterval;
				double maxDistance;
				this.CurveMaxDistanceBetween(naturalInterval, candidate, candidateInterval.Min, candidateInterval.Max, 100, null, out maxDistance);
				if (maxDistance < dApproximationTol)
				{
					rpNewCurve = candidate;
					return;
				}
				if (controlPointCount < 20)
				{
					controlPointCount++;
				}
				else if (controlPointCount < 100)
				{
					controlPointCount += 5;
				}
				else if (controlPointCount < 1000)
				{
					controlPointCount += 20;
				}
				else
				{
					IwAssert.Fails();
					return;
				}
			}
		}
		/// <summary>
		/// Samples this curve at minPoints parameters, then returns the curve that
		/// ReInterpolateCurve builds from this curve at dApproximationTol.
		/// </summary>
		public void ApproximateNURBSCurveG2(double dApproximationTol, int lDegree, IwCurveParameterizationType eParameterization, int minPoints, int maxPoints, out IwBSplineCurve rpNewCurve, out double achievedTolerance)
		{
			rpNewCurve = null;
			achievedTolerance = 0.0;
			rpNewCurve = null;
			IwExtent1d interval = this.NaturalInterval;
			IwTArray<IwVector3d> samplePoints = new IwTArray<IwVector3d>();
			IwTArray<double> sampleParams = new IwTArray<double>();
			IwTArray<IwVector3d> sampleTangents = new IwTArray<IwVector3d>();
			IwVector3d point;
			IwVector3d tangent;
			Evaluate1st(interval.Min, true, out point, out tangent);
			samplePoints.Add(point);
			sampleParams.Add(interval.Min);
			sampleTangents.Add(tangent);
			// For minPoints 5, step is 0.25, and the interior samples use interval.Evaluate(0.25),
			// (0.5) and (0.75) between the two end samples.
			double step = 1.0 / (minPoints - 1.0);
			int i = 1;
			while (i < minPoints - 1)
			{
				double parameter = i * step;
				Evaluate1st(interval.Evaluate(parameter), true, out point, out tangent);
				samplePoints.Add(point);
				sampleParams.Add(interval.Evaluate(parameter));
				sampleTangents.Add(tangent);
				i++;
			}
			Evaluate1st(interval.Max, true, out point, out tangent);
			samplePoints.Add(point);
			sampleParams.Add(interval.Max);
			sampleTangents.Add(tangent);
			IwBSplineCurve result = null;
			IwTArray<double> reachedTolerances = new IwTArray<double>();
			bool show = false;
			double toleranceFactor = 1.0;
			this.ReInterpolateCurve(this, dApproximationTol * toleranceFactor, out result, reachedTolerances, show);
			IwAssert.NotNull(result);
			rpNewCurve = result;
		}
		/// <summary>
		/// Inserts knots where the chord lengths of two neighbouring knot spans differ by more than
		/// dMaximumDeltaFactor, each new knot repeated lMultiplicityOfNewKnots times. It repeats on
		/// the refined curve until a pass adds no knots or 20 passes have run.
		/// </summary>
		public void DampenKnotPointSpacing(double dMaximumDeltaFactor, int lMultiplicityOfNewKnots)
		{
			this.AssertValid();
			IwTArray<double> newKnots = new IwTArray<double>();
			IwTArray<double> knots = new IwTArray<double>();
			int iteration = 0;
			bool done = false;
			while (!done)
			{
				iteration++;
				if (iteration > 20)
				{
					break;
				}
				newKnots.ReSet();
                this.GetKnots(knots);
				// Each triple of consecutive knots compares the chord from the first to the middle
				// knot with the chord from the middle to the last. With factor 2 and chords 3 and
				// 1, the midpoint of the first span is added. With chords 1 and 3, the midpoint of
				// the second span is added and the next triple is skipped, so that span is not
				// split twice in one pass.
				int i = 2;
				while (i < knots.Size)
				{
					double firstKnot = knots[i - 2];
					double middleKnot = knots[i - 1];
					double lastKnot = knots[i];
					IwVector3d firstPoint;
					this.EvaluatePoint(firstKnot, out firstPoint);
					IwVector3d middlePoint;
					this.EvaluatePoint(middleKnot, out middlePoint);
					IwVector3d lastPoint;
					this.EvaluatePoint(lastKnot, out lastPoint);
					double firstSpan = firstPoint.DistanceBetween(middlePoint);
					double secondSpan = middlePoint.DistanceBetween(lastPoint);
					if (firstSpan > dMaximumDeltaFactor * secondSpan)
					{
						double knot = (firstKnot + middleKnot) / 2.0;
						for (int j = 0; j < lMultiplicityOfNewKnots; j++)
						{
							newKnots.Add(knot);
						}
					}
					else
					{
						if (secondSpan > dMaximumDeltaFactor * firstSpan)
						{
							double knot = (middleKnot + lastKnot) / 2.0;
							for (int k = 0; k < lMultiplicityOfNewKnots; k++)
							{
								newKnots.Add(knot);
							}
							i++;
						}
					}
					i++;
				}
				if (newKnots.Size == 0)
				{
					break;
				}
				// Knots are inserted only after the whole pass, so every triple in a pass reads
				// the same knot list.
				InsertKnots(newKnots);
			}
		}
		private sealed partial class PointDistanceContext
		{
			/// <summary>
			/// Shared by all parallel workers, which only read it.
			/// </summary>
			public IwTArray<IwVector3d> TestPoints;
			public IwBSplineCurve Curve;
			/// <summary>
			/// Must already hold one slot per test point; each worker writes only the indices of
			/// its own range.
			/// </summary>
			public IwTArray<double> Distances;

			/// <summary>
			/// Fills Distances[i] with the distance from TestPoints[i] to Curve for i in [Item1, Item2).
			/// </summary>
			public void MeasureRange(Tuple<int, int> range, ParallelLoopState state)
			{
				// The loop also stops at TestPoints.Size, because for an empty list the partition
				// still yields the range [0,1).
				for (int i = range.Item1; i < range.Item2 && i < TestPoints.Size; i++)
				{
					// Each distance comes from DropOrClosestPoint with a 1E-06 tolerance; the
					// parameter found is not used.
					Curve.DropOrClosestPoint(TestPoints[i], 1E-06, out double dParameter, out double dDistance);
					Distances[i] = dDistance;
				}
			}
		}
	}
}
