/*
 * Models one side of a surface's natural UV domain, selected by a parameter direction (m_eParam)
 * and a low or high end (m_bMinParam). It locates which side a 3D point lies on, tests whether two
 * sides coincide, merges two B-spline surfaces along matching sides, and evaluates points and
 * derivatives along the side. IsPointOnSurfaceSide and ArePointsOnSurfaceSide write m_eParam,
 * m_bMinParam and m_orientation as side effects. Those fields then steer CreateIsoCurve, Evaluate,
 * NormalizedEvaluate and the offset computations, so they must be set before any of these are
 * called. MergeSurfaces builds a boundary on a UV-swapped copy, lets ArePointsOnSurfaceSide fill
 * in its fields, and then calls itself with it.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using System;

namespace Teltazo.SolidsSharp.Surface
{
	[Serializable]
	public class IwSurfaceIsoBoundary
	{
		/// <summary>
		/// Surface whose UV domain supplies the side; every evaluation reads its NaturalUVDomain
		/// afresh.
		/// </summary>
		public IwSurface m_surface;
		/// <summary>
		/// 3D distance tolerance used for point matching, iso-curve creation, coincidence checks
		/// and the merge-sample position test.
		/// </summary>
		public double m_tolerance;
		/// <summary>
		/// UDirection means the side lies at constant u (domain Min.x or Max.x) and runs along v;
		/// VDirection means constant v (Min.y or Max.y).
		/// </summary>
		public IwSrfParamType m_eParam;
		/// <summary>
		/// Set only by ArePointsOnSurfaceSide; OppositeOrientation makes Evaluate walk the side
		/// from its far end back to its start.
		/// </summary>
		public IwOrientationType m_orientation;
		/// <summary>
		/// True selects the low end of the domain in m_eParam's direction, false the high end.
		/// </summary>
		public Boolean m_bMinParam = true;

		// ------------------------------------------------------------------
		public IwSurfaceIsoBoundary(IwSurface surface, double tolerance)
		{
			// m_eParam is left at its enum default and m_bMinParam stays true until a side test or
			// the caller sets them.
			m_surface = surface;
			m_tolerance = tolerance;
		}

		// ------------------------------------------------------------------
		public IwSurfaceIsoBoundary(IwSurface surface, double tolerance, int lBoundaryNumber)
		{
			m_surface = surface;
			m_tolerance = tolerance;

			// Side numbering is 0 = u-min, 1 = u-max, 2 = v-min, 3 = v-max; any other number
			// leaves the defaults in place.
			switch (lBoundaryNumber) {
			default:
				return;
			case 0:
				m_eParam = IwSrfParamType.UDirection;
				m_bMinParam = true;
				return;
			case 1:
				m_eParam = IwSrfParamType.UDirection;
				m_bMinParam = false;
				return;
			case 2:
				m_eParam = IwSrfParamType.VDirection;
				m_bMinParam = true;
				return;
			case 3:
				m_eParam = IwSrfParamType.VDirection;
				m_bMinParam = false;
				return;
			}
		}

		//----------------------------------------------------------------------
		public Boolean ArePointsOnSurfaceSide(IwVector3d startPoint, IwVector3d midPoint, IwVector3d endPoint)
		{
			// The mid-point test picks which side the three points belong to and sets m_eParam and
			// m_bMinParam, which the iso curve below depends on.
			if (!IsPointOnSurfaceSide(midPoint, true))
				return false;

			IwCurve iso_curve = CreateIsoCurve();
			if (iso_curve == null)
				return false;

			IwVector3d isoPoint;

            // If start and end match the iso curve's ends in order, the side is walked forward; if
            // they match in swapped order, it is walked backward. Any other case returns false and
            // leaves m_orientation unchanged.
            iso_curve.EvaluatePointNormalized(0, out isoPoint);

			if (startPoint.DistanceBetween(isoPoint) < m_tolerance) {
                iso_curve.EvaluatePointNormalized(1, out isoPoint);
				if (endPoint.DistanceBetween(isoPoint) < m_tolerance) {
					m_orientation = IwOrientationType.SameOrientation;
					return true;
				}
			}

            iso_curve.EvaluatePointNormalized(1, out isoPoint);

			if (startPoint.DistanceBetween(isoPoint) < m_tolerance) {
                iso_curve.EvaluatePointNormalized(0, out isoPoint);
				if (endPoint.DistanceBetween(isoPoint) < m_tolerance) {
					m_orientation = IwOrientationType.OppositeOrientation;
					return true;
				}
			}

            iso_curve.Dispose();
			return false;
		}

		//----------------------------------------------------------------------
		public void Evaluate1st()
		{
		}

		//----------------------------------------------------------------------
		public Boolean IsPointOnSurfaceSide(IwVector3d crPoint, Boolean useMidPointTest)
		{
			IwSolutionArray ap_solutions = new IwSolutionArray(4);
			IwExtent2d uv_domain = m_surface.NaturalUVDomain;
			IwVector2d closestUVPoint = new IwVector2d();
			double d;
			IwVector2d uv;
			IwVector3d p;

			// Compares the point with the midpoints of the four sides in the order v-min, u-min,
			// v-max, u-max; the first one within tolerance wins, which matters when two side
			// midpoints coincide on a degenerate surface.
			if (useMidPointTest) {
				uv = uv_domain.Evaluate(0.5, 0.0);
				m_surface.EvaluatePoint(uv, out p);
				if (p.DistanceBetween(crPoint) < m_tolerance) {
					m_bMinParam = true;
					m_eParam = IwSrfParamType.VDirection;
					return true;
				}
                uv = uv_domain.Evaluate(0.0, 0.5);
				m_surface.EvaluatePoint(uv, out p);
				if (p.DistanceBetween(crPoint) < m_tolerance) {
					m_bMinParam = true;
					m_eParam = IwSrfParamType.UDirection;
					return true;
				}
                uv = uv_domain.Evaluate(0.5, 1.0);
				m_surface.EvaluatePoint(uv, out p);
				if (p.DistanceBetween(crPoint) < m_tolerance) {
					m_bMinParam = false;
					m_eParam = IwSrfParamType.VDirection;
					return true;
				}
                uv = uv_domain.Evaluate(1.0, 0.5);
				m_surface.EvaluatePoint(uv, out p);
				if (p.DistanceBetween(crPoint) < m_tolerance) {
					m_bMinParam = false;
					m_eParam = IwSrfParamType.UDirection;
					return true;
				}
				return false;
			}

            // Without the mid-point test, the point is solved onto the surface, and any exception
            // thrown by the solver is reported and treated as not on a side.
            try
            {
                m_surface.GlobalPointSolve(uv_domain, IwSolverOperationType.Intersect, crPoint, m_tolerance, null,
                                    IwSolutionRequestedType.Single, ap_solutions);
            }
            catch
            {
                IwAssert.Message("");
                return false;
            }
			if (ap_solutions.Size == 0)
				return false;

			// Only the first solution's UV is used, and it must lie on the domain boundary within
			// 1e-6 in parameter space.
			closestUVPoint.Set(ap_solutions[0].m_vStart[0], ap_solutions[0].m_vStart[1]);
			if (!uv_domain.IsPoint2dOnBoundary(closestUVPoint, 0.000001))
				return false;

			// Sides are checked u-min, u-max, v-min, v-max, so a corner resolves to a u side. For
			// example, a UV of (Min.x, Min.y) gives UDirection with m_bMinParam true.
			d = 0.000001;
			if (Math.Abs(closestUVPoint.x - uv_domain.Min.x) < d) {
				m_bMinParam = true;
				m_eParam = IwSrfParamType.UDirection;
			}
			else if (Math.Abs(closestUVPoint.x - uv_domain.Max.x) < d) {
				m_bMinParam = false;
				m_eParam = IwSrfParamType.UDirection;
			}
			else if (Math.Abs(closestUVPoint.y - uv_domain.Min.y) < d) {
				m_bMinParam = true;
				m_eParam = IwSrfParamType.VDirection;
			}
			else if (Math.Abs(closestUVPoint.y - uv_domain.Max.y) < d) {
				m_bMinParam = false;
				m_eParam = IwSrfParamType.VDirection;
			}
			else {
				// Reached only if the boundary test passed but no single coordinate matched a
				// domain limit within d.
				IwAssert.Message("");
				return false;
			}
			return true;
		}

		//----------------------------------------------------------------------
		public IwCurve CreateIsoCurve()
		{
			// The constant parameter is the domain limit that m_eParam and m_bMinParam select,
			// e.g. Max.y for a v-max side.
			IwExtent2d dom = m_surface.NaturalUVDomain;
			double parameter;
			if (m_eParam == IwSrfParamType.UDirection) {
				if (m_bMinParam)
					parameter = dom.Min.x;
				else
					parameter = dom.Max.x;
			}
			else {
				if (m_bMinParam)
					parameter = dom.Min.y;
				else
					parameter = dom.Max.y;
			}

			IwCurve curve;
			// Any exception is turned into null, which every caller in this class checks for.
			try {
				m_surface.CreateIsoParametricCurve(m_eParam, parameter, m_tolerance, out curve);
			}
			catch {
				return null;
			}
			return curve;
		}

		//----------------------------------------------------------------------
		public Boolean AreMergableBoundaries(IwSurfaceIsoBoundary other)
		{
			// Only B-spline surfaces can be merged, because MergeSurfaces casts to
			// IwBSplineSurface.
			if (!(m_surface is IwBSplineSurface))
				return false;
			if (!(other.m_surface is IwBSplineSurface))
				return false;

            IwVector3d p, p1, v, v1, n, n1;

			// Samples 21 normalized parameters (0, 0.05, …, 1.0). Evaluate applies each side's own
			// orientation, so both sides are walked in matched directions.
			for (int i = 0; i <= 20; i++) {
				double normParam = i / 20.0;
				Evaluate(normParam, out p, out v, out n);
				other.Evaluate(normParam, out p1, out v1, out n1);
				v.Unitize();
				v1.Unitize();
				n.Unitize();
                n1.Unitize();
				// Each sample must agree in position within tolerance and in tangent direction
				// within 0.01 degrees. The inward derivatives must point nearly opposite (within 1
				// degree), so the two surfaces lie on opposite sides of the shared edge.
				if (p.DistanceBetween(p1) > m_tolerance)
					return false;
				if (v.AngleBetweenInDegrees(v1) > 0.01)
					return false;
				if (n.AngleBetweenInDegrees(-n1) > 1.0) //for splay points
					return false;
			}
			return true;
		}

		//----------------------------------------------------------------------
        // Performs a "join_with" based upon this boundary and another matching boundary and
		// generates a new b-spline surface consisting of the previous two surface joined into one.
        // The orientation of the other boundary is examined and it and the surface are
        // swapped and/or reversed to make sure the orientation of the joined boundaries is correct.
		public IwSurface MergeSurfaces(IwSurfaceIsoBoundary other)
		{
			// The casts succeed only for B-spline surfaces; AreMergableBoundaries is the check
			// that guarantees this.
			IwBSplineSurface firstSurface = (m_surface as IwBSplineSurface);
			IwBSplineSurface secondSurface = (other.m_surface as IwBSplineSurface);
			IwBSplineSurface newSurface = new IwBSplineSurface(firstSurface);
			IwBSplineSurface mergeSurface = new IwBSplineSurface(secondSurface);
		
			if (other.m_eParam != m_eParam) {
                // We are merging "column boundary" with "row boundary" or vice-versa.
                // Swap U&V for merge_surface and reverse it (about the new U direction).
				mergeSurface.SwapUV();
				mergeSurface.Reverse(other.m_eParam);

				// Double check if this swapping has made the orientation of the parameterization
				// wrong with respect to the newly created merge surface.
                IwVector3d p, p1, p2, v, n;
				// Samples the start, middle and end of this side so the matching side of the
				// swapped surface can be found, with its orientation, by ArePointsOnSurfaceSide.
				Evaluate(0.0, out p, out v, out n);
				Evaluate(0.5, out p1, out v, out n);
				Evaluate(1.0, out p2, out v, out n);

				IwSurfaceIsoBoundary mergeFirst = new IwSurfaceIsoBoundary(mergeSurface, other.m_tolerance);
				
                // If the points of this boundary don't lie on a side of the merge surface,
                // the surfaces cannot be merged.
				if (!mergeFirst.ArePointsOnSurfaceSide(p, p1, p2))
					return null;
				// mergeFirst now carries the side and orientation on the swapped surface; if its
				// direction still differs, this branch runs again.
				return MergeSurfaces(mergeFirst);
			}

			// By this point, we know that the surfaces will be successfully merged, and we are
			// left only to make sure the parameterization of the other surface is oriented in
            // such a direction so that, when the two boundaries are joined, no surface reversal
			// occurs (other than the normal normalization of the param range).

            IwTArray<double> knots = new IwTArray<double>();
			IwExtent1d par_range;

            // A constant-u side runs along v, so the v knots give this surface's parameter range
            // along the shared edge, and vice versa.
            if (m_eParam == IwSrfParamType.UDirection)
                newSurface.GetKnots(IwSrfParamType.VDirection, knots);
			else
                newSurface.GetKnots(IwSrfParamType.UDirection, knots);

			// Uses the first and last knot, e.g. v knots {0, 0, 1, 2, 2} give a range of 0..2.
			par_range = new IwExtent1d(knots[0], knots.LastElement);
			
            // Gives the merge surface the same parameter range along its own side, so JoinWith
            // receives edges with matching parameterizations; for example, an edge range of 0..1
            // becomes 0..2 in the case above.
            IwExtent2d domain = mergeSurface.NaturalUVDomain;
			if (other.m_eParam == IwSrfParamType.UDirection)
				domain.SetInterval(IwSrfParamType.VDirection, par_range);
			else
				domain.SetInterval(IwSrfParamType.UDirection, par_range);

			mergeSurface.Reparameterize(domain);

            // Reverse other.isoBoundary if necessary
            if (m_orientation != other.m_orientation)
            {
                // Reversing the direction that runs along the other side flips that edge end for
                // end, so both edges run the same way before the join.
                if (other.m_eParam == IwSrfParamType.UDirection)
                    mergeSurface.Reverse(IwSrfParamType.VDirection);
                else
                    mergeSurface.Reverse(IwSrfParamType.UDirection);
            }

			// Remember that join modifies the copy of the first surface.
			newSurface.JoinWith(m_eParam, m_bMinParam, mergeSurface, other.m_eParam, other.m_bMinParam, m_tolerance);

			return newSurface;
		}

		//----------------------------------------------------------------------
		public Boolean AreMatchingBoundaries(IwSurfaceIsoBoundary crOtherBoundary)
		{
			// Both sides are turned into iso curves; failure on either side is reported and counts
			// as not matching.
			IwCurve thisCurve = CreateIsoCurve();
			if (thisCurve == null) {
				IwAssert.Message("");
				return false;
			}

			IwCurve otherCurve = crOtherBoundary.CreateIsoCurve();
			if (otherCurve == null) {
				IwAssert.Message("");
				return false;
			}

            Boolean bOverlapping;
            IwSolutionArray coincidences = new IwSolutionArray(4);
			IwExtent1d curve_interval = thisCurve.NaturalInterval;
			IwExtent1d other_interval = otherCurve.NaturalInterval;
			
            // The checker fills coincidences with pieces where the two curves agree within
            // tolerance; each piece's index 0 is a parameter on this curve and index 1 a parameter
            // on the other.
            thisCurve.GlobalCoincidenceChecker(curve_interval, otherCurve, other_interval, m_tolerance, out bOverlapping,
			                                       coincidences);

			if (coincidences.Size == 0)
				return false;

			// More than three pieces means the curves touch in too many separate places to be one
			// shared edge.
			if (coincidences.Size > 3)
				return false;
			// With three pieces, trailing single-point solutions are dropped: [range, point,
			// point] becomes [range], and [range, range, point] becomes [range, range].
			if (coincidences.Size == 3) {
				if (coincidences[2].m_eSolutionType != IwSolutionType.RangeOfValues) {
					coincidences.RemoveAt(2, 1);
					if (coincidences[1].m_eSolutionType != IwSolutionType.RangeOfValues) {
						coincidences.RemoveAt(1, 1);
					}
				}
			}

			IwSolution start = coincidences[0];
			IwSolution end = coincidences[coincidences.Size - 1];

			// The first and last pieces must be overlaps, not isolated touch points.
			if (start.m_eSolutionType != IwSolutionType.RangeOfValues)
				return false;
			if (end.m_eSolutionType != IwSolutionType.RangeOfValues)
				return false;

			// The overlap must start and end at an end of both curves' intervals, so the shared
			// stretch spans each curve from end to end.
			if (!curve_interval.IsValueOnBoundary(start.m_vStart[0]))
				return false;
			if (!other_interval.IsValueOnBoundary(start.m_vStart[1]))
				return false;

			if (!curve_interval.IsValueOnBoundary(end.m_vEnd[0]))
				return false;
			if (!other_interval.IsValueOnBoundary(end.m_vEnd[1]))
				return false;

			return true;
		}

		//----------------------------------------------------------------------
		public IwVector2d GetUVBinormal()
		{
			// Returns the unit UV direction pointing from the side into the domain: +u from u-min,
			// -u from u-max, +v from v-min, -v from v-max.
			if (m_eParam == IwSrfParamType.UDirection) {
				if (m_bMinParam)
					return new IwVector2d(1.0, 0.0);
				else
					return new IwVector2d(-1.0, 0.0);
			}
			else {
				if (m_bMinParam)
					return new IwVector2d(0.0, 1.0);
				else
					return new IwVector2d(0.0, -1.0);
			}
		}

		//----------------------------------------------------------------------
		public void Evaluate(
			double dNormalizedParameter,
			out IwVector3d rPointOnBoundary,
			out IwVector3d derivativeAlongBoundary,
            out IwVector3d derivativeInsideSurface
        )
		{
			// For opposite orientation, the parameter is mirrored, so 0.2 becomes 0.8 and walking
			// starts at the other end.
			if (m_orientation == IwOrientationType.OppositeOrientation) {
				dNormalizedParameter = 1.0 - dNormalizedParameter;
			}

			rPointOnBoundary = IwVector3d.Zero;
			derivativeAlongBoundary = IwVector3d.Zero;
			derivativeInsideSurface = IwVector3d.Zero;

			IwExtent2d uvDomain = m_surface.NaturalUVDomain;

			// On u sides, the second derivative output is taken as the inward derivative and the
			// third as the tangent; the v branch below swaps these roles.
			if (m_eParam == IwSrfParamType.UDirection) 
            {
				if (m_bMinParam) 
                {
					IwVector2d crv = uvDomain.Evaluate(0.0, dNormalizedParameter);
					m_surface.Evaluate1stDerivatives(crv, true, true, out rPointOnBoundary, out derivativeInsideSurface, out derivativeAlongBoundary);

					if (m_orientation == IwOrientationType.OppositeOrientation) 
                    {
						// The tangent is negated so it points in the direction of increasing
						// normalized parameter after the mirror above.
						derivativeAlongBoundary = -derivativeAlongBoundary;
					}
				}
				else
				{
					IwVector2d crv = uvDomain.Evaluate(1.0, dNormalizedParameter);
					m_surface.Evaluate1stDerivatives(crv, true, true, out rPointOnBoundary, out derivativeInsideSurface, out derivativeAlongBoundary);

					if (m_orientation == IwOrientationType.OppositeOrientation) 
					{
						derivativeAlongBoundary = -derivativeAlongBoundary;
					}

					// On a max side, increasing the fixed parameter leaves the domain, so the
					// inward derivative is negated to point inside.
					derivativeInsideSurface = -derivativeInsideSurface;
				}
			} 
			else 
			{
				if (m_bMinParam) 
				{
					IwVector2d crv = uvDomain.Evaluate(dNormalizedParameter, 0.0);
					m_surface.Evaluate1stDerivatives(crv, true, true, out rPointOnBoundary, out derivativeAlongBoundary, out derivativeInsideSurface);

					if (m_orientation == IwOrientationType.OppositeOrientation) 
					{
						derivativeAlongBoundary = -derivativeAlongBoundary;
					}
				}
				else
				{
					IwVector2d crv = uvDomain.Evaluate(dNormalizedParameter, 1.0);
					m_surface.Evaluate1stDerivatives(crv, true, true, out rPointOnBoundary, out derivativeAlongBoundary, out derivativeInsideSurface);

					if (m_orientation == IwOrientationType.OppositeOrientation) 
					{
						derivativeAlongBoundary = -derivativeAlongBoundary;
					}

					derivativeInsideSurface = -derivativeInsideSurface;
				}
			}
		}

		//----------------------------------------------------------------------
		public void NormalizedEvaluate(
			double dNormalizedParameter,
			out IwVector3d rPointOnBoundary,
            out IwVector3d rInteriorBinormalDerivative,
            out IwVector2d rUVPointOnBoundary
		)
		{
			// Works like Evaluate, but it ignores m_orientation, discards the tangent, and also
			// returns the UV point it evaluated.
			double dtemp;
			IwExtent2d uvDomain = m_surface.NaturalUVDomain;

			IwVector3d alongBoundary = IwVector3d.Zero;

			if (m_eParam == IwSrfParamType.UDirection) 
			{
				if (m_bMinParam) 
				{
					dtemp = dNormalizedParameter;
					IwVector2d ecrv = uvDomain.Evaluate(0.0, dtemp);
					m_surface.Evaluate1stDerivatives(ecrv, true, true, out rPointOnBoundary, out rInteriorBinormalDerivative, out alongBoundary);

					rUVPointOnBoundary = ecrv;
				}
				else
				{
					dtemp = dNormalizedParameter;
					IwVector2d ecrv = uvDomain.Evaluate(1.0, dtemp);
					m_surface.Evaluate1stDerivatives(ecrv, true, true, out rPointOnBoundary, out rInteriorBinormalDerivative, out alongBoundary);
					rInteriorBinormalDerivative = -rInteriorBinormalDerivative;

					rUVPointOnBoundary = ecrv;
				}
			}
			else
			{
				if (m_bMinParam) 
				{
					dtemp = dNormalizedParameter;
					IwVector2d ecrv = uvDomain.Evaluate(dtemp, 0.0);
					m_surface.Evaluate1stDerivatives(ecrv, true, true, out rPointOnBoundary, out alongBoundary, out rInteriorBinormalDerivative);

					rUVPointOnBoundary = ecrv;
				}
				else
				{
					dtemp = dNormalizedParameter;
					IwVector2d ecrv = uvDomain.Evaluate(dtemp, 1.0);
					m_surface.Evaluate1stDerivatives(ecrv, true, true, out rPointOnBoundary, out alongBoundary, out rInteriorBinormalDerivative);
					rInteriorBinormalDerivative = -rInteriorBinormalDerivative;

					rUVPointOnBoundary = ecrv;
				}
			}
		}

        // Result is the averaged iso parameter, limited to the middle of the surface domain.
		public void ComputeOffsetIsoParameter(
			double dStepDistanceInsideBoundary,
			Int32 lNumSamplePoints,
			out double rdIsoParameter
		)
		{
			IwExtent2d fullDomain = m_surface.NaturalUVDomain;
			double accumulate = 0.0;
            Int32 usedCount = 0;
			// Samples i/n for i from 0 to n-1, so the far end is never sampled; with n = 4 the
			// samples are 0, 0.25, 0.5 and 0.75.
			for (Int32 i = 0; i < lNumSamplePoints; i++) {
				double normStep = 1.0 * i / lNumSamplePoints;

				IwVector3d pt = new IwVector3d();
                IwVector3d crNormal = new IwVector3d();
                IwVector2d ts = new IwVector2d();
                NormalizedEvaluate(normStep, out pt, out crNormal, out ts);

                // Skips samples whose inward derivative is shorter than 1e-6, because there is no
                // usable inward direction to step along there.
                if (crNormal.LengthSquared() < (1.0e-6 * 1.0e-6))
                    continue;

				crNormal.Unitize();
				// Steps the given 3D distance from the boundary along the unit inward derivative;
				// the nearest surface point to that location gives the offset parameter.
				IwVector3d offsetPt = pt + dStepDistanceInsideBoundary * crNormal;

				IwSolutionArray solutions = new IwSolutionArray(16);
				// The solver accuracy grows with pt.MaxDimension: 1e-6 times (1 + that value),
				// e.g. 1.01e-4 when it is 100.
				double accur = 1e-06 * (1.0 + pt.MaxDimension);
				m_surface.GlobalPointSolve(fullDomain, IwSolverOperationType.Minimize, offsetPt, accur,
				                           null, IwSolutionRequestedType.Single, solutions);
				
				if (solutions.Size == 0)
					continue;
				IwSolution solution = solutions[0];

				// Only the parameter across the side is averaged: u for u sides, v for v sides.
				if (m_eParam == IwSrfParamType.UDirection) {
					accumulate += solution.m_vStart[0];
					usedCount++;
				}
				else {
					accumulate += solution.m_vStart[1];
					usedCount++;
				}
			}

			// The domain centre; its x and y are the middle u and v used as clamp limits.
			IwVector3d midpoint = (IwVector3d)fullDomain.Evaluate(0.5, 0.5);

			// If every sample was skipped, usedCount is 0 and the result is NaN. Comparisons with NaN
			// are false, so the clamp below does not replace it.
			double avgVal = accumulate / usedCount;

			// Make sure that the boundary hasn't over-travelled the mid-point of the surface!
			if (m_eParam == IwSrfParamType.UDirection) {
				// A min side may move up only to the centre, and a max side down only to the
				// centre, so offsets from opposite sides never cross.
				if (m_bMinParam) {
					if (avgVal > midpoint.x)
						avgVal = midpoint.x;
				}
				else {
					if (avgVal < midpoint.x)
						avgVal = midpoint.x;
				}
			}
			else {
				if (m_bMinParam) {
					if (avgVal > midpoint.y)
						avgVal = midpoint.y;
				}
				else {
					if (avgVal < midpoint.y)
						avgVal = midpoint.y;
				}
			}
			rdIsoParameter = avgVal;
		}

        // The step percent is limited to 45.
        public void ComputePercentOffsetIsoParameter(
            double dStepPercent,
            out double rdIsoParameter
        )
        {
            // Capping at 45 keeps the result short of the domain centre, like the clamp in
            // ComputeOffsetIsoParameter; values below zero are not adjusted.
            if (dStepPercent > 45.0)
            {
                dStepPercent = 45.0;
            }

            IwExtent2d fullDomain = m_surface.NaturalUVDomain;
            // On a u domain of 2..6, a 10 percent step gives 2.4 for the min side and 5.6 for the
            // max side.
            if (m_eParam == IwSrfParamType.UDirection)
            {
                IwExtent1d ep = new IwExtent1d(fullDomain.Min.x, fullDomain.Max.x);
                if (m_bMinParam)
                {
                    rdIsoParameter = ep.Evaluate(dStepPercent / 100.0);
                    return;
                }
                rdIsoParameter = ep.Evaluate(1.0 - dStepPercent / 100.0);
                return;
            }
            IwExtent1d vp = new IwExtent1d(fullDomain.Min.y, fullDomain.Max.y);
            if (m_bMinParam)
            {
                rdIsoParameter = vp.Evaluate(dStepPercent / 100.0);
                return;
            }

            rdIsoParameter = vp.Evaluate(1.0 - dStepPercent / 100.0);
            return;
        }
    }
}
