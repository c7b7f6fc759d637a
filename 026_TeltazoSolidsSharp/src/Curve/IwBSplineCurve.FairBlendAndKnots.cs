using System;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Curve
{
	public partial class IwBSplineCurve : IwCurve
	{
		public static void FairBlendCurveDerivativesWithOGH(IwTArray<IwVector3d> rPoints, IwTArray<IwVector3d> rTangents, IwTArray<IwVector3d> pOptHigherOrderDerivs, bool bPreventInflection)
		{
			double num = 1.0;
			double num2 = 1.0;
			if (rPoints.Size != 2)
			{
				IwAssert.Fails();
			}
			if (rTangents.Size != 2)
			{
				IwAssert.Fails();
			}
			IwVector3d iwVector3d = rPoints[0];
			IwVector3d iwVector3d2 = rPoints[1];
			IwVector3d iwVector3d3 = rTangents[0];
			IwVector3d iwVector3d4 = rTangents[1];
			IwVector3d value = iwVector3d2 - iwVector3d;
			double num3 = iwVector3d4.Dot(iwVector3d4);
			double num4 = iwVector3d3.Dot(iwVector3d3);
			double num5 = iwVector3d3.Dot(iwVector3d4);
			double num6 = 1.0;
			double num7 = 0.0;
			// num8/num9 and num10/num11 are the closed-form scales a and b that minimize the
			// cubic's second-derivative energy for end tangents a*T0 and b*T1. The (num6 - num7)
			// factor is the parameter span, which is 1 here.
			double num8 = 6.0 * (value.Dot(iwVector3d3) * num3) - 3.0 * (value.Dot(iwVector3d4) * num5);
			double num9 = (4.0 * num4 * num3 - num5 * num5) * (num6 - num7);
			// Parallel tangents make the denominator vanish; the default scale of 1 is then kept.
			if (Math.Abs(num9) > 1e-12)
			{
				num = num8 / num9;
			}
			double num10 = 3.0 * (value.Dot(iwVector3d3) * num5) - 6.0 * (value.Dot(iwVector3d4) * num4);
			double num11 = (num5 * num5 - 4.0 * num4 * num3) * (num6 - num7);
			if (Math.Abs(num11) > 1e-12)
			{
				num2 = num10 / num11;
			}
			// rTangents and pOptHigherOrderDerivs are scaled in place; the caller's arrays carry
			// the result.
			rTangents[0] = rTangents[0] * num * 1.0;
			rTangents[1] = rTangents[1] * num2 * 1.0;
			if (pOptHigherOrderDerivs == null || pOptHigherOrderDerivs.Size == 0)
			{
				return;
			}
			IwTArray<IwVector3d> iwTArray = pOptHigherOrderDerivs;
			if (iwTArray.Size == 2)
			{
				iwTArray[0] = iwTArray[0] * num * num;
				iwTArray[1] = iwTArray[1] * num2 * num2;
			}
			if (iwTArray.Size == 4)
			{
				iwTArray[0] = iwTArray[0] * num * num;
				iwTArray[1] = iwTArray[1] * num2 * num2;
				iwTArray[2] = iwTArray[2] * num * num * num;
				iwTArray[3] = iwTArray[3] * num2 * num2 * num2;
			}
		}

		public static IwBSplineCurve CreateScaledFairBlendCurve(double blendScale, IwTArray<IwVector3d> startAndEndPoint, IwTArray<IwVector3d> startAndEndTangent, IwTArray<IwVector3d> optHigherOrderDerivatives, bool bPreventInflection)
		{
			int num = 3;
			if (startAndEndTangent.Size > 1)
			{
				// blendScale is multiplied by chord / mean tangent length, so tangents of length 1
				// across a chord of 5 with blendScale 1 become length 5.
				double num2 = startAndEndPoint[0].DistanceBetween(startAndEndPoint[1]);
				double num3 = (startAndEndTangent[0].Length() + startAndEndTangent[1].Length()) / 2.0;
				double num4 = num2 / num3;
				blendScale *= num4;
				startAndEndTangent[0] = startAndEndTangent[0] * blendScale;
				startAndEndTangent[1] = startAndEndTangent[1] * blendScale;
				if (optHigherOrderDerivatives != null)
				{
					if (optHigherOrderDerivatives.Size == 2)
					{
						optHigherOrderDerivatives[0] = optHigherOrderDerivatives[0] * blendScale * blendScale;
						optHigherOrderDerivatives[1] = optHigherOrderDerivatives[1] * blendScale * blendScale;
						// Degree rises with the constraints: 3 for tangents only, 5 with second
						// derivatives and 7 with third derivatives, so the curve has enough
						// control points to meet all of them.
						num = 5;
					}
					if (optHigherOrderDerivatives.Size == 4)
					{
						optHigherOrderDerivatives[0] = optHigherOrderDerivatives[0] * blendScale * blendScale;
						optHigherOrderDerivatives[1] = optHigherOrderDerivatives[1] * blendScale * blendScale;
						optHigherOrderDerivatives[2] = optHigherOrderDerivatives[2] * blendScale * blendScale * blendScale;
						optHigherOrderDerivatives[3] = optHigherOrderDerivatives[3] * blendScale * blendScale * blendScale;
						num = 7;
					}
				}
			}
			IwBSplineCurve result;
			CreateInterpolatingCurve(IwCurveParameterizationType.Uniform, 3, num, startAndEndPoint, startAndEndTangent, optHigherOrderDerivatives, false, out result);
			return result;
		}

		public static void FairBlendCurveDerivatives(IwTArray<IwVector3d> rPoints, IwTArray<IwVector3d> rTangents, IwTArray<IwVector3d> pOptHigherOrderDerivs, bool bPreventInflection)
		{
			double num = 1.0;
			double num2 = 1.0;
			if (rPoints.Size != 2)
			{
				IwAssert.Fails();
			}
			if (rTangents.Size != 2)
			{
				IwAssert.Fails();
			}
			IwVector3d value = rPoints[0] - rPoints[1];
			double num3 = value.Length();
			IwVector3d value2 = -rTangents[1];
			IwVector3d value3 = rTangents[0];
			// A near-zero tangent cannot be unitized, so the tangents and derivatives are returned
			// unchanged.
			if (value2.LengthSquared() < 1e-24 || value3.LengthSquared() < 1e-24)
			{
				return;
			}
			value2.Unitize();
			value3.Unitize();
			IwVector3d value4 = value3 - value2;
			double num4 = value.Length();
			bool flag = false;
			// The start tangent has a positive component along P0-P1 and the negated end tangent a
			// negative one, beyond a tolerance scaled by the chord; in that case the quadratic is
			// skipped and 3*chord is used.
			if (value3.Dot(value) > 1e-12 * num3 && value2.Dot(value) < -1e-12 * num3)
			{
				flag = true;
			}
			bool flag2 = false;
			if (value3.Dot(value2) < 0.0)
			{
				double num5;
				value3.AngleBetweenInRadians(value2, out num5);
				// The angle test (about 175 degrees) marks tangents that are nearly opposite;
				// depending on which side the end tangent faces along the chord, the arm length
				// becomes 3*chord or just chord.
				if (num5 > 3.0543261909900763)
				{
					if (value2.Dot(value) < 0.0)
					{
						flag = true;
					}
					else
					{
						flag2 = true;
					}
				}
			}
			double num6 = 0.0;
			if (flag)
			{
				num6 = 3.0 * num4;
			}
			else if (flag2)
			{
				num6 = num4;
			}
			else
			{
				double[] array = new double[3];
				array[2] = value4.Dot(value4) - 1.0;
				array[1] = 2.0 * value.Dot(value4);
				array[0] = value.Dot(value);
				// When the discriminant is negative, c0 is replaced by c1^2/(4*c2), which makes it
				// zero, so the solver returns the double root -c1/(2*c2) instead of no root.
				if (array[1] * array[1] < 4.0 * array[2] * array[0])
				{
					array[0] = array[1] * array[1] / (4.0 * array[2]);
				}
				int num7;
				double[] array2 = new double[2];
				// Solves c2*t^2 + c1*t + c0 = 0 for a common control arm length t, using the chord
				// d (P0-P1) and the unit tangent difference D: |d + t*D|^2 = t^2, i.e. the middle
				// control leg of the cubic equals the end legs.
				IwPolynomial.SolveQuadricEqn(array, 1e-12, out num7, array2);
				if (num7 == 1)
				{
					// A single root smaller than a third of the chord is replaced by chord/0.8 so
					// the tangents do not collapse.
					if (Math.Abs(array2[0]) < num4 / 3.0)
					{
						array2[0] = num4 / 0.8;
					}
					num6 = 3.0 * Math.Abs(array2[0]);
				}
				if (num7 == 2)
				{
					// With two roots the smallest non-negative one is used; if both are negative,
					// 3*chord/0.8 is used.
					if (array2[0] < 0.0)
					{
						if (array2[1] < 0.0)
						{
							num6 = 3.0 * num4 / 0.8;
						}
						else
						{
							num6 = 3.0 * array2[1];
						}
					}
					else if (array2[1] < 0.0)
					{
						num6 = 3.0 * array2[0];
					}
					else
					{
						num6 = 3.0 * Math.Min(array2[0], array2[1]);
					}
				}
				num6 = Math.Abs(num6);
				if (num7 == 0)
				{
					double num8 = value.Length();
					num = 2.0 * num8 / rTangents[0].Length();
					num2 = 2.0 * num8 / rTangents[1].Length();
				}
			}
			// Arm length is capped at three times the chord; for a chord of 2 the tangent
			// magnitudes can reach at most 6.
			if (num6 > 3.0 * num4)
			{
				num6 = 3.0 * num4;
			}
			// Each tangent is rescaled to the shared length num6, so num = num6 / |T0|; for |T0| =
			// 4 and num6 = 6 the scale is 1.5. When num6 stays 0, the scales from the no-root
			// branch (2*chord/|T|) or 1 are kept.
			if (num6 > 0.0)
			{
				num = num6 / rTangents[0].Length();
				num2 = num6 / rTangents[1].Length();
			}
			if (bPreventInflection)
			{
				// Here * between vectors is treated as the cross product: iwVector3d is normal to
				// the tangent plane, and value5 lies in that plane perpendicular to the end
				// tangent.
				IwVector3d iwVector3d = rTangents[0] * rTangents[1];
				IwVector3d value5 = iwVector3d * rTangents[1];
				if (value5.LengthSquared() > 1e-24)
				{
					value5.Unitize();
					IwVector3d iwVector3d2 = rPoints[0] - rPoints[1];
					if (iwVector3d2.LengthSquared() > 1e-24)
					{
						iwVector3d2.Unitize();
						double num11 = iwVector3d2.Dot(value5);
						IwVector3d iwVector3d3 = rPoints[0] + rTangents[0] * num / 3.0;
						IwVector3d value6 = iwVector3d3 - rPoints[0];
						double num12 = (iwVector3d3 - rPoints[1]).Dot(value5);
						double num9 = 1.0;
						double num10 = 1.0;
						// The sign product is negative when the first inner control point (P0 +
						// T0*num/3) falls on the far side of the plane through P1 with normal
						// value5, so its arm is shortened to where it meets that plane.
						if (num11 * num12 < 0.0)
						{
							bool flag3;
							if (!IwGeometryUtilities.LinePlaneIntersect(rPoints[0], value6, rPoints[1], value5, out num9, out flag3))
							{
								IwAssert.Fails();
								return;
							}
							// Intersection parameters below 0.2 are reset to 1, so an arm is never
							// cut to less than a fifth of its length.
							if (num9 < 0.2)
							{
								num9 = 1.0;
							}
							if (num9 < 0.0 || num9 > 1.0)
							{
								IwAssert.Message(RootMessages.getString(RootMessages.INFLECTION_SCALE_OUT_OF_RANGE));
							}
						}
						IwVector3d value7 = iwVector3d * rTangents[0];
						value7.Unitize();
						iwVector3d2 = -iwVector3d2;
						double num13 = iwVector3d2.Dot(value7);
						IwVector3d iwVector3d4 = rPoints[1] - rTangents[1] * num2 / 3.0;
						double num14 = new IwVector3d(iwVector3d4 - rPoints[0]).Dot(value7);
						IwVector3d value8 = iwVector3d4 - rPoints[1];
						if (num13 * num14 < 0.0)
						{
							bool flag4;
							if (IwGeometryUtilities.LinePlaneIntersect(rPoints[1], value8, rPoints[0], value7, out num10, out flag4))
							{
								if (flag4)
								{
									IwAssert.Fails();
									return;
								}
							}
							else
							{
								IwAssert.Fails();
								return;
							}
							if (num10 < 0.2)
							{
								num10 = 1.0;
							}
							if (num10 < 0.0 || num10 > 1.0)
							{
								IwAssert.Message(RootMessages.getString(RootMessages.INFLECTION_SCALE_OUT_OF_RANGE));
							}
						}
						// Both arms share the smaller cut factor so the two scales stay in the
						// same ratio.
						double num15 = Math.Min(num9, num10);
						num *= num15;
						num2 *= num15;
					}
				}
			}
			rTangents[0] = rTangents[0] * num;
			rTangents[1] = rTangents[1] * num2;
			if (pOptHigherOrderDerivs == null || pOptHigherOrderDerivs.Size == 0)
			{
				return;
			}
			IwTArray<IwVector3d> iwTArray = pOptHigherOrderDerivs;
			// Second derivatives scale with the square of the parameter scale and third
			// derivatives with its cube. Arrays are taken as [start2nd, end2nd] or [start2nd,
			// end2nd, start3rd, end3rd]; other sizes are left unchanged.
			if (iwTArray.Size == 2)
			{
				iwTArray[0] = iwTArray[0] * num * num;
				iwTArray[1] = iwTArray[1] * num2 * num2;
			}
			if (iwTArray.Size == 4)
			{
				iwTArray[0] = iwTArray[0] * num * num;
				iwTArray[1] = iwTArray[1] * num2 * num2;
				iwTArray[2] = iwTArray[2] * num * num * num;
				iwTArray[3] = iwTArray[3] * num2 * num2 * num2;
			}
		}

		public void GetCanonical(out int rlDimension, out int rlDegree, IwTArray<IwVector3d> rControlPointsList, out IwBSplineCurveForm reBSplineCurveForm, IwTArray<int> rKnotMultiplicities, IwTArray<double> rKnots, out IwKnotType reKnotType, IwTArray<double> rWeights)
		{
			rlDimension = Dimension;
			reBSplineCurveForm = m_eBSplineCurveForm;
			reKnotType = m_eKnotType;
			rlDegree = NurbsCurve.Degree;
			GetKnots(rKnots, rKnotMultiplicities);
			GetControlPolygon(rControlPointsList, rWeights);
		}

		/// <summary>
		/// This method returns the global degree of this B-spline curve.
		/// 
		/// If a B-spline curve has non-uniform degree the maximum degree of this B-spline curve is returned.
		/// </summary>
		/// <returns> global degree of this B-spline curve. </returns>
		public override int Degree
		{
			get
			{
				if (m_nurbsCurve != null)
				{
					return m_nurbsCurve.Degree;
				}
				IwAssert.Fails();
				return 3;
			}
		}

		/// <summary>
		/// Return three-dimensional control points of beginning and ending of this
		/// B-spline curve.  If the curve is rational, the end point on the curve equals the control point / weight.
		/// </summary>
		/// <param name="rStartPoint">start point.</param>
		/// <param name="rEndPoint">end point.</param>
		public override void GetEnds(out IwVector3d rStartPoint, out IwVector3d rEndPoint)
		{
			m_nurbsCurve.GetEndpoints(out rStartPoint, out rEndPoint);
		}

		/// <summary>
		/// Returns the NURBS curve's end points and their respective weights.
		/// </summary>
		/// <param name="rStartPoint">start point.</param>
		/// <param name="rEndPoint">end point.</param>
		/// <param name="pdStartW">start weight.</param>
		/// <param name="pdEndW">end weight.</param>
		public override void GetEndsWithWeights(out IwVector3d rStartPoint, out IwVector3d rEndPoint, out double pdStartW, out double pdEndW)
		{
			if (m_nurbsCurve.IsPeriodic)
			{
				IwAssert.Message(RootMessages.getString(RootMessages.PERIODIC_NOT_SUPPORTED_2));
			}
			m_nurbsCurve.GetEndpointsWithWeights(out rStartPoint, out rEndPoint, out pdStartW, out pdEndW);
		}

		/// <summary>
		/// This method returns the unique knots of this B-spline curve.
		/// </summary>
		/// <param name="rKnots"> contains the beginnings of non-zero knot vector spans and returns the knots.</param>
		public override void GetKnots(IwTArray<double> rKnots)
		{
			if (m_nurbsCurve != null)
			{
				m_nurbsCurve.GetKnots(rKnots);
				return;
			}
			IwAssert.Fails();
		}

		/// <summary>
		/// NOTE: You MUST pass in a double array that contains the same number of elements as the unique knots of the curve.
		/// This is an ERROR PRONE API...when in doubt, call GetKnots(knotlist, multiplicity list) instead!
		/// 
		/// This method returns the unique knots of this B-spline curve.
		/// </summary>
		/// <param name="rKnots"> an Array which contains the beginnings of non-zero knot vector spans and returns the knots.</param>
		public void GetKnots(double[] rKnots)
		{
			if (m_nurbsCurve != null)
			{
				IwTArray<double> iwTArray = new IwTArray<double>();
				m_nurbsCurve.GetKnots(iwTArray);
				// Reallocating the array replaces only the local reference, so a wrongly sized
				// caller array receives no knots.
				if (rKnots.Length != iwTArray.Size)
				{
					rKnots = new double[iwTArray.Size];
				}
				for (int i = 0; i < iwTArray.Size; i++)
				{
					rKnots[i] = iwTArray[i];
				}
				return;
			}
			IwAssert.Fails();
		}

		/// <summary>
		/// This EXPERT-level method returns the full knot vector of this B-spline curve.
		/// </summary>
		/// <param name="rKnots"> an Array reference which is loaded with the knot vector.</param>
		public void GetFullKnotVector(IwTArray<double> rKnots)
		{
			if (m_nurbsCurve != null)
			{
				m_nurbsCurve.GetFullKnots(rKnots);
				return;
			}
			IwAssert.Fails();
		}

		/// <summary>
		/// This method returns the knot vector of this B-spline curve.
		/// </summary>
		/// <param name="rKnots"> an Array which contains the beginnings of non-zero knot vector spans and returns the knots.</param>
		/// <param name="pKnotMultiplicities"> an Array which contains the multiplicities.  This array can be null if multiplicity info is not needed.</param>
		public override void GetKnots(IwTArray<double> rKnots, IwTArray<int> pKnotMultiplicities)
		{
			if (m_nurbsCurve != null)
			{
				m_nurbsCurve.GetKnots(rKnots, pKnotMultiplicities);
				return;
			}
			IwAssert.Fails();
		}

		/// <summary>
		/// Access method for the number of knots in this B-spline curve.
		/// </summary>
		/// <returns> the number of knots in this B-spline.</returns>
		public override int NumberNaturalKnots
		{
			get
			{
				return m_nurbsCurve.NumberKnots;
			}
		}

		public virtual int NumberControlPoints
		{
			get
			{
				return m_nurbsCurve.NumberControlPoints;
			}
		}

		/// <summary>
		/// This is an EXPERT-level method which is used to return a subset of the knots of this B-spline curve.
		/// </summary>
		/// <param name="lStartIndex"> knot index of the first desired knot.</param>
		/// <param name="lEndIndex"> knot index of the last desired knot.</param>
		/// <param name="adKnots"> returns the requested knots.  The array must be allocated by the caller</param>
		public void GetKnotsExpert(int lStartIndex, int lEndIndex, double[] adKnots)
		{
			// Indices are into the full knot vector, which repeats knots, not the unique list.
			IwAssert.IsTrue(lEndIndex < m_nurbsCurve.NumberKnots);
			IwAssert.IsTrue(lStartIndex <= lEndIndex);
			for (int i = lStartIndex; i <= lEndIndex; i++)
			{
				adKnots[i - lStartIndex] = m_nurbsCurve.KnotVector[i];
			}
		}

		/// <summary>
		/// Returns the closest knot-span of this B-spline curve containing a param value.  If the
		/// value is on a boundary then the knot-span will be the one on the desired side
		/// of the boundary.
		/// </summary>
		/// <param name="parameter">  param to test.</param>
		/// <param name="fromLeft"> is the desired side of the boundary.</param>
		/// <returns> parameter interval containing this param value. </returns>
		public override IwExtent1d GetKnotSpanInterval(double parameter, bool fromLeft)
		{
			IwExtent1d result;
			NurbsCurve.FindSpanAndInterval(parameter, out result, !fromLeft);
			return result;
		}

		/// <summary>
		/// This method returns one (3- or 4-dimensional) control point of this B-spline curve.
		/// </summary>
		/// <param name="eCtrlPointForm">  output form for control points.</param>
		/// <param name="lIndex"> used to specify which control point is requested.</param>
		/// <param name="rControlPoint"> result</param>
		/// <param name="rdWeight"> result</param>
		public void GetControlPoint(IwControlPointFormType eCtrlPointForm, int lIndex, ref IwVector3d rControlPoint, out double rdWeight)
		{
			rdWeight = 0.0;
			double[] array = new double[4];
			array[3] = 1.0;
			// array[3] is preset to 1, so the weight reads 1 for forms that write no weight.
			GetControlPointsExpert(eCtrlPointForm, lIndex, lIndex, 0, array);
			rControlPoint.Set(array[0], array[1], array[2]);
			rdWeight = array[3];
		}

		/// <summary>
		/// This method returns all control points of this B-spline curve.  This method can be used
		/// to return a subset of the control points.
		/// </summary>
		/// <param name="eCtrlPointForm"> desired output form for control points.</param>
		/// <param name="lStartIndex"> specifies the first control point</param>
		/// <param name="lEndIndex"> specifies the last control point</param>
		/// <param name="lCtrlPointStride"> specifies how many locations between control points in order to compensate for gaps created by IwBSplineCurveForm</param>
		/// <param name="adControlPoints"> an array reference which will be filled (must be allocated by caller)</param>
		public void GetControlPointsExpert(IwControlPointFormType eCtrlPointForm, int lStartIndex, int lEndIndex, int lCtrlPointStride, double[] adControlPoints)
		{
			if (lStartIndex > lEndIndex)
			{
				IwAssert.Fails();
			}
			if (lEndIndex >= m_nurbsCurve.NumberControlPoints)
			{
				IwAssert.Fails();
			}
			bool isRational = IsRational;
			int dimension = Dimension;
			int num = 0;
			for (int i = lStartIndex; i <= lEndIndex; i++)
			{
				IwVector4d iwVector4d = m_nurbsCurve.GetHomogeneousPoint(i);
				double x = iwVector4d.x;
				double y = iwVector4d.y;
				double z = iwVector4d.z;
				double w = iwVector4d.w;
				// The output layout packs x, y, an optional z, then w for the rational forms.
				// lCtrlPointStride must be at least that count, or consecutive points overwrite
				// each other.
				if (eCtrlPointForm == IwControlPointFormType.NonRational)
				{
					if (isRational)
					{
						adControlPoints[num] = x / w;
						adControlPoints[num + 1] = y / w;
						if (dimension > 2)
						{
							adControlPoints[num + 2] = z / w;
						}
					}
					else
					{
						adControlPoints[num] = x;
						adControlPoints[num + 1] = y;
						if (dimension > 2)
						{
							adControlPoints[num + 2] = z;
						}
					}
				}
				if (eCtrlPointForm == IwControlPointFormType.HomogeneousRational)
				{
					adControlPoints[num] = x;
					adControlPoints[num + 1] = y;
					if (dimension > 2)
					{
						adControlPoints[num + 2] = z;
						adControlPoints[num + 3] = w;
					}
					else
					{
						adControlPoints[num + 2] = w;
					}
				}
				if (eCtrlPointForm == IwControlPointFormType.EuclidianRational)
				{
					if (!isRational)
					{
						w = 1.0;
					}
					adControlPoints[num] = x / w;
					adControlPoints[num + 1] = y / w;
					if (dimension > 2)
					{
						adControlPoints[num + 2] = z / w;
						adControlPoints[num + 3] = w;
					}
					else
					{
						adControlPoints[num + 2] = w;
					}
				}
				num += lCtrlPointStride;
			}
		}

		/// <summary>
		/// This method returns the STEP parameter interval of this B-spline curve, which equals its natural interval.
		/// </summary>
		/// <returns> STEP parameter interval.</returns>
		public override IwExtent1d STEPInterval
		{
			get
			{
				return NaturalInterval;
			}
		}

		/// <summary>
		/// This method returns the natural parameter interval of this B-spline curve.
		/// </summary>
		/// <returns> natural parameter interval.</returns>
		public override IwExtent1d NaturalInterval
		{
			get
			{
				return NurbsCurve.NaturalInterval;
			}
		}

		/// <summary>
		/// The boxes hold the control points of the curve's piece over the interval (convex hull
		/// property): those of a copy of its NURBS with the interval's ends raised to full
		/// multiplicity. A periodic curve over less than its whole interval takes the sampled box.
		/// </summary>
		public override void CalculateBoundingBox(IwExtent1d crInterval, ref IwExtent3d pNormalBox, ref IwPseudoBox pPseudoBox)
		{
			bool bWhole = NaturalInterval.IsContainedBy(crInterval);
			if (!bWhole && NurbsCurve.IsPeriodic)
			{
				base.CalculateBoundingBox(crInterval, ref pNormalBox, ref pPseudoBox);
				return;
			}
			IwNurbsCurve pNurbs = new IwNurbsCurve(NurbsCurve);
			int lDegree = pNurbs.Degree, lFirst = 0, lLast = pNurbs.NumberControlPoints - 1;
			if (!bWhole)
			{
				pNurbs.InsertKnot(crInterval.Min, lDegree - pNurbs.FindKnotMultiplicity(crInterval.Min));
				pNurbs.InsertKnot(crInterval.Max, lDegree - pNurbs.FindKnotMultiplicity(crInterval.Max));
				lFirst = Math.Max(pNurbs.FindSpan(crInterval.Min) - lDegree, 0);
				lLast = Math.Min(pNurbs.FindSpan(crInterval.Max, false), pNurbs.NumberControlPoints - 1);
			}
			pNormalBox.Init();
			pPseudoBox.Init();
			for (int i = lFirst; i <= lLast; i++)
			{
				pNormalBox.AddPoint3d(pNurbs.GetEuclideanPoint(i));
				pPseudoBox.AddPoint3d(pNurbs.GetEuclideanPoint(i));
			}
		}

		/// <summary>
		/// Returns the number of knots this B-spline curve has when duplicate knots are removed.
		/// </summary>
		/// <returns>The number of unique knots.</returns>
		public int GetNumberOfUniqueKnots()
		{
			IwTArray<double> iwTArray = new IwTArray<double>();
			GetKnots(iwTArray);
			return iwTArray.Size;
		}

		public override IwBSplineCurve GetNURBS(bool bAnalytic)
		{
			if (m_nurbsCurve == null)
			{
				MakeNurbCurve();
			}
			return this;
		}

		/// <summary>
		/// Get the open polygon of the B-spline curve on a sub-region of this B-spline curve.
		/// </summary>
		/// <param name="crInterval"> specifies the sub-region.</param>
		/// <param name="rEuclidianPolygon"> an Array containing points which define a polygon following the points of
		/// this B-spline curve.</param>
		public override void GetPolygon(IwExtent1d crInterval, IwTArray<IwVector3d> rEuclidianPolygon)
		{
			rEuclidianPolygon.ReSet();
			IwExtent1d naturalInterval = NaturalInterval;
			if (m_nurbsCurve.NumberControlPoints > 0 && !crInterval.IsContainedBy(naturalInterval))
			{
				IwAssert.Fails();
			}
			int index;
			int num;
			if ((naturalInterval.Min == crInterval.Min && naturalInterval.Max == crInterval.Max) || m_nurbsCurve.NumberControlPoints == 0)
			{
				index = 0;
				num = m_nurbsCurve.NumberControlPoints;
			}
			else
			{
				// The sub-polygon runs from the span containing Min, taken from the right, back
				// Degree points, through the span containing Max, taken from the left.
				int knotSpanIndex = m_nurbsCurve.FindSpan(crInterval.Min, true);
				int knotSpanIndex2 = m_nurbsCurve.FindSpan(crInterval.Max, false);
				index = knotSpanIndex - m_nurbsCurve.Degree;
				num = knotSpanIndex2 - index + 1;
			}
			IwVector3d point = default(IwVector3d);
			rEuclidianPolygon.ReSet();
			for (int i = 0; i < num; i++)
			{
				point = m_nurbsCurve.GetEuclideanPoint(index + i);
				rEuclidianPolygon.Add(point);
			}
		}

		/// <summary>
		/// This method returns a polygon which uses all the actual control points of the underlying B-spline
		/// curve including points at the ends that are not evaluated on the curve.  The points are returned in dehomogenized
		/// form only.
		/// </summary>
		/// <param name="rControlPointsList"> returns the polygon control points.</param>
		public void GetControlPolygon(IwTArray<IwVector3d> rControlPointsList)
		{
			IwTArray<double> rWeights = new IwTArray<double>();
			GetControlPolygon(rControlPointsList, rWeights);
		}

		/// <summary>
		/// Get the control polygon in 3-space along with the array of weights used to dehomogenize the
		/// control points. This method returns a polygon which uses all the actual control points of
		/// the underlying B-spline curve including points at the ends that are not evaluated on the
		/// curve.  
		/// </summary>
		/// <param name="rControlPointsList"> Returns the polygon control points</param>
		/// <param name="rWeights">returns the NURBS weights which were used to <b>dehomogenize</b> the polygon.
		/// The array is left empty when the curve carries no weights.</param>
		public void GetControlPolygon(IwTArray<IwVector3d> rControlPointsList, IwTArray<double> rWeights)
		{
			rControlPointsList.ReSet();
			rWeights.ReSet();
			int num = m_nurbsCurve.NumberControlPoints;
			rControlPointsList.SetSize(num);
			for (int i = 0; i < num; i++)
			{
				rControlPointsList[i] = m_nurbsCurve.GetEuclideanPoint(i);
			}
			// Weights are copied only for weighted curves; for polynomial curves rWeights stays
			// empty.
			if (m_nurbsCurve.IsRational())
			{
				rWeights.SetSize(num);
				Array.Copy(m_nurbsCurve.Weights, rWeights.DataArray, num);
			}
		}

		/// <summary>
		/// This method returns an Array of pairs of knots representing regions of this B-spline curve having zero
		/// derivative magnitude at both ends of the region.
		/// </summary>
		/// <param name="rSegments"> points to an Array to be filled with the knot pairs.</param>
		public override void GetNullSegments(IwTArray<double> rSegments)
		{
			rSegments.ReSet();
			IwTArray<double> iwTArray = new IwTArray<double>(256);
			GetKnots(iwTArray);
			IwVector3d[] littleVector3dArray = IwVector3d.GetLittleVector3dArray();
			try
			{
				for (int i = 1; i < iwTArray.Size; i++)
				{
					// The start of a span is evaluated from the right and its end from the left,
					// so a speed jump at a knot does not affect the test. The first test uses <=
					// and the second uses <.
					Evaluate(iwTArray[i - 1], 1, true, littleVector3dArray);
					if (littleVector3dArray[1].LengthSquared() <= 1e-24)
					{
						Evaluate(iwTArray[i], 1, false, littleVector3dArray);
						if (littleVector3dArray[1].LengthSquared() < 1e-24)
						{
							rSegments.Add(iwTArray[i - 1]);
							rSegments.Add(iwTArray[i]);
						}
					}
				}
			}
			finally
			{
				IwVector3d.RecycleLittleVector3dArray(littleVector3dArray);
			}
		}

		/// <summary>
		/// This method returns true if this B-spline curve has any zero-length derivatives at its knots.
		/// </summary>
		public override bool HasNullSegments()
		{
			IwTArray<double> iwTArray = new IwTArray<double>(256);
			GetKnots(iwTArray);
			IwVector3d[] littleVector3dArray = IwVector3d.GetLittleVector3dArray();
			try
			{
				for (int i = 0; i < iwTArray.Size; i++)
				{
					Evaluate(iwTArray[i], 1, true, littleVector3dArray);
					if (littleVector3dArray[1].LengthSquared() < 1e-24)
					{
						return true;
					}
					Evaluate(iwTArray[i], 1, false, littleVector3dArray);
					if (littleVector3dArray[1].LengthSquared() < 1e-24)
					{
						return true;
					}
				}
			}
			finally
			{
				IwVector3d.RecycleLittleVector3dArray(littleVector3dArray);
			}
			return false;
		}

		/// <summary>
		/// This method is used to insert  a knot into this B-spline curve.
		/// </summary>
		/// <param name="dNewKnot"> newly computed knot</param>
		/// <param name="lNumKnotInsertions"> number of times the knot is inserted</param>
		public void InsertOneKnot(double dNewKnot, int lNumKnotInsertions)
		{
			// Inserting knots invalidates any named knot pattern, so the knot type is reset before
			// editing.
			m_eKnotType = IwKnotType.UnspecifiedKnots;
			// Pre- and post-edit notifications bracket the change so listeners see the state
			// before and after the edit.
			Notify(IwNotifyOperation.PreEditNotification, null, null);
			NurbsCurve.InsertKnot(dNewKnot, lNumKnotInsertions);
			Notify(IwNotifyOperation.PostEditNotification, null, null);
		}

		/// <summary>
		/// This method is used to insert knots into this B-spline curve.
		/// </summary>
		/// <param name="rNewKnots"> an array containing newly computed knots</param>
		public void InsertKnots(IwTArray<double> rNewKnots)
		{
			if (rNewKnots.Size == 0)
			{
				return;
			}
			m_eKnotType = IwKnotType.UnspecifiedKnots;
			Notify(IwNotifyOperation.PreEditNotification, null, null);
			NurbsCurve.RefineKnotVector(rNewKnots.CreateArrayCopy());
			Notify(IwNotifyOperation.PostEditNotification, null, null);
		}

		/// <summary>
		/// This method inserts additional knots into each knot span so that the approximate
		/// curve length between neighbouring knots is about the given distance.
		/// </summary>
		/// <param name="dDistance">distance between points on the curve.</param>
		public void InsertKnotsByDistance(double dDistance)
		{
			m_eKnotType = IwKnotType.UnspecifiedKnots;
			IwTArray<double> iwTArray = new IwTArray<double>(256);
			IwTArray<double> iwTArray2 = new IwTArray<double>(256);
			GetKnots(iwTArray);
			for (int i = 1; i < iwTArray.Size; i++)
			{
				IwExtent1d u = new IwExtent1d(iwTArray[i - 1], iwTArray[i]);
				if (u.Length >= 1E-06)
				{
					// Each span of at least 1e-6 gets floor(length/dDistance) equally spaced
					// interior knots; a span of length 10 with dDistance 3 gets 3 knots at 1/4,
					// 1/2 and 3/4 of the span.
					int num = (int)(ApproximateLength(u, 10) / dDistance);
					for (int j = 0; j < num; j++)
					{
						double u2 = (j + 1.0) / (num + 1.0);
						iwTArray2.Add(u.Evaluate(u2));
					}
				}
			}
			InsertKnots(iwTArray2);
		}

		/// <summary>
		/// This method interpolates a set of 3D Points to create a new B-spline curve.  It will
		/// create a line when the points are collinear and a degenerate curve when they coincide.
		/// </summary>
		/// <param name="crPoints"> a set of Points through which to interpolate.</param>
		/// <param name="cpOptParams"> optional Array of parameters that corresponds to each point.</param>
		/// <param name="lDegree"> desired degree of resulting curve, 2 is used if three points are given.</param>
		/// <param name="pOptStartTangent"> optional tangent to be used for the start point.</param>
		/// <param name="pOptEndTangent"> optional tangent to be used for the end point.</param>
		/// <param name="bIsClosedCurve"> indicates whether the curve should attempt to close.</param>
		/// <param name="eParametrization"> specifies method of chord length distribution of parameter space.</param>
		/// <param name="rpNewCurve"> new curve that was created to interpolate the points.</param>
		public static void InterpolatePoints(IwTArray<IwVector3d> crPoints, IwTArray<double> cpOptParams, int lDegree, IwVector3d? pOptStartTangent, IwVector3d? pOptEndTangent, bool bIsClosedCurve, IwCurveParameterizationType eParametrization, out IwBSplineCurve rpNewCurve)
		{
			IwTArray<IwVector3d> iwTArray = null;
			if (pOptStartTangent != null || pOptEndTangent != null)
			{
				iwTArray = new IwTArray<IwVector3d>();
				if (pOptStartTangent != null)
				{
					iwTArray.Add(pOptStartTangent.Value);
				}
				else
				{
					// A missing tangent is passed as a zero vector so the array always holds start
					// and end in fixed positions.
					iwTArray.Add(new IwVector3d(0.0, 0.0, 0.0));
				}
				if (pOptEndTangent != null)
				{
					iwTArray.Add(pOptEndTangent.Value);
				}
				else
				{
					iwTArray.Add(new IwVector3d(0.0, 0.0, 0.0));
				}
			}
			rpNewCurve = null;
			if (pOptStartTangent == null && pOptEndTangent == null)
			{
				bool flag = true;
				IwVector3d iwVector3d = crPoints[0];
				IwVector3d value = crPoints.LastElement;
				IwVector3d iwVector3d2 = crPoints[crPoints.Size / 2];
				// The tolerance grows with the first point's largest coordinate, so points far
				// from the origin are not rejected by rounding.
				double num = 1E-12 * (1.0 + iwVector3d.MaxDimension);
				if (iwVector3d.DistanceBetween(value) > num)
				{
					// Every interior point within tolerance of the end-to-end segment gives a
					// straight line instead of an interpolating curve.
					for (int i = 1; i < crPoints.Size - 1; i++)
					{
						double num2;
						double num3;
						IwGeometryUtilities.SegmentPointDistance(iwVector3d, value, crPoints[i], out num2, out num3);
						if (num2 > num)
						{
							flag = false;
							break;
						}
					}
					if (flag)
					{
						IwCurve lineCurve;
						IwCurve.CreateLineSegment(3, false, crPoints[0], crPoints.LastElement, out lineCurve);
						rpNewCurve = lineCurve as IwBSplineCurve;
						return;
					}
				}
				else if (iwVector3d.DistanceBetween(iwVector3d2) < num && value.DistanceBetween(iwVector3d2) < num)
				{
					CreateDegenerateCurve(2, crPoints[0], out rpNewCurve);
					return;
				}
			}
			// Two points without collinear handling return with rpNewCurve null.
			if (crPoints.Size == 2)
			{
				return;
			}
			// Three points allow at most degree 2.
			if (crPoints.Size == 3)
			{
				lDegree = 2;
			}
			CreateInterpolatingCurve(eParametrization, 3, lDegree, crPoints, cpOptParams, iwTArray, null, false, out rpNewCurve);
			// For a closed curve without given tangents, the second and second-to-last control
			// points are projected onto a shared line through the averaged end point along the
			// averaged end tangent. This makes the end tangents collinear, giving tangent
			// continuity at the seam.
			if (bIsClosedCurve && iwTArray == null)
			{
				IwExtent1d naturalInterval = rpNewCurve.NaturalInterval;
				rpNewCurve.Evaluate1st(naturalInterval.Evaluate(0.0), true, out IwVector3d value2, out IwVector3d value3);
				rpNewCurve.Evaluate1st(naturalInterval.Evaluate(1.0), true, out IwVector3d value4, out IwVector3d value5);
				IwVector3d iwVector3d3 = (value2 + value4) / 2.0;
				IwVector3d value6 = (value3 + value5) / 2.0;
				value6.Unitize();
				IwVector3d iwVector3d4 = default(IwVector3d);
				IwVector3d value7 = default(IwVector3d);
				double weight;
				rpNewCurve.GetControlPoint(IwControlPointFormType.NonRational, 1, ref iwVector3d4, out weight);
				IwVector3d iwVector3d5 = IwGeometryUtilities.LineClosestPoint(iwVector3d3, value6, iwVector3d4);
				rpNewCurve.SetControlPoint(IwControlPointFormType.NonRational, 1, iwVector3d5, weight);
				int idx = rpNewCurve.NumberControlPoints - 2;
				rpNewCurve.GetControlPoint(IwControlPointFormType.NonRational, idx, ref value7, out weight);
				IwVector3d iwVector3d6 = IwGeometryUtilities.LineClosestPoint(iwVector3d3, value6, value7);
				rpNewCurve.SetControlPoint(IwControlPointFormType.NonRational, idx, iwVector3d6, weight);
			}
		}
	}
}
