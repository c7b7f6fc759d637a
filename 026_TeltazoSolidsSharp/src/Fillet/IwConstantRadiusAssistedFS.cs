/*
 * Extends the constant-radius solver with plane-constrained point solves. Each method builds the
 * plane n·x + dDis = 0 and runs a bounded local solve over both surfaces' UV and any extra
 * unknowns. If that fails, it retries once with plane adjustments enabled, then copies the
 * solution into an intersection point. GuessPointOnPlaneSolve starts from UV guesses on both
 * surfaces. PointOnPlaneSolve starts from surface 1's UV only, passes a null second surface to
 * LoadInitialValues for the rest, and afterwards also fills in surface points, partials and unit
 * normals.
 */
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Fillet;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;

namespace Teltazo.SolidsSharp.Fillet
{
	/// <summary>
	/// IwConstantRadiusAssistedFS calculates 'exact' constant radius fillets given an edgeuse and an initial
	/// approximation surface.
	/// </summary>
	public class IwConstantRadiusAssistedFS : IwConstantRadiusFS
	{
		/// <summary>
		/// The radii are forwarded in the order the base constructor takes them: first radius, then
		/// edgeuse, then second radius.
		/// </summary>
		public IwConstantRadiusAssistedFS(double dApproximationTol, double dAngleTolerance, double dTangencyTolerance, double dFilletRadius1, double dFilletRadius2, IwEdgeuse pEdgeuse)
	    : base(dApproximationTol, dAngleTolerance, dTangencyTolerance,dFilletRadius1,pEdgeuse, dFilletRadius2) { }

        public override IwFilletSolverType SolverType
        {
            get
            {
                return IwFilletSolverType.ConstRadiusAssisted;
            }
        }

        /// <summary>
        /// GuessPointOnPlaneSolve a very robust method of sphereical fillet calculation is to 'guess' at a hole by
        /// snapping an initial sphere near it.
        /// </summary>
        /// <param name="crPlaneOrig">IN</param>
        /// <param name="crPlaneNormal">IN</param>
        /// <param name="crUVDomain1">IN</param>
        /// <param name="crUVDomain2">IN</param>
        /// <param name="rUV1">Approximate center of solution</param>
        /// <param name="rUV2">Approximate center of solution</param>
        /// <param name="rbFoundSolution">OUT If a solution is found, answer will be flipped to true</param>
        /// <param name="rTsectPnt">OUT If a solution is found, this will be filled in</param>
        public void GuessPointOnPlaneSolve(IwVector3d crPlaneOrig, IwVector3d crPlaneNormal, IwExtent2d crUVDomain1,
            IwExtent2d crUVDomain2, IwVector2d rUV1, IwVector2d rUV2, bool rbFoundSolution, IwTsectPnt rTsectPnt)
        {
            // The intervals are sized by GetJacobianSize(), but only the four UV slots are bounded
            // here, from the two given domains.
            IwExtentNd crIntervals = new IwExtentNd(GetJacobianSize());
            crIntervals[0] = new IwExtent1d(crUVDomain1.Min.x, crUVDomain1.Max.x);
            crIntervals[1] = new IwExtent1d(crUVDomain1.Min.y, crUVDomain1.Max.y);

            crIntervals[2] = new IwExtent1d(crUVDomain2.Min.x, crUVDomain2.Max.x);
            crIntervals[3] = new IwExtent1d(crUVDomain2.Min.y, crUVDomain2.Max.y);

            // There are four non-periodic flags and four guesses, one per UV unknown: surface 1
            // occupies slots 0–1 and surface 2 slots 2–3.
            IwTArray<bool> rPeriodicities = new IwTArray<bool>(16);
            rPeriodicities.Add(false);
            rPeriodicities.Add(false);
            rPeriodicities.Add(false);
            rPeriodicities.Add(false);

            IwTArray<double> rGuessT = new IwTArray<double>(16);
            rGuessT.Add(rUV1.x);
            rGuessT.Add(rUV1.y);
            rGuessT.Add(rUV2.x);
            rGuessT.Add(rUV2.y);

            IwSurface rpSurface1 = m_pSurfaces[0];
            IwSurface rpSurface2 = m_pSurfaces[1];

            int lSurface1Index = 0;
            int rlSurface2Index = 2;

            IwTArray<double> crX = new IwTArray<double>(16);

            // The plane is n·x + dDis = 0. For example, origin (0,0,5) with normal (0,0,1) gives
            // dDis = −5, so points with z = 5 lie on it.
            double dDis = (-crPlaneOrig.Dot(crPlaneNormal));

            IwGuessSphereSolveENFO solver = new IwGuessSphereSolveENFO(crPlaneNormal, dDis, this);

            IwLocalSolveNd localsolve = new IwLocalSolveNd(solver, crIntervals, rPeriodicities);

            //**** local solver properties
            localsolve.SetDesiredAccuracy(1.0e-24);
            // The local solve is configured for a 1.0e-24 accuracy, at most 8 total boundary hits
            // and 30 iterations.
            localsolve.SetBoundaryHandler(IwBoundaryHandlerType.TotalBoundaryHits, 8);
            localsolve.SetMaximumItterations(30);

            localsolve.SolveIt(rGuessT, m_dApproximationTol, out rbFoundSolution, crX);

            // Try another guess....
            if (!rbFoundSolution)
            {
                // The retry starts from the same guess with the same local solver, differing only
                // in that plane adjustments are switched on.
                solver.SetPlaneAdjusts(true);
                localsolve.SolveIt(rGuessT, m_dApproximationTol, out rbFoundSolution, crX);
            }

            if (rbFoundSolution)
            {
                //**** set things
                rTsectPnt.m_vUVCurvePV[0, 0].x = crX[lSurface1Index];
                // Slots 0–3 of the solution are the two UV pairs; every slot from 4 onward is
                // copied to the user doubles in order. For example, a crX of size 6 fills
                // m_adUserDoubles[0] and [1].
                rTsectPnt.m_vUVCurvePV[0, 0].y = crX[lSurface1Index + 1];
                rTsectPnt.m_vUVCurvePV[1, 0].x = crX[rlSurface2Index];
                rTsectPnt.m_vUVCurvePV[1, 0].y = crX[rlSurface2Index + 1];

                int lTemp = 4;
                for (; lTemp < crX.Size; lTemp++)
                {
                    rTsectPnt.m_adUserDoubles[lTemp - 4] = crX[lTemp];	// first user double is Z position
                }

            }
        }

        /// <summary>
        /// PointOnPlaneSolve given the parameters specifying a plane (origin and normal), this method will fill
        /// in the intersection point data in rTsectPnt.
        /// </summary>
        /// <param name="crPlaneOrig"></param>
        /// <param name="crPlaneNormal"></param>
        /// <param name="crUVDomain1"></param>
        /// <param name="crUVDomain2"></param>
        /// <param name="rUV1"></param>
        /// <param name="rUV2"></param>
        /// <param name="rbFoundSolution"></param>
        /// <param name="rTsectPnt"></param>
        public override void PointOnPlaneSolve(IwVector3d crPlaneOrig, IwVector3d crPlaneNormal,
             IwExtent2d crUVDomain1, IwExtent2d crUVDomain2, IwVector2d rUV1, IwVector2d rUV2, out bool rbFoundSolution,
            IwTsectPnt rTsectPnt)
        {
            IwExtentNd crIntervals = new IwExtentNd(GetJacobianSize());
            crIntervals[0] = new IwExtent1d(crUVDomain1.Min.x, crUVDomain1.Max.x);
            crIntervals[1] = new IwExtent1d(crUVDomain1.Min.y, crUVDomain1.Max.y);

            crIntervals[2] = new IwExtent1d(crUVDomain2.Min.x, crUVDomain2.Max.x);
            crIntervals[3] = new IwExtent1d(crUVDomain2.Min.y, crUVDomain2.Max.y);

            // Only surface 1's two periodicity flags and guesses are preset; LoadInitialValues
            // appends whatever further slots it sets up.
            IwTArray<bool> rPeriodicities = new IwTArray<bool>(16);
            rPeriodicities.Add(false);
            rPeriodicities.Add(false);

            IwTArray<double> rGuessT = new IwTArray<double>(16);
            rGuessT.Add(rUV1.x);
            rGuessT.Add(rUV1.y);

            IwSurface rpSurface1 = m_pSurfaces[0];
            IwSurface rpSurface2 = null;

            // rlSurface2Index (2) is passed as the variable count, and lSurface2Index receives
            // where surface 2's UV pair lands. Rail 0 with a null second surface asks
            // LoadInitialValues to choose and seed that surface.
            int rlSurface2Index = 2;
            int lSurface1Index = 0;
            int lSurface2Index, lRailIndex;

            lSurface2Index = lRailIndex = 0;
            LoadInitialValues(rlSurface2Index, lRailIndex, rpSurface1, lSurface1Index, ref rpSurface2, ref lSurface2Index,
            crIntervals, rPeriodicities, rGuessT);

            IwTArray<double> crX = new IwTArray<double>(16);

            double dDis = (-crPlaneOrig.Dot(crPlaneNormal));

            // Create solver.
            IwFilletSphereSolveENFO solver = new IwFilletSphereSolveENFO(crPlaneNormal, dDis, this);

            IwLocalSolveNd localsolve = new IwLocalSolveNd(solver, crIntervals, rPeriodicities);

            //**** local solver properties
            localsolve.SetDesiredAccuracy(1.0e-24);
            localsolve.SetBoundaryHandler(IwBoundaryHandlerType.TotalBoundaryHits, 8);
            localsolve.SetMaximumItterations(30);

            localsolve.SolveIt(rGuessT, m_dApproximationTol, out rbFoundSolution, crX);

            // Try another guess....
            if (!rbFoundSolution)
            {
                solver.SetPlaneAdjusts(true);
                localsolve.SolveIt(rGuessT, m_dApproximationTol, out rbFoundSolution, crX);
            }

            //**** process
            if (rbFoundSolution)
            {

                //**** set things
                rTsectPnt.m_vUVCurvePV[0, 0].x = crX[lSurface1Index];
                rTsectPnt.m_vUVCurvePV[0, 0].y = crX[lSurface1Index + 1];
                // Surface 2's UV is read from the index LoadInitialValues returned, not from a
                // fixed slot.
                rTsectPnt.m_vUVCurvePV[1, 0].x = crX[lSurface2Index];
                rTsectPnt.m_vUVCurvePV[1, 0].y = crX[lSurface2Index + 1];

                int lTemp = 4;
                for (; lTemp < crX.Size; lTemp++)
                {
                    rTsectPnt.m_adUserDoubles[lTemp - 4] = crX[lTemp];	// first user double is Z position
                }

                //**** fill in derivatives at U,V points
                for (int lSurf = 0; lSurf <= 1; lSurf++)
                {
                    // For each surface, the point is stored at [0,0], the u and v partials at
                    // [1,0] and [0,1], and the unit normal at [2,2].
                    IwVector2d vUVPnt = rTsectPnt.m_vUVCurvePV[lSurf, 0];
                    m_pSurfaces[lSurf].Evaluate1stDerivatives(vUVPnt, true, true, out rTsectPnt.m_vSurfacePV[lSurf][0, 0],
                        out rTsectPnt.m_vSurfacePV[lSurf][1, 0], out rTsectPnt.m_vSurfacePV[lSurf][0, 1]);

                    // The normal is the cross product of the partials. If that is degenerate
                    // (squared length under 1.0e-24), the surface's own normal evaluation is used
                    // instead, and a still-degenerate result is asserted against.
                    IwVector3d vNorm = rTsectPnt.m_vSurfacePV[lSurf][1, 0] * rTsectPnt.m_vSurfacePV[lSurf][0, 1];
                    if (vNorm.LengthSquared() < 1.0e-24)
                    {
                        m_pSurfaces[lSurf].EvaluateNormal(vUVPnt, true, true, out vNorm);
                        if (vNorm.LengthSquared() < 1.0e-24)
                        {
                            IwAssert.Fails();
                        }
                    }

                    vNorm.Unitize();
                    rTsectPnt.m_vSurfacePV[lSurf][2, 2] = vNorm;

                }
                // The 3D curve point is taken as surface 0's evaluated point.
                rTsectPnt.m_v3DCurvePV[0] = rTsectPnt.m_vSurfacePV[0][0, 0];
            }
        }
    }
}
