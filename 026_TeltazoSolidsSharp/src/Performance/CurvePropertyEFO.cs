/*
 * Supplies the value F(t) and slope F'(t) of a scalar function of one curve parameter to an
 * iterative solver, with one formula per IwCurvePropertyType, so that roots of F locate a property
 * such as an inflection, a given radius of curvature, a silhouette or a plane crossing. A caller
 * first sets up the per-thread instance with Init, passing the curve, the property kind, one
 * scalar, optional vectors and a tolerance. It then hands Instance to the solver, which calls
 * Evaluate at trial parameters, and calls Terminate afterwards. Evaluate reads only those fields
 * plus a reused derivative buffer. It reports degenerate geometry by returning IwStatus.Error and
 * flags a close-enough root through rbFoundAnswer.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Performance
{
	internal sealed class CurvePropertyEFO : IwEvalFunctionObject
	{
		private CurvePropertyEFO()
		{
		}

		/// <summary>
		/// Created lazily from the [ThreadStatic] field, so each thread gets its own instance, and
		/// state set by Init on one thread is not seen by Evaluate on another.
		/// </summary>
		public static CurvePropertyEFO Instance
		{
			get
			{
				if (CurvePropertyEFO.s_instance == null)
				{
					CurvePropertyEFO.s_instance = new CurvePropertyEFO();
				}
				return CurvePropertyEFO.s_instance;
			}
		}

		/// <summary>
		/// Sets up the per-thread instance for the property of the curve; Terminate releases the
		/// curve again.
		/// </summary>
		public static void Init(IwCurve crCurve, IwCurvePropertyType ePropertyType, double dValue, IwVector3d[] cpOptVectors, double dTolerance)
		{
			CurvePropertyEFO pInstance = Instance;
			pInstance.m_curve = crCurve;
			pInstance.m_propertyType = ePropertyType;
			pInstance.m_value = dValue;
			// The cases read the vectors by index: [0] is the target point, direction, view
			// vector, eye point, plane normal or centre; [1] is also read for the cylinder axis
			// direction and for the angle and projected-point cases.
			pInstance.m_vectors = cpOptVectors;
			pInstance.m_tolerance = dTolerance;
		}

		/// <summary>
		/// Clears the curve and vector references but keeps the property type, value and tolerance;
		/// every case except the default reads m_curve, so Evaluate needs a new Init after this.
		/// Does nothing if no instance exists on this thread.
		/// </summary>
		public static void Terminate()
		{
			if (s_instance != null)
			{
				s_instance.m_curve = null;
				s_instance.m_vectors = null;
			}
		}

		/// <summary>
		/// Outputs start at zero and rbFoundAnswer at false, so a case that returns Error early
		/// leaves them that way; only some cases set rbFoundAnswer, each by its own threshold.
		/// </summary>
		public override IwStatus Evaluate(double dT, out double rdFOfT, out double rdFPrimeOfT, out bool rbFoundAnswer)
		{
			rbFoundAnswer = false;
			rdFOfT = 0.0;
			rdFPrimeOfT = 0.0;
			switch (this.m_propertyType)
			{
			// F is the squared distance from C(t) to the target, and F' is the dot product of that
			// offset with the tangent, which vanishes where the offset is perpendicular to the
			// curve; a tangent with squared length below 1e-12 gives Error.
			case IwCurvePropertyType.PointInversion:
				{
					if (this.m_vectors == null)
					{
						IwAssert.Fails();
					}
					IwVector3d target = this.m_vectors[0];
					this.m_curve.Evaluate(dT, 1, true, this.m_derivatives);
					if (this.m_derivatives[1].LengthSquared() < 1E-12)
					{
						return IwStatus.Error;
					}
					IwVector3d difference = this.m_derivatives[0] - target;
					rdFOfT = difference.Dot(difference);
					rdFPrimeOfT = difference.Dot(this.m_derivatives[1]);
					break;
				}
			// F = direction · C'(t) is zero where the tangent is perpendicular to the direction,
			// and direction · C''(t) is its exact slope.
			case IwCurvePropertyType.PerpendicularToVector:
				{
					if (this.m_vectors == null)
					{
						IwAssert.Fails();
					}
					IwVector3d direction = this.m_vectors[0];
					this.m_curve.Evaluate(dT, 3, true, this.m_derivatives);
					if (this.m_derivatives[1].LengthSquared() < 1E-12)
					{
						return IwStatus.Error;
					}
					rdFOfT = direction.Dot(this.m_derivatives[1]);
					rdFPrimeOfT = direction.Dot(this.m_derivatives[2]);
					break;
				}
			// The cross product of C'' and C' vanishes where the two derivatives are parallel,
			// that is at zero curvature; F is its squared length and 2 cross' · cross its exact
			// derivative, and the answer is accepted once F drops below m_tolerance.
			case IwCurvePropertyType.InflectionPoints:
				{
					this.m_curve.Evaluate(dT, 3, true, this.m_derivatives);
					IwVector3d cross = this.m_derivatives[2] * this.m_derivatives[1];
					IwVector3d crossDerivative = this.m_derivatives[2].DerivativeOfCrossProduct(this.m_derivatives[1], this.m_derivatives[3], this.m_derivatives[2]);
					rdFOfT = cross.Dot(cross);
					if (rdFOfT < this.m_tolerance)
					{
						rbFoundAnswer = true;
					}
					rdFPrimeOfT = 2.0 * crossDerivative.Dot(cross);
					break;
				}
			// Curvature is |C' x C''| / |C'|^3 and F = curvature - 1/radius. For C(t) = (2cos t,
			// 2sin t, 0): |C'|^2 = 4 and C' x C'' = (0, 0, 4), so curvature = sqrt(16 / 64) = 0.5,
			// and F = 0 when radius is 2.
			case IwCurvePropertyType.RadiusOfCurvature:
				{
					double radius = this.m_value;
					IwAssert.IsTrue(radius > 1E-12);
					this.m_curve.Evaluate(dT, 3, true, this.m_derivatives);
					double speedSquared = this.m_derivatives[1].Dot(this.m_derivatives[1]);
					if (IwMath.IsZero(speedSquared))
					{
						return IwStatus.Error;
					}
					IwVector3d cross = this.m_derivatives[1] * this.m_derivatives[2];
					if (cross.LengthSquared() < 1E-12)
					{
						return IwStatus.Error;
					}
					IwVector3d crossDerivative = this.m_derivatives[1].DerivativeOfCrossProduct(this.m_derivatives[2], this.m_derivatives[2], this.m_derivatives[3]);
					double speedSquaredDerivative = 2.0 * this.m_derivatives[1].Dot(this.m_derivatives[2]);
					double curvature = IwMath.Sqrt(cross.Dot(cross) / (speedSquared * speedSquared * speedSquared));
					if (curvature < 1E-24)
					{
						IwAssert.Fails();
					}
					rdFOfT = curvature - 1.0 / radius;
					// Quotient rule on |cross|^2 / speedSquared^3 gives the derivative of
					// curvature squared; dividing by 2 * curvature turns it into the slope of
					// curvature itself, which is why curvature must stay away from zero.
					double curvatureSquaredDerivative = (2.0 * cross.Dot(crossDerivative) * speedSquared * speedSquared * speedSquared - 3.0 * cross.Dot(cross) * speedSquaredDerivative * speedSquared * speedSquared) / (speedSquared * speedSquared * speedSquared * speedSquared * speedSquared * speedSquared);
					rdFPrimeOfT = curvatureSquaredDerivative / (2.0 * curvature);
					// Acceptance compares the radius |C'|^3 / |cross| directly with the requested
					// radius, so m_tolerance acts as a length here, not a curvature.
					if (Math.Abs(IwMath.Sqrt(speedSquared) * IwMath.Sqrt(speedSquared) * IwMath.Sqrt(speedSquared) / IwMath.Sqrt(cross.Dot(cross)) - radius) < this.m_tolerance)
					{
						rbFoundAnswer = true;
					}
					break;
				}
			// F = |C'(t)| - length with slope C' · C'' / |C'|; the squared-speed guard of 1e-24
			// keeps that division away from zero.
			case IwCurvePropertyType.FirstDerivativeLength:
				{
					double length = this.m_value;
					this.m_curve.Evaluate(dT, 2, true, this.m_derivatives);
					if (this.m_derivatives[1].LengthSquared() < 1E-24)
					{
						return IwStatus.Error;
					}
					double speed = IwMath.Sqrt(this.m_derivatives[1].Dot(this.m_derivatives[1]));
					rdFOfT = speed - length;
					if (Math.Abs(rdFOfT) < this.m_tolerance)
					{
						rbFoundAnswer = true;
					}
					rdFPrimeOfT = this.m_derivatives[1].Dot(this.m_derivatives[2]) / speed;
					break;
				}
			// F = |T x direction|^2, with T the unit tangent, is zero where the tangent is
			// parallel or antiparallel to the direction; the direction is constant, so its
			// derivative is passed as the zero vector.
			case IwCurvePropertyType.ParallelToVector:
				{
					if (this.m_vectors == null)
					{
						IwAssert.Fails();
					}
					IwVector3d direction = this.m_vectors[0];
					this.m_curve.Evaluate(dT, 2, true, this.m_derivatives);
					double speed = this.m_derivatives[1].Length();
					if (IwMath.IsZero(speed))
					{
						IwAssert.Fails();
					}
					IwVector3d unitTangent = this.m_derivatives[1] / speed;
					IwVector3d unitTangentDerivative = this.m_derivatives[1].UnitizedDerivative(this.m_derivatives[2]);
					IwVector3d cross = unitTangent * direction;
					rdFOfT = cross.Dot(cross);
					IwVector3d zero = new IwVector3d(0.0, 0.0, 0.0);
					IwVector3d crossDerivative = unitTangent.DerivativeOfCrossProduct(direction, unitTangentDerivative, zero);
					rdFPrimeOfT = 2.0 * cross.Dot(crossDerivative);
					break;
				}
			// Builds the principal normal N = (T x U) x T from the unit tangent T and the unit
			// second derivative U; F = view · N is zero where that normal is perpendicular to the
			// fixed view vector. Each guard returns Error where T, U or their cross product would
			// be undefined, or where tangent · view is below 1e-24 in size.
			case IwCurvePropertyType.SilhouetteVector:
				{
					if (this.m_vectors == null)
					{
						IwAssert.Fails();
					}
					IwVector3d viewVector = this.m_vectors[0];
					this.m_curve.Evaluate(dT, 3, true, this.m_derivatives);
					IwVector3d unitTangent = this.m_derivatives[1];
					if (this.m_derivatives[1].LengthSquared() < 1E-24)
					{
						return IwStatus.Error;
					}
					if (Math.Abs(this.m_derivatives[1].Dot(viewVector)) < 1E-24)
					{
						return IwStatus.Error;
					}
					unitTangent.Unitize();
					IwVector3d unitTangentDerivative = this.m_derivatives[1].UnitizedDerivative(this.m_derivatives[2]);
					if (this.m_derivatives[2].LengthSquared() < 1E-24)
					{
						return IwStatus.Error;
					}
					IwVector3d unitSecond = this.m_derivatives[2];
					unitSecond.Unitize();
					IwVector3d unitSecondDerivative = this.m_derivatives[2].UnitizedDerivative(this.m_derivatives[3]);
					IwVector3d binormal = unitTangent * unitSecond;
					if (binormal.LengthSquared() < 1E-24)
					{
						return IwStatus.Error;
					}
					IwVector3d normal = binormal * unitTangent;
					rdFOfT = viewVector.Dot(normal);
					// The product rule on each cross product gives the slope of the binormal and
					// then of the normal, using the unitized derivatives of C' and C''.
					IwVector3d binormalDerivative = unitTangent.DerivativeOfCrossProduct(unitSecond, unitTangentDerivative, unitSecondDerivative);
					IwVector3d normalDerivative = binormal.DerivativeOfCrossProduct(unitTangent, binormalDerivative, unitTangentDerivative);
					rdFPrimeOfT = normalDerivative.Dot(viewVector);
					break;
				}
			// Same normal construction as SilhouetteVector, but the view vector runs from the eye
			// point to C(t) and so changes with t; the guard on tangent · view uses 1e-6 instead
			// of 1e-24.
			case IwCurvePropertyType.SilhouettePoint:
				{
					if (this.m_vectors == null)
					{
						IwAssert.Fails();
					}
					IwVector3d eyePoint = this.m_vectors[0];
					this.m_curve.Evaluate(dT, 3, true, this.m_derivatives);
					IwVector3d viewVector = this.m_derivatives[0] - eyePoint;
					this.m_curve.Evaluate(dT, 3, true, this.m_derivatives);
					IwVector3d unitTangent = this.m_derivatives[1];
					if (this.m_derivatives[1].LengthSquared() < 1E-24)
					{
						return IwStatus.Error;
					}
					if (Math.Abs(this.m_derivatives[1].Dot(viewVector)) < 1E-06)
					{
						return IwStatus.Error;
					}
					unitTangent.Unitize();
					IwVector3d unitTangentDerivative = this.m_derivatives[1].UnitizedDerivative(this.m_derivatives[2]);
					if (this.m_derivatives[2].LengthSquared() < 1E-24)
					{
						return IwStatus.Error;
					}
					IwVector3d unitSecond = this.m_derivatives[2];
					unitSecond.Unitize();
					IwVector3d unitSecondDerivative = this.m_derivatives[2].UnitizedDerivative(this.m_derivatives[3]);
					IwVector3d binormal = unitTangent * unitSecond;
					if (binormal.LengthSquared() < 1E-24)
					{
						return IwStatus.Error;
					}
					IwVector3d normal = binormal * unitTangent;
					rdFOfT = viewVector.Dot(normal);
					IwVector3d binormalDerivative = unitTangent.DerivativeOfCrossProduct(unitSecond, unitTangentDerivative, unitSecondDerivative);
					IwVector3d normalDerivative = binormal.DerivativeOfCrossProduct(unitTangent, binormalDerivative, unitTangentDerivative);
					// The view vector's own derivative is C'(t), which adds the normal · C' term
					// to the product rule.
					rdFPrimeOfT = normalDerivative.Dot(viewVector) + normal.Dot(this.m_derivatives[1]);
					break;
				}
			// F is the x component of the tangent and F' its derivative, so roots are where the x
			// coordinate is stationary; when both are near zero the slope gives no usable step,
			// and Error is returned.
			case IwCurvePropertyType.XTangentZero:
				this.m_curve.Evaluate(dT, 2, true, this.m_derivatives);
				rdFOfT = this.m_derivatives[1].x;
				rdFPrimeOfT = this.m_derivatives[2].x;
				if (IwMath.IsZero(rdFOfT) && IwMath.IsZero(rdFPrimeOfT))
				{
					return IwStatus.Error;
				}
				break;
			// Same as XTangentZero for the y component; ZTangentZero below does the same for z.
			case IwCurvePropertyType.YTangentZero:
				this.m_curve.Evaluate(dT, 2, true, this.m_derivatives);
				rdFOfT = this.m_derivatives[1].y;
				rdFPrimeOfT = this.m_derivatives[2].y;
				if (IwMath.IsZero(rdFOfT) && IwMath.IsZero(rdFPrimeOfT))
				{
					return IwStatus.Error;
				}
				break;
			case IwCurvePropertyType.ZTangentZero:
				this.m_curve.Evaluate(dT, 2, true, this.m_derivatives);
				rdFOfT = this.m_derivatives[1].z;
				rdFPrimeOfT = this.m_derivatives[2].z;
				if (IwMath.IsZero(rdFOfT) && IwMath.IsZero(rdFPrimeOfT))
				{
					return IwStatus.Error;
				}
				break;
			// F = x'y'z' with a product-rule slope is zero where any tangent component vanishes.
			// If one component and its derivative are both zero, the product is flat, so F falls
			// back to the product of the other two; for a curve in z = 0 this gives F = x'y'. The
			// checks run in order and a later one overwrites an earlier fallback: with x and y
			// both flat, the y fallback gives F = x'z' = 0 with zero slope and returns Error.
			case IwCurvePropertyType.XYZTangentZero:
				this.m_curve.Evaluate(dT, 2, true, this.m_derivatives);
				rdFOfT = this.m_derivatives[1].x * this.m_derivatives[1].y * this.m_derivatives[1].z;
				rdFPrimeOfT = this.m_derivatives[2].x * (this.m_derivatives[1].y * this.m_derivatives[1].z) + this.m_derivatives[1].x * (this.m_derivatives[2].y * this.m_derivatives[1].z + this.m_derivatives[1].y * this.m_derivatives[2].z);
				if (IwMath.IsZero(this.m_derivatives[1].x) && IwMath.IsZero(this.m_derivatives[2].x))
				{
					rdFOfT = this.m_derivatives[1].y * this.m_derivatives[1].z;
					rdFPrimeOfT = this.m_derivatives[2].y * this.m_derivatives[1].z + this.m_derivatives[1].y * this.m_derivatives[2].z;
					if (IwMath.IsZero(rdFOfT) && IwMath.IsZero(rdFPrimeOfT))
					{
						return IwStatus.Error;
					}
				}
				if (IwMath.IsZero(this.m_derivatives[1].y) && IwMath.IsZero(this.m_derivatives[2].y))
				{
					rdFOfT = this.m_derivatives[1].x * this.m_derivatives[1].z;
					rdFPrimeOfT = this.m_derivatives[2].x * this.m_derivatives[1].z + this.m_derivatives[1].x * this.m_derivatives[2].z;
					if (IwMath.IsZero(rdFOfT) && IwMath.IsZero(rdFPrimeOfT))
					{
						return IwStatus.Error;
					}
				}
				if (IwMath.IsZero(this.m_derivatives[1].z) && IwMath.IsZero(this.m_derivatives[2].z))
				{
					rdFOfT = this.m_derivatives[1].x * this.m_derivatives[1].y;
					rdFPrimeOfT = this.m_derivatives[2].x * this.m_derivatives[1].y + this.m_derivatives[1].x * this.m_derivatives[2].y;
					if (IwMath.IsZero(rdFOfT) && IwMath.IsZero(rdFPrimeOfT))
					{
						return IwStatus.Error;
					}
				}
				break;
			// F is the squared speed and 2 C' · C'' its exact derivative.
			case IwCurvePropertyType.MinimizeFirstDerivative:
				this.m_curve.Evaluate(dT, 2, true, this.m_derivatives);
				rdFOfT = this.m_derivatives[1].Dot(this.m_derivatives[1]);
				rdFPrimeOfT = 2.0 * this.m_derivatives[1].Dot(this.m_derivatives[2]);
				break;
			// F = 1/|C'|^2 is smallest where the speed is largest; -2 C' · C'' / |C'|^4 is its
			// exact derivative.
			case IwCurvePropertyType.MaximizeFirstDerivative:
				{
					this.m_curve.Evaluate(dT, 2, true, this.m_derivatives);
					rdFOfT = 1.0 / this.m_derivatives[1].Dot(this.m_derivatives[1]);
					double speedFourth = this.m_derivatives[1].Dot(this.m_derivatives[1]) * this.m_derivatives[1].Dot(this.m_derivatives[1]);
					if (speedFourth < 1E-24)
					{
						IwAssert.Fails();
					}
					rdFPrimeOfT = -2.0 * this.m_derivatives[1].Dot(this.m_derivatives[2]) / speedFourth;
					break;
				}
			// F = |C'|^6 / |C' x C''|^2 is the square of the radius of curvature, with a
			// quotient-rule slope; zero speed, or a squared cross length below 1e-24, returns
			// Error.
			case IwCurvePropertyType.MinimizeRadiusOfCurvature:
				{
					this.m_curve.Evaluate(dT, 3, true, this.m_derivatives);
					double speedSquared = this.m_derivatives[1].Dot(this.m_derivatives[1]);
					if (IwMath.IsZero(speedSquared))
					{
						return IwStatus.Error;
					}
					IwVector3d cross = this.m_derivatives[1] * this.m_derivatives[2];
					if (cross.LengthSquared() < 1E-24)
					{
						return IwStatus.Error;
					}
					IwVector3d crossDerivative = this.m_derivatives[1].DerivativeOfCrossProduct(this.m_derivatives[2], this.m_derivatives[2], this.m_derivatives[3]);
					double speedSquaredDerivative = 2.0 * this.m_derivatives[1].Dot(this.m_derivatives[2]);
					rdFOfT = speedSquared * speedSquared * speedSquared / cross.Dot(cross);
					rdFPrimeOfT = (3.0 * speedSquaredDerivative * speedSquared * speedSquared * cross.Dot(cross) - 2.0 * crossDerivative.Dot(cross) * speedSquared * speedSquared * speedSquared) / (cross.Dot(cross) * cross.Dot(cross));
					break;
				}
			// F = |C' x C''|^2 / |C'|^6 is the squared curvature, the reciprocal of the
			// MinimizeRadiusOfCurvature value, with the same guards.
			case IwCurvePropertyType.MaximizeRadiusOfCurvature:
				{
					this.m_curve.Evaluate(dT, 3, true, this.m_derivatives);
					double speedSquared = this.m_derivatives[1].Dot(this.m_derivatives[1]);
					if (IwMath.IsZero(speedSquared))
					{
						return IwStatus.Error;
					}
					IwVector3d cross = this.m_derivatives[1] * this.m_derivatives[2];
					if (cross.LengthSquared() < 1E-24)
					{
						return IwStatus.Error;
					}
					IwVector3d crossDerivative = this.m_derivatives[1].DerivativeOfCrossProduct(this.m_derivatives[2], this.m_derivatives[2], this.m_derivatives[3]);
					double speedSquaredDerivative = 2.0 * this.m_derivatives[1].Dot(this.m_derivatives[2]);
					rdFOfT = cross.Dot(cross) / (speedSquared * speedSquared * speedSquared);
					rdFPrimeOfT = (2.0 * cross.Dot(crossDerivative) * speedSquared * speedSquared * speedSquared - 3.0 * cross.Dot(cross) * speedSquaredDerivative * speedSquared * speedSquared) / (speedSquared * speedSquared * speedSquared * speedSquared * speedSquared * speedSquared);
					break;
				}
			// F = C(t) · normal + offset vanishes where the curve meets the plane. When F and the
			// slope C' · normal are both under 1e-6, the curve is close to touching the plane, so
			// the function switches to C' · normal with slope C'' · normal, whose root is the
			// tangency point; the second derivative comes from its own order-2 evaluation.
			case IwCurvePropertyType.PlaneIntersection:
				{
					if (this.m_vectors == null)
					{
						IwAssert.Fails();
					}
					IwVector3d normal = this.m_vectors[0];
					double offset = this.m_value;
					this.m_curve.Evaluate(dT, 1, true, this.m_derivatives);
					rdFOfT = this.m_derivatives[0].Dot(normal) + offset;
					if (Math.Abs(rdFOfT) < 1E-06 && Math.Abs(this.m_derivatives[1].Dot(normal)) < 1E-06)
					{
						rdFOfT = this.m_derivatives[1].Dot(normal);
						IwVector3d[] secondDerivatives = new IwVector3d[3];
						this.m_curve.Evaluate(dT, 2, true, secondDerivatives);
						rdFPrimeOfT = secondDerivatives[2].Dot(normal);
					}
					else
					{
						rdFPrimeOfT = this.m_derivatives[1].Dot(normal);
					}
					// Accepted only once whichever F was chosen is below 1e-12 in size.
					if (Math.Abs(rdFOfT) < 1E-12)
					{
						rbFoundAnswer = true;
					}
					break;
				}
			// With a the axis direction, (a x d) x a is d without its component along a when a has
			// unit length, so projectedOffset is the radial offset from the axis. F = |radial|^2 -
			// radius^2; for example, axis z through the origin, radius 1 and C(t) = (3, 0, 5) give
			// radial (3, 0, 0) and F = 8.
			case IwCurvePropertyType.CylinderIntersection:
				{
					if (this.m_vectors == null)
					{
						IwAssert.Fails();
					}
					double radius = this.m_value;
					IwVector3d axisPoint = this.m_vectors[0];
					IwVector3d axisDirection = this.m_vectors[1];
					this.m_curve.Evaluate(dT, 1, true, this.m_derivatives);
					IwVector3d projectedTangent = axisDirection * this.m_derivatives[1] * axisDirection;
					IwVector3d projectedOffset = axisDirection * (this.m_derivatives[0] - axisPoint) * axisDirection;
					rdFOfT = projectedOffset.Dot(projectedOffset) - radius * radius;
					rdFPrimeOfT = 2.0 * projectedOffset.Dot(projectedTangent);
					break;
				}
			// The three kinds share one formula: F is the triple product (C' x v1) · (C(t) - v0),
			// zero where the offset from v0 lies in the plane spanned by the tangent and v1.
			case IwCurvePropertyType.MinimizeAngleToPlane:
			case IwCurvePropertyType.MinimizeDirectedAngle:
			case IwCurvePropertyType.MinimizeCcwAngle:
				{
					if (this.m_vectors == null)
					{
						IwAssert.Fails();
					}
					this.m_curve.Evaluate(dT, 2, true, this.m_derivatives);
					IwVector3d cross = this.m_derivatives[1] * this.m_vectors[1];
					IwVector3d offset = this.m_derivatives[0] - this.m_vectors[0];
					rdFOfT = cross.Dot(offset);
					IwVector3d crossDerivative = this.m_derivatives[1].DerivativeOfCrossProduct(this.m_vectors[1], this.m_derivatives[2], new IwVector3d(0.0, 0.0, 0.0));
					rdFPrimeOfT = crossDerivative.Dot(offset) + cross.Dot(this.m_derivatives[1]);
					break;
				}
			// Both kinds share one formula: the projection removes the v1 component (for unit v1),
			// F = proj(C') · proj(C - v0) is zero where the projected distance to the line through
			// v0 along v1 is stationary, and F' is its exact derivative because the projection is
			// linear.
			case IwCurvePropertyType.ProjectedPointMinimize:
			case IwCurvePropertyType.ProjectedPointMaximize:
				{
					this.m_curve.Evaluate(dT, 3, true, this.m_derivatives);
					IwVector3d offset = this.m_derivatives[0] - this.m_vectors[0];
					IwVector3d projectedOffset = this.m_vectors[1] * offset * this.m_vectors[1];
					IwVector3d projectedFirst = this.m_vectors[1] * this.m_derivatives[1] * this.m_vectors[1];
					IwVector3d projectedSecond = this.m_vectors[1] * this.m_derivatives[2] * this.m_vectors[1];
					rdFOfT = projectedFirst.Dot(projectedOffset);
					rdFPrimeOfT = projectedSecond.Dot(projectedOffset) + projectedFirst.Dot(projectedFirst);
					break;
				}
			// Intersects the tangent line at C(t) with the sphere of radius m_value around v0,
			// using a tolerance scaled to the radius (radius 5 gives 5e-8); exactly two hits are
			// required.
			case IwCurvePropertyType.AtGivenDistance:
				{
					if (this.m_vectors == null)
					{
						return IwStatus.Error;
					}
					double radius = this.m_value;
					IwVector3d center = this.m_vectors[0];
					this.m_curve.Evaluate(dT, 1, true, this.m_derivatives);
					IwVector3d point = this.m_derivatives[0];
					IwVector3d tangent = this.m_derivatives[1];
					double sphereTolerance = radius * 1E-08;
					int count = 0;
					double[] parameters = new double[3];
					IwGeometryUtilities.LineIntersectSphere(point, tangent, center, radius, sphereTolerance, out count, parameters);
					if (count != 2)
					{
						return IwStatus.Error;
					}
					// Of the two hits on the tangent line, the one with the smaller squared
					// distance from C(t) sets F, and F' = 2 (C - hit) · C'; the answer is accepted
					// once |F| is under 1e-22.
					IwVector3d first = point + parameters[0] * tangent;
					IwVector3d second = point + parameters[1] * tangent;
					IwVector3d toFirst = point - first;
					double firstDistance = toFirst.Dot(point - first);
					IwVector3d toSecond = point - second;
					double secondDistance = toSecond.Dot(point - second);
					if (firstDistance < secondDistance)
					{
						rdFOfT = firstDistance;
						rdFPrimeOfT = 2.0 * toFirst.Dot(tangent);
					}
					else
					{
						rdFOfT = secondDistance;
						rdFPrimeOfT = 2.0 * toSecond.Dot(tangent);
					}
					if (Math.Abs(rdFOfT) < 9.999999999999999E-23)
					{
						rbFoundAnswer = true;
					}
					break;
				}
			// Same computation as AtGivenDistance.
			case IwCurvePropertyType.SphereIntersection:
				{
					if (this.m_vectors == null)
					{
						return IwStatus.Error;
					}
					double radius = this.m_value;
					IwVector3d center = this.m_vectors[0];
					this.m_curve.Evaluate(dT, 1, true, this.m_derivatives);
					IwVector3d point = this.m_derivatives[0];
					IwVector3d tangent = this.m_derivatives[1];
					double sphereTolerance = radius * 1E-08;
					int count = 0;
					double[] parameters = new double[3];
					IwGeometryUtilities.LineIntersectSphere(point, tangent, center, radius, sphereTolerance, out count, parameters);
					// As with AtGivenDistance, a miss or a graze gives no usable step and is
					// reported as an error.
					if (count != 2)
					{
						return IwStatus.Error;
					}
					IwVector3d first = point + parameters[0] * tangent;
					IwVector3d second = point + parameters[1] * tangent;
					IwVector3d toFirst = point - first;
					double firstDistance = toFirst.Dot(point - first);
					IwVector3d toSecond = point - second;
					double secondDistance = toSecond.Dot(point - second);
					if (firstDistance < secondDistance)
					{
						rdFOfT = firstDistance;
						rdFPrimeOfT = 2.0 * toFirst.Dot(tangent);
					}
					else
					{
						rdFOfT = secondDistance;
						rdFPrimeOfT = 2.0 * toSecond.Dot(tangent);
					}
					if (Math.Abs(rdFOfT) < 9.999999999999999E-23)
					{
						rbFoundAnswer = true;
					}
					break;
				}
			// Any other property type is not handled and asserts.
			default:
				IwAssert.Fails();
				break;
			}
			return IwStatus.Success;
		}

		[ThreadStatic]
		private static CurvePropertyEFO s_instance;

		private IwCurve m_curve;

		private IwCurvePropertyType m_propertyType;

		/// <summary>
		/// The one scalar a case uses: target radius, target speed, plane offset, or cylinder or
		/// sphere radius.
		/// </summary>
		private double m_value;

		private IwVector3d[] m_vectors;

		/// <summary>
		/// Read only by InflectionPoints, RadiusOfCurvature and FirstDerivativeLength as their
		/// acceptance threshold.
		/// </summary>
		private double m_tolerance;

		/// <summary>
		/// Scratch buffer reused by every Evaluate: index 0 receives C(t), and 1 to 3 receive its
		/// derivatives up to the order each case requests.
		/// </summary>
		private IwVector3d[] m_derivatives = new IwVector3d[4];
	}
}
