/*
 * Projects a 3D curve onto this surface as one or more UV-space curves, using two strategies.
 * DropCurve finds surface points closest to the curve start and filters out duplicate and singular
 * seeds. It hands each seed to DropIsoCurve; if no seed yields a curve, it marches span by span
 * along the curve through an offset surface, halving parameter steps held on a knot stack and
 * accumulating control points into rpUVCurves. It then measures how far each UV curve, mapped back
 * onto the surface, strays from the 3D curve, and drops overlapping or distant candidates.
 * DropAndTrimCurve instead delegates tracing to IwSurfaceDropCurve and can filter the traced
 * curves by that same distance. Both methods reset the caller's output array first.
 */
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Performance;
using System;

namespace Teltazo.SolidsSharp.Surface
{
    public abstract partial class IwSurface : IwAObject
    {
        /// <summary>
        /// Returns 0 when at least one UV curve is produced; otherwise it returns the marcher's
        /// last status, which stays 0 if no seed reached the marcher. rdTheoreticalDeviation is the
        /// square root of the largest squared error collected in maxgrainsize. rdMaxDistToSurf is
        /// the largest sampled curve-to-surface distance, unless the final filter narrows it to the
        /// curves it keeps.
        /// </summary>
        public virtual int DropCurve(IwExtent2d crUVDomain, IwCurve cr3dCurve, IwExtent1d crInterval, double dApproximationTolerance, out double rdMaxDistToSurf, out double rdTheoreticalDeviation, IwTArray<IwCurve> rpUVCurves)
        {
            // Outputs are cleared first, so an early return leaves no stale curves or deviation
            // values behind.
            rpUVCurves.ReSet();
            rdTheoreticalDeviation = 0.0;
            rdMaxDistToSurf = 0.0;
            // One 8000th of the parameter length; an interval of length 8 gives 0.001. The marcher
            // may double it, but only while it is below Length/500.
            double grainsize = crInterval.Length / 8000.0;
            // Running maximum of squared error terms: squared noise ratios, squared offset
            // distances and squared chordal errors.
            double maxgrainsize = 0.0;

            bool    bSavedPointTest, bSavedProcessBoundary;
            // The trimmed-surface cache may be null; every solve below toggles its flags only when
            // it exists.
            IwSurfaceCacheRef pCache_current = (IwSurfaceCacheRef)IwCacheMgr.GetObjectCache(IwObjectCacheType.TrimmedSurface, this);

            IwVector3d v;
            // Seeds come from minimizing the distance from the curve's start point to the surface.
            cr3dCurve.EvaluatePoint(crInterval.Min, out v);

            IwSolutionArray aSolutions;
            // Pooled array; the outer finally returns it to the pool on every exit path.
            aSolutions = IwSolutionArray.RecycleSolution();
            try
            {
                // Defaults only matter when no cache exists, and then nothing is restored.
                bSavedPointTest = false;
                bSavedProcessBoundary = true;
                // Point testing is switched off and boundary-curve processing on just for the
                // solve; the prior values are saved so they can be put back.
                if (pCache_current != null)
                {
                    bSavedPointTest = pCache_current.PointTestEnabled;
                    pCache_current.PointTestEnabled = false;
                    bSavedProcessBoundary = pCache_current.ProcessBoundaryCurvesFlag;
                    pCache_current.ProcessBoundaryCurvesFlag = true;
                }

                GlobalPointSolve(crUVDomain, IwSolverOperationType.Minimize, v, dApproximationTolerance, null, IwSolutionRequestedType.All, aSolutions);
                // Relaxing by 30 turns a tolerance of 1e-6 into 3e-5 for a second attempt.
                if ( 0 == aSolutions.Size )
                {
                    // Try with relaxed tolerance. 
                    GlobalPointSolve(crUVDomain, IwSolverOperationType.Minimize, v, dApproximationTolerance * 30.0, null, IwSolutionRequestedType.All, aSolutions);
                }

                IwSurfaceCacheRef pCache = (IwSurfaceCacheRef)IwCacheMgr.GetObjectCache(IwObjectCacheType.TrimmedSurface, this);

                // Flags are restored only if the same cache object is still registered, so a cache
                // replaced during the solve is left untouched.
                if ((pCache_current != null) && (pCache_current == pCache))
                {
                    pCache_current.PointTestEnabled = bSavedPointTest;
                    pCache_current.ProcessBoundaryCurvesFlag = bSavedProcessBoundary;
                }

                if (aSolutions.Size > 1)
                {
                    // Check for near duplicate start solutions and delete one of them.
                    bool bNoDuplicates = false;
                    // Duplicate thresholds are 0.001 of one plus the domain extent per axis; a u
                    // extent of 10 gives wx = 0.011.
                    IwVector2d wDiag = crUVDomain.DiagonalVector;
                    double wx = 0.001 * (1.0 + wDiag.x);
                    double wy = 0.001 * (1.0 + wDiag.y);
                    // After each removal the scan restarts from the top because indices have
                    // shifted. It ends once a full pass finds no near pair.
                    while (false == bNoDuplicates)
                    {
                        bNoDuplicates = true;
                        for (int i = 0; i < aSolutions.Size; i++)
                        {
                            IwVector2d vFirst = new IwVector2d(aSolutions[i].m_vStart[0], aSolutions[i].m_vStart[1]);
                            for (int j = i + 1; j < aSolutions.Size; j++)
                            {
                                IwVector2d vSecond = new IwVector2d(aSolutions[j].m_vStart[0], aSolutions[j].m_vStart[1]);
                                if (Math.Abs(vFirst.x - vSecond.x) < wx)
                                    if (Math.Abs(vFirst.y - vSecond.y) < wy)
                                    {
                                        bNoDuplicates = false;
                                        // The later seed of a close pair is removed, so the
                                        // earlier one survives.
                                        aSolutions.RemoveAt(j, 1);
                                        break;
                                    }
                            }//end for(j)
                            if (!bNoDuplicates) break;
                        }//end for(i)

                    }//end while(!bNoDuplicates)

                }//end if(aSolutions.Size > 1)

                bool bSingularity_start = false;
                bool bSingularity_end   = false;

                if (aSolutions.Size > 1)
                {
                    // Test starting ends of solutions to see if they are singularities.
                    IwVector2d vFirstStart, vLastStart, vMidStart;
                    IwSrfParamType eParamtype;
                    int iEnd = aSolutions.Size - 1;
                    // Middle index by halving; five seeds give iEnd 4 and iMid 2.
                    int iMid = aSolutions.Size >> 1;
                    vFirstStart = new IwVector2d(aSolutions[0].m_vStart[0], aSolutions[0].m_vStart[1]);
                    vLastStart = new IwVector2d(aSolutions[iEnd].m_vStart[0], aSolutions[iEnd].m_vStart[1]);
                    vMidStart = new IwVector2d(aSolutions[iMid].m_vStart[0], aSolutions[iMid].m_vStart[1]);

                    // Seeds are treated as singular if the first, middle or last seed lies on a
                    // singularity, or if more than five seeds remain. Both flags are set here, and
                    // the end flag survives only if exactly two seeds remain.
                    if (IsSingularity(vFirstStart, out eParamtype) ||
                        IsSingularity(vLastStart, out eParamtype) ||
                        IsSingularity(vMidStart, out eParamtype) ||
                        aSolutions.Size > 5)
                    {
                        bSingularity_start = true;
                        bSingularity_end   = true;
                        double grainDivisor = 1.0;
                        // The seed point is moved slightly past the curve start, away from the
                        // ambiguous location, and solved again at a tenth of the tolerance.
                        cr3dCurve.EvaluatePoint(crInterval.Evaluate(0.0095), out v);
                        pCache_current = (IwSurfaceCacheRef)IwCacheMgr.GetObjectCache(IwObjectCacheType.TrimmedSurface, this);
                        if (null != pCache_current)
                        {
                            bSavedPointTest = pCache_current.PointTestEnabled;
                            pCache_current.PointTestEnabled = false;
                            bSavedProcessBoundary = pCache_current.ProcessBoundaryCurvesFlag;
                            pCache_current.ProcessBoundaryCurvesFlag = true;
                        }

                        GlobalPointSolve(crUVDomain, IwSolverOperationType.Minimize, v, dApproximationTolerance / 10.0, null, IwSolutionRequestedType.All, aSolutions);
                        if(aSolutions.Size > 1)
                        {
                            // If seeds are still ambiguous, the point moves ten times farther
                            // along the curve and the boundary snap band widens tenfold.
                            grainDivisor = 10.0;
                            cr3dCurve.EvaluatePoint(crInterval.Evaluate(0.095), out v);
                            GlobalPointSolve(crUVDomain, IwSolverOperationType.Minimize, v, dApproximationTolerance / 10.0, null, IwSolutionRequestedType.All, aSolutions);
                        }
                        IwSurfaceCacheRef pCache2 = (IwSurfaceCacheRef)IwCacheMgr.GetObjectCache(IwObjectCacheType.TrimmedSurface, this);
                        if ((null != pCache_current) && (pCache_current == pCache2))
                        {
                            pCache_current.PointTestEnabled = bSavedPointTest;
                            pCache_current.ProcessBoundaryCurvesFlag = bSavedProcessBoundary;
                        }

                        // Each seed's normalized u and v are snapped to the domain edge when they
                        // lie inside the band. With grainDivisor 1, su < 0.02 snaps to Min.x; with
                        // 10, su < 0.2 snaps to Min.x and su > 0.8 to Max.x.
                        for (int i = 0; i < aSolutions.Size; i++)
                        {
                            IwSolution eLocalSol = aSolutions[i];
                            // Snap the u or the v parameter to the domain boundary if the normalized
                            // parameter is within a small distance of the boundary.
                            double su = (eLocalSol.m_vStart[0] - crUVDomain.Min.x) / (crUVDomain.Max.x - crUVDomain.Min.x);
                            double sv = (eLocalSol.m_vStart[1] - crUVDomain.Min.y) / (crUVDomain.Max.y - crUVDomain.Min.y);
                            if (su < 0.02 * grainDivisor)
                                eLocalSol.m_vStart[0] = crUVDomain.Min.x;
                            else if (su > 1.0 - 0.02 * grainDivisor)
                                eLocalSol.m_vStart[0] = crUVDomain.Max.x;
                            if (sv < 0.02 * grainDivisor)
                                eLocalSol.m_vStart[1] = crUVDomain.Min.y;
                            else if (sv > 1.0 - 0.02 * grainDivisor)
                                eLocalSol.m_vStart[1] = crUVDomain.Max.y;

                            aSolutions[i] = eLocalSol;

                            // The coincidence test uses normalized differences, so on a domain of
                            // width 100 it means an absolute gap below 1e-4.
                            if (i > 0)
                            {
                                IwVector2d vD = new IwVector2d(
                                    (aSolutions[i-1].m_vStart[0] - eLocalSol.m_vStart[0]) / (crUVDomain.Max.x - crUVDomain.Min.x),
                                    (aSolutions[i-1].m_vStart[1] - eLocalSol.m_vStart[1]) / (crUVDomain.Max.y - crUVDomain.Min.y));
                                if (Math.Abs(vD.x) < 1e-6 && Math.Abs(vD.y) < 1e-6)
                                {// Coincides with the previous solution; drop it and the rest.
                                    aSolutions.SetSize(i);
                                    break;
                                }
                            }
                        }
                    }
                }
                // An end singularity is only assumed when exactly two seeds bracket it.
                if (2 != aSolutions.Size)
                    bSingularity_end = false;

                int iStatus = 0;
                IwSurface pSrf = this;
                // Unit offset of this surface; the offset distance is reset for each span so the
                // span's start point lies on the offset surface.
                IwOffsetSurface pOffsetSrf = new IwOffsetSurface(1.0, pSrf, false);
                // With more than eight seeds, only the first is tried.
                if(aSolutions.Size > 8)
                {
                    aSolutions.SetSize(1);
                }
                // Two-slot buffer the marcher fills in the same layout as pUVCtrlPnts: slot 0 is a
                // UV point, slot 1 the curve derivative dropped into UV.
                IwVector2d[] vNP = new IwVector2d[2];
                // Pooled scratch array, returned in the finally below; Evaluate writes the point
                // into slot 0 and the first derivative into slot 1.
                IwVector3d[] vDumpEvaluate = IwVector3d.GetLittleVector3dArray();
                // Ensures the oversized control-point assertion fires at most once per call.
                bool bKludged = false;
                try
                {
                    // Collects seeds for which DropIsoCurve produced no curve; these become start
                    // points for marching.
                    IwTArray<IwVector2d> errorIsoStart = new IwTArray<IwVector2d>(aSolutions.Size);

                    for (int i = 0; i < aSolutions.Size; i++)
                    {
                        if (i > 0)
                        {
                            // Analytic surfaces use only the first seed.
                            if (this is IwAnalyticSurface)
                            {
                                break;
                            }
                        }
                        IwSolution wS = aSolutions[i];
                        IwVector2d vIsoDropPt = new IwVector2d(wS.m_vStart[0], wS.m_vStart[1]);
                        // Fix initial problem with singular derivative
                        double      ds1 = 0.0;
                        // uv follows the solved location, while vIsoDropPt changes only in the
                        // singular parameter direction.
                        IwVector2d  uv = vIsoDropPt;
                        if (false == bSingularity_end)
                        {
                            IwSrfParamType eParamtype;
                            IwSolutionArray pT1 = IwSolutionArray.RecycleSolution();
                            try
                            {
                                // Walks forward along the curve in steps of 0.05, at most ten
                                // steps up to 0.5, while uv sits on a singularity, re-solving at
                                // 1e-12 each time.
                                while (IsSingularity(uv, out eParamtype) && ds1 < 0.5)
                                {
                                    ds1 += 0.05;
                                    cr3dCurve.EvaluatePoint(crInterval.Evaluate(ds1), out v);

                                    pCache_current = (IwSurfaceCacheRef)IwCacheMgr.GetObjectCache(IwObjectCacheType.TrimmedSurface, this);
                                    if (pCache_current != null)
                                    {
                                        bSavedPointTest = pCache_current.PointTestEnabled;
                                        pCache_current.PointTestEnabled = false;
                                        bSavedProcessBoundary = pCache_current.ProcessBoundaryCurvesFlag;
                                        pCache_current.ProcessBoundaryCurvesFlag = true;
                                    }

                                    GlobalPointSolve(crUVDomain, IwSolverOperationType.Minimize, v, 1.0e-12, null, IwSolutionRequestedType.All, pT1);

                                    IwSurfaceCacheRef pCache2 = (IwSurfaceCacheRef)IwCacheMgr.GetObjectCache(IwObjectCacheType.TrimmedSurface, this);

                                    if ((pCache_current != null) && (pCache_current == pCache2))
                                    {
                                        pCache_current.PointTestEnabled = bSavedPointTest;
                                        pCache_current.ProcessBoundaryCurvesFlag = bSavedProcessBoundary;
                                    }

                                    if (0 < pT1.Size)
                                    {//use the closest solution
                                        // Only the coordinate along the singular direction is
                                        // replaced; the other keeps the original seed value.
                                        uv.x = pT1[0].m_vStart[0];
                                        uv.y = pT1[0].m_vStart[1];
                                        if (eParamtype == IwSrfParamType.UDirection)
                                            vIsoDropPt.x = pT1[0].m_vStart[0];
                                        if (eParamtype == IwSrfParamType.VDirection)
                                            vIsoDropPt.y = pT1[0].m_vStart[1];
                                    }
                                    else
                                    {// Making sure the minimize really resulted in a solution.
                                        IwAssert.Fails();
                                    }
                                }
                            }
                            finally
                            {
                                IwSolutionArray.RecycleSolution(pT1);
                            }
                        }

                        bool        bDidVisualErrorCurveFlag = false;
                        double      noise_to_tolerance_ratio = 0.0;
                        IwCurve ppE = null;  
                        // Any exception from DropIsoCurve is swallowed, so the seed is judged by
                        // whatever the flag holds, normally its initial false.
                        try
                        {
                            // Tolerance floor scales with the seed: a seed of size 1e6 forces at
                            // least 1e-6 even if 1e-8 was requested.
                            double wT = Math.Max(vIsoDropPt.MaxDimension * 1e-12, dApproximationTolerance);
                            DropIsoCurve(crUVDomain, cr3dCurve, crInterval, vIsoDropPt, wT, out bDidVisualErrorCurveFlag, out noise_to_tolerance_ratio, out ppE);
                            IwAssert.IsTrue(null == ppE || (!((ppE is IwUVCompositeCurve) && (((IwUVCompositeCurve)ppE).NumComponents <= 0))));
                        }
                        catch
                        {
                        }
                        // On success the curve is kept and the squared noise ratio enters the
                        // deviation estimate; otherwise the seed is saved for marching.
                        if (bDidVisualErrorCurveFlag)
                        {
                            maxgrainsize = Math.Max(maxgrainsize, noise_to_tolerance_ratio * noise_to_tolerance_ratio);
                            rpUVCurves.Add(ppE);                      
                        }
                        else
                            errorIsoStart.Add(vIsoDropPt);
                    }//end for(numSolutions)

                    // Marching runs once per failed seed, and each seed's control points are
                    // flushed into rpUVCurves after its spans.
                    if (0 == rpUVCurves.Size)
                    {// Apparently the curve could not be found. This would mean that we need to do a tracing operation.
                        for (int j = 0; j < errorIsoStart.Size; j++)
                        {
                            IwVector2d[] pUVCtrlPnts = new IwVector2d[2];
                            pUVCtrlPnts[0] = errorIsoStart[j];
                            // Stack of pending end parameters, driven by my_push_point,
                            // my_stack_look and my_pop_stack.
                            IwTArray<double> pdKnots = new IwTArray<double>(2048);
                            IwTArray<IwVector3d> pCtrlPntsNrm = new IwTArray<IwVector3d>(256);
                            IwTArray<double> pdCtrlKnots = new IwTArray<double>(256);

                            int iPushPointIndex = 0;

                            IwCurveCacheRef pCCRef = (IwCurveCacheRef)IwCacheMgr.GetOrCreateObjectCache(IwObjectCacheType.Curve, cr3dCurve);
                            IwAssert.NotNull(pCCRef);
                            // Counts accepted steps that were too small. After more than three,
                            // grainsize doubles, but only while it is below Length/500.
                            int iCntFailedDecent = 0;

                            int iCountOfSpans = 0;
                            for ( ; iCountOfSpans < pCCRef.GetSpanCount(); iCountOfSpans++)
                            {
                                IwCurve p_curve = pCCRef.GetSpanRef(iCountOfSpans).Curve;

                                IwExtent1d vInterval = pCCRef.GetSpanRef(iCountOfSpans).Interval;

                                // Spans outside the interval are skipped, partial spans are
                                // clipped to it, and spans clipped to zero length are skipped.
                                if (crInterval.AreDisjoint(vInterval))
                                    continue;
                                if (!vInterval.IsContainedBy(crInterval))
                                {
                                    vInterval.Intersect(crInterval, ref vInterval);
                                    if (IwMath.AreSame(vInterval.Max, vInterval.Min))
                                        continue;
                                }

                                double wo, wO;
                                wo = vInterval.Min;
                                wO = vInterval.Max;
                                p_curve.Evaluate(wo, 1, true, vDumpEvaluate);
                                IwVector3d org = new IwVector3d();

                                // Signed distance along the surface normal from the current UV
                                // point's surface point to the span start. If the curve is 0.2
                                // above the surface, the offset is 0.2 and maxgrainsize is at
                                // least 0.04.
                                EvaluatePoint(pUVCtrlPnts[0], out org);

                                IwVector3d uvN = new IwVector3d();
                                EvaluateNormal(pUVCtrlPnts[0], true, true, out uvN);
                                IwVector3d wN = vDumpEvaluate[0] - org;
                                double test = uvN.Dot(wN);
                                test = IwMath.CleanUpNoise(test);
                                pOffsetSrf.SetOffsetDistance(test);
                                maxgrainsize = Math.Max(maxgrainsize, test * test);

                                var wE2 = pOffsetSrf.PeriodicUVDomainUnbounded;
                                pUVCtrlPnts[0] = wE2.ClampPoint2d(pUVCtrlPnts[0]);
                                // For the first span of a singular start, the derivative is
                                // dropped at the UV point solved 1% into the span instead of at
                                // the start point.
                                if ( (iCountOfSpans == 0) && bSingularity_start)
                                {
                                    p_curve.Evaluate(vInterval.Evaluate(0.01), 1, true, vDumpEvaluate);
                                    IwSolutionArray aStartSolutions = new IwSolutionArray(4);
                                    GlobalPointSolve(crUVDomain, IwSolverOperationType.Minimize, vDumpEvaluate[0], 1e-12, null, IwSolutionRequestedType.All, aStartSolutions);
                                    IwSolution wStart = aStartSolutions[0];
                                    IwVector2d vStartUV = new IwVector2d(wStart.m_vStart[0], wStart.m_vStart[1]);
                                    pOffsetSrf.DropVector(vStartUV, true, true, vDumpEvaluate[1], out pUVCtrlPnts[1]);
                                }
                                else
                                {
                                    var uv1 = PeriodicUVDomain.NormalizePoint(pUVCtrlPnts[0]);
                                    pOffsetSrf.DropVector(uv1, true, true, vDumpEvaluate[1], out pUVCtrlPnts[1]);
                                }

                                double sqChordalError;
                                // The marcher computes the UV point at wO starting from
                                // pUVCtrlPnts at wo. A nonzero status discards this seed's control
                                // points and ends its span loop.
                                iStatus = this.my_get_next_point_periodic_clamp(pOffsetSrf, crUVDomain, p_curve,
                                                                     dApproximationTolerance, wo, pUVCtrlPnts, wO,
                                                                     vNP, out sqChordalError);
                                if (iStatus != 0)
                                {
                                    pCtrlPntsNrm.ReSet();
                                    pdCtrlKnots.ReSet();
                                    break;
                                }

                                maxgrainsize = Math.Max(maxgrainsize, sqChordalError);
                                // The span end is the first target; targets are accepted or split
                                // until the stack empties.
                                my_push_point(wO, vNP, pdKnots);

                                while (0 != pdKnots.Size)
                                {
                                    my_stack_look(ref wO, vNP, pdKnots);
                                    my_fix_boundary_curves(crUVDomain, pUVCtrlPnts, vNP);
                                    bool didIt;
                                    this.my_test_span_accuracy(crUVDomain, p_curve, wo, pUVCtrlPnts,
                                                               wO, vNP, dApproximationTolerance, out didIt, out sqChordalError);
                                    // A step shorter than 1/8000 of the interval is accepted after
                                    // one direct attempt, so halving cannot stall forever. With an
                                    // interval of length 8, steps under 0.001 take this path.
                                    if (Math.Abs(wO - wo) * 8000.0 < crInterval.Max - crInterval.Min)
                                    {
                                        iCntFailedDecent++;
                                        if (iCntFailedDecent > 3)
                                        {
                                            if (grainsize < crInterval.Length / 500.0)
                                            {
                                                grainsize = grainsize * 2.0;
                                                iCntFailedDecent = 0;
                                            }
                                        }
                                        iStatus = this.my_get_next_point_periodic_clamp(pOffsetSrf, crUVDomain, p_curve, 
                                                                             dApproximationTolerance, wo, pUVCtrlPnts, wO, 
                                                                             vNP, out sqChordalError);
                                        if (0 != iStatus)
                                        {
                                            IwAssert.Message("premature");
                                        }
                                        didIt = true;
                                    }
                                    IwVector2d vUVDiff;
                                    vUVDiff = pUVCtrlPnts[0] - vNP[0];
                                    // If the UV point did not move, a span shorter than 1% of the
                                    // interval is abandoned alone. Otherwise the whole seed fails
                                    // with status 1, and setting iCountOfSpans ends the span loop.
                                    if (vUVDiff.LengthSquared() < 1e-12 * 1e-12)
                                    { // The parameters do not move; the curve is not found here.
                                        if (vInterval.Length < crInterval.Length / 100.0)
                                        {
                                            pdKnots.ReSet();
                                            break;
                                        }
                                        pCtrlPntsNrm.ReSet();
                                        pdCtrlKnots.ReSet();
                                        iCountOfSpans = pCCRef.GetSpanCount();
                                        iStatus = 1;
                                        break;
                                    }
                                    if (didIt)
                                    {
                                        if (vUVDiff.LengthSquared() > 1e-12 * 1e-12)
                                        {
                                            iPushPointIndex = 0;
                                            maxgrainsize = Math.Max(maxgrainsize, sqChordalError);
                                            this.my_add_to_curve(crUVDomain, pUVCtrlPnts, vNP, wo, wO, pCtrlPntsNrm, pdCtrlKnots,
                                                                 dApproximationTolerance, rpUVCurves);
                                            if (pCtrlPntsNrm.Size > 3000 && (false == bKludged))
                                            {
                                                IwAssert.Fails();
                                                bKludged = true;
                                            }
                                            for (int iterator = 0; iterator < 2; iterator++)
                                            {
                                                pUVCtrlPnts[iterator] = vNP[iterator];
                                            }
                                            wo = wO;
                                            my_pop_stack(ref wO, vNP, pdKnots);
                                            continue;
                                        }
                                    }
                                    // Otherwise the target is halved toward wo until the marcher
                                    // succeeds; from wo = 0 and wO = 1 it tries 0.5, then 0.25.
                                    // More than six failures since the last accepted step abandon
                                    // the seed.
                                    bool worked = false;
                                    while (false == worked)
                                    {
                                        wO = (wo + wO) / 2.0;
                                        iStatus = this.my_get_next_point_periodic_clamp(pOffsetSrf, crUVDomain, p_curve, dApproximationTolerance,
                                                                                    wo, pUVCtrlPnts, wO, vNP, out sqChordalError);
                                        if (iStatus != 0)
                                        {
                                            ++iPushPointIndex;
                                            if (6 < iPushPointIndex)
                                            {
                                                pCtrlPntsNrm.ReSet();
                                                pdCtrlKnots.ReSet();
                                                iCountOfSpans = pCCRef.GetSpanCount();
                                                break;
                                            }
                                        }
                                        else
                                            worked = true;
                                    }
                                    if (worked == false) break;

                                    maxgrainsize = Math.Max(maxgrainsize, sqChordalError);
                                    my_push_point(wO, vNP, pdKnots);
                                }//end while stack
                            }//end for SpanCount
                            // Emits any pending control points for this seed as a curve.
                            this.my_flush_curve(pCtrlPntsNrm, pdCtrlKnots, dApproximationTolerance, rpUVCurves);
                        }//end for
                    }//end if(0 == rpUVCurves.Size)
                }//end try
                finally
                {
                    IwVector3d.RecycleLittleVector3dArray(vDumpEvaluate);
                }

                if (rpUVCurves.Size < 1)
                {
                    return iStatus;
                }
                iStatus = 0;

                // Converts the largest squared error back into a distance.
                rdTheoreticalDeviation = IwMath.Sqrt( maxgrainsize );
                IwTArray<double> aCurveMaxDistance = new IwTArray<double>(16);
                for (int i = 0; i < rpUVCurves.Size; i++)
                {
                    IwCurve wV = rpUVCurves[i];
                    IwExtent1d wInterval = wV.NaturalInterval;
                    IwSurface me = this;
                    double retq;
                    IwCrvOnSurf p_vcr = new IwCrvOnSurf(wV, me);
                    // Measures the 3D curve against the UV curve mapped onto this surface over the
                    // UV curve's natural interval.
                    cr3dCurve.CurveMaxDistanceBetween( wInterval, p_vcr, wInterval.Min, wInterval.Max, 20, null, out retq);
                    rdMaxDistToSurf = Math.Max( retq, rdMaxDistToSurf);
                    aCurveMaxDistance.Add(retq);
                }
                
                // When curve i's box overlaps an earlier curve j's box, the curve with the larger
                // measured distance is disposed and removed. A tie removes i, and both parallel
                // arrays are kept in step.
                if(rpUVCurves.Size > 1)
                {// Of two curves with overlapping boxes, remove the one farther from the surface.
                    for(int i=0;i<rpUVCurves.Size;i++)
                    {
                        IwCurve wV = rpUVCurves[i];
                        IwExtent1d wInterval = wV.NaturalInterval;
                        IwExtent3d cextent1 = new IwExtent3d();
                        wV.CalculateBoundingBox( wInterval, ref cextent1);
                        
                        for(int j=0;j<i;j++)
                        {
                            IwCurve wV2 = rpUVCurves[j];
                            IwExtent1d wInterval2 = wV2.NaturalInterval;
                            IwExtent3d cextent2 = new IwExtent3d();
                            wV2.CalculateBoundingBox( wInterval2, ref cextent2);
                            if (!cextent2.AreDisjoint(cextent1))
                            {
                                int killer;
                                if(aCurveMaxDistance[i]<aCurveMaxDistance[j])
                                    killer = j;
                                else killer = i;
                                rpUVCurves[killer].Dispose();
                                i--;
                                rpUVCurves.RemoveAt(killer);
                                aCurveMaxDistance.RemoveAt(killer);
                                if (killer == (i+1)) break;
                            }
                        }
                    }
                }
                // The final filter runs only when the overall distance exceeds ten times the
                // tolerance, for example 0.1 for a tolerance of 0.01.
                if (rdMaxDistToSurf > (dApproximationTolerance * 10.0))
                {
                    if (rpUVCurves.Size > 1)
                    {// Keeping only curves that are already almost inside the surface.
                        // Curves under the tolerance are moved out and the rest disposed; if none
                        // qualify, every curve is kept unchanged.
                        IwTArray<IwCurve> aTmp = new IwTArray<IwCurve>();
                        double errs = 0.0;
                        for (int i = 0; i < rpUVCurves.Size; i++)
                        {
                            if (aCurveMaxDistance[i] < dApproximationTolerance)
                            {
                                aTmp.Add(rpUVCurves[i]);
                                rpUVCurves[i] = null;
                                errs = Math.Max(errs, aCurveMaxDistance[i]);
                            }
                        }
                        if (aTmp.Size > 0)
                        {
                            rdMaxDistToSurf = errs;

                            for (int i = 0; i < rpUVCurves.Size; i++)
                            {
                                if (rpUVCurves[i] != null)
                                    rpUVCurves[i].Dispose();
                            }

                            rpUVCurves.ReSet();
                            rpUVCurves.Append(aTmp);
                        }
                    }
                }
                return iStatus;
            }
            finally
            {
                IwSolutionArray.RecycleSolution(aSolutions);
            }
        }

        /// <summary>
        /// Traces with IwSurfaceDropCurve using a 20-degree angle value. aDev holds one deviation
        /// per traced curve. With bKeepIfOnSurface set, curves whose sampled distance exceeds ten
        /// times the tolerance are left out of every output; because the test is negated, a NaN
        /// distance still keeps the curve.
        /// </summary>
        public void DropAndTrimCurve(IwExtent2d crUVDomain, IwCurve cr3dCurve, IwExtent1d crInterval, double dApproximationTolerance, out double rdMaxDistToSurf, out double rdTheoreticalDeviation, IwTArray<IwCurve> rpUVCurves, bool bKeepIfOnSurface, bool bOptCurveIsOnSurface)
        {
            rpUVCurves.ReSet();
            rdTheoreticalDeviation = 0.0;
            rdMaxDistToSurf = 0.0;
            IwSurfaceDropCurve pSrf = new IwSurfaceDropCurve(this, crUVDomain, cr3dCurve, crInterval);
            pSrf.SetCurveIsOnSurface(bOptCurveIsOnSurface);

            IwTArray<IwCurve> aTmp = new IwTArray<IwCurve>();

            IwTArray<double> aDev = new IwTArray<double>();
            rdMaxDistToSurf = 0.0;
            int iStatus = pSrf.DoTrace(dApproximationTolerance, IwMath.DegreesToRadians(20.0), null, aTmp, aDev);

            for (int i = 0; i < aTmp.Size; i++)
            {
                IwCurve p_curve = aTmp[i];
                IwExtent1d interval = p_curve.NaturalInterval;

                IwSurface me = this;
                IwCrvOnSurf p_vcr = new IwCrvOnSurf(p_curve, me);
                double curveMaxDist;
                cr3dCurve.CurveMaxDistanceBetween( interval, p_vcr, interval.Min, interval.Max, 20, null, out curveMaxDist);                if ((bKeepIfOnSurface == false) || (!(curveMaxDist > dApproximationTolerance * 10.0)))
                {
                    rdMaxDistToSurf = Math.Max(curveMaxDist, rdMaxDistToSurf);
                    rpUVCurves.Add(p_curve);
                    rdTheoreticalDeviation = Math.Max(rdTheoreticalDeviation, aDev[i]);
                }
            }
        }

        /// <summary>
        /// With both flags false, every traced curve is kept.
        /// </summary>
        public void DropAndTrimCurve(IwExtent2d crUVDomain, IwCurve cr3dCurve, IwExtent1d crInterval, double dApproximationTolerance, out double rdMaxDistToSurf, out double rdTheoreticalDeviation, IwTArray<IwCurve> rpUVCurves)
        {
            DropAndTrimCurve(crUVDomain, cr3dCurve, crInterval, dApproximationTolerance, out rdMaxDistToSurf, out rdTheoreticalDeviation, rpUVCurves, false, false);
        }

        /// <summary>
        /// Snaps x and y to the domain edges when within 0.0001 of the domain extent; a width of
        /// 200 gives a threshold of 0.02. z is untouched.
        /// </summary>
        private static void SnapPointToIsoParametricDomain(IwExtent2d a, ref IwVector3d b)
        {
            double w = (double)0.0001;
            var w2 = a.DiagonalVector;
            double wx = w2.x * w;
            double wy = w2.y * w;
            var vMin = a.Min;
            var vMax = a.Max;
            if (Math.Abs(b.x - vMin.x) < wx)
                b.x = vMin.x;
            if (Math.Abs(b.y - vMin.y) < wy)
                b.y = vMin.y;
            if (Math.Abs(b.x - vMax.x) < wx)
                b.x = vMax.x;
            if (Math.Abs(b.y - vMax.y) < wy)
                b.y = vMax.y;
        }
    }
}
