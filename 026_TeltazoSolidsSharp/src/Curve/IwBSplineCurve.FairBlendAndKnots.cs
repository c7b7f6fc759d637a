using System;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Curve
{
	public partial class IwBSplineCurve : IwCurve
	{
		public static void FairBlendCurveDerivativesWithOGH(IwTArray<IwVector3d> rPoints, IwTArray<IwVector3d> rTangents, IwTArray<IwVector3d> pOptHigherOrderDerivs, bool bPreventInflection)
		{
			double dStartScale = 1.0;
			double dEndScale = 1.0;
			if (rPoints.Size != 2)
			{
				IwAssert.Fails();
			}
			if (rTangents.Size != 2)
			{
				IwAssert.Fails();
			}
			IwVector3d startPoint = rPoints[0];
			IwVector3d endPoint = rPoints[1];
			IwVector3d startTangent = rTangents[0];
			IwVector3d endTangent = rTangents[1];
			IwVector3d chord = endPoint - startPoint;
			double dEndTanSq = endTangent.Dot(endTangent);
			double dStartTanSq = startTangent.Dot(startTangent);
			double dTanDot = startTangent.Dot(endTangent);
			double dParamEnd = 1.0;
			double dParamStart = 0.0;
			// dStartNumer/dStartDenom and dEndNumer/dEndDenom are the closed-form scales a and b that minimize the
			// cubic's second-derivative energy for end tangents a*T0 and b*T1. The (dParamEnd - dParamStart)
			// factor is the parameter span, which is 1 here.
			double dStartNumer = 6.0 * (chord.Dot(startTangent) * dEndTanSq) - 3.0 * (chord.Dot(endTangent) * dTanDot);
			double dStartDenom = (4.0 * dStartTanSq * dEndTanSq - dTanDot * dTanDot) * (dParamEnd - dParamStart);
			// Parallel tangents make the denominator vanish; the default scale of 1 is then kept.
			if (Math.Abs(dStartDenom) > 1e-12)
			{
				dStartScale = dStartNumer / dStartDenom;
			}
			double dEndNumer = 3.0 * (chord.Dot(startTangent) * dTanDot) - 6.0 * (chord.Dot(endTangent) * dStartTanSq);
			double dEndDenom = (dTanDot * dTanDot - 4.0 * dStartTanSq * dEndTanSq) * (dParamEnd - dParamStart);
			if (Math.Abs(dEndDenom) > 1e-12)
			{
				dEndScale = dEndNumer / dEndDenom;
			}
			// rTangents and pOptHigherOrderDerivs are scaled in place; the caller's arrays carry
			// the result.
			rTangents[0] = rTangents[0] * dStartScale * 1.0;
			rTangents[1] = rTangents[1] * dEndScale * 1.0;
			if (pOptHigherOrderDerivs == null || pOptHigherOrderDerivs.Size == 0)
			{
				return;
			}
			IwTArray<IwVector3d> derivs = pOptHigherOrderDerivs;
			if (derivs.Size == 2)
			{
				derivs[0] = derivs[0] * dStartScale * dStartScale;
				derivs[1] = derivs[1] * dEndScale * dEndScale;
			}
			if (derivs.Size == 4)
			{
				derivs[0] = derivs[0] * dStartScale * dStartScale;
				derivs[1] = derivs[1] * dEndScale * dEndScale;
				derivs[2] = derivs[2] * dStartScale * dStartScale * dStartScale;
				derivs[3] = derivs[3] * dEndScale * dEndScale * dEndScale;
			}
		}

		public static IwBSplineCurve CreateScaledFairBlendCurve(double blendScale, IwTArray<IwVector3d> startAndEndPoint, IwTArray<IwVector3d> startAndEndTangent, IwTArray<IwVector3d> optHigherOrderDerivatives, bool bPreventInflection)
		{
			int lDegree = 3;
			if (startAndEndTangent.Size > 1)
			{
				// blendScale is multiplied by chord / mean tangent length, so tangents of length 1
				// across a chord of 5 with blendScale 1 become length 5.
				double dChord = startAndEndPoint[0].DistanceBetween(startAndEndPoint[1]);
				double dMeanTanLength = (startAndEndTangent[0].Length() + startAndEndTangent[1].Length()) / 2.0;
				double dChordRatio = dChord / dMeanTanLength;
				blendScale *= dChordRatio;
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
						lDegree = 5;
					}
					if (optHigherOrderDerivatives.Size == 4)
					{
						optHigherOrderDerivatives[0] = optHigherOrderDerivatives[0] * blendScale * blendScale;
						optHigherOrderDerivatives[1] = optHigherOrderDerivatives[1] * blendScale * blendScale;
						optHigherOrderDerivatives[2] = optHigherOrderDerivatives[2] * blendScale * blendScale * blendScale;
						optHigherOrderDerivatives[3] = optHigherOrderDerivatives[3] * blendScale * blendScale * blendScale;
						lDegree = 7;
					}
				}
			}
			IwBSplineCurve result;
			CreateInterpolatingCurve(IwCurveParameterizationType.Uniform, 3, lDegree, startAndEndPoint, startAndEndTangent, optHigherOrderDerivatives, false, out result);
			return result;
		}

		public static void FairBlendCurveDerivatives(IwTArray<IwVector3d> rPoints, IwTArray<IwVector3d> rTangents, IwTArray<IwVector3d> pOptHigherOrderDerivs, bool bPreventInflection)
		{
			double dStartScale = 1.0;
			double dEndScale = 1.0;
			if (rPoints.Size != 2)
			{
				IwAssert.Fails();
			}
			if (rTangents.Size != 2)
			{
				IwAssert.Fails();
			}
			IwVector3d chordVec = rPoints[0] - rPoints[1];
			double dChordLength = chordVec.Length();
			IwVector3d endDir = -rTangents[1];
			IwVector3d startDir = rTangents[0];
			// A near-zero tangent cannot be unitized, so the tangents and derivatives are returned
			// unchanged.
			if (endDir.LengthSquared() < 1e-24 || startDir.LengthSquared() < 1e-24)
			{
				return;
			}
			endDir.Unitize();
			startDir.Unitize();
			IwVector3d dirDiff = startDir - endDir;
			double dChord = chordVec.Length();
			bool bUseTripleChord = false;
			// The start tangent has a positive component along P0-P1 and the negated end tangent a
			// negative one, beyond a tolerance scaled by the chord; in that case the quadratic is
			// skipped and 3*chord is used.
			if (startDir.Dot(chordVec) > 1e-12 * dChordLength && endDir.Dot(chordVec) < -1e-12 * dChordLength)
			{
				bUseTripleChord = true;
			}
			bool bUseChord = false;
			if (startDir.Dot(endDir) < 0.0)
			{
				double dAngle;
				startDir.AngleBetweenInRadians(endDir, out dAngle);
				// The angle test (about 175 degrees) marks tangents that are nearly opposite;
				// depending on which side the end tangent faces along the chord, the arm length
				// becomes 3*chord or just chord.
				if (dAngle > 3.0543261909900763)
				{
					if (endDir.Dot(chordVec) < 0.0)
					{
						bUseTripleChord = true;
					}
					else
					{
						bUseChord = true;
					}
				}
			}
			double dArmLength = 0.0;
			if (bUseTripleChord)
			{
				dArmLength = 3.0 * dChord;
			}
			else if (bUseChord)
			{
				dArmLength = dChord;
			}
			else
			{
				double[] adCoeffs = new double[3];
				adCoeffs[2] = dirDiff.Dot(dirDiff) - 1.0;
				adCoeffs[1] = 2.0 * chordVec.Dot(dirDiff);
				adCoeffs[0] = chordVec.Dot(chordVec);
				// When the discriminant is negative, c0 is replaced by c1^2/(4*c2), which makes it
				// zero, so the solver returns the double root -c1/(2*c2) instead of no root.
				if (adCoeffs[1] * adCoeffs[1] < 4.0 * adCoeffs[2] * adCoeffs[0])
				{
					adCoeffs[0] = adCoeffs[1] * adCoeffs[1] / (4.0 * adCoeffs[2]);
				}
				int lNumRoots;
				double[] adRoots = new double[2];
				// Solves c2*t^2 + c1*t + c0 = 0 for a common control arm length t, using the chord
				// d (P0-P1) and the unit tangent difference D: |d + t*D|^2 = t^2, i.e. the middle
				// control leg of the cubic equals the end legs.
				IwPolynomial.SolveQuadricEqn(adCoeffs, 1e-12, out lNumRoots, adRoots);
				if (lNumRoots == 1)
				{
					// A single root smaller than a third of the chord is replaced by chord/0.8 so
					// the tangents do not collapse.
					if (Math.Abs(adRoots[0]) < dChord / 3.0)
					{
						adRoots[0] = dChord / 0.8;
					}
					dArmLength = 3.0 * Math.Abs(adRoots[0]);
				}
				if (lNumRoots == 2)
				{
					// With two roots the smallest non-negative one is used; if both are negative,
					// 3*chord/0.8 is used.
					if (adRoots[0] < 0.0)
					{
						if (adRoots[1] < 0.0)
						{
							dArmLength = 3.0 * dChord / 0.8;
						}
						else
						{
							dArmLength = 3.0 * adRoots[1];
						}
					}
					else if (adRoots[1] < 0.0)
					{
						dArmLength = 3.0 * adRoots[0];
					}
					else
					{
						dArmLength = 3.0 * Math.Min(adRoots[0], adRoots[1]);
					}
				}
				dArmLength = Math.Abs(dArmLength);
				if (lNumRoots == 0)
				{
					double num8 = chordVec.Length();
					dStartScale = 2.0 * num8 / rTangents[0].Length();
					dEndScale = 2.0 * num8 / rTangents[1].Length();
				}
			}
			// Arm length is capped at three times the chord; for a chord of 2 the tangent
			// magnitudes can reach at most 6.
			if (dArmLength > 3.0 * dChord)
			{
				dArmLength = 3.0 * dChord;
			}
			// Each tangent is rescaled to the shared length dArmLength, so dStartScale = dArmLength / |T0|; for |T0| =
			// 4 and dArmLength = 6 the scale is 1.5. When dArmLength stays 0, the scales from the no-root
			// branch (2*chord/|T|) or 1 are kept.
			if (dArmLength > 0.0)
			{
				dStartScale = dArmLength / rTangents[0].Length();
				dEndScale = dArmLength / rTangents[1].Length();
			}
			if (bPreventInflection)
			{
				// Here * between vectors is treated as the cross product: tanNormal is normal to
				// the tangent plane, and endPlaneNormal lies in that plane perpendicular to the end
				// tangent.
				IwVector3d tanNormal = rTangents[0] * rTangents[1];
				IwVector3d endPlaneNormal = tanNormal * rTangents[1];
				if (endPlaneNormal.LengthSquared() > 1e-24)
				{
					endPlaneNormal.Unitize();
					IwVector3d chordDir = rPoints[0] - rPoints[1];
					if (chordDir.LengthSquared() > 1e-24)
					{
						chordDir.Unitize();
						double dChordSide = chordDir.Dot(endPlaneNormal);
						IwVector3d startInnerPt = rPoints[0] + rTangents[0] * dStartScale / 3.0;
						IwVector3d startArm = startInnerPt - rPoints[0];
						double dStartInnerSide = (startInnerPt - rPoints[1]).Dot(endPlaneNormal);
						double dStartCut = 1.0;
						double dEndCut = 1.0;
						// The sign product is negative when the first inner control point (P0 +
						// T0*dStartScale/3) falls on the far side of the plane through P1 with normal
						// endPlaneNormal, so its arm is shortened to where it meets that plane.
						if (dChordSide * dStartInnerSide < 0.0)
						{
							bool bStartCoincident;
							if (!IwGeometryUtilities.LinePlaneIntersect(rPoints[0], startArm, rPoints[1], endPlaneNormal, out dStartCut, out bStartCoincident))
							{
								IwAssert.Fails();
								return;
							}
							// Intersection parameters below 0.2 are reset to 1, so an arm is never
							// cut to less than a fifth of its length.
							if (dStartCut < 0.2)
							{
								dStartCut = 1.0;
							}
							if (dStartCut < 0.0 || dStartCut > 1.0)
							{
								IwAssert.Message(RootMessages.getString(RootMessages.INFLECTION_SCALE_OUT_OF_RANGE));
							}
						}
						IwVector3d startPlaneNormal = tanNormal * rTangents[0];
						startPlaneNormal.Unitize();
						chordDir = -chordDir;
						double dRevChordSide = chordDir.Dot(startPlaneNormal);
						IwVector3d endInnerPt = rPoints[1] - rTangents[1] * dEndScale / 3.0;
						double dEndInnerSide = new IwVector3d(endInnerPt - rPoints[0]).Dot(startPlaneNormal);
						IwVector3d endArm = endInnerPt - rPoints[1];
						if (dRevChordSide * dEndInnerSide < 0.0)
						{
							bool bEndCoincident;
							if (IwGeometryUtilities.LinePlaneIntersect(rPoints[1], endArm, rPoints[0], startPlaneNormal, out dEndCut, out bEndCoincident))
							{
								if (bEndCoincident)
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
							if (dEndCut < 0.2)
							{
								dEndCut = 1.0;
							}
							if (dEndCut < 0.0 || dEndCut > 1.0)
							{
								IwAssert.Message(RootMessages.getString(RootMessages.INFLECTION_SCALE_OUT_OF_RANGE));
							}
						}
						// Both arms share the smaller cut factor so the two scales stay in the
						// same ratio.
						double dCut = Math.Min(dStartCut, dEndCut);
						dStartScale *= dCut;
						dEndScale *= dCut;
					}
				}
			}
			rTangents[0] = rTangents[0] * dStartScale;
			rTangents[1] = rTangents[1] * dEndScale;
			if (pOptHigherOrderDerivs == null || pOptHigherOrderDerivs.Size == 0)
			{
				return;
			}
			IwTArray<IwVector3d> derivs = pOptHigherOrderDerivs;
			// Second derivatives scale with the square of the parameter scale and third
			// derivatives with its cube. Arrays are taken as [start2nd, end2nd] or [start2nd,
			// end2nd, start3rd, end3rd]; other sizes are left unchanged.
			if (derivs.Size == 2)
			{
				derivs[0] = derivs[0] * dStartScale * dStartScale;
				derivs[1] = derivs[1] * dEndScale * dEndScale;
			}
			if (derivs.Size == 4)
			{
				derivs[0] = derivs[0] * dStartScale * dStartScale;
				derivs[1] = derivs[1] * dEndScale * dEndScale;
				derivs[2] = derivs[2] * dStartScale * dStartScale * dStartScale;
				derivs[3] = derivs[3] * dEndScale * dEndScale * dEndScale;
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
				IwTArray<double> uniqueKnots = new IwTArray<double>();
				m_nurbsCurve.GetKnots(uniqueKnots);
				// Reallocating the array replaces only the local reference, so a wrongly sized
				// caller array receives no knots.
				if (rKnots.Length != uniqueKnots.Size)
				{
					rKnots = new double[uniqueKnots.Size];
				}
				for (int i = 0; i < uniqueKnots.Size; i++)
				{
					rKnots[i] = uniqueKnots[i];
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
			double[] adCoords = new double[4];
			adCoords[3] = 1.0;
			// adCoords[3] is preset to 1, so the weight reads 1 for forms that write no weight.
			GetControlPointsExpert(eCtrlPointForm, lIndex, lIndex, 0, adCoords);
			rControlPoint.Set(adCoords[0], adCoords[1], adCoords[2]);
			rdWeight = adCoords[3];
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
			int lOffset = 0;
			for (int i = lStartIndex; i <= lEndIndex; i++)
			{
				IwVector4d homogPoint = m_nurbsCurve.GetHomogeneousPoint(i);
				double x = homogPoint.x;
				double y = homogPoint.y;
				double z = homogPoint.z;
				double w = homogPoint.w;
				// The output layout packs x, y, an optional z, then w for the rational forms.
				// lCtrlPointStride must be at least that count, or consecutive points overwrite
				// each other.
				if (eCtrlPointForm == IwControlPointFormType.NonRational)
				{
					if (isRational)
					{
						adControlPoints[lOffset] = x / w;
						adControlPoints[lOffset + 1] = y / w;
						if (dimension > 2)
						{
							adControlPoints[lOffset + 2] = z / w;
						}
					}
					else
					{
						adControlPoints[lOffset] = x;
						adControlPoints[lOffset + 1] = y;
						if (dimension > 2)
						{
							adControlPoints[lOffset + 2] = z;
						}
					}
				}
				if (eCtrlPointForm == IwControlPointFormType.HomogeneousRational)
				{
					adControlPoints[lOffset] = x;
					adControlPoints[lOffset + 1] = y;
					if (dimension > 2)
					{
						adControlPoints[lOffset + 2] = z;
						adControlPoints[lOffset + 3] = w;
					}
					else
					{
						adControlPoints[lOffset + 2] = w;
					}
				}
				if (eCtrlPointForm == IwControlPointFormType.EuclidianRational)
				{
					if (!isRational)
					{
						w = 1.0;
					}
					adControlPoints[lOffset] = x / w;
					adControlPoints[lOffset + 1] = y / w;
					if (dimension > 2)
					{
						adControlPoints[lOffset + 2] = z / w;
						adControlPoints[lOffset + 3] = w;
					}
					else
					{
						adControlPoints[lOffset + 2] = w;
					}
				}
				lOffset += lCtrlPointStride;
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
			IwTArray<double> uniqueKnots = new IwTArray<double>();
			GetKnots(uniqueKnots);
			return uniqueKnots.Size;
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
			int lCount;
			if ((naturalInterval.Min == crInterval.Min && naturalInterval.Max == crInterval.Max) || m_nurbsCurve.NumberControlPoints == 0)
			{
				index = 0;
				lCount = m_nurbsCurve.NumberControlPoints;
			}
			else
			{
				// The sub-polygon runs from the span containing Min, taken from the right, back
				// Degree points, through the span containing Max, taken from the left.
				int knotSpanIndex = m_nurbsCurve.FindSpan(crInterval.Min, true);
				int knotSpanIndex2 = m_nurbsCurve.FindSpan(crInterval.Max, false);
				index = knotSpanIndex - m_nurbsCurve.Degree;
				lCount = knotSpanIndex2 - index + 1;
			}
			IwVector3d point = default(IwVector3d);
			rEuclidianPolygon.ReSet();
			for (int i = 0; i < lCount; i++)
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
			int lNumCtrlPts = m_nurbsCurve.NumberControlPoints;
			rControlPointsList.SetSize(lNumCtrlPts);
			for (int i = 0; i < lNumCtrlPts; i++)
			{
				rControlPointsList[i] = m_nurbsCurve.GetEuclideanPoint(i);
			}
			// Weights are copied only for weighted curves; for polynomial curves rWeights stays
			// empty.
			if (m_nurbsCurve.IsRational())
			{
				rWeights.SetSize(lNumCtrlPts);
				Array.Copy(m_nurbsCurve.Weights, rWeights.DataArray, lNumCtrlPts);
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
			IwTArray<double> uniqueKnots = new IwTArray<double>(256);
			GetKnots(uniqueKnots);
			IwVector3d[] littleVector3dArray = IwVector3d.GetLittleVector3dArray();
			try
			{
				for (int i = 1; i < uniqueKnots.Size; i++)
				{
					// The start of a span is evaluated from the right and its end from the left,
					// so a speed jump at a knot does not affect the test. The first test uses <=
					// and the second uses <.
					Evaluate(uniqueKnots[i - 1], 1, true, littleVector3dArray);
					if (littleVector3dArray[1].LengthSquared() <= 1e-24)
					{
						Evaluate(uniqueKnots[i], 1, false, littleVector3dArray);
						if (littleVector3dArray[1].LengthSquared() < 1e-24)
						{
							rSegments.Add(uniqueKnots[i - 1]);
							rSegments.Add(uniqueKnots[i]);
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
			IwTArray<double> uniqueKnots = new IwTArray<double>(256);
			GetKnots(uniqueKnots);
			IwVector3d[] littleVector3dArray = IwVector3d.GetLittleVector3dArray();
			try
			{
				for (int i = 0; i < uniqueKnots.Size; i++)
				{
					Evaluate(uniqueKnots[i], 1, true, littleVector3dArray);
					if (littleVector3dArray[1].LengthSquared() < 1e-24)
					{
						return true;
					}
					Evaluate(uniqueKnots[i], 1, false, littleVector3dArray);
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
			IwTArray<double> uniqueKnots = new IwTArray<double>(256);
			IwTArray<double> newKnots = new IwTArray<double>(256);
			GetKnots(uniqueKnots);
			for (int i = 1; i < uniqueKnots.Size; i++)
			{
				IwExtent1d u = new IwExtent1d(uniqueKnots[i - 1], uniqueKnots[i]);
				if (u.Length >= 1E-06)
				{
					// Each span of at least 1e-6 gets floor(length/dDistance) equally spaced
					// interior knots; a span of length 10 with dDistance 3 gets 3 knots at 1/4,
					// 1/2 and 3/4 of the span.
					int lNumInserts = (int)(ApproximateLength(u, 10) / dDistance);
					for (int j = 0; j < lNumInserts; j++)
					{
						double dFraction = (j + 1.0) / (lNumInserts + 1.0);
						newKnots.Add(u.Evaluate(dFraction));
					}
				}
			}
			InsertKnots(newKnots);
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
			IwTArray<IwVector3d> endTangents = null;
			if (pOptStartTangent != null || pOptEndTangent != null)
			{
				endTangents = new IwTArray<IwVector3d>();
				if (pOptStartTangent != null)
				{
					endTangents.Add(pOptStartTangent.Value);
				}
				else
				{
					// A missing tangent is passed as a zero vector so the array always holds start
					// and end in fixed positions.
					endTangents.Add(new IwVector3d(0.0, 0.0, 0.0));
				}
				if (pOptEndTangent != null)
				{
					endTangents.Add(pOptEndTangent.Value);
				}
				else
				{
					endTangents.Add(new IwVector3d(0.0, 0.0, 0.0));
				}
			}
			rpNewCurve = null;
			if (pOptStartTangent == null && pOptEndTangent == null)
			{
				bool bCollinear = true;
				IwVector3d startPoint = crPoints[0];
				IwVector3d endPoint = crPoints.LastElement;
				IwVector3d midPoint = crPoints[crPoints.Size / 2];
				// The tolerance grows with the first point's largest coordinate, so points far
				// from the origin are not rejected by rounding.
				double dTol = 1E-12 * (1.0 + startPoint.MaxDimension);
				if (startPoint.DistanceBetween(endPoint) > dTol)
				{
					// Every interior point within tolerance of the end-to-end segment gives a
					// straight line instead of an interpolating curve.
					for (int i = 1; i < crPoints.Size - 1; i++)
					{
						double dDistance;
						double dParam;
						IwGeometryUtilities.SegmentPointDistance(startPoint, endPoint, crPoints[i], out dDistance, out dParam);
						if (dDistance > dTol)
						{
							bCollinear = false;
							break;
						}
					}
					if (bCollinear)
					{
						IwCurve lineCurve;
						IwCurve.CreateLineSegment(3, false, crPoints[0], crPoints.LastElement, out lineCurve);
						rpNewCurve = lineCurve as IwBSplineCurve;
						return;
					}
				}
				else if (startPoint.DistanceBetween(midPoint) < dTol && endPoint.DistanceBetween(midPoint) < dTol)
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
			CreateInterpolatingCurve(eParametrization, 3, lDegree, crPoints, cpOptParams, endTangents, null, false, out rpNewCurve);
			// For a closed curve without given tangents, the second and second-to-last control
			// points are projected onto a shared line through the averaged end point along the
			// averaged end tangent. This makes the end tangents collinear, giving tangent
			// continuity at the seam.
			if (bIsClosedCurve && endTangents == null)
			{
				IwExtent1d naturalInterval = rpNewCurve.NaturalInterval;
				rpNewCurve.Evaluate1st(naturalInterval.Evaluate(0.0), true, out IwVector3d startPt, out IwVector3d startDeriv);
				rpNewCurve.Evaluate1st(naturalInterval.Evaluate(1.0), true, out IwVector3d endPt, out IwVector3d endDeriv);
				IwVector3d seamPoint = (startPt + endPt) / 2.0;
				IwVector3d seamTangent = (startDeriv + endDeriv) / 2.0;
				seamTangent.Unitize();
				IwVector3d secondCtrlPt = default(IwVector3d);
				IwVector3d secondLastCtrlPt = default(IwVector3d);
				double weight;
				rpNewCurve.GetControlPoint(IwControlPointFormType.NonRational, 1, ref secondCtrlPt, out weight);
				IwVector3d newSecondCtrlPt = IwGeometryUtilities.LineClosestPoint(seamPoint, seamTangent, secondCtrlPt);
				rpNewCurve.SetControlPoint(IwControlPointFormType.NonRational, 1, newSecondCtrlPt, weight);
				int idx = rpNewCurve.NumberControlPoints - 2;
				rpNewCurve.GetControlPoint(IwControlPointFormType.NonRational, idx, ref secondLastCtrlPt, out weight);
				IwVector3d newSecondLastCtrlPt = IwGeometryUtilities.LineClosestPoint(seamPoint, seamTangent, secondLastCtrlPt);
				rpNewCurve.SetControlPoint(IwControlPointFormType.NonRational, idx, newSecondLastCtrlPt, weight);
			}
		}
	}
}
