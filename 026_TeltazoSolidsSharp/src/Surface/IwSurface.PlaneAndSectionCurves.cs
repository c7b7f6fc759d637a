/*
 * Builds geometry derived from surfaces: a padded plane through a set of planar 3D curves, offset
 * surfaces, projected, planar-section and silhouette curves, a re-approximated B-spline surface,
 * and iso-parameter rays. Several methods first clear caller-owned output arrays and check their
 * inputs (non-null outputs, better than C0 continuity). They then pass the real work to an
 * intersection, silhouette or approximation object that fills those arrays. The plane builder
 * chains curves into loops by matching endpoints and averages the loop normals. The section and
 * projection methods intersect this surface with a helper plane or a swept surface.
 */
namespace Teltazo.SolidsSharp.Surface
{
	using System;
	using Teltazo.SolidsSharp.Core;
	using Teltazo.SolidsSharp.Curve;
	using Teltazo.SolidsSharp.BrepOperations;
	using Teltazo.SolidsSharp.Construction;

	abstract public partial class IwSurface : IwAObject
	{
		#region Instance Methods
		/// <summary>
		/// Builds a square bilinear plane through planar 3D curves and fills sCurveLoops (curves
		/// per loop), s3DCurves (curves in loop order) and sOrients (direction of each curve in its
		/// loop). Returns 0, or 1 when endpoint matching had to widen far, when a single curve is
		/// open, when no normal could be found, or on any exception. The output arrays are cleared
		/// first but may be left partly filled when 1 is returned.
		/// </summary>
		public static int CreatePlaneWith3DCurves(IwTArray<IwCurve> cr3DCurvesArg, double d3DToleranceArg, out IwSurface rpNewPlanarSurface, IwTArray<Int32> sCurveLoops, IwTArray<IwCurve> s3DCurves, IwTArray<IwOrientationType> sOrients)
		{
			rpNewPlanarSurface = null;
			sCurveLoops.ReSet();
			s3DCurves.ReSet();
			sOrients.ReSet();
			try
			{
				// sPts, usedIndices and the curve index stay in step: curve i owns sPts[2i] and
				// sPts[2i+1] and usedIndices[i].
				Int32 nCurves = cr3DCurvesArg.Size;

				// start points in sPts[2i] and endpoints in sPts[2i+1]
				IwTArray<IwVector3d> sPts = new IwTArray<IwVector3d>(64);
				IwExtent3d totalBox = new IwExtent3d();
				IwTArray<bool> usedIndices = new IwTArray<bool>(64);

				for (Int32 i = 0; i < nCurves; i++)
				{
					usedIndices.Add(false);
					IwCurve c = cr3DCurvesArg[i];
					// Degenerate curves still add their two endpoints so the index pairing holds,
					// but they are marked used at once, so no loop starts from them.
					if (c.IsDegenerate())
					{
						IwAssert.Message("Degenerate curve in IwSurface.CreatePlaneWith3DCurves!");
						IwVector3d q0, q1;
						c.EvaluatePoint(c.NaturalInterval.Min, out q0);
						c.EvaluatePoint(c.NaturalInterval.Max, out q1);
						sPts.Add(q0);
						sPts.Add(q1);
						usedIndices.SetAt(i, true);
						continue;
					}
					IwExtent3d b = new IwExtent3d();
					c.CalculateBoundingBox(c.NaturalInterval, ref b);
					// The first real curve's box seeds totalBox; later boxes are merged into it.
					if (i == 0)
					{
						totalBox = b;
					}
					else
					{
						totalBox.Union(b, ref totalBox);
					}
					IwExtent1d cntrl = new IwExtent1d(c.NaturalInterval);
					IwVector3d p0 = new IwVector3d(0, 0, 0);
					IwVector3d p1 = new IwVector3d(0, 0, 0);
					c.EvaluatePoint(cntrl.Min, out p0);
					c.EvaluatePoint(cntrl.Max, out p1);
					// Endpoints within two tolerances only mark a closed curve; the message fires
					// only if the approximate length is also that small.
					if (p0.DistanceBetween(p1) < 2.0 * d3DToleranceArg)
					{
						// the following block only causes a warning for now, not an error
						// we still create a plane for these pathological cases
						if (c.ApproximateLength(cntrl, 10) < 2.0 * d3DToleranceArg)
						{
							IwAssert.Message("Degenerate curve in IwSurface.CreatePlaneWith3DCurves!");
						}
					}
					sPts.Add(p0);
					sPts.Add(p1);
				}

				IwVector3d ptSphere = new IwVector3d();
				double dummyRadius = 0;
				// Only the radius is used later, to size the plane; the loop-point average, not
				// this sphere centre, becomes the plane's centre.
				totalBox.ComputeSphereBound(out ptSphere, out dummyRadius);

				// now we will get curve orientations, and use a marking
				// procedure to make curves be ordered in loops so the end
				// situation is consecutive curves in curve loops

				IwVector3d vDirTemp = new IwVector3d(0, 0, 0);
				IwVector3d vDir = new IwVector3d(0, 0, 0);
				Int32 nCurvesInLoops = 0;
				Int32 moteToggle = 0;
				// Each pass of this loop takes the lowest-index unused curve, follows endpoint
				// matches to build one loop, then folds that loop's normal into vDir.
				while (true)
				{
					// find next unused index
					IwTArray<IwVector3d> sCoords = new IwTArray<IwVector3d>(64);
					Int32 iFound = 0;
					IwCurve c0 = null;
					for (Int32 i = 0; i < nCurves; i++)
					{
						IwCurve c = cr3DCurvesArg[i];
						if (usedIndices[i] == false)
						{
							c0 = c;
							iFound = i;
							break;
						}
					}
					// no unused index found
					if (c0 == null)
					{
						break;
					}
					Int32 nCurvesCtr = 0;
					Int32 iLastFound;
					IwOrientationType meFound = IwOrientationType.SameOrientation;
					while (true)
					{
						// meFound is SameOrientation for the first curve of a loop; later values
						// come from which endpoint matched.
						sOrients.Add(meFound);
						s3DCurves.Add(c0);
						nCurvesCtr++;
						usedIndices.SetAt(iFound, true);
						IwVector3d p0 = sPts[2 * iFound];
						IwVector3d p1 = sPts[2 * iFound + 1];
						IwVector3d vEval1 = new IwVector3d(0, 0, 0);
						IwVector3d vEval2 = new IwVector3d(0, 0, 0);
						// get one point in the middle of the curve to use in curve orientation finding
						IwExtent1d cntrl = new IwExtent1d(c0.NaturalInterval);
						double dist = p0.DistanceBetween(p1);
						// A single open curve cannot close a loop by itself, so the result is
						// flagged with 1.
						if (nCurves == 1)
						{
							if (dist > d3DToleranceArg)
							{
								moteToggle = 1;
							}
						}
						// True when the curve's ends meet. Such a curve is sampled at 0.3 and 0.6
						// of its interval and given a third segment back to its start, so one
						// closed curve still gives a triangle with non-zero area.
						bool bLongCurve = dist < d3DToleranceArg;
						IwVector3d test1;
						if (bLongCurve)
						{
							// a complete circle
							test1 = p0;
							c0.EvaluatePoint(cntrl.Evaluate(0.3), out vEval1);
							c0.EvaluatePoint(cntrl.Evaluate(0.6), out vEval2);
						}
						else
						{
							test1 = p0;
							c0.EvaluatePoint(cntrl.Evaluate(0.5), out vEval1);
							vEval2 = p1;
						}
						// Each curve adds segment pairs (start, middle) and (middle, end). When
						// traversed opposite to its parameterization the points are swapped, so
						// the chain of segments follows the loop's walking direction.
						if (meFound == IwOrientationType.SameOrientation)
						{
							sCoords.Add(test1);
							sCoords.Add(vEval1);
							sCoords.Add(vEval1);
							sCoords.Add(vEval2);
							if (bLongCurve)
							{
								// each circle span gets handled as having 3 COI in one span
								// to deal with case where this is the only curve to construct
								// a full closed surface with
								sCoords.Add(vEval2);
								sCoords.Add(test1);
							}
						}
						else
						{
							sCoords.Add(vEval2);
							sCoords.Add(vEval1);
							sCoords.Add(vEval1);
							sCoords.Add(test1);
							if (bLongCurve)
							{
								// each circle span gets handled as having 3 COI in one span
								// to deal with case where this is the only curve to construct
								// a full closed surface with
								sCoords.Add(test1);
								sCoords.Add(vEval2);
							}
						}
						// find next unused curve
						// search for the closest unused start point to p1
						bool bFound = false;
						Int32 iNewInd = 0;
						double tolerance = 0.010;
						double toleranceCeiling = 100.0;
						// Searches outward from the endpoint where the walk currently stands: the
						// end point for a same-oriented curve, the start point for a reversed one.
						// The window starts at 0.01 times the tolerance and doubles on each miss;
						// after the 14th doubling (0.01·2^14 = 163.84 > 100) the result is flagged
						// with 1.
						while (!bFound)
						{
							// search for unused curve endpoint nearest to p1
							my_search_point_list(sPts, (meFound == IwOrientationType.SameOrientation) ? (2 * iFound + 1) : (2 * iFound), d3DToleranceArg * tolerance, out bFound, out iNewInd, out dist);
							tolerance *= 2.0;
							if (tolerance > toleranceCeiling)
							{
								moteToggle = 1;
							}
						}
						if (!bFound)
						{
							break;
						}
						// Maps the sPts index back to its curve: 7 is the end point of curve 3, 6
						// is the start point of curve 3.
						iLastFound = ((iNewInd % 2) == 0) ? (iNewInd / 2) : ((iNewInd - 1) / 2);
						// Reaching a curve already used, normally the loop's first curve, closes
						// the loop.
						if (usedIndices[iLastFound])
						{
							break;
						}
						c0 = cr3DCurvesArg[iLastFound];
						// Entering a curve at its start point walks it forward; entering at its
						// end point walks it reversed.
						meFound = (iNewInd % 2) == 0 ? IwOrientationType.SameOrientation : IwOrientationType.OppositeOrientation;
						iFound = iLastFound;
					}
					sCurveLoops.Add(nCurvesCtr);
					// sparse normal calc
					IwVector3d firstAverage = new IwVector3d(0, 0, 0);
					// sparse normal calculation loops through running sums
					// of cross products
					for (int i1 = 0; i1 < sCoords.Size;)
					{
						IwVector3d p2 = sCoords[i1];
						IwVector3d p3 = sCoords[i1 + 1];
						i1++;
						IwVector3d vDummy1 = p2 - sCoords[0];
						IwVector3d vDummy2 = p3 - sCoords[0];
						IwVector3d temp = vDummy1 * vDummy2;
						firstAverage.Set(
						  firstAverage.x + temp.x,
						  firstAverage.y + temp.y,
						  firstAverage.z + temp.z);
						vDirTemp += p2;
						i1++;
						nCurvesInLoops++;
					}
					// A loop with near-zero area adds no normal, but its points stay in the
					// centroid sum.
					if (firstAverage.LengthSquared() < 1.0e-24)
					{
						// don't normalize the very tiny normal
						continue;
					}
					firstAverage.Unitize();
					if (sCurveLoops.Size == 1)
					{
						vDir = firstAverage;
					}
					else
					{
						// The newest loop normal is flipped when it opposes vDir, so loops wound
						// either way reinforce each other. Halving weights recent loops more:
						// normals n1, n2, n3 give 0.25n1 + 0.25n2 + 0.5n3.
						if (vDir.Dot(firstAverage) < 0.0)
						{
							vDir = 0.5 * (vDir - firstAverage);
						}
						else
						{
							vDir = 0.5 * (vDir + firstAverage);
						}
					}
				}
				vDirTemp /= nCurvesInLoops;
				// the vDir direction floats to be the average of the normal
				// directions of the actual planes we are making
				IwVector3d translationCenter = vDirTemp;
				// With no usable normal there is no plane; the result is null with code 1.
				if (vDir.LengthSquared() < 1.0e-24)
				{
					rpNewPlanarSurface = null;
					return 1;
				}
				vDir.Unitize();
				double maxErrorTolerance = 0.0;
				for (Int32 i = 0; i < nCurves; i++)
				{
					double errorTolerance;
					// Each curve is checked against the plane at 1000 times the tolerance; a curve
					// that misses only triggers an assertion.
					bool bTest = cr3DCurvesArg[i].IsOnPlane(
						translationCenter, vDir,
						d3DToleranceArg * 1000.0, out errorTolerance);
					if (!bTest)
					{
						IwAssert.Fails();
					}
					// if the plane we make will not contain all
					// of the curve we are encountering trouble and this
					// closing surface function should not be called
					if (errorTolerance > maxErrorTolerance)
					{
						maxErrorTolerance = errorTolerance;
					}
				}
				IwVector3d e, f, g;
				// Flips g when needed so that f×g points along vDir, giving a right-handed frame
				// that matches the averaged normal.
				vDir.MakeUnitOrthoVectors(null, out e, out f, out g);
				// confirm correct
				if (vDir.Dot(f * g) < 0.0)
				{
					g = -g;
				}
				// we are trying to pad the size of the planar surface
				// so that it is larger than the bounding sphere of the curves
				f = 2.1 * dummyRadius * f;
				g = 2.1 * dummyRadius * g;
				IwVector3d qP1 = translationCenter - f - g;
				IwVector3d qP2 = translationCenter + f - g;
				IwVector3d qP3 = translationCenter + f + g;
				IwVector3d qP4 = translationCenter - f + g;
				IwBSplineSurface t;
				// The corners are passed as (−f−g), (+f−g), (−f+g), (+f+g).
				IwBSplineSurface.CreateBilinearSurface(qP1, qP2, qP4, qP3, out t);
				t.CopyAndAddAnalytics(out rpNewPlanarSurface);
				return moteToggle;
			}
			catch
			{
				rpNewPlanarSurface = null;
				return 1;
			}
		}

		//----------------------------------------------------------
		// CreateOffsetSurfaces
		//----------------------------------------------------------
		virtual public void CreateOffsetSurface(double dSignedOffsetDistance,
			double dApproximationTolerance, IwTArray<IwSurface> rOffsetSurfaces)
		{
			// clear out potential garbage left in the array
			rOffsetSurfaces.ReSet();

			// The offset wraps a copy, so later changes to this surface do not reach the offset;
			// exactly one surface is added.
			IwSurface workSurface;
			this.Copy(out workSurface);

			IwOffsetSurface offsetSurface =
				new IwOffsetSurface(dSignedOffsetDistance, workSurface, true);
			rOffsetSurfaces.Add(offsetSurface);
		}

		//----------------------------------------------------------
		// CreateParallelProjectionCurves
		//----------------------------------------------------------
		virtual public void CreateParallelProjectionCurves(
		  IwExtent2d crUVDomain,
		  IwBSplineCurve crCurveToProject,
		  IwVector3d crProjectionVector,
		  double? cpdOptProjectionDistance,
		  double? cpdOpt3DApproximationTol,
		  double? cpdOptAngleTolRadians,
		  IwTArray<IwCurve> pOpt3DProjectedCurves,
		  IwTArray<IwCurve> pOptUVProjectedCurves)
		{
			// Projects a B-spline curve onto this surface along a direction. The curve is swept
			// along the direction into a ruled surface, and that surface is intersected with this
			// one. Both this surface over the domain and the curve must be better than C0.
			IwAssert.NotZeroVector(crProjectionVector);

			IwSurfaceCacheRef pSurfaceCacheRef = IwSurface.GetSurfaceCacheRef(this);
			IwAssert.NotNull(pSurfaceCacheRef);
			if (pSurfaceCacheRef.GetSurfaceContinuity(crUVDomain) <= IwContinuityType.int_C0)
			{
				IwAssert.Fails();
			}

			IwTArray<IwContinuityType> pInnerKnotsContinuity =
			  new IwTArray<IwContinuityType>();
			IwContinuityType Continuity;
			crCurveToProject.CalculateContinuities(out Continuity,
			  pInnerKnotsContinuity);
			if (Continuity <= IwContinuityType.int_C0)
			{
				IwAssert.Fails();
			}

			// Create an orthogonal surface to intersect along
			double dDistance;
			// With no given distance, the sweep length is 4 times the greatest distance between
			// the curve's box and the target box, so the sweep spans the target from the curve's
			// position.
			if (cpdOptProjectionDistance.HasValue)
			{
				dDistance = cpdOptProjectionDistance.Value;
			}
			else
			{
				IwExtent3d TargetBox = new IwExtent3d();
				IwExtent3d ProjCurveBox = new IwExtent3d();
				CalculateBoundingBox(crUVDomain, ref TargetBox);
				crCurveToProject.CalculateBoundingBox(crCurveToProject.NaturalInterval, ref ProjCurveBox);
				double dMaxDiag = ProjCurveBox.MaximumDistance(TargetBox);
				dDistance = 4 * dMaxDiag;
			}
			IwVector3d delta = crProjectionVector;
			delta.Unitize();
			delta *= dDistance;
			IwBSplineSurface pLinearSweep;
			IwBSplineSurface.CreateLinearSweep(crCurveToProject, delta, out pLinearSweep);
			IwAssert.NotNull(pLinearSweep);

			// When a distance is given, the sweep is shifted back by half its length so it reaches
			// both sides of the curve: a distance of 10 covers −5 to +5 along the direction.
			if (cpdOptProjectionDistance.HasValue)
			{
				IwAxis2Placement transf = new IwAxis2Placement(false);
				transf.Translate(delta * -0.5);
				pLinearSweep.Transform(transf, null);
			}

			IwAdvSurfaceIntersection pSurfaceIntersection =
			  new IwAdvSurfaceIntersection(
				this,
				crUVDomain,
				pLinearSweep,
				pLinearSweep.NaturalUVDomain);
			// The intersection fills the caller's 3D and UV arrays; the tolerances are passed on
			// as given, including null.
			pSurfaceIntersection.DoIntersection(cpdOpt3DApproximationTol,
			  cpdOptAngleTolRadians, pOpt3DProjectedCurves, pOptUVProjectedCurves,
			  null, null, null);
		}

		//----------------------------------------------------------
		// CreatePlanarSectionCurves
		//----------------------------------------------------------
		virtual public void CreatePlanarSectionCurves(IwExtent2d crUVDomain,
		  IwVector3d crPlanePoint,
		  IwVector3d crPlaneNormal,
		  double cpdOpt3DApproximationTol,
		  double cpdOptAngleTolRadians,
		  IwTArray<IwCurve> pOpt3DSectionCurves,
		  IwTArray<IwCurve> pOptUVSectionCurves)
		{
			// At least one type of output needs to be specified
			IwAssert.IsTrue((pOpt3DSectionCurves != null || pOptUVSectionCurves != null));

			// Outputs are cleared before any early return, so a null plane leaves them empty.
			if (pOpt3DSectionCurves != null)
			{
				pOpt3DSectionCurves.ReSet();
			}
			if (pOptUVSectionCurves != null)
			{
				pOptUVSectionCurves.ReSet();
			}

			IwExtent3d TargetBox = new IwExtent3d();
			CalculateBoundingBox(crUVDomain, ref TargetBox);

			IwSurface pPlane;
			// The cutting plane is sized from this surface's box over crUVDomain, so it spans the
			// region being sectioned.
			CreatePlaneFromBBox(TargetBox, crPlanePoint, crPlaneNormal, out pPlane);
			if (pPlane == null)
			{
				return;
			}

			IwSurfaceCacheRef pSurfaceCacheRef = IwSurface.GetSurfaceCacheRef(this);
			IwAssert.NotNull(pSurfaceCacheRef);
			IwContinuityType CurrentTargetContinuity = pSurfaceCacheRef.GetSurfaceContinuity(crUVDomain);

			// bComputePart is false for the first surface (the plane) and true for the second
			// (this surface).
			bool[] bComputePart = new bool[2];
			bComputePart[0] = false;
			bComputePart[1] = true;
			pPlane.GlobalSurfaceIntersect(
			  pPlane.NaturalUVDomain, this,
			  crUVDomain, bComputePart,
			  cpdOpt3DApproximationTol, cpdOptAngleTolRadians,
			  pOpt3DSectionCurves, null,
			  pOptUVSectionCurves, null, null);
		}

		//----------------------------------------------------------
		// CreateReapproximatingSurface
		//----------------------------------------------------------
		public void CreateReapproximatingSurface(bool bLockBorder, bool bLockTangents,
		  Int32 lNumUPoints, Int32 lUDegree,
		  Int32 lNumVPoints, Int32 lVDegree,
		  out IwBSplineSurface rpNewSurface)
		{
			// Rebuilds this surface as a B-spline in two approximation passes and a skin. With
			// lNumUPoints = lNumVPoints = 5, it samples 21 rows of 21 points, fits one curve per
			// row, then samples those 21 curves at 6 fractions to fit 6 cross curves.
			IwTArray<IwVector3d> ppParameters = new IwTArray<IwVector3d>();
			IwTArray<IwVector3d> ppStartEndDerivatives = new IwTArray<IwVector3d>();
			IwExtent2d uvdomain = NaturalUVDomain;
			int nUGridSampleFactor = lNumUPoints * 4;
			int nVGridSampleFactor = lNumVPoints * 4;
			IwTArray<IwBSplineCurve> ppCurves =
			  new IwTArray<IwBSplineCurve>();
			// first direction approximation; this produces a number of curves
			for (int i = 0; i <= nVGridSampleFactor; i++)
			{
				// dU and dV are fractions in [0,1] that uvdomain.Evaluate maps into the natural
				// domain; the <= bounds include both edges.
				double dV = i * 1.0 / (nVGridSampleFactor * 1.0);
				ppParameters.ReSet();
				for (int j = 0; j <= nUGridSampleFactor; j++)
				{
					double dU = j * 1.0 / (nUGridSampleFactor * 1.0);
					IwVector2d uvpt = uvdomain.Evaluate(dU, dV);
					IwVector3d point3d = new IwVector3d();
					EvaluatePoint(uvpt, out point3d);
					ppParameters.Add(point3d);
				}
				IwBSplineCurve newCurve;
				// ppStartEndDerivatives is empty and shared by every fit, so no end derivatives
				// are imposed.
				IwBSplineCurve.CreateApproximatingCurve(lNumUPoints,
				  IwCurveParameterizationType.Uniform, 3, lUDegree,
				  ppParameters, null, ppStartEndDerivatives, null, out newCurve,
				  false);
				ppCurves.Add(newCurve);
			}
			// second direction approximation, resulting in a two-way net of curves
			// that lie on a surface

			IwTArray<IwBSplineCurve> s2Curves =
			  new IwTArray<IwBSplineCurve>();
			// The i-th cross curve takes one point from every row curve at the same fraction fU of
			// that curve's interval, so it runs in the V direction.
			for (int i = 0; i <= lNumUPoints; i++)
			{
				double fU = i * 1.0 / (lNumUPoints * 1.0);
				ppParameters.ReSet();
				for (int j = 0; j < ppCurves.Size; j++)
				{
					IwBSplineCurve curr = ppCurves[j];
					IwVector3d point3d = new IwVector3d();
					IwExtent1d curveDomain = curr.NaturalInterval;
					curr.EvaluatePoint(curveDomain.Evaluate(fU), out point3d);
					ppParameters.Add(point3d);
				}
				IwBSplineCurve Approxedge;
				IwBSplineCurve.CreateApproximatingCurve(lNumVPoints,
				  IwCurveParameterizationType.Uniform, 3, lVDegree,
				  ppParameters, null, ppStartEndDerivatives, null, out Approxedge,
				  false);
				s2Curves.Add(Approxedge);
			}

			// skin out the surface
			IwBSplineSurface[] surfs = new IwBSplineSurface[2];
			// The lNumUPoints + 1 cross curves are skinned along U into rpNewSurface.
			IwBSplineSurface.CreateSkinnedSurface(s2Curves, true, IwSrfParamType.UDirection,
			  0.0,
			  null, null, false, null, surfs, out rpNewSurface);
		}

		//----------------------------------------------------------
		// IwSurface::CreateSilhouetteCurves
		//----------------------------------------------------------
		virtual public void CreateSilhouetteCurves(IwExtent2d crUVDomain, IwVector3d crEyePointOrViewVector, bool bPerspective,
		  double? cpdOpt3DApproximationTol, double? cpdOptAngleTolRadians, IwTArray<IwCurve> pOpt3DSilhouetteCurves, IwTArray<IwCurve> pOptUVSilhouetteCurves)
		{
			// At least one output must be given; both are cleared, and this surface must be better
			// than C0 over the domain.
			IwAssert.IsTrue((pOpt3DSilhouetteCurves != null || pOptUVSilhouetteCurves != null));
			if (pOpt3DSilhouetteCurves != null)
			{
				pOpt3DSilhouetteCurves.ReSet();
			}
			if (pOptUVSilhouetteCurves != null)
			{
				pOptUVSilhouetteCurves.ReSet();
			}

			IwSurfaceCacheRef pSurfaceCacheRef = IwSurface.GetSurfaceCacheRef(this);
			IwAssert.NotNull(pSurfaceCacheRef);
			if (pSurfaceCacheRef.GetSurfaceContinuity(crUVDomain) <= IwContinuityType.int_C0)
			{
				IwAssert.Fails();
			}

			IwSurfaceSilhouette pSilhouetteComputer =
			  new IwSurfaceSilhouette(
			  this, crUVDomain,	bPerspective,
				crEyePointOrViewVector);

			// Both tolerances must have values, since .Value is read without a check.
			int eRetVal = pSilhouetteComputer.DoTrace(cpdOpt3DApproximationTol.Value,
			  cpdOptAngleTolRadians.Value, pOpt3DSilhouetteCurves,
			  pOptUVSilhouetteCurves, null);

			// For a view vector (not perspective), each 3D silhouette curve is split wherever it
			// runs parallel to the view vector.
			if (bPerspective == false && pOpt3DSilhouetteCurves != null)
			{
				// break up silhouette curves where the curve becomes
				// parallel to the view vector

				IwTArray<IwCurve> aFixUpCurves = new IwTArray<IwCurve>(64);
				IwTArray<IwCurve> aFixUpUVCurves = new IwTArray<IwCurve>(64);
				IwSolutionArray aSolns = IwSolutionArray.RecycleSolution();
				try
				{
					// Only the original curves are scanned, because pieces are held in
					// aFixUpCurves and appended after the loop.
					for (int i = 0; i < pOpt3DSilhouetteCurves.Size; i++)
					{
						IwBSplineCurve pInputBSpline =
						  pOpt3DSilhouetteCurves[i] as IwBSplineCurve;
						IwAssert.NotNull(pInputBSpline);

						IwExtent1d TotalInterval = pInputBSpline.NaturalInterval;
						pInputBSpline.GlobalPropertyAnalysis(TotalInterval,
						  IwCurvePropertyType.ParallelToVector,
						  0.0,
						  crEyePointOrViewVector,
						  9.999999999999999e-05,
						  aSolns);

						for (int j = 0; j < aSolns.Size; j++)
						{
							IwSolution Soln = aSolns[j];
							double dTestParam = Soln.m_vStart[0];

							// Solutions within 1e-6 of either end would give zero-length pieces
							// and are skipped.
							if (dTestParam < TotalInterval.Min + 0.000001)
							{
								continue;
							}
							if (dTestParam > TotalInterval.Max - 0.000001)
							{
								continue;
							}
							// A copy keeps [Min, t] and is queued; the original shrinks to [t,
							// Max], and TotalInterval follows it. For [0,1] with solutions 0.3
							// then 0.7, this queues [0,0.3] and [0.3,0.7] and leaves [0.7,1] in
							// place.
							IwBSplineCurve pInputBSplineDup = new IwBSplineCurve(pInputBSpline);
							IwExtent1d FirstPartInterval = new IwExtent1d(dTestParam, TotalInterval.Max);
							IwExtent1d SecondPartInterval = new IwExtent1d(TotalInterval.Min,
																   dTestParam);
							pInputBSplineDup.Trim(ref SecondPartInterval);
							aFixUpCurves.Add(pInputBSplineDup);

							pInputBSpline.Trim(ref FirstPartInterval);

							// The UV curve at the same index is cut with the 3D parameters, which
							// relies on both curves sharing one parameter range.
							if (pOptUVSilhouetteCurves != null)
							{
								IwBSplineCurve pUVInput =
								  pOptUVSilhouetteCurves[i] as IwBSplineCurve;
								IwAssert.NotNull(pUVInput);
								IwBSplineCurve pUVDup = new IwBSplineCurve(pUVInput);
								pUVDup.Trim(ref SecondPartInterval);
								aFixUpUVCurves.Add(pUVDup);
								pUVInput.Trim(ref FirstPartInterval);
							}
							TotalInterval = FirstPartInterval;
						}
					}

					// insert copies trimmings into return list
					int nFixedUp3DCurves = pOpt3DSilhouetteCurves.Append(aFixUpCurves);
					if (pOptUVSilhouetteCurves != null)
					{
						int nFixedUp2DCurves = pOptUVSilhouetteCurves.Append(aFixUpUVCurves);
					}
				}
				finally
				{
					// The solution array is handed back in finally, so it is returned even if
					// splitting throws.
					IwSolutionArray.RecycleSolution(aSolns);
				}
			}
		}
		/// <summary>
		/// Makes a ray from a start point to one edge of crUVDomain. It is either a trimmed
		/// iso-parameter curve on the surface or a straight segment in UV space.
		/// </summary>
		virtual public void CreateSurfaceRay(IwExtent2d crUVDomain, IwVector2d crStartPoint, bool bCurveInParameterSpace,
		  bool bTowardUpperBoundaryOfDomain, IwSrfParamType eSurfParam, double d3DTolerance, out IwCurve rpRayCurve)
		{
			rpRayCurve = null;
			if (!bCurveInParameterSpace)
			{
				IwExtent1d FixedDomain = new IwExtent1d();
				FixedDomain.Init();
				// Only this branch clamps the start point into the domain. For VDirection, v is
				// held at the start's y and the ray runs in u; otherwise u is held and the ray
				// runs in v.
				IwVector2d vTrueStart = crUVDomain.ClampPoint2d(crStartPoint);
				double dValue;
				if (eSurfParam == IwSrfParamType.VDirection)
				{
					// FixedDomain is aligned to domain "free-direction"
					dValue = vTrueStart.y;
					FixedDomain.AddValue(vTrueStart.x);

					// figure at which parameter extreme we will start our trimming
					if (bTowardUpperBoundaryOfDomain)
					{
						IwVector2d vMax = crUVDomain.Max;
						FixedDomain.AddValue(vMax.x);
					}
					else
					{
						IwVector2d vMin = crUVDomain.Min;
						FixedDomain.AddValue(vMin.x);
					}
				}
				else
				{
					// FixedDomain is aligned to domain "free-direction"
					dValue = vTrueStart.x;
					FixedDomain.AddValue(vTrueStart.y);

					// figure at which parameter extreme we will start our trimming
					if (bTowardUpperBoundaryOfDomain)
					{
						IwVector2d vMax = crUVDomain.Max;
						FixedDomain.AddValue(vMax.y);
					}
					else
					{
						IwVector2d vMin = crUVDomain.Min;
						FixedDomain.AddValue(vMin.y);
					}
				}
				IwCurve pTrueIsoParam;
				CreateIsoParametricCurve(eSurfParam, dValue, d3DTolerance, out pTrueIsoParam, crUVDomain);
				IwAssert.NotNull(pTrueIsoParam);
				// A start already on the target boundary gives an empty range, so the whole iso
				// curve is kept instead.
				if (FixedDomain.Length < 1.0e-12)
				{
					FixedDomain = pTrueIsoParam.NaturalInterval;
				}
				pTrueIsoParam.Trim(ref FixedDomain);

				// Going toward the lower boundary, the range is start-to-min. It is reversed so
				// the curve's direction runs from the start value toward that lower boundary.
				if (!bTowardUpperBoundaryOfDomain)
				{
					pTrueIsoParam.ReverseParameterization(FixedDomain,
					  ref FixedDomain);
				}
				rpRayCurve = pTrueIsoParam;
			}
			else
			{
				// Here VDirection moves the ray in y and the other choice moves it in x, the
				// reverse of the branch above; the start point is not clamped.
				IwVector2d vStart = new IwVector2d(crStartPoint);
				IwVector2d vEnd = new IwVector2d(crStartPoint);
				// intentionally reverse direction of "isoparametric" running
				if (eSurfParam == IwSrfParamType.VDirection)
				{
					if (bTowardUpperBoundaryOfDomain)
					{
						IwVector2d vMax = crUVDomain.Max;
						vEnd.y = vMax.y;
					}
					else
					{
						IwVector2d vMin = crUVDomain.Min;
						vEnd.y = vMin.y;
					}
				}
				else
				{
					if (bTowardUpperBoundaryOfDomain)
					{
						IwVector2d vMax = crUVDomain.Max;
						vEnd.x = vMax.x;
					}
					else
					{
						IwVector2d vMin = crUVDomain.Min;
						vEnd.x = vMin.x;
					}
				}
				IwCurve pTrueC;
				IwCurve.CreateLineSegment(2, true, new IwVector3d(vStart), new IwVector3d(vEnd), out pTrueC);
				IwAssert.NotNull(pTrueC);
				rpRayCurve = pTrueC;
			}
		}
		public void my_flush_curve(IwTArray<IwVector3d> rCntrlPoly, IwTArray<double> rKnots, double dTolerance, IwTArray<IwCurve> sUVCurves)
		{
			// Turns buffered control points and knots into one UV trimming curve, appends it
			// (possibly null) to sUVCurves, then clears both buffers so the caller can fill them
			// again. Empty knots do nothing.
			if (rKnots.Size == 0)
			{
				return;
			}
			IwTArray<int> multi = new IwTArray<int>();
			multi.SetSize(rKnots.Size);
			// Multiplicity 4 at both ends and 3 inside. For 3 knots the multiplicities add up to
			// 11, and rCntrlPoly must match the count CreateCanonical expects.
			multi[0] = 4;
			for (int i = 1; i < multi.Size - 1; i++)
			{
				multi[i] = 3;
			}
			multi[multi.Size - 1] = 4;
			IwBSplineCurve pTemp;
			IwBSplineCurve.CreateCanonical(2,
			  3, rCntrlPoly,
			  IwBSplineCurveForm.Unspecified, multi, rKnots, IwKnotType.UnspecifiedKnots,
			  null, null, out pTemp);
			IwCurve pUVTrimmingCurve = null;
			SubdivideUVCurveToDomain(pTemp,
				IwOrientationType.SameOrientation, dTolerance, out pUVTrimmingCurve);
			IwAssert.IsTrue(pUVTrimmingCurve == null || !(pUVTrimmingCurve is IwUVCompositeCurve) || (pUVTrimmingCurve as IwUVCompositeCurve).NumComponents > 0);
			rKnots.ReSet();
			rCntrlPoly.ReSet();
			sUVCurves.Add(pUVTrimmingCurve);
		}

		public void my_test_point_periodic_clamp(IwExtent2d crUVDomain,
			IwVector2d crUVToTest, IwVector3d cr3DPointToTest,
			double dApproxTol,
			out bool rbGoodPoint, out int reReasonIsBad,
			out double rdDistanceToSurfaceSquared)
		{
			// find if the guess uv is in the current uvdomain
			rbGoodPoint = false;
			reReasonIsBad = 0;
			// Tests whether a UV guess maps to a surface point whose normal line passes within
			// dApproxTol of the 3D point. On success it returns the squared distance from that
			// surface point; otherwise reason 1 and distance 0.
			IwPeriodicUVDomain domainToUse = new IwPeriodicUVDomain();

			// Analytic surfaces use their periodic domain with crUVDomain's corners normalized
			// into it, so the clamp respects periodicity; other surfaces use crUVDomain as is.
			if (this is IwAnalyticSurface)
			{
				domainToUse = (this as IwAnalyticSurface).PeriodicUVDomain;
				IwVector2d normMin = domainToUse.NormalizePoint(crUVDomain.Min);
				IwVector2d normMax = domainToUse.NormalizePoint(crUVDomain.Max);
				domainToUse.SetMinMax(normMin, normMax);
			}
			else
			{
				domainToUse = new IwPeriodicUVDomain(crUVDomain.Min, crUVDomain.Max);
			}
			IwVector3d pTemp1;
			IwVector3d pTemp1Du;
			IwVector3d pTemp1Dv;
			Evaluate1stDerivatives(domainToUse.ClampPoint2d(crUVToTest), true, true,
			  out pTemp1, out pTemp1Du, out pTemp1Dv);
			// The normal is Du×Dv. Where that vanishes, for example at a pole, EvaluateNormal
			// supplies it instead.
			var vNormTemp1 = pTemp1Du * pTemp1Dv;
			if (vNormTemp1.LengthSquared() < 1.0e-24)
			{
				EvaluateNormal(domainToUse.ClampPoint2d(crUVToTest), true, true,
				  out vNormTemp1);
			}
			double dParam = 0.0;
			IwGeometryUtilities.LineClosestPoint(pTemp1, vNormTemp1, cr3DPointToTest,
			  out dParam);
			// edge3D joins the test point to its closest point on the normal line through the
			// surface point, so its length is the point's distance from that line.
			IwVector3d edge3D = pTemp1 + dParam * vNormTemp1 - cr3DPointToTest;
			if (edge3D.Length() < dApproxTol)
			{
				rbGoodPoint = true;
				IwVector3d vTest = cr3DPointToTest - pTemp1;
				rdDistanceToSurfaceSquared = vTest.LengthSquared();
			}
			else
			{
				rbGoodPoint = false;
				if (!domainToUse.ContainsPoint2d(crUVToTest))
				{
					reReasonIsBad = 1;
				}
				if (domainToUse.IsPoint2dOnBoundary(crUVToTest, 1.0e-6))
				{
					reReasonIsBad = 1;
				}
				reReasonIsBad = 1;
				rdDistanceToSurfaceSquared = 0.0;
			}
		}
		#endregion
	}
}
