using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Curve;
using System;

namespace Teltazo.SolidsSharp.Performance;

// Boundary bounding plane optimization for surface performance.
// Allows early exit for boundary curves lying in bounding planes.
public class IwPatchBoundaryBoundingPlanes : IwAObject
{
	// Constructor - Patch Index bounding Plane
	public IwPatchBoundaryBoundingPlanes() { }

	// Constructor - bounding planes for a surface and UV domain
	public IwPatchBoundaryBoundingPlanes(IwSurface surfaceArg, IwExtent2d rsUVDomainArg)
	{
		m_planesComputed = false;
		m_surface = surfaceArg;
		m_UVDomain = rsUVDomainArg;
	}

	# region protected methods
	protected override void Dispose(bool disposing)
	{
		if (!IsDisposed)
		{
			if (disposing)
			{
				m_surface = null;
				m_basePoint = null!;
				m_normalVector = null!;
				m_planeTolerance = null!;
				m_boundaryCurvePlanar = null!;
				m_boundaryCurveDegenerate = null!;
			}

			base.Dispose(disposing);
			IsDisposed = true;
		}
	}

	// Function to compute bounding planes.
	protected bool ComputeBoundingPlanes()
	{
		double dTolArg = 1.0e-4;

		// Only B-spline surfaces are handled; the control points are read later to test whether
		// each plane separates the surface.
		IwBSplineSurface? pBSS = m_surface as IwBSplineSurface;
		IwAssert.NotNull(pBSS);

		// Perform the plane test for each curve
		for (int i = 0; i < 4; i++)
		{
			IwBSplineCurve pBSCurve;

			// Index to edge: 0 is V at min, 1 is U at max, 2 is V at max, 3 is U at min, matching
			// my_surfparam_to_index.
			CreateBoundaryCurveForIndex(i, out IwCurve pBoundaryCurve);
			pBSCurve = (IwBSplineCurve)pBoundaryCurve;

			// Both flags are reset for every index so that a repeated computation leaves no stale
			// result from an earlier one.
			m_boundaryCurveDegenerate[i] = false;

			m_boundaryCurvePlanar[i] = false;

			// A degenerate edge, such as one collapsed to a pole, has no plane; the caller reads
			// the degenerate flag instead.
			if (pBSCurve.IsDegenerate())
			{
				m_boundaryCurveDegenerate[i] = true;
				continue;
			}

			IwExtent1d rsInterval = new IwExtent1d(pBSCurve.NaturalInterval);
			IwVector3d sPntStart = new IwVector3d();
			IwVector3d sPntMid = new IwVector3d();
			IwVector3d sPntEnd = new IwVector3d();

			// Start, middle and end of the edge give the trial plane; the whole curve is then
			// checked with IsOnPlane below.
			pBSCurve.EvaluatePoint(rsInterval.Evaluate(0), out sPntStart);
			pBSCurve.EvaluatePoint(rsInterval.Evaluate(0.5), out sPntMid);
			pBSCurve.EvaluatePoint(rsInterval.Evaluate(1.0), out sPntEnd);

			IwVector3d sPlaneBasePoint = new IwVector3d();
			IwVector3d sPlaneNormal = new IwVector3d();

			// A true return without the collinear flag means a coincident or near-collinear point
			// triple and ends the whole computation, leaving m_planesComputed false so a later call
			// tries again.
			if (my_compute_plane_from_3points(sPntStart, sPntMid, sPntEnd, sPlaneBasePoint, sPlaneNormal, dTolArg, out bool bPlaneExists, out bool b3PointsCollinear) && !b3PointsCollinear)
			{
				// Abnormal situation.
				return true;
			}

			if (bPlaneExists)
			{
				sPlaneBasePoint = (sPntStart + sPntMid + sPntEnd) / 3.0;
				sPlaneNormal = (sPntStart - sPntMid) * (sPntMid - sPntEnd);
				sPlaneNormal.Unitize();
			}

			double dTolOut;
			bool bIsSeparatingHalfspace, bInvertNormal;

			// If the 3 points of the curve are collinear, build the plane from the surface
			// normal and the edge curve tangent at the corner.
			if (b3PointsCollinear)
			{
				// For a straight edge the plane holds the edge and the surface normal at its
				// corner, so its normal is the tangent crossed with that normal.
				sPlaneBasePoint = (sPntStart + sPntMid + sPntEnd) / 3.0;

				bool bClampU = true;      // Default to 4 corners of surface. for performance.
				bool bClampV = true;

				// Edges 0 and 3 meet at the min corner and are evaluated unclamped; edges 1 and 2
				// meet at the max corner and are clamped.
				if (i == 0 || i == 3)
				{
					bClampU = bClampV = false;
				}

				IwVector2d uvDomainMinMax = m_UVDomain.Max;
				if (i == 0 || i == 3)
				{
					uvDomainMinMax = m_UVDomain.Min;
				}

				IwVector3d normalAtMaxMinCorner = new IwVector3d();
				IwVector3d[] p3CornerTangents = new IwVector3d[2];

				pBSS.EvaluateNormal(uvDomainMinMax, bClampU, bClampV, out normalAtMaxMinCorner);

				double dParamForMinMaxCornerEval = (i == 0 || i == 3) ? 0.0 : 1.0;

				// The first derivative at parameter 0 for edges 0 and 3 or at 1 for edges 1 and 2
				// is the tangent at that same corner; the flag picks the side for evaluation at
				// the end of the interval.
				pBSCurve.Evaluate(rsInterval.Evaluate(dParamForMinMaxCornerEval), 1, (i == 0 || i == 3) ? false : true, p3CornerTangents);
				IwVector3d edgeCurveTangentTMP = new IwVector3d(p3CornerTangents[1]);
				edgeCurveTangentTMP.Unitize();

				sPlaneNormal = edgeCurveTangentTMP * normalAtMaxMinCorner;
			}



			// The plane is kept only when the whole curve lies on it within dTolArg and every
			// control point lies on one side of it.
			if ((bPlaneExists || b3PointsCollinear) && pBSCurve.IsOnPlane(sPlaneBasePoint, sPlaneNormal, dTolArg, out dTolOut))
			{
				// Check for a valid separating halfspace.
				if (my_check_bounding_plane_separating_halfspace(pBSS, sPlaneBasePoint, sPlaneNormal, out bIsSeparatingHalfspace, out bInvertNormal))
				{
					// Abnormal situation.
					return true;
				}
				if (bIsSeparatingHalfspace)
				{
					// After the flip the stored normal always points away from the surface, since
					// the surface then lies on the -normal side.
					if (bInvertNormal)
						sPlaneNormal = -sPlaneNormal;

					// Save the plane data.
					m_boundaryCurvePlanar[i] = true;
					m_basePoint[i] = sPlaneBasePoint;
					m_normalVector[i] = sPlaneNormal;
					m_planeTolerance[i] = dTolOut;
				}
			}
		}

		// Planes computed successfully, return false.
		m_planesComputed = true;
		return false;
	}

	#endregion

	# region public methods

	// Get the bounding plane from a SurfaceParamType value and min(0) or max(1).
	public void GetBoundingPlane(IwSrfParamType eSurfParamArg, int nMinMaxArg, bool rePlaneExistsArg,
		bool rsBoundaryDegenerateArg, IwVector3d rsPlaneBasePointArg, IwVector3d rsPlaneNormalArg, double rdToleranceArg)
	{
		int nIndex = my_surfparam_to_index(eSurfParamArg, nMinMaxArg);

		GetNthBoundingPlane(nIndex, rePlaneExistsArg, rsBoundaryDegenerateArg, rsPlaneBasePointArg, rsPlaneNormalArg, rdToleranceArg);
	}

	// Get the Nth bounding plane.
	public void GetNthBoundingPlane(int nIndexArg, bool rePlaneExistsArg, bool rsBoundaryDegenerateArg,
		IwVector3d rsPlaneBasePointArg, IwVector3d rsPlaneNormalArg, double rdToleranceArg)
	{
		// These parameters are passed by value, so the values set here never reach the caller.
		rsBoundaryDegenerateArg = false;

		if (!m_planesComputed)
		{
			if (ComputeBoundingPlanes())
			{
				// Abnormal situation.
				rePlaneExistsArg = false;
				return;
			}
		}

		// nIndexArg must be in 0..3; anything else throws from the arrays.
		if (!m_boundaryCurvePlanar[nIndexArg])
		{
			rePlaneExistsArg = false;
			rsBoundaryDegenerateArg = m_boundaryCurveDegenerate[nIndexArg];
			return;
		}

		rsPlaneBasePointArg = m_basePoint[nIndexArg];
		rsPlaneNormalArg = m_normalVector[nIndexArg];
		rdToleranceArg = m_planeTolerance[nIndexArg];
		rePlaneExistsArg = true;
	}

	// Given an index, creates the corresponding parametric curve.
	// The client is responsible for disposing the curve.
	public void CreateBoundaryCurveForIndex(int nIndex, out IwCurve pCurveArg)
	{
		// Edges 0 and 3 are taken at the min corner of the UV domain and edges 1 and 2 at the max
		// corner.
		IwVector2d uvDomainMinMax = m_UVDomain.Max;
		if (nIndex == 0 || nIndex == 3)
		{
			uvDomainMinMax = m_UVDomain.Min;
		}

		IwSrfParamType eSurfParam = IwSrfParamType.UDirection;
		double dConstParamVal = uvDomainMinMax.x;
		if (nIndex == 0 || nIndex == 2)
		{
			dConstParamVal = uvDomainMinMax.y;
			eSurfParam = IwSrfParamType.VDirection;
		}

		// Edges 0 and 2 run along U at constant v; edges 1 and 3 run along V at constant u.
		m_surface.CreateIsoParametricCurve(eSurfParam, dConstParamVal, 1.7976931348623158e+307, out IwCurve? pCurve);
		IwAssert.NotNull(pCurve);
		pCurveArg = pCurve;
	}

	#endregion

	# region private methods

	// This function checks whether a particular bounding plane truly separates the surface
	// into two halfspaces. For example, for a temple shaped NURBS surface,
	// the bounding plane through the peak may not lie in the domain convex hull. This function
	// will check for that. If it is a separating boundary, the surface is
	// in fact in the plane halfspace specified by the normal vector rsPlaneNormal.

	// A boolean return value of false indicates no error, and the data contained in the boolean 
	// return values reIsSeparatingHalfspace and reInvertNormal are valid.
	//
	// If reIsSeparatingHalfspace is true and reInvertNormal is false the halfspace is specified
	// by -rsPlaneNormal; if reInvertNormal is true the surface lies on the side of rsPlaneNormal.
	// For performance reasons, if the surface does not lie in a separating halfspace this function
	// exits as soon as control points on both plane sides are found.

	// A return value of false with reIsSeparatingHalfspace of false indicates the plane does not
	// separate the surface.
	public static bool my_check_bounding_plane_separating_halfspace(IwBSplineSurface pBSS, IwVector3d rsPlaneBasePoint, IwVector3d rsPlaneNormal,
		out bool reIsSeparatingHalfspace, out bool reInvertNormal)
	{
		reInvertNormal = false;
		reIsSeparatingHalfspace = false;

		IwTArray<IwVector3d> sControlPointData = new IwTArray<IwVector3d>(64);

		IwTArray<double> sUKnotVectorOut = new IwTArray<double>(64);
		IwTArray<int> sUKnotMultiplicityOut = new IwTArray<int>(64);
		IwTArray<int> sVKnotMultiplicityOut = new IwTArray<int>(64);
		IwTArray<double> sWeightsOut = new IwTArray<double>(64);
		IwTArray<double> sWeightsUMajorOut = new IwTArray<double>(64);

		// The count is the product of both directions, e.g. 4 by 5 control points gives 20, which
		// must equal the size of the canonical array.
		int nControlPointCount = pBSS.GetNumberControlPoints(IwSrfParamType.UDirection) * pBSS.GetNumberControlPoints(IwSrfParamType.VDirection);

		pBSS.GetCanonical(out int nUDegreeOut, out int nVDegreeOut,
			sControlPointData, out IwBSplineSurfaceForm eForm, sUKnotMultiplicityOut, sVKnotMultiplicityOut,
			sWeightsOut, sWeightsUMajorOut, out IwKnotType eUKnotTypeOut, sUKnotVectorOut);

		if (nControlPointCount != sControlPointData.Size)
		{
			//
			// Abnormal situation.
			//
			IwAssert.Fails();
		}

		int nSign = 0;

		// for performance, return false as soon as we determine the surface does not lie in a 
		// separating halfspace.
		for (int i = 0; i < nControlPointCount; i++)
		{
			IwVector3d cp = sControlPointData[i];
			double dPlaneDistanceSign = rsPlaneNormal.Dot(cp - rsPlaneBasePoint);

			// Control points within 1e-6 of the plane count on either side, so points on the
			// boundary edge itself do not break the test.
			if (Math.Abs(dPlaneDistanceSign) < 1e-06)
				continue;

			// Finding the first control point on the side opposite the sign seen so far proves the
			// plane does not separate the surface.
			if ((dPlaneDistanceSign > 0.0 && nSign == -1) ||
				(dPlaneDistanceSign < 0.0 && nSign == 1))
			{
				reIsSeparatingHalfspace = false;
				return false;
			}
			else if (dPlaneDistanceSign > 0.0)
			{
				nSign = 1;
			}
			else
			{
				nSign = -1;
			}
		}

		reInvertNormal = false;
		// With all points on the +normal side the normal is inverted; if every point lies on the
		// plane, nSign stays 0 and the plane still counts as separating.
		if (nSign == 1)
			reInvertNormal = true;

		reIsSeparatingHalfspace = true;
		return false;
	}

	// Compute a plane from 3 points via averaging the normals of 3 triangles,
	// where the apex of the triangle is each of the three points given, and the 
	// other sides of the triangle are the remaining two reprepentative vectors.
	public static bool my_compute_plane_from_3points(IwVector3d sP1Arg, IwVector3d sP2Arg, IwVector3d sP3Arg, IwVector3d rsPlaneBaseArg,
		IwVector3d rsPlaneNormalArg, double tolArg, out bool rePlaneExistsArg, out bool re3PointsCollinearArg)
	{
		rePlaneExistsArg = false;
		re3PointsCollinearArg = false;

		IwVector3d sVector12 = sP1Arg - sP2Arg;
		IwVector3d sVector23 = sP2Arg - sP3Arg;
		IwVector3d sVector31 = sP3Arg - sP1Arg;

		// Any two points closer than tolArg give a true return with both outputs false, so the
		// caller treats it as abnormal.
		if (sVector12.Length() < tolArg ||
			sVector23.Length() < tolArg ||
			sVector31.Length() < tolArg)
		{
			// Exit now to avoid roundoff error from Unitize.
			return true;
		}

		sVector12.Unitize();
		sVector23.Unitize();
		sVector31.Unitize();

		double minSineThetaTol = 0.01;

		// The cross products of unit edge vectors equal the sine of each corner angle; all three
		// point the same way for a proper triangle.
		IwVector3d crossAtPt1 = new IwVector3d(sVector12 * sVector23);
		IwVector3d crossAtPt2 = new IwVector3d(sVector23 * sVector31);
		IwVector3d crossAtPt3 = new IwVector3d(sVector31 * sVector12);

		double dSine1 = crossAtPt1.Length();
		double dSine2 = crossAtPt2.Length();
		double dSine3 = crossAtPt3.Length();

		// A corner angle below about 0.57 degrees (sine 0.01) is rejected; it is flagged as
		// collinear only when all three sines are under 1e-6.
		if (dSine1 < minSineThetaTol || dSine2 < minSineThetaTol || dSine3 < minSineThetaTol)
		{
			if (dSine1 < 1e-06 &&
				dSine2 < 1e-06 &&
				dSine3 < 1e-06)
			{
				re3PointsCollinearArg = true;
			}
			return true;
		}

		if (crossAtPt1.Dot(crossAtPt2) < 0.0 ||
			crossAtPt2.Dot(crossAtPt3) < 0.0 ||
			crossAtPt3.Dot(crossAtPt1) < 0.0)
		{
			//
			// Abnormal situation.
			//
			IwAssert.Fails();
		}

		rePlaneExistsArg = true;
		rsPlaneBaseArg = (sP1Arg + sP2Arg + sP3Arg) / 3.0;
		rsPlaneNormalArg = (crossAtPt1 + crossAtPt2 + crossAtPt3) / 3.0;
		rsPlaneNormalArg.Unitize();

		return false;
	}

	public static int my_surfparam_to_index(IwSrfParamType eSurfParamArg, int nMinMaxArg)
	{
		// V with min maps to 0 and V with max to 2; U with min maps to 3 and U with max to 1. Any
		// nonzero nMinMaxArg counts as max.
		if (eSurfParamArg == IwSrfParamType.VDirection)
		{
			if (nMinMaxArg == 0)
				return 0;
			else
				return 2;
		}
		else
		{
			if (nMinMaxArg == 0)
				return 3;
			else
				return 1;
		}
	}

	#endregion

	private bool m_planesComputed = false;
	private IwVector3d[] m_basePoint = new IwVector3d[4];
	private IwVector3d[] m_normalVector = new IwVector3d[4];
	private double[] m_planeTolerance = new double[4];
	private bool[] m_boundaryCurvePlanar = new bool[4];
	private bool[] m_boundaryCurveDegenerate = new bool[4];

	private IwSurface? m_surface;
	private IwExtent2d m_UVDomain;

}
