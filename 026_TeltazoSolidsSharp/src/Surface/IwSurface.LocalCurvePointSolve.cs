namespace Teltazo.SolidsSharp.Surface
{
    using Core;
    using Curve;
    using Performance;
    using System;

    /// <summary>
    /// Surface class which supports C1 and limited C2 continuity queries. Points are evaluated with a mapping 
    /// of 2D parameteric space to 3D Cartesian space. Waffle intersectors and convergers are available to map
    /// 3D Cartesian space onto 2D parameteric space.
    /// </summary>
    public abstract partial class IwSurface : IwAObject
    {
        /// <summary>
        /// Given the guess parameters (u,v,t), find an intersection with the input curve. If an intersection does 
        /// not exist within the provided domain and tolerance an iteration error will occur.
        /// </summary>
        /// <param name="crUVDomain">(R) (u,v) domain.</param>
        /// <param name="crCurve">(R) Curve to intersect with.</param>
        /// <param name="crInterval">(R) Bounds for the t parameter.</param>
        /// <param name="dDistanceTolerance">(I) Point distance tolerance.</param>
        /// <param name="crUVGuess">(R) The guess for the (u,v) parameterization.</param>
        /// <param name="dTGuess">(R) The guess for the t parameterization.</param>
        /// <param name="rbFoundIntersection">(W) Found an intersection (true | false)</param>
        /// <param name="rUVFound">(W) Point on the surface. Valid if true.</param>
        /// <param name="rdTFound">(W) Parameterization on the curve. Valid if true.</param>
        /// <param name="rdDeviation">(W) Reports the found distance between point on surface and point on curve.</param>
        public virtual void LocalCurveIntersect(IwExtent2d crUVDomain, IwCurve crCurve, IwExtent1d crInterval, double dDistanceTolerance,
                                                 IwVector2d crUVGuess, double dTGuess, out bool rbFoundIntersection,
                                                 ref IwVector2d rUVFound, out double rdTFound, out double rdDeviation)
        {
            rbFoundIntersection = false;
            rdTFound = 0.0;
            rdDeviation = 0.0;
            
            // Initialize ENFO parameter limits and parameterization bounds
            //
            IwExtentNd vDomain = new IwExtentNd(3);
            IwTArray<bool> vbPeriodic = new IwTArray<bool>(3,3);
            IwTArray<double> vX = new IwTArray<double>(3,3);
            IwTArray<double> vAnswer = new IwTArray<double>(3);

            vDomain[0] = crInterval;
            vDomain[1] = new IwExtent1d(crUVDomain.Min.x, crUVDomain.Max.x);
            vDomain[2] = new IwExtent1d(crUVDomain.Min.y, crUVDomain.Max.y);

            vbPeriodic[0] = false;
            vbPeriodic[1] = false;
            vbPeriodic[2] = false;

            vX[0] = dTGuess;
            vX[1] = crUVGuess.x;
            vX[2] = crUVGuess.y;

            // The solver's unknown vector is ordered (t, u, v); vDomain, vbPeriodic and vX must
            // keep that same order, and vAnswer is read back as t = vAnswer[0], u = vAnswer[1], v
            // = vAnswer[2].
            IwLocalSolveNd vSolve = new IwLocalSolveNd(new IwCSIntersectENFO(crCurve, this, 1.0E-24), vDomain, vbPeriodic);
            vSolve.SetDesiredAccuracy(9.999999999999999E-18);
            vSolve.SetStepCuttingEnabled(true);
            vSolve.SetBoundaryHandler(IwBoundaryHandlerType.TotalBoundaryHits, 6);
            vSolve.SetMaximumItterations(40);

            bool bOK;
            // The solver stop tolerance is four times the caller's distance tolerance, so a
            // converged answer can still miss it. For example, with a tolerance of 0.001 the solve
            // stops at 0.004. The measured distance is tested against the tolerance itself further
            // down.
            vSolve.SolveIt(vX, dDistanceTolerance * 4.0, out bOK, vAnswer);

            // If the solve fails, the original guesses are kept, so the distance check and the
            // minimize fallback below still start from a defined (t, u, v).
            var t = dTGuess;
            var uv = crUVGuess;

            if (bOK)
            {
                t = vAnswer[0];
                uv = new IwVector2d(vAnswer[1], vAnswer[2]);
            }

            IwVector3d[] vPoint = new IwVector3d[2];
            IwVector3d vS2 = new IwVector3d();
            // Evaluate fills vPoint[0] with the curve point and vPoint[1] with the first
            // derivative, which is the tangent used in the perpendicularity test below.
            crCurve.Evaluate(t, 1, true, vPoint);
            EvaluatePoint(uv, out vS2);
            double dDistance = vPoint[0].DistanceBetween(vS2);
            IwVector3d vN2 = new IwVector3d();
            EvaluateNormal(uv, true, true, out vN2);

            // The tolerance grows with the size of the coordinates. For example, a surface point
            // whose largest coordinate is 1000 gives 1.0E-12 * 1001, or about 1.0E-9.
            var dTol = 1.0E-12 * (1.0 + vS2.MaxDimension);
            if (dDistance > dTol)
            {
                // peform the second solve when not normal
                //
                if (vN2.IsPerpendicularTo(vPoint[1], 5.0))
                {
                    bool bOK2;
                    IwSolution vSolution = new IwSolution();
                    LocalCurveSolve(crUVDomain, crCurve, crInterval, IwSolverOperationType.Minimize,
                                    dDistanceTolerance, null, null,
                                    uv, t, out bOK2, ref vSolution);
                    // The minimize result replaces the current answer only when it is strictly
                    // closer. The solution value holds a distance and m_vStart is ordered (t, u,
                    // v).
                    if (bOK2 && vSolution.m_vStart.m_dSolutionValue < dDistance)
                    {
                        dDistance = vSolution.m_vStart.m_dSolutionValue;
                        t = vSolution.m_vStart[0];
                        uv.x = vSolution.m_vStart[1];
                        uv.y = vSolution.m_vStart[2];
                    }
                }
            }

            // Only this final distance decides success. When it fails, rUVFound is left untouched
            // and rdTFound and rdDeviation stay at 0.
            if (dDistance < dDistanceTolerance)  // answer OK
            {
                rbFoundIntersection = true;
                rUVFound = uv;
                rdTFound = t;
                rdDeviation = dDistance;
            }
        }

        /// <summary>
        /// Find the uv and t solving an objective using the curve. The optional objectives maximize, minimize, and normalize
        /// may be provided. This is a very similar to the IwSurface::LocalCurveIntersect() function.
        /// </summary>
        /// <param name="crUVDomain">(R) The [umin->umax,vmin->vmax] domain to obey. If a solution does not exist on the boundary/domain this query will fail.</param>
        /// <param name="crCurve">(R) The curve to utilize in the intersection operation.</param>
        /// <param name="crInterval">(R) The t-parameter boundary to stay within.</param>
        /// <param name="eSolverOperation">(I) min/max/norm - use of supplied or found normal.</param>
        /// <param name="dDistanceTolerance">(I) This tolerance specifies when a solution is ok and used to stop the solver. It applies to both the planar distance and the difference between approaching normals - check sign.</param>
        /// <param name="cpdOptTargetDistance">(R) (Optional) Utilized by IwSolvetPlanesIterative(), IwSolveSSPIterative(), and IwSolveCCPIterative().</param>
        /// <param name="cpOptVectors">(R) (Optional) Utilized by IwSolveSSPIterative(), IwSolveCCPIterative(), and IwSolveCCIntersect().</param>
        /// <param name="crUVGuess">(R) The initial guess in (u,v) for the address of the solution. Local solvers provide starting guesses that can guarantee convergence.</param>
        /// <param name="dTGuess">(R) The initial guess in (t) for the address of the solution on the curve designated. Local solvers provide starting guesses that can guarantee convergence.</param>
        /// <param name="rbFoundAnswer">(O) Reports if a solution was found.</param>
        /// <param name="rSolution">(O) Filled by the solvers as the result.</param>
		public virtual void LocalCurveSolve(IwExtent2d crUVDomain, IwCurve crCurve, IwExtent1d crInterval, IwSolverOperationType eSolverOperation,
			                                double dDistanceTolerance, double? cpdOptTargetDistance, IwVector3d[] cpOptVectors, // optional normal vector to use for some operations
                                            IwVector2d crUVGuess, double dTGuess,
                                            out bool rbFoundAnswer, ref IwSolution rSolution)
        {
            rbFoundAnswer = false;

            // Every operation other than these four, including DirectedAtGivenDistance, fails the
            // assertion.
            IwAssert.IsTrue((eSolverOperation == IwSolverOperationType.Minimize ||
                eSolverOperation == IwSolverOperationType.Maximize ||
                eSolverOperation == IwSolverOperationType.SignedDirectedMinimize3D ||
                eSolverOperation == IwSolverOperationType.Normalize) );

            rbFoundAnswer = false;
            // SignedDirectedMinimize3D adds a fourth unknown with an almost unbounded range,
            // starting at 0. cpOptVectors[0] must be non-null here because it is dereferenced to
            // sign the result.
            if (eSolverOperation == IwSolverOperationType.SignedDirectedMinimize3D)
            {
                // Initialize ENFO parameter limits and parameterization bounds.
                //
                IwExtentNd vDomain = new IwExtentNd(4);
                IwTArray<bool> vbPeriodic = new IwTArray<bool>(4,4);
                IwTArray<double> vX = new IwTArray<double>(4,4);
                IwTArray<double> vAnswer = new IwTArray<double>(4);

                vDomain[0] = crInterval;
                vDomain[1] = new IwExtent1d(crUVDomain.Min.x, crUVDomain.Max.x);
                vDomain[2] = new IwExtent1d(crUVDomain.Min.y, crUVDomain.Max.y);
                vDomain[3] = new IwExtent1d(-1.7976931348623158E+307, 1.7976931348623158E+307);

                vbPeriodic[0] = false;
                vbPeriodic[1] = false;
                vbPeriodic[2] = false;
                vbPeriodic[3] = false;

                vX[0] = dTGuess;
                vX[1] = crUVGuess.x;
                vX[2] = crUVGuess.y;
                vX[3] = 0.0;

                IwLocalSolveNd vSolve = new IwLocalSolveNd(new IwCSNormalizeENFO(crCurve, this, eSolverOperation, dDistanceTolerance, cpOptVectors, 1.0E-24),
                    vDomain, vbPeriodic);
                vSolve.SetBoundaryHandler(IwBoundaryHandlerType.TotalBoundaryHits, 5);
                vSolve.SolveIt(vX, 1.0E-6, out bool bOK, vAnswer);
                if (!bOK)
                {
                    // A failure with OutOfBounds is still accepted, and the boundary answer is
                    // returned, for every operation except Normalize. Any other termination reason
                    // is reported as not found.
                    if (vSolve.m_eTerminationReason != IwTerminationReasonType.OutOfBounds || eSolverOperation == IwSolverOperationType.Normalize)
                    {
                        rbFoundAnswer = false;
                        return;        // if bOK false, then couldn't solve
                    }
                }

                rbFoundAnswer = true;

                IwVector3d vCrvPoint = new IwVector3d();
                IwVector3d vSurfacePoint = new IwVector3d();
                crCurve.EvaluatePoint(vAnswer[0], out vCrvPoint);
                IwVector2d vUV = new IwVector2d(vAnswer[1], vAnswer[2]);
                EvaluatePoint(vUV, out vSurfacePoint);
                var dPD = vCrvPoint.DistanceBetween(vSurfacePoint);

                // check direction
                var vDir = vSurfacePoint - vCrvPoint;
                // The distance is made negative when the surface point lies on the opposite side
                // of cpOptVectors[0] from the curve point.
                if (vDir.Dot(cpOptVectors[0]) < 0.0)
                    dPD = -dPD;

                rSolution.m_eSolutionType = IwSolutionType.SingleValue;
                rSolution.m_vStart.m_dSolutionValue = dPD;
                // Only t, u and v are copied to the solution; the fourth solver variable is
                // dropped.
                rSolution.m_vStart[0] = vAnswer[0];
                rSolution.m_vStart[1] = vAnswer[1];
                rSolution.m_vStart[2] = vAnswer[2];
            }
            else
            {
                // Initialize ENFO parameter limits and parameterization bounds.
                //
                IwExtentNd vDomain = new IwExtentNd(3);
                vDomain[0] = crInterval;
                vDomain[1] = new IwExtent1d(crUVDomain.Min.x, crUVDomain.Max.x);
                vDomain[2] = new IwExtent1d(crUVDomain.Min.y, crUVDomain.Max.y);

                IwTArray<bool> vbPeriodic = new IwTArray<bool>(3,3);
                vbPeriodic[0] = false;
                vbPeriodic[1] = false;
                vbPeriodic[2] = false;

                IwTArray<double> vX = new IwTArray<double>(3,3);
                vX[0] = dTGuess;
                vX[1] = crUVGuess.x;
                vX[2] = crUVGuess.y;

                IwTArray<double> vAnswer = new IwTArray<double>(3);

                IwLocalSolveNd vSolve = new IwLocalSolveNd(new IwCSNormalizeENFO(crCurve, this, eSolverOperation, dDistanceTolerance, cpOptVectors, 1.0E-24),
                    vDomain, vbPeriodic);
                vSolve.SetBoundaryHandler(IwBoundaryHandlerType.TotalBoundaryHits, 5);
                // Same stop tolerance and OutOfBounds acceptance as the signed branch. The result
                // here is an unsigned distance.
                vSolve.SolveIt(vX, 1.0E-6, out bool bOK, vAnswer);
                if (!bOK)
                {
                    if (vSolve.m_eTerminationReason != IwTerminationReasonType.OutOfBounds || eSolverOperation == IwSolverOperationType.Normalize)
                    {
                        rbFoundAnswer = false;

                        return;        // if bOK false, then couldn't solve
                    }
                }

                rbFoundAnswer = true;
                rSolution.m_eSolutionType = IwSolutionType.SingleValue;

                IwVector3d vCrvPoint = new IwVector3d();
                crCurve.EvaluatePoint(vAnswer[0], out vCrvPoint);

                IwVector3d vSPoint = new IwVector3d();
                IwVector2d vSUV = new IwVector2d(vAnswer[1], vAnswer[2]);
                EvaluatePoint(vSUV, out vSPoint);

                double dDistance = vCrvPoint.DistanceBetween(vSPoint);

                rSolution.m_vStart[0] = vAnswer[0];
                rSolution.m_vStart[1] = vAnswer[1];
                rSolution.m_vStart[2] = vAnswer[2];
                rSolution.m_vStart.m_dSolutionValue = dDistance;
            }
        }

        /// <summary>
        /// This function intersects a world-space line with the surface.
        /// </summary>
        /// <param name="crUVDomain">(R) The [umin->umax,vmin->vmax] domain to obey. If a solution does not exist on the boundary/domain this query will fail.</param>
        /// <param name="crLinePoint">(R) A point on the line to use for the intersection test.</param>
        /// <param name="crLineVector">(R) The vector of the line and the direction to use for the intersection test.</param>
        /// <param name="crInterval">(R) The t-parameter boundary to stay within.</param>
        /// <param name="dDistanceTolerance">(I) This is the planar distance between the point on the surface and the point on the line.</param>
        /// <param name="dAccuracyTolerance">(I) This is the convergence tolerance for relative to zero.</param>
        /// <param name="crUVGuess">(R) The initial guess in (u,v) for the address of the solution. Local solvers provide starting guesses that can guarantee convergence.</param>
        /// <param name="rbFoundIntersection">(W) Reports if a solution was found. If true the other output data is valid.</param>
        /// <param name="rUVFound">(W) The found (u,v) location on the surface.</param>
        /// <param name="rdTFound">(W) The found t-parameter location on the line.</param>
        /// <param name="rdDeviation">(W) The world-space distance between the two solutions.</param>
        /// <param name="rPoint">(W) The found world-space location on the surface.</param>
        /// <param name="rNormal">(W) The found world-space normal on the surface.</param>
		public virtual void LocalLineIntersect
		(
			IwExtent2d crUVDomain,
			IwVector3d crLinePoint,
			IwVector3d crLineVector,
			IwExtent1d crInterval,
			double dDistanceTolerance,
			double dAccuracyTolerance,
			IwVector2d crUVGuess,
			out bool rbFoundIntersection,
			ref IwVector2d rUVFound, 
			out double rdTFound, 
			out double rdDeviation,
			out IwVector3d rPoint, 
			out IwVector3d rNormal
		)
        {
            rPoint = rNormal = new IwVector3d();
            rbFoundIntersection = false;
            rdTFound = 0.0;
            rdDeviation = 0.0;

            // A line direction shorter than 1.0e-6 cannot define the line, so it is rejected by
            // assertion.
            if (crLineVector.LengthSquared() < 1.0e-24)
                IwAssert.Fails();

            // Initialize.
            //
            var uv = crUVDomain.ClampPoint2d(crUVGuess);
            var dAccuracySquared = dAccuracyTolerance * dAccuracyTolerance;
            var ad = new IwVector3d[2, 2];
            // In ad, [0,0] holds the point, [0,1] the u derivative and [1,0] the v derivative, as
            // the next three lines read them.
            Evaluate(uv, 1, 1, true, true, true, ad);
            var vDu = ad[0, 1];
            var vDv = ad[1, 0];
            var vPoint = ad[0, 0];

            IwGeometryUtilities.LineClosestPoint(crLinePoint, crLineVector, vPoint, out var t);
            var tGuess = t = crInterval.ClampValue(t);
            // This starts as an effectively infinite previous value, so the stall test cannot fire
            // on the first pass.
            var oldt = 1.7976931348623158E+307;
            // The normal comes from the cross product of the partials. If that product is
            // degenerate (squared length below 1.0e-24), the surface's own normal evaluation is
            // used instead.
            var vNorm = vDv * vDu;
            if (vNorm.LengthSquared() < 1.0e-24)
                EvaluateNormal(uv, true, true, out vNorm);
            var iBoundaryHits = 0;
            // This is the containment tolerance for the domain, scaled by the size of the domain
            // corners.
            var dDoubleTol = 1.0E-12 * (1.0 + crUVDomain.Max.MaxDimension + crUVDomain.Min.MaxDimension);
            for (var i = 0; i < 100; ++i)
            {
                var vLinePoint = crLinePoint + t * crLineVector;
                var dist2 = vPoint.DistanceBetweenSquared(vLinePoint);
                if (dist2 < dAccuracySquared)
                {
                    rbFoundIntersection = true;
                    rUVFound = uv;
                    rdTFound = t;
                    rdDeviation = IwMath.Sqrt(dist2);
                    rPoint = vPoint;
                    rNormal = vNorm;

                    return;
                }

                // The loop gives up when the squared distance stops improving after the first
                // three iterations, and falls through to the curve solver below.
                if ((dist2 >= oldt) && (i > 2))
                    break;		// hopeless

                // Each step intersects the line with the tangent plane at the current point. A
                // line parallel to that plane ends the loop.
                if (!IwGeometryUtilities.LinePlaneIntersect(crLinePoint, crLineVector, vPoint, vNorm, out t, out bool bParallel) || bParallel)
                    break;
                
                var vPl = crLinePoint + t * crLineVector;

                var vUV = new IwVector2d();
                // The plane hit is projected onto the two partial-derivative lines to get a (du,
                // dv) step. Its x comes from the vDv line and its y from the vDu line, in that
                // order.
                IwGeometryUtilities.LineClosestPoint(vPoint, vDv, vPl, out vUV.x);
                IwGeometryUtilities.LineClosestPoint(vPoint, vDu, vPl, out vUV.y);

                uv += vUV;
                // Three boundary hits in a row return with nothing found and skip the curve
                // fallback. Any step that lands inside the domain resets the count.
                if (!crUVDomain.ContainsPoint2d(uv, dDoubleTol))
                {
                    iBoundaryHits++;
                    if (iBoundaryHits == 3)
                        return;
                    uv = crUVDomain.ClampPoint2d(uv);
                }
                else
                {
                    iBoundaryHits = 0;
                }

                Evaluate(uv, 1, 1, true, true, true, ad);
                vDu = ad[0, 1];
                vDv = ad[1, 0];
                vPoint = ad[0, 0];
                vNorm = vDv * vDu;
                if (vNorm.LengthSquared() < 1.0e-24)
                    EvaluateNormal(uv, true, true, out vNorm);
            }

            // prepare for second solve
            //
            var vCurve = new IwLine(crLinePoint, crLineVector, 3);
            LocalCurveIntersect(crUVDomain, vCurve, crInterval, dDistanceTolerance, uv, t, out rbFoundIntersection, ref rUVFound, out rdTFound, out rdDeviation);
            if (!rbFoundIntersection)
                LocalCurveIntersect(crUVDomain, vCurve, crInterval, dDistanceTolerance, crUVGuess, tGuess, 
                    out rbFoundIntersection, ref rUVFound, out rdTFound, out rdDeviation);

            if (rbFoundIntersection)
            {
                // Point and normal are evaluated again at the found (u,v), because the fallback
                // does not return them.
                EvaluatePoint(rUVFound, out rPoint);
                EvaluateNormal(rUVFound, true, true, out rNormal);
            }
        }

        /// <summary>
        /// This function is used to find the (u,v) on the surface to min, max, or normal to the point. 
        /// </summary>
        /// <param name="crUVDomain">(R) The [umin->umax,vmin->vmax] domain to obey. If a solution does not exist on the boundary/domain this query will fail.</param>
        /// <param name="eSolverOperation">(R) minimize, maximize, or normalize.</param>
        /// <param name="crTestPoint">(R) The point in 3D space. This point is compared against the evaluated point on the surface.</param>
        /// <param name="crUVGuess">(R) The initial guess for the point on the surface in (u,v).</param>
        /// <param name="rbFoundAnswer">(O) Reports if a solution was found.</param>
        /// <param name="rSolution">(O) A solution structure holding the desired (u,v) at the point on the surface matching the testpoint.</param>
        public virtual void LocalPointSolve(IwExtent2d crUVDomain, IwSolverOperationType eSolverOperation, IwVector3d crTestPoint, IwVector2d crUVGuess,
                                             out bool rbFoundAnswer, ref IwSolution rSolution)
        {
            // This overload passes no target distance and no vector, so DirectedAtGivenDistance
            // cannot be used through it.
            LocalPointSolve(crUVDomain, eSolverOperation, crTestPoint, crUVGuess, null, null, out rbFoundAnswer, ref rSolution);
        }

        /// <summary>
        /// This function is used to find the (u,v) on the surface to min, max, or normal to the point. The direct at given distance 
        /// operation requires the target distance and the direction along a vector of that surface that is going to hit that point. 
        /// For example, if your test point is 10.0 away from the surface and you know the direction to the surface that is approaching 
        /// your point, then the operation would use that information to find the (u,v) on the surface by following the approaching 
        /// surface that intersects with your point and calling that a solution.
        /// </summary>
        /// <param name="crUVDomain">(R) The [umin->umax,vmin->vmax] domain to obey. If a solution does not exist on the boundary/domain this query will fail.</param>
        /// <param name="eSolverOperation">(R) minimize, maximize, or normalize.</param>
        /// <param name="crTestPoint">(R) The point in 3D space. This point is compared against the evaluated point on the surface.</param>
        /// <param name="crUVGuess">(R) The initial guess for the point on the surface in (u,v).</param>
        /// <param name="cpdOptTargetDistance">(R) (Optional) If eOperatorType is IW_SO_DIRECTED_AT_GIVEN_DISTANCE then a target distance is expected to travel along the direction.</param>
        /// <param name="cpOptVector">(R) (Optional) If eOperatorType is IW_SO_DIRECTED_AT_GIVEN_DISTANCE then the vector to use to hit the test point.</param>
        /// <param name="rbFoundAnswer">(O) Reports if a solution was found.</param>
        /// <param name="rSolution">(O) A solution structure holding the desired (u,v) at the point on the surface matching the testpoint.</param>
        public virtual void LocalPointSolve(IwExtent2d crUVDomain, IwSolverOperationType eSolverOperation, IwVector3d crTestPoint, IwVector2d crUVGuess,
                                             double? cpdOptTargetDistance, IwVector3d? cpOptVector,
                                             out bool rbFoundAnswer, ref IwSolution rSolution)
        {
            IwAssert.IsTrue(eSolverOperation == IwSolverOperationType.Minimize ||
                eSolverOperation == IwSolverOperationType.Maximize ||
                eSolverOperation == IwSolverOperationType.Normalize ||
                eSolverOperation == IwSolverOperationType.NormalizeWithoutDerivatives ||
                eSolverOperation == IwSolverOperationType.DirectedAtGivenDistance);
            // The solver objects are created once per thread and cached in fields, then reused on
            // every call.
            if (s_solveDomain == null)
            {
                s_solveDomain = new IwExtentNd(2);
                s_solvePeriodic = new IwTArray<bool>(2,2);
                s_aSolveGuess = new IwTArray<double>(2,2);
                s_aSolveResult = new IwTArray<double>(2);
                s_normalENFO = new IwFindPSNormalENFO();
                s_localSolveNd = new IwLocalSolveNd();
            }

            var vY = s_aSolveResult;

            if (eSolverOperation == IwSolverOperationType.NormalizeWithoutDerivatives)
            {
                // Our standard solver cannot be used to perform this type of Normalize solution because
                // it requires first and second derivatives, and not all surfaces provide this information.
                //
                rbFoundAnswer = false;
                var uv = crUVGuess;
                var nCount = 0;

                EvaluatePoint(uv, out var vPoint);
                // The bail tolerance is squared because it is compared against a squared distance.
                // For a largest coordinate of 9, the tolerance is 1.0E-11, so its square is
                // 1.0E-22.
                var dSquaredBailTolerance = 1.0E-12 * (1.0 + vPoint.MaxDimension);
                dSquaredBailTolerance *= dSquaredBailTolerance;
                var vDropPoint = new IwVector2d();
                for (var i = 0; i < 100; ++i)
                {
                    DropPointToTangentPlane(uv, true, true, crTestPoint, out vDropPoint);
                    // The drop point is clamped every time. The loop stops after the fourth
                    // out-of-domain drop in total, because nCount is never reset.
                    if (!crUVDomain.ContainsPoint2d(vDropPoint))
                    {
                        nCount++;
                        if (nCount == 4)
                            break;
                    }
                    uv = crUVDomain.ClampPoint2d(vDropPoint);

                    EvaluatePoint(uv, out var vNewPt);
                    if (vNewPt.DistanceBetweenSquared(vPoint) < dSquaredBailTolerance)
                    {
                        // Jumping i to 98 leaves at most one more iteration for refinement once
                        // the step has become tiny.
                        if (i < 98)
                            i = 98;  // this makes sure that we have at least one trip to get some level of refinement for an answer
                        rbFoundAnswer = true;
                    }
                    vPoint = vNewPt;
                }

                // When this branch is not found, rSolution is left unchanged.
                if (rbFoundAnswer == false)
                    return;

                rSolution.m_eSolutionType = IwSolutionType.SingleValue;
                rSolution.m_vStart.m_dSolutionValue = vPoint.DistanceBetween(crTestPoint);

                // return the final (u,v) value
                rSolution.m_vStart[0] = uv.x;
                rSolution.m_vStart[1] = uv.y;
            }
            else
            {
                var vDomain = s_solveDomain;
                var vbPeriodic = s_solvePeriodic;
                var vX = s_aSolveGuess;

                // Initialize ENFO parameter limits and parameterization bounds.
                //
                rbFoundAnswer = false;
                vDomain[0] = new IwExtent1d(crUVDomain.Min.x, crUVDomain.Max.x);
                vDomain[1] = new IwExtent1d(crUVDomain.Min.y, crUVDomain.Max.y);

                // Unlike the other solvers here, this one honours the surface's periodicity in u
                // and v.
                vbPeriodic[0] = PeriodicUVDomain.IsPeriodicU;
                vbPeriodic[1] = PeriodicUVDomain.IsPeriodicV;

                vX[0] = crUVGuess.x;
                vX[1] = crUVGuess.y;

                IwEvalNFunctionsObject vENFO = null;
                if (eSolverOperation == IwSolverOperationType.DirectedAtGivenDistance)
                {
                    // DirectedAtGivenDistance needs both the target distance and the vector. The
                    // assertions check for them before .Value is read.
                    IwAssert.IsTrue(cpdOptTargetDistance != null);
                    IwAssert.IsTrue(cpOptVector != null);
                    vENFO = new IwFindPSDirectedDistanceENFO();
                    (vENFO as IwFindPSDirectedDistanceENFO).Init(crTestPoint, crUVGuess, this, 1.0E-24, cpdOptTargetDistance.Value, cpOptVector.Value);
                }
                else
                {
                    vENFO = s_normalENFO;
                    (vENFO as IwFindPSNormalENFO).Init(crTestPoint, this, 1.0E-24, eSolverOperation);
                }

                var vSolve = s_localSolveNd;
                vSolve.Init(vENFO, vDomain, vbPeriodic);
                vSolve.SetBoundaryHandler(IwBoundaryHandlerType.TotalBoundaryHits, 3);

                // Minimum tolerance should never be smaller than that of the connected surface. We would like to 
                // replace this magic number.
                //
                var dTol = Math.Max(1.0E-6 * (1.0 + crTestPoint.MaxDimension), 9.999999999999999E-05);
                vSolve.SolveIt(vX, dTol, out bool bOK, vY);
                rbFoundAnswer = true;

                // OutOfBounds failures are kept as boundary answers, except for Normalize.
                if (!bOK)       // if bOK false, then couldn't solve
                {
                    //  If out-of-bounds, we want to clamp our (u,v) solution to the bounds of this surface.  This
                    //  happens for SSP and CSSSolver.  But not minimize.

                    if (vSolve.m_eTerminationReason != IwTerminationReasonType.OutOfBounds || 
                        eSolverOperation == IwSolverOperationType.Normalize)
                    {
                        rbFoundAnswer = false;
                        return;
                    }
                }

                rSolution.m_eSolutionType = IwSolutionType.SingleValue;
                IwVector3d vResultPoint = new IwVector3d();

                var vUV = new IwVector2d(vY[0], vY[1]);
                EvaluatePoint(vUV, out vResultPoint);
                rSolution.m_vStart.m_dSolutionValue = vResultPoint.DistanceBetween(crTestPoint);

                // return the final (u,v) value
                rSolution.m_vStart[0] = vY[0];
                rSolution.m_vStart[1] = vY[1];
            }
        }

        /// <summary>
        /// Given the guess parameters (u1,v2,u2,v2), find an intersection with two surfaces and a target plane. (minimize distance to target plane and between two points) 
        /// If an intersection does not exist within the provided domain and tolerance, and iteration error will occur.
        /// </summary>
        /// <param name="crUVDomain">(R) (u,v) domain.</param>
        /// <param name="crOtherSurface">(R) Surface to intersect with.</param>
        /// <param name="crOtherUVDomain">(R) (u,v) domain.</param>
        /// <param name="dDistanceTolerance">(I) Point distance tolerance.</param>
        /// <param name="crUVGuess">(R) The guess for the (u,v) parameterization of this surface.</param>
        /// <param name="crOtherUVGuess">(R) The guess for the (u,v) parameterization of the other surface.</param>
        /// <param name="crPlaneOrigin">(R) The origin of the target plane.</param>
        /// <param name="crPlaneNormal">(R) The normal of the target plane.</param>
        /// <param name="rbFoundAnswer">(W) Found an intersection (true | false)</param>
        /// <param name="rSolution">(W) Point on the surface. Valid if true.</param>
        public void LocalPlaneSurfaceIntersect(IwExtent2d crUVDomain, IwSurface crOtherSurface, IwExtent2d crOtherUVDomain,
                                                double dDistanceTolerance, IwVector2d crUVGuess, IwVector2d crOtherUVGuess,
                                                IwVector3d crPlaneOrigin, IwVector3d crPlaneNormal,
                                                out bool rbFoundAnswer, ref IwSolution rSolution)
        {
            const int iMaxBHits = 3;
            const double dIW_SOLVESSP_INITACC = 1.0E-24;

            rbFoundAnswer = false;
            var vAnswer = new IwTArray<double>(4);
            var bOK = false;
            // The other surface is always treated as non-periodic, and all four parameters here
            // are bounded without wrapping.
            var bOtherSurfacePeriodic = false;

            // Initialize ENFO parameter limits and parameterization bounds.
            //
            var vDomain = new IwExtentNd(4);
            vDomain[0] = new IwExtent1d(crUVDomain.Min.x, crUVDomain.Max.x);
            vDomain[1] = new IwExtent1d(crUVDomain.Min.y, crUVDomain.Max.y);
            vDomain[2] = new IwExtent1d(crOtherUVDomain.Min.x, crOtherUVDomain.Max.x);
            vDomain[3] = new IwExtent1d(crOtherUVDomain.Min.y, crOtherUVDomain.Max.y);

            var vbPeriodic = new IwTArray<bool>(4,4);
            vbPeriodic[0] = false;
            vbPeriodic[1] = false;
            vbPeriodic[2] = false;
            vbPeriodic[3] = false;

            var vX = new IwTArray<double>(4,4);
            vX[0] = crUVGuess.x;
            vX[1] = crUVGuess.y;
            vX[2] = crOtherUVGuess.x;
            vX[3] = crOtherUVGuess.y;

            // The plane normal is unitized before the plane is built.
            crPlaneNormal.Unitize();
            var vPlane = new IwBSPlane(crPlaneOrigin, crPlaneNormal);
            // For example, a tolerance of 0.01 becomes 1.0E-4, which squares to 1.0E-8.
            var dSquaredTol = dDistanceTolerance / 100.0;
            dSquaredTol *= dSquaredTol;
            var vSolve = new IwLocalSolveNd(new IwSSPIntersectENFO(this, crOtherSurface, bOtherSurfacePeriodic, vPlane,
                                                                         dSquaredTol),
                                               vDomain, vbPeriodic);

            vSolve.SetDesiredAccuracy(dIW_SOLVESSP_INITACC);
            vSolve.SetBoundaryHandler(IwBoundaryHandlerType.TotalBoundaryHits, iMaxBHits);
            vSolve.SetMaximumItterations(20);

            // Solve for an intersection point.
            vSolve.SolveIt(vX, dDistanceTolerance * 4.0, out bOK, vAnswer);
            if (bOK)  // if bOK false, then couldn't solve
            {
                IwVector3d vPointThis = new IwVector3d();
                IwVector3d vPointOther = new IwVector3d();

                var vUVSolOne = new IwVector2d(vAnswer[0], vAnswer[1]);
                EvaluatePoint(vUVSolOne, out vPointThis);

                var vUVSolTwo = new IwVector2d(vAnswer[2], vAnswer[3]);
                crOtherSurface.EvaluatePoint(vUVSolTwo, out vPointOther);

                var dDistance = vPointThis.DistanceBetween(vPointOther);
                if (dDistance < dDistanceTolerance)  // answer OK
                {
                    rbFoundAnswer = true;

                    // The answer is ordered (u, v) on this surface, then (u, v) on the other
                    // surface. When nothing is found, rSolution is left untouched.
                    rSolution.m_lNumVariables = 4;
                    rSolution.m_eSolutionType = IwSolutionType.SingleValue;
                    rSolution.m_vStart.m_dSolutionValue = dDistance;
                    rSolution.m_vStart[0] = vAnswer[0];
                    rSolution.m_vStart[1] = vAnswer[1];
                    rSolution.m_vStart[2] = vAnswer[2];
                    rSolution.m_vStart[3] = vAnswer[3];
                }

            }
        }
    }
}
