using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Performance;

namespace Teltazo.SolidsSharp.Surface
{
	/*
	**	Base class of all surfaces.
	*/
	public abstract partial class IwSurface : IwAObject
	{
		/// <summary>
		/// This function attempts to compute a local solution of the indicated type given a guess into the range of UV values possible for
		/// the surface at hand (increase speed by supplying the guess).  A local solution is the closest approach of one surface to
		/// another given a guess at the location.  As an example, the answer to how close is this point to that surface would be developed
		/// using this technology.
		/// </summary>
		/// <param name="crUVDomain"> : Extents in UV that define the region of this surface we wish to restrict the search to </param>
		/// <param name="crOtherSurface"> : The surface that we want to find a local solution relative to </param>
		/// <param name="crOtherUVDomain"> : The domain from the other surface </param>
		/// <param name="eSolverOperation"> 
		/// : The type of solver operation to conduct.  Currently supported are minimization, maximization, normalization (cross product), and signed directed 
		/// minimization (like minimization except that a preselected vector is used to determine signage whereas in minimization the sign is implied to be 
		/// positive always)
		/// </param>
		/// <param name="dDistanceTolerance"> : This is the tolerance used in the numeric evaluations of the surfaces </param>
		/// <param name="cpdOptTargetDistance"> : This is an optional target distance that may be supplied </param>
		/// <param name="cpOptVectors"> : Vectors are allowed to be passed in as well as some evaluators (directed normalize) require them </param>
		/// <param name="crUVGuess"> : Initial guess vector that is our starting point for the solution </param>
		/// <param name="crOtherUVGuess"> : Initial guess vector that is our starting point for the solution on the other surface </param>
		/// <param name="rbFoundAnswer">
		/// : Boolean to indicate whether or not the solution was found.  If the solution was not found, the other outputs are invalid 
		/// and should be re-evaluated or not touched (will have unspecified values)
		/// </param>
		/// <param name="rSolution"> : The solution: see IwSolution.  The system will return at least one computed answer if 'true' is returned.  </param>
		public virtual void LocalSurfaceSolve(IwExtent2d crUVDomain, IwSurface crOtherSurface, IwExtent2d crOtherUVDomain,
			IwSolverOperationType eSolverOperation, double dDistanceTolerance, double? cpdOptTargetDistance, IwVector3d[] cpOptVectors,
			IwVector2d crUVGuess, IwVector2d crOtherUVGuess, out bool rbFoundAnswer, ref IwSolution rSolution)
		{
			// Only these four operations are handled here. Any other type trips the assertion
			// before the solver is built.
			IwAssert.IsTrue(eSolverOperation == IwSolverOperationType.Minimize ||
				eSolverOperation == IwSolverOperationType.Maximize ||
				eSolverOperation == IwSolverOperationType.SignedDirectedMinimize3D ||
				eSolverOperation == IwSolverOperationType.Normalize);

			// This stays false on every early return. In that case rSolution is left untouched and
			// its contents must not be used.
			rbFoundAnswer = false;

			// The signed directed solve needs one more unknown than the plain solves, so it gets
			// its own 5-dimensional setup. The other operations share the 4-dimensional branch
			// below.
			if (eSolverOperation == IwSolverOperationType.SignedDirectedMinimize3D)
			{
				IwExtentNd oExtent = new IwExtentNd(5);
				oExtent[0] = new IwExtent1d(crUVDomain.Min.x, crUVDomain.Max.x);
				oExtent[1] = new IwExtent1d(crUVDomain.Min.y, crUVDomain.Max.y);
				oExtent[2] = new IwExtent1d(crOtherUVDomain.Min.x, crOtherUVDomain.Max.x);
				oExtent[3] = new IwExtent1d(crOtherUVDomain.Min.y, crOtherUVDomain.Max.y);
				// The fifth unknown is an extra scalar used only by the signed directed solve. Its
				// range is made wide enough that the boundary handler never clips it in practice.
				// It starts at 0.0, and its solved value is not copied into rSolution.
				oExtent[4] = new IwExtent1d(-1.7976931348623158e+307, 1.7976931348623158e+307);

				IwTArray<bool> oFixed = new IwTArray<bool>(5, 5);
				oFixed[0] = false;
				oFixed[1] = false;
				oFixed[2] = false;
				oFixed[3] = false;
				oFixed[4] = false;

				IwTArray<double> oGuess = new IwTArray<double>(5, 5);
				oGuess[0] = crUVGuess.x;
				oGuess[1] = crUVGuess.y;
				oGuess[2] = crOtherUVGuess.x;
				oGuess[3] = crOtherUVGuess.y;
				oGuess[4] = 0.0;

				IwTArray<double> oSolution = new IwTArray<double>(5);

				// The fixed 1e-24 handed to the evaluator is separate from dDistanceTolerance.
				// That parameter and cpdOptTargetDistance are not passed to the solver in this
				// method.
				IwLocalSolveNd oSolver = new IwLocalSolveNd(new IwSSNormalizeENFO(this, crOtherSurface, eSolverOperation, cpOptVectors, 1e-24), oExtent, oFixed);
				// After 8 total boundary hits the solver stops. Together with the 1e-6 convergence
				// tolerance, this keeps a guess that keeps hitting the domain edge from looping.
				oSolver.SetBoundaryHandler(IwBoundaryHandlerType.TotalBoundaryHits, 8);

				bool bFoundAnswer;
				oSolver.SolveIt(oGuess, 1e-6, out bFoundAnswer, oSolution);

				if (!bFoundAnswer)
				{
					rbFoundAnswer = false;

					return;
				}

				rbFoundAnswer = true;

				IwVector3d oPoint = new IwVector3d();
				IwVector3d oOtherPoint = new IwVector3d();

				IwVector2d oUV = new IwVector2d(oSolution[0], oSolution[1]);
				IwVector2d oOtherUV = new IwVector2d(oSolution[2], oSolution[3]);

				EvaluatePoint(oUV, out oPoint);
				crOtherSurface.EvaluatePoint(oOtherUV, out oOtherPoint);

				double dDistance = oPoint.DistanceBetween(oOtherPoint);
				IwVector3d oVector = oOtherPoint - oPoint;

				// The sign comes from the first supplied vector, so cpOptVectors must hold at
				// least one element in this branch. A separation pointing against that vector
				// gives a negative distance; for example, |d| = 2 along -cpOptVectors[0] is
				// reported as -2.
				if (oVector.Dot(cpOptVectors[0]) < 0.0)
				{
					dDistance = (-dDistance);
				}

				rSolution.m_eSolutionType = IwSolutionType.SingleValue;
				// Only the first four slots of m_vStart are written, which are U,V on this surface
				// and then U,V on the other. Callers read the other surface's UV from slots 2 and
				// 3.
				rSolution.m_vStart.m_dSolutionValue = dDistance;
				rSolution.m_vStart[0] = oSolution[0];
				rSolution.m_vStart[1] = oSolution[1];
				rSolution.m_vStart[2] = oSolution[2];
				rSolution.m_vStart[3] = oSolution[3];
			}
			else
			{
				IwExtentNd oExtent = new IwExtentNd(4);
				oExtent[0] = new IwExtent1d(crUVDomain.Min.x, crUVDomain.Max.x);
				oExtent[1] = new IwExtent1d(crUVDomain.Min.y, crUVDomain.Max.y);
				oExtent[2] = new IwExtent1d(crOtherUVDomain.Min.x, crOtherUVDomain.Max.x);
				oExtent[3] = new IwExtent1d(crOtherUVDomain.Min.y, crOtherUVDomain.Max.y);

				IwTArray<bool> oFixed = new IwTArray<bool>(4, 4);
				oFixed[0] = false;
				oFixed[1] = false;
				oFixed[2] = false;
				oFixed[3] = false;

				IwTArray<double> oGuess = new IwTArray<double>(4, 4);
				oGuess[0] = crUVGuess.x;
				oGuess[1] = crUVGuess.y;
				oGuess[2] = crOtherUVGuess.x;
				oGuess[3] = crOtherUVGuess.y;

				IwTArray<double> oSolution = new IwTArray<double>(4);

				IwLocalSolveNd oSolver = new IwLocalSolveNd(new IwSSNormalizeENFO(this, crOtherSurface, eSolverOperation, cpOptVectors, 1e-24), oExtent, oFixed);
				oSolver.SetBoundaryHandler(IwBoundaryHandlerType.TotalBoundaryHits, 8);

				bool bFoundAnswer;
				oSolver.SolveIt(oGuess, 1e-6, out bFoundAnswer, oSolution);

				// An out-of-bounds stop is still taken as an answer for Minimize, Maximize and
				// SignedDirectedMinimize3D, so a boundary extremum is reported with rbFoundAnswer
				// true. Normalize has no such exception and needs a true convergence, because a
				// boundary point does not satisfy the normal condition.
				if ((!bFoundAnswer) && (oSolver.m_eTerminationReason != IwTerminationReasonType.OutOfBounds ||
					eSolverOperation == IwSolverOperationType.Normalize))
				{
					rbFoundAnswer = false;

					return;
				}

				rbFoundAnswer = true;

				IwVector3d oPoint = new IwVector3d();
				IwVector3d oOtherPoint = new IwVector3d();

				IwVector2d oUV = new IwVector2d(oSolution[0], oSolution[1]);
				IwVector2d oOtherUV = new IwVector2d(oSolution[2], oSolution[3]);

				EvaluatePoint(oUV, out oPoint);
				crOtherSurface.EvaluatePoint(oOtherUV, out oOtherPoint);

				double dDistance = oPoint.DistanceBetween(oOtherPoint);

				rSolution.m_eSolutionType = IwSolutionType.SingleValue;
				rSolution.m_vStart.m_dSolutionValue = dDistance;
				rSolution.m_vStart[0] = oSolution[0];
				rSolution.m_vStart[1] = oSolution[1];
				rSolution.m_vStart[2] = oSolution[2];
				rSolution.m_vStart[3] = oSolution[3];
			}
		}

		/// <summary>
		/// This function provides a way to do intersect the a surface with another surface using the optimizer.  Ideally, this should
		/// only be used to get a guess for a real intersection because it can return back values that are infinitely far away.
		/// </summary>
		/// <param name="crUVDomain"> : Extents in the UV space to restrict computations to </param>
		/// <param name="crOtherSurface"> : Surface we want to evanluate against </param>
		/// <param name="crOtherUVDomain"> : The region of the 'other' surface we want to consider for evaluation </param>
		/// <param name="crOtherSurface2"> : Second surface we want to evanluate against </param>
		/// <param name="crOtherUVDomain2"> : The region of the 'other' surface (#2) we want to consider for evaluation </param>
		/// <param name="crUVGuess"> : Initial guess for UV </param>
		/// <param name="crOtherUVGuess"> : Initial guess for UV on the 'other' surface </param>
		/// <param name="crOtherUVGuess2"> : Initial guess for UV on the 'other' surface (#2) </param>
		/// <param name="rbFoundAnswer"> : Flag to indicate whether or not an answer was found </param>
		/// <param name="rSolution"> : the rSolution </param>
		public virtual void LocalSurfaceSurfaceIntersect(IwExtent2d crUVDomain, IwSurface crOtherSurface, IwExtent2d crOtherUVDomain,
			IwSurface crOtherSurface2, IwExtent2d crOtherUVDomain2, IwVector2d crUVGuess, IwVector2d crOtherUVGuess,
			IwVector2d crOtherUVGuess2, out bool rbFoundAnswer, ref IwSolution rSolution)
		{
			rbFoundAnswer = false;

			IwExtentNd extentND = new IwExtentNd(6);
			extentND[0] = new IwExtent1d(crUVDomain.Min.x, crUVDomain.Max.x);
			extentND[1] = new IwExtent1d(crUVDomain.Min.y, crUVDomain.Max.y);
			extentND[2] = new IwExtent1d(crOtherUVDomain.Min.x, crOtherUVDomain.Max.x);
			extentND[3] = new IwExtent1d(crOtherUVDomain.Min.y, crOtherUVDomain.Max.y);
			extentND[4] = new IwExtent1d(crOtherUVDomain2.Min.x, crOtherUVDomain2.Max.x);
			extentND[5] = new IwExtent1d(crOtherUVDomain2.Min.y, crOtherUVDomain2.Max.y);

			IwTArray<bool> fixed_flags = new IwTArray<bool>(6, 6);
			fixed_flags[0] = false;
			fixed_flags[1] = false;
			fixed_flags[2] = false;
			fixed_flags[3] = false;
			fixed_flags[4] = false;
			fixed_flags[5] = false;

			IwTArray<double> guess_vector = new IwTArray<double>(6, 6);
			guess_vector[0] = crUVGuess.x;
			guess_vector[1] = crUVGuess.y;
			guess_vector[2] = crOtherUVGuess.x;
			guess_vector[3] = crOtherUVGuess.y;
			guess_vector[4] = crOtherUVGuess2.x;
			guess_vector[5] = crOtherUVGuess2.y;

			IwTArray<double> solution_vector = new IwTArray<double>(6);

			// This is the same layout as the two-surface solve, extended to three UV pairs. Slots
			// 0-1 belong to this surface, 2-3 to crOtherSurface and 4-5 to crOtherSurface2.
			IwLocalSolveNd local_solver = new IwLocalSolveNd(new IwSSSIntersectENFO(this, crOtherSurface, crOtherSurface2,
														1e-24), extentND, fixed_flags);
			local_solver.SetBoundaryHandler(IwBoundaryHandlerType.TotalBoundaryHits, 8);
			local_solver.SolveIt(guess_vector, 1e-6, out bool found_answer, solution_vector);

			// Unlike the two-surface case, an out-of-bounds stop is never accepted here. Any
			// non-converged result is reported as not found.
			if (!found_answer)
			{
				rbFoundAnswer = false;

				return;
			}

			rbFoundAnswer = true;

			IwVector3d current_point = new IwVector3d();
			IwVector3d other_point = new IwVector3d();
			IwVector3d other_point2 = new IwVector3d();

			IwVector2d uv_value = new IwVector2d(solution_vector[0], solution_vector[1]);
			IwVector2d other_uv_value = new IwVector2d(solution_vector[2], solution_vector[3]);
			IwVector2d other_uv_value2 = new IwVector2d(solution_vector[4], solution_vector[5]);

			EvaluatePoint(uv_value, out current_point);
			crOtherSurface.EvaluatePoint(other_uv_value, out other_point);
			crOtherSurface2.EvaluatePoint(other_uv_value2, out other_point2);

			double distance_value = current_point.DistanceBetween(other_point);
			double second_value = current_point.DistanceBetween(other_point2);
			// The reported value is the larger of the two distances measured from this surface's
			// point. For example, gaps of 0.001 and 0.004 report 0.004, so a small value means all
			// three points nearly coincide.
			distance_value = Math.Max(distance_value, second_value);

			rSolution.m_eSolutionType = IwSolutionType.SingleValue;
			rSolution.m_vStart.m_dSolutionValue = distance_value;
			rSolution.m_vStart[0] = solution_vector[0];
			rSolution.m_vStart[1] = solution_vector[1];
			rSolution.m_vStart[2] = solution_vector[2];
			rSolution.m_vStart[3] = solution_vector[3];
			rSolution.m_vStart[4] = solution_vector[4];
			rSolution.m_vStart[5] = solution_vector[5];
		}

		/// <summary>
		/// Flag to indicate whether or not the surface is bounded in 3-space.  This would be false for planes for example.
		/// </summary>
		/// <returns></returns>
		public virtual bool IsBounded()
		{
			// The base class assumes a bounded surface. Unbounded surface types must override
			// this.
			return true;
		}

		/// <summary>
		/// Determines whether or not the surface edge is actually closed in 3-space (at either or both ends of the evaluation
		/// tolerance - whether the natural domain of the object is tested or the domain supplied, both UV values are computed
		/// and the representative 3-space result is computed).  Seed points in bulk (6 per dimension) are evaluated first
		/// and then the edges are tested under a uniform domain decision.  For more information on an edge-by-edge basis
		/// use the IsUVEdgeClosed call.
		/// </summary>
		/// <param name="crUVDomain"> : Domain for the evaluation </param>
		/// <param name="eSurfParam"> : Which edge to test (U or V) </param>
		/// <param name="pdOptTolerance"> : An optional tolerance used for the evaluation.  If not supplied, a default will be computed. </param>
		/// <returns> Whether or not the edge is closed </returns>
		public virtual bool IsClosed(IwExtent2d crUVDomain, IwSrfParamType eSurfParam, double? pdOptTolerance)
		{
			// Line it always planar and always closed so just return false because surface doesnt exist

			if (GetDegree(eSurfParam) == 1)
			{
				return false;
			}

			int np = 5;
			for (int iIndex = 0; iIndex <= np; iIndex++)
			{
				// Sample fractions run from 1/7 to 6/7 along the diagonal, and both coordinates
				// move together. The domain corners (0 and 1) are never sampled, so degenerate
				// corner points do not decide closure.
				IwVector2d oUV = new IwVector2d((iIndex + 1.0) / (2 + np), (iIndex + 1.0) / (2 + np));
				IwVector2d oLowerBound = crUVDomain.Evaluate(oUV.x, oUV.y);
				IwVector2d oUpperBound = crUVDomain.Evaluate(oUV.x, oUV.y);

				switch (eSurfParam)
				{
					case IwSrfParamType.UDirection:
						// Only the tested parameter is pushed to its two extremes. The other
						// parameter keeps the sample value, so each pair straddles the seam at the
						// same cross position.
						oLowerBound.x = crUVDomain.Min.x;
						oUpperBound.x = crUVDomain.Max.x;

						break;

					default:
						oLowerBound.y = crUVDomain.Min.y;
						oUpperBound.y = crUVDomain.Max.y;

						break;
				}

				IwVector3d oLowerBoundPoint = new IwVector3d();
				IwVector3d oUpperBoundPoint = new IwVector3d();

				EvaluatePoint(oLowerBound, out oLowerBoundPoint);
				EvaluatePoint(oUpperBound, out oUpperBoundPoint);

				IwVector3d oComputeDistance = oLowerBoundPoint - oUpperBoundPoint;
				double dSize = 1.0 + oUpperBoundPoint.MaxDimension;
				// The default tolerance scales with point magnitude. For example, a point with max
				// coordinate 99 gives 1e-12 * 100 * 1000 = 1e-7.
				double dEvalTolerance = 1e-12 * dSize * 1000;

				if (pdOptTolerance != null) // run comparison based on supplied
				{
					dEvalTolerance = (double)pdOptTolerance;
				}

				// Squared lengths are compared to avoid a square root. One sample pair that
				// separates past the tolerance makes the whole edge open.
				if (oComputeDistance.LengthSquared() > (dEvalTolerance * dEvalTolerance))
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Determines whether or not the surface edge is actually closed in 3-space at the natural resolution.  Seed points
		/// are evaluated first and then the 3-space result of those evalutions is compared based on a computable tolerance.
		/// For more information on an edge-by-edge basis use the IsUVEdgeClosed call.
		/// </summary>
		/// <param name="crUVDomain"> : Domain to test against </param>
		/// <param name="eSurfParam"> : Which parameter edge to test </param>
		/// <returns> Whether or not the surface is closed </returns>
		public virtual bool IsClosed(IwExtent2d crUVDomain, IwSrfParamType eSurfParam)
		{
			// The tolerance is derived from the natural domain, not from crUVDomain. Only the
			// final sampling uses the supplied domain.
			IwExtent2d pExtent2d = NaturalUVDomain;

			IwVector3d v0 = new IwVector3d();
			IwVector3d v50 = new IwVector3d();
			IwVector3d v100 = new IwVector3d();

			EvaluatePoint(pExtent2d.Evaluate(0.0, 0.0), out v0);
			EvaluatePoint(pExtent2d.Evaluate(0.5, 0.5), out v50);
			EvaluatePoint(pExtent2d.Evaluate(1.0, 1.0), out v100);

			double dSum = v0.DistanceBetween(v50) + v50.DistanceBetween(v100);
			// This tolerance uses 1e-12 without the 1000 factor of the default. For example, dSum
			// = 9 and max coordinate 0 give 1e-11, which is much tighter than the fallback in the
			// three-argument overload.
			double dEvalTolerance = 1e-12 * (1.0 + dSum + v0.MaxDimension);

			return IsClosed(crUVDomain, eSurfParam, dEvalTolerance);
		}

		/// <summary>
		/// Tests whether the surface joins itself across the seam of eSurfParam with matching
		/// position and first derivatives. It is stricter than IsClosed, which checks position
		/// only.
		/// </summary>
		public virtual bool IsPeriodic(IwExtent2d crUVDomain, IwSrfParamType eSurfParam, double? optTol = null)
		{
			// Line is always planar and always closed so just return false because surface doesnt exist

			if (GetDegree(eSurfParam) == 1)
			{
				return false;
			}

			int iNum = 7;
			double length_sqr = 7.615435494667714e-05;
			// The loop runs iNum + 1 = 8 times, so fractions 0, 1/7, ..., 1 include both domain
			// corners, unlike IsClosed.
			for (int iIndex = 0; iIndex <= iNum; iIndex++) // check evenly spaced points across the domain
			{
				IwVector2d oRatio = new IwVector2d((double)(iIndex) / iNum, (double)(iIndex) / iNum);
				IwVector2d oUV = crUVDomain.Evaluate(oRatio.x, oRatio.y);
				IwVector2d oUV2 = crUVDomain.Evaluate(oRatio.x, oRatio.y);

				switch (eSurfParam)
				{
					case IwSrfParamType.UDirection:
						oUV.x = crUVDomain.Min.x;
						oUV2.x = crUVDomain.Max.x;

						break;
					default:
						oUV.y = crUVDomain.Min.y;
						oUV2.y = crUVDomain.Max.y;

						break;
				}

				IwVector3d[,] points = new IwVector3d[2, 2];
				IwVector3d[,] points2 = new IwVector3d[2, 2];

				// Here points[0,0] holds the position, [1,0] the U derivative and [0,1] the V
				// derivative. Periodicity needs both positions and first derivatives to match
				// across the seam.
				Evaluate(oUV, 1, 1, true, true, true, points);
				Evaluate(oUV2, 1, 1, true, true, true, points2);

				IwVector3d vec_diff = points[0, 0] - points2[0, 0];
				double vectorSize = 1.0 + points2[0, 0].MaxDimension;
				// When optTol is null this relative default of 1e-6 is used. It is scaled by 1 +
				// max coordinate before squaring. For example, a max coordinate of 9 allows a gap
				// of 1e-5.
				double tolerance = 1e-06;

				if (optTol != null) // if optional tolerance is supplied, go ahead and use it
				{
					tolerance = optTol.GetValueOrDefault();
				}

				double evaluator = tolerance * vectorSize * (tolerance * vectorSize);

				if (vec_diff.LengthSquared() > evaluator)
				{
					return false;
				}

				vec_diff = points[0, 1] - points2[0, 1];

				// Derivatives that differ in length but not in direction still pass. The second
				// comparison is made on unitized vectors, so only a direction mismatch rejects.
				if (vec_diff.LengthSquared() > length_sqr)
				{
					points[0, 1].Unitize();
					points2[0, 1].Unitize();

					vec_diff = points[0, 1] - points2[0, 1];

					if (vec_diff.LengthSquared() > length_sqr)
					{
						return false;
					}
				}

				vec_diff = points[1, 0] - points2[1, 0];
				if (vec_diff.LengthSquared() > length_sqr)
				{
					points[1, 0].Unitize();
					points2[1, 0].Unitize();

					vec_diff = points[1, 0] - points2[1, 0];

					if (vec_diff.LengthSquared() > length_sqr)
					{
						return false;
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Test against one vector to see if it is parallel to any of the surfaces directions.
		/// If so, the surface is planar. 
		/// </summary>
		/// <param name="crVector"> : Vector to test </param>
		/// <returns> Whether the surface is planar or not </returns>
		public virtual bool IsParallelToVector(IwVector3d crVector)
		{
			// The base class never reports parallelism. Subclasses that can detect it override
			// this.
			return false;
		}

		/// <summary>
		/// Returns true if this is a rational surface.</summary>
		/// <returns> Whether the surface is rational </returns>
		public virtual bool IsRational()
		{
			// The base class reports a non-rational surface. Rational subclasses override this.
			return false;
		}

		/// <summary>
		/// This function evaluates the surface derivatives at the supplied UV position to determine whether or not the surface
		/// is singular there.  If it is, this function will return true and set the flag such that the surface evalution
		/// direction (U or V) that failed is singular.
		/// 
		/// Do not overuse this function. Consider a trimmed sphere -- in this case the UV extent used for the
		/// evaluation should probably be restricted to the top or bottom portion of the sphere to make it non-jittery.
		/// </summary>
		/// <param name="crUVToTest"> : UV position to test for singularity </param>
		/// <param name="reSingularDirection"> : Flag to set if the surface is found to be singular at the tested position </param>
		/// <returns></returns>
		public virtual bool IsSingularity(IwVector2d crUVToTest, out IwSrfParamType reSingularDirection)
		{
			// The out value is always assigned, even when false is returned. Callers should read
			// it only on a true result.
			reSingularDirection = IwSrfParamType.UDirection; // Default is UDIR -- it will fail gracefully

			IwVector3d[,] laD = new IwVector3d[2, 2];
			Evaluate(crUVToTest, 1, 1, true, true, true, laD);

			double dSqrU = laD[1, 0].LengthSquared();
			double dSqrV = laD[0, 1].LengthSquared();

			// A derivative counts as singular only when it is both tiny in absolute terms and tiny
			// relative to the other derivative. Both magnitudes are scaled by the natural domain's
			// diagonal so parameter speed does not skew the ratio.
			if (dSqrU < 1e-06)
			{
				double dRootV = IwMath.Sqrt(dSqrV);
				double dRootU = IwMath.Sqrt(dSqrU);

				IwVector2d oDA = this.NaturalUVDomain.DiagonalVector;
				double dUV = dRootU * oDA.x;
				dRootV *= oDA.y;

				// The ratio threshold is 1e-6 / 1000 = 1e-9. For example, a scaled V magnitude of
				// 10 makes U singular when its scaled magnitude is below 1e-8.
				if (dUV < dRootV * 1e-06 / 1000.0)
				{
					reSingularDirection = IwSrfParamType.UDirection;

					return true;
				}
			}

			// U is tested first. If both directions are degenerate, U is reported.
			if (dSqrV < 1e-06)
			{
				double dRootV = IwMath.Sqrt(dSqrV);
				double dRootU = IwMath.Sqrt(dSqrU);

				IwVector2d oDA = this.NaturalUVDomain.DiagonalVector;
				dRootU *= oDA.x;

				if (dRootV * oDA.y < dRootU * 1e-06 / 1000.0)
				{
					reSingularDirection = IwSrfParamType.VDirection;

					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// !!Applicable only to NURBS Surfaces!! This function will provide an intersection of the surface and a plane if one exists
		/// within the bounds of the surface.  Suppressing the intersections from the surfaces edges is driven by the bUseSurfaceEdges
		/// flag (true means suppress, false means do not.  The array of three elements should correspond to a maximum of two since the
		/// surface has two edges (U and/or V), Iso curves (referring to the hull of a surface), or looped curves (2D curves that are
		/// polyline/nurbs points evaluated on the surface.  The results will all be generated as output and available for consumption.
		/// </summary>
		/// <param name="crUVDomain"> : A sub domain extent if you want to restrict the search in UV </param>
		/// <param name="crOtherPlane"> : The plane we want to find the intersection with </param>
		/// <param name="crOtherUVDomain"> : A sub domain extent if you want to restrict the search in the 'other' UV (plane) </param>
		/// <param name="bUseSurfaceEdges"> : Should edges be included in the tabulation of intersection results </param>
		/// <param name="pdOpt3DApproximationTol"> : Optional three dimensional tolerance to use (otherwise a default tolerance is used) </param>
		/// <param name="pdOptAngleTolRadians"> : Optional angle (in radians) that can be specified others are derived </param>
		/// <param name="rbNeedsMoreIntersections"> : Flag to let the user know if another call is needed to fully resolve the results </param>
		/// <param name="pOpt3DCurves"> : The results for the 3D geometry of the intersections </param>
		/// <param name="pOptSurface1UVCurves"> : The UV curves from the current surface (invalid if the surfaces were planar) </param>
		/// <param name="pOptSurface2UVCurves"> : The UV curves from the other surface (invalid if the surfaces were planar) </param>
		/// <param name="pOptCurveTypes"> : The types of the output curves </param>
		/// <param name="pOptDeviations"> : How deviant from a tangency we are on the solution trace </param>
		// base class implementation (default)
		public virtual void IntersectWithPlane(IwExtent2d crUVDomain, IwBSPlane crOtherPlane, IwExtent2d crOtherUVDomain,
			bool[] bUseSurfaceEdges, double? pdOpt3DApproximationTol, double? pdOptAngleTolRadians, out bool rbNeedsMoreIntersections,
			IwTArray<IwCurve> pOpt3DCurves, IwTArray<IwCurve> pOptSurface1UVCurves,
			IwTArray<IwCurve> pOptSurface2UVCurves, IwTArray<IwTsectCurveType> pOptCurveTypes,
			IwTArray<double> pOptDeviations)
		{
			// The base class performs no intersection and leaves every output array untouched. It
			// only signals that more work is needed, so callers fall back to another method unless
			// a subclass overrides this.
			rbNeedsMoreIntersections = true;
		}

		/// <summary>
		/// Evaluate a surface to determine its accuracy at its boundaries.  This is a helper function to help refine intersection results
		/// by slicing the boundaries at the current locations of failure and adding intersections into an intersection array.
		/// </summary>
		/// <param name="eParam"> : U or V based test for the surface (using MinCurve and MaxCurve to determine) </param>
		/// <param name="crCurrentParameters"> : Current parameters from the refinement (initially zero and 1.0 for a 'first pass') </param>
		/// <param name="d3DTolerance"> : A tolerance to check distances in 3D (mostly assumes Evaluate has been set at a higher level) </param>
		/// <param name="crMinCurve"> : Minimum curve for either U or V </param>
		/// <param name="crMaxCurve"> : Maximum curve for either U or V </param>
		/// <param name="rbNeedsRefinement"> : Whether or not the surface did satisfy the parameters or not </param>
		/// <param name="rNextParameters"> : The next iteration of parameters (same idea as crCurrentParameters - to be used in the next pass) </param>
		public void MeasureBoundaryAccuracy(IwSrfParamType eParam, IwTArray<double> crCurrentParameters, double d3DTolerance,
			IwCurve crMinCurve, IwCurve crMaxCurve, out bool rbNeedsRefinement, IwTArray<double> rNextParameters)
		{
			rbNeedsRefinement = false;

			IwExtent2d pExtents = NaturalUVDomain;

			double dLowExtent = pExtents.Min.x;
			double dHighExtent = pExtents.Max.x;

			if (eParam == IwSrfParamType.VDirection) // ternery not worth it here
			{
				dLowExtent = pExtents.Min.y;
				dHighExtent = pExtents.Max.y;
			}

			// The iso curves at the natural domain's low and high ends of eParam serve as the
			// reference the supplied curves are measured against.
			IwIsoCurve oMin = new IwIsoCurve(this, eParam, dLowExtent, true);
			IwIsoCurve oMax = new IwIsoCurve(this, eParam, dHighExtent, true);

			rNextParameters.ReSet();
			// The first parameter is always carried over. Each later span then appends either its
			// end alone (span accurate) or its midpoint and end (span split). The result stays in
			// ascending order, assuming the input was ascending.
			rNextParameters.Add(crCurrentParameters[0]);

			IwExtent1d pMinExtent = crMinCurve.NaturalInterval;
			IwExtent1d pMaxExtent = crMaxCurve.NaturalInterval;

			// Fewer than two input parameters leaves only the first value and no refinement.
			// crCurrentParameters must hold at least one element.
			for (int iIndex = 1; iIndex < crCurrentParameters.Size; iIndex++)
			{
				// Cut section mid point

				double dMidPoint = (crCurrentParameters[iIndex] + crCurrentParameters[iIndex - 1]) / 2.0;

				IwVector3d oPoint = new IwVector3d();

				oMin.EvaluatePoint(dMidPoint, out oPoint);

				// The midpoint of the span doubles as the seed for the drop onto the curve.
				crMinCurve.DropPoint(pMinExtent, oPoint, null, d3DTolerance, dMidPoint, out bool bResult, out _, out double dDistance);

				if ((!bResult) || (dDistance > d3DTolerance)) // no result at all or distance is bad
				{
					rNextParameters.Add(dMidPoint);
					rNextParameters.Add(crCurrentParameters[iIndex]);
					rbNeedsRefinement = true;
				}
				else
				{
					// The max-side curve is checked only when the min side passed, so a span is
					// split at most once per pass.
					oMax.EvaluatePoint(dMidPoint, out oPoint);
					crMaxCurve.DropPoint(pMaxExtent, oPoint, null, d3DTolerance, dMidPoint, out bResult, out _, out dDistance);

					if ((!bResult) || (dDistance > d3DTolerance)) // no result at all or distance is bad
					{
						rNextParameters.Add(dMidPoint);
						rNextParameters.Add(crCurrentParameters[iIndex]);
						rbNeedsRefinement = true;
					}
					else
					{
						rNextParameters.Add(crCurrentParameters[iIndex]);
					}
				}
			}
		}

		/// <summary>
		/// Notify surface is called by the object when a notification is received (implemented as part of the IW_UPDATE
		/// macro type).
		/// </summary>
		/// <param name="eNotifyOperation"> : Notification type </param>
		/// <param name="pData1"> : Interested (initiating object) </param>
		/// <param name="pData2"> : Object of the interest (object of the initiator) </param>
		public override void Notify(IwNotifyOperation eNotifyOperation, IwAObject pData1, IwAObject pData2)
		{
			// Both cache kinds are cleared before an edit and before destruction, so stale
			// evaluations are never served for a changed or dead surface.
			if (eNotifyOperation == IwNotifyOperation.PreEditNotification || eNotifyOperation == IwNotifyOperation.DestructionNotification)
			{
				// flush out the cache

				IwCacheMgr.DeleteObjectsCache(IwObjectCacheType.TrimmedSurface, this);
				IwCacheMgr.DeleteObjectsCache(IwObjectCacheType.Surface, this);
			}

			// The base notification runs after the caches are cleared, so anything it triggers
			// already sees the flushed state.
			base.Notify(eNotifyOperation, pData1, pData2);
		}

		/// <summary>
		/// This function proves to be a very strong check for validity on objects having just read them into Solids||3D.  It
		/// is overridden in child classes to provide additional checking for more advanced analytical structure of objects and
		/// it is provisioned with several options such as tolerance and boolean checks.  The check currently is a singularity
		/// check that finds a ridiculous hull size and will return false in that case.
		/// </summary>
		/// <param name="eChecks"> : Several checks supported in parent class, child class may support more (see overrides and documentation) </param>
		/// <param name="reCheckFailed"> : Which check failed (bitwise accumulated) </param>
		/// <returns> Boolean status - False means it failed </returns>
		public virtual bool PassesValidityCheck(IwValidityCheckType eChecks, out IwValidityCheckType reCheckFailed)
		{
			reCheckFailed = IwValidityCheckType.CheckNone;

			// Check for abnormal singularity

			IwSrfParamType eDir;

			// Only used to determine if a massive singularity exists in the surface

			IwVector2d oCentralUV = this.NaturalUVDomain.Evaluate(0.5, 0.5);

			// Only the centre of the natural domain is tested, and eChecks is not consulted. A
			// surface singular elsewhere but regular at the centre passes. On failure
			// reCheckFailed stays CheckNone.
			if (IsSingularity(oCentralUV, out eDir))
			{
				return false;
			}

			return true;
		}
	}
}
