/*
 * Represents an elliptical arc in space as origin + XRadius·cos(t)·X + YRadius·sin(t)·Y, with the
 * angle t in degrees on a periodic interval whose period is 360. Evaluation, inversion, reversal
 * and transforms all read or rewrite the same state: the placement m_vPosition, the two radii and
 * the angular interval m_vAnalInterval. Point dropping and intersection with lines and other
 * ellipses have closed-form fast paths only when the radii match, that is, for a circle. Otherwise
 * they return early, either with false or with rbNeedsMoreIntersections left true. The fast paths
 * find candidate points geometrically, then confirm them with GlobalPointSolve,
 * LocalPropertyAnalysis or LocalCurveSolve before adding solutions.
 */
using Teltazo.SolidsSharp.Core;
using System;

namespace Teltazo.SolidsSharp.Curve
{
	[Serializable]
	public class IwEllipse : IwAnalyticCurve
	{
		/// <summary>
		/// Semi-axis length along m_vPosition.XAxis; Evaluate, EvaluatePoint and STEPInversion pair
		/// it with cosine of the angle.
		/// </summary>
		private double m_dRadiusAtXAxis;

		/// <summary>
		/// Semi-axis length along m_vPosition.YAxis; it is paired with sine of the angle.
		/// </summary>
		private double m_dRadiusAtYAxis;

		
		public IwEllipse(IwEllipse crSource)
			: base(crSource)
		{
			m_dRadiusAtXAxis = crSource.m_dRadiusAtXAxis;
			m_dRadiusAtYAxis = crSource.m_dRadiusAtYAxis;
		}

		public IwEllipse(IwVector3d crCenter, IwVector3d crXAxis, IwVector3d crYAxis, IwPeriodicExtent1d crAnalDomain, double dRadiusAtXAxis, double dRadiusAtYAxis, int lDimension)
			: base(lDimension, crCenter, crXAxis, crYAxis)
		{
			// Domain length may not exceed one period, and both radii must stay above 1e-12, so
			// the divisions in STEPInversion never see a zero radius.
			IwAssert.IsTrue(crAnalDomain.GetLength() <= 360.0);
			IwAssert.IsTrue(dRadiusAtXAxis > 1E-12);
			IwAssert.IsTrue(dRadiusAtYAxis > 1E-12);
			m_vAnalInterval = crAnalDomain;
			m_vAnalInterval.IsPeriodic = true;
			m_vAnalInterval.Period = 360.0;
			// A domain within 1e-12 of 360 degrees is flagged as a full period; for example [0,
			// 360] is flagged, [0, 359.9] is not.
			if (Math.Abs(crAnalDomain.GetLength() - 360.0) < 1E-12)
			{
				m_vAnalInterval.IsFullPeriod = true;
			}
			m_dRadiusAtXAxis = dRadiusAtXAxis;
			m_dRadiusAtYAxis = dRadiusAtYAxis;
		}

		public override void Copy(out IwCurve rpNewCurve)
		{
			IwEllipse newCurve = new IwEllipse(this);
			rpNewCurve = newCurve;
		}

		public static void CreateCanonical(IwAxis2Placement crOrigin, double dRadius1, double dRadius2, out IwBSEllipse rpNewEllipse)
		{
			// Always builds the full 0–360 degree ellipse in three dimensions, as a B-spline
			// ellipse rather than an analytic one.
			rpNewEllipse = new IwBSEllipse(crOrigin.Origin, crOrigin.XAxis, crOrigin.YAxis, new IwExtent1d(0.0, 360.0), dRadius1, dRadius2, 3, null);
		}

		public override bool DropPointFast(IwExtent1d crInterval, IwSolverOperationType eSolverOperation, IwVector3d crTestPoint, IwVector3d? cpOptInteriorPointingVector, double dDistanceTolerance, double? cpdOptTargetDistance, IwSolutionRequestedType eSolutionRequested, IwSolutionArray rSolutions)
		{
			// Ray firing, non-circular ellipses and any operation other than Minimize or Drop
			// return false before rSolutions is reset, so the caller's array is left untouched.
			if (eSolverOperation == IwSolverOperationType.RayFire)
			{
				return false;
			}
			if (!(this is IwCircle))
			{
				if (!IsCircle())
				{
					return false;
				}
			}
			if (eSolverOperation != IwSolverOperationType.Minimize && eSolverOperation != IwSolverOperationType.Drop)
			{
				return false;
			}
			rSolutions.ReSet();
			double[] adSolutionsDeg = new double[2];
			// Angles of the test point around the axis come back as zero, one or two candidates;
			// two appear only when the point lies near the 0/360 seam of a near-full circle.
			TransformPointToStartPlane(crTestPoint, dDistanceTolerance, default(IwVector3d), out int lNumSolutions, ref adSolutionsDeg);
			if (lNumSolutions == 2)
			{
				// With a seam pair, the interior-pointing vector picks a side: a positive
				// component along the Y axis keeps the first angle, a negative one keeps the
				// second, and a near-zero one keeps both.
				if (cpOptInteriorPointingVector.HasValue)
				{
					double dotProduct = cpOptInteriorPointingVector.Value.Dot(m_vPosition.YAxis);
					if (dotProduct > 1E-06)
					{
						lNumSolutions = 1;
					}
					else if (dotProduct < -1E-06)
					{
						lNumSolutions = 1;
						adSolutionsDeg[0] = adSolutionsDeg[1];
					}
				}
			}
			// No angle means the point lies on the circle's axis, where every curve point is
			// equally far, so the arc's start and end angles are used as the two candidates.
			if (lNumSolutions == 0)
			{
				adSolutionsDeg[0] = StartAngleInDegrees;
				adSolutionsDeg[1] = EndAngleInDegrees;
				lNumSolutions = 2;
			}
			for (int i = 0; i < lNumSolutions; i++)
			{
				// Each candidate is clamped to the requested interval, refined by point inversion,
				// and clamped again because the refined parameter may leave the interval.
				double dParameter = crInterval.ClampValue(adSolutionsDeg[i]);
				IwVector3d[] aPointAndDerivatives = new IwVector3d[2];
				Evaluate(dParameter, 0, bFromLeft: true, aPointAndDerivatives);
				IwSolution rLocalSolution = default(IwSolution);
				LocalPropertyAnalysis(crInterval, IwCurvePropertyType.PointInversion, dParameter, 0.0, aPointAndDerivatives, out bool rbStatus, ref rLocalSolution);
				if (rbStatus)
				{
					dParameter = rLocalSolution.m_vStart[0];
				}
				dParameter = crInterval.ClampValue(dParameter);
				EvaluatePoint(dParameter, out IwVector3d rPoint);
				double dDistance = rPoint.DistanceBetween(crTestPoint);
				if (eSolverOperation == IwSolverOperationType.Minimize)
				{
					// Minimize drops candidates farther than the optional target distance plus
					// tolerance; without a target every candidate is kept.
					if (cpdOptTargetDistance.HasValue && dDistance > cpdOptTargetDistance.Value + dDistanceTolerance)
					{
						continue;
					}
					IwSolution rNewSolution = default(IwSolution);
					rNewSolution.m_eSolutionType = IwSolutionType.SingleValue;
					rNewSolution.m_lNumObjects = 1;
					rNewSolution.m_apObjects[0] = this;
					rNewSolution.m_apNodes[0] = null;
					rNewSolution.m_lNumVariables = 1;
					rNewSolution.m_vStart.m_dSolutionValue = dDistance;
					rNewSolution.m_vStart[0] = dParameter;
					rSolutions.Add(rNewSolution);
				}
				else if (eSolverOperation == IwSolverOperationType.Drop && !(dDistance > dDistanceTolerance))
				{
					IwSolution rNewSolution2 = default(IwSolution);
					rNewSolution2.m_eSolutionType = IwSolutionType.SingleValue;
					rNewSolution2.m_lNumObjects = 1;
					rNewSolution2.m_apObjects[0] = this;
					rNewSolution2.m_apNodes[0] = null;
					rNewSolution2.m_lNumVariables = 1;
					rNewSolution2.m_vStart.m_dSolutionValue = dDistance;
					rNewSolution2.m_vStart[0] = dParameter;
					rSolutions.Add(rNewSolution2);
				}
			}
			// FirstOrBest truncation keeps whichever solution was added first, not the closest
			// one.
			if (eSolutionRequested == IwSolutionRequestedType.FirstOrBest && rSolutions.Size > 1)
			{
				rSolutions.SetSize(1);
			}
			return true;
		}

		public override void ReverseParameterization(IwExtent1d crOldInterval, ref IwExtent1d rNewInterval)
		{
			// Negating the Y axis and mapping each angle t to 360 − t keeps the same points. For
			// example, t = 30 with the old Y gives a·cos30·X + b·sin30·Y, and t = 330 with −Y
			// gives the same sum; the interval [30, 90] becomes [270, 330].
			m_vPosition.SetCanonical(m_vPosition.Origin, m_vPosition.XAxis, -m_vPosition.YAxis);
			m_vAnalInterval.SetMinMax(360.0 - m_vAnalInterval.Max, 360.0 - m_vAnalInterval.Min);
			rNewInterval = new IwExtent1d(360.0 - crOldInterval.Max, 360.0 - crOldInterval.Min);
		}

		public override void EditParameterization(IwExtent1d crNewParameterization)
		{
			// Reparameterization is not supported: only the current interval, compared with
			// IwMath.AreSame, passes; any other interval fails the assertion and nothing is
			// changed.
			if (!IwMath.AreSame(m_vAnalInterval.Min, crNewParameterization.Min) || !IwMath.AreSame(m_vAnalInterval.Max, crNewParameterization.Max))
			{
				IwAssert.Fails();
			}
		}

		public override void Evaluate(double dParameter, int lNumDerivatives, bool bFromLeft, IwVector3d[] aPointAndDerivatives)
		{
			// Parameters outside the angular interval are clamped to its nearest end rather than
			// wrapped by the period.
			if (!m_vAnalInterval.ContainsValue(dParameter))
			{
				dParameter = m_vAnalInterval.ClampValue(dParameter);
			}
			IwMath.ComputeCosAndSin(dParameter, out double dCosine, out double dSine);
			aPointAndDerivatives[0] = m_vPosition.Origin + m_dRadiusAtXAxis * dCosine * m_vPosition.XAxis + m_dRadiusAtYAxis * dSine * m_vPosition.YAxis;
			double dFactor = 1.0;
			// Derivatives are taken with respect to degrees, so order i gains the factor (π/180)^i
			// through dFactor.
			double dDegToRad = (Math.PI / 180.0);
			// The cosine coefficient for derivative order i is entry i % 4 and the sine
			// coefficient is entry (i + 3) % 4. At order 1 that gives −sin·a·X + cos·b·Y.
			// aPointAndDerivatives must hold at least lNumDerivatives + 1 entries.
			double[] adCosSinTable = new double[4]
			{
				dCosine,
				-dSine,
				-dCosine,
				dSine
			};
			for (int i = 1; i <= lNumDerivatives; i++)
			{
				dFactor *= dDegToRad;
				// Example: a = 2, b = 1, t = 90 gives the point origin + Y and first derivative
				// (π/180)·(−2·X).
				aPointAndDerivatives[i] = dFactor * (m_dRadiusAtXAxis * adCosSinTable[i % 4] * m_vPosition.XAxis + m_dRadiusAtYAxis * adCosSinTable[(i + 3) % 4] * m_vPosition.YAxis);
			}
		}

		public override void EvaluatePoint(double dParameter, out IwVector3d rPoint)
		{
			if (!m_vAnalInterval.ContainsValue(dParameter))
			{
				dParameter = m_vAnalInterval.ClampValue(dParameter);
			}
			IwMath.ComputeCosAndSin(dParameter, out double dCosine, out double dSine);
			rPoint = m_vPosition.Origin + m_dRadiusAtXAxis * dCosine * m_vPosition.XAxis + m_dRadiusAtYAxis * dSine * m_vPosition.YAxis;
		}

		public void GetCanonical(ref IwAxis2Placement rOrigin, out double rdRadius1, out double rdRadius2)
		{
			// Returns the placement itself together with both radii, in the same order the
			// constructor takes them.
			rOrigin = m_vPosition;
			rdRadius1 = m_dRadiusAtXAxis;
			rdRadius2 = m_dRadiusAtYAxis;
		}

		public override int Degree => 2;

		public double StartAngleInDegrees => m_vAnalInterval.Min;

		public double EndAngleInDegrees => m_vAnalInterval.Max;

		public override IwBSplineCurve GetNURBS(bool bAnalytic)
		{
			IwBSplineCurve rpNewCurve = null;
			// The analytic branch rebuilds an exact B-spline ellipse over the current angular
			// interval; the other branch fits a curve through 41 points sampled at uniform
			// fractions of NaturalInterval.
			if (bAnalytic)
			{
				rpNewCurve = new IwBSEllipse(m_vPosition.Origin, m_vPosition.XAxis, m_vPosition.YAxis, new IwExtent1d(m_vAnalInterval.Min, m_vAnalInterval.Max), m_dRadiusAtXAxis, m_dRadiusAtYAxis, 3, null);
			}
			else
			{
				int lNumSegments = 40;
				IwTArray<IwVector3d> samplePoints = new IwTArray<IwVector3d>(lNumSegments + 1);
				for (int i = 0; i <= lNumSegments; i++)
				{
					EvaluatePoint(NaturalInterval.Evaluate(i / (double)lNumSegments), out IwVector3d rPoint);
					samplePoints.Add(rPoint);
				}
				IwTArray<IwVector3d> iwTArray2 = new IwTArray<IwVector3d>(0);
				IwBSplineCurve.CreateApproximatingCurve(lNumSegments, IwCurveParameterizationType.Uniform, 3, 3, samplePoints, null, iwTArray2, null, out rpNewCurve, false);
			}
			// Both branches then force the result onto the analytic interval, so parameters match
			// this curve's degrees.
			rpNewCurve.EditParameterization(new IwExtent1d(m_vAnalInterval.Min, m_vAnalInterval.Max));
			return rpNewCurve;
		}

		public double XRadius
		{
			get
			{
				return m_dRadiusAtXAxis;
			}
			set
			{
				// The pre-edit notification goes out before the radius changes; the new value is
				// not checked against the 1e-12 bound the constructor enforces.
				Notify(IwNotifyOperation.PreEditNotification, null, null);
				m_dRadiusAtXAxis = value;
			}
		}

		public double YRadius
		{
			get
			{
				return m_dRadiusAtYAxis;
			}
			set
			{
				Notify(IwNotifyOperation.PreEditNotification, null, null);
				m_dRadiusAtYAxis = value;
			}
		}

		public override void IntersectWithEllipse(IwExtent1d crInterval, IwEllipse crOtherCurve, IwExtent1d crOtherInterval, double dDistanceTolerance, out bool rbNeedsMoreIntersections, IwSolutionArray rSolutions)
		{
			rSolutions.ReSet();
			rbNeedsMoreIntersections = true;
			// Solutions are reset and rbNeedsMoreIntersections is left true when either ellipse is
			// not a circle or in the cases below that return early.
			if (!IsCircle())
			{
				return;
			}
			if (!crOtherCurve.IsCircle())
			{
				return;
			}
			// An ellipse compared with itself gives no solutions and no further work.
			if (this == crOtherCurve)
			{
				rbNeedsMoreIntersections = false;
				return;
			}
			IwVector3d zAxis = m_vPosition.ZAxis;
			IwVector3d origin = m_vPosition.Origin;
			IwVector3d otherZAxis = crOtherCurve.m_vPosition.ZAxis;
			IwVector3d otherOrigin = crOtherCurve.m_vPosition.Origin;
			int lNumCircleIntersections;
			IwVector3d[] avCircleIntersectPoints = new IwVector3d[4];
			bool bTiltedPlanes = false;
			double dAbsNormalDot = zAxis.Dot(otherZAxis);
			if (dAbsNormalDot < 0.0)
			{
				dAbsNormalDot = 0.0 - dAbsNormalDot;
			}
			// Normals that are not exactly parallel, but whose absolute dot product is within
			// 0.17364817766693036 of 1, return early; only clearly tilted planes continue.
			if (Math.Abs(dAbsNormalDot - 1.0) > 1E-12)
			{
				if (Math.Abs(dAbsNormalDot - 1.0) < 0.17364817766693036)
				{
					return;
				}
				bool bPlanesIntersect = IwGeometryUtilities.IntersectTwoPlanes(origin, zAxis, otherOrigin, otherZAxis, out IwVector3d rPointInPlanes, out IwVector3d rIntersectDirection);
				double[] adIntersectionParameters = new double[4];
				// For tilted planes the candidates are where the planes' common line meets this
				// circle, found with ten times the tolerance; these are then checked against the
				// other circle below.
				IwGeometryUtilities.LineCoPlanarCircleIntersect(rPointInPlanes, rIntersectDirection, origin, zAxis, XRadius, dDistanceTolerance * 10.0, out lNumCircleIntersections, adIntersectionParameters);
				if (lNumCircleIntersections == 0)
				{
					rbNeedsMoreIntersections = false;
					return;
				}
				for (int i = 0; i < lNumCircleIntersections; i++)
				{
					avCircleIntersectPoints[i] = rPointInPlanes + adIntersectionParameters[i] * rIntersectDirection;
				}
				bTiltedPlanes = true;
			}
			else
			{
				// Parallel planes count only if the other origin lies in this plane within
				// tolerance; parallel but offset planes return with more intersections still
				// needed.
				IwGeometryUtilities.PointProjectToPlane(otherOrigin, origin, zAxis, out IwVector3d rProjectedPoint);
				if (rProjectedPoint.DistanceBetween(otherOrigin) > dDistanceTolerance)
				{
					return;
				}
				IwGeometryUtilities.CircleCoPlanarCircleIntersect(zAxis, origin, XRadius, otherOrigin, crOtherCurve.XRadius, dDistanceTolerance, out lNumCircleIntersections, avCircleIntersectPoints);
				if (lNumCircleIntersections == 0)
				{
					rbNeedsMoreIntersections = false;
					return;
				}
				// More than two coplanar hits are taken to mean the circles overlap, so
				// GlobalCoincidenceChecker fills rSolutions instead.
				if (lNumCircleIntersections > 2)
				{
					GlobalCoincidenceChecker(crInterval, crOtherCurve, crOtherInterval, dDistanceTolerance, out bool rbCoincident, rSolutions);
					rbNeedsMoreIntersections = false;
					return;
				}
			}
			// Work arrays come from the shared recycle pool and go back in finally, even if a
			// solver throws.
			IwSolutionArray solution = IwSolutionArray.RecycleSolution();
			IwSolutionArray otherSolutions = IwSolutionArray.RecycleSolution();
			try
			{
				for (int j = 0; j < lNumCircleIntersections; j++)
				{
					// Each candidate point must project onto both curves within ten times the
					// tolerance; every pairing of the projections is then tested.
					GlobalPointSolve(crInterval, IwSolverOperationType.Intersect, avCircleIntersectPoints[j], dDistanceTolerance * 10.0, null, null, IwSolutionRequestedType.All, solution);
					if (solution.Size != 0)
					{
						crOtherCurve.GlobalPointSolve(crOtherInterval, IwSolverOperationType.Intersect, avCircleIntersectPoints[j], dDistanceTolerance * 10.0, null, null, IwSolutionRequestedType.All, otherSolutions);
						if (otherSolutions.Size == 0)
						{
							continue;
						}
						for (int k = 0; k < solution.Size; k++)
						{
							for (int l = 0; l < otherSolutions.Size; l++)
							{
								IwSolution rSolution = default(IwSolution);
								rSolution.m_apObjects[0] = this;
								rSolution.m_apObjects[1] = crOtherCurve;
								rSolution.m_lNumObjects = 2;
								rSolution.m_lNumVariables = 2;
								rSolution.m_eSolutionType = IwSolutionType.SingleValue;
								rSolution.m_vStart[0] = solution[k].m_vStart[0];
								rSolution.m_vStart[1] = otherSolutions[l].m_vStart[0];
								EvaluatePoint(rSolution.m_vStart[0], out IwVector3d rPoint);
								crOtherCurve.EvaluatePoint(rSolution.m_vStart[1], out IwVector3d rOtherPoint);
								double dDistance = rPoint.DistanceBetween(rOtherPoint);
								// Only tilted-plane pairs whose gap lies between tolerance/100 and
								// ten times the tolerance are polished by a two-curve
								// minimization. The result replaces the pair only when it falls
								// below the tolerance.
								if (dDistance < dDistanceTolerance * 10.0 && dDistance > dDistanceTolerance / 100.0 && bTiltedPlanes)
								{
									IwSolution rGuess = default(IwSolution);
									LocalCurveSolve(crInterval, crOtherCurve, crOtherInterval, IwSolverOperationType.Minimize, dDistanceTolerance, dDistance, null, rSolution.m_vStart[0], rSolution.m_vStart[1], out bool rbCalcStatus, ref rGuess);
									if (rbCalcStatus && rGuess.m_vStart.m_dSolutionValue < dDistanceTolerance)
									{
										dDistance = rGuess.m_vStart.m_dSolutionValue;
										rSolution.m_vStart[0] = rGuess.m_vStart[0];
										rSolution.m_vStart[1] = rGuess.m_vStart[1];
									}
								}
								// Only pairs closer than dDistanceTolerance are reported, with
								// that distance as the solution value.
								if (dDistance < dDistanceTolerance)
								{
									rSolution.m_vStart.m_dSolutionValue = dDistance;
									rSolutions.Add(rSolution);
								}
							}
						}
					}
				}
			}
			finally
			{
				IwSolutionArray.RecycleSolution(solution);
				IwSolutionArray.RecycleSolution(otherSolutions);
			}
			rbNeedsMoreIntersections = false;
		}

		public override void IntersectWithLine(IwExtent1d crInterval, IwLine crOtherCurve, IwExtent1d crOtherInterval, double dDistanceTolerance, out bool rbNeedsMoreIntersections, IwSolutionArray rSolutions)
		{
			rSolutions.ReSet();
			rbNeedsMoreIntersections = true;
			if (!IsCircle())
			{
				return;
			}
			IwVector3d zAxis = m_vPosition.ZAxis;
			IwVector3d origin = m_vPosition.Origin;
			// The line is reduced to the segment covering its interval, so parameters 0 to 1 along
			// vrA span exactly that segment.
			crOtherCurve.EvaluatePoint(crOtherInterval.Min, out IwVector3d rLineStart);
			crOtherCurve.EvaluatePoint(crOtherInterval.Max, out IwVector3d rLineEnd);
			IwVector3d vrA = rLineEnd - rLineStart;
			int lNumCircleIntersections;
			IwVector3d[] avCircleIntersectPoints = new IwVector3d[4];
			bool bRefine = false;
			// Length tolerance scales with the start point's size; for a start point whose largest
			// coordinate is 1000 it is about 1.001e-9.
			double dLengthTol = 1E-12 * (1.0 + rLineStart.MaxDimension);
			double dCosToNormal;
			if (vrA.LengthSquared() < dLengthTol * dLengthTol)
			{
				// A degenerate segment gets a cosine far above the threshold, which forces the
				// transverse branch.
				dCosToNormal = 1.7976931348623158E+307;
			}
			else
			{
				IwVector3d x = vrA;
				x.Unitize();
				dCosToNormal = zAxis.Dot(x);
			}
			// A line clearly crossing the plane has one candidate, its plane intersection point,
			// and that candidate is always refined.
			if (Math.Abs(dCosToNormal) > 0.17364817766693036)
			{
				if (!IwGeometryUtilities.LinePlaneIntersect(rLineStart, vrA, origin, zAxis, out double rdAParameter, out bool rbIsParallel))
				{
					IwAssert.Fails();
				}
				if (rbIsParallel)
				{
					IwAssert.Fails();
				}
				lNumCircleIntersections = 1;
				avCircleIntersectPoints[0] = rLineStart + rdAParameter * vrA;
				bRefine = true;
			}
			else
			{
				// A line almost in the plane is still refined unless it is parallel to within
				// 1e-6.
				if (Math.Abs(dCosToNormal) > 1E-06)
				{
					bRefine = true;
				}
				IwGeometryUtilities.PointProjectToPlane(rLineStart, origin, zAxis, out IwVector3d rProjectedPointInPlane);
				IwGeometryUtilities.VectorProjectToPlane(vrA, zAxis, out IwVector3d vrVectorInPlane);
				// A projected direction this short means the line runs along the normal, so no
				// in-plane intersection is computed and more intersections are still needed.
				if (vrVectorInPlane.LengthSquared() < 1E-24)
				{
					rbNeedsMoreIntersections = true;
					return;
				}
				double[] adIntersectionParameters = new double[4];
				// The line's projection onto the circle's plane is intersected with the circle
				// using ten times the tolerance, giving up to two candidates.
				IwGeometryUtilities.LineCoPlanarCircleIntersect(rProjectedPointInPlane, vrVectorInPlane, origin, zAxis, XRadius, dDistanceTolerance * 10.0, out lNumCircleIntersections, adIntersectionParameters);
				if (lNumCircleIntersections == 0)
				{
					rbNeedsMoreIntersections = false;
					return;
				}
				for (int i = 0; i < lNumCircleIntersections; i++)
				{
					avCircleIntersectPoints[i] = rProjectedPointInPlane + adIntersectionParameters[i] * vrVectorInPlane;
				}
			}
			IwSolutionArray circleSolutions = IwSolutionArray.RecycleSolution();
			IwSolutionArray lineSolutions = IwSolutionArray.RecycleSolution();
			try
			{
				for (int j = 0; j < lNumCircleIntersections; j++)
				{
					// Unlike the ellipse case, the line is solved first, so the circle is only
					// searched for candidates that lie on the line segment.
					crOtherCurve.GlobalPointSolve(crOtherInterval, IwSolverOperationType.Intersect, avCircleIntersectPoints[j], dDistanceTolerance * 10.0, null, null, IwSolutionRequestedType.All, lineSolutions);
					if (lineSolutions.Size != 0)
					{
						GlobalPointSolve(crInterval, IwSolverOperationType.Intersect, avCircleIntersectPoints[j], dDistanceTolerance * 10.0, null, null, IwSolutionRequestedType.All, circleSolutions);
						if (circleSolutions.Size == 0)
						{
							continue;
						}
						for (int k = 0; k < circleSolutions.Size; k++)
						{
							for (int l = 0; l < lineSolutions.Size; l++)
							{
								IwSolution rSolution = default(IwSolution);
								rSolution.m_apObjects[0] = this;
								rSolution.m_apObjects[1] = crOtherCurve;
								rSolution.m_lNumObjects = 2;
								rSolution.m_lNumVariables = 2;
								rSolution.m_eSolutionType = IwSolutionType.SingleValue;
								rSolution.m_vStart[0] = circleSolutions[k].m_vStart[0];
								rSolution.m_vStart[1] = lineSolutions[l].m_vStart[0];
								EvaluatePoint(rSolution.m_vStart[0], out IwVector3d rCirclePoint);
								crOtherCurve.EvaluatePoint(rSolution.m_vStart[1], out IwVector3d rLinePoint);
								double dDistance = rCirclePoint.DistanceBetween(rLinePoint);
								// Refinement follows the same distance window as the ellipse case,
								// gated by bRefine instead of bTiltedPlanes.
								if (dDistance < dDistanceTolerance * 10.0 && dDistance > dDistanceTolerance / 100.0 && bRefine)
								{
									IwSolution rGuess = default(IwSolution);
									LocalCurveSolve(crInterval, crOtherCurve, crOtherInterval, IwSolverOperationType.Minimize, dDistanceTolerance, dDistance, null, rSolution.m_vStart[0], rSolution.m_vStart[1], out bool rbCalcStatus, ref rGuess);
									if (rbCalcStatus && rGuess.m_vStart.m_dSolutionValue < dDistanceTolerance)
									{
										dDistance = rGuess.m_vStart.m_dSolutionValue;
										rSolution.m_vStart[0] = rGuess.m_vStart[0];
										rSolution.m_vStart[1] = rGuess.m_vStart[1];
									}
								}
								if (dDistance < dDistanceTolerance)
								{
									rSolution.m_vStart.m_dSolutionValue = dDistance;
									rSolutions.Add(rSolution);
								}
							}
						}
					}
				}
			}
			finally
			{
				IwSolutionArray.RecycleSolution(circleSolutions);
				IwSolutionArray.RecycleSolution(lineSolutions);
			}
			rbNeedsMoreIntersections = false;
		}

		public override bool IsAnalytic
		{
			get
			{
				return true;
			}
		}

		public bool IsCircle()
		{
			// Radii are compared with a tolerance relative to the larger one. For example, radii 5
			// and 5 + 1e-12 give a tolerance of 6e-12, so they count as a circle.
			double dTolerance = 1E-12 * (1.0 + Math.Max(XRadius, YRadius));
			if (Math.Abs(XRadius - YRadius) < dTolerance)
			{
				return true;
			}
			return false;
		}

		public override void STEPInversion(IwVector3d crPointOnCurve, out double rdAnalyticParameter)
		{
			IwVector3d origin = m_vPosition.Origin;
			IwVector3d xAxis = m_vPosition.XAxis;
			IwVector3d yAxis = m_vPosition.YAxis;
			IwVector3d rVector = crPointOnCurve - origin;
			double dX = rVector.Dot(xAxis);
			double dY = rVector.Dot(yAxis);
			// The point must satisfy the ellipse equation x²/a² + y²/b² = 1 to within 1e-05, or
			// the assertion fails.
			if (Math.Abs(dX * dX / m_dRadiusAtXAxis / m_dRadiusAtXAxis + dY * dY / m_dRadiusAtYAxis / m_dRadiusAtYAxis - 1.0) > 1E-05)
			{
				IwAssert.Fails();
			}
			// Cosine is clamped to [−1, 1] so rounding in x/a cannot push ArcCosine out of its
			// domain.
			double dCos = dX / m_dRadiusAtXAxis;
			if (dCos > 1.0)
			{
				dCos = 1.0;
			}
			if (dCos < -1.0)
			{
				dCos = -1.0;
			}
			double dAngle = IwMath.ArcCosine(dCos);
			// ArcCosine alone gives only 0 to π, so a clearly negative y flips the angle to the
			// lower half. For example, x = 0 and y = −b gives π/2, then 3π/2, which is 270
			// degrees.
			if (dY < -1E-12)
			{
				dAngle = (Math.PI * 2.0) - dAngle;
			}
			rdAnalyticParameter = IwMath.RadiansToDegrees(dAngle);
		}

		public override void Transform(IwAxis2Placement crRotateNMove, IwVector3d? cpOptScale)
		{
			// Only uniform scaling is accepted; any unequal scale factors fail the assertion,
			// since a single factor must apply to both radii.
			if (cpOptScale.HasValue && (cpOptScale.Value.x != 1.0 || cpOptScale.Value.y != 1.0 || cpOptScale.Value.z != 1.0) && (!IwMath.AreSame(cpOptScale.Value.x, cpOptScale.Value.y) || !IwMath.AreSame(cpOptScale.Value.x, cpOptScale.Value.z)))
			{
				IwAssert.Fails();
			}
			Notify(IwNotifyOperation.PreEditNotification, null, null);
			double dScale = 1.0;
			if (cpOptScale.HasValue)
			{
				dScale = cpOptScale.Value.x;
			}
			IwAxis2Placement newPosition = new IwAxis2Placement(bIninitializeCanonical: false);
			IwAxis2Placement scaledPosition = new IwAxis2Placement(bIninitializeCanonical: false);
			// The origin is scaled before the rotate-and-move is applied, while the axes keep
			// their directions. Both radii are scaled by the same factor, so radii 3 and 1 at
			// scale 2 become 6 and 2.
			scaledPosition.SetCanonical(m_vPosition.Origin * dScale, m_vPosition.XAxis, m_vPosition.YAxis);
			scaledPosition.TransformAxis2Placement(crRotateNMove, ref newPosition);
			m_vPosition = newPosition;
			m_dRadiusAtXAxis *= dScale;
			m_dRadiusAtYAxis *= dScale;
		}

		public void TransformPointToStartPlane(IwVector3d crPointToTransform, double dDistanceTolerance, IwVector3d rTransformedPoint, out int rlNumAngles, ref double[] adAnglesDeg)
		{
			IwVector3d origin = m_vPosition.Origin;
			IwVector3d zAxis = m_vPosition.ZAxis;
			// Points on the axis, within a tolerance scaled by the point's size, have no defined
			// angle, so zero angles are reported.
			IwGeometryUtilities.LinePointDistance(m_vPosition.Origin, zAxis, crPointToTransform, out double pdDistance);
			double dAxisTolerance = 1E-12 * (1.0 + crPointToTransform.MaxDimension);
			if (pdDistance < dAxisTolerance)
			{
				rlNumAngles = 0;
				return;
			}
			IwVector3d rVector = crPointToTransform - origin;
			IwVector3d xAxis = m_vPosition.XAxis;
			// Angles within 10 degrees of the 0/360 seam get special handling so a point just
			// across the seam is still matched to the arc.
			double dSeamWindowDeg = 10.0;
			zAxis.CCWAngleBetweenInRadians(xAxis, rVector, out double pdAngle);
			if (pdAngle < 0.0)
			{
				pdAngle += Math.PI * 2.0;
			}
			double dAngleDeg = pdAngle * 180.0 / Math.PI;
			rlNumAngles = 1;
			adAnglesDeg[0] = dAngleDeg;
			// Near 360 degrees on a nearly full circle, 0 is added as a second candidate. On an
			// arc starting near 0 and ending well before 360, the start angle replaces the
			// candidate; for example 355 on [0, 180] becomes 0.
			if (dAngleDeg > 360.0 - dSeamWindowDeg)
			{
				if (Math.Abs(EndAngleInDegrees - StartAngleInDegrees - 360.0) < dSeamWindowDeg)
				{
					rlNumAngles = 2;
					adAnglesDeg[1] = 0.0;
				}
				else if (StartAngleInDegrees < dSeamWindowDeg && EndAngleInDegrees < 360.0 - dSeamWindowDeg)
				{
					adAnglesDeg[0] = StartAngleInDegrees;
				}
			}
			else if (dAngleDeg < dSeamWindowDeg)
			{
				if (Math.Abs(EndAngleInDegrees - StartAngleInDegrees - 360.0) < dSeamWindowDeg)
				{
					rlNumAngles = 2;
					adAnglesDeg[1] = 360.0;
				}
				else if (StartAngleInDegrees > dSeamWindowDeg && EndAngleInDegrees > 360.0 - dSeamWindowDeg)
				{
					adAnglesDeg[0] = EndAngleInDegrees;
				}
			}
			// The point is rotated into the half-plane spanned by the axis and the X axis, keeping
			// its height along the normal and its distance from the axis.
			double dHeight = zAxis.Dot(rVector);
			IwGeometryUtilities.VectorProjectToPlane(rVector, zAxis, out IwVector3d rProjectedVector);
			double dRadialDistance = rProjectedVector.Length();
			rTransformedPoint = origin + zAxis * dHeight + xAxis * dRadialDistance;
		}
	}
}
