using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Performance;

namespace Teltazo.SolidsSharp.Surface
{
	public abstract partial class IwSurface : IwAObject
	{
		/// <summary>
		/// This is the subordinate driver function for LocalPointSolve(), does the real work for the IwSurface SearchCache stuff.  The calling routine must take care that Solutions array is valid.
		/// </summary>
		///
		/// <param name="pSurfaceNode"></param>
		/// <param name="pPatch"></param>
		/// <param name="crUVDomain">	- This is the parameter space of the Patch, with any EntityTrims taken into account.</param>
		/// <param name="aeUConts"></param>
		/// <param name="aeVConts"></param>
		/// <param name="pCurveNode"></param>
		/// <param name="crCurve"></param>
		/// <param name="crInterval"></param>
		/// <param name="aeTConts"></param>
		/// <param name="d3dTolerance"></param>
		/// <param name="cpOptVectors"></param>
		/// <param name="eSolverOperation"></param>
		/// <param name="bSkipNormalize"></param>
		/// <param name="bProcessBoundaryCurves"></param>
		/// <param name="rdBestAnswerSoFarSq"></param>
		/// <param name="rSolutions"></param>
		public static void my_sc_local_solve_ref(
				IwTreeNodeRef<int> pSurfaceNode,
				IwPatchRef pPatch,
				IwExtent2d crUVDomain,
				IwContinuityPair aeUConts,
				IwContinuityPair aeVConts,
				IwTreeNodeRef<int>? pCurveNode,
				IwCurve crCurve,
				IwExtent1d crInterval,
				IwContinuityPair aeTConts,
				double d3dTolerance,
				IwVector3d[] cpOptVectors,
				IwSolverOperationType eSolverOperation,
				bool bSkipNormalize,
				bool bProcessBoundaryCurves,
				double rdBestAnswerSoFarSq,
				IwSolutionArray rSolutions
				)
		{
            

			// Assumptions: (all true now! so asserts in code are unexecutable)
			// As long as we're passing these flags around, let's assume both the surface object and the curve object have searchCaches.
			// The caller has checked the boundingboxes.

			IwAssert.IsTrue(eSolverOperation == IwSolverOperationType.Minimize || eSolverOperation == IwSolverOperationType.Maximize || eSolverOperation == IwSolverOperationType.SignedDirectedMinimize3D || eSolverOperation == IwSolverOperationType.Normalize);

			// Grim bit of indirection, but it prevents dual code maintenance
			IwSurface crSurface = GetNodeSurface(pSurfaceNode);

			// The search cache is the tree that owns the surface node; the patch needs it to build
			// its UV surface.
			IwSurfaceCacheRef pSearchCache = pSurfaceNode.m_pTree.OwningTree as IwSurfaceCacheRef;
			
			IwSurface crUVSurface = pPatch.GetSurface(pSearchCache);  // Need to grab surface here to avoid creating it for each solution.

			// Initialize solutions to nonconvergence
			IwSolutionArray pAtmpSolutions = IwSolutionArray.RecycleSolution();
            // The scratch array comes from a shared pool and must go back in the finally block,
            // including on the early return when bSkipNormalize is set.
            try
            {
                // Check curve ends for intersections:
                for (int i = 0; i < 2; i++)
                {
                    // End and border checks only run for Minimize and Maximize;
                    // SignedDirectedMinimize3D and Normalize go straight to the interior starts.
                    if (eSolverOperation == IwSolverOperationType.Maximize || eSolverOperation == IwSolverOperationType.Minimize)
                    {
                        // A curve end is tried as a candidate only when its continuity is
                        // MathContinuity1And2 or lower in the enum order.
                        if (aeTConts[i] <= IwContinuityType.MathContinuity1And2)
                        {
                            if (i == 1)
                            {	// Yes, this if looks worthless, but the compilers don't seem to figure it out.
                                if (aeTConts[i] != IwContinuityType.Discontinuous)
                                {
                                    // This continue skips the rest of the i == 1 pass, including
                                    // the U and V border checks below, not just the curve end.
                                    continue;
                                }
                            }
                            double dCurveParam = crInterval.Min;
                            if (i == 1)
                            {
                                dCurveParam = crInterval.Max;
                            }
                            IwVector3d rPt;
                            rPt = new IwVector3d();
                            crCurve.EvaluatePoint(dCurveParam, out rPt);
                            // Passing true as bSkipNormalize makes the point solve check only the
                            // surface ends and borders.
                            my_sp_local_solve_ref(pSurfaceNode,
                                                  pPatch,
                                                  crUVDomain,
                                                  aeUConts,
                                                  aeVConts,
                                                  rPt,
                                                  d3dTolerance,
                                                  eSolverOperation,
                                                  true,
                                                  bProcessBoundaryCurves,
                                                  pAtmpSolutions
                                                  );
                            // The point solve fills (u, v) in slots 0 and 1. Shifting them up and
                            // putting the curve parameter first gives the (t, u, v) layout every
                            // result in rSolutions uses.
                            for (int j = 0; j < pAtmpSolutions.Size; j++)
                            {
                                IwSolution pSol = pAtmpSolutions[j];
                                pSol.m_lNumVariables = 3;
                                // Slot 2 is written before slot 1 is overwritten. Reversing these
                                // lines would copy u into both slots.
                                pSol.m_vStart[2] = pSol.m_vStart[1];
                                pSol.m_vStart[1] = pSol.m_vStart[0];
                                pSol.m_vStart[0] = dCurveParam;
                                pSol.m_eSolutionType = IwSolutionType.SingleValue;
                                rSolutions.Add(pSol);
                            }
                        }
                        // Each surface border is handled as an iso-curve and solved against the
                        // input curve with the curve/curve solver.
                        if (bProcessBoundaryCurves)
                        {
                            // create the isoCurves, to topologically bound UV surface.  Use those isocurves as the curves to solve against the original given curve.
                            if (aeUConts[i] <= IwContinuityType.MathContinuity1And2)
                            {
                                if (i == 1)
                                {	// Yes, this if looks worthless, but the compilers don't seem to figure it out.
                                    if (aeUConts[i] != IwContinuityType.Discontinuous)
                                    {
                                        // As above, this continue also skips the V border for i ==
                                        // 1.
                                        continue;
                                    }
                                }
                                double dSurfaceParam = crUVDomain.Min.x;
                                bool bLow = true;
                                if (i == 1)
                                {
                                    dSurfaceParam = crUVDomain.Max.x;
                                    bLow = false;
                                }
                                // An iso-curve at constant u is parameterised in v, so the
                                // curve/curve result is (t, v).
                                IwIsoCurve crIsoCurve = new IwIsoCurve(crUVSurface, IwSrfParamType.UDirection, dSurfaceParam, bLow);

                                // A border that collapses to a point, such as a pole, gives no
                                // curve to solve against and is skipped.
                                if (!crIsoCurve.IsDegenerate())
                                {
                                    IwExtent1d sExtent = new IwExtent1d(crUVDomain.Min.y, crUVDomain.Max.y);	// parameter space extent of the isoCurve
                                    IwContinuityPair conts;
                                    // The input curve's ends are marked MathContinuity1And2 here,
                                    // so the curve/curve solve also checks the input curve's ends
                                    // against this border.
                                    conts = new IwContinuityPair();	conts[0] = IwContinuityType.MathContinuity1And2; conts[1] = IwContinuityType.MathContinuity1And2;
                                    // my_cc_local_solve resets pAtmpSolutions first, so results
                                    // from the curve-end step above do not carry over.
                                    my_cc_local_solve(
                                            crCurve,
                                            crInterval,
                                            conts,
                                            crIsoCurve,
                                            sExtent,
                                            aeVConts,
                                            eSolverOperation,
                                            d3dTolerance,
                                            pAtmpSolutions
                                            );
                                    for (int j = 0; j < pAtmpSolutions.Size; j++)
                                    {
                                        IwSolution pSol = pAtmpSolutions[j];
                                        pSol.m_lNumVariables = 3;
                                        pSol.m_vStart[2] = pSol.m_vStart[1];
                                        // Slot 1 (v) moves to slot 2 and the fixed u goes into
                                        // slot 1, giving (t, u, v).
                                        pSol.m_vStart[1] = dSurfaceParam;
                                        pSol.m_eSolutionType = IwSolutionType.SingleValue;
                                        rSolutions.Add(pSol);
                                    }
                                }
                            }
                            if (aeVConts[i] <= IwContinuityType.MathContinuity1And2)
                            {
                                if (i == 1)
                                {	// Yes, this if looks worthless, but the compilers don't seem to figure it out.
                                    if (aeVConts[i] != IwContinuityType.Discontinuous)
                                    {
                                        continue;
                                    }
                                }
                                double dSurfaceParam = crUVDomain.Min.y;
                                bool bLow = true;
                                if (i == 1)
                                {
                                    dSurfaceParam = crUVDomain.Max.y;
                                    bLow = false;
                                }
                                // An iso-curve at constant v is parameterised in u, so the result
                                // (t, u) only needs v added.
                                IwIsoCurve crIsoCurve = new IwIsoCurve(crUVSurface, IwSrfParamType.VDirection, dSurfaceParam, bLow);

                                if (!crIsoCurve.IsDegenerate())
                                {
                                    IwExtent1d sExtent = new IwExtent1d(crUVDomain.Min.x, crUVDomain.Max.x);	// parameter space extent of the isoCurve
                                    IwContinuityPair conts;
                                    conts = new IwContinuityPair(); conts[0] = IwContinuityType.MathContinuity1And2; conts[1] = IwContinuityType.MathContinuity1And2;
                                    my_cc_local_solve(
                                            crCurve,
                                            crInterval,
                                            conts,
                                            crIsoCurve,
                                            sExtent,
                                            aeUConts,
                                            eSolverOperation,
                                            d3dTolerance,
                                            pAtmpSolutions
                                            );
                                    for (int j = 0; j < pAtmpSolutions.Size; j++)
                                    {
                                        IwSolution pSol = pAtmpSolutions[j];
                                        pSol.m_lNumVariables = 3;
                                        // Slots 0 and 1 already hold (t, u); only the fixed v is
                                        // added as slot 2.
                                        pSol.m_vStart[2] = dSurfaceParam;
                                        pSol.m_eSolutionType = IwSolutionType.SingleValue;
                                        rSolutions.Add(pSol);
                                    }
                                }
                            }
                        }
                    } // end(eSolverOperation == MAXIMIZE or MINIMIZE)
                } // i loop
                // Callers that only want end and border candidates stop here.
                if (bSkipNormalize)
                {
                    return;
                }
                // Now do 3 intial guesses for SP solve:

                IwVector2d[] rUVstart = new IwVector2d[6];
                // The arrays have room for six starts, but only three are filled and nStart bounds
                // the loop.
                double[] rT = new double[6];

                int nStart = 0;
                // All three starts use the surface midpoint, paired with the curve's middle, start
                // and end.
                rUVstart[nStart] = crUVDomain.Evaluate(0.5, 0.5);
                rT[nStart++] = crInterval.Evaluate(0.5);
                rUVstart[nStart] = crUVDomain.Evaluate(0.5, 0.5);
                rT[nStart++] = crInterval.Evaluate(0.0);
                rUVstart[nStart] = crUVDomain.Evaluate(0.5, 0.5);
                rT[nStart++] = crInterval.Evaluate(1.0);

                // Without a curve tree node there is no bounding box to compare, so the plain
                // starts are used.
                if (pCurveNode != null)
                {
                    // Use ends of curve mapped into parameter space of surface, and the start (ref) point for the parameter approximation of the curve:
                    // Factor of 3 comes from experimental results
                    double d1 = pSurfaceNode.m_sBBox.DiagonalVector.Length();
                    {
                        double d2 = pCurveNode.Value.m_sBBox.DiagonalVector.Length();

                        // When the surface box diagonal is more than three times the curve's (for
                        // example 30 against 9), the curve midpoint is projected onto the surface
                        // first. The curve parameter is then refined against that surface point.
                        if (d1 > 3.0 * d2)
                        {
                            IwSolution pSolOut;
                            pSolOut = new IwSolution();
                            bool bFound;
                            IwVector3d sCurveMid;
                            sCurveMid = new IwVector3d();
                            IwVector3d sSurfacePt;
                            sSurfacePt = new IwVector3d();
                            crCurve.EvaluatePoint(crInterval.Evaluate(0.5), out sCurveMid);
                            crUVSurface.LocalPointSolve(
                                    crUVDomain,
                                    IwSolverOperationType.Minimize,
                                    sCurveMid,
                                    rUVstart[0],
                                    out bFound,
                                    ref pSolOut
                                    );
                            // If a step does not converge, the first start keeps its plain
                            // midpoint values.
                            if (bFound)
                            {
                                rUVstart[0] = new IwVector2d(pSolOut.m_vStart[0], pSolOut.m_vStart[1]);
                                crUVSurface.EvaluatePoint(rUVstart[0], out sSurfacePt);
                                crCurve.LocalPointSolve(
                                        crInterval,
                                        IwSolverOperationType.Minimize,
                                        sSurfacePt,
                                        null,
                                        null,
                                        null,
                                        rT[0],
                                        out bFound,
                                        ref pSolOut
                                        );
                                if (bFound)
                                {
                                    rT[0] = pSolOut.m_vStart[0];
                                }// end if
                            }// end if
                        }// end if
                        // Use one point on each surface, Evaluated at their corresponding start values passed in.
                        // Factor of 3 comes from experimental results
                        if (d2 > 3.0 * d1)
                        {
                            IwSolution pSolOut;
                            pSolOut = new IwSolution();
                            bool bFound;
                            IwVector3d sCurvePt;
                            sCurvePt = new IwVector3d();
                            IwVector3d sSurfaceMid;
                            sSurfaceMid = new IwVector3d();
                            crUVSurface.EvaluatePoint(crUVDomain.Evaluate(0.5, 0.5), out sSurfaceMid);

                            crCurve.LocalPointSolve(
                                    crInterval,
                                    IwSolverOperationType.Minimize,
                                    sSurfaceMid,
                                    null,
                                    null,
                                    null,
                                    rT[0],
                                    out bFound,
                                    ref pSolOut
                                    );
                            if (bFound)
                            {
                                rT[0] = pSolOut.m_vStart[0];
                                crCurve.EvaluatePoint(rT[0], out sCurvePt);
                                crUVSurface.LocalPointSolve(
                                        crUVDomain,
                                        IwSolverOperationType.Minimize,
                                        sCurvePt,
                                        rUVstart[0],
                                        out bFound,
                                        ref pSolOut
                                        );
                                if (bFound)
                                {
                                    rUVstart[0] = new IwVector2d(pSolOut.m_vStart[0], pSolOut.m_vStart[1]);
                                }
                            }
                        }
                    }
                } // end if (pCurveNode  != null)
                // Every start is solved on its own, so rSolutions can receive the same point more
                // than once.
                for (int i = 0; i < nStart; i++)
                {
                    bool bFound;
                    IwSolution pSol;
                    pSol = new IwSolution();
                    crUVSurface.LocalCurveSolve(
                            crUVDomain,
                            crCurve,
                            crInterval,
                            eSolverOperation,
                            d3dTolerance,
                            null,
                            cpOptVectors,
                            rUVstart[i],
                            rT[i],
                            out bFound,
                            ref pSol
                            );
                    // Found points, except from the signed directed mode, are checked again
                    // because the local solver can report a point near a singular spot.
                    if (bFound && eSolverOperation != IwSolverOperationType.SignedDirectedMinimize3D)
                    {
                        // LocalCurveSolve returns (t, u, v), so u and v are in slots 1 and 2.
                        IwVector2d sUVFound = new IwVector2d(pSol.m_vStart[1], pSol.m_vStart[2]);
                        IwVector3d sCurvePt;
                        crCurve.EvaluatePoint(pSol.m_vStart[0], out sCurvePt);
                        if (!my_pass_sp_convergence_test(crUVSurface, sUVFound, sCurvePt))
                        {
                            bFound = false;
                        }
                    } // end if
                    if (bFound)
                    {
                        pSol.m_lNumVariables = 3;
                        rSolutions.Add(pSol);
                    }
                } // end for

            }
            finally
            {
                IwSolutionArray.RecycleSolution(pAtmpSolutions);
            }
        }// end(sc_local_solve_ref)
        /// <summary>
        /// This is the driver function to compute closest approach solutions between two curves.  
        /// </summary>
        /// <param name="crCurve1"></param>
        /// <param name="crInterval1"></param>
        /// <param name="aeConts1"></param>
        /// <param name="crCurve2"></param>
        /// <param name="crInterval2"></param>
        /// <param name="aeConts2"></param>
        /// <param name="eSolverOperation"></param>
        /// <param name="d3dTolerance"></param>
        /// <param name="rSolutions"></param>
        public static void my_cc_local_solve(
                IwCurve crCurve1,
                IwExtent1d crInterval1,
                IwContinuityPair aeConts1,
                IwCurve crCurve2,
                IwExtent1d crInterval2,
                IwContinuityPair aeConts2,
                IwSolverOperationType eSolverOperation,
                double d3dTolerance,
                IwSolutionArray rSolutions
                )
        {
            // rSolutions is cleared on entry, so callers must copy any results they still need
            // before calling again.
            rSolutions.ReSet();
            IwAssert.IsTrue(eSolverOperation == IwSolverOperationType.Minimize || eSolverOperation == IwSolverOperationType.Maximize);

            bool bFound;
            IwSolution Answer;
            Answer = new IwSolution();	Answer.m_lNumVariables = 2;	Answer.m_eSolutionType = IwSolutionType.SingleValue;
            IwVector3d vPt;
            vPt = new IwVector3d();

            // Each curve end with continuity at or below the threshold is solved as a point
            // against the other curve. Results are stored as (t1, t2).
            if (aeConts1[0] <= IwContinuityType.MathContinuity1And2)
            {
                crCurve1.EvaluatePoint(crInterval1.Min, out vPt);
                IwSolution pSol0;
                pSol0 = new IwSolution();
                crCurve2.LocalPointSolve(
                        crInterval2,
                        eSolverOperation,
                        vPt,
                        null,
                        null,
                        null,
                        crInterval2.Evaluate(0.5),
                        out bFound,
                        ref pSol0
                        );
                if (bFound)
                {
                    pSol0.m_lNumVariables = 2;
                    // The point solve puts the curve-2 parameter in slot 0, so it moves to slot 1
                    // and the curve-1 end parameter takes slot 0.
                    pSol0.m_vStart[1] = pSol0.m_vStart[0];
                    pSol0.m_vStart[0] = crInterval1.Min;
                    rSolutions.Add(pSol0);
                }

            }
            // The Max ends are tested against MathContinuity, while the Min ends use
            // MathContinuity1And2.
            if (aeConts1[1] <= IwContinuityType.MathContinuity)
            {
                crCurve1.EvaluatePoint(crInterval1.Max, out vPt);
                IwSolution pSol1;
                pSol1 = new IwSolution();
                crCurve2.LocalPointSolve(
                        crInterval2,
                        eSolverOperation,
                        vPt,
                        null,
                        null,
                        null,
                        crInterval2.Evaluate(0.5),
                        out bFound,
                        ref pSol1
                        );
                if (bFound)
                {
                    pSol1.m_lNumVariables = 2;
                    pSol1.m_vStart[1] = pSol1.m_vStart[0];
                    pSol1.m_vStart[0] = crInterval1.Max;
                    rSolutions.Add(pSol1);
                }
             }
            if (aeConts2[0] <= IwContinuityType.MathContinuity1And2)
            {
                crCurve2.EvaluatePoint(crInterval2.Min, out vPt);
                IwSolution pSol2;
                pSol2 = new IwSolution();
                crCurve1.LocalPointSolve(
                        crInterval1,
                        eSolverOperation,
                        vPt,
                        null,
                        null,
                        null,
                        crInterval1.Evaluate(0.5),
                        out bFound,
                        ref pSol2
                        );
                // Here curve 1 was solved, so slot 0 already holds t1 and only curve 2's end
                // parameter is added.
                if (bFound)
                {
                    pSol2.m_lNumVariables = 2;
                    pSol2.m_vStart[1] = crInterval2.Min;
                    rSolutions.Add(pSol2);
                }
            }
            if (aeConts2[1] <= IwContinuityType.MathContinuity)
            {
                crCurve2.EvaluatePoint(crInterval2.Max, out vPt);
                IwSolution pSol3;
                pSol3 = new IwSolution();
                crCurve1.LocalPointSolve(
                        crInterval1,
                        eSolverOperation,
                        vPt,
                        null,
                        null,
                        null,
                        crInterval1.Evaluate(0.5),
                        out bFound,
                        ref pSol3
                        );
                if (bFound)
                {
                    pSol3.m_lNumVariables = 2;
                    pSol3.m_vStart[1] = crInterval2.Max;
                    rSolutions.Add(pSol3);
                }
            }
            // Now do the interior local solutions
            IwSolverOperationType eDO_that;
            eDO_that = new IwSolverOperationType(); eDO_that = eSolverOperation;
            {
                IwSolution pSol;
                pSol = new IwSolution();
                // There is one interior solve, started from the midpoints of both intervals.
                crCurve1.LocalCurveSolve(
                        crInterval1,
                        crCurve2,
                        crInterval2,
                        eDO_that,
                        d3dTolerance,
                        null,
                        null,
                        crInterval1.Evaluate(0.5),
                        crInterval2.Evaluate(0.5),
                        out bFound,
                        ref pSol
                        );
                if (bFound)
                {
                    pSol.m_lNumVariables = 2;
                    rSolutions.Add(pSol);
                }

            }
        } // end my_cc_local_solve
        /// <summary>
        /// Checks whether a surface/curve solution point is a plausible closest approach point.
        /// </summary>
        /// <param name="crSurface">	- the surface</param>
        /// <param name="crUV">	- UV point to check</param>
        /// <param name="crCurve">	- the curve to compare it to</param>
        /// <param name="dParameter">	- parameter on the curve</param>
        /// <remarks>
        /// Checks the general shape of the solution point, to see if it is getting too close to a singularity.
        /// This is not enough.  While it catches the singularities (e.g. revolved torii/sphere points, as well
        /// as parameter discontinuities (tiny blips in convoluted regions), it fails to guarantee that the found 
        /// point is actually the closest point, or even a good approximation of it.
        /// 
        /// This make be ok for sp_solves, but cc solves should use a better convergence test.
        /// </remarks>
        public static bool my_pass_sc_convergence_test(IwSurface crSurface, IwVector2d crUV, IwCurve crCurve, double dParameter)
        {
            // A tangent is only normalised when its squared length is above 1e-24, so zero or
            // vanishing derivatives at a pole are not divided by a near-zero length.
            const double PARALLEL_EPS_SQ = 1.0e-24;
            const double LINEAR_EPS = 1.0e-12;
            IwVector3d rPt1;
            rPt1 = new IwVector3d();
            IwVector3d rDU;	// tangent of surface at u
            rDU = new IwVector3d();
            IwVector3d rDV;
            rDV = new IwVector3d();
            crSurface.Evaluate1stDerivatives(crUV, true, true, out rPt1, out rDU, out rDV);

            IwVector3d[] c = new IwVector3d[2];
            crCurve.Evaluate(dParameter, 1, true, c);
            IwVector3d q;
            // get a vector between the result points
            q = rPt1 - c[0];

            // see if the solution point points are at least approx. equal

            double scale_fact = 1.0 + rPt1.MaxDimension;
            // The point passes straight away if the gap vector is almost perpendicular to both
            // surface tangents and the curve tangent, which is the condition for a closest point.
            if (Math.Abs(rDU.Dot(q)) <= LINEAR_EPS * scale_fact)
                if (Math.Abs(rDV.Dot(q)) <= LINEAR_EPS * scale_fact)
                    if (Math.Abs(c[1].Dot(q)) <= LINEAR_EPS * scale_fact)
            {
                return true;
            }

            // Some of them are definately not even have the same direction
            q.Unitize();
            // see if the surface(isoparam) is a singularity
            if (rDU.LengthSquared() > PARALLEL_EPS_SQ)
            {
                rDU.Unitize();
                if (Math.Abs(rDU.Dot(q)) > LINEAR_EPS)
                {
                    return false;
                }
            }
            if (rDV.LengthSquared() > PARALLEL_EPS_SQ)
            {
                rDV.Unitize();
                if (Math.Abs(rDV.Dot(q)) > LINEAR_EPS)
                {
                    return false;
                }
            }
            if (c[1].LengthSquared() > PARALLEL_EPS_SQ)
            {
                c[1].Unitize();
                if (Math.Abs(c[1].Dot(q)) > LINEAR_EPS)
                {
                    return false;
                }
            }
            // Degenerate tangents are not tested, so a point where all derivatives vanish passes.
            return true;
        }
        /// <summary>
        /// Intersects an iso-curve of crCurveSurface with crSurface and reports whether the
        /// crossing found is tangential.
        /// </summary>
        /// <param name="crSurface"></param>
        /// <param name="crUVDomain">	- This is the parameter space of the Patch, with any EntityTrims taken into account.</param>
        /// <param name="crCurveSurface"></param>
        /// <param name="sExtent"></param>
        /// <param name="eSurfParam"></param>
        /// <param name="dIsoParameter"></param>
        /// <param name="d3DTolerance"></param>
        /// <param name="rGuessUV"></param>
        /// <param name="dGuessT"></param>
        /// <param name="cpOptPlaneNormal"></param>
        /// <param name="rbFoundSolution"></param>
        /// <param name="rUVFound"></param>
        /// <param name="rdTFound"></param>
        /// <param name="rdDeviation"></param>
        /// <param name="rbTangency"></param>
        public void my_local_intersect_srf_bndry_crv(
                    IwSurface crSurface,
                    IwExtent2d crUVDomain,
                    IwSurface crCurveSurface,
                    IwExtent2d sExtent,
                    IwSrfParamType eSurfParam,
                    double dIsoParameter,
                    double d3DTolerance,
                    IwVector2d rGuessUV,
                    double dGuessT,
                    IwVector3d? cpOptPlaneNormal,
                    out bool rbFoundSolution,
                    ref IwVector2d rUVFound,
                    out double rdTFound,
                    out double rdDeviation,
                    out bool rbTangency
                    )
        {
            // All out values are set first so that the early returns leave defined results.
            rbTangency = false;
            rbFoundSolution = false;
            rdDeviation = 0.0;
            rdTFound = 0;
            // The iso-curve is built from crCurveSurface at dIsoParameter; crSurface is the
            // surface it is intersected with.
            IwIsoCurve cIsoCurve = new IwIsoCurve(crCurveSurface, eSurfParam, dIsoParameter, true);

            if (cIsoCurve.IsDegenerate())
            {
                return;
            }
            if (cpOptPlaneNormal != null)
            {
                IwVector3d[] v = new IwVector3d[2];
                cIsoCurve.Evaluate(dGuessT, 1, true, v);

                // If the iso-curve tangent at the guess is parallel to the optional plane normal
                // (tolerance 2.0), no intersection is tried and rbFoundSolution stays false.
                if (v[1].IsParallelTo(cpOptPlaneNormal.Value, 2.0))
                {
                    return;
                }
            }
            crSurface.LocalCurveIntersect(
                    crUVDomain,
                    cIsoCurve,
                    cIsoCurve.NaturalInterval,
                    d3DTolerance,
                    rGuessUV,
                    dGuessT,
                    out rbFoundSolution,
                    ref rUVFound,
                    out rdTFound,
                    out rdDeviation
                    );
            if (rbFoundSolution)
            {
                IwVector3d[] vPointAndFirstDeriv = new IwVector3d[2];
                cIsoCurve.Evaluate(rdTFound, 1, true, vPointAndFirstDeriv);
                IwVector3d rNormal;
                rNormal = new IwVector3d();
                crSurface.EvaluateNormal(rUVFound, true, true, out rNormal);
                double dAngle;
                vPointAndFirstDeriv[1].AngleBetweenInRadians(rNormal, out dAngle);
                // The crossing counts as tangent when the curve tangent is within 0.01 rad (about
                // 0.57°) of perpendicular to the surface normal, that is, when it lies nearly in
                // the surface.
                if (Math.Abs(dAngle - Math.PI / 2) < 0.01)
                {
                    rbTangency = true;
                }
            }
        }// end of my_local_intersect_srf_bndry_crv
        /// <summary>
        /// Fills i and j with the control point indices adjacent to (x, y).
        /// </summary>
        /// <param name="crSurface"></param>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="i"></param>
        /// <param name="j"></param>
        /// <param name="k"></param>
        private void CollectNeighborIndices(IwNurbsSurface crSurface, int x, int y, int[] i, int[] j, int k)
        {
            // k is passed by value and reset here, so the caller gets no count. Unused slots in i
            // and j keep their old contents.
            k = 0;
            // Only the four edge neighbours in the control grid are collected, never the diagonal
            // ones, so at most four slots of i and j are written.
            if (x > 0) // Look toward u = 0
            { i[k] = x - 1; j[k++] = y; }
            if (x < crSurface.NumUCtrlPts - 1) // Look toward u = max
            { i[k] = x + 1; j[k++] = y; }
            if (y > 0) // Look toward v = 0
            { i[k] = x; j[k++] = y - 1; }
            if (y < crSurface.NumVCtrlPts - 1) // Look toward v = max
            { i[k] = x; j[k++] = y + 1; }
        }
    }// end of Surface
}// end of SolidsSharp
