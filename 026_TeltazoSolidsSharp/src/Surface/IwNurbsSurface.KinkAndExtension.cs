namespace Teltazo.SolidsSharp.Surface
{
	using System;
	using Teltazo.SolidsSharp.Core;
	using Teltazo.SolidsSharp.Curve;
	using TopologySolver.Adapters;


	/// <summary>
	/// An IwNurbSurface is just like an IwStandardSurface, but is composed directly from
	///  Nurbs control points and Nurbs basis functions.
	/// </summary>
	public partial class IwNurbsSurface : IDisposable
	{
		//
		// Compute max. kink angle and max. edge length.
		// 
		internal void computeKinkAngleAndEdgeLength(int lowU, int lowV, int highU, int highV, bool bCalculateLength, bool bCalculateAngle, out
			double dColumnEdgeLength, out double dRowEdgeLength, out double dColumnKinkAngle, out double dRowKinkAngle)
		{
			if (lowV >= highV)
				IwAssert.Fails();

			if (lowU >= highU)
				IwAssert.Fails();

			double maxKnkAngle2 = 0.0;
			double maxKnkAngle = 0.0;

			dColumnEdgeLength = 0.0;
			dRowEdgeLength = 0.0;
			dColumnKinkAngle = 0.0;
			dRowKinkAngle = 0.0;

			//
			// Control points may or may not carry weights.
			// 
			bool bWeighted = true;
			if (m_weights == null)
				bWeighted = false;

			//
			// Evaluate edge cases where 2 rows/columns intersect at a control point.
			// This finds the sums of lengths of linear approximations of all edges.
			// 
			IwVector3d p0 = GetControlPoint(lowU, lowV);
			// The noise threshold scales with the coordinate magnitude of the first patch point.
			// For a largest dimension of 1000 it is about 1e-7, so deviations that small end the
			// kink walk along a row.
			double dLEpsilon = 1.0e-10 * (1.0 + p0.MaxDimension);

			IwVector3d p0V, p1V;
			p0V = p1V = new IwVector3d(0.0, 0.0, 0.0);

			IwVector3d perpVector;
			perpVector = p0V;

			IwVector3d lastDirection;
			lastDirection = new IwVector3d(0.0, 0.0, 0.0);

			double currKinkAngle;

			//
			// (u,*) row
			// 
			for (int uCtr = lowU; uCtr <= highU; uCtr++)
			{
				if (bCalculateLength)
				{
					//
					// Select approx. vector
					// 
					if (bWeighted == false)
					{
						p0V = m_controlPoints[uCtr, lowV];
						p1V = m_controlPoints[uCtr, highV];
					}
					else
					{
						p0V = m_controlPoints[uCtr, lowV] / m_weights[uCtr, lowV];
						p1V = m_controlPoints[uCtr, highV] / m_weights[uCtr, highV];
					}


					perpVector = p1V - p0V;

					//
					// If below epsilon, use a different pts in the row to establish the vector
					// 
					int tempCtr = highV - 1;
					// The threshold is squared (1e-24) because it is compared with LengthSquared,
					// so a row counts as degenerate only when its end-to-end span is shorter than
					// 1e-12. The search walks back from highV-1 toward index 0, not toward lowV.
					while (perpVector.LengthSquared() < 1.0e-12 * 1.0e-12)
					{
						perpVector = GetControlPoint(uCtr, tempCtr) - p0V;
						if (tempCtr == 0)
							break;
						tempCtr--;
					}

					// row collapsed to a point, so skip approx. edge computation
					if (perpVector.LengthSquared() < 1.0e-12 * 1.0e-12)
						continue;
				}

				double currEdgeAngle = 0.0;
				IwVector3d pt1;

				//
				// Approx. point for measurements
				// 
				if (bWeighted == false)
					pt1 = m_controlPoints[uCtr, lowV];
				else
					pt1 = m_controlPoints[uCtr, lowV] / m_weights[uCtr, lowV];

				for (int vCtr = lowV + 1; vCtr <= highV; vCtr++)
				{
					IwVector3d pt2;

					if (bWeighted == false)
						pt2 = m_controlPoints[uCtr, vCtr];
					else
						pt2 = m_controlPoints[uCtr, vCtr] / m_weights[uCtr, vCtr];

					IwVector3d approxDir;

					//
					// Use line constructed from control points.
					// 
					if (uCtr == 0)
					{
						IwVector3d pt3;
						if (bWeighted == false)
							pt3 = m_controlPoints[uCtr + 1, vCtr - 1];
						else
							pt3 = m_controlPoints[uCtr + 1, vCtr - 1] / m_weights[uCtr + 1, vCtr - 1];

						approxDir = pt3 - pt1;
					}
					else if (uCtr == highU)
					{
						IwVector3d pt0;
						if (bWeighted == false)
							pt0 = m_controlPoints[uCtr - 1, vCtr - 1];
						else
							pt0 = m_controlPoints[uCtr - 1, vCtr - 1] / m_weights[uCtr - 1, vCtr - 1];

						approxDir = pt1 - pt0;
					}
					else
					{
						IwVector3d pt3, pt0;
						if (bWeighted == false)
							pt3 = m_controlPoints[uCtr + 1, vCtr - 1];
						else
							pt3 = m_controlPoints[uCtr + 1, vCtr - 1] / m_weights[uCtr + 1, vCtr - 1];

						if (bWeighted == false)
							pt0 = m_controlPoints[uCtr - 1, vCtr - 1];
						else
							pt0 = m_controlPoints[uCtr - 1, vCtr - 1] / m_weights[uCtr - 1, vCtr - 1];

						approxDir = (pt3 - pt0);
					}

					//
					// Skip very small segments
					// 
					if (approxDir.LengthSquared() < 1.0e-12 * 1.0e-12)
						continue;

					approxDir.Unitize();


					//
					// Compute max. edge length
					// 
					if (bCalculateLength)
					{
						double param;
						IwGeometryUtilities.LineClosestPoint(p0V, perpVector, pt2, out param);
						IwVector3d pCLine = p0V + perpVector * param;

						// perpendicular distance
						IwVector3d diff = pt2 - pCLine;
						// The squared distance is stored here, and the square root is taken once
						// at the end. Comparing squared values keeps the maximum correct because
						// squaring is monotonic for non-negative lengths.
						double dPerpDist = diff.LengthSquared();
						if (dPerpDist > dRowEdgeLength)
							dRowEdgeLength = dPerpDist;
					}

					//
					// Compute max. kink angle between rows
					// 
					if (bCalculateAngle)
					{
						// project to plane
						IwVector3d approxVector;
						approxVector.x = pt2.x - pt1.x;
						approxVector.y = pt2.y - pt1.y;
						approxVector.z = pt2.z - pt1.z;

						// Projecting out the cross direction leaves only the bend within the row.
						// A kink is then the angle between consecutive projected segment
						// directions.
						IwGeometryUtilities.VectorProjectToPlane(approxVector, approxDir, out approxVector);


						double len = approxVector.Length();

						// Makes no sense to continue once we are down to noise level
						if (len < dLEpsilon)
							break;

						approxVector.x /= len;
						approxVector.y /= len;
						approxVector.z /= len;

						// The first segment of a row has no predecessor, so it only seeds
						// lastDirection.
						if (vCtr != lowV + 1)
						{
							double angle;
							angle = approxVector.x * lastDirection.x + approxVector.y * lastDirection.y + approxVector.z * lastDirection.z;

							// Rounding can push the dot product of two unit vectors slightly past
							// ±1. Clamping keeps ArcCosine in its domain.
							if (angle > 1.0)
								angle = 1.0;
							else if (angle < -1.0)
								angle = -1.0;

							currKinkAngle = IwMath.ArcCosine(angle);
							// The row's angle is the total turning along the row, not its largest
							// single kink. For example, bends of 10° and 15° give 25°.
							currEdgeAngle += currKinkAngle;
						}

						lastDirection = approxVector;
					}

					pt1 = pt2;
				}

				if (currEdgeAngle > maxKnkAngle)
					maxKnkAngle = currEdgeAngle;
			}


			IwVector3d perpVector2;
			perpVector2 = new IwVector3d();

			IwVector3d p0V2, p1V2;
			p0V2 = new IwVector3d();
			p1V2 = new IwVector3d();

			IwVector3d lastDirection2;
			lastDirection2 = new IwVector3d(0.0, 0.0, 0.0);

			//
			// Column: (*,v)
			// 
			for (int vCtr = lowV; vCtr <= highV; vCtr++)
			{
				if (bCalculateLength)
				{
					//
					// Select approx. vector
					// 
					if (bWeighted == false)
					{
						p0V2 = m_controlPoints[lowU, vCtr];
						p1V2 = m_controlPoints[highU, vCtr];
					}
					else
					{
						p0V2 = m_controlPoints[lowU, vCtr] / m_weights[lowU, vCtr];
						p1V2 = m_controlPoints[highU, vCtr] / m_weights[highU, vCtr];
					}


					perpVector2 = p1V2 - p0V2;

					//
					// If below epsilon, use a different pts in the row to establish the vector
					// 
					int tempCtr = highU - 1;
					while (perpVector2.LengthSquared() < 1.0e-12 * 1.0e-12)
					{
						perpVector2 = GetControlPoint(tempCtr, vCtr) - p0V2;
						if (tempCtr == 0)
							break;
						tempCtr--;
					}

					// Column collapsed to a point, so skip approx. edge computation
					if (perpVector2.LengthSquared() < 1.0e-12 * 1.0e-12)
						continue;
				}

				double currEdgeAngle;
				currEdgeAngle = 0.0;

				IwVector3d P1;
				P1 = new IwVector3d();

				//
				// Approx. point for measurements
				// 
				if (bWeighted == false)
					P1 = m_controlPoints[lowU, vCtr];
				else
					P1 = m_controlPoints[lowU, vCtr] / m_weights[lowU, vCtr];

				for (int uCtr = lowU + 1; uCtr <= highU; uCtr++)
				{
					IwVector3d P2;

					if (bWeighted == false)
						P2 = m_controlPoints[uCtr, vCtr];
					else
						P2 = m_controlPoints[uCtr, vCtr] / m_weights[uCtr, vCtr];


					//
					// Use line constructed from control points.
					// 
					IwVector3d approxDir;

					// This mirrors the row pass with u and v swapped. Note that the edge case uses
					// (u-1, v+1) here, whereas the row pass uses (u+1, v-1).
					if (vCtr == 0)
					{
						IwVector3d P3;
						if (bWeighted == false)
							P3 = m_controlPoints[uCtr - 1, vCtr + 1];
						else
							P3 = m_controlPoints[uCtr - 1, vCtr + 1] / m_weights[uCtr - 1, vCtr + 1];

						approxDir = P3 - P1;
					}
					else if (vCtr == highV)
					{
						IwVector3d P0;
						if (bWeighted == false)
							P0 = m_controlPoints[uCtr - 1, vCtr - 1];
						else
							P0 = m_controlPoints[uCtr - 1, vCtr - 1] / m_weights[uCtr - 1, vCtr - 1];

						approxDir = P1 - P0;
					}
					else
					{
						IwVector3d P3, P0;
						if (bWeighted == false)
							P3 = m_controlPoints[uCtr - 1, vCtr + 1];
						else
							P3 = m_controlPoints[uCtr - 1, vCtr + 1] / m_weights[uCtr - 1, vCtr + 1];

						if (bWeighted == false)
							P0 = m_controlPoints[uCtr - 1, vCtr - 1];
						else
							P0 = m_controlPoints[uCtr - 1, vCtr - 1] / m_weights[uCtr - 1, vCtr - 1];

						approxDir = (P3 - P0);
					}



					//
					// Skip very small segments
					// 
					if (approxDir.LengthSquared() < 1.0e-12 * 1.0e-12)
						continue;


					approxDir.Unitize();


					IwVector3d approxVector;
					//
					// Compute max. edge length
					// 
					if (bCalculateLength)
					{
						double param;
						IwGeometryUtilities.LineClosestPoint(p0V2, perpVector2, P2, out param);
						IwVector3d pCLine = p0V2 + perpVector2 * param;


						// perpendicular distance
						IwVector3d diff = P2 - pCLine;

						double dPerpDist = diff.LengthSquared();
						if (dPerpDist > dColumnEdgeLength)
							dColumnEdgeLength = dPerpDist;
					}

					//
					// Compute max. kink angle between columns
					// 
					if (bCalculateAngle)
					{
						// project to plane
						approxVector.x = P2.x - P1.x;
						approxVector.y = P2.y - P1.y;
						approxVector.z = P2.z - P1.z;

						IwGeometryUtilities.VectorProjectToPlane(approxVector, approxDir, out approxVector);

						double len = approxVector.Length();

						// Makes no sense to continue once we are down to noise level
						if (len < dLEpsilon)
							break;

						approxVector.x /= len;
						approxVector.y /= len;
						approxVector.z /= len;

						if (uCtr != lowU + 1)
						{
							double angle;
							angle = approxVector.x * lastDirection2.x + approxVector.y * lastDirection2.y + approxVector.z * lastDirection2.z;

							if (angle > 1.0)
								angle = 1.0;
							else if (angle < -1.0)
								angle = -1.0;

							currEdgeAngle += IwMath.ArcCosine(angle);
						}

						lastDirection2 = approxVector;
					}

					P1 = P2;
				}

				if (currEdgeAngle > maxKnkAngle2)
				{
					maxKnkAngle2 = currEdgeAngle;
				}

			}

			// The outputs stay 0 unless the matching flag is set. Angles are converted to degrees;
			// for example, π/2 becomes 90.
			if (bCalculateAngle)
			{
				// store as degrees, not radians
				dColumnKinkAngle = maxKnkAngle2 * 180.0 / System.Math.PI;
				dRowKinkAngle = maxKnkAngle * 180.0 / System.Math.PI;
			}

			// Both maxima were kept squared, so the square root here yields true perpendicular
			// distances.
			if (bCalculateLength)
			{
				// Compute the square root.
				dColumnEdgeLength = IwMath.Sqrt(dColumnEdgeLength);
				dRowEdgeLength = IwMath.Sqrt(dRowEdgeLength);
			}
		}

		//
		// Returns the parameters for the closest control points to a given point.
		// 
		internal void findClosestControlPoints(IwVector3d aPoint, int numOfClosest, ref double[] aClosestLengths, ref int[,] aClosestParam, ref double[] aFarthestLengths, ref int[,] aFarthestParam, out int clPointCount, out int frPointCount)
		{
			clPointCount = frPointCount = 0;

			IwVector3d dir;
			dir = new IwVector3d();

			IwVector3d ctrlPt;
			ctrlPt = new IwVector3d();

			//
			// Find Point Count
			// 
			for (int uCtr = 0; uCtr < NumUCtrlPts; uCtr++)
			{
				for (int vCtr = 0; vCtr < NumVCtrlPts; vCtr++)
				{
					ctrlPt = GetControlPoint(uCtr, vCtr);
					dir.Set(aPoint.x - ctrlPt.x, aPoint.y - ctrlPt.y, aPoint.z - ctrlPt.z);
					// Squared distances are compared and stored, so callers receive squared
					// lengths.
					double len2 = dir.LengthSquared();

					//
					// Check against Closest Points
					// 
					bool bDone = false;
					for (int cCtr = 0; cCtr < clPointCount; cCtr++)
					{
						// Closest entries are kept in ascending order of squared distance. A new
						// point is inserted before the first larger entry, and the tail shifts one
						// slot. The shift writes to index clPointCount, so both arrays need room
						// for numOfClosest+1 entries.
						if (len2 < aClosestLengths[cCtr])
						{
							bDone = true;
							for (int cCtr2 = clPointCount; cCtr2 > cCtr; cCtr2--)
							{
								aClosestLengths[cCtr2] = aClosestLengths[cCtr2 - 1];
								aClosestParam[cCtr2, 0] = aClosestParam[cCtr2 - 1, 0];
								aClosestParam[cCtr2, 1] = aClosestParam[cCtr2 - 1, 1];
							}
							aClosestLengths[cCtr] = len2;
							aClosestParam[cCtr, 0] = uCtr;
							aClosestParam[cCtr, 1] = vCtr;
							// The count is capped at numOfClosest, so the extra shifted entry past
							// the cap is ignored.
							clPointCount = System.Math.Min(clPointCount + 1, numOfClosest);
							break;
						}
					}

					//
					// Add to list if not enough Closest
					// 
					if (bDone == false && clPointCount < numOfClosest)
					{
						aClosestLengths[clPointCount] = len2;
						aClosestParam[clPointCount, 0] = uCtr;
						aClosestParam[clPointCount, 1] = vCtr;
						clPointCount = System.Math.Min(clPointCount + 1, numOfClosest);
					}

					//
					// Check against Farthest Points
					// 
					bDone = false;
					for (int fCtr = 0; fCtr < frPointCount; fCtr++)
					{
						// Farthest entries are kept in descending order. The farthest list is also
						// capped by numOfClosest, and it likewise needs one spare slot for the
						// shift.
						if (len2 > aFarthestLengths[fCtr])
						{
							bDone = true;
							for (int fCtr2 = frPointCount; fCtr2 > fCtr; fCtr2--)
							{
								aFarthestLengths[fCtr2] = aFarthestLengths[fCtr2 - 1];
								aFarthestParam[fCtr2, 0] = aFarthestParam[fCtr2 - 1, 0];
								aFarthestParam[fCtr2, 1] = aFarthestParam[fCtr2 - 1, 1];
							}
							aFarthestLengths[fCtr] = len2;
							aFarthestParam[fCtr, 0] = uCtr;
							aFarthestParam[fCtr, 1] = vCtr;
							frPointCount = System.Math.Min(frPointCount + 1, numOfClosest);
							break;
						}
					}

					//
					//Add to list if not enough Farthest
					// 
					if (bDone == false && frPointCount < numOfClosest)
					{
						aFarthestLengths[frPointCount] = len2;
						aFarthestParam[frPointCount, 0] = uCtr;
						aFarthestParam[frPointCount, 1] = vCtr;
						frPointCount = System.Math.Min(frPointCount + 1, numOfClosest);
					}
				}
			}
		}

		//
		// Returns the default normal direction.
		// 
		internal static void getRevolveNormal(double angle, out IwVector3d normal)
		{
			normal = new IwVector3d(0.0, 0.0, 1.0);
		}

		//
		// Construct a swept surface by moving a profile curve along a path curve,
		// optionally scaled by a scale curve.  The number of profiles is doubled
		// until the surface follows the profile within the given distance.
		// 
		internal static void createRailSweptSurface(IwNurbsCurve profileCurve, IwNurbsCurve pathCurve, IwNurbsCurve scaleCurve, bool bTranslateOnly, double maxDistance, out IwNurbsSurface o_ruledSweptSurf)
		{
			double[] uKnots;
			IwTArray<double> vKnots;
			IwVector4d[][] controlPoints;

			double maxDist = 0.0;
			int count = 0;

			// Number of profiles placed along the path
			int numProfile = pathCurve.NumberKnots - pathCurve.Degree - 1;

			// The loop runs at most 5 passes, doubling the profile count each time. If the
			// tolerance is never met, the surface from the last pass is returned.
			do
			{
				maxDist = 0.0;

				if (scaleCurve != null)
				{
					ComputeSweptControlNet(pathCurve, profileCurve, new VectorFunction(pathCurve.EvaluateOsculatingNormal), new VectorFunction(scaleCurve.EvaluateEuclideanPoint), numProfile, bTranslateOnly, out uKnots, out vKnots, out controlPoints);
				}
				else
				{
					ComputeSweptControlNet(pathCurve, profileCurve, new VectorFunction(pathCurve.EvaluateOsculatingNormal), null, numProfile, bTranslateOnly, out uKnots, out vKnots, out controlPoints);
				}


				o_ruledSweptSurf = new IwNurbsSurface(uKnots, profileCurve.KnotVector, pathCurve.Degree, profileCurve.Degree, controlPoints);

				// Sample isoparms
				// 
				// Get intermediate V values
				for (int vCtr = 0; vCtr < vKnots.Size - 1; vCtr++)
				{
					// Each span is sampled at its midpoint, where deviation from the profile tends
					// to be largest.
					double v = (vKnots[vCtr] + vKnots[vCtr + 1]) / 2.0;

					// Isoparm U Direction
					IwNurbsCurve isoparmCurve = o_ruledSweptSurf.CreateIsoCurve(IwSrfParamType.VDirection, v);

					//
					// Frame of the path at the sample
					// 
					IwVector3d pathPoint;
					pathPoint = new IwVector3d();

					IwAxis2Placement frame;

					if (bTranslateOnly)
					{
						pathCurve.EvaluateEuclideanPoint(v, out pathPoint);
						frame = new IwAxis2Placement(pathPoint, new IwVector3d(1.0, 0.0, 0.0), new IwVector3d(0.0, 1.0, 0.0));
					}
					else
					{
						IwVector3d[] derivatives = new IwVector3d[2];
						pathCurve.EvaluateDerivatives(v, 1, true, derivatives);
						IwVector3d origin = derivatives[0];

						IwVector3d normal;
						pathCurve.EvaluateOsculatingNormal(v, out normal);

						IwVector3d binormal;
						IwVector3d tangent = derivatives[1];
						normal.CrossProduct(tangent, out binormal);

						// If the path frame degenerates (a zero normal, tangent or binormal), the
						// world X/Y axes are used so that the frame stays valid.
						if (normal.Length() < 1e-12 || tangent.Length() < 1e-12 || binormal.Length() < 1e-12)
						{
							frame = new IwAxis2Placement(origin, new IwVector3d(1.0, 0.0, 0.0), new IwVector3d(0.0, 1.0, 0.0));
						}
						else
						{
							frame = new IwAxis2Placement(origin, tangent, binormal);
						}
					}

					//
					// Scale of the profile at the sample
					// 
					IwVector3d scale = new IwVector3d(1.0, 1.0, 1.0);
					if (scaleCurve != null)
					{
						scaleCurve.EvaluateEuclideanPoint(v, out scale);
					}

					// If any scale component is near zero, the whole scale is reset to 1, because
					// the inverse transform could not undo a collapse.
					if (System.Math.Abs(scale.x) < 1e-12 || System.Math.Abs(scale.y) < 1e-12 || System.Math.Abs(scale.z) < 1e-12)
					{
						scale = new IwVector3d(1.0, 1.0, 1.0);
					}

					// Move the isoparm back into the profile's space
					frame = frame.Invert();
					isoparmCurve.Transform(frame, scale);

					// For loop from Knots Initial Knot to Final Knot
					for (double sampleValue = 0; sampleValue < 20; sampleValue++)
					{
						double aaa, bbb;
						aaa = sampleValue / 20;
						bbb = aaa * (profileCurve.KnotVector[profileCurve.NumberKnots - 1] - profileCurve.KnotVector[0]);
						double eval = bbb + profileCurve.KnotVector[0];
						IwVector3d isoparmCrvPoint;
						isoparmCrvPoint = new IwVector3d();

						isoparmCurve.EvaluateEuclideanPoint(eval, out isoparmCrvPoint);

						IwVector3d nurbsCrvPoint;
						nurbsCrvPoint = new IwVector3d();

						profileCurve.EvaluatePoint(eval, out nurbsCrvPoint);
						maxDist = System.Math.Max((isoparmCrvPoint - nurbsCrvPoint).Length(), maxDist);
					}
				}
				count++;

				numProfile *= 2;
			}
			while ((maxDist > maxDistance) && count < 5);
		}

		//
		// Extend surface in both directions to the given parameters.
		// 
		internal void extendToParameters(IwVector2d aUVparam, IwContinuityType aContinuityType, bool abCenter, bool abKeepKnots, out IwNurbsSurface aResultSrf)
		{
			// U is extended first, and V is extended on that result. The continuity is passed
			// through, but abCenter and abKeepKnots are not used, and centring is always
			// requested.
			extendToParameter(IwSrfParamType.UDirection, aUVparam.x, aContinuityType, true, out aResultSrf);
			if (aResultSrf != null)
				aResultSrf.extendToParameter(IwSrfParamType.VDirection, aUVparam.y, aContinuityType, true, out aResultSrf);
		}

		//
		// Extend surface by the given distance on the given side.
		// 
		internal void extendByAmount(IwSrfParamType aDirectFlag, IwParameterSide aSide, double dAmount, IwContinuityType aContinuityType, out IwNurbsSurface aResultSrf)
		{
			aResultSrf = null;

			//
			// Point and partial derivatives at the boundary samples
			// 
			IwVector3d zzPt;
			IwVector3d uDerivMin, vDerivMin;
			IwVector3d uDerivMid, vDerivMid;
			IwVector3d uDerivMax, vDerivMax;

			IwExtent2d srfRange = NaturalUVDomain;

			if (aSide == IwParameterSide.MaximumSide || aSide == IwParameterSide.BothSides)
			{
				if (aDirectFlag == IwSrfParamType.UDirection)
				{
					IwVector2d aParamMin = srfRange.Evaluate(1.0, 0.0);
					IwVector2d aParamMid = srfRange.Evaluate(1.0, 0.5);
					IwVector2d aParamMax = srfRange.Evaluate(1.0, 1.0);

					//
					// Scale the extension amount by the partial derivative of the surface
					// at the boundary.  The partial derivative is estimated by sampling both corners
					// and the midpoint of the boundary.
					// 
					EvaluatePointAndTangents(aParamMin, true, true, out zzPt, out uDerivMin, out vDerivMin);
					EvaluatePointAndTangents(aParamMid, true, true, out zzPt, out uDerivMid, out vDerivMid);
					EvaluatePointAndTangents(aParamMax, true, true, out zzPt, out uDerivMax, out vDerivMax);

					double aAvgPartial = (uDerivMin.Length() + uDerivMid.Length() + uDerivMax.Length()) / 3.0;
					// This converts a geometric distance into a parameter step: distance divided
					// by the average speed |∂S/∂u| along the boundary. For example, 2.0 / 4.0
					// gives 0.5 in parameter units.
					double dLocalAmount = dAmount / aAvgPartial;

					dLocalAmount = IwMath.CleanUpNoise(dLocalAmount);

					// Min, mid and max all lie on the u=max boundary, so aParamMin.x is the
					// maximum u.
					double zzCurU = aParamMin.x + dLocalAmount;
					extendToParameter(aDirectFlag, zzCurU, aContinuityType, true, out aResultSrf);
				}
			}

			if (aSide == IwParameterSide.MinimumSide || aSide == IwParameterSide.BothSides)
			{
				if (aDirectFlag == IwSrfParamType.UDirection)
				{
					IwVector2d aParamMin = srfRange.Evaluate(0.0, 0.0);
					IwVector2d aParamMid = srfRange.Evaluate(0.0, 0.5);
					IwVector2d aParamMax = srfRange.Evaluate(0.0, 1.0);

					//
					// Scale the extension amount by the partial derivative of the surface
					// at the boundary.  The partial derivative is estimated by sampling both corners
					// and the midpoint of the boundary.
					// 
					EvaluatePointAndTangents(aParamMin, true, true, out zzPt, out uDerivMin, out vDerivMin);
					EvaluatePointAndTangents(aParamMid, true, true, out zzPt, out uDerivMid, out vDerivMid);
					EvaluatePointAndTangents(aParamMax, true, true, out zzPt, out uDerivMax, out vDerivMax);

					double aAvgPartial = (uDerivMin.Length() + uDerivMid.Length() + uDerivMax.Length()) / 3.0;
					double dLocalAmount = dAmount / aAvgPartial;

					dLocalAmount = IwMath.CleanUpNoise(dLocalAmount);

					double zzCurU = aParamMin.x - dLocalAmount;

					// For BothSides the max-side result already exists. It is extended further,
					// and the intermediate surface is disposed.
					if (aResultSrf == null)
					{
						extendToParameter(aDirectFlag, zzCurU, aContinuityType, true, out aResultSrf);
					}
					else
					{
						IwNurbsSurface aTempSrf = aResultSrf;

						aTempSrf.extendToParameter(aDirectFlag, zzCurU, aContinuityType, true, out aResultSrf);
						aTempSrf.Dispose();
					}

					// This return skips the V blocks. They could not match anyway, since
					// aDirectFlag is U here.
					return;
				}
			}

			if (aSide == IwParameterSide.MaximumSide || aSide == IwParameterSide.BothSides)
			{
				if (aDirectFlag == IwSrfParamType.VDirection)
				{
					IwVector2d aParamMin = srfRange.Evaluate(0.0, 1.0);
					IwVector2d aParamMid = srfRange.Evaluate(0.5, 1.0);
					IwVector2d aParamMax = srfRange.Evaluate(1.0, 1.0);

					//
					// Scale the extension amount by the partial derivative of the surface
					// at the boundary.  The partial derivative is estimated by sampling both corners
					// and the midpoint of the boundary.
					// 
					EvaluatePointAndTangents(aParamMin, true, true, out zzPt, out uDerivMin, out vDerivMin);
					EvaluatePointAndTangents(aParamMid, true, true, out zzPt, out uDerivMid, out vDerivMid);
					EvaluatePointAndTangents(aParamMax, true, true, out zzPt, out uDerivMax, out vDerivMax);

					double aAvgPartial = (vDerivMin.Length() + vDerivMid.Length() + vDerivMax.Length()) / 3.0;
					double dLocalAmount = dAmount / aAvgPartial;

					dLocalAmount = IwMath.CleanUpNoise(dLocalAmount);

					double zzCurU = aParamMin.y + dLocalAmount;
					extendToParameter(aDirectFlag, zzCurU, aContinuityType, true, out aResultSrf);
				}
			}

			if (aSide == IwParameterSide.MinimumSide || aSide == IwParameterSide.BothSides)
			{
				if (aDirectFlag == IwSrfParamType.VDirection)
				{
					IwVector2d aParamMin = srfRange.Evaluate(0.0, 0.0);
					IwVector2d aParamMid = srfRange.Evaluate(0.5, 0.0);
					IwVector2d aParamMax = srfRange.Evaluate(1.0, 0.0);

					//
					// Scale the extension amount by the partial derivative of the surface
					// at the boundary.  The partial derivative is estimated by sampling both corners
					// and the midpoint of the boundary.
					// 
					EvaluatePointAndTangents(aParamMin, true, true, out zzPt, out uDerivMin, out vDerivMin);
					EvaluatePointAndTangents(aParamMid, true, true, out zzPt, out uDerivMid, out vDerivMid);
					EvaluatePointAndTangents(aParamMax, true, true, out zzPt, out uDerivMax, out vDerivMax);

					double aAvgPartial = (vDerivMin.Length() + vDerivMid.Length() + vDerivMax.Length()) / 3.0;
					double dLocalAmount = dAmount / aAvgPartial;

					dLocalAmount = IwMath.CleanUpNoise(dLocalAmount);

					double zzCurU = aParamMin.y - dLocalAmount;

					if (aResultSrf == null)
					{
						extendToParameter(aDirectFlag, zzCurU, aContinuityType, true, out aResultSrf);
					}
					else
					{
						IwNurbsSurface aTempSrf = aResultSrf;
						aTempSrf.extendToParameter(aDirectFlag, zzCurU, aContinuityType, true, out aResultSrf);
						aTempSrf.Dispose();
					}

					return;
				}
			}
		}

		//
		// Fill the array with the curve's control points, repeating the end control point
		// on the side where the target parameter lies.
		//
		internal static void padControlPoints(IwNurbsCurve aCurve, double dTarget, IwTArray<IwVector4d> acontrolPoints)
		{
			//
			// Nothing in the array to use
			// 
			if (acontrolPoints.Size == 0)
			{
				IwAssert.Fails();
				return;
			}

			IwExtent1d zzParamRange = aCurve.NaturalInterval;

			// Target at minimum end of the Curve
			bool bLessThanZero = true;

			// A target inside the range falls through to the front case.
			if (dTarget > zzParamRange.Max)
				bLessThanZero = false;
			else if (dTarget < zzParamRange.Min)
				bLessThanZero = true;

			int numCurvePts = aCurve.NumberControlPoints;
			int numArrayPts = acontrolPoints.Size;

			// This is the number of padding points. It assumes the array is at least as long as
			// the curve's control points.
			int aDiff = numArrayPts - numCurvePts;

			IwVector4d ptTemp;

			// Repeat the first control point at the front
			if (bLessThanZero == true)
			{
				ptTemp = aCurve.GetHomogeneousPoint(0);

				for (int ctr1 = 0; ctr1 < aDiff; ctr1++)
				{
					acontrolPoints[ctr1] = ptTemp;
				}

				for (int ctr1 = aDiff; ctr1 < numArrayPts; ctr1++)
				{
					acontrolPoints[ctr1] = aCurve.GetHomogeneousPoint(ctr1 - aDiff);
				}
			}

			// Repeat the last control point at the back
			else
			{
				ptTemp = aCurve.GetHomogeneousPoint(numCurvePts - 1);
				for (int ctr1 = 0; ctr1 < numCurvePts; ctr1++)
				{
					acontrolPoints[ctr1] = aCurve.GetHomogeneousPoint(ctr1);
				}
				for (int ctr1 = numArrayPts - aDiff; ctr1 < numArrayPts; ctr1++)
				{
					acontrolPoints[ctr1] = ptTemp;
				}
			}
		}

		//
		// Extend the surface in one parameter direction to the given parameter value
		// by extending each row of control points.
		// 
		internal void extendToParameter(IwSrfParamType direction, double uOrv, IwContinuityType contType, bool centerPoint, out IwNurbsSurface resultSur)
		{
			resultSur = null;

			// Only G1, G1 and G2, and infinite continuity are supported
			if (contType != IwContinuityType.GeometricContinuity1)
			{
				if (contType != IwContinuityType.GeometricContinuity1And2)
				{
					if (contType != IwContinuityType.MathContinuityInfinity)
					{
						throw (new Exception(StringTable.BadLogic));
					}
				}
			}

			int aNumCurves;
			int aNumNewPts;
			double[] aNewUVKnots;

			IwVector4d[][] aNewControlPoints;

			IwNurbsCurve curveTemp = GetControlPointCurve(direction, 0);
			IwNurbsCurve curveTemp2;

			// If the first control-point row closes on itself, the last row is used to get the
			// knot layout, since a closed row may not extend usefully.
			if (curveTemp.CloseUpTo(1e-12))
			{
				int iU = 99999999;
				if (direction == IwSrfParamType.UDirection)
				{
					iU = this.NumVCtrlPts - 1;
				}
				else
				{
					iU = this.NumUCtrlPts - 1;
				}

				curveTemp = this.GetControlPointCurve(direction, iU);
			}

			curveTemp2 = null;

			curveTemp.CreateExtendedCurve(uOrv, contType, out curveTemp2, centerPoint);

			IwAssert.NotNull(curveTemp2);

			aNumNewPts = 0;
			// A closed extension yields no surface, and resultSur stays null. Callers must handle
			// null.
			if (curveTemp2.CloseUpTo(1e-12))
			{
				return;
			}

			// The new knots and degree come from this one reference row. Every other row must
			// match its count, and closed rows are padded up to it.
			aNumNewPts = curveTemp2.NumberControlPoints;
			aNewUVKnots = curveTemp2.CopyKnotVector();

			int degree = curveTemp2.Degree;

			curveTemp.Dispose();



			// U-direction rows are stored column-wise, so one array per new U point is allocated
			// up front. V-direction rows are filled whole later.
			if (direction == IwSrfParamType.UDirection)
			{
				aNumCurves = this.NumVCtrlPts;

				aNewControlPoints = new IwVector4d[curveTemp2.NumberControlPoints][];

				for (int iCounter = 0; iCounter < aNewControlPoints.Length; iCounter++)
				{
					aNewControlPoints[iCounter] = new IwVector4d[aNumCurves];
				}
			}
			else
			{
				aNumCurves = this.NumUCtrlPts;
				aNewControlPoints = new IwVector4d[aNumCurves][];
			}

			curveTemp2.Dispose();

			// Extend every row of control points in turn.
			for (int iU = 0; iU < aNumCurves; iU++)
			{
				curveTemp = this.GetControlPointCurve(direction, iU);

				IwAssert.NotNull(curveTemp);

				curveTemp.CreateExtendedCurve(uOrv, contType, out curveTemp2, centerPoint);

				// A closed row cannot be extended, so its original control points are repeated at
				// the end nearest the target to keep the grid rectangular.
				if (curveTemp2.CloseUpTo(1.0e-12))
				{
					IwTArray<IwVector4d> aTempControlPoints = new IwTArray<IwVector4d>();
					aTempControlPoints.SetSize(aNumNewPts);

					padControlPoints(curveTemp, uOrv, aTempControlPoints);

					if (direction == IwSrfParamType.UDirection)
					{
						for (int iC = 0; iC < aNewControlPoints.Length; iC++)
						{
							aNewControlPoints[iC][iU] = aTempControlPoints[iC];
						}
					}
					else
					{
						aNewControlPoints[iU] = new IwVector4d[aNumNewPts];

						for (int iC = 0; iC < aNewControlPoints[iU].Length; iC++)
						{
							aNewControlPoints[iU][iC] = aTempControlPoints[iC];
						}
					}
				}
				else
				{
					if (direction == IwSrfParamType.UDirection)
					{
						for (int iC = 0; iC < aNewControlPoints.Length; iC++)
						{
							aNewControlPoints[iC][iU] = curveTemp2.GetHomogeneousPoint(iC);
						}
					}
					else
					{
						aNewControlPoints[iU] = curveTemp2.GetHomogeneousControlPoints();
					}
				}
			}

			if (direction == IwSrfParamType.UDirection)
			{
				resultSur = new IwNurbsSurface(aNewUVKnots, this.KnotVectorV, degree, this.DegreeV, aNewControlPoints);
			}
			else
			{
				resultSur = new IwNurbsSurface(this.KnotVectorU, aNewUVKnots, this.DegreeU, degree, aNewControlPoints);
			}
		}

		//
		// Evaluate a point on the surface.  Where the parameter lies outside the knot range,
		// the surface is extended with G1 continuity to reach it.
		// 
		internal void evaluatePointExtended(IwVector2d uvParam, out IwVector3d pPoint)
		{
			bool isInUDomain;
			bool isInVDomain;

			isInUDomain = (this.KnotVectorU[0] <= uvParam.x) && (uvParam.x <= this.KnotVectorU[this.NumUKnots - 1]);
			isInVDomain = (this.KnotVectorV[0] <= uvParam.y) && (uvParam.y <= this.KnotVectorV[this.NumVKnots - 1]);

			if (isInUDomain && isInVDomain)
			{
				this.EvaluatePoint(uvParam, out pPoint);
			}
			else if (isInUDomain)
			{
				pPoint = new IwVector3d();
				IwNurbsCurve aCurNurbsCurve = this.CreateIsoCurve(IwSrfParamType.UDirection, uvParam.x);
				// Only the isoparm through the in-range parameter is extended, which is cheaper
				// than extending the whole surface.
				aCurNurbsCurve.CreateExtendedCurve(uvParam.y, IwContinuityType.GeometricContinuity1, out aCurNurbsCurve, false);
				aCurNurbsCurve.EvaluateEuclideanPoint(uvParam.y, out pPoint);
			}
			else if (isInVDomain)
			{
				pPoint = new IwVector3d();
				IwNurbsCurve aCurNurbsCurve = this.CreateIsoCurve(IwSrfParamType.VDirection, uvParam.y);
				aCurNurbsCurve.CreateExtendedCurve(uvParam.x, IwContinuityType.GeometricContinuity1, out aCurNurbsCurve, false);
				aCurNurbsCurve.EvaluateEuclideanPoint(uvParam.x, out pPoint);
			}
			else
			{
				pPoint = new IwVector3d();
				IwNurbsSurface newsurf;
				// With both parameters outside, the surface is first extended in U, and then the
				// isoparm at u is extended in V.
				this.extendToParameter(IwSrfParamType.UDirection, uvParam.x, IwContinuityType.GeometricContinuity1, true, out newsurf);
				if (newsurf == null)
					return;

				IwNurbsCurve aCurNurbsCurve = newsurf.CreateIsoCurve(IwSrfParamType.UDirection, uvParam.x);
				aCurNurbsCurve.CreateExtendedCurve(uvParam.y, IwContinuityType.GeometricContinuity1, out aCurNurbsCurve, false);
				aCurNurbsCurve.EvaluateEuclideanPoint(uvParam.y, out pPoint);
			}
		}

		//
		// Create a conical surface by revolving the line from the bottom radius to the
		// top radius, at the start angle, around the axis of the placement.
		// The revolution sweeps from the start angle to the end angle (in degrees).
		//
		internal static void createConeSurface(IwAxis2Placement bottom, double bottomRadius, double topRadius, double angleStart, double angleEnd, double height, out IwNurbsSurface aResultSrf)
		{
			// Create a bottom vector
			double angleStartRadians = IwMath.DegreesToRadians(angleStart);
			// The profile is built in the placement's local frame, with the base at z=0 and the
			// top at z=height, and then mapped to world coordinates.
			IwVector3d BottomStart = new IwVector3d(Math.Cos(angleStartRadians) * bottomRadius, Math.Sin(angleStartRadians) * bottomRadius, 0);
			IwVector3d TopStart = new IwVector3d(Math.Cos(angleStartRadians) * topRadius, Math.Sin(angleStartRadians) * topRadius, height);
			BottomStart = bottom.TransformPoint(BottomStart);
			TopStart = bottom.TransformPoint(TopStart);

			// Create the profile curve
			IwNurbsCurve aNCurve;
			IwTArray<double> uvKnotsizes = new IwTArray<double>();
			IwNurbsCurve.CreateLine(BottomStart, TopStart, out aNCurve, uvKnotsizes);

			// Revolve the profile line around the axis.
			CreateRevolvedSurface(aNCurve, bottom.Origin, bottom.ZAxis, angleEnd - angleStart, out aResultSrf, false);
		}

		//
		// Figure out which was the advance depending on which knot
		// vector is growing faster.
		// 
		internal static void computeKnotInsertionValue(IwTArray<double> pKnots, IwTArray<double> qKnots, out double maxConsider)
		{
			// This sentinel, near double.MaxValue, means no limit. It is returned when pKnots is
			// not longer than qKnots.
			maxConsider = 1.7976931348623158e+307;

			if (pKnots.Size <= qKnots.Size)
				return;

			double Calc = pKnots.LastElement - pKnots[0];
			// This is the fraction of p's range covered by its first knot span. Mapped onto q's
			// range it gives the insertion value. For example, p=[0,1,4] and q=[10,20] give 10 +
			// 0.25·10 = 12.5.
			double GrowA = (pKnots[1] - pKnots[0]) / Calc;

			double Calc2 = qKnots.LastElement - qKnots[0];

			maxConsider = qKnots[0] + GrowA * Calc2;
		}

		//
		// Replace a boundary row of control points with those of the given curve.
		// A curve with two control points fewer than the row gets a knot inserted;
		// the degree is not modified.
		// 
		internal void replaceBoundaryCurve(IwNurbsCurve aNurbsCurve, IwSrfParamType aDirection, bool abFront, double dTol)
		{
			IwVector4d[][] zzControlPoints = GetHomogeneousControlPoints();

			int zzcountCP = 99999999;

			int nCnt = aNurbsCurve.NumberControlPoints;

			if (aDirection == IwSrfParamType.UDirection)
			{
				int uD = this.NumVCtrlPts;

				if (nCnt > uD)
				{
					zzcountCP = uD;
				}

				if (nCnt < uD)
				{
					zzcountCP = uD;
				}
			}
			else
			{
				int uD = this.NumUCtrlPts;

				if (nCnt > uD)
				{
					zzcountCP = uD;
				}

				if (nCnt < uD)
				{
					zzcountCP = uD;
				}
			}

			IwNurbsCurve bCurve = aNurbsCurve;

			// zzcountCP stays at the sentinel when the counts already match. In that case the
			// curve is used unchanged and must not be disposed.
			if (zzcountCP != 99999999)
			{
				if (zzcountCP > nCnt)
				{
					IwNurbsCurve curveTemp = new IwNurbsCurve(bCurve);

					int uCnt = zzcountCP - nCnt;

					// Only two missing control points are supported
					if (uCnt != 2)
					{
						// Other count differences leave the surface untouched.
						return;
					}

					IwTArray<double> xmKnots = new IwTArray<double>();
					IwTArray<double> wnKnots = new IwTArray<double>();

					curveTemp.GetKnots(xmKnots);

					if (aDirection == IwSrfParamType.UDirection)
					{
						GetKnots(IwSrfParamType.VDirection, wnKnots);
					}
					else
					{
						GetKnots(IwSrfParamType.UDirection, wnKnots);
					}

					// Only a two-knot curve against a three-knot surface direction is handled.
					if (xmKnots.Size != 2 || wnKnots.Size != 3)
					{
						return;
					}

					double maxConsider;
					computeKnotInsertionValue(wnKnots, xmKnots, out maxConsider);

					// Inserting the knot twice adds exactly the two missing control points.
					curveTemp.InsertKnot(maxConsider, uCnt);

					bCurve = curveTemp;
				}
				else
				{
					// Other count differences leave the surface untouched.
					return;
				}
			}

			// Replace the boundary control points.
			if (aDirection == IwSrfParamType.UDirection)
			{
				// Replacing a U boundary swaps a whole row array, so the curve's point count must
				// equal NumVCtrlPts.
				if (abFront)
				{
					zzControlPoints[0] = bCurve.GetHomogeneousControlPoints();
				}
				else
				{
					zzControlPoints[this.NumUCtrlPts - 1] = bCurve.GetHomogeneousControlPoints();
				}
			}
			else
			{
				if (abFront)
				{
					for (int iCounter = 0; iCounter < this.NumUCtrlPts; iCounter++)
					{
						zzControlPoints[iCounter][0] = bCurve.GetHomogeneousPoint(iCounter);
					}
				}
				else
				{
					for (int iCounter = 0; iCounter < this.NumUCtrlPts; iCounter++)
					{
						zzControlPoints[iCounter][this.NumVCtrlPts - 1] = bCurve.GetHomogeneousPoint(iCounter);
					}
				}
			}

			// Dispose the working curve
			if (zzcountCP != 99999999)
			{
				// Only the copy made for knot insertion is disposed. The caller's curve is never
				// disposed here.
				bCurve.Dispose();
			}

			// The modified arrays are written back. Without this call, the edits to the fetched
			// arrays would not affect the surface.
			this.SetControlPointsFromHomogeneous(zzControlPoints, true);
		}
	}
}
