/*
 * Advances a fillet's two-surface contact curve by one marching step and prepares the rails that
 * bound the finished fillet. StepSolve clips the requested step to both UV domains and predicts
 * the next UVs along the stored tangents. When a domain boundary cut the step, it first tries to
 * follow that boundary; otherwise, or if that fails, it runs an N-dimensional solve on a plane cut
 * across the 3D tangent. The rail routines classify each rail against its original face and trim
 * short end pieces before ProcessRollOver. They also intersect a rail with a side edge, split a
 * rail at a new vertex, and walk classification intervals to pick the side edge a rolled-over
 * fillet continues along.
 */
using System;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Fillet
{
    public abstract partial class IwFilletSolver : IwAObject
    {
        /// <summary>
        /// Returns with rbFoundGoodPoint false when no point was solved; rNextPoint is written only
        /// on success. On a successful boundary-following step, rdStep is rescaled to the distance
        /// actually travelled.
        /// </summary>
        public void StepSolve(IwTsectPnt crCurrentPoint, ref double rdStep, IwExtent2d crUVDomain1, IwExtent2d crUVDomain2, out bool rbFoundGoodPoint, out bool rbClipped, out bool rbBoundaryHit, IwTsectPnt rNextPoint)
        {
            rbFoundGoodPoint = false;
            rbClipped = false;
            rbBoundaryHit = false;
            IwExtent2d[] uvDomains = new IwExtent2d[2];
            uvDomains[0] = crUVDomain1;
            uvDomains[1] = crUVDomain2;
            // The clipping test is relative: with dStep = 0.5, a clipped value of 0.3 is less than
            // 0.5 - 5e-13, so the step shrinks to 0.3 and rbClipped is set; a clip of 0.5 - 1e-14
            // is ignored.
            double dClippedStep = rdStep;
            double dStep = dClippedStep;
            rbClipped = false;
            int lClippedSurface = 0;
            // The step is first shortened to where the straight UV tangent line leaves surface 0's
            // domain, then surface 1's; lClippedSurface records which surface clipped last, so the
            // boundary-following branch works on that surface.
            dClippedStep = uvDomains[0].ClipLine2d(crCurrentPoint.m_vUVCurvePV[0, 0], crCurrentPoint.m_vUVCurvePV[0, 1], dStep);
            if (Math.Abs(dClippedStep) < Math.Abs(dStep) - 1.0E-12 * Math.Abs(dStep))
            {
                dStep = dClippedStep;
                rbClipped = true;
            }
            dClippedStep = uvDomains[1].ClipLine2d(crCurrentPoint.m_vUVCurvePV[1, 0], crCurrentPoint.m_vUVCurvePV[1, 1], dStep);
            if (Math.Abs(dClippedStep) < Math.Abs(dStep) - 1.0E-12 * Math.Abs(dStep))
            {
                dStep = dClippedStep;
                lClippedSurface = 1;
                rbClipped = true;
            }
            dClippedStep = dStep;
            rbBoundaryHit = false;
            // A zero-length clipped step means the current point already sits on a boundary and
            // the tangent points outward, so the march reports a boundary hit without solving.
            if (IwMath.IsZero(dClippedStep))
            {
                rbFoundGoodPoint = false;
                rbBoundaryHit = true;
                return;
            }
            // Linear prediction in UV for each surface is point + step * UV tangent, clamped back
            // into the domain to absorb round-off at the clipped boundary.
            IwVector2d[] predictedUVs = new IwVector2d[2];
            predictedUVs[0] = crCurrentPoint.m_vUVCurvePV[0, 0] + dClippedStep * crCurrentPoint.m_vUVCurvePV[0, 1];
            predictedUVs[1] = crCurrentPoint.m_vUVCurvePV[1, 0] + dClippedStep * crCurrentPoint.m_vUVCurvePV[1, 1];
            predictedUVs[0] = uvDomains[0].ClampPoint2d(predictedUVs[0]);
            predictedUVs[1] = uvDomains[1].ClampPoint2d(predictedUVs[1]);
            
            if (rbClipped)
            {
                IwSrfParamType pt;
                double dIsoParam;
                double dFreeParam;
                // Decides which boundary was hit: a point on the Min.x or Max.x side fixes u, so
                // the fillet is followed along the iso-parameter line u = dIsoParam; otherwise v is
                // fixed at dIsoParam.
                if (Math.Abs(predictedUVs[lClippedSurface].x - uvDomains[lClippedSurface].Min.x) < 1E-12 || Math.Abs(predictedUVs[lClippedSurface].x - uvDomains[lClippedSurface].Max.x) < 1E-12)
                {
                    dIsoParam = predictedUVs[lClippedSurface].x;
                    dFreeParam = predictedUVs[lClippedSurface].y;
                    pt = IwSrfParamType.UDirection;
                }
                else
                {
                    dIsoParam = predictedUVs[lClippedSurface].y;
                    pt = IwSrfParamType.VDirection;
                    dFreeParam = predictedUVs[lClippedSurface].x;
                }
                double dIsoCurveParam;
                if (SolverType == IwFilletSolverType.ConstantDistance)
                {
                    // For constant-distance fillets the boundary point is found by a 1D solve over
                    // [0, 10 * target distance], starting from the offset value SetupOffsetValues
                    // gives for the current point.
                    IwFindClippedRadiusEFO iwFindClippedRadiusEFO = new IwFindClippedRadiusEFO(this, lClippedSurface, uvDomains, pt, dIsoParam, predictedUVs);
                    IwExtent1d crInterval = new IwExtent1d(0.0, iwFindClippedRadiusEFO.m_dTargetDistance * 10.0);
                    IwLocalSolve1d iwLocalSolve1d = new IwLocalSolve1d(iwFindClippedRadiusEFO, crInterval, false);
                    SetupOffsetValues(crCurrentPoint, out var pOffsetDist);
                    try
                    {
                        // A nonzero return code is treated as failure even if the solver reported
                        // a good point, and any exception also leaves rbFoundGoodPoint false,
                        // which sends control to the general N-dimensional solve below.
                        if (iwLocalSolve1d.SolveIt(pOffsetDist, 1E-12, out rbFoundGoodPoint, out double dSolvedValue) != 0)
                        {
                            rbFoundGoodPoint = false;
                        }
                        if (rbFoundGoodPoint)
                        {
                            // The EFO object works in "clipped surface" and "other surface" terms,
                            // so its results are mapped back to slots 0 and 1 by lClippedSurface.
                            if (lClippedSurface == 0)
                            {
                                rNextPoint.m_vUVCurvePV[0, 0] = iwFindClippedRadiusEFO.m_rUV;
                                rNextPoint.m_vUVCurvePV[1, 0] = iwFindClippedRadiusEFO.m_rOtherUV;
                            }
                            else
                            {
                                rNextPoint.m_vUVCurvePV[0, 0] = iwFindClippedRadiusEFO.m_rOtherUV;
                                rNextPoint.m_vUVCurvePV[1, 0] = iwFindClippedRadiusEFO.m_rUV;
                            }
                            // The solved 1D value is kept in user double 0 of the next point.
                            rNextPoint.m_adUserDoubles[0] = dSolvedValue;
                        }
                    }
                    catch
                    {
                        rbFoundGoodPoint = false;
                    }
                }
                else
                {
                    // For the other solver types, the boundary iso curve of the clipped surface is
                    // intersected with the other surface. The clamped predicted UV and the free
                    // coordinate serve as starting guesses.
                    IwVector3d pPoint = default;
                    m_pSurfaces[lClippedSurface].EvaluatePoint(predictedUVs[lClippedSurface], out pPoint);
                    IwIsoCurve crCurve = new IwIsoCurve(m_pSurfaces[lClippedSurface], pt, dIsoParam, true);
                    double pdOtherDist;
                    IwVector2d pCurrentPoint = default;
                    m_pSurfaces[1 - lClippedSurface].LocalCurveIntersect(uvDomains[1 - lClippedSurface], crCurve, crCurve.NaturalInterval, m_dApproximationTol, predictedUVs[1 - lClippedSurface], dFreeParam, out rbFoundGoodPoint, ref pCurrentPoint, out dIsoCurveParam, out pdOtherDist);
                    if (rbFoundGoodPoint)
                    {
                        // The intersection parameter dIsoCurveParam runs along the iso curve, so it replaces
                        // the free coordinate: v when u was fixed, u when v was fixed.
                        if (pt == IwSrfParamType.UDirection)
                        {
                            predictedUVs[lClippedSurface].y = dIsoCurveParam;
                        }
                        else
                        {
                            predictedUVs[lClippedSurface].x = dIsoCurveParam;
                        }
                        predictedUVs[1 - lClippedSurface] = pCurrentPoint;
                        rNextPoint.m_vUVCurvePV[0, 0] = predictedUVs[0];
                        rNextPoint.m_vUVCurvePV[1, 0] = predictedUVs[1];
                        if (SolverType == IwFilletSolverType.ConstRadiusAssisted)
                        {
                            // Offsets are turned off while the contact point is refined on the
                            // plane spanned by the two zero-offset normals, and must be reloaded
                            // afterwards so later evaluations see the offset surfaces again.
                            SetSurfacesToZeroOffset();
                            IwVector3d pdNormal = default;
                            IwVector3d pdNormal2 = default;
                            m_pSurfaces[0].EvaluateNormal(predictedUVs[0], true, true, out pdNormal);
                            m_pSurfaces[1].EvaluateNormal(predictedUVs[1], true, true, out pdNormal2);
                            IwVector3d rcPoint = default;
                            crCurve.EvaluatePoint(dIsoCurveParam, out rcPoint);
                            IwVector3d crDir = pdNormal * pdNormal2;
                            crDir.Unitize();
                            PointOnPlaneSolve(rcPoint, crDir, uvDomains[0], uvDomains[1], predictedUVs[0], predictedUVs[1], out var rbFoundGoodPoint2, rNextPoint);
                            if (!rbFoundGoodPoint2)
                            {
                                IwAssert.Fails();
                            }
                            ReloadSurfaceOffsets();
                        }
                    }
                }
                // Rescales the step by travelled / full UV length on surface 0. With rdStep = 0.2,
                // a unit UV tangent and a point 0.05 away, rdStep becomes 0.2 * 0.05 / 0.2 = 0.05.
                // The sign of rdStep is kept.
                if (rbFoundGoodPoint)
                {
                    IwVector2d rkVec = crCurrentPoint.m_vUVCurvePV[0, 0] - rNextPoint.m_vUVCurvePV[0, 0];
                    double dTravelled = rkVec.Length();
                    IwVector2d pos = crCurrentPoint.m_vUVCurvePV[0, 0] + rdStep * crCurrentPoint.m_vUVCurvePV[0, 1];
                    IwVector2d pos2 = crCurrentPoint.m_vUVCurvePV[0, 0] - pos;
                    double dFullStep = pos2.Length();
                    // A zero tangent would make the full-step length zero, so the divisor falls
                    // back to 1 to avoid dividing by zero.
                    if (dFullStep < 1E-12)
                    {
                        dFullStep = 1.0;
                    }
                    rdStep *= dTravelled / dFullStep;
                    return;
                }
            }
            // General solve, reached when the step was not clipped or boundary following failed.
            // The first four unknowns are (u, v) on surface 0 then (u, v) on surface 1, all
            // bounded by the domains and none periodic.
            IwExtentNd iwExtentNd = new IwExtentNd(GetJacobianSize());
            iwExtentNd[0] = new IwExtent1d(crUVDomain1.Min.x, crUVDomain1.Max.x);
            iwExtentNd[1] = new IwExtent1d(crUVDomain1.Min.y, crUVDomain1.Max.y);
            iwExtentNd[2] = new IwExtent1d(crUVDomain2.Min.x, crUVDomain2.Max.x);
            iwExtentNd[3] = new IwExtent1d(crUVDomain2.Min.y, crUVDomain2.Max.y);
            IwTArray<bool> periodicities = new IwTArray<bool>(16);
            periodicities.Add(false);
            periodicities.Add(false);
            periodicities.Add(false);
            periodicities.Add(false);
            IwTArray<double> guessValues = new IwTArray<double>(16);
            guessValues.Add(predictedUVs[0].x);
            guessValues.Add(predictedUVs[0].y);
            guessValues.Add(predictedUVs[1].x);
            guessValues.Add(predictedUVs[1].y);

            IwSurface pSurface = m_pSurfaces[0];
            IwSurface pSurface2 = m_pSurfaces[1];
            int lNumVariables = 4;
            int lSurface1Index = 0;
            int rlSurface2Index = 2;
            int lRailIndex = 0;
            // LoadInitialValues may append further unknowns with their bounds, periodicity flags
            // and guesses. It may also replace pSurface2 and move rlSurface2Index, so the solution
            // is read back through that index rather than a fixed 2.
            LoadInitialValues(lNumVariables, lRailIndex, pSurface, lSurface1Index, ref pSurface2, ref rlSurface2Index, iwExtentNd, periodicities, guessValues);
            IwTArray<double> rdSolution = new IwTArray<double>(16);
            // The constraint plane passes through the 3D point predicted along the 3D tangent and
            // has that tangent as its normal. The offset -p·d makes d·x + offset zero on the
            // plane; for p = (1,0,0) and d = (1,0,0) the offset is -1, giving the plane x = 1.
            IwVector3d direction = crCurrentPoint.m_v3DCurvePV[1];
            IwVector3d iwVector = crCurrentPoint.m_v3DCurvePV[0] + rdStep * direction;
            double offset = -iwVector.Dot(direction);
            IwFilletSphereSolveENFO iwFilletSphereSolveENFO = new IwFilletSphereSolveENFO(direction, offset, this);
            IwLocalSolveNd iwLocalSolveNd = new IwLocalSolveNd(iwFilletSphereSolveENFO, iwExtentNd, periodicities);
            iwLocalSolveNd.SetDesiredAccuracy(1E-24);
            // Up to eight boundary hits are tolerated and at most 30 iterations run, with a very
            // small residual target of 1e-24.
            iwLocalSolveNd.SetBoundaryHandler(IwBoundaryHandlerType.TotalBoundaryHits, 8);
            iwLocalSolveNd.SetMaximumItterations(30);
            iwLocalSolveNd.SolveIt(guessValues, m_dApproximationTol, out bool pbFoundGoodPoint, rdSolution);
            if (!pbFoundGoodPoint)
            {
                // A failed first attempt is retried once from the same guesses with plane
                // adjustments enabled; if that also fails, the method returns with no good point.
                iwFilletSphereSolveENFO.SetPlaneAdjusts(true);
                iwLocalSolveNd.SolveIt(guessValues, m_dApproximationTol, out pbFoundGoodPoint, rdSolution);
            }
            if (!pbFoundGoodPoint)
            {
                return;
            }
            rbFoundGoodPoint = true;
            rNextPoint.m_vUVCurvePV[0, 0].x = rdSolution[lSurface1Index];
            rNextPoint.m_vUVCurvePV[0, 0].y = rdSolution[lSurface1Index + 1];
            rNextPoint.m_vUVCurvePV[1, 0].x = rdSolution[rlSurface2Index];
            rNextPoint.m_vUVCurvePV[1, 0].y = rdSolution[rlSurface2Index + 1];
            // Unknowns beyond the two UV pairs are copied in order into the next point's user
            // doubles. Overrunning IW_MAX_USER_DOUBLES triggers an assertion.
            int lUserDouble = 0;
            int lSolutionIndex = rlSurface2Index + 2;
            while (lSolutionIndex < rdSolution.Size)
            {
                if (lUserDouble == IwTsectPnt.IW_MAX_USER_DOUBLES)
                {
                    IwAssert.Fails();
                }
                rNextPoint.m_adUserDoubles[lUserDouble++] = rdSolution[lSolutionIndex];
                lSolutionIndex++;
            }
        }

        /// <summary>
        /// Base solvers report that surface offsets may vary; derived solvers can override this.
        /// </summary>
        public virtual bool SurfaceOffsetsCanChange()
        {
            return true;
        }

        public void TestRollOver(IwTArray<IwFilletCorner> rAdjustedCorners)
        {
            // Iteration runs over a copy of the fillet geometry list taken before any
            // ProcessRollOver call.
            IwTArray<IwFilletGeom> filletGeoms = new IwTArray<IwFilletGeom>();
            filletGeoms.Append(m_vFilletGeoms);
            for (int i = 0; i < filletGeoms.Size; i++)
            {
                IwFilletGeom iwFilletGeom = filletGeoms[i];
                for (int j = 0; j < 2; j++)
                {
                    IwFilletEdge rail = iwFilletGeom.GetRail(j);
                    IwCurve curve = rail.Curve;
                    IwExtent1d naturalInterval = curve.NaturalInterval;
                    IwCurve uVTrimCurvePointer = rail.PrimaryEdgeuse.Mate.UVTrimCurvePointer;
                    // Each rail curve is classified against its original face through the mate
                    // edgeuse's UV trim curve. Tangency is ignored, and the classification is
                    // stored on the rail for later rollover processing.
                    IwCurveClass iwCurveClass = new IwCurveClass(curve, naturalInterval, uVTrimCurvePointer, ApproximationTol);
                    iwCurveClass.SetIgnoreTangency(true);
                    rail.SetCurveClass(iwCurveClass);
                    IwFace originalFace = rail.OriginalFace;
                    originalFace.CurveOnClassify(true, iwCurveClass, false, null);
                    int size = iwCurveClass.Size;
                    // Only split rails are examined, walking intervals from last to first. Any
                    // interval whose end points lie within 10 * approximation tolerance of each
                    // other is treated as a sliver; with tolerance 0.001, ends 0.004 apart count
                    // as one.
                    if (size > 1)
                    {
                        for (int intervalIndex = size - 1; intervalIndex >= 0; intervalIndex--)
                        {
                            IwExtent1d interval = iwCurveClass.GetAt(intervalIndex).Interval;

                            curve.EvaluatePoint(interval.Min, out IwVector3d a);
                            curve.EvaluatePoint(interval.Max, out IwVector3d b);
                            // The negated comparison also treats a NaN distance as short.
                            if (!(a.DistanceBetween(b) > 10.0 * m_dApproximationTol))
                            {
                                if (intervalIndex == 0)
                                {
                                    // A short first interval is squeezed at its start and a short
                                    // last interval at its end; a short interval in the middle is
                                    // only reported as a warning.
                                    iwCurveClass.SqueezeInterval(0, IwIntervalPosition.Start, true);
                                }
                                else if (intervalIndex == size - 1)
                                {
                                    iwCurveClass.SqueezeInterval(intervalIndex, IwIntervalPosition.End, true);
                                }
                                else
                                {
                                    IwAssert.Warning("Unexpected case TestRollOver b");
                                }
                            }
                        }
                    }
                }
                ProcessRollOver(iwFilletGeom, rAdjustedCorners);
            }
        }

        public void TrimRails()
        {
            // Each fillet geometry trims its own rail curves, in list order.
            for (int i = 0; i < m_vFilletGeoms.Size; i++)
            {
                m_vFilletGeoms[i].TrimRailCurves();
            }
        }

        /// <summary>
        /// Finds where a rail meets a side edge, then places the rail's end vertex there and also
        /// places the mate vertex on the opposite rail when one exists.
        /// </summary>
        public static void my_calc_rail_x_edge(IwFilletVertex pFV, IwFilletGeom pFG, int lRailIndex, IwFilletEdge pRail, IwEdge pSideEdge, IwVector3d? pGuess3DPnt)
        {
            IwFilletSolver filletSolver = pFG.FilletSolver;
            IwSurface baseSurface = filletSolver.GetSurface(lRailIndex).BaseSurface;

            // The side edge is searched for the edgeuse whose face lies on the base surface of the
            // solver surface for this rail. Finding none fails the assertion.
            IwEdgeuse iwEdgeuse = null;
            IwTArray<IwEdgeuse> edgeuses = new IwTArray<IwEdgeuse>();
            pSideEdge.GetEdgeuses(edgeuses);
            for (int i = 0; i < edgeuses.Size; i++)
            {
                if (edgeuses[i].Face.Surface == baseSurface)
                {
                    iwEdgeuse = edgeuses[i];
                    break;
                }
            }
            IwAssert.NotNull(iwEdgeuse);

            IwExtent1d interval = pSideEdge.Interval;
            bool bHaveGuess = false;
            double start = 0.0;
            // A 3D guess is projected onto the side edge by a single global minimization, and the
            // resulting edge parameter becomes the one start value tried.
            if (pGuess3DPnt.HasValue)
            {
                IwCurve curve = pSideEdge.Curve;
                IwSolutionArray rcSolutions = new IwSolutionArray(10);
                curve.GlobalPointSolve(interval, IwSolverOperationType.Minimize, pGuess3DPnt.Value, 1E-06, null, null, IwSolutionRequestedType.Single, rcSolutions);
                if (rcSolutions.Size < 1)
                {
                    IwAssert.Fails();
                }
                bHaveGuess = true;
                IwSolution iwSolution = rcSolutions[0];
                start = iwSolution.m_vStart[0];
            }
            // The rail-end intersection point is passed as the guess to RailEdgeuseIntersect, and
            // its UVs are read back afterwards as the result.
            IwTsectPnt crGuessPoin = pFV.GetVUAtRailEnd(pFG, null).IntersectionPoint;
            double pdDistTol = 0.0;
            bool pbFoundGood = false;
            // Without a guess, start parameters at fractions 0.1, 0.2, ... 0.9 of the edge
            // interval are tried until one intersection succeeds. With a guess only one attempt is
            // made, and its outcome is checked below.
            for (int j = 1; j <= 9; j++)
            {
                if (!bHaveGuess)
                {
                    start = interval.Evaluate(0.1 * j);
                }
                filletSolver.RailEdgeuseIntersect(lRailIndex, iwEdgeuse, start, out pbFoundGood, crGuessPoin, out pdDistTol);
                if (bHaveGuess || pbFoundGood)
                {
                    break;
                }
            }
            if (!pbFoundGood)
            {
                IwAssert.Fails();
            }
            IwFace originalFace = pRail.OriginalFace;
            IwAssert.NotNull(originalFace);
            // The vertex takes the rail surface's UV from the solved point and its 3D position
            // from the original face's surface at that UV, and is marked processed.
            IwVector2d pjVec = crGuessPoin.m_vUVCurvePV[lRailIndex, 0];
            IwVector3d pVec2d = default;
            originalFace.Surface.EvaluatePoint(pjVec, out pVec2d);
            pFV.SetOriginalUV(pjVec);
            pFV.Point = pVec2d;
            pFV.StatusOfVertex = IwFilStatus.Processed;
            IwFilletVertex mate = pFV.GetMate(0);
            if (mate != null)
            {
                IwFace originalFace2 = pFG.GetRail(1 - lRailIndex).OriginalFace;
                IwAssert.NotNull(originalFace2);

                // The mate gets the other rail's UV and point the same way, and the mate's own
                // rail-end intersection point is updated to match.
                IwVector2d pjVec2 = crGuessPoin.m_vUVCurvePV[1 - lRailIndex, 0];
                IwVector3d pVec2d2 = default;
                originalFace2.Surface.EvaluatePoint(pjVec2, out pVec2d2);
                mate.SetOriginalUV(pjVec2);
                mate.Point = pVec2d2;
                mate.StatusOfVertex = IwFilStatus.Processed;
                mate.GetVUAtRailEnd(pFG, null).IntersectionPoint.m_vUVCurvePV[1 - lRailIndex, 0] = pjVec2;
            }
        }

        /// <summary>
        /// Splits a rail at a new vertex: the old rail keeps its start and now ends at rpNewVert,
        /// while rpNewRail runs from rpNewVert to the old end vertex.
        /// </summary>
        public static void my_split_rail(IwFilletGeom pFG, IwFilletEdge pRailToSplit, out IwFilletVertex rpNewVert, out IwFilletEdge rpNewRail)
        {
            IwFilletBrep pseudoBrep = pFG.FilletSolver.FilletExecutive.PseudoBrep;

            IwFilletVertex railVertex = pRailToSplit.Vertex as IwFilletVertex;
            IwFilletVertex otherVertex = pRailToSplit.GetOtherVertex(railVertex) as IwFilletVertex;
            IwEdgeuse iwEdgeuse = pRailToSplit.PrimaryEdgeuse;
            IwVertexuse iwVertexuse = iwEdgeuse.Vertexuse;
            // The edgeuse whose vertexuse sits at the far vertex is chosen. For a closed rail,
            // where both vertices coincide, the oppositely oriented edgeuse is taken instead.
            if (iwVertexuse.Vertex != otherVertex)
            {
                iwEdgeuse = iwEdgeuse.Mate;
                iwVertexuse = iwEdgeuse.Vertexuse;
            }
            if (railVertex == otherVertex && iwEdgeuse.Orientation != IwOrientationType.OppositeOrientation)
            {
                iwEdgeuse = iwEdgeuse.Mate;
                iwVertexuse = iwEdgeuse.Vertexuse;
            }
            IwCurve uVTrimCurvePointer = iwEdgeuse.UVTrimCurvePointer;
            (iwEdgeuse as IwFilletEdgeuse).CurveUV = null;
            otherVertex.Remove(iwVertexuse);
            rpNewVert = new IwFilletVertex(pseudoBrep, null);
            rpNewVert.PostInsert(iwVertexuse);
            IwFilletEdge.MakeFilletEdge(pseudoBrep, rpNewVert, otherVertex, out rpNewRail, null);
            rpNewRail.SetFilletEdgeType(IwFilletEdgeType.IW_FE_RAIL);
            rpNewRail.SetOriginalFace(pRailToSplit.OriginalFace);
            IwFilletEdgeuse iwFilletEdgeuse = rpNewRail.PrimaryEdgeuse as IwFilletEdgeuse;
            // The new rail's edgeuse that starts at the far vertex is linked to the fillet
            // geometry.
            if (iwFilletEdgeuse.Vertexuse.Vertex != otherVertex)
            {
                iwFilletEdgeuse = iwFilletEdgeuse.Mate as IwFilletEdgeuse;
            }
            iwFilletEdgeuse.FilletGeom = pFG;
            // The new rail gets its own copy of the whole original curve, owned by the new rail,
            // plus the same tolerance and original face.
            IwCurve curve = pRailToSplit.Curve;
            IwCurve pPointer = null;
            curve.Copy(out pPointer);
            rpNewRail.Curve = pPointer;
            pPointer.SetOwner(rpNewRail);
            rpNewRail.Tolerance = pRailToSplit.Tolerance;
        }

        /// <summary>
        /// An edge without edgeuses counts as not convex. If the first edgeuse's shell bounds the
        /// brep's infinite region, the test uses its mate so convexity is measured from the other
        /// side.
        /// </summary>
        private static bool isConvexEdge(IwEdge pEdge, bool bTangentEdge)
        {
            IwTArray<IwEdgeuse> edgeuses = new IwTArray<IwEdgeuse>();
            pEdge.GetEdgeuses(edgeuses);
            if (edgeuses.Size == 0)
            {
                return false;
            }
            IwEdgeuse edgeuse = edgeuses[0];
            IwShell shell = edgeuse.Shell;
            IwRegion infiniteRegion = shell.Brep.InfiniteRegion;
            if (shell.Region == infiniteRegion)
            {
                edgeuse = edgeuse.Mate;
            }
            return edgeuse.IsConvexRadialSector(10, bTangentEdge);
        }

        /// <summary>
        /// Walks the rail's classification intervals from rlCurrIndx and decides whether the fillet
        /// keeps trimming side faces, continues along a side edge, or turns a corner.
        /// rpRolloverCornerEU and rpRolloverCornerV carry corner state between calls.
        /// </summary>
        public static void my_find_rollover_side_edge(IwCurveClass pCC, ref int rlCurrIndx, IwFilletEdge pRail, IwCurve pOrigRailCurve, IwCurve pOrigRailUVCurve, IwSurface pOrigFillet, bool bConvexFillet, out IwEdge rpSideEdge, out bool rbIsTangentialSideEdge, out bool rbTrimSideFaces, out bool rbOppositeNormals, ref IwEdgeuse rpRolloverCornerEU, ref IwVertex rpRolloverCornerV)
        {
            rpSideEdge = null;
            rbIsTangentialSideEdge = false;
            rbTrimSideFaces = false;
            rbOppositeNormals = false;
            IwEdge iwEdge = null;
            int lIntervalCount = pCC.Size;
            IwFilletVertex railVertex = pRail.Vertex as IwFilletVertex;
            IwFilletVertex otherVertex = pRail.GetOtherVertex(railVertex) as IwFilletVertex;
            IwFace originalFace = pRail.OriginalFace;
            IwAssert.NotNull(originalFace);

            rbTrimSideFaces = false;
            IwCurveInterval rcInterval;
            IwPointClass startPointClass;
            IwPointClass endPointClass;
            while (true)
            {
                rcInterval = pCC[rlCurrIndx];
                // At the first interval only, an unclassified start on a rail whose vertex is not
                // yet processed is skipped once.
                if (rlCurrIndx == 0 && !railVertex.IsProcessed() && rcInterval.StartPointClass.PointClass == IwPointClassType.Unclassified)
                {
                    rlCurrIndx++;
                    continue;
                }
                startPointClass = rcInterval.StartPointClass;
                endPointClass = rcInterval.EndPointClass;
                // On the last interval, an unclassified end at an unprocessed vertex returns with
                // nothing found. Otherwise the edge at the interval's start decides: matching
                // convexity means the side faces are trimmed, and a mismatch makes it the side
                // edge.
                if (rlCurrIndx >= lIntervalCount - 1)
                {
                    if (rcInterval.StartPointClass.PointClass != IwPointClassType.Edge)
                    {
                        IwAssert.Fails();
                    }
                    if (rcInterval.EndPointClass.PointClass == IwPointClassType.Unclassified && !otherVertex.IsProcessed())
                    {
                        return;
                    }
                    iwEdge = (rcInterval.StartPointClass.ObjectUsed as IwEdge);
                    rbIsTangentialSideEdge = my_test_manifold_tangent_edge(iwEdge, out rbOppositeNormals, 1E-06);
                    bool bLastEdgeConvex = isConvexEdge(iwEdge, rbIsTangentialSideEdge);
                    if (bConvexFillet == bLastEdgeConvex)
                    {
                        rbTrimSideFaces = true;
                    }
                    else
                    {
                        rpSideEdge = iwEdge;
                    }
                    return;
                }
                // Each inner interval must end on an edge. The walk stops at the first edge that
                // is tangential or whose convexity differs from the fillet's. Edges that match set
                // rbTrimSideFaces and move on to the next interval.
                if (rcInterval.EndPointClass.PointClass != IwPointClassType.Edge)
                {
                    IwAssert.Fails();
                }
                iwEdge = (rcInterval.EndPointClass.ObjectUsed as IwEdge);
                rbIsTangentialSideEdge = my_test_manifold_tangent_edge(iwEdge, out rbOppositeNormals, 1E-06);
                if (rbIsTangentialSideEdge)
                {
                    break;
                }
                bool bEdgeConvex = isConvexEdge(iwEdge, rbIsTangentialSideEdge);
                if (bConvexFillet != bEdgeConvex)
                {
                    break;
                }
                rbTrimSideFaces = true;
                rlCurrIndx++;
            }
            // Both ends on edges with an unclassified middle means the rail leaves the face
            // between two edge crossings, so the edge walk may have to turn a corner.
            if (startPointClass.PointClass == IwPointClassType.Edge && endPointClass.PointClass == IwPointClassType.Edge && rcInterval.MidPointClass.PointClass == IwPointClassType.Unclassified)
            {
                IwEdge startEdge = startPointClass.ObjectUsed as IwEdge;
                IwEdge endEdge = endPointClass.ObjectUsed as IwEdge;
                IwEdgeuse iwEdgeuse = startEdge.PrimaryEdgeuse;
                if (iwEdgeuse.Face != originalFace)
                {
                    iwEdgeuse = iwEdgeuse.Radial;
                }
                double crCrvParameter = startPointClass.CrvParameter;
                double crCrvParameter2 = endPointClass.CrvParameter;
                IwCurve curve = startEdge.Curve;
                // Orientation compares the side edge's first derivative at the crossing with the
                // fillet surface's [0,1] derivative at the interval start's UV. That derivative is
                // flipped when v lies above the domain midpoint, and an angle under 90 degrees
                // counts as the same orientation.
                IwVector3d[] edgeDerivs = new IwVector3d[2];
                curve.Evaluate(crCrvParameter, 1, true, edgeDerivs);
                IwVector3d nbrVec = edgeDerivs[1];
                double dIntervalStart = rcInterval.Interval.Min;
                IwVector3d pOutNd = default;
                pOrigRailUVCurve.EvaluatePoint(dIntervalStart, out pOutNd);
                IwVector2d crUV = new IwVector2d(pOutNd.x, pOutNd.y);
                IwVector3d[,] filletDerivs = new IwVector3d[2, 2];
                pOrigFillet.Evaluate(crUV, 1, 1, true, true, true, filletDerivs);
                IwVector3d nbrVec2 = filletDerivs[0, 1];
                IwExtent2d naturalUVDomain = pOrigFillet.NaturalUVDomain;
                IwVector2d iwVector2d = naturalUVDomain.Evaluate(0.5, 0.5);
                if (crUV.y > iwVector2d.y)
                {
                    nbrVec2 = -nbrVec2;
                }
                nbrVec2.AngleBetweenInRadians(nbrVec, out var pdRadians);
                IwOrientationType iwOrientationType = (pdRadians < Math.PI / 2.0) ? IwOrientationType.SameOrientation : IwOrientationType.OppositeOrientation;
                // With a corner already in progress, the walk steps to the clockwise edgeuse
                // around the corner. If that edge is not yet the end edge, it becomes the side
                // edge and the corner state advances; otherwise the corner state is cleared.
                if (rpRolloverCornerEU != null)
                {
                    IwEdgeuse cWEdgeuse = rpRolloverCornerEU.Radial.CWEdgeuse;
                    if (rbIsTangentialSideEdge)
                    {
                        my_test_manifold_tangent_edge(cWEdgeuse.Edge, out rbOppositeNormals, 1E-06);
                    }
                    if (cWEdgeuse.Edge != endEdge)
                    {
                        rpRolloverCornerV = cWEdgeuse.Vertexuse.Vertex;
                        rpRolloverCornerEU = cWEdgeuse.CWEdgeuse;
                        rpSideEdge = cWEdgeuse.Edge;
                        return;
                    }
                    rpRolloverCornerEU = null;
                    rpRolloverCornerV = null;
                }
                else
                {
                    if (iwEdgeuse.Orientation != iwOrientationType)
                    {
                        iwEdgeuse = iwEdgeuse.Mate;
                    }
                    IwEdgeuse radialEdgeuse = iwEdgeuse.Radial;
                    bool bIsCorner = startEdge != endEdge;
                    // A single closed edge also counts as a corner when the crossing parameters
                    // run against the chosen orientation, for example going from 0.8 back to 0.2
                    // on a same-oriented edge.
                    if (startEdge == endEdge && startEdge.IsClosed() && ((crCrvParameter < crCrvParameter2 && iwOrientationType == IwOrientationType.OppositeOrientation) || (crCrvParameter > crCrvParameter2 && iwOrientationType == IwOrientationType.SameOrientation)))
                    {
                        bIsCorner = true;
                    }
                    if (bIsCorner)
                    {
                        // At a corner the radial edgeuse's vertex becomes the corner vertex. The
                        // side edge is the next clockwise edge when the radial edge is tangential,
                        // and the radial edge itself otherwise.
                        rbIsTangentialSideEdge = my_test_manifold_tangent_edge(radialEdgeuse.Edge, out rbOppositeNormals, 1E-06);
                        rpRolloverCornerV = radialEdgeuse.Vertexuse.Vertex;
                        rpRolloverCornerEU = radialEdgeuse.CWEdgeuse;
                        if (rbIsTangentialSideEdge)
                        {
                            rpSideEdge = rpRolloverCornerEU.Edge;
                        }
                        else
                        {
                            rpSideEdge = radialEdgeuse.Edge;
                        }
                        return;
                    }
                }
            }
            // If only the final interval remains and it ends unclassified at an unprocessed
            // vertex, the index simply advances. Otherwise the last examined edge becomes the side
            // edge and any corner edgeuse is cleared.
            if (rlCurrIndx + 1 == lIntervalCount - 1 && pCC[rlCurrIndx + 1].EndPointClass.PointClass == IwPointClassType.Unclassified && !otherVertex.IsProcessed())
            {
                rlCurrIndx++;
            }
            else
            {
                rpRolloverCornerEU = null;
                rpSideEdge = iwEdge;
            }
        }
    }
}
