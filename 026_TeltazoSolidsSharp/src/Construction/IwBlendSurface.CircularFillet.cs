/*
 * Builds a fillet surface that spans two rail curves with circular cross sections centred on a
 * third curve, and defines a four-unknown residual system for meeting a surface offset with a
 * line. The three input curves first get a common set of knots, and knots are inserted into the
 * caller's curves. A section is then built at each knot of rail 1: a point curve where the rails
 * meet, otherwise a circular arc from the centre curve to both rails. The sections become a ruled
 * surface, a surface of revolution, or a skinned or two-rail swept surface, depending on the shape
 * of the curves. SurfaceOffsetLineFunctions supplies residuals and a Jacobian to an N-function
 * evaluator.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Surface;
using System;

namespace Teltazo.SolidsSharp.Construction
{
	public partial class IwBlendSurface : IwAdvancedSurfacing, IDisposable
	{
		/// <summary>
		/// The number of 90-degree arcs that every circular section of CreateCircularFilletFromCurves
		/// needs: at each knot of rail 1 the arc from the center to both rails turns through the
		/// angle between them (its complement with bComplement), and the widest one, in quarter turns
		/// rounded up, gives the count. Sections whose rails meet within dApproximationTol have no
		/// arc; with no arc at all the count is 1. Error when a rail point lies on the center curve.
		/// </summary>
		public static IwStatus ComputeOptimalKnotCountForCurveArcs(IwBSplineCurve rRail1Curve, IwBSplineCurve rRail2Curve, IwBSplineCurve rCenterLine, bool bComplement, double dApproximationTol, out int rlArcCount)
		{
			// Starting at 1 means that zero knots, or rails that meet at every knot, still give
			// one arc.
			rlArcCount = 1;
			IwTArray<double> knots = new IwTArray<double>();
			rRail1Curve.GetKnots(knots, null);
			for (int i = 0; i < knots.Size; i++)
			{
				rCenterLine.EvaluatePoint(knots[i], out IwVector3d center);
				rRail1Curve.EvaluatePoint(knots[i], out IwVector3d railPoint1);
				rRail2Curve.EvaluatePoint(knots[i], out IwVector3d railPoint2);
				// Where the rails touch, the section collapses to a point, so it needs no arc
				// count.
				if (railPoint1.DistanceBetween(railPoint2) < dApproximationTol)
				{
					continue;
				}
				IwVector3d toRail1 = railPoint1 - center;
				IwVector3d toRail2 = railPoint2 - center;
				if (toRail1.Length() < 1E-12 || toRail2.Length() < 1E-12)
				{
					return IwStatus.Error;
				}
				toRail1.Unitize();
				toRail2.Unitize();
				// The dot product is clamped to [-1, 1] because rounding in unit vectors can push
				// it just outside that range, and Math.Acos would then return NaN.
				double angle = Math.Acos(Math.Max(-1.0, Math.Min(1.0, toRail1.Dot(toRail2))));
				if (bComplement)
				{
					angle = 2.0 * Math.PI - angle;
				}
				// The 1E-09 keeps an exact quarter turn from rounding up. For example, π/2 gives
				// ceiling(1 − 1e-9) = 1, 100° gives ceiling(1.11) = 2, and with bComplement a 90°
				// angle becomes 270° and gives 3.
				rlArcCount = Math.Max(rlArcCount, (int)Math.Ceiling(angle / (0.5 * Math.PI) - 1E-09));
			}
			return IwStatus.Success;
		}

		/// <summary>
		/// Returns Error with rpFilletSurface null on failure. bComplement sweeps the other way
		/// round the circle, bMirror reflects each section across a plane through its rail-1 point,
		/// and lRailUsage 0 selects skinning while any other value selects the two-rail sweep.
		/// </summary>
		public static IwStatus CreateCircularFilletFromCurves(IwBSplineCurve rCenterLine, IwBSplineCurve rRail1Curve, IwBSplineCurve rRail2Curve, double dApproximationTol, int lRailUsage, bool bNeedG1Continuity, bool bApproximateArcs, bool bComplement, bool bMirror, double dTolPercentRadius, out IwBSplineSurface rpFilletSurface, IwTArray<IwBSplineCurve> optNewRailCrvs = null)
		{
			rpFilletSurface = null;
			IwTArray<double> rail1Knots = new IwTArray<double>();
			rRail1Curve.GetKnots(rail1Knots);
			IwTArray<double> rail2Knots = new IwTArray<double>();
			rRail2Curve.GetKnots(rail2Knots);
			// Differing knot counts mean the curves are not parameterized alike, so all three are
			// synchronized to a 1E-06 tolerance and their knots are read again.
			if (rail2Knots.Size != rail1Knots.Size)
			{
				IwBSplineCurve.SyncronizeKnotsOfCurves(new IwTArray<IwBSplineCurve>
				{
					rRail1Curve,
					rRail2Curve,
					rCenterLine
				}, 1E-06, 0.0);
				rRail1Curve.GetKnots(rail1Knots);
				rRail2Curve.GetKnots(rail2Knots);
			}
			IwTArray<IwBSplineCurve> sectionCurves = new IwTArray<IwBSplineCurve>();
			IwTArray<double> rail2NewKnots = new IwTArray<double>();
			IwTArray<double> newKnots = new IwTArray<double>();
			IwBSplineCurve reinterpolatedRail1 = null;
			IwBSplineCurve reinterpolatedRail2 = null;
			if (rail1Knots.Size > 3)
			{
				// The tolerance is 1e-5 of the rail's approximate length; for example, a rail of
				// length 200 gets 0.002. The knots that reinterpolation produces are gathered in
				// newKnots.
				double dTol = rRail1Curve.ApproximateLength(10) * 1E-05;
				rRail1Curve.ReInterpolateCurve(rRail1Curve, dTol, out reinterpolatedRail1, newKnots, false);
			}
			if (rail2Knots.Size > 3)
			{
				double dTol2 = rRail2Curve.ApproximateLength(10) * 1E-05;
				rRail2Curve.ReInterpolateCurve(rRail2Curve, dTol2, out reinterpolatedRail2, rail2NewKnots, false);
			}
			// Rail 2's knots are merged into rail 1's in sorted order, so that one knot set goes
			// into all three curves and keeps their parameters aligned.
			for (int i = 0; i < rail2NewKnots.Size; i++)
			{
				IwBSplineCurve.InsertSortedDoubleArray(rail2NewKnots[i], newKnots);
			}
			if (newKnots.Size > 0)
			{
				rRail1Curve.InsertKnots(newKnots);
				rRail2Curve.InsertKnots(newKnots);
				rCenterLine.InsertKnots(newKnots);
				rRail1Curve.GetKnots(rail1Knots);
				rRail2Curve.GetKnots(rail2Knots);
			}
			sectionCurves = new IwTArray<IwBSplineCurve>(rail1Knots.Size * 2);
			IwTArray<double> sectionParams = new IwTArray<double>();
			// A single span gets knots at its thirds; for example, the knots {0, 3} become {0, 1,
			// 2, 3}. Only rail1Knots is read again, because later steps take section parameters
			// from rail 1 alone.
			if (rail1Knots.Size == 2)
			{
				double third = (rail1Knots[1] - rail1Knots[0]) / 3.0;
				double firstKnot = rail1Knots[0] + third;
				double secondKnot = firstKnot + third;
				rRail1Curve.InsertOneKnot(firstKnot, 1);
				rRail2Curve.InsertOneKnot(firstKnot, 1);
				rCenterLine.InsertOneKnot(firstKnot, 1);
				rRail1Curve.InsertOneKnot(secondKnot, 1);
				rRail2Curve.InsertOneKnot(secondKnot, 1);
				rCenterLine.InsertOneKnot(secondKnot, 1);
				rRail1Curve.GetKnots(rail1Knots);
			}
			// This loop bisects the widest span until there are four knots. For example, {0, 1, 3}
			// picks the span from 1 to 3 and inserts 2. The same knot goes into all three curves
			// to keep them in step.
			while (rail1Knots.Size < 4)
			{
				int widestSpan = 99999999;
				double widestLength = 0.0;
				for (int i = 1; i < rail1Knots.Size; i++)
				{
					double spanLength = rail1Knots[i] - rail1Knots[i - 1];
					if (spanLength > widestLength)
					{
						widestSpan = i;
						widestLength = spanLength;
					}
				}
				double midKnot = (rail1Knots[widestSpan] + rail1Knots[widestSpan - 1]) / 2.0;
				rRail1Curve.InsertOneKnot(midKnot, 1);
				rRail2Curve.InsertOneKnot(midKnot, 1);
				rCenterLine.InsertOneKnot(midKnot, 1);
				rRail1Curve.GetKnots(rail1Knots);
			}
			int maxUniqueKnots = 0;
			int minUniqueKnots = 1000000;
			// When the centre curve is periodic over rail 1's interval, the last section is copied
			// from the first so that the surface closes.
			bool isPeriodic = rCenterLine.IsPeriodic(rRail1Curve.NaturalInterval);
			int knotCount = rail1Knots.Size;
			// The first pass builds the sections and records the smallest and largest unique-knot
			// counts. The second pass runs only with approximated arcs whose counts differ, and it
			// edits the stored sections so that all of them share maxUniqueKnots.
			for (int j = 0; j < 2; j++)
			{
				int optimalKnotCount = 99999999;
				if (IwBlendSurface.ComputeOptimalKnotCountForCurveArcs(rRail1Curve, rRail2Curve, rCenterLine, bComplement, dApproximationTol, out optimalKnotCount) != IwStatus.Success)
				{
					return IwStatus.Error;
				}
				if (optimalKnotCount == 99999999)
				{
					return IwStatus.Error;
				}
				for (int k = 1; k < knotCount; k++)
				{
					IwVector3d[] centerDerivs = new IwVector3d[2];
					int subdivisions = 0;
					// With subdivisions at 0, l takes only the values 0 and 1, that is, knot k−1
					// and knot k. The start knot is used only when k is 1, so each knot gets
					// exactly one section. For example, the knots {0, 1, 2, 3} give sections 0 and
					// 1 at k=1, section 2 at k=2 and section 3 at k=3.
					for (int l = 0; l <= subdivisions + 1; l++)
					{
						double param = rail1Knots[k - 1] + l * (rail1Knots[k] - rail1Knots[k - 1]) / (subdivisions + 1);
						// The end parameters are set to the exact knot values so that the
						// interpolated value adds no rounding.
						if (l == 0)
						{
							param = rail1Knots[k - 1];
						}
						if (l == subdivisions + 1)
						{
							param = rail1Knots[k];
						}
						if (l != 0 || k == 1)
						{
							int sectionIndex = k;
							if (l == 0 && k == 1)
							{
								sectionIndex = 0;
							}
							rCenterLine.Evaluate(param, 1, true, centerDerivs);
							rRail1Curve.EvaluatePoint(param, out IwVector3d railPoint1);
							rRail2Curve.EvaluatePoint(param, out IwVector3d railPoint2);
							IwVector3d toRail1 = railPoint1 - centerDerivs[0];
							IwVector3d toRail2 = railPoint2 - centerDerivs[0];
							IwBSplineCurve section = null;
							// Rails that meet make a degree-2 point curve. In the second pass it
							// gets evenly spaced knots to match the others; for example, with
							// maxUniqueKnots at 5, three knots go in at 1/4, 1/2 and 3/4 of its
							// interval.
							if (railPoint1.DistanceBetween(railPoint2) < dApproximationTol)
							{
								if (j == 0)
								{
									IwBSplineCurve.CreatePointCurve(railPoint1, 2, out section);
									int numberOfUniqueKnots = section.GetNumberOfUniqueKnots();
									maxUniqueKnots = Math.Max(maxUniqueKnots, numberOfUniqueKnots);
									minUniqueKnots = Math.Min(minUniqueKnots, numberOfUniqueKnots);
									sectionParams.Add(param);
									sectionCurves.Add(section);
								}
								else
								{
									section = sectionCurves[sectionIndex];
									int extraKnots = maxUniqueKnots - 2;
									if (extraKnots != 0)
									{
										IwTArray<double> compVec = new IwTArray<double>();
										for (int m = 0; m < extraKnots; m++)
										{
											double t = (m + 1) / (double)(extraKnots + 1);
											compVec.Add(section.NaturalInterval.Evaluate(t));
										}
										section.InsertKnots(compVec);
									}
								}
							}
							else
							{
								double radius1 = toRail1.Length();
								double radius2 = toRail2.Length();
								if (radius1 < 1E-12 || radius2 < 1E-12)
								{
									return IwStatus.Error;
								}
								// An arc is built only when the two radii differ by at most a
								// tenth of radius1; for example, 10 and 10.8 pass. Otherwise this
								// knot adds no section.
								if (Math.Abs(radius1 - radius2) <= radius1 / 10.0)
								{
									// The plane normal comes from the two unit directions. A CCW
									// angle near zero, or past the threshold just under π, leaves
									// that plane undefined and is rejected.
									toRail1.Unitize();
									toRail2.Unitize();
									IwVector3d normal = toRail1 * toRail2;
									normal.Unitize();
									normal.CCWAngleBetweenInRadians(toRail1, toRail2, out double angle);
									if (Math.Abs(angle) < 1E-06)
									{
										return IwStatus.Error;
									}
									if (Math.Abs(angle) > 3.1415916535897931)
									{
										return IwStatus.Error;
									}
									// Flipping the normal makes the CCW angle from rail 1 to rail
									// 2 positive, so the angle is measured again about the flipped
									// normal.
									if (angle < 0.0)
									{
										normal = -normal;
									}
									normal.CCWAngleBetweenInRadians(toRail1, toRail2, out angle);
									if (angle < 1E-12)
									{
										return IwStatus.Error;
									}
									IwAxis2Placement axis = default(IwAxis2Placement);
									IwVector3d xAxis = normal * toRail1;
									IwVector3d zAxis = xAxis * normal;
									// With bComplement the frame's x direction is reversed and the
									// sweep becomes the rest of the circle; for example, 60°
									// becomes 300°.
									if (bComplement)
									{
										xAxis = -xAxis;
										angle = 6.2831853071795862 - angle;
									}
									zAxis.Unitize();
									xAxis.Unitize();
									axis.SetCanonical(centerDerivs[0], zAxis, xAxis);
									if (isPeriodic && k == knotCount - 1)
									{
										section = new IwBSplineCurve(sectionCurves[0]);
									}
									else
									{
										// With approximated arcs the knot counts vary with the
										// radius and dApproximationTol. The second pass rebuilds a
										// near-equal-radius arc with maxUniqueKnots + 2 knots, or
										// pads the stored section with evenly spaced knots. It
										// then skips the end-point edits and the mirroring that
										// follow.
										if (bApproximateArcs)
										{
											if (j == 0)
											{
												// The sweep angle is passed in degrees, so the
												// radians are converted.
												IwBSplineCurve.ApproximateArc(3, null, axis, radius1, 0.0, angle * 180.0 / 3.1415926535897931, dTolPercentRadius, out section);
												int numberOfUniqueKnots2 = section.GetNumberOfUniqueKnots();
												maxUniqueKnots = Math.Max(maxUniqueKnots, numberOfUniqueKnots2);
												minUniqueKnots = Math.Min(minUniqueKnots, numberOfUniqueKnots2);
											}
											else
											{
												if (Math.Abs(radius1 - radius2) < dApproximationTol)
												{
													section = sectionCurves[sectionIndex];
													if (section.GetNumberOfUniqueKnots() != maxUniqueKnots)
													{
														int arcKnotCount = maxUniqueKnots + 2;
														IwBSplineCurve.ApproximateArc(3, arcKnotCount, axis, radius1, 0.0, angle * 180.0 / 3.1415926535897931, dTolPercentRadius, out section);
														sectionCurves[sectionIndex].Dispose();
														sectionCurves[sectionIndex] = section;
													}
												}
												else
												{
													section = sectionCurves[sectionIndex];
													int extraArcKnots = maxUniqueKnots - 2;
													if (extraArcKnots != 0)
													{
														IwTArray<double> compVec2 = new IwTArray<double>();
														for (int n = 0; n < extraArcKnots; n++)
														{
															double t2 = (n + 1) / (double)(extraArcKnots + 1);
															compVec2.Add(section.NaturalInterval.Evaluate(t2));
														}
														section.InsertKnots(compVec2);
													}
													continue;
												}
											}
										}
										else
										{
											// An exact quadric circle segment is built with the
											// knot count from ComputeOptimalKnotCountForCurveArcs.
											IwBSplineCurve.CreateCircleSegment(3, axis, radius1, 0.0, angle * 180.0 / 3.1415926535897931, IwNurbCircleParam.Quadric, out section, optimalKnotCount);
										}
									}
									// An arc of radius1 does not reach rail 2 when the radii
									// differ. With tolerance 0.01, a difference of 0.03 (under
									// 0.04) just moves the end points. A difference of 0.05
									// instead replaces the arc with a cubic through both rail
									// points that uses the arc's faired end tangents.
									if (j == 0 && Math.Abs(radius1 - radius2) > 1E-08)
									{
										IwVector3d[] endDerivs = new IwVector3d[2];
										section.Evaluate(section.NaturalInterval.Min, 1, true, endDerivs);
										IwTArray<IwVector3d> pointsVec = new IwTArray<IwVector3d>();
										IwTArray<IwVector3d> tVec = new IwTArray<IwVector3d>();
										pointsVec.Add(railPoint1);
										tVec.Add(endDerivs[1]);
										section.Evaluate(section.NaturalInterval.Max, 1, true, endDerivs);
										pointsVec.Add(railPoint2);
										tVec.Add(endDerivs[1]);
										if (Math.Abs(radius1 - radius2) < dApproximationTol * 4.0)
										{
											section.EditEndPoint(railPoint1, true);
											section.EditEndPoint(railPoint2, false);
										}
										else
										{
											section.Dispose();
											IwBSplineCurve.FairBlendCurveDerivatives(pointsVec, tVec, null, false);
											IwBSplineCurve.CreateInterpolatingCurve(IwCurveParameterizationType.Uniform, 3, 3, pointsVec, tVec, null, true, out section);
										}
									}
									// The mirror plane passes through the rail-1 point and is
									// built from the chord to rail 2 and the arc normal. The old
									// curve is disposed, and in the second pass the mirrored curve
									// replaces the stored section.
									if (bMirror)
									{
										IwAxis2Placement mirrorPlane = default(IwAxis2Placement);
										IwVector3d xAxis2 = railPoint2 - railPoint1;
										xAxis2.Unitize();
										normal.Unitize();
										mirrorPlane.SetCanonical(railPoint1, xAxis2, normal);
										section.CreateMirrorCurve(mirrorPlane, out IwCurve rpNewCurve);
										IwAssert.NotNull(rpNewCurve);
										section.Dispose();
										section = (rpNewCurve as IwBSplineCurve);
										IwAssert.NotNull(section);
										if (j == 1)
										{
											sectionCurves[sectionIndex] = section;
										}
									}
									// Sections and their parameters are appended only in the first
									// pass; the second pass edits them in place by sectionIndex.
									if (j == 0)
									{
										sectionParams.Add(param);
										sectionCurves.Add(section);
									}
								}
							}
						}
					}
				}
				// Exact circle segments, or approximations that already agree in knot count, need
				// no second pass.
				if (!bApproximateArcs || maxUniqueKnots == minUniqueKnots)
				{
					break;
				}
			}
			if (sectionCurves.Size == 0)
			{
				return IwStatus.Error;
			}
			// The ruled case needs a centre curve of degree 1 that is a straight line and two
			// straight rails within 1e-6 radians of its direction. A straight curve of higher
			// degree is not treated as a line.
			double lineTol = 1E-08;
			bool isLine = rCenterLine.IsLine(11, lineTol, out IwVector3d origin, out IwVector3d rVec);
			if (rCenterLine.Degree != 1 && isLine)
			{
				isLine = false;
			}
			bool isRuled = false;
			if (isLine)
			{
				isRuled = true;
				isRuled = rRail1Curve.IsLine(11, lineTol, out origin, out IwVector3d rVec2);
				rVec2.AngleBetweenInRadians(rVec, out double dAngleInRad);
				if (dAngleInRad > 1E-06)
				{
					isRuled = false;
				}
				isRuled &= rRail2Curve.IsLine(11, lineTol, out origin, out rVec2);
				rVec2.AngleBetweenInRadians(rVec, out dAngleInRad);
				if (dAngleInRad > 1E-06)
				{
					isRuled = false;
				}
			}
			IwBSplineSurface surface = null;
			if (isRuled)
			{
				IwBSplineCurve pThisCurve = sectionCurves[0];
				IwBSplineCurve crCurve = sectionCurves.LastElement;
				IwBSplineSurface.CreateRuledSurface(pThisCurve, crCurve, IwSrfParamType.UDirection, out surface);
				IwExtent1d naturalInterval = rRail1Curve.NaturalInterval;
				// The surface's u range is set to rail 1's interval and its v range to [0, 1].
				IwExtent2d newUVDomain = new IwExtent2d(new IwVector2d(naturalInterval.Min, 0.0), new IwVector2d(naturalInterval.Max, 1.0));
				surface.Reparameterize(newUVDomain);
			}
			else
			{
				bool isRevolved = false;
				IwAxis2Placement centerAxis = default(IwAxis2Placement);
				// A surface of revolution is used only when the centre and both rails are degree-2
				// arcs. The first section is revolved about the centre arc's axis; the rails' axes
				// are not compared.
				if (rCenterLine.IsArc(11, lineTol, ref centerAxis, out _, out _, out double dRotationStart) && rCenterLine.Degree == 2)
				{
					isRevolved = true;
					IwAxis2Placement railAxis = default(IwAxis2Placement);
					if (!rRail1Curve.IsArc(11, lineTol, ref railAxis, out _, out _, out _) || rRail1Curve.Degree != 2)
					{
						isRevolved = false;
					}
					if (!rRail2Curve.IsArc(11, lineTol, ref railAxis, out _, out _, out _) || rRail2Curve.Degree != 2)
					{
						isRevolved = false;
					}
				}
				if (isRevolved)
				{
					IwBSplineSurface.CreateSurfOfRevolution(sectionCurves[0], centerAxis.Origin, centerAxis.ZAxis, dRotationStart, out surface, false);
					IwExtent1d naturalInterval2 = rRail1Curve.NaturalInterval;
					IwExtent2d newUVDomain2 = new IwExtent2d(new IwVector2d(naturalInterval2.Min, 0.0), new IwVector2d(naturalInterval2.Max, 1.0));
					surface.Reparameterize(newUVDomain2);
				}
				else
				{
					IwBSplineSurface[] tangentSurfaces = new IwBSplineSurface[2];
					// For G1, each end gets a ruled surface between the end section and a copy
					// moved by rail 1's and the centre's end derivatives; skinning uses these as
					// tangent conditions. Knots are then added at the midpoints of the first and
					// last spans of both rails.
					if (bNeedG1Continuity)
					{
						IwExtent1d naturalInterval3 = rCenterLine.NaturalInterval;
						for (int end = 0; end < 2; end++)
						{
							IwBSplineSurface tangentSurface = null;
							IwBSplineCurve offsetCurve = null;
							IwBSplineCurve endSection = sectionCurves[0];
							double endParam = naturalInterval3.Min;
							if (end == 1)
							{
								endSection = sectionCurves.LastElement;
								endParam = naturalInterval3.Max;
							}
							IwVector3d[] railDerivs = new IwVector3d[2];
							IwVector3d[] centerEndDerivs = new IwVector3d[2];
							rRail1Curve.Evaluate(endParam, 1, true, railDerivs);
							rCenterLine.Evaluate(endParam, 1, true, centerEndDerivs);
							endSection.CreateByScaleTransRot(railDerivs[1], centerEndDerivs[1], railDerivs[0], railDerivs[1], 0.0, false, out offsetCurve);
							IwBSplineSurface.CreateRuledSurface(endSection, offsetCurve, IwSrfParamType.UDirection, out tangentSurface);
							IwExtent1d naturalInterval4 = endSection.NaturalInterval;
							IwVector2d uvMin = new IwVector2d(naturalInterval4.Min, 0.0);
							IwVector2d uvMax = new IwVector2d(naturalInterval4.Max, 1.0);
							tangentSurface.AdjustSTEPUVDomain(new IwExtent2d(uvMin, uvMax));
							tangentSurfaces[end] = tangentSurface;
						}
						IwTArray<double> railKnots = new IwTArray<double>();
						rRail1Curve.GetKnots(railKnots);
						double pdVal = (railKnots[0] + railKnots[1]) / 2.0;
						rRail1Curve.InsertOneKnot(pdVal, 1);
						rRail2Curve.InsertOneKnot(pdVal, 1);
						double pdVal2 = (railKnots[knotCount - 2] + railKnots.LastElement) / 2.0;
						rRail1Curve.InsertOneKnot(pdVal2, 1);
						rRail2Curve.InsertOneKnot(pdVal2, 1);
					}
					// Skinning passes sectionParams as the section parameters, so each section
					// stays at the rail knot it was built for.
					if (lRailUsage == 0)
					{
						IwBSplineSurface.CreateSkinnedSurface(sectionCurves, false, IwSrfParamType.UDirection, dApproximationTol, null, null, false, sectionParams, tangentSurfaces, out surface, null);
					}
					else
					{
						IwStatus status = IwBSplineSurface.CreateRailsSweeperSurface(new IwTArray<IwBSplineCurve>
						{
							rRail1Curve,
							rRail2Curve
						}, sectionCurves, out surface, optNewRailCrvs);
						// Any status other than zero is reported as Error.
						if (status != 0)
						{
							return IwStatus.Error;
						}
					}
					// The tangent surfaces serve only as constraints while the surface is built,
					// so they are disposed here.
					for (int index = 0; index < 2; index++)
					{
						if (tangentSurfaces[index] != null)
						{
							tangentSurfaces[index].Dispose();
						}
					}
				}
			}
			rpFilletSurface = surface;
			return IwStatus.Success;
		}
	}

	/// <summary>
	/// Residuals in four unknowns: u, v, a line parameter t and an offset scale s. The first three
	/// equations require P(u,v) + s·d to equal linePoint + t·lineDirection, where d comes from the
	/// surface normal product crossed with the fixed axis. The fourth requires s²|d|² = t², so the
	/// offset distance equals |t|.
	/// </summary>
	internal sealed class SurfaceOffsetLineFunctions : IwEvalNFunctionsObject
	{
		private IwSurface m_surface;

		private IwVector3d m_linePoint;

		private IwVector3d m_crossAxis;

		private IwVector3d m_lineDirection;

		private double m_parameter;

		internal SurfaceOffsetLineFunctions(IwSurface surface, IwVector3d linePoint, IwVector3d lineDirection, IwVector3d crossAxis, double parameter)
		{
			m_surface = surface;
			m_linePoint = linePoint;
			m_lineDirection = lineDirection;
			m_crossAxis = crossAxis;
			m_parameter = parameter;
		}

		/// <summary>
		/// Returns true without filling rF when either partial derivative is degenerate. Otherwise
		/// it returns false, with rbFoundAnswer set once both residuals are within tolerance.
		/// </summary>
		public override bool Evaluate(IwTArray<double> crX, IwTArray<double> rF, IwMatrix pOptJacobian, out bool rbFoundAnswer)
		{
			IwAssert.IsTrue(crX.Size == 4);
			IwAssert.IsTrue(rF.Size == 4);
			if (pOptJacobian != null)
			{
				IwAssert.IsTrue(pOptJacobian.NumberRows == 4);
				IwAssert.IsTrue(pOptJacobian.NumberColumns == 4);
			}
			rbFoundAnswer = false;
			IwVector2d crUVParam = new IwVector2d(crX[0], crX[1]);
			m_surface.Evaluate2ndDerivatives(crUVParam, true, true, out IwVector3d pPoint, out IwVector3d pDu, out IwVector3d pDv, out IwVector3d pDuu, out IwVector3d pDuv, out IwVector3d pDvv);
			IwVector3d offsetDir = pDu * pDv * m_crossAxis;
			double lineParam = crX[2];
			double offset = crX[3];
			IwVector3d offsetPoint = pPoint + offset * offsetDir;
			IwVector3d linePoint = m_linePoint + lineParam * m_lineDirection;
			IwVector3d difference = offsetPoint - linePoint;
			double duLengthSquared = pDu.LengthSquared();
			double dvLengthSquared = pDv.LengthSquared();
			// Squared lengths below 1E-24 (lengths below 1e-12) give no usable normal direction at
			// this (u, v).
			if (duLengthSquared < 1E-24 || dvLengthSquared < 1E-24)
			{
				return true;
			}
			// The offset-length residual is evaluated at this point, so the answer is accepted
			// only when it and the current positional gap are both near zero.
			double offsetResidual = offset * offset * offsetDir.Dot(offsetDir) - lineParam * lineParam;
			if (difference.LengthSquared() < 1E-24 && Math.Abs(offsetResidual) < 1E-12)
			{
				rbFoundAnswer = true;
				return false;
			}
			// These are the u and v derivatives of the product of Du and Dv. Crossing them with
			// the fixed axis gives the derivatives of d, because the axis does not depend on u or
			// v.
			IwVector3d crossDerivU = pDu.DerivativeOfCrossProduct(pDv, pDuv, pDuu);
			IwVector3d crossDerivV = pDu.DerivativeOfCrossProduct(pDv, pDuu, pDvv);
			IwVector3d offsetDirDu = crossDerivU * m_crossAxis;
			IwVector3d offsetDirDv = crossDerivV * m_crossAxis;
			if (pOptJacobian != null)
			{
				// Rows 0 to 2 hold the partials of the position gap. The t column is
				// −lineDirection, because the line point is linear in t, and the s column is d
				// itself.
				pOptJacobian[0, 0] = pDu.x + offset * offsetDirDu.x;
				pOptJacobian[0, 1] = pDv.x + offset * offsetDirDv.x;
				pOptJacobian[0, 2] = -m_lineDirection.x;
				pOptJacobian[0, 3] = offsetDir.x;
				pOptJacobian[1, 0] = pDu.y + offset * offsetDirDu.y;
				pOptJacobian[1, 1] = pDv.y + offset * offsetDirDv.y;
				pOptJacobian[1, 2] = -m_lineDirection.y;
				pOptJacobian[1, 3] = offsetDir.y;
				pOptJacobian[2, 0] = pDu.z + offset * offsetDirDu.z;
				pOptJacobian[2, 1] = pDv.z + offset * offsetDirDv.z;
				pOptJacobian[2, 2] = -m_lineDirection.z;
				pOptJacobian[2, 3] = offsetDir.z;
				// Row 3 differentiates s²|d|² − t². For example, the s entry is 2s|d|² and the t
				// entry is −2t.
				pOptJacobian[3, 0] = 2.0 * offset * offset * offsetDirDu.Dot(offsetDir);
				pOptJacobian[3, 1] = 2.0 * offset * offset * offsetDirDv.Dot(offsetDir);
				pOptJacobian[3, 2] = -2.0 * lineParam;
				pOptJacobian[3, 3] = 2.0 * offset * offsetDir.Dot(offsetDir);
			}
			rF[0] = difference.x;
			rF[1] = difference.y;
			rF[2] = difference.z;
			rF[3] = offset * offset * offsetDir.Dot(offsetDir) - lineParam * lineParam;
			return false;
		}
	}
}
