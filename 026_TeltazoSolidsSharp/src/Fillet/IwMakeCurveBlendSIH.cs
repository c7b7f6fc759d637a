/*
 * Smooths a self-intersecting fillet end. It finds where a rail's UV trim curve crosses the
 * matching UV intersection curve, or, if neither rail crosses, where a 3D rail comes closest to
 * its 3D intersection curve. It steps back from that point by a multiple of the local fillet
 * radius and trims the centre line, rails and intersection curves there. Bridge curves are then
 * interpolated across each gap in 3D and in each face's UV space, the UV bridges are lifted onto
 * the solver surfaces, and each chain of pieces is joined. The caller's three arrays are refilled
 * in place and their knots synchronized.
 */
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Fillet
{
    using VTArray1d = IwTArray<double>;
	using BlendGeomAry = IwTArray<IwBSplineCurve>;
    /// <summary>
    /// Self-intersection handler that rebuilds the fillet curves by trimming and blending, with the
    /// step-back distance set per instance.
    /// </summary>
    public class IwMakeCurveBlendSIH : IwSelfIntersectionHandler
    {
        /// <summary>
        /// Multiplier applied to the local fillet radius to get the distance stepped back from the
        /// crossing; set only by the constructor.
        /// </summary>
        private double m_dStepBackDistFactor = 0.0;

        public IwMakeCurveBlendSIH(double dStepBackDistFactor)
        {
            this.m_dStepBackDistFactor = dStepBackDistFactor;
        }

        public override void CreateBlends(IwFilletGeom pOrigFilletGeom,
    IwFilletGeom pBlendFilletGeom,
    IwFilletGeom pNewFilletGeom,
    IwBSplineSurface pNewFilletSurface,
    IwCurve pCenterLine,
    IwCurve pRailCurve1,
    IwCurve pRailCurve2,
    IwCurve pUVCurve1,
    IwCurve pUVCurve2)
        {
        }
        /// <summary>
        /// Needs r3DCurves to hold at least three curves: index 0 is the 3D curve the centre line
        /// is blended into, and indices 1 and 2 are the per-rail 3D intersection curves. rUVCurves1
        /// and rUVCurves2 each need a UV intersection curve at index 0. On return, r3DCurves holds
        /// the joined centre line and the two rail 3D curves, and each UV array holds one joined UV
        /// rail curve.
        /// </summary>
        public override void SmoothOutIntersection(IwFilletGeom pFilletGeom,
            IwTArray<IwBSplineCurve> r3DCurves,
            IwTArray<IwBSplineCurve> rUVCurves1,
            IwTArray<IwBSplineCurve> rUVCurves2)
        {
            IwAssert.NotNull(pFilletGeom);
            
            // get the fillet solver.
            IwFilletSolver pSolver = pFilletGeom.FilletSolver;
            IwAssert.NotNull(pSolver);

            // setup Ic curves
            IwBSplineCurve pIc_Orig = r3DCurves[0];
            // Ic curves indexed by rail: presaIc[k] is 3D and presaOrigIc[k] is the UV curve on
            // rail k's face. Both are trimmed in place later.
            IwBSplineCurve[] presaIc = { r3DCurves[1], r3DCurves[2] };
            IwBSplineCurve[] presaOrigIc = { rUVCurves1[0], rUVCurves2[0] };

            // get the rails
            IwFilletEdge[] rails = { pFilletGeom.GetRail(0), pFilletGeom.GetRail(1) };

            IwFace pFaceUA = rails[0].OriginalFace;
            IwAssert.NotNull(pFaceUA);
            IwFace pFaceUB = rails[1].OriginalFace;
            IwAssert.NotNull(pFaceUB);

            IwSurface pSurfUA = pFaceUA.Surface;
            IwAssert.NotNull(pSurfUA);
            IwSurface pSurfUB = pFaceUB.Surface;
            IwAssert.NotNull(pSurfUB);

            IwExtent2d surfUVDomainUA = pSurfUA.NaturalUVDomain;
            IwExtent2d surfUVDomainUB = pSurfUB.NaturalUVDomain;

            // intervalC is trimmed from its top end and intervalL from its bottom end. The gap
            // between them is what the bridge curves span.
            IwExtent1d intervalC = pFilletGeom.CenterLineCurve.NaturalInterval;
            IwExtent1d intervalL = pIc_Orig.NaturalInterval;

            // Set once a step-back point is found from a real crossing; the closest-approach
            // search below runs only when no crossing is found on either rail.
            bool bGot = false;
            for (int k = 0; k < 2 && !bGot; k++)
            {
                IwFilletEdge pRailEsg = pFilletGeom.GetRail(k);
                IwCurve pUVRailA = ((IwFilletEdgeuse)pRailEsg.PrimaryEdgeuse.Mate).UVTrimCurve;

                IwSolutionArray aSolutions = new IwSolutionArray(16);
                IwExtent1d intervalX = pUVRailA.NaturalInterval;

                // flushout any start point singularities
                intervalX.SetMinMax(intervalX.Evaluate(0.5), intervalX.Max);
                
                // Only the upper half of the rail's UV domain is searched. The solution vector
                // holds the rail parameter at index 0 and the Ic parameter at index 1.
                pUVRailA.GlobalCurveIntersect(intervalX, presaOrigIc[k], presaOrigIc[k].NaturalInterval,
                    1e-06, aSolutions);
                if (aSolutions.Size > 0)
                {
                    foreach (IwSolution pSol in aSolutions)
                    {
                        // Only the first solution is used; the break below leaves this loop, and
                        // bGot ends the rail loop too.
                        double dPrevU = pSol.m_vStart[0];
                        double dPrevQ = pSol.m_vStart[1];

                        // calc the max radius
                        IwVector3d[] p2Curve = new IwVector3d[2];
                        double dRad;

                        // Position and first derivative of the 3D rail go into p2Curve[0] and
                        // p2Curve[1]; the radius is computed at that point.
                        rails[k].Curve.Evaluate(dPrevU, 1, true, p2Curve);
                        IwFilletSolver.my_compute_fillet_Radius(pSolver, presaOrigIc[0], presaOrigIc[1], dPrevQ, p2Curve, out dRad);

                        // m_dStepBackDistFactor scales the fillet radius into the step-back distance; a m_dStepBackDistFactor of zero
                        // trims at the crossing itself.
                        double dRadInF = m_dStepBackDistFactor * dRad; // factor off the radius distance

                        double magRv = p2Curve[1].Length();
                        if (IwMath.IsZero(magRv))
                        {
                            IwAssert.Fails();
                        }
                        // Converts the distance into a parameter step by dividing by the speed.
                        // For example, factor 0.5 and radius 2 give a distance of 1; at speed 4
                        // that is 0.25, so u = 1.0 becomes 0.75.
                        double dU = dPrevU - dRadInF / magRv;

                        // if the u is outside of the permited range of the serface move fo
                        // half way between min range between range.
                        if (dU <= intervalC.Min)
                        {
                            // move to half way to min between prev-point and new-point
                            dU = ((dPrevU + intervalC.Min) / 2.0);
                        }

                        // calc the v-point from the q-point
                        presaIc[k].Evaluate(dPrevQ, 1, true, p2Curve);
                        magRv = p2Curve[1].Length();
                        if (IwMath.IsZero(magRv))
                        {
                            IwAssert.Fails();
                        }

                        // Same conversion on the Ic curve, but stepping forward. If it passes the
                        // top of intervalL, it is pulled back to the midpoint between dPrevQ and
                        // that maximum.
                        double dQ = dPrevQ + dRadInF / magRv;
                        if (dQ >= intervalL.Max)
                        {
                            dQ = ((dPrevQ + intervalL.Max) / 2.0);
                        }

                        // The centre line keeps [min, dU] and the Ic curve keeps [dQ, max]. An
                        // update that would invert an interval is skipped.
                        if (dU < intervalC.Max)
                            intervalC.SetMinMax(intervalC.Min, dU);
                        if (dQ > intervalL.Min)
                            intervalL.SetMinMax(dQ, intervalL.Max);
                        bGot = true;
                        break;
                    }
                }
            }
            if (!bGot)
            {
                // get min param, and max param
                double dLowParam = 1.7976931348623158e+307;
                // Defaults to rail 0 and the outer ends of both intervals in case no solution
                // improves on dLowParam.
                int iIndex = 0;
                double dU = intervalC.Min, dQ = intervalL.Max;
                for (int k = 0; k < 2; k++)
                {
                    IwCurve pCurveRail = pFilletGeom.GetRail(k).Curve;
                    IwSolutionArray aSolutions = new IwSolutionArray(10);
                    IwExtent1d copyint = pCurveRail.NaturalInterval;
                    copyint.SetMinMax(copyint.Evaluate(0.5), copyint.Max);

                    // Minimizes the distance between the upper half of the 3D rail and the 3D Ic,
                    // asking for a single solution. The rail whose minimum is smallest is kept.
                    pCurveRail.GlobalCurveSolve(copyint, presaIc[k], presaIc[k].NaturalInterval, IwSolverOperationType.Minimize,
                        1e-06, null, null, IwSolutionRequestedType.Single, aSolutions);

                    IwSolution pSolution = aSolutions[0];
                    if (pSolution.m_vStart.m_dSolutionValue < dLowParam)
                    {
                        dU = aSolutions[0].m_vStart[0];
                        dQ = aSolutions[0].m_vStart[1];
                        dLowParam = aSolutions[0].m_vStart.m_dSolutionValue;
                        iIndex = k;
                    }
                }
                // now we have the u and v to start from on the rail
                // calc the max radius
                IwVector3d[] pCurvePoints = new IwVector3d[2];

                pFilletGeom.GetRail(iIndex).Curve.Evaluate(dU, 1, true, pCurvePoints);

                double dRad;
                IwFilletSolver.my_compute_fillet_Radius(pSolver, presaOrigIc[0], presaOrigIc[1], dQ, pCurvePoints, out dRad);

                double dRadInF = m_dStepBackDistFactor * dRad; // factor off the radius distance

                // The closest gap must be within three step-back distances. With a zero factor,
                // any non-zero gap trips this assertion.
                if (dLowParam > (3.0 * dRadInF))
                {
                    IwAssert.Fails();
                }

                double magRv = pCurvePoints[1].Length();
                if (IwMath.IsZero(magRv))
                {
                    IwAssert.Fails();
                }

                // Same radius-to-parameter step and midpoint clamp as in the crossing case,
                // applied at the closest-approach parameters.
                double dNewU = dU - dRadInF / magRv;

                // if the u is outside of the permited range of the serface move fo
                // half way between min range between range.
                if (dNewU <= intervalC.Min)
                {
                    // move to half way to min between prev-point and new-point
                    dNewU = ((dU + intervalC.Min) / 2.0);
                }

                // now calc the v; we need to calc a point that is distance
                // away from ValsIc[v]
                presaIc[iIndex].Evaluate(dQ, 1, true, pCurvePoints);
                magRv = pCurvePoints[1].Length();
                if (IwMath.IsZero(magRv))
                {
                    IwAssert.Fails();
                }

                double dNewQ = dQ + dRadInF / magRv;

                // if necessary move the point as we did with U
                if (dNewQ >= intervalL.Max)
                {
                    dNewQ = ((dQ + intervalL.Max) / 2.0);
                }

                if (dNewU < intervalC.Max)
                    intervalC.SetMinMax(intervalC.Min, dNewU);

                if (dNewQ > intervalL.Min)
                    intervalL.SetMinMax(dNewQ, intervalL.Max);

            }// if (!bGot)

            // trim the old curves
            pIc_Orig.Trim(ref intervalL);
            // Both curves are trimmed in place, so the trimmed objects are what get joined below.
            pFilletGeom.CenterLineCurve.Trim(ref intervalC);

            // make two curves
            IwTArray<IwVector3d> p0s = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> p1s = new IwTArray<IwVector3d>();
            IwVector3d[] p1p0s = new IwVector3d[2];

            IwBSplineCurve pCurveC = pFilletGeom.CenterLineCurve.GetNURBS(true);

            // Bridge end conditions: position and tangent at the end of the trimmed centre line,
            // then at the start of the trimmed Ic.
            pCurveC.Evaluate(intervalC.Max, 1, true, p1p0s);
            p0s.Add(p1p0s[0]);
            p1s.Add(p1p0s[1]);

            pIc_Orig.Evaluate(intervalL.Min, 1, true, p1p0s);
            p0s.Add(p1p0s[0]);
            p1s.Add(p1p0s[1]);

            // The derivatives are faired before interpolating so the bridge meets both curves with
            // matched direction.
            IwBSplineCurve.FairBlendCurveDerivatives(p0s, p1s, null, false);
            IwBSplineCurve.CreateInterpolatingCurve(IwCurveParameterizationType.Uniform, 3, 3, p0s, p1s, null, true, out IwBSplineCurve pCurveD2);

            // make complete ccurve
            BlendGeomAry curvAry = new BlendGeomAry();
            // Join order is centre line, bridge, Ic, so the joined curve runs through the smoothed
            // gap.
            curvAry.Add(pCurveC);
            curvAry.Add(pCurveD2);
            curvAry.Add(pIc_Orig);

            VTArray1d vtArray1d = new VTArray1d();

            // Nine knots at steps of 0.1 are inserted into every bridge, the 3D one and each UV
            // one, before reparameterization.
            vtArray1d.Add(0.1);
            vtArray1d.Add(0.2);
            vtArray1d.Add(0.3);
            vtArray1d.Add(0.4);
            vtArray1d.Add(0.5);
            vtArray1d.Add(0.6);
            vtArray1d.Add(0.7);
            vtArray1d.Add(0.8);
            vtArray1d.Add(0.9);

            pCurveD2.InsertKnots(vtArray1d);

            double dLength = 0.0;

            // pCurveC is added by reference and overwritten later by SetFromNurb. The array
            // therefore ends up holding the joined centre line.
            r3DCurves.ReSet();
            r3DCurves.Add((pCurveC));

            BlendGeomAry blendArray = new BlendGeomAry();
            BlendGeomAry secondCurveArray = new BlendGeomAry();
            BlendGeomAry uv1Array = new BlendGeomAry();

            // we need a copy to be joined up
            blendArray.Add(pCurveC);
            // for factoring purposed only
            pSolver.SetSurfacesToZeroOffset();

            // For each rail, trims its UV and 3D curves to the centre-line range and trims both Ic
            // curves to intervalL. It then builds and lifts a UV bridge between them and sums the
            // lifted bridge lengths.
            for (int k = 0; k < 2; k++)
            {
                IwFilletEdge pRailEsg = pFilletGeom.GetRail(k);

                IwCurve pRailCurve = ((IwFilletEdgeuse)pRailEsg.PrimaryEdgeuse.Mate).UVTrimCurve;
                IwAssert.NotNull(pRailCurve);

                IwBSplineCurve pCurve3D = (IwBSplineCurve)pRailEsg.Curve;
                IwAssert.NotNull(pCurve3D);

                // The rail edge interval, its UV trim curve and its 3D curve all take the same
                // intervalC. The later joins depend on these ends matching.
                pRailEsg.Interval = intervalC;
                pRailCurve.Trim(ref intervalC);

                pCurve3D.Trim(ref intervalC);

                // trim both the orginal UV lines & the ic's to the rail
                presaOrigIc[k].Trim(ref intervalL);
                presaIc[k].Trim(ref intervalL);

                p0s.ReSet();
                p1s.ReSet();
                // Now Do the UV's
                pRailCurve.Evaluate(intervalC.Max, 1, true, p1p0s);
                p0s.Add(p1p0s[0]);
                p1s.Add(p1p0s[1]);

                presaOrigIc[k].Evaluate(intervalL.Min, 1, true, p1p0s);
                p0s.Add(p1p0s[0]);
                p1s.Add(p1p0s[1]);

                IwBSplineCurve.FairBlendCurveDerivatives(p0s, p1s, null, false);
                // The UV bridge runs from the end of the rail's UV curve to the start of the UV
                // Ic, using the same faired Hermite data as the 3D bridge.
                IwBSplineCurve.CreateInterpolatingCurve(IwCurveParameterizationType.Uniform, 2, 3, p0s, p1s, null, true, out IwBSplineCurve pSecondCurveRail);

                pSecondCurveRail.InsertKnots(vtArray1d);

                secondCurveArray.Add(pSecondCurveRail);

                // Lift The Two Curves
                pSolver.GetSurface(k).LiftCurve(pSolver.GetSurface(k).NaturalUVDomain, pSecondCurveRail,
                    pSecondCurveRail.NaturalInterval, pSolver.ApproximationTol * 10, out double dDist, out IwCurve pLiftCurve, false);

                // dump the 3d curves part of the lifted curve
                uv1Array.Add(pLiftCurve.GetNURBS(true));

                // the length is need for re-parameterizing the curves.
                double dLen = pLiftCurve.ApproximateLength(pLiftCurve.NaturalInterval, 20);
                // Each length is estimated from 20 samples along the lifted curve.
                dLength += dLen;
            }
            // now re-parameterize the curves
            IwExtent1d newinter = new IwExtent1d(0.0, dLength / 2.0);
            // The domain length is the mean of the two lifted bridge lengths. For example, lengths
            // 3 and 5 give [0, 4]. Every bridge gets this same domain.
            pCurveD2.EditParameterization(newinter);

            // The centre-line, bridge and Ic pieces are joined into pCurveD2, and the result is
            // copied into pCurveC.
            IwBSplineCurve.CreateByJoining(curvAry, null, out pCurveD2);
            IwNurbsCurve pNC = pCurveD2.NurbsCurve;
            pCurveC.SetFromNurb(3, pNC);

            // we can unpack the other curves
            for (int k = 0; k < 2; k++)
            {
                IwFilletEdge pRail = pFilletGeom.GetRail(k);

                // the UV; of the rail
                IwCurve pRailCurve = ((IwFilletEdgeuse)pRail.PrimaryEdgeuse.Mate).UVTrimCurve;
                IwAssert.NotNull(pRailCurve);

                IwBSplineCurve pCurve3D = (IwBSplineCurve)pRail.Curve;
                IwAssert.NotNull(pCurve3D);

                IwBSplineCurve pSecondCurveRail = secondCurveArray[k];

                // Gives the UV bridge the shared bridge domain before it is joined with the rail
                // and Ic pieces.
                pSecondCurveRail.EditParameterization(newinter);

                IwCurve pLiftingCurve = uv1Array[k];

                pLiftingCurve.EditParameterization(newinter);

                IwBSplineCurve pPrimRailCurveR = pRailCurve.GetNURBS(true);
                IwAssert.NotNull(pPrimRailCurveR);

                curvAry.ReSet();
                curvAry.Add(pPrimRailCurveR);
                curvAry.Add(pSecondCurveRail);
                curvAry.Add(presaOrigIc[k]);

                // Joins the rail UV curve, UV bridge and UV Ic into one curve, which is moved into
                // pPrimRailCurveR by the swap below.
                IwBSplineCurve.CreateByJoining(curvAry, null, out pSecondCurveRail);

                pPrimRailCurveR.SwapNurbsCurves(pSecondCurveRail);

                blendArray.Add(pPrimRailCurveR);

                // Each UV array is replaced with the single joined curve for its rail; rail 0 goes
                // to rUVCurves1 and rail 1 to rUVCurves2.
                if (k == 0)
                {
                    rUVCurves1.ReSet();
                    rUVCurves1.Add(pPrimRailCurveR);
                }
                else
                {
                    rUVCurves2.ReSet();
                    rUVCurves2.Add(pPrimRailCurveR);
                }

                // lift this curve to the surface to make the 3d curve
                pSolver.GetSurface(k).LiftCurve(pSolver.GetSurface(k).NaturalUVDomain, pPrimRailCurveR, pPrimRailCurveR.NaturalInterval,
                    pSolver.ApproximationTol * 10, out double dDist, out pLiftingCurve, false);

                IwBSplineCurve pLiftedCurve = pLiftingCurve as IwBSplineCurve;
                IwAssert.NotNull(pLiftedCurve);

                // The lifted 3D curve is swapped into the rail's own curve object, so the rail
                // edge now holds the blended curve.
                pCurve3D.SwapNurbsCurves(pLiftingCurve as IwBSplineCurve);

                r3DCurves.Add(pCurve3D);
                blendArray.Add(pCurve3D);

            }// for (int k = 0; k < 2; k++)

            // blendArray holds the centre line, then UV and 3D curves for rail 0, then for rail 1.
            // All five get a common knot vector.
            IwBSplineCurve.SyncronizeKnotsOfCurves(blendArray, 1e-10, 0.0);

            for (int k = 0; k < blendArray.Size; k++)
            {
                // Evens out the knot spacing of each curve after synchronization; the arguments
                // 2.0 and 3 are the same for every curve.
                blendArray[k].DampenKnotSpacing(2.0, 3);
            }
        }



        /// <summary>
        /// Identifies this handler as the smoothing strategy.
        /// </summary>
        public override IwSeltIntersectionHandlingType AlgorithmType
        {
            get { return IwSeltIntersectionHandlingType.Smoothing; }
        }
    }
}
