using System;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.BrepOperations;

namespace Teltazo.SolidsSharp.Surface
{
	/// <summary>
	/// An IwSurface represents the geometric shape of a face.
	/// IwSurface is the base class for several types of 2-manifold topology geometric surface representations in ACIS.
	/// Specific surface types include spline surfaces (IwBSplineSurface),
	/// analytic surfaces (IwSphere, IwCone, IwTorus), and approximate surfaces which are surfaces
	/// whose representation are approximated from another surface type (IwApproximate).
	/// </summary>
	public abstract partial class IwSurface : IwAObject
	{
		/// <summary>
		/// Abstract method GlobalPointSolve solves how close a point is to a surface. 
		/// Searches for a solution (closest point on the surface, surface intersection points) to the point(s) 
		/// based on the requested operation and includes global solving on the surface. 
		/// This method returns a set of solution(s) to the point.
		/// </summary>
		/// <param name="crUVDomain">
		/// The UV box to bound the UV search. For example, use IwBSplineSurface.GetCageUVDomain to determine the valid domain for
		/// a NURBS surface. Note that for STEP surface, you should use IwSurface.GlobalPointSolveSTEP, which respects
		/// the STEP definition of evaluation and valid domain.
		/// </param>
		/// <param name="eSolverOperation">
		/// 
		/// <para/>
		/// Minimize finds the closest point.
		/// <para/>
		/// Maximize finds the farthest point.
		/// <para/>
		/// Normalize finds the closest point without considering point curvature.
		/// <para/>
		/// Intersect is not supported for points.
		/// <para/>
		/// 
		/// </param>
		/// <param name="crTestPoint">The test point to find the solution(s) from.</param>
		/// <param name="dDistanceTolerance">
		/// The solver will find solution(s) that are within this tolerance.
		/// </param>
		/// <param name="cpdOptTargetDistance">
		/// Not supported for points. Ignored.
		/// </param>		
		/// <param name="eSolutionRequested">
		/// Not supported for points. Ignored.
		/// </param>
		/// <param name="rSolutions">
		/// The found solutions will be returned in this array. There will be either 0 or 1 solutions from the GlobalPointSolve since
		/// the search finds at most 1 solution.
		/// </param>
		public virtual void GlobalPointSolve 
		     (IwExtent2d          crUVDomain,
		      IwSolverOperationType eSolverOperation,
		      IwVector3d        crTestPoint,
		      double                dDistanceTolerance,
		      double?                cpdOptTargetDistance,
		      IwSolutionRequestedType eSolutionRequested,
		      IwSolutionArray       rSolutions)
		{
			// Neighbor and AtGivenDistance are handled below but are rejected by this check when
			// assertions are active.
			IwAssert.IsTrue (eSolverOperation == IwSolverOperationType.Minimize ||
			                 eSolverOperation == IwSolverOperationType.Maximize ||
			                 eSolverOperation == IwSolverOperationType.Normalize ||
			                 eSolverOperation == IwSolverOperationType.Intersect);

			// Solutions from an earlier call are cleared, so on every early return the array holds
			// only this call's results.
			rSolutions.ReSet();

			// The point solver is created once per thread and kept in s_pointSolver, then re-initialised on
			// each call with Init.
			if (s_pointSolver == null)
			{
                s_pointSolver = new IwSPGlobalSolverRef(new IwVector3d(0.0,0.0,0.0), null, new IwExtent2d());
			}

			// The fast path runs only for Minimize and Neighbor; if it reports success, the global
			// tree search below is skipped.
			if ((eSolverOperation == IwSolverOperationType.Minimize ||
				 eSolverOperation == IwSolverOperationType.Neighbor) &&
				DropPointFast (crUVDomain, eSolverOperation, crTestPoint, null, dDistanceTolerance,
				cpdOptTargetDistance, eSolutionRequested, rSolutions))
			{
				// Need to check that the pt is on the cached surf also. This will correct any problems with
				// the surface bounds being different when cached and natural at the cost of a projection.
				if (SurfaceOwner != null)
				{
					// A point the fast solve accepts can lie outside the cached surface's bounds
					// when they differ from the natural bounds, so each UV start is tested against
					// the cache.
					IwSurfaceCacheRef cache = GetSurfaceCacheRef (this);
					for (int i = 0; i < rSolutions.Size; i++)
					{
						bool b;
                        IwVector2d vu = new IwVector2d(rSolutions[i].m_vStart[0], rSolutions[i].m_vStart[1]);
						cache.PointTest(vu, out b);
						if (!b)
						{
							// Removing shifts later solutions down one place, so i is stepped back
							// to test the element that moved into slot i.
							rSolutions.RemoveAt(i, 1);
							i--;
						}
					}
				}
				return;
			}
			// The global search walks the cached subdivision tree, so both the cache and its tree
			// must exist.
			IwSurfaceCacheRef pCache = GetSurfaceCacheRef (this);
			IwAssert.NotNull (pCache);
			IwTreeRef<int> pTree = pCache.Tree;
			IwAssert.NotNull (pTree);

			IwSPGlobalSolverRef solver = s_pointSolver;
            solver.Init(crTestPoint, pTree, crUVDomain);
			// The solver writes into the caller's array directly, and it is told to keep every
			// solution it meets.
			solver.m_pSolutions = rSolutions;
			solver.m_eSolutionRequested = IwSolutionRequestedType.All;

			if (eSolverOperation == IwSolverOperationType.Minimize ||
				 eSolverOperation == IwSolverOperationType.Neighbor)
			{
				// Corner solutions are tried first for Minimize and Neighbor; if any corner
				// qualifies, the tree search is not run.
				pCache.SolveCorners (solver, crUVDomain, eSolverOperation, 
					crTestPoint, dDistanceTolerance);
				if (rSolutions.Size > 0)
					return;
			}

			// dMaxDistSq is a squared distance; this near-maximum double means no distance limit
			// unless a target distance sets one below.
			double dMaxDistSq = 1.7976931348623158e+307;

			if (eSolverOperation == IwSolverOperationType.AtGivenDistance)
			{
			    IwAssert.NotNull(cpdOptTargetDistance);
			    solver.SetAtDistance (cpdOptTargetDistance.Value);
			}

			if (eSolverOperation == IwSolverOperationType.Minimize && cpdOptTargetDistance.HasValue)
			{
				// For Minimize the target distance is a ceiling: a target of 2.0 gives dMaxDistSq
				// 4.0, so farther points are rejected.
				dMaxDistSq = cpdOptTargetDistance.Value * cpdOptTargetDistance.Value;
			}

			if(eSolverOperation == IwSolverOperationType.Maximize)
			{
				// For Maximize the bound is a floor, so 0.0 accepts any distance; a target of 3.0
				// raises the floor to 9.0.
				dMaxDistSq = 0.0;
				if(cpdOptTargetDistance.HasValue)
				{	//for Maximize, use cpdOptTargetDistance as a min distance instead of a max
				    //since we are looking for the point FARTHEST away from crTestPoint
					dMaxDistSq = cpdOptTargetDistance.Value * cpdOptTargetDistance.Value;
				}
			}
			solver.SolveIt (eSolverOperation, eSolutionRequested, dDistanceTolerance,
				dMaxDistSq, null, rSolutions);
		}

		/// <summary>
		/// Calls GlobalPointSolve for regular (non STEP) surfaces.
		/// For STEP surfaces, searches for a solution (closest point on the surface, surface intersection points) to the point(s)
		/// based on the requested operation and includes global solving on the STEP surface. 
		/// This method returns a set of solution(s) to the point.
		/// </summary>
		/// <param name="crSTEPUVDomain">
		/// The UV box to bound the UV search. For example, use IwBSplineSurface.GetCageUVDomain to determine the valid domain for
		/// a NURBS surface. Note that for STEP surface, you should use IwSurface.GlobalPointSolveSTEP, which respects
		/// the STEP definition of evaluation and valid domain.
		/// </param>
		/// <param name="eSolverOperation">
		/// 
		/// <para/>
		/// Minimize finds the closest point.
		/// <para/>
		/// Maximize finds the farthest point.
		/// <para/>
		/// Normalize finds the closest point without considering point curvature.
		/// <para/>
		/// Intersect is not supported for points.
		/// <para/>
		/// 
		/// </param>
		/// <param name="crTestPoint">The test point to find the solution(s) from.</param>
		/// <param name="dDistanceTolerance">
		/// The solver will find solution(s) that are within this tolerance.
		/// </param>
		/// <param name="cpdOptTargetDistance">
		/// Not supported for points. Ignored.
		/// </param>		
		/// <param name="eSolutionRequested">
		/// Not supported for points. Ignored.
		/// </param>
		/// <param name="rSolutions">
		/// The found solutions will be returned in this array. There will be either 0 or 1 solutions from the GlobalPointSolve since
		/// the search finds at most 1 solution.
		/// </param>
		public virtual void GlobalPointSolveSTEP 
		     (IwExtent2d          crSTEPUVDomain,
		      IwSolverOperationType eSolverOperation,
		      IwVector3d        crTestPoint,
		      double                dDistanceTolerance,
		      double?                cpdOptTargetDistance,
		      IwSolutionRequestedType eSolutionRequested,
		      IwSolutionArray       rSolutions)
		{
			// The base class has no STEP-specific handling and passes the STEP domain straight
			// through; STEP surface types can override this.
			GlobalPointSolve (crSTEPUVDomain, eSolverOperation, crTestPoint, dDistanceTolerance, 
				cpdOptTargetDistance, eSolutionRequested, rSolutions);
		}        

		/// <summary>
		/// Computes the intersection curves with another surface.
		/// Unlike the other IwSurface methods, this method assumes that the surfaces are evolving simultaneously by stepping along the intersection curve in a lock-step fashion.
		/// </summary>
		/// <param name="crUVDomain">The uv box to bound the uv search</param>
		/// <param name="crOtherSurface">The other surface in the intersect with this</param>
		/// <param name="crOtherUVDomain">The uv box to bound the uv search on the other surface</param>
		/// <param name="bUseSurfaceEdges">Controls whether the surface edges are considered in the determination of intersection curves</param>
		/// <param name="pdOpt3DApproximationTol">The 3d approximation tolerance. 1.0e-4 is a good guess for this</param>
		/// <param name="pdOptAngleTolRadians">Angle tolerance</param> 
		/// <param name="pOpt3DCurves">Output array of 3D Intersection curves.</param>
		/// <param name="pOptSurface1UVCurves">Output array of the same surface's UV Intersection curves</param>
		/// <param name="pOptSurface2UVCurves">Output array of the other surface's UV Intersection curves</param>
		/// <param name="pOptCurveTypes">Output array of flags that identify curves as either regular or tangent</param>
		/// <param name="pOptDeviations">Output array of deviations</param>
		public virtual void GlobalSurfaceIntersect
		     (IwExtent2d              crUVDomain,
		      IwSurface              crOtherSurface,
		      IwExtent2d              crOtherUVDomain,
			  bool[]				  bUseSurfaceEdges,
			  double?				  pdOpt3DApproximationTol,
	  		  double?				  pdOptAngleTolRadians,
			  IwTArray<IwCurve>			  pOpt3DCurves,
			  IwTArray<IwCurve>			  pOptSurface1UVCurves,
			  IwTArray<IwCurve>			  pOptSurface2UVCurves,
			  IwTArray<IwTsectCurveType> pOptCurveTypes,
			  IwTArray<double>			  pOptDeviations)
		{
			// The intersector holds both surfaces and their UV boxes; the tolerances and output
			// arrays are supplied only when DoIntersection runs.
			IwAdvSurfaceIntersection surfaceSurfaceIntersection = new IwAdvSurfaceIntersection (this, crUVDomain,
				crOtherSurface, crOtherUVDomain);

			// bUseSurfaceEdges must hold at least two entries: index 0 is for this surface and
			// index 1 for the other.
			surfaceSurfaceIntersection.SetUseSurfaceEdges (bUseSurfaceEdges[0], bUseSurfaceEdges[1]);

			surfaceSurfaceIntersection.DoIntersection (pdOpt3DApproximationTol, pdOptAngleTolRadians, pOpt3DCurves,
				pOptSurface1UVCurves, pOptSurface2UVCurves, pOptCurveTypes, pOptDeviations);
		}

		/// <summary>
		/// Computes the self intersection curves of a surface. 
		/// Unlike the other IwSurface methods, this method assumes that the surface is evolving by stepping along the intersection curve.
		/// </summary>
		/// <param name="crUVDomain"> The UV box to bound the UV search</param>
		/// <param name="pdOpt3DApproximationTol">The 3d approximation tolerance. 1.0e-4 is a good guess for this</param>
		/// <param name="pdOptAngleTolRadians">Angle tolerance for this check</param>
		/// <param name="pOpt3DCurves">Output array of 3D Self-Intersection curves.</param>
		/// <param name="pOptSurface1UVCurves">Output array of the surface's UV self-Intersection curves</param>
		/// <param name="pOptSurface2UVCurves">Output array of the surface's UV self-Intersection curves</param>
		/// <param name="pOptCurveTypes">Output array of flags that identify curves as either regular or tangent</param>
		/// <param name="pOptDeviations">Output array of deviations</param>
		public virtual void GlobalSurfaceSelfIntersect
			(IwExtent2d  crUVDomain,
			 double?					 pdOpt3DApproximationTol,
			 double?					 pdOptAngleTolRadians,
			 IwTArray <IwCurve>			 pOpt3DCurves,
			 IwTArray <IwCurve>			 pOptSurface1UVCurves,
			 IwTArray <IwCurve>			 pOptSurface2UVCurves,
			 IwTArray <IwTsectCurveType> pOptCurveTypes,
			 IwTArray <double>			 pOptDeviations)
		{
			// A new bool array is all false, so edges of neither copy of the surface are used in
			// self-intersection.
			bool[] pbUseSurfaceEdges = new bool[2];

			// The surface is intersected with itself over the same UV box on both sides.
			GlobalSurfaceIntersect (crUVDomain, this, crUVDomain, pbUseSurfaceEdges, 
					pdOpt3DApproximationTol, pdOptAngleTolRadians, pOpt3DCurves,
					pOptSurface1UVCurves, pOptSurface2UVCurves, pOptCurveTypes, pOptDeviations);
		}

		/// <summary>
		/// Calculates the distance from a surface to the other surface. 
		/// Use operation IwSolverOperationType.Minimize to find the closest point. 
		/// Use operation IwSolverOperationType.Maximize to find the farthest point. 
		/// Use operation IwSolverOperationType.Normalize to find the closest point without taking surface feature curvature into account. 
		/// Use operation IwSolverOperationType.Intersect to find intersections. 
		/// This operation may give more than one solution due to the nature of two surfaces intersecting to 
		/// form a curve rather than a point.  
		/// </summary>
		/// <param name="crUVDomain"> The UV box to bound the UV search</param>
		/// <param name="crOtherSurface">The other surface to calculate the distance to</param>
		/// <param name="crOtherUVDomain"> The UV box to bound the UV search for the other surface</param>
		/// <param name="eSolverOperation">The selected solver operation type. 
		/// Not all solver operations are valid for all entities. The allowed solver operations are included in the entity description. 
		/// Use IwSolverOperationType.Minimize to find a minimal distance between the surface and another surface. 
		/// This distance can be related to a minimal distance between the two surfaces or respect given vectors. 
		/// Use IwSolverOperationType.Normalize to solve the closest point without taking surface feature curvature into account. 
		/// Use IwSolverOperationType.Maximize to solve for the closest point to the surface. 
		/// Use IwSolverOperationType.Intersect to find the intersections. Not all solver operations are valid for all entities. 
		/// The allowed solver operations are included in the entity description.</param>
		/// <param name="dDistanceTolerance">Absolute distance tolerance of the operation. Solutions, whose distance is 
		/// bigger than the tolerance, are discarded.</param>
		/// <param name="cpdOptTargetDistance">Given distance (used in IwSolverOperationType.AtGivenDistance). 
		/// Points, whose distance from crTestPoint differs from this value by up to dDistanceTolerance, 
		/// are be returned as solutions.</param>
		/// <param name="cpOptVectors">An array of vectors used to constrain searches.
		/// Not used in the operation IwSolverOperationType.Minimize. For the operation type 
		/// SignedDirectedMinimize, the first vector defines the direction, from the surface along which the distance will be measured. 
		/// For the operation AtAngle, the first vector defines the direction from crTestPoint 
		/// to the under-two-dimensional space plane in which solutions will be searched for. The second one defines 
		/// the plane equation. For the operation at distance along a vector, the first vector defines the axis along 
		/// which the distance will be measured, and the second one defines the vertex of distance.</param>
		/// <param name="eSolutionRequested">Specifies whether to include or exclude topological solutions (nodes) such as corners.</param>
		/// <param name="rSolutions">An array of solutions corresponding to the results of the distance calculation. 
		/// Each solution contains enough information to represent pairs of uv solution points (for each surface) and 
		/// a 3D point which respects the given constraints. Some operation could return solutions between 
		/// which unambiguous distance is not known. 
		/// The array of checkpoints can help before the next test 3D points filtering.</param>
		public virtual void GlobalSurfaceSolve
		     (IwExtent2d                crUVDomain,
		      IwSurface             crOtherSurface,
		      IwExtent2d                crOtherUVDomain,
		      IwSolverOperationType  eSolverOperation,
		      double                dDistanceTolerance,
		      double?                cpdOptTargetDistance,
		      IwVector3d[]         cpOptVectors,
		      IwSolutionRequestedType   eSolutionRequested,
		      IwSolutionArray        rSolutions)
		{
			// Neighbor is accepted only when nodes alone are requested; AtGivenDistance fails this
			// check, so the block that handles it below is reached only when assertions are off.
			IwAssert.IsTrue (eSolverOperation == IwSolverOperationType.Minimize ||
							 eSolverOperation == IwSolverOperationType.Maximize ||
							 eSolverOperation == IwSolverOperationType.Normalize ||
							 eSolverOperation == IwSolverOperationType.SignedDirectedMinimize3D ||
							 (eSolverOperation == IwSolverOperationType.Neighbor && eSolutionRequested == IwSolutionRequestedType.Nodes));

			rSolutions.ReSet();

			IwSurfaceCacheRef pCache = GetSurfaceCacheRef (this);
			IwAssert.NotNull (pCache);
			IwSurfaceCacheRef pOtherCache = GetSurfaceCacheRef (crOtherSurface);
			IwAssert.NotNull (pOtherCache);
			IwTreeRef<int> pTree = pCache.Tree;
			IwAssert.NotNull (pTree);
			IwTreeRef<int> pOtherTree = pOtherCache.Tree;
			IwAssert.NotNull (pOtherTree);

			// A new pair solver is built on every call, unlike the cached solver used for points,
			// because it is bound to both surfaces' trees.
			IwSSGlobalSolverRef  solver = new IwSSGlobalSolverRef (pTree, pOtherTree, crUVDomain, crOtherUVDomain);

			// As in the point solve, this squared distance with its near-maximum double means no
			// limit until a target distance sets one.
			double dMaxDistSq = 1.7976931348623158e+307;

			if (eSolverOperation == IwSolverOperationType.AtGivenDistance)
			{
				IwAssert.NotNull(cpdOptTargetDistance);
				solver.SetAtDistance (cpdOptTargetDistance.Value);
			}

			if (eSolverOperation == IwSolverOperationType.Minimize && cpdOptTargetDistance.HasValue)
			{
				dMaxDistSq = cpdOptTargetDistance.Value * cpdOptTargetDistance.Value;
			}

			if(eSolverOperation == IwSolverOperationType.Maximize)
			{
				dMaxDistSq = 0.0;
				if(cpdOptTargetDistance.HasValue)
				{	//for Maximize, use cpdOptTargetDistance as a min distance instead of a max
				    //since we are looking for the point FARTHEST away from crTestPoint
					dMaxDistSq = cpdOptTargetDistance.Value * cpdOptTargetDistance.Value;
				}
			}

			if(eSolverOperation == IwSolverOperationType.SignedDirectedMinimize3D)
			{
				if (cpdOptTargetDistance.HasValue)
				{
					// Multiplying by the absolute value keeps the sign of the target: -2.0 gives
					// -4.0 and 2.0 gives 4.0, so a signed directed limit stays signed.
					dMaxDistSq = cpdOptTargetDistance.Value * Math.Abs(cpdOptTargetDistance.Value);
				}
			}

			solver.SolveIt (eSolverOperation, eSolutionRequested, dDistanceTolerance,
				dMaxDistSq, cpOptVectors, rSolutions);
		}

		/// <summary>
		/// The part of the natural domain around crUV bounded in u and v by the nearest knots where
		/// the surface is less continuous than eContinuity. Where crUV lies on such a knot, the side
		/// that crDirection points to is taken.
		/// </summary>
		public IwExtent2d GetDomainWithContinuity(IwContinuityType eContinuity, IwVector2d crUV, IwVector2d crDirection)
		{
			IwExtent2d domain = NaturalUVDomain;
			IwExtent1d u = GetIntervalWithContinuity(IwSrfParamType.UDirection, eContinuity, crUV.x, crDirection.x, domain.Min.x, domain.Max.x);
			IwExtent1d v = GetIntervalWithContinuity(IwSrfParamType.VDirection, eContinuity, crUV.y, crDirection.y, domain.Min.y, domain.Max.y);
			return new IwExtent2d(new IwVector2d(u.Min, v.Min), new IwVector2d(u.Max, v.Max));
		}

		/// <summary>
		/// The knots in u and in v at which the surface is less continuous than eContinuity; the
		/// ends of the domain only with bIncludeEnds.
		/// </summary>
		public void FindKnotsByMaxContinuity(IwContinuityType eContinuity, bool bIncludeEnds, IwTArray<double> rUKnots, IwTArray<double> rVKnots)
		{
			IwExtent2d domain = NaturalUVDomain;
			FindKnotsByMaxContinuity(IwSrfParamType.UDirection, eContinuity, bIncludeEnds, domain.Min.x, domain.Max.x, rUKnots);
			FindKnotsByMaxContinuity(IwSrfParamType.VDirection, eContinuity, bIncludeEnds, domain.Min.y, domain.Max.y, rVKnots);
		}

		private void FindKnotsByMaxContinuity(IwSrfParamType eSurfParam, IwContinuityType eContinuity, bool bIncludeEnds, double dMin, double dMax, IwTArray<double> rKnots)
		{
			rKnots.ReSet();
			IwTArray<double> knots = new IwTArray<double>();
			IwTArray<IwContinuityType> continuities = new IwTArray<IwContinuityType>();
			GetKnots(eSurfParam, knots);
			IwContinuityType eMinContinuity;
			CalculateContinuities(eSurfParam, out eMinContinuity, continuities);
			for (int i = 0; i < knots.Size && i < continuities.Size; i++)
			{
				bool bEnd = knots[i] <= dMin || knots[i] >= dMax;
				if (continuities[i] < eContinuity && (bIncludeEnds || !bEnd))
					rKnots.Add(knots[i]);
			}
		}

		private IwExtent1d GetIntervalWithContinuity(IwSrfParamType eSurfParam, IwContinuityType eContinuity, double dParam, double dDirection, double dMin, double dMax)
		{
			IwTArray<double> knots = new IwTArray<double>();
			IwTArray<IwContinuityType> continuities = new IwTArray<IwContinuityType>();
			GetKnots(eSurfParam, knots);
			IwContinuityType eMinContinuity;
			CalculateContinuities(eSurfParam, out eMinContinuity, continuities);
			for (int i = 0; i < knots.Size && i < continuities.Size; i++)
			{
				if (continuities[i] >= eContinuity)
					continue;
				double dKnot = knots[i];
				if (dKnot < dParam || (dKnot == dParam && dDirection > 0.0))
					dMin = Math.Max(dMin, dKnot);
				else
					dMax = Math.Min(dMax, dKnot);
			}
			return new IwExtent1d(dMin, dMax);
		}

		/// <summary>
		/// Intersects a UV curve with a plane and inserts the intersection parameters, sorted and without duplicates,
		/// into the split parameters.
		/// </summary>
		/// <param name="crUVCurve">The curve to intersect</param>
		/// <param name="crInterval">The parametric interval of the curve to search</param>
		/// <param name="crPlanePnt">A point on the plane</param>
		/// <param name="crPlaneVec">The plane normal</param>
		/// <param name="rSplitParameters">Sorted split parameters that receive the intersection parameters</param>
		public static void my_intersect_and_split
			(IwCurve                    crUVCurve, 
			IwExtent1d                crInterval, 
			IwVector3d             crPlanePnt,
			IwVector3d             crPlaneVec, 
			IwTArray<double>         rSplitParameters)
		{
			// The plane is written as n·p + d = 0, so d = -n·p0. For the plane x = 0.5 with n
			// (1,0,0), d is -0.5.
			double ndist = -crPlaneVec.Dot(crPlanePnt);
			// The solution array is taken from a pool and given back in the finally block, even
			// when the analysis throws.
			IwSolutionArray sols1 = IwSolutionArray.RecycleSolution();
            try
            {
                crUVCurve.GlobalPropertyAnalysis(crInterval, IwCurvePropertyType.PlaneIntersection, ndist, crPlaneVec, 0.000001, sols1);
                for (int i = 0; i < sols1.Size; i++)
                {
                    IwSolution sol = sols1[i];
                    double param = sol.m_vStart[0];

                    // The default insertion index is the end, which is used when param is larger
                    // than every existing entry.
                    int index = rSplitParameters.Size;
                    bool found = true;
                    for (int j = 0; j < rSplitParameters.Size; j++)
                    {
                        // A parameter within 1e-6 of an existing split is treated as a duplicate
                        // and skipped, so the array stays sorted and free of near-duplicates.
                        if (Math.Abs(param - rSplitParameters[j]) < 0.000001)
                        {
                            found = false;
                            break;
                        }
                        // The array is sorted, so the first larger entry is where the new
                        // parameter goes; for splits {0.2, 0.8} and param 0.5, the index is 1.
                        if (param < rSplitParameters[j])
                        {
                            index = j;
                            break;
                        }
                    }
                    if (found)
                        rSplitParameters.InsertAt(index, param, 1);
                }
            }
            finally
            {
                IwSolutionArray.RecycleSolution(sols1);
            }
		}

		/// <summary>
		/// Lifts a UV curve that is a straight line along one of the surface parameter directions
		/// by creating the corresponding isoparametric curve of the surface.
		/// </summary>
		/// <returns>True if the curve was lifted this way</returns>
		private bool LiftCurveByRuledLine
			(IwSurface crSurface, IwExtent2d crUVDomain, IwCurve crUVCurve, IwExtent1d crInterval,
			double d3DApproximationTolerance, double dMaxDistToSurf, out IwCurve rp3dCurve)
		{
			// dMaxDistToSurf is passed by value, so the assignments to it here never reach the
			// caller.
			rp3dCurve = null;
			dMaxDistToSurf = 0.0;
			// Only a straight UV curve can map onto an isoparametric curve: a line, or a B-spline
			// of degree at most 1 with two control points.
			if (crUVCurve.Degree > 1)
				return false;
			if (crUVCurve is IwAnalyticCurve)
			{
				if (!(crUVCurve is IwLine))
					return false;
			}
			else if (crUVCurve is IwBSplineCurve)
			{
				if ((crUVCurve as IwBSplineCurve).NumberControlPoints > 2)
					return false;
			}

			IwVector3d start, end;
			crUVCurve.GetEnds(out start, out end);
			IwVector2d uvStart = new IwVector2d(start.x, start.y);
			IwVector2d uvEnd = new IwVector2d(end.x, end.y);
			// The clamped ends give the trim range; the raw ends are still used to choose the
			// direction and the orientation.
			uvStart = crUVDomain.ClampPoint2d(uvStart);
			uvEnd = crUVDomain.ClampPoint2d(uvEnd);

			IwCurve isoCurve = null;
			bool bReversed = false;
			IwExtent1d trimInterval = new IwExtent1d();
			// Tolerances scale with the domain size: for a 100-wide U range, dUTol is about
			// 1.01e-10.
			double dUTol = 1.0e-12 * (1.0 + crUVDomain.DiagonalVector.x);
			double dVTol = 1.0e-12 * (1.0 + crUVDomain.DiagonalVector.y);

			// Constant U with varying V means the curve follows a V-parameter line at u = start.x,
			// clamped into the domain.
			if (Math.Abs(start.x - end.x) < dUTol && Math.Abs(start.y - end.y) > dVTol)
			{
				if (start.x < crUVDomain.Min.x)
					start.x = crUVDomain.Min.x;
				else if (start.x > crUVDomain.Max.x)
					start.x = crUVDomain.Max.x;

				// If the curve runs toward smaller V, the trim range is still built low to high,
				// and bReversed records that the result must be flipped.
				if (start.y > end.y)
				{
					trimInterval.SetMinMax(uvEnd.y, uvStart.y);
					bReversed = true;
				}
				else
				{
					trimInterval.SetMinMax(uvStart.y, uvEnd.y);
				}

				IwVector2d isoMin = crUVDomain.Min;
				IwVector2d isoMax = crUVDomain.Max;
				isoMin.y = trimInterval.Min;
				isoMax.y = trimInterval.Max;
				// A third of the 3D tolerance goes to building the iso curve, which leaves room
				// for later approximation error.
				crSurface.CreateIsoParametricCurve(IwSrfParamType.UDirection, start.x, d3DApproximationTolerance / 3.0,
					out isoCurve, new IwExtent2d(isoMin, isoMax));
			}
			else if (Math.Abs(start.y - end.y) < dVTol && Math.Abs(start.x - end.x) > dUTol)
			{
				if (start.y < crUVDomain.Min.y)
					start.y = crUVDomain.Min.y;
				else if (start.y > crUVDomain.Max.y)
					start.y = crUVDomain.Max.y;

				if (start.x > end.x)
				{
					trimInterval.SetMinMax(uvEnd.x, uvStart.x);
					bReversed = true;
				}
				else
				{
					trimInterval.SetMinMax(uvStart.x, uvEnd.x);
				}

				IwVector2d isoMin = crUVDomain.Min;
				IwVector2d isoMax = crUVDomain.Max;
				isoMin.x = trimInterval.Min;
				isoMax.x = trimInterval.Max;
				crSurface.CreateIsoParametricCurve(IwSrfParamType.VDirection, start.y, d3DApproximationTolerance / 3.0,
					out isoCurve, new IwExtent2d(isoMin, isoMax));
			}
			else
			{
				// A point curve, or a line not parallel to either axis, is not lifted here and
				// falls through to the general method.
				return false;
			}

			if (isoCurve == null)
				return false;
			// A degenerate iso curve, such as one at a pole, is returned untrimmed as it stands.
			if (isoCurve.IsDegenerate())
			{
				rp3dCurve = isoCurve;
				dMaxDistToSurf = 0.0;
				return true;
			}

			IwTArray<double> isoKnots = new IwTArray<double>(256);
			IwTArray<int> multiplicities = new IwTArray<int>(256);
			isoCurve.GetKnots(isoKnots, multiplicities);
			int degree = isoCurve.Degree;
			// End knots with multiplicity above degree + 1 are not handled by this shortcut, so
			// such curves go to the general method.
			if (multiplicities[0] > degree + 1)
				return false;
			if (multiplicities.LastElement > degree + 1)
				return false;

			// The curve is trimmed, flipped if the UV curve ran backwards, and then given the UV
			// curve's parameter range, so parameters line up between the two curves.
			isoCurve.Trim(ref trimInterval);
			if (bReversed)
				isoCurve.ReverseParameterization(isoCurve.NaturalInterval, ref trimInterval);
			isoCurve.EditParameterization(crInterval);
			rp3dCurve = isoCurve;
			dMaxDistToSurf = 0.0;
			return true;
		}

		/// <summary>
		/// The role of set_up_breaks is to process breaks pBreaks and complete its beginning or its end 
		/// in such a way that the first element of pBreaks is equal to the minimum of interval and its last one to the max of the interval. 
		/// The items between rIvl.min and pBreaks.first are removed from pBreaks and the items between pBreaks.last and 
		/// rIvl.max are removed from pBreaks too. The parameters rIvl.min and rIvl.max are inserted if needed.
		/// </summary>
		/// <param name="rBreaks">Array containing breaks</param>
		/// <param name="rIvl">Interval within which rBreaks is contained</param>
		public void my_set_up_breaks
			(IwTArray<double>     rBreaks,
			IwExtent1d            rIvl)
		{
			// Leading breaks outside the interval are dropped; if none remain, the interval's
			// minimum becomes the only break.
			while (!rIvl.ContainsValue(rBreaks[0]))
			{
				rBreaks.RemoveAt (0, 1);
                if (rBreaks.Size == 0)
                {
                    rBreaks.Add(rIvl.Min);
                    break;
                }
			}

			// The interval's minimum is added unless the first break is already within 1e-6 of it.
			if (Math.Abs (rBreaks[0] - rIvl.Min) > 0.000001)
				rBreaks.InsertAt (0, rIvl.Min, 1);

			// At least one break is always kept while trailing ones are removed, so LastElement
			// stays valid.
			while (!rIvl.ContainsValue (rBreaks.LastElement))
			{
				rBreaks.RemoveLast();
				if (rBreaks.Size == 1)
					break;
			}

			// After this the breaks run from rIvl.Min to rIvl.Max; for breaks {0.5} on [0,1], the
			// result is {0, 0.5, 1}.
			if (Math.Abs (rBreaks.LastElement - rIvl.Max) > 0.000001)
				rBreaks.Add (rIvl.Max);
		}

		/// <summary>
		/// Computes a 3D curve from a 2D curve on a surface.
		/// This curve can afterwards be approximated by an arc or a line or a curve of any degree with some tolerance. 
		/// See IwCurve.ApproximateCurve for details on how to call the approximate methods.
		///
		/// 2D curves can also be computed directly during the evaluation computation but an estimation of the errors can only really be given once all the evaluations have been done and, if it was not correct, the computation will need to be done again.
		///
		/// LiftCurve is useful to give a description of the trimed lines of a face in a non-parametric space. All faces may not 
		/// necessarily have trimmed lines. A parametrization of the trimed lines is presumed.
		/// </summary>
		/// <param name="crUVCurveToLift">The UV Curve you wish to compute the 3d curve from</param>
		/// <param name="d3DApproximationTolerance">
		/// The tolerance in model space between the curve computed and the lifted curve from the surface. 
		/// 5.e-5 is a reasonable guess.
		/// </param>
		/// <param name="rdMaxDistToSurf"> Used by the method IwApproximate.ApproximateCurve to compare an approximation curve 
		/// with the original curve. It enables the method to return the maximum distance found 
		/// between the original curve and its approximation.</param>
		/// <param name="rp3dCurve">The result of the lift</param>
		public virtual void LiftCurve 
			(IwCurve crUVCurveToLift, double d3DApproximationTolerance,
			out double rdMaxDistToSurf,
			out IwCurve rp3dCurve)
		{
			// Passing true for bSkipContinuityChecks means the curve is not split at surface or
			// curve discontinuities.
			LiftCurve(NaturalUVDomain, crUVCurveToLift, crUVCurveToLift.NaturalInterval, d3DApproximationTolerance, out rdMaxDistToSurf, out rp3dCurve, true);
		}

		/// <summary>
		/// Computes a 3D curve from a 2D curve on a surface and a UvDomain.
		/// This function is called by LiftCurve using the surface domain However, when called with the UV Domain of faces, 
		/// the result of LiftCurve can be used to compute a better approximation of the lifted curve.
		/// </summary>
		/// <param name="crUVDomain">The domain to use when lifting curve</param>
		/// <param name="crUVCurveToLift">The UV Curve you wish to compute the 3d curve from</param>
		/// <param name="crInterval">The parametric interval of the curve to be lifted</param>
		/// <param name="d3DApproximationTolerance">The tolerance in model space between the curve computed and the lifted curve from the UVDomain. 5.e - 5 is a reasonable guess,</param>
		/// <param name="rdMaxDistToSurf">The max distance away from the surface</param>
		/// <param name="rp3dCurve">The result of the lift</param>
		/// <param name="bSkipContinuityChecks">Controlls whether this operation checks to ensure that G2 continuities are retained in the original curve. 
		/// Set this value to false unless you performed a segmentation operation before calling LiftCurve</param>
		public virtual void LiftCurve 
			(IwExtent2d crUVDomain, IwCurve crUVCurveToLift, IwExtent1d crInterval,
			double d3DApproximationTolerance, 
			out double rdMaxDistToSurf,
			out IwCurve rp3dCurve,
			bool bSkipContinuityChecks)
		{
			rdMaxDistToSurf = 0.0;
			rp3dCurve = null;

			IwCurve crv3d;
			// The cheap iso-curve route is tried first; the sampled approximation below is used
			// only when it fails.
			if (this.LiftCurveByRuledLine (this, crUVDomain, crUVCurveToLift, crInterval,
				d3DApproximationTolerance, rdMaxDistToSurf, out crv3d))
			{
				rp3dCurve = crv3d;
				return;
			}

			// Stops bound the pieces that are lifted separately; they start as the interval's
			// ends, and surface discontinuities add more.
			IwTArray<double> stops = new IwTArray<double>(16);
			stops.Add(crInterval.Min);
            stops.Add(crInterval.Max);

			// Get all continuities, not just C1
			IwTArray<double> breaks = new IwTArray<double>(16);

			IwTArray<IwCurve> curveStrips;
			IwValidityCheckType checkType;


			if (!bSkipContinuityChecks)
			{
				IwTArray<double> knots = new IwTArray<double> (256);
                if (!(this is IwSTEPSurface))
                {
                    IwSurfaceCacheRef cache = GetSurfaceCacheRef(this);
                    IwAssert.NotNull(cache);
                    // Split specified interval if specified surface contains interior discontinuity lines
                    IwTArray<IwContinuityType> uContinuities = cache.GetUContinuitiesArray();
                    GetKnots(IwSrfParamType.UDirection, knots);

                    int nSize = uContinuities.Size;

                    if (nSize > 0)
                        nSize--;
                    // Continuity entries at the first and last knots are skipped, so only interior
                    // knot lines below C2 can split the curve.
                    for (int i = 1; i < nSize; i++)
                    {
                        if (uContinuities[i] < IwContinuityType.MathContinuity2)
                        {
                            // A line u = knot is written as a plane with normal (1,0,0), so the
                            // curve is split where it crosses that line.
                            IwVector3d pPlanePnt = new IwVector3d(knots[i], 0.0, 0.0);
                            IwVector3d pPlaneVec = new IwVector3d(1.0, 0.0, 0.0);
                            my_intersect_and_split(crUVCurveToLift, crInterval, pPlanePnt, pPlaneVec, stops);
                        }
                    }

                    GetKnots(IwSrfParamType.VDirection, knots);
                    IwTArray<IwContinuityType> vContinuities = cache.GetVContinuitiesArray();

                    nSize = vContinuities.Size;

                    if (nSize > 0)
                        nSize--;
                    for (int i = 1; i < nSize; i++)
                    {
                        if (vContinuities[i] < IwContinuityType.MathContinuity2)
                        {
                            IwVector3d pPlanePnt = new IwVector3d(0.0, knots[i], 0.0);
                            IwVector3d pPlaneVec = new IwVector3d(0.0, 1.0, 0.0);
                            my_intersect_and_split(crUVCurveToLift, crInterval, pPlanePnt, pPlaneVec, stops);
                        }
                    }
                }

                // Split specified curve if it is not G2 continuous
                crUVCurveToLift.GetKnots(knots);
                IwTArray<IwContinuityType> continuities = new IwTArray<IwContinuityType>();
                IwContinuityType curveContinuity;
                crUVCurveToLift.CalculateContinuities(out curveContinuity, continuities);

                for (int i = 0; i < continuities.Size; i++)
                {
                    if (continuities[i] < IwContinuityType.MathContinuity2)
                        breaks.Add(knots[i]);
                }
			}
			else
			{
				// Without continuity checks, the stops, which are just the interval's ends, serve
				// as the breaks.
				breaks.Append(stops);
			}

            curveStrips = new IwTArray<IwCurve>(10);
            for (int i = 1; i < stops.Size; i++)
            {
                IwExtent1d ivl = new IwExtent1d(stops[i - 1], stops[i]);

                IwTArray<double> bkPts = new IwTArray<double>();
                bkPts.Append(breaks);
                // Each piece receives its own copy of the breaks, cut to the piece and padded with
                // its ends.
                my_set_up_breaks(bkPts, ivl);

                if (bkPts.Size >= 2)
                {
                    IwVector3d[] tmppnt = new IwVector3d[2];
                    // The curve is evaluated just past the piece start, where it is not on a knot,
                    // to get its point and tangent, which select the continuous surface domain to
                    // work in.
                    crUVCurveToLift.Evaluate(ivl.Min + 1.0e-6, 1, true, tmppnt);
                    IwVector2d p1 = new IwVector2d(tmppnt[0].x, tmppnt[0].y);
                    IwVector2d p2 = new IwVector2d(tmppnt[1].x, tmppnt[1].y);
                    IwExtent2d domain = GetDomainWithContinuity(IwContinuityType.MathContinuity1, p1, p2);
                    IwVector3d diag = (IwVector3d)domain.DiagonalVector;
                    // An empty domain cannot be lifted and is treated as an error.
                    if (diag.LengthSquared() < 1.0e-24)
                        IwAssert.Fails();
                    IwCrvOnSurf pco = new IwCrvOnSurf(crUVCurveToLift, this, domain, null);

                    IwVector3d pnt0 = new IwVector3d();
                    pco.EvaluatePoint(ivl.Min, out pnt0);
                    bool bLine = true;
                    // Eleven samples, at the start and then every tenth, check whether the piece
                    // maps to a single 3D point within tol/100; such a piece is left out.
                    for (int j = 1; j <= 10; j++)
                    {
                        IwVector3d pnt1 = new IwVector3d();
                        pco.EvaluatePoint(ivl.Evaluate(j * 1.0 / 10.0), out pnt1);
                        if (pnt1.DistanceBetween(pnt0) > d3DApproximationTolerance / 100.0)
                        {
                            bLine = false;
                            break;
                        }
                    }

                    if (!bLine)
                    {
                        IwBSplineCurve pBSCurve;
                        double dDev = 0.0;
                        // Hermite approximation over the breaks keeps the largest deviation seen
                        // across all pieces in rdMaxDistToSurf.
                        pco.ApproximateCurve(IwApproxAlgorithmType.Hermite, bkPts, d3DApproximationTolerance, out dDev, out pBSCurve, false);
                        rdMaxDistToSurf = Math.Max(rdMaxDistToSurf, dDev);
                        curveStrips.Add(pBSCurve);
                    }
                }
            }

			// If every piece collapsed to a point, a straight line between the mapped ends is
			// returned, and an assert still fires.
			if (curveStrips.Size == 0)
			{
    	        IwVector3d pnt;
                crUVCurveToLift.EvaluatePoint(crInterval.Min, out pnt);
                IwVector3d pnt0;
                EvaluatePoint(new IwVector2d(pnt.x, pnt.y), out pnt0);
                crUVCurveToLift.EvaluatePoint(crInterval.Max, out pnt);
                IwVector3d pnt1;
                EvaluatePoint(new IwVector2d(pnt.x, pnt.y), out pnt1);
                IwBSplineCurve pNewCurve = null;
                IwBSplineCurve.CreateLineSegment(3, pnt0, pnt1, out pNewCurve);
				rp3dCurve = pNewCurve;
                IwAssert.Fails();
			}

			else if( curveStrips.Size == 1)
				rp3dCurve = curveStrips[0] as IwBSplineCurve;
			else
			{
                // Several pieces are joined into one composite and then converted into a single
                // NURBS curve.
                IwCompositeCurve curve = new IwCompositeCurve(3, curveStrips, crUVCurveToLift.IsClosed(crInterval),
                    null, null);
                IwBSplineCurve pBSplineCurve;
				curve.MakeCompositeNurb (out pBSplineCurve);    
				rp3dCurve = pBSplineCurve;
			}

			if(!rp3dCurve.PassesValidityCheck(IwValidityCheckType.CheckAll, out checkType))
			{
				IwAssert.Message(A.ac.ij(4943));
			}
		}
    }
}
