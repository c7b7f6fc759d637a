/*
 * Finds a point where this surface and another surface meet, starting from a UV guess on each, and
 * reports it as a four-variable solution: u and v on this surface, then u and v on the other. When
 * boundary testing is on, a guess that lies on a domain edge is first resolved by
 * my_local_intersect_srf_bndry_crv along that edge line. A four-variable local solver then
 * searches both domains, guided by a plane through the guess points, and its result is reconciled
 * with any boundary answer found earlier. Near-tangent results are refined with LocalSurfaceSolve
 * and a second normalizing solver. The final pair of points is accepted only if their 3D gap is
 * below the distance tolerance.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Performance;
using System;

namespace Teltazo.SolidsSharp.Surface
{
    /// <summary>
    /// The abstract base class for all surfaces.
    /// </summary>
    public abstract partial class IwSurface : IwAObject
    {
        /// <summary>
        /// Returns a point on the surface given a UV location.
        /// </summary>
        public abstract void EvaluatePoint(IwVector2d crUV, out IwVector3d rPoint);

        /// <summary>
        /// Given the surface UV domain extents and the wall UV domain extents, and an initial
        /// guess to the intersection, compute a location where the surface intersects the wall.
        /// </summary>
        public virtual void LocalSurfaceIntersect(IwExtent2d crUVDomain,
                                                  IwSurface crOtherSurface,
                                                  IwExtent2d crOtherUVDomain,
                                                  double dDistanceTolerance,
                                                  IwVector2d crUVGuess,
                                                  IwVector2d crOtherUVGuess,
                                                  Nullable<IwVector3d> cpOptPlaneNormal,
                                                  Nullable<IwVector2d> cpOptPreviousUV,
                                                  bool bDoBoundaryTesting,
                                                  out bool rbFoundAnswer,
                                                  ref IwSolution rSolution)
        {
            // Starts as false so that every early return and every failed path reports no answer;
            // only the final tolerance test sets it true and fills rSolution.
            rbFoundAnswer = false;

            // Working result, in the order u and v on this surface, then u and v on the other
            // surface; every later stage reads and overwrites these four slots.
            IwTArray<double> aSolutionUV = new IwTArray<double>(4);
            bool bFoundLocalSolution = false;
            // Stays true only when no plane normal is supplied. It is handed to the solver's
            // function object and gates the near-tangent Minimize refinement after the solve.
            bool bRemarkable = true;
            // Boundary answers are gathered here: vPassedUVSolution for this surface and
            // vOtherPassedUVSolution for the other surface.
            IwVector2d vPassedUVSolution = new IwVector2d();
            IwVector2d vOtherPassedUVSolution = new IwVector2d();
            bool bFoundBoundarySolution = false;
            double dBoundarySurf1Parameter;
            double dBoundarySurf2Parameter;
            bool bSurf2IsBoundary;
            // The two guess flags pick which guess point anchors the search plane.
            // bOtherGuessLocalSurfaceIntersect records that an edge search was tried, and that
            // blocks the restart-from-boundary recursion after the solve.
            bool bInitialGuessIsBoundaryPt = false;
            bool bInitialOtherGuessIsBoundaryPt = false;
            bool bOtherGuessLocalSurfaceIntersect = false;

            // Four edge checks run in order: this surface's u, this surface's v, the other
            // surface's u, then the other surface's v. Each runs only while no edge answer has
            // been found, so at most one boundary answer is kept.
            if (bDoBoundaryTesting)
            {
                // A u equal to the domain's minimum or maximum u, as judged by IwMath.AreSame,
                // puts the guess on a constant-u edge of this surface.
                if (IwMath.AreSame(crUVGuess.x, crUVDomain.Min.x) || IwMath.AreSame(crUVGuess.x, crUVDomain.Max.x))
                {
                    // Guess lies on surface boundary in U direction.

                    bInitialGuessIsBoundaryPt = true;
                    // Starting guess on the other surface for the edge search.
                    IwVector2d vOtherGuess = new IwVector2d(crOtherUVGuess);
                    // Set as soon as an edge search is attempted, whether or not it succeeds.
                    bOtherGuessLocalSurfaceIntersect = true;

                    // Here we loop over the v parameter of the surfaces' uv domains where the
                    // u parameter is equal to the Guess parameters u value.
                    my_local_intersect_srf_bndry_crv(crOtherSurface, 
                                                     crOtherUVDomain,
                                                     this,
                                                     crUVDomain,
                                                     IwSrfParamType.UDirection,
                                                     crUVGuess.x,
                                                     dDistanceTolerance,
                                                     vOtherGuess,
                                                     crUVGuess.y,
                                                     cpOptPlaneNormal,
                                                     out bFoundLocalSolution,
                                                     ref vOtherPassedUVSolution,
                                                     out dBoundarySurf1Parameter,
                                                     out dBoundarySurf2Parameter,
                                                     out bSurf2IsBoundary);

                    // The other surface is passed first here, so its UV answer arrives through
                    // vOtherPassedUVSolution. This surface's answer is the fixed edge u plus the
                    // returned dBoundarySurf1Parameter. Example: a guess of (0, 0.4) on
                    // [0,1]x[0,1] with a returned parameter of 0.43 gives (0, 0.43).
                    if (bFoundLocalSolution)
                    {
                        bFoundBoundarySolution = true;
                        vPassedUVSolution.x = crUVGuess.x;
                        vPassedUVSolution.y = dBoundarySurf1Parameter;
                    }
                }

                if (!bFoundLocalSolution)
                {
                    // Same search along a constant-v edge. The guess's v is kept and the returned
                    // parameter becomes u.
                    if (IwMath.AreSame(crUVGuess.y, crUVDomain.Min.y) || IwMath.AreSame(crUVGuess.y, crUVDomain.Max.y))
                    {
                        // Guess lies on surface boundary in V direction.

                        bInitialGuessIsBoundaryPt = true;
                        IwVector2d vOtherGuess = new IwVector2d(crOtherUVGuess);
                        bOtherGuessLocalSurfaceIntersect = true;

                        // Here we loop over the u parameter of the surfaces' uv domains where the
                        // v parameter is equal to the Guess parameters v value.
                        my_local_intersect_srf_bndry_crv(crOtherSurface,
                                                         crOtherUVDomain,
                                                         this,
                                                         crUVDomain,
                                                         IwSrfParamType.VDirection,
                                                         crUVGuess.y,
                                                         dDistanceTolerance,
                                                         vOtherGuess,
                                                         crUVGuess.x,
                                                         cpOptPlaneNormal,
                                                         out bFoundLocalSolution,
                                                         ref vOtherPassedUVSolution,
                                                         out dBoundarySurf1Parameter,
                                                         out dBoundarySurf2Parameter,
                                                         out bSurf2IsBoundary);

                        // On success the returned parameter fills u while v stays at the edge
                        // value; the other surface's UV is already in vOtherPassedUVSolution.
                        if (bFoundLocalSolution)
                        {
                            bFoundBoundarySolution = true;
                            vPassedUVSolution.x = dBoundarySurf1Parameter;
                            vPassedUVSolution.y = crUVGuess.y;
                        }
                    }
                }

                // The roles swap for the other surface's edges. This surface goes first in the
                // call, so its UV answer arrives through vPassedUVSolution. The edge point on the
                // other surface is built from the fixed edge value and dBoundarySurf1Parameter.
                if (!bFoundLocalSolution)
                {
                    if (IwMath.AreSame(crOtherUVGuess.x, crOtherUVDomain.Min.x) || IwMath.AreSame(crOtherUVGuess.x, crOtherUVDomain.Max.x))
                    {
                        // Guess lies on surface boundary in U direction.

                        bInitialOtherGuessIsBoundaryPt = true;
                        // Starting guess for this surface, taken from the caller's crUVGuess.
                        IwVector2d vOtherGuess = new IwVector2d(crUVGuess);
                        bOtherGuessLocalSurfaceIntersect = true;

                        // Here we loop over the v parameter of the surfaces' uv domains where the
                        // u parameter is equal to the Guess parameters u value.
                        my_local_intersect_srf_bndry_crv(this,
                                                         crUVDomain,
                                                         crOtherSurface,
                                                         crOtherUVDomain,
                                                         IwSrfParamType.UDirection,
                                                         crOtherUVGuess.x,
                                                         dDistanceTolerance,
                                                         vOtherGuess,
                                                         crOtherUVGuess.y,
                                                         cpOptPlaneNormal,
                                                         out bFoundLocalSolution,
                                                         ref vPassedUVSolution,
                                                         out dBoundarySurf1Parameter,
                                                         out dBoundarySurf2Parameter,
                                                         out bSurf2IsBoundary);

                        if (bFoundLocalSolution)
                        {
                            bFoundBoundarySolution = true;
                            vOtherPassedUVSolution.x = crOtherUVGuess.x;
                            vOtherPassedUVSolution.y = dBoundarySurf1Parameter;
                        }
                    }
                }

                if (!bFoundLocalSolution)
                {
                    // Constant-v edge of the other surface. On success the other surface's u comes
                    // from the returned parameter and its v stays at the edge value.
                    if (IwMath.AreSame(crOtherUVGuess.y, crOtherUVDomain.Min.y) || IwMath.AreSame(crOtherUVGuess.y, crOtherUVDomain.Max.y))
                    {
                        // Guess lies on surface boundary in V direction.

                        bInitialOtherGuessIsBoundaryPt = true;
                        IwVector2d vOtherGuess = new IwVector2d(crUVGuess);
                        bOtherGuessLocalSurfaceIntersect = true;

                        // Here we loop over the u parameter of the surfaces' uv domains where the
                        // v parameter is equal to the OtherGuess parameters v value.
                        my_local_intersect_srf_bndry_crv(this,
                                                         crUVDomain,
                                                         crOtherSurface,
                                                         crOtherUVDomain,
                                                         IwSrfParamType.VDirection,
                                                         crOtherUVGuess.y,
                                                         dDistanceTolerance,
                                                         vOtherGuess,
                                                         crOtherUVGuess.x,
                                                         cpOptPlaneNormal,
                                                         out bFoundLocalSolution,
                                                         ref vPassedUVSolution,
                                                         out dBoundarySurf1Parameter,
                                                         out dBoundarySurf2Parameter,
                                                         out bSurf2IsBoundary);

                        if (bFoundLocalSolution)
                        {
                            bFoundBoundarySolution = true;
                            vOtherPassedUVSolution.x = dBoundarySurf1Parameter;
                            vOtherPassedUVSolution.y = crOtherUVGuess.y;
                        }
                    }
                }
            }

            // Search box for the solver: one parameter interval per variable, in the same order as
            // aSolutionUV.
            IwExtentNd rUVDomain = new IwExtentNd(4);
            rUVDomain[0] = new IwExtent1d(crUVDomain.Min.x, crUVDomain.Max.x);
            rUVDomain[1] = new IwExtent1d(crUVDomain.Min.y, crUVDomain.Max.y);
            rUVDomain[2] = new IwExtent1d(crOtherUVDomain.Min.x, crOtherUVDomain.Max.x);
            rUVDomain[3] = new IwExtent1d(crOtherUVDomain.Min.y, crOtherUVDomain.Max.y);

            // One flag per variable, all cleared, passed to the solver together with the domain.
            IwTArray<bool> SolutionParameterRange = new IwTArray<bool>(4, 4);
            SolutionParameterRange[0] = false;
            SolutionParameterRange[1] = false;
            SolutionParameterRange[2] = false;
            SolutionParameterRange[3] = false;

            // The solver starts at the caller's guesses, not at any boundary answer found above.
            // The two answers are reconciled after the solve.
            IwTArray<double> vGuess = new IwTArray<double>(4, 4);
            vGuess[0] = crUVGuess.x;
            vGuess[1] = crUVGuess.y;
            vGuess[2] = crOtherUVGuess.x;
            vGuess[3] = crOtherUVGuess.y;

            IwVector3d vGuessPoint = new IwVector3d();
            IwVector3d vOtherGuessPoint = new IwVector3d();

            // Evaluating both guesses gives the two 3D points that fix where the search plane
            // sits.
            EvaluatePoint(crUVGuess, out vGuessPoint);
            crOtherSurface.EvaluatePoint(crOtherUVGuess, out vOtherGuessPoint);

            // Midpoint of the two guess points; for example, (0,0,0) and (2,0,0) give (1,0,0).
            IwVector3d vPlanePoint = (vGuessPoint + vOtherGuessPoint) / 2.0;

            // A guess on an edge overrides the midpoint, so the plane passes exactly through that
            // edge point. If both guesses are on edges, this surface's guess wins.
            if (bInitialGuessIsBoundaryPt)
            {
                vPlanePoint = vGuessPoint;
            }
            else if (bInitialOtherGuessIsBoundaryPt)
            {
                vPlanePoint = vOtherGuessPoint;
            }

            IwVector3d vPlaneDirection = new IwVector3d();

            // With no supplied normal, the plane direction is the * product of the two surface
            // normals at the guesses.
            if (cpOptPlaneNormal == null)
            {
                IwVector3d vNormal1 = new IwVector3d();
                IwVector3d vNormal2 = new IwVector3d();
                EvaluateNormal(crUVGuess, true, true, out vNormal1);
                crOtherSurface.EvaluateNormal(crOtherUVGuess, true, true, out vNormal2);

                vPlaneDirection = vNormal1 * vNormal2;

                // A squared length under 1e-24 means a length under 1e-12. The normals then give
                // no usable direction, so the method returns with no answer before any solve.
                if (vPlaneDirection.LengthSquared() < 1.0e-6 * 1.0e-6 * 1.0e-6 * 1.0e-6)
                {
                    rbFoundAnswer = false;
                    return;
                }
            }
            else
            {
                // A supplied normal turns off bRemarkable, so the near-tangent Minimize refinement
                // after the solve is skipped.
                bRemarkable = false;
                vPlaneDirection = (IwVector3d)cpOptPlaneNormal;
            }

            // Repeats the length test so that a supplied normal of near-zero length also ends the
            // search with no answer.
            if (vPlaneDirection.LengthSquared() < 1.0e-6 * 1.0e-6 * 1.0e-6 * 1.0e-6)
            {
                rbFoundAnswer = false;
                return;
            }

            // Scaled to unit length before it defines the plane and the dot product below.
            vPlaneDirection.Unitize();

            IwBSPlane rSearchPlane = new IwBSPlane(vPlanePoint, vPlaneDirection);
            // With a unit normal this dot product is the plane's signed offset from the origin
            // along the normal; for example, point (1,2,3) and normal (0,0,1) give 3.
            double dPlaneConstant = vPlanePoint.Dot(vPlaneDirection);

            // The solver's tolerance is a hundredth of the distance tolerance and is passed
            // squared; for example, 1e-3 becomes 1e-5 and is passed as 1e-10.
            double dTolerance = dDistanceTolerance / 100.0;

            // Time to construct a local solver object.
            IwLocalSolveNd rLocalSolver = new IwLocalSolveNd(new IwSSPIntersectENFO(this,
                                                                                    crOtherSurface,
                                                                                    bRemarkable,
                                                                                    rSearchPlane,
                                                                                    dTolerance * dTolerance),
                                                              rUVDomain,
                                                              SolutionParameterRange);

            // Desired accuracy is 1e-24, the same constant as the length tests. The solver also
            // gets the TotalBoundaryHits handler with a count of 3 and at most 20 iterations.
            rLocalSolver.SetDesiredAccuracy(1.0e-6 * 1.0e-6 * 1.0e-6 * 1.0e-6);
            rLocalSolver.SetBoundaryHandler(IwBoundaryHandlerType.TotalBoundaryHits, 3);
            rLocalSolver.SetMaximumItterations(20);
            // Solves from vGuess with dDistanceTolerance * 4 as the solve tolerance; for example,
            // 1e-3 gives 4e-3. The found flag and the four parameters come back in
            // bFoundLocalSolution and aSolutionUV.
            rLocalSolver.SolveIt(vGuess, dDistanceTolerance * 4.0, out bFoundLocalSolution, aSolutionUV);

            // This covers boundary testing when neither guess was on an edge. A solver answer
            // within 1e-12 of either domain's boundary is not used directly; the whole method
            // restarts from that answer, so the edge searches at the top can handle it.
            if (!bOtherGuessLocalSurfaceIntersect && bDoBoundaryTesting && bFoundLocalSolution && !bFoundBoundarySolution)
            {
                IwVector2d vUVGuess = new IwVector2d(aSolutionUV[0], aSolutionUV[1]);
                IwVector2d vOtherUVGuess = new IwVector2d(aSolutionUV[2], aSolutionUV[3]);
                if (crUVDomain.IsPoint2dOnBoundary(vUVGuess, 1.0e-12) ||
                    crOtherUVDomain.IsPoint2dOnBoundary(vOtherUVGuess, 1.0e-12))
                {
                    // The recursive call writes rbFoundAnswer and rSolution itself. This call
                    // returns right after, so none of the later stages run on this path.
                    LocalSurfaceIntersect(crUVDomain,
                                          crOtherSurface,
                                          crOtherUVDomain,
                                          dDistanceTolerance,
                                          vUVGuess,
                                          vOtherUVGuess,
                                          cpOptPlaneNormal,
                                          cpOptPreviousUV,
                                          bDoBoundaryTesting,
                                          out rbFoundAnswer,
                                          ref rSolution);
                    return;
                }
            }

            // An edge answer from the start either replaces the solver's answer, subject to the
            // previous-UV distance test below, or stands alone as the answer when the solver
            // failed.
            if (bFoundBoundarySolution)
            {
                if (bFoundLocalSolution)
                {
                    bool bDoGuess = true;

                    // The solver's answer is split per surface; only this surface's pair is
                    // measured against the previous UV.
                    IwVector2d vUVGuess = new IwVector2d(aSolutionUV[0], aSolutionUV[1]);
                    IwVector2d vOtherUVGuess = new IwVector2d(aSolutionUV[2], aSolutionUV[3]);

                    if (cpOptPreviousUV != null)
                    {
                        // Convert the current closest point to a distance.

                        double dCurrentDistance = ((IwVector2d)cpOptPreviousUV).DistanceBetween(vUVGuess);
                        // Both distances are measured in this surface's UV space, from the
                        // caller's previous point.
                        double dBoundaryDistance = ((IwVector2d)cpOptPreviousUV).DistanceBetween(vPassedUVSolution);

                        // The boundary answer replaces the solver's answer unless the boundary
                        // point lies more than 100 times farther from the previous UV. For
                        // example, with a solver distance of 0.01, a boundary result more than 1.0
                        // away keeps the solver result. With a solver distance of 0, any boundary
                        // result that differs from the previous UV keeps the solver result.
                        if (dBoundaryDistance > 100.0 * dCurrentDistance)
                        {
                            bDoGuess = false;
                        }
                    }

                    // Writes the edge answer for both surfaces into the result slots, discarding
                    // the solver's answer.
                    if (bDoGuess)
                    {
                        aSolutionUV[0] = vPassedUVSolution.x;
                        aSolutionUV[1] = vPassedUVSolution.y;
                        aSolutionUV[2] = vOtherPassedUVSolution.x;
                        aSolutionUV[3] = vOtherPassedUVSolution.y;
                    }
                }
                else
                {
                    // We found a boundary hit, so call the solution good.
                    bFoundLocalSolution = true;

                    aSolutionUV[0] = vPassedUVSolution.x;
                    aSolutionUV[1] = vPassedUVSolution.y;
                    aSolutionUV[2] = vOtherPassedUVSolution.x;
                    aSolutionUV[3] = vOtherPassedUVSolution.y;
                }
            }

            // Covers a solver that fails by leaving the domain. The point where it stopped, left
            // in aSolutionUV, is checked against each domain edge in the same order as at the
            // start, and an edge search runs from it.
            if (!bFoundLocalSolution && rLocalSolver.m_eTerminationReason == IwTerminationReasonType.OutOfBounds && bDoBoundaryTesting)
            {
                IwVector2d vBoundarySolution = new IwVector2d();

                // Only reached after a solver failure, so bFoundLocalSolution is false when this
                // first check runs.
                if (IwMath.AreSame(aSolutionUV[0], crUVDomain.Min.x) || IwMath.AreSame(aSolutionUV[0], crUVDomain.Max.x))
                {
                    // Guess lies on surface boundary in U direction.

                    // Here we loop over the v parameter of the surfaces' uv domains where the
                    // u parameter is equal to the Guess parameters u value.
                    my_local_intersect_srf_bndry_crv(crOtherSurface,
                                                     crOtherUVDomain,
                                                     this,
                                                     crUVDomain,
                                                     IwSrfParamType.UDirection,
                                                     aSolutionUV[0],
                                                     dDistanceTolerance,
                                                     new IwVector2d(aSolutionUV[2], aSolutionUV[3]),
                                                     aSolutionUV[1],
                                                     cpOptPlaneNormal,
                                                     out bFoundLocalSolution,
                                                     ref vBoundarySolution,
                                                     out dBoundarySurf1Parameter,
                                                     out dBoundarySurf2Parameter,
                                                     out bSurf2IsBoundary);

                    // On success the edge u stays, v comes from the returned parameter, and the
                    // other surface's UV comes from vBoundarySolution.
                    if (bFoundLocalSolution)
                    {
                        aSolutionUV[0] = aSolutionUV[0];
                        aSolutionUV[1] = dBoundarySurf1Parameter;
                        aSolutionUV[2] = vBoundarySolution.x;
                        aSolutionUV[3] = vBoundarySolution.y;
                    }
                }

                if (!bFoundLocalSolution)
                {
                    if (IwMath.AreSame(aSolutionUV[1], crUVDomain.Min.y) || IwMath.AreSame(aSolutionUV[1], crUVDomain.Max.y))
                    {
                        // Guess lies on surface boundary in V direction.

                        // Here we loop over the u parameter of the surfaces' uv domains where the
                        // v parameter is equal to the Guess parameters v value.
                        my_local_intersect_srf_bndry_crv(crOtherSurface,
                                                         crOtherUVDomain,
                                                         this,
                                                         crUVDomain,
                                                         IwSrfParamType.VDirection,
                                                         aSolutionUV[1],
                                                         dDistanceTolerance,
                                                         new IwVector2d(aSolutionUV[2], aSolutionUV[3]),
                                                         aSolutionUV[0],
                                                         cpOptPlaneNormal,
                                                         out bFoundLocalSolution,
                                                         ref vBoundarySolution,
                                                         out dBoundarySurf1Parameter,
                                                         out dBoundarySurf2Parameter,
                                                         out bSurf2IsBoundary);

                        // Constant-v edge of this surface: u comes from the returned parameter and
                        // v keeps its edge value.
                        if (bFoundLocalSolution)
                        {
                            aSolutionUV[0] = dBoundarySurf1Parameter;
                            aSolutionUV[1] = aSolutionUV[1];
                            aSolutionUV[2] = vBoundarySolution.x;
                            aSolutionUV[3] = vBoundarySolution.y;
                        }
                    }
                }

                if (!bFoundLocalSolution)
                {
                    // This surface is passed first here, so vBoundarySolution holds this surface's
                    // UV. On the other surface, the edge u stays and v comes from the returned
                    // parameter.
                    if (IwMath.AreSame(aSolutionUV[2], crOtherUVDomain.Min.x) || IwMath.AreSame(aSolutionUV[2], crOtherUVDomain.Max.x))
                    {
                        // Guess lies on surface boundary in U direction.

                        // Here we loop over the v parameter of the surfaces' uv domains where the
                        // u parameter is equal to the Guess parameters u value.
                        my_local_intersect_srf_bndry_crv(this,
                                                         crUVDomain,
                                                         crOtherSurface,
                                                         crOtherUVDomain,
                                                         IwSrfParamType.UDirection,
                                                         aSolutionUV[2],
                                                         dDistanceTolerance,
                                                         new IwVector2d(aSolutionUV[0], aSolutionUV[1]),
                                                         aSolutionUV[3],
                                                         cpOptPlaneNormal,
                                                         out bFoundLocalSolution,
                                                         ref vBoundarySolution,
                                                         out dBoundarySurf1Parameter,
                                                         out dBoundarySurf2Parameter,
                                                         out bSurf2IsBoundary);

                        if (bFoundLocalSolution)
                        {
                            aSolutionUV[0] = vBoundarySolution.x;
                            aSolutionUV[1] = vBoundarySolution.y;
                            aSolutionUV[2] = aSolutionUV[2];
                            aSolutionUV[3] = dBoundarySurf1Parameter;
                        }
                    }
                }

                // Constant-v edge of the other surface: its u comes from the returned parameter,
                // its v keeps the edge value, and this surface's UV comes from vBoundarySolution.
                if (!bFoundLocalSolution)
                {
                    if (IwMath.AreSame(aSolutionUV[3], crOtherUVDomain.Min.y) || IwMath.AreSame(aSolutionUV[3], crOtherUVDomain.Max.y))
                    {
                        // Guess lies on surface boundary in V direction.

                        // Here we loop over the u parameter of the surfaces' uv domains where the
                        // v parameter is equal to the Guess parameters v value.
                        my_local_intersect_srf_bndry_crv(this,
                                                         crUVDomain,
                                                         crOtherSurface,
                                                         crOtherUVDomain,
                                                         IwSrfParamType.VDirection,
                                                         aSolutionUV[3],
                                                         dDistanceTolerance,
                                                         new IwVector2d(aSolutionUV[0], aSolutionUV[1]),
                                                         aSolutionUV[2],
                                                         cpOptPlaneNormal,
                                                         out bFoundLocalSolution,
                                                         ref vBoundarySolution,
                                                         out dBoundarySurf1Parameter,
                                                         out dBoundarySurf2Parameter,
                                                         out bSurf2IsBoundary);

                        if (bFoundLocalSolution)
                        {
                            aSolutionUV[0] = vBoundarySolution.x;
                            aSolutionUV[1] = vBoundarySolution.y;
                            aSolutionUV[2] = dBoundarySurf1Parameter;
                            aSolutionUV[3] = aSolutionUV[3];
                        }
                    }
                }
            }

            // Near-tangent refinement. It runs only when the plane direction came from the normals
            // rather than from the caller.
            if (bFoundLocalSolution && bRemarkable)
            {
                IwVector2d vUV1 = new IwVector2d(aSolutionUV[0], aSolutionUV[1]);
                IwVector2d vUV2 = new IwVector2d(aSolutionUV[2], aSolutionUV[3]);

                IwVector3d vNormal1 = new IwVector3d();
                IwVector3d vNormal2 = new IwVector3d();

                EvaluateNormal(vUV1, true, true, out vNormal1);
                crOtherSurface.EvaluateNormal(vUV2, true, true, out vNormal2);

                double dAngle;
                // Angle between the normals at the found point. Under 3 degrees (PI/60) or over
                // 177 degrees counts as nearly tangent, where the plane-guided solve gives a
                // poorly placed point.
                vNormal1.AngleBetweenInRadians(vNormal2, out dAngle);

                double dThreeDegrees = Math.PI / 60.0;

                if (dAngle < dThreeDegrees || dAngle > (Math.PI - dThreeDegrees))
                {
                    IwSolution rSolutionInternal = new IwSolution();

                    bool bInternalLocalSolutionFound;

                    // A Minimize solve that starts from the found point, with both optional
                    // arguments left null.
                    LocalSurfaceSolve(crUVDomain,
                                      crOtherSurface,
                                      crOtherUVDomain,
                                      IwSolverOperationType.Minimize,
                                      dDistanceTolerance,
                                      null,
                                      null,
                                      vUV1,
                                      vUV2,
                                      out bInternalLocalSolutionFound,
                                      ref rSolutionInternal);

                    IwVector3d vPoint1 = new IwVector3d();
                    IwVector3d vPoint2 = new IwVector3d();

                    EvaluatePoint(vUV1, out vPoint1);
                    crOtherSurface.EvaluatePoint(vUV2, out vPoint2);

                    // The 3D gap at the current answer, which the Minimize result has to beat.
                    double dCurrentDistance = vPoint1.DistanceBetween(vPoint2);

                    // The internal solution's value is compared with that gap, and the internal
                    // solution replaces the answer only if its value is smaller.
                    if (bInternalLocalSolutionFound && rSolutionInternal.m_vStart.m_dSolutionValue < dCurrentDistance)
                    {
                        aSolutionUV[0] = rSolutionInternal.m_vStart[0];
                        aSolutionUV[1] = rSolutionInternal.m_vStart[1];
                        aSolutionUV[2] = rSolutionInternal.m_vStart[2];
                        aSolutionUV[3] = rSolutionInternal.m_vStart[3];
                    }
                }
            }

            // Final check: measure the 3D gap between the two answer points and, unless it is
            // already negligible, try to shrink it before the tolerance test.
            if (bFoundLocalSolution)
            {
                IwVector3d vPoint1 = new IwVector3d();
                IwVector3d vPoint2 = new IwVector3d();

                IwVector2d vSol1 = new IwVector2d(aSolutionUV[0], aSolutionUV[1]);

                EvaluatePoint(vSol1, out vPoint1);

                IwVector2d vSol2 = new IwVector2d(aSolutionUV[2], aSolutionUV[3]);

                crOtherSurface.EvaluatePoint(vSol2, out vPoint2);

                double dPointDistance = vPoint1.DistanceBetween(vPoint2);

                // The coincidence threshold grows with point size; for example, a MaxDimension of
                // 1000 gives 1e-12 * 1001, about 1e-9.
                double dCoincidentTol = 1.0e-12 * (1.0 + vPoint1.MaxDimension);

                if (dPointDistance > dCoincidentTol)
                {
                    IwVector2d vCompDistSurfUV = new IwVector2d(aSolutionUV[0], aSolutionUV[1]);
                    IwVector2d vCompDistOtherSurfUV = new IwVector2d(aSolutionUV[2], aSolutionUV[3]);

                    IwVector3d vCompDistNormal1 = new IwVector3d();
                    IwVector3d vCompDistNormal2 = new IwVector3d();

                    EvaluateNormal(vCompDistSurfUV, true, true, out vCompDistNormal1);
                    crOtherSurface.EvaluateNormal(vCompDistOtherSurfUV, true, true, out vCompDistNormal2);

                    double dCompDistAngle;
                    vCompDistNormal1.AngleBetweenInRadians(vCompDistNormal2, out dCompDistAngle);

                    double dCompDistThreeDegrees = Math.PI / 60.0;

                    // The extra solves run only when the surfaces are within 3 degrees of parallel
                    // or opposite at the answer. Otherwise the measured gap goes straight to the
                    // tolerance test.
                    if (dCompDistAngle < dCompDistThreeDegrees || dCompDistAngle > (Math.PI - dCompDistThreeDegrees))
                    {
                        double dCompDistConstant;

                        // Without a supplied normal, the plane direction is refreshed from the
                        // normals at the answer. If their product is too short, the direction from
                        // the start is kept. A supplied normal is always kept.
                        if (cpOptPlaneNormal == null)
                        {
                            IwVector3d vCompDistCross = vCompDistNormal1 * vCompDistNormal2;
                            if (vCompDistCross.LengthSquared() > 1e-6 * 1e-6 * 1e-6 * 1e-6 )
                            {
                                vPlaneDirection = vCompDistCross;
                            }
                        }
                        vPlaneDirection.Unitize();
                        // Chosen so that vPoint1·n plus this constant is zero, which puts vPoint1
                        // on the plane; for example, (1,2,3) with n (0,0,1) gives -3.
                        dCompDistConstant = -vPoint1.Dot(vPlaneDirection);

                        // Fresh domain, flags and start values for the second solver, built from
                        // the same domains and the current answer.
                        IwExtentNd rCompDistUVDomain = new IwExtentNd(4);
                        rCompDistUVDomain[0] = new IwExtent1d(crUVDomain.Min.x, crUVDomain.Max.x);
                        rCompDistUVDomain[1] = new IwExtent1d(crUVDomain.Min.y, crUVDomain.Max.y);
                        rCompDistUVDomain[2] = new IwExtent1d(crOtherUVDomain.Min.x, crOtherUVDomain.Max.x);
                        rCompDistUVDomain[3] = new IwExtent1d(crOtherUVDomain.Min.y, crOtherUVDomain.Max.y);

                        IwTArray<bool> CompDistParameterRange = new IwTArray<bool>(4, 4);
                        CompDistParameterRange[0] = false;
                        CompDistParameterRange[1] = false;
                        CompDistParameterRange[2] = false;
                        CompDistParameterRange[3] = false;

                        IwTArray<double> vCompDistGuess = new IwTArray<double>(4, 4);
                        vCompDistGuess[0] = vCompDistSurfUV.x;
                        vCompDistGuess[1] = vCompDistSurfUV.y;
                        vCompDistGuess[2] = vCompDistOtherSurfUV.x;
                        vCompDistGuess[3] = vCompDistOtherSurfUV.y;

                        IwTArray<double> aCompDistSolutionUV = new IwTArray<double>(4);
                        bool bFoundCompDistSolution;

                        // The second solver uses IwSSINormalizeENFO with the refreshed plane and
                        // the 1e-24 constant, and its boundary handler allows a count of 8.
                        IwLocalSolveNd rCompDistSolver = new IwLocalSolveNd(new IwSSINormalizeENFO(this,
                                                                                                   crOtherSurface,
                                                                                                   1.0e-6 * 1.0e-6 * 1.0e-6 * 1.0e-6,
                                                                                                   vPlaneDirection,
                                                                                                   dCompDistConstant),
                                                                             rCompDistUVDomain,
                                                                             CompDistParameterRange);

                        rCompDistSolver.SetBoundaryHandler(IwBoundaryHandlerType.TotalBoundaryHits, 8);
                        // The solve tolerance is a fixed 1e-6 here, not scaled from the distance
                        // tolerance.
                        rCompDistSolver.SolveIt(vCompDistGuess, 1.0e-6, out bFoundCompDistSolution, aCompDistSolutionUV);

                        if (bFoundCompDistSolution)
                        {
                            IwVector3d vCompDistPoint1 = new IwVector3d();
                            IwVector3d vCompDistPoint2 = new IwVector3d();

                            IwVector2d vCompDistSol1 = new IwVector2d(aCompDistSolutionUV[0], aCompDistSolutionUV[1]);

                            EvaluatePoint(vCompDistSol1, out vCompDistPoint1);

                            IwVector2d vCompDistSol2 = new IwVector2d(aCompDistSolutionUV[2], aCompDistSolutionUV[3]);

                            crOtherSurface.EvaluatePoint(vCompDistSol2, out vCompDistPoint2);

                            double dCompDistPointDistance = vCompDistPoint1.DistanceBetween(vCompDistPoint2);

                            // The second solver's answer is kept only if it brings the two points
                            // closer; dPointDistance tracks the best gap so far.
                            if (dCompDistPointDistance < dPointDistance)
                            {
                                dPointDistance = dCompDistPointDistance;
                                aSolutionUV[0] = aCompDistSolutionUV[0];
                                aSolutionUV[1] = aCompDistSolutionUV[1];
                                aSolutionUV[2] = aCompDistSolutionUV[2];
                                aSolutionUV[3] = aCompDistSolutionUV[3];
                            }
                        }

                        // Any remaining nonzero gap triggers a Normalize solve through
                        // LocalSurfaceSolve.
                        if (dPointDistance != 0.0)
                        {
                            IwSolution rSolutionInternal = new IwSolution();

                            // Starts from the answer as it stood before the second solver ran
                            // (vCompDistSurfUV and vCompDistOtherSurfUV). Its found flag lands in
                            // bFoundLocalSolution; the result below is judged by distance alone.
                            LocalSurfaceSolve(crUVDomain,
                                              crOtherSurface,
                                              crOtherUVDomain,
                                              IwSolverOperationType.Normalize,
                                              dDistanceTolerance,
                                              null,
                                              null,
                                              vCompDistSurfUV,
                                              vCompDistOtherSurfUV,
                                              out bFoundLocalSolution,
                                              ref rSolutionInternal);

                            IwVector3d vNormalizePoint1 = new IwVector3d();
                            IwVector3d vNormalizePoint2 = new IwVector3d();

                            // The result's start vector holds the four parameters in the same
                            // order as aSolutionUV.
                            IwVector2d vNormalizeSol1 = new IwVector2d(rSolutionInternal.m_vStart[0], rSolutionInternal.m_vStart[1]);

                            EvaluatePoint(vNormalizeSol1, out vNormalizePoint1);

                            IwVector2d vNormalizeSol2 = new IwVector2d(rSolutionInternal.m_vStart[2], rSolutionInternal.m_vStart[3]);

                            crOtherSurface.EvaluatePoint(vNormalizeSol2, out vNormalizePoint2);

                            double dNormalizePointDistance = vNormalizePoint1.DistanceBetween(vNormalizePoint2);

                            // Again, only a smaller gap replaces the answer and the tracked
                            // distance.
                            if (dNormalizePointDistance < dPointDistance)
                            {
                                dPointDistance = dNormalizePointDistance;
                                aSolutionUV[0] = rSolutionInternal.m_vStart[0];
                                aSolutionUV[1] = rSolutionInternal.m_vStart[1];
                                aSolutionUV[2] = rSolutionInternal.m_vStart[2];
                                aSolutionUV[3] = rSolutionInternal.m_vStart[3];
                            }
                        }
                    }
                }

                // Tolerance test on the best gap. With a tolerance of 1e-3, a gap of 4e-4 is
                // accepted, while 2e-3 is rejected, leaving rSolution untouched and rbFoundAnswer
                // false.
                if (dPointDistance < dDistanceTolerance)
                {
                    rbFoundAnswer = true;
                    // Stored as a single-value solution of four variables, with the gap as its
                    // value and the parameters in aSolutionUV order.
                    rSolution.m_lNumVariables = 4;
                    rSolution.m_eSolutionType = IwSolutionType.SingleValue;
                    rSolution.m_vStart.m_dSolutionValue = dPointDistance;
                    rSolution.m_vStart[0] = aSolutionUV[0];
                    rSolution.m_vStart[1] = aSolutionUV[1];
                    rSolution.m_vStart[2] = aSolutionUV[2];
                    rSolution.m_vStart[3] = aSolutionUV[3];
                }
            }
        }
    }
}
