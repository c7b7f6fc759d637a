/*
 * Traces the curves on a surface where a condition defined by a subclass holds, working inside a
 * rectangular UV domain, and returns each curve as a cubic B-spline in 3D and in UV, together with
 * its largest deviation. DoTrace drives the work. It first seeds start points from the four domain
 * edges, or copies a whole edge when the edge itself satisfies the condition. It then marches a
 * curve from each seed with TraceCurve and converts the marched points with FlushCurve. Finally
 * FindInteriorCurves searches the surface cache tree for closed loops that touch no output curve.
 * m_vCurvePoints holds the curve currently being marched and m_vStartPoints the pending seeds.
 * FlushCurve must follow each trace because it empties the point list, and TraceCurve only
 * initialises a start point when that list is empty.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Curve;
using System;

namespace Teltazo.SolidsSharp.Construction
{
    /// <summary>
    /// Subclasses supply the four abstract members, which decide which (u,v) points are on the
    /// curve and fill in their derivatives. The inherited solver fields are set in the constructor
    /// to search the surface cache's tree.
    /// </summary>
    public abstract class IwSurfaceTracer : IwGlobalSolverRef
    {
        /// <summary>
        /// Points of the curve being traced, ordered by m_dCurveParameter. TraceCurve appends to
        /// it, ReverseCurveDirection rebuilds it in reverse, and FlushCurve drains it. A non-empty
        /// list makes TraceCurve continue from its last node instead of seeding a new curve.
        /// </summary>
        public IwTList<IwTracePnt> m_vCurvePoints = new IwTList<IwTracePnt>();
        /// <summary>
        /// Pending seeds. DoTrace pops them from the end, AddStartPoint skips near-duplicates, and
        /// TestPoint removes the ones a trace reaches on the domain edge, so one curve is not
        /// traced again from its other end.
        /// </summary>
        public IwTList<IwTracePnt> m_vStartPoints = new IwTList<IwTracePnt>();
        public IwSurface m_cpSurface;
        /// <summary>
        /// Every step is clipped or clamped to this rectangle, and reaching one of its sides can
        /// end a trace.
        /// </summary>
        public IwExtent2d m_vUVDomain;
        public double m_dAngleTolRadians;
        /// <summary>
        /// Largest allowed 3D gap between a Hermite span and the true curve. Multiples of it set
        /// the on-curve radii (4x and 10x) and the closure radii (2x and 3x).
        /// </summary>
        public double m_d3DApproximationTol;
        public double m_dNodeConverganceTol;
        /// <summary>
        /// Seed of the interior trace in progress, and null at every other time. While it is set,
        /// TestPoint checks whether the curve has come back to it.
        /// </summary>
        public IwTracePnt m_pStartPoint;
        /// <summary>
        /// 1 while the points run in trace order. It becomes -1 after TraceCurve reverses the list
        /// because the start tangent leaves the domain, and DoTrace checks it to restore forward
        /// order before flushing.
        /// </summary>
        public double m_dCurveTraceDirection;
        /// <summary>
        /// Set by TestPoint when the trace returns to m_pStartPoint. FindInteriorCurves then skips
        /// the backward trace.
        /// </summary>
        public bool m_bCurveIsClosed;

        /// <summary>
        /// Solves for a curve point near crGuessUV, starting from crCurrPnt. Callers read rUVFound
        /// only when rbFoundAnswer is true.
        /// </summary>
        public abstract void LocalPointSolve(IwTracePnt crCurrPnt, IwVector2d crGuessUV, IwTracePnt crNextPnt, out bool rbFoundAnswer, ref IwVector2d rUVFound);

        /// <summary>
        /// Fills the point's UV and 3D derivative arrays and its point type at crUV. Index [0] is
        /// used as the position and index [1] as the tangent that marching steps along.
        /// FindInteriorCurves treats a return of 0 as success.
        /// </summary>
        public abstract int ComputePointValues(IwVector2d crUV, IwTracePnt rCurrPnt, IwTracePnt pPrevPnt, double? pdStepSize);

        /// <summary>
        /// Fills crSolutions with places on a boundary edge where the curve crosses. Callers read
        /// m_vStart[0], and for ranges also m_vEnd[0], as the free surface parameter along that
        /// edge.
        /// </summary>
        public abstract void FindSolutionsOnBoundaryCurve(IwCurve crBoundaryCurve, IwExtent1d crInterval, int lSide, IwSrfParamType eSurfParam, IwSolutionArray crSolutions);

        /// <summary>
        /// Point test. It is called with bRefinePoint true for candidate seeds and false when
        /// sampling whole iso lines in TestIsoCurve.
        /// </summary>
        public abstract bool DoesPointLieOnCurve(IwVector2d rUV, bool bRefinePoint);

        /// <summary>
        /// Derives a default 3D tolerance from the surface size and configures the inherited solver
        /// for a two-variable node search over one tree.
        /// </summary>
        public IwSurfaceTracer(IwSurface cpSurface, IwExtent2d crUVDomain)
        {
            // Default limit, about 0.349 radians (20 degrees), on the turn between the 3D tangents
            // of consecutive trace points.
            m_dAngleTolRadians = 0.3490658503988659;
            m_pStartPoint = null;
            m_cpSurface = cpSurface;
            m_vUVDomain = crUVDomain;
            IwVector3d pt_under_adjust;
            pt_under_adjust = new IwVector3d();
            IwVector3d ptA;
            ptA = new IwVector3d();
            IwVector3d pt_max;
            pt_max = new IwVector3d();
            cpSurface.EvaluatePoint(crUVDomain.Min, out ptA);
            cpSurface.EvaluatePoint(crUVDomain.Evaluate(0.5, 0.5), out pt_under_adjust);
            cpSurface.EvaluatePoint(crUVDomain.Max, out pt_max);
            // Measures the path from the min corner through the centre to the max corner, so a
            // surface whose opposite corners map to the same 3D point still gets a non-zero
            // length. Example: min corner, centre and max corner at x = 0, 5 and 10 on a line give
            // 10, so the tolerance is 0.01.
            double dApproxDiagLength = ptA.DistanceBetween(pt_under_adjust) + pt_under_adjust.DistanceBetween(pt_max);
            m_d3DApproximationTol = dApproxDiagLength / 1000d;
            // The cache's tree becomes the only solver tree, and FindInteriorCurves later searches
            // it through SolveIt.
            IwSurfaceCacheRef spSrfCache = IwSurface.GetSurfaceCacheRef(m_cpSurface);
            IwAssert.NotNull(spSrfCache);
            IwTreeRef<int> spTree = spSrfCache.Tree;
            m_eSolverOperation = IwSolverOperationType.Intersect;
            m_eSolutionRequested = IwSolutionRequestedType.Nodes;
            m_lNumTrees = 1;
            m_dBestAnswerSoFarSq = 0d;
            m_dAtDistance = 0d;
            m_dAtDistanceSq = 0d;
            m_lNumVariables = 2;
            m_apTrees[0] = spTree;
            m_d3dTolerance = 0d;
            m_dCurveTraceDirection = 1d;
            m_bCurveIsClosed = false;
        }

        /// <summary>
        /// Both tolerance arguments are always assigned, overriding the constructor defaults, so
        /// callers must pass real values. Results are collected locally and appended to whichever
        /// output arrays are non-null. The method returns 0 in every case.
        /// </summary>
        public virtual int DoTrace(double pdOpt3DApproximationTol, double pdOptAngleTolRadians, IwTArray<IwCurve> p3DCurves, IwTArray<IwCurve> pSurfaceUVCurves, IwTArray<double> pDeviations)
        {
            m_d3DApproximationTol = pdOpt3DApproximationTol;
            m_dAngleTolRadians = pdOptAngleTolRadians;
            
            IwSurfaceCacheRef spSrfCache = IwSurface.GetSurfaceCacheRef(m_cpSurface);
            IwAssert.NotNull(spSrfCache);
            var check = spSrfCache.GetSurfaceContinuity(m_vUVDomain);
            // Tracing needs C1 continuity; surfaces below it over the domain trip the assertion.
            if (check < IwContinuityType.MathContinuity1)
                IwAssert.Fails();
            // Local buffers also serve as the list of curves already found, which IsPointOnCurve
            // and FindInteriorCurves consult while the trace goes on.
            IwTArray<IwCurve> p3DRealAnswers = new IwTArray<IwCurve>();
            IwTArray<IwCurve> pSurfaceUVRealAnswers = new IwTArray<IwCurve>();
            IwTArray<double> pRealDeviations = new IwTArray<double>();
            // Checking out the cache is paired with CheckInCache in the finally block. The two
            // cache flags changed below are restored there as well, even if tracing throws.
            IwCacheMgr.CheckOutCache(spSrfCache);
            bool pointTestEnabled = spSrfCache.PointTestEnabled;
            spSrfCache.PointTestEnabled = false;
            bool processBoundaryCurvesFlag = spSrfCache.ProcessBoundaryCurvesFlag;
            spSrfCache.ProcessBoundaryCurvesFlag = true;
            try
            {
                FindBoundaryStartPoints(p3DRealAnswers, pSurfaceUVRealAnswers, pRealDeviations);
                // The seed list changes inside the loop. TraceCurve can queue a singular end point
                // as a new seed, and TestPoint can remove seeds reached at the domain edge.
                while (m_vStartPoints.LastNodeInList != null)
                {
                    IwTracePnt pStartTSP = m_vStartPoints.LastNodeInList;
                    IwAssert.NotNull(pStartTSP);
                    // Reset for each seed because a previous trace may have left the direction at
                    // -1.
                    m_dCurveTraceDirection = 1d;
                    m_vStartPoints.RemoveLast();
                    // Only a zero status leads to a flush. A status of 1 means TraceCurve caught
                    // an exception.
                    if (TraceCurve(pStartTSP, p3DRealAnswers) == 0)
                    {
                        // Restores forward order so the flushed curve runs from the seed onward.
                        if (m_dCurveTraceDirection == -1d)
                            ReverseCurveDirection();
                        FlushCurve(p3DRealAnswers, pSurfaceUVRealAnswers, pRealDeviations);
                    }
                }
                // Runs after all boundary seeds, so loops already traced from the boundary are
                // present when it checks for overlap.
                FindInteriorCurves(p3DRealAnswers, pSurfaceUVRealAnswers, pRealDeviations);
            }
            finally
            {
                IwCacheMgr.CheckInCache(spSrfCache);
                spSrfCache.PointTestEnabled = pointTestEnabled;
                spSrfCache.ProcessBoundaryCurvesFlag = processBoundaryCurvesFlag;
            }
            if (p3DCurves != null)
            {
                int newRealAnswers = p3DCurves.Append(p3DRealAnswers);
            }
            if (pSurfaceUVCurves != null)
            {
                int newSurfaceUVRealAnswers = pSurfaceUVCurves.Append(pSurfaceUVRealAnswers);
            }
            if (pDeviations != null)
            {
                int newRealDeviations = pDeviations.Append(pRealDeviations);
            }

            return 0;
        }

        /// <summary>
        /// Returns true on the first curve within reach and false for an empty list. Degenerate
        /// curves are compared by distance to their start point (within 4x tolerance); other curves
        /// use DropPoint (within 10x tolerance). Example: with a tolerance of 0.01, a point 0.03
        /// from a degenerate curve counts as on it.
        /// </summary>
        public virtual bool IsPointOnCurve(IwVector3d crPointToTest, IwTArray<IwCurve> cr3DCurves)
        {
            bool rbOnCurve = false;
            for (int ii = 0; ii < cr3DCurves.Size; ++ii)
            {
                IwCurve crvCheck = cr3DCurves[ii];
                if (crvCheck.IsDegenerate())
                {
                    IwExtent1d param_range = crvCheck.NaturalInterval;
                    IwVector3d end_point;
                    end_point = new IwVector3d();
                    crvCheck.EvaluatePoint(param_range.Min, out end_point);
                    if (end_point.DistanceBetween(crPointToTest) < m_d3DApproximationTol * 4d)
                    {
                        rbOnCurve = true;
                        break;
                    }
                    else
                        continue;
                }
                else
                {
                    double rdDist;
                    bool rbFound;
                    double rdParam;
                    // Projects onto the whole natural interval with no guess point or parameter,
                    // and only rbFound is read.
                    crvCheck.DropPoint(crvCheck.NaturalInterval, crPointToTest, new System.Nullable<IwVector3d>(), m_d3DApproximationTol * 10d, new System.Nullable<double>(), out rbFound, out rdDist, out rdParam);
                    if (rbFound)
                    {
                        rbOnCurve = true;
                        break;
                    }
                }
            }
            return rbOnCurve;
        }

        /// <summary>
        /// Edge k = ii*2 + jj is the side chosen by ii (0 = min, 1 = max) with parameter jj (0 = u,
        /// 1 = v) held fixed. An edge lying wholly on the curve is emitted directly as an output
        /// curve; otherwise its crossing points become seeds.
        /// </summary>
        public virtual void FindBoundaryStartPoints(IwTArray<IwCurve> r3DCurves, IwTArray<IwCurve> rSurfaceUVCurves, IwTArray<double> rDeviations)
        {
            IwTArray<IwCurve> boundaryCurves = new IwTArray<IwCurve>(4);
            IwSurfaceCacheRef spSrfCache = IwSurface.GetSurfaceCacheRef(m_cpSurface);
            IwAssert.NotNull(spSrfCache);
            spSrfCache.GetIsoBoundaryCurves(m_vUVDomain, m_d3DApproximationTol, out var _, boundaryCurves);
            IwSolutionArray pSolutions = IwSolutionArray.RecycleSolution();
            try
            {
                for (int ii = 0; ii <= 1; ++ii)
                {
                    double dIntervalFractionAlong = ii;
                    for (int jj = 0; jj <= 1; ++jj)
                    {
                        IwSrfParamType eParamType = IwSrfParamType.UDirection;
                        if (jj == 1)
                        {
                            eParamType = IwSrfParamType.VDirection;
                        }
                        IwCurve p3DBoundaryCurve = boundaryCurves[(ii * 2) + jj];
                        // Range of the free parameter along this edge. For jj = 0 that is the v
                        // range.
                        IwExtent1d rgOtherParam = new IwExtent1d(m_vUVDomain.Min[1 - jj], m_vUVDomain.Max[1 - jj]);
                        IwAssert.NotNull(p3DBoundaryCurve);
                        if (!p3DBoundaryCurve.IsDegenerate())
                        {
                            bool rbBoundaryIsSolution;
                            // Evaluate(f, f) with f equal to 0 or 1 gives the min or max corner,
                            // and [jj] takes its fixed coordinate. Example: ii = 1, jj = 0 gives
                            // Max.x.
                            double dParamToClimb = m_vUVDomain.Evaluate(dIntervalFractionAlong, dIntervalFractionAlong)[jj];
                            TestIsoCurve(eParamType, dParamToClimb, out rbBoundaryIsSolution);
                            if (rbBoundaryIsSolution)
                            {
                                // Samples one interior point of the edge, so an edge that
                                // coincides in 3D with a curve already emitted is not added twice.
                                double dTestParam = rgOtherParam.Evaluate(0.45678);
                                IwVector3d rPointOnCurve;
                                rPointOnCurve = new IwVector3d();
                                p3DBoundaryCurve.EvaluatePoint(dTestParam, out rPointOnCurve);
                                if (!IsPointOnCurve(rPointOnCurve, r3DCurves))
                                {
                                    IwCurve p3DBoundaryCurveCopy;
                                    p3DBoundaryCurve.Copy(out p3DBoundaryCurveCopy);
                                    IwAssert.NotNull(p3DBoundaryCurveCopy);
                                    r3DCurves.Add(p3DBoundaryCurveCopy);
                                    double rdFar;
                                    IwTArray<IwCurve> chkList = new IwTArray<IwCurve>();
                                    // Projects the copied edge into UV. With two UV pieces the
                                    // side index ii chooses one; any count other than one or two
                                    // trips the assertion. rdFar is recorded as this curve's
                                    // deviation.
                                    int sts_code = m_cpSurface.DropCurve(m_vUVDomain, p3DBoundaryCurveCopy, p3DBoundaryCurveCopy.NaturalInterval, m_d3DApproximationTol, out rdFar, out var _, chkList);
                                    if (chkList.Size == 2)
                                        rSurfaceUVCurves.Add(chkList[ii]);
                                    else if (chkList.Size == 1)
                                        rSurfaceUVCurves.Add(chkList[0]);
                                    else
                                        IwAssert.Fails();
                                    rDeviations.Add(rdFar);
                                }
                            }
                            else
                            {
                                FindSolutionsOnBoundaryCurve(p3DBoundaryCurve, rgOtherParam, ii, eParamType, pSolutions);
                                for (int kk = 0; kk < pSolutions.Size; ++kk)
                                {
                                    IwSolution pSol = pSolutions[kk];
                                    // A single crossing gives one candidate seed, and a range
                                    // gives candidates at both of its ends.
                                    if (pSol.m_eSolutionType == IwSolutionType.SingleValue)
                                    {
                                        IwVector2d testUV;
                                        testUV = new IwVector2d();
                                        // The candidate keeps the edge's fixed coordinate and
                                        // takes the solved free parameter in the other slot.
                                        testUV[jj] = m_vUVDomain.Evaluate(dIntervalFractionAlong, dIntervalFractionAlong)[jj];
                                        testUV[1 - jj] = pSol.m_vStart[0];
                                        // Refinement is requested for candidates, and
                                        // AddStartPoint drops any that repeat an existing seed.
                                        if (DoesPointLieOnCurve(testUV, true))
                                        {
                                            IwTracePnt pTSP = new IwTracePnt();
                                            pTSP.m_ePointType = IwTracePointType.IW_TP_NORMAL;
                                            pTSP.m_vUVCurvePV[0] = testUV;
                                            AddStartPoint(pTSP);
                                        }
                                    }
                                    if (pSol.m_eSolutionType == IwSolutionType.RangeOfValues)
                                    {
                                        IwVector2d testUV;
                                        testUV = new IwVector2d();
                                        testUV[jj] = m_vUVDomain.Evaluate(dIntervalFractionAlong, dIntervalFractionAlong)[jj];
                                        testUV[1 - jj] = pSol.m_vStart[0];
                                        if (DoesPointLieOnCurve(testUV, true))
                                        {
                                            IwTracePnt pTSP = new IwTracePnt();
                                            pTSP.m_ePointType = IwTracePointType.IW_TP_NORMAL;
                                            pTSP.m_vUVCurvePV[0] = testUV;
                                            AddStartPoint(pTSP);
                                        }
                                        testUV[jj] = m_vUVDomain.Evaluate(dIntervalFractionAlong, dIntervalFractionAlong)[jj];
                                        testUV[1 - jj] = pSol.m_vEnd[0];
                                        if (DoesPointLieOnCurve(testUV, true))
                                        {
                                            IwTracePnt pTSP = new IwTracePnt();
                                            pTSP.m_ePointType = IwTracePointType.IW_TP_NORMAL;
                                            pTSP.m_vUVCurvePV[0] = testUV;
                                            AddStartPoint(pTSP);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                // The pooled solution array is returned in every case.
                IwSolutionArray.RecycleSolution(pSolutions);
            }
        }

        /// <summary>
        /// Builds cubic Hermite spans in UV and 3D between the two points, with tangents scaled by
        /// the step, and compares them with true curve points at five interior samples. It fails
        /// when any local solve fails or a gap exceeds the 3D tolerance; otherwise it reports the
        /// largest gap.
        /// </summary>
        public virtual void ComputeSpanDeviation(IwTracePnt crCurrPnt, IwTracePnt crNextPnt, double dStepSize, out double rdDeviationFound, out bool rbSatisfiesTolerances)
        {
            rdDeviationFound = 0d;
            rbSatisfiesTolerances = false;
            IwHermiteCurve tanCurve = new IwHermiteCurve(crCurrPnt.m_vUVCurvePV[0], crCurrPnt.m_vUVCurvePV[1] * dStepSize, crNextPnt.m_vUVCurvePV[0], crNextPnt.m_vUVCurvePV[1] * dStepSize, 3);
            IwHermiteCurve tan3DCurve = new IwHermiteCurve(crCurrPnt.m_v3DCurvePV[0], crCurrPnt.m_v3DCurvePV[1] * dStepSize, crNextPnt.m_v3DCurvePV[0], crNextPnt.m_v3DCurvePV[1] * dStepSize, 3);
            int nSample = 5;
            double dMaxDeviationSq = 0d;
            double d3DApproximationTol_Sq = m_d3DApproximationTol * m_d3DApproximationTol;
            for (int ii = 0; ii < nSample; ++ii)
            {
                // Samples at 1/6 through 5/6. The endpoints are the trace points themselves and
                // would add nothing.
                double dParam = (ii + 1) / ((double)(nSample + 1));
                IwVector3d testUVPnt;
                testUVPnt = new IwVector3d();
                tanCurve.EvaluatePoint(dParam, out testUVPnt);
                // The UV Hermite is evaluated as a 3D vector, and its x and y are the u and v
                // values.
                IwVector2d testUV = new IwVector2d(testUVPnt.x, testUVPnt.y);
                testUV = m_vUVDomain.ClampPoint2d(testUV);
                m_cpSurface.EvaluatePoint(testUV, out testUVPnt);
                IwVector2d rUVFound;
                rUVFound = new IwVector2d();
                bool rbFoundAnswer;
                IwTracePnt pNextPnt = new IwTracePnt();
                // Each sample uses the UV span as its guess and is solved back onto the true
                // curve.
                LocalPointSolve(crCurrPnt, testUV, pNextPnt, out rbFoundAnswer, ref rUVFound);
                if (!rbFoundAnswer)
                {
                    rbSatisfiesTolerances = false;
                    return;
                }
                IwVector3d rPntFound;
                rPntFound = new IwVector3d();
                IwVector3d rPnt3DTanFound;
                rPnt3DTanFound = new IwVector3d();
                m_cpSurface.EvaluatePoint(rUVFound, out rPntFound);
                tan3DCurve.EvaluatePoint(dParam, out rPnt3DTanFound);
                // Squared distances avoid a square root per sample. Example: a tolerance of 0.01
                // is compared as 1e-4.
                double dActualDevSq = rPnt3DTanFound.DistanceBetweenSquared(rPntFound);
                if (dActualDevSq > dMaxDeviationSq)
                {
                    dMaxDeviationSq = dActualDevSq;
                    if (dMaxDeviationSq > d3DApproximationTol_Sq)
                    {
                        rbSatisfiesTolerances = false;
                        return;
                    }
                }
            }
            rdDeviationFound = IwMath.Sqrt(dMaxDeviationSq);
            rbSatisfiesTolerances = true;
        }

        /// <summary>
        /// Marches from rStartPoint until TestPoint, the domain, step underflow or the 3000-step
        /// cap stops it, appending points to m_vCurvePoints. It returns 0, or 1 if an exception was
        /// caught.
        /// </summary>
        public virtual int TraceCurve(IwTracePnt rStartPoint, IwTArray<IwCurve> r3DCurves)
        {
            try
            {
                m_bCurveIsClosed = false;
                int iCount = 0;
                IwVector2d vStartUV = rStartPoint.m_vUVCurvePV[0];
                // A seed is initialised only for a new curve. A backward trace from
                // FindInteriorCurves reaches here with points already present and continues from
                // the last one.
                if (m_vCurvePoints.FirstNodeInList == null)
                {
                    int sts = ComputePointValues(vStartUV, rStartPoint, null, new System.Nullable<double>());
                    // A tangent start is an isolated point. It is kept, to be flushed as a
                    // degenerate curve, only when it is not already on an output curve, and no
                    // marching happens.
                    if (rStartPoint.m_ePointType == IwTracePointType.IW_TP_TANGENT_POINT)
                    {
                        if (!IsPointOnCurve(rStartPoint.m_v3DCurvePV[0], r3DCurves))
                        {
                            rStartPoint.m_dCurveParameter = 0d;
                            rStartPoint.m_dDeviation = 0d;
                            m_vCurvePoints.Append(rStartPoint);
                        }
                        return 0;
                    }
                    else
                    {
                        rStartPoint.m_dCurveParameter = 0d;
                        rStartPoint.m_dDeviation = 0d;
                        m_vCurvePoints.Append(rStartPoint);
                    }
                }
                if (m_dCurveTraceDirection == 1d)
                {
                    // Checks whether a step of 1e-6 along the start tangent leaves the domain,
                    // with a tolerance of 1e-11.
                    IwVector2d vEpsilonAlong = rStartPoint.m_vUVCurvePV[0] + (1E-06d * rStartPoint.m_vUVCurvePV[1]);
                    if (!m_vUVDomain.ContainsPoint2d(vEpsilonAlong, 1E-11d))
                    {
                        bool rbClosedProcess = true;
                        // If the surface is closed in u the start wraps to the opposite u side, so
                        // the trace continues across the seam. The v direction is considered only
                        // when the surface is not closed in u.
                        if (m_cpSurface.IsClosed(m_vUVDomain, IwSrfParamType.UDirection))
                        {
                            if (vEpsilonAlong.x < m_vUVDomain.Min.x)
                            {
                                // Example: with u in [0, 1], a start at u = 0 whose tangent points
                                // toward negative u moves to u = 1.
                                rStartPoint.m_vUVCurvePV[0].x = m_vUVDomain.Max.x;
                                rbClosedProcess = false;
                            }
                            else if (vEpsilonAlong.x > m_vUVDomain.Max.x)
                            {
                                rStartPoint.m_vUVCurvePV[0].x = m_vUVDomain.Min.x;
                                rbClosedProcess = false;
                            }
                        }
                        else if (m_cpSurface.IsClosed(m_vUVDomain, IwSrfParamType.VDirection))
                        {
                            if (vEpsilonAlong.y < m_vUVDomain.Min.y)
                            {
                                rStartPoint.m_vUVCurvePV[0].y = m_vUVDomain.Max.y;
                                rbClosedProcess = false;
                            }
                            else if (vEpsilonAlong.y > m_vUVDomain.Max.y)
                            {
                                rStartPoint.m_vUVCurvePV[0].y = m_vUVDomain.Min.y;
                                rbClosedProcess = false;
                            }
                        }
                        // With no wrap possible, the list is reversed, which for a lone start
                        // point flips its tangent into the domain, and the direction is recorded
                        // as -1.
                        if (rbClosedProcess)
                        {
                            m_dCurveTraceDirection = -1d;
                            ReverseCurveDirection();
                        }
                    }
                }
                double dOldStepSize = 0d;
                bool bDone = false;
                double dLastDeviation = 0d;
                int iNullStepCount = 0;
                int iCountSteps = 0;
                while (!bDone)
                {
                    iCountSteps++;
                    IwTracePnt rTracePnt = m_vCurvePoints.LastNodeInList;
                    // Gives 1% of the smaller domain side on the first step and keeps the current
                    // size afterward.
                    ComputeStepSize(rTracePnt, dOldStepSize, out dOldStepSize);
                    IwTracePnt rNextPnt = new IwTracePnt();
                    rNextPnt.m_ePointType = IwTracePointType.IW_TP_NORMAL;
                    bool rbFoundGoodPoint;
                    double rdAngleFoundRad;
                    bool rbClipped;
                    bool rbBoundaryHit;
                    if (ComputeNextPoint(rTracePnt, dOldStepSize, rNextPnt, out rbFoundGoodPoint, out dLastDeviation, out rdAngleFoundRad, out rbClipped, out rbBoundaryHit) != 0)
                        rbFoundGoodPoint = false;
                    // Hitting the boundary ends the trace once more than three steps have been
                    // taken. Earlier hits fall through to the halving below.
                    if (rbBoundaryHit && iCountSteps > 3)
                        break;
                    bool bApproachingBound = false;
                    // Halves until a point is accepted. Example: from 0.01, fourteen halvings
                    // reach about 6.1e-7, which is below 1e-6, so the trace ends.
                    while (!rbFoundGoodPoint)
                    {
                        dOldStepSize /= 2d;
                        if (dOldStepSize < 1E-06)
                        {
                            bDone = true;
                            break;
                        }
                        bApproachingBound = true;
                        if (ComputeNextPoint(rTracePnt, dOldStepSize, rNextPnt, out rbFoundGoodPoint, out dLastDeviation, out rdAngleFoundRad, out rbClipped, out rbBoundaryHit) != 0)
                            rbFoundGoodPoint = false;
                    }
                    if (bDone)
                        break;
                    // A first attempt far inside the tolerances (under 1/8 of the deviation limit
                    // and half the angle limit) lets the step grow by doubling, keeping the last
                    // accepted point.
                    if (!rbClipped && !bApproachingBound && (dLastDeviation < (m_d3DApproximationTol / 8d)) && (rdAngleFoundRad < (m_dAngleTolRadians / 2d)) && !rbClipped)
                    {
                        double dPVCurveParam = rNextPnt.m_dCurveParameter;
                        IwTracePnt pGoodPV = null;
                        while (rbFoundGoodPoint && !rbClipped)
                        {
                            dOldStepSize *= 2d;
                            pGoodPV = rNextPnt;
                            rNextPnt = new IwTracePnt();
                            rNextPnt.m_ePointType = IwTracePointType.IW_TP_NORMAL;
                            ComputeStepSize(rTracePnt, dOldStepSize, out dOldStepSize);
                            if (ComputeNextPoint(rTracePnt, dOldStepSize, rNextPnt, out rbFoundGoodPoint, out dLastDeviation, out rdAngleFoundRad, out rbClipped, out rbBoundaryHit) != 0)
                                rbFoundGoodPoint = false;
                            // A doubled step that does not advance the curve parameter past the
                            // last one is treated as a failure.
                            if (rbFoundGoodPoint && rNextPnt.m_dCurveParameter <= (dPVCurveParam + 1E-12d))
                            {
                                rbFoundGoodPoint = false;
                                break;
                            }
                            else
                                dPVCurveParam = rNextPnt.m_dCurveParameter;
                        }
                        if (bDone)
                            break;
                        // After a failed doubling, the step and point go back to the last ones
                        // that passed.
                        if (!rbFoundGoodPoint)
                        {
                            dOldStepSize /= 2d;
                            rNextPnt = pGoodPV;
                        }
                    }
                    // If the seed and its first step both lie on existing output curves, this
                    // curve has already been traced, so the loop stops without adding the step.
                    if (iCountSteps == 1)
                    {
                        if (IsPointOnCurve(rNextPnt.m_v3DCurvePV[0], r3DCurves) && IsPointOnCurve(rStartPoint.m_v3DCurvePV[0], r3DCurves))
                            break;
                    }
                    if (dOldStepSize < 1E-06)
                    {
                        iNullStepCount++;
                        bDone = true;
                    }
                    else
                        iNullStepCount = 0;
                    if (iNullStepCount > 10 || bDone)
                        bDone = true;
                    else
                    {
                        // The point is appended even when TestPoint ends the trace, so the
                        // stopping point becomes the curve's end.
                        TestPoint(rNextPnt, out bDone);
                        AddPointToCurve(rNextPnt);
                    }
                    iCount++;
                    if (iCount > 3000)
                        bDone = true;
                }
                IwTracePnt rFinalTP = m_vCurvePoints.LastNodeInList;
                // A trace ending at a singularity after more than one step queues that point as a
                // seed, so the curve can be continued past it.
                if (rFinalTP.m_ePointType == IwTracePointType.IW_TP_SINGULARITY && iCount > 1)
                {
                    IwTracePnt rTSPTest = new IwTracePnt();
                    rTSPTest = rFinalTP;
                    AddStartPoint(rTSPTest);
                }
            }
            catch (System.Exception e)
            {
                // The stack trace is reported and status 1 is returned.
                IwAssert.Message(e.StackTrace.ToString());
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Drains m_vCurvePoints and writes one 3D curve, one UV curve and one deviation per curve
        /// kept. A single non-tangent point, or two points closer than the tolerance, produces
        /// nothing.
        /// </summary>
        public void FlushCurve(IwTArray<IwCurve> r3DCurves, IwTArray<IwCurve> rSurfaceUVCurves, IwTArray<double> rDeviations)
        {
            IwTArray<IwTracePnt> pTSPs = new IwTArray<IwTracePnt>(200);
            m_vCurvePoints.GetAllNodes(pTSPs);
            while (m_vCurvePoints.LastNodeInList != null)
                m_vCurvePoints.RemoveLast();
            if (pTSPs.Size == 1)
            {
                if (pTSPs[0].m_ePointType == IwTracePointType.IW_TP_TANGENT_POINT)
                {
                    // A lone tangent point becomes a two-control-point curve with both points
                    // equal, over knots 0 and 1 with multiplicity 2 each, once in 3D and once in
                    // UV.
                    IwTracePnt pTSPs1 = pTSPs[0];
                    IwTArray<IwVector3d> r3DTemp = new IwTArray<IwVector3d>(2);
                    r3DTemp.Add(pTSPs1.m_v3DCurvePV[0]);
                    r3DTemp.Add(pTSPs1.m_v3DCurvePV[0]);
                    IwTArray<double> rKnotsTemp = new IwTArray<double>(2, 2);
                    rKnotsTemp[0] = 0d;
                    rKnotsTemp[1] = 1d;
                    IwTArray<int> rMultiplicityTemp = new IwTArray<int>(2, 2);
                    rMultiplicityTemp[0] = 2;
                    rMultiplicityTemp[1] = 2;
                    IwBSplineCurve pSpl;
                    IwBSplineCurve.CreateCanonical(3, 1, r3DTemp, IwBSplineCurveForm.Unspecified, rMultiplicityTemp, rKnotsTemp, IwKnotType.UnspecifiedKnots, null, null, out pSpl);
                    r3DCurves.Add(pSpl);
                    r3DTemp[0] = new IwVector3d(pTSPs1.m_vUVCurvePV[0]);
                    r3DTemp[1] = new IwVector3d(pTSPs1.m_vUVCurvePV[0]);
                    IwBSplineCurve.CreateCanonical(2, 1, r3DTemp, IwBSplineCurveForm.Unspecified, rMultiplicityTemp, rKnotsTemp, IwKnotType.UnspecifiedKnots, null, null, out pSpl);
                    rSurfaceUVCurves.Add(pSpl);
                    rDeviations.Add(pTSPs1.m_dDeviation);
                    return;
                }
            }
            if (pTSPs.Size < 2)
                return;
            if (pTSPs.Size == 2)
            {
                IwTracePnt pTSP_Test1 = pTSPs[0];
                IwTracePnt pTSP_Test2 = pTSPs[1];
                if (pTSP_Test1.m_v3DCurvePV[0].DistanceBetween(pTSP_Test2.m_v3DCurvePV[0]) < m_d3DApproximationTol)
                    return;
            }
            IwTArray<double> rKnots = new IwTArray<double>();
            IwTArray<IwVector3d> rCntrlPoly = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> pCPUV = new IwTArray<IwVector3d>();
            double dMaxDeviation = 0d;
            // Converts each Hermite span to cubic Bezier control points P0, P0 + D0*s/3, P1 -
            // D1*s/3 and P1, where s is the parameter span. Example: points at x = 0 and x = 0.5,
            // both with tangent (1, 0, 0), and s = 0.5 give inner control points at x = 1/6 and x
            // = 1/3.
            for (int ii = 1; ii < pTSPs.Size; ++ii)
            {
                IwTracePnt pTSP_Start = pTSPs[ii - 1];
                IwTracePnt pTSP_End = pTSPs[ii];
                // The curve's deviation is the largest stored deviation over all of its points.
                if (pTSP_Start.m_dDeviation > dMaxDeviation)
                    dMaxDeviation = pTSP_Start.m_dDeviation;
                if (pTSP_End.m_dDeviation > dMaxDeviation)
                    dMaxDeviation = pTSP_End.m_dDeviation;
                double dSpan = pTSP_End.m_dCurveParameter - pTSP_Start.m_dCurveParameter;
                // Shared span ends are added once, so n spans give n + 1 knots and 3n + 1 control
                // points.
                if (rKnots.Size == 0)
                    rKnots.Add(pTSP_Start.m_dCurveParameter);
                rKnots.Add(pTSP_End.m_dCurveParameter);
                IwVector3d vKnotPoint = new IwVector3d(pTSP_Start.m_v3DCurvePV[0]);
                IwVector3d vEndPoint = new IwVector3d(pTSP_End.m_v3DCurvePV[0]);
                IwVector3d vSDer = new IwVector3d(pTSP_Start.m_v3DCurvePV[1] * dSpan);
                IwVector3d vEDer = new IwVector3d(pTSP_End.m_v3DCurvePV[1] * dSpan);
                IwVector3d vSCP = vKnotPoint + (vSDer / 3d);
                IwVector3d vECP = vEndPoint - (vEDer / 3d);
                if (rCntrlPoly.Size == 0)
                    rCntrlPoly.Add(vKnotPoint);
                rCntrlPoly.Add(vSCP);
                rCntrlPoly.Add(vECP);
                rCntrlPoly.Add(vEndPoint);
                // UV control points are stored in IwVector3d arrays because my_flush_curve takes
                // 3D arrays; the dimension argument of 2 marks them as UV.
                IwVector2d vKnotPointPV = new IwVector2d(pTSP_Start.m_vUVCurvePV[0]);
                IwVector2d vEndPointPV = new IwVector2d(pTSP_End.m_vUVCurvePV[0]);
                IwVector2d vSDerPV = new IwVector2d(pTSP_Start.m_vUVCurvePV[1] * dSpan);
                IwVector2d vEDerPV = new IwVector2d(pTSP_End.m_vUVCurvePV[1] * dSpan);
                IwVector2d vSCPbPV = vKnotPointPV + (vSDerPV / 3d);
                IwVector2d vECPbPV = vEndPointPV - (vEDerPV / 3d);
                if (pCPUV.Size == 0)
                    pCPUV.Add(new IwVector3d(vKnotPointPV));
                pCPUV.Add(new IwVector3d(vSCPbPV));
                pCPUV.Add(new IwVector3d(vECPbPV));
                pCPUV.Add(new IwVector3d(vEndPointPV));
            }
            // The 3D and UV curves share one knot vector, so equal parameters match up across the
            // two.
            my_flush_curve(3, rCntrlPoly, rKnots, r3DCurves);
            my_flush_curve(2, pCPUV, rKnots, rSurfaceUVCurves);
            rDeviations.Add(dMaxDeviation);
        }

        /// <summary>
        /// Runs the inherited solver over the surface tree. Each node whose box, grown by the
        /// tolerance, meets no output curve seeds a local solve at the centre of its UV domain. A
        /// new seed is traced forward, then backward unless it closed, and the result is flushed.
        /// </summary>
        public virtual void FindInteriorCurves(IwTArray<IwCurve> r3DCurves, IwTArray<IwCurve> rSurfaceUVCurves, IwTArray<double> rDeviations)
        {
            IwSolutionArray pSolutions;
            pSolutions = new IwSolutionArray(100);
            SolveIt(IwSolverOperationType.FindSomething, IwSolutionRequestedType.Nodes, 0d, 0d, null, pSolutions);
            for (int ii = 0; ii < pSolutions.Size; ++ii)
            {
                IwSolution pSol = pSolutions[ii];
                // The node index leads to the node data, which names the node's own UV subdomain
                // in the surface cache.
                int iNode = (int)pSol.m_apNodes[0];
                IwTreeRef<int> spTree = m_apTrees[0];
                int nodeData = spTree.GetNodeData(iNode);
                IwSurfaceCacheRef spSrfCache = (IwSurfaceCacheRef)spTree.OwningTree;
                IwExtent2d rgUVDomain = spSrfCache.GetAuxUVDomain(nodeData);
                IwExtent3d rBox = spTree.GetNodeBBox(iNode);
                rBox.ExpandAbsolute(m_d3DApproximationTol);
                bool boolUsed = false;
                // Output curves grow inside this loop, so curves traced from earlier nodes already
                // cover later nodes.
                for (int jj = 0; jj < r3DCurves.Size; ++jj)
                {
                    IwCurve crCurve = r3DCurves[jj];
                    IwCurveCacheRef spCrvCache = (IwCurveCacheRef)IwCacheMgr.GetOrCreateObjectCache(IwObjectCacheType.Curve, crCurve);
                    IwAssert.NotNull(spCrvCache);
                    if (spCrvCache.Tree.IntersectsBox(rBox))
                    {
                        boolUsed = true;
                        break;
                    }
                }
                if (!boolUsed)
                {
                    IwVector2d CenterUV = rgUVDomain.Evaluate(0.5, 0.5);
                    IwTracePnt pPntV = new IwTracePnt();
                    IwTracePnt pPntVNew;
                    pPntVNew = new IwTracePnt();
                    bool rbFound;
                    IwVector2d rUVOut;
                    rUVOut = new IwVector2d();
                    // This zero 3D tangent is the only value given to the otherwise blank point
                    // passed as the current point.
                    pPntV.m_v3DCurvePV[1] = new IwVector3d(0d, 0d, 0d);
                    LocalPointSolve(pPntV, CenterUV, pPntVNew, out rbFound, ref rUVOut);
                    if (rbFound)
                    {
                        IwVector3d v3DPnt;
                        v3DPnt = new IwVector3d();
                        m_cpSurface.EvaluatePoint(rUVOut, out v3DPnt);
                        if (!IsPointOnCurve(v3DPnt, r3DCurves))
                        {
                            IwTracePnt pTSPV = new IwTracePnt();
                            pTSPV.m_ePointType = IwTracePointType.IW_TP_NORMAL;
                            int error = ComputePointValues(rUVOut, pTSPV, null, new System.Nullable<double>());
                            if (error == 0)
                            {
                                // Setting the seed turns on loop closure detection in TestPoint
                                // for this trace.
                                m_pStartPoint = pTSPV;
                                m_dCurveTraceDirection = 1d;
                                int stsTS1 = TraceCurve(pTSPV, r3DCurves);
                                // For an open curve, reversing the list puts the seed last.
                                // TraceCurve then continues from it in the other direction, and a
                                // second reversal puts the whole curve back in forward order.
                                if (!m_bCurveIsClosed && pTSPV.m_ePointType != IwTracePointType.IW_TP_SINGULARITY)
                                {
                                    ReverseCurveDirection();
                                    m_dCurveTraceDirection = -1d;
                                    pTSPV = m_vCurvePoints.LastNodeInList;
                                    int stsTS2 = TraceCurve(pTSPV, r3DCurves);
                                    ReverseCurveDirection();
                                    m_dCurveTraceDirection = 1d;
                                }
                                FlushCurve(r3DCurves, rSurfaceUVCurves, rDeviations);
                                // Cleared so closure checks do not carry over to boundary traces
                                // or later seeds.
                                m_pStartPoint = null;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Example: a domain 2 by 0.5 gives a first step of 0.005.
        /// </summary>
        public virtual void ComputeStepSize(IwTracePnt rTracePnt, double dOldStepSize, out double rdNewStepSize)
        {
            IwVector2d vDomainDiagon = m_vUVDomain.DiagonalVector;
            if (IwMath.IsZero(dOldStepSize))
            {
                rdNewStepSize = Math.Min(vDomainDiagon.x, vDomainDiagon.y) * 0.01d;
            }
            else
                rdNewStepSize = dOldStepSize;
        }

        /// <summary>
        /// Tries one step of dStepSize along the UV tangent and reports whether the resulting point
        /// is acceptable, with its deviation and turn angle. It returns 1 for a zero clipped step
        /// or an exception, and 0 otherwise; callers treat a non-zero return as not acceptable.
        /// </summary>
        public virtual int ComputeNextPoint(IwTracePnt rTracePnt, double dStepSize, IwTracePnt rNextPnt, out bool rbFoundGoodPoint, out double rdDeviationFound, out double rdAngleFoundRad, out bool rbClipped, out bool rbBoundaryHit)
        {
            rbFoundGoodPoint = false;
            rdDeviationFound = 0d;
            rdAngleFoundRad = 0d;
            rbClipped = false;
            rbBoundaryHit = false;
            try
            {
                // A singular point that is not the curve's first point cannot be stepped past. It
                // is reported as clipped and as a boundary hit.
                if (rTracePnt.m_ePointType == IwTracePointType.IW_TP_SINGULARITY)
                {
                    if (m_vCurvePoints.FirstNodeInList != rTracePnt)
                    {
                        rbClipped = true;
                        rbBoundaryHit = true;
                        rbFoundGoodPoint = false;
                        return 0;
                    }
                }
                rNextPnt.m_ePointType = IwTracePointType.IW_TP_NORMAL;
                double dTestStep = dStepSize;
                // Shortens the step so the tangent line stays inside the domain. A shrink larger
                // than a relative 1e-12 counts as clipped.
                dStepSize = m_vUVDomain.ClipLine2d(rTracePnt.m_vUVCurvePV[0], rTracePnt.m_vUVCurvePV[1], dStepSize);
                rbClipped = false;
                if (dStepSize < (dTestStep - 1E-12d * dTestStep))
                    rbClipped = true;
                rbBoundaryHit = false;
                if (IwMath.IsZero(dStepSize))
                {
                    rbFoundGoodPoint = false;
                    rbBoundaryHit = true;
                    return 1;
                }
                IwVector2d vTestUV = rTracePnt.m_vUVCurvePV[0] + (dStepSize * rTracePnt.m_vUVCurvePV[1]);
                vTestUV = m_vUVDomain.ClampPoint2d(vTestUV);
                bool rbFoundAnswer = false;
                IwVector2d rUVFound = new IwVector2d();
                // Provisional parameter. It is rescaled below once the actual step length is
                // known.
                rNextPnt.m_dCurveParameter = rTracePnt.m_dCurveParameter + dStepSize;
                LocalPointSolve(rTracePnt, vTestUV, rNextPnt, out rbFoundAnswer, ref rUVFound);
                if (!rbFoundAnswer)
                {
                    rbFoundGoodPoint = false;
                    return 0;
                }
                double errorDist = rUVFound.DistanceBetween(vTestUV);
                int sts = ComputePointValues(rUVFound, rNextPnt, rTracePnt, new System.Nullable<double>());
                IwVector2d vStepSize = rNextPnt.m_vUVCurvePV[0] - rTracePnt.m_vUVCurvePV[0];
                double dStepLenOut = vStepSize.Length();
                vStepSize = rTracePnt.m_vUVCurvePV[0] - vTestUV;
                double dStepLenPlan = vStepSize.Length();
                // A step that does not move, or a planned move of zero, is treated as reaching the
                // boundary.
                if (dStepLenOut < 1E-12 || dStepLenPlan < 1E-12)
                {
                    rbFoundGoodPoint = false;
                    rbBoundaryHit = true;
                    return 0;
                }
                // Rescales by actual over planned UV length. Example: step 0.01 with a tangent of
                // length 2 plans 0.02; landing 0.015 away makes the step 0.0075.
                dStepSize *= dStepLenOut / dStepLenPlan;
                rNextPnt.m_dCurveParameter = rTracePnt.m_dCurveParameter + dStepSize;
                // A turn beyond the angle tolerance rejects the point, except when the step is
                // 1e-10 or smaller.
                rTracePnt.m_v3DCurvePV[1].AngleBetweenInRadians(rNextPnt.m_v3DCurvePV[1], out rdAngleFoundRad);
                if (rdAngleFoundRad > m_dAngleTolRadians && dStepSize > 1E-10)
                {
                    rbFoundGoodPoint = false;
                    return 0;
                }
                double t;
                // The new point is projected onto the current UV tangent line, and a negative t
                // means it lies behind the current point.
                IwGeometryUtilities.LineClosestPoint((IwVector3d)rTracePnt.m_vUVCurvePV[0], (IwVector3d)rTracePnt.m_vUVCurvePV[1], (IwVector3d)rNextPnt.m_vUVCurvePV[0], out t);
                if (t < 0d)
                {
                    rbFoundGoodPoint = false;
                    return 0;
                }
                // Final acceptance and the deviation come from the span check.
                ComputeSpanDeviation(rTracePnt, rNextPnt, dStepSize, out rdDeviationFound, out rbFoundGoodPoint);
                // Reaching a singularity marks the step clipped, which stops TraceCurve from
                // trying to enlarge it.
                if (rNextPnt.m_ePointType == IwTracePointType.IW_TP_SINGULARITY)
                    rbClipped = true;
            }
            catch (System.Exception e)
            {
                IwAssert.Message(e.StackTrace.ToString());
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Holds one parameter at dParam and samples ten evenly spaced points (fractions 0, 1/9,
        /// ... 1) along the other, without refinement. It returns true only if every sample lies on
        /// the curve.
        /// </summary>
        public virtual void TestIsoCurve(IwSrfParamType eSurfParam, double dParam, out bool rbBoundaryIsSolution)
        {
            rbBoundaryIsSolution = false;
            int iCountSubSample = 10;
            IwVector2d newParamMin = new IwVector2d(m_vUVDomain.Min);
            IwVector2d newParamMax = new IwVector2d(m_vUVDomain.Max);
            if (eSurfParam == IwSrfParamType.UDirection)
            {
                newParamMin = new IwVector2d(dParam, newParamMin.y);
                newParamMax = new IwVector2d(dParam, newParamMax.y);
            }
            else
            {
                newParamMin = new IwVector2d(newParamMin.x, dParam);
                newParamMax = new IwVector2d(newParamMax.x, dParam);
            }
            // This extent is flat in the fixed direction, so Evaluate(f, f) moves only along the
            // free parameter.
            IwExtent2d paramExtent = new IwExtent2d(newParamMin, newParamMax);
            for (int ii = 0; ii < iCountSubSample; ++ii)
            {
                double dFraction = ii / ((double)(iCountSubSample - 1));
                if (dFraction > 1d)
                    dFraction = 1d;
                IwVector2d testUV = paramExtent.Evaluate(dFraction, dFraction);
                if (!DoesPointLieOnCurve(testUV, false))
                    return;
            }
            rbBoundaryIsSolution = true;
        }

        /// <summary>
        /// Requires at least one point. It reverses the point order, negates entries [1] and [2] of
        /// both derivative arrays, and renumbers parameters from 0 using the original gaps.
        /// Example: parameters 0, 0.3 and 1.0 become 0, 0.7 and 1.0 in reversed order.
        /// </summary>
        public virtual void ReverseCurveDirection()
        {
            IwAssert.NotNull(m_vCurvePoints.LastNodeInList);
            IwTArray<IwTracePnt> pEntireCurve = new IwTArray<IwTracePnt>(200);
            m_vCurvePoints.GetAllNodes(pEntireCurve);
            // The list is cleared and the same point objects are appended again, so the points
            // themselves are changed in place.
            m_vCurvePoints.Init();
            double dCrvParam = 0d;
            for (int ii = pEntireCurve.Size; ii > 0; --ii)
            {
                IwTracePnt pTSP = pEntireCurve[ii - 1];
                pTSP.m_v3DCurvePV[1] = -pTSP.m_v3DCurvePV[1];
                pTSP.m_v3DCurvePV[2] = -pTSP.m_v3DCurvePV[2];
                pTSP.m_vUVCurvePV[1] = -pTSP.m_vUVCurvePV[1];
                pTSP.m_vUVCurvePV[2] = -pTSP.m_vUVCurvePV[2];
                double dSpan = 0d;
                if (ii > 1)
                    dSpan = pTSP.m_dCurveParameter - pEntireCurve[ii - 2].m_dCurveParameter;
                pTSP.m_dCurveParameter = dCrvParam;
                dCrvParam += dSpan;
                m_vCurvePoints.Append(pTSP);
            }
        }

        public void AddPointToCurve(IwTracePnt rNextPnt)
        {
            m_vCurvePoints.Append(rNextPnt);
        }

        /// <summary>
        /// Seeds within 1e-6 in UV (squared 1e-12) are duplicates. A singular seed is dropped only
        /// if a singular seed with the same tangent direction exists, judged by the near-zero
        /// squared length of the tangents' * product and a positive dot product, so singular seeds
        /// leaving in different directions can share a UV point.
        /// </summary>
        public void AddStartPoint(IwTracePnt rStartTSP)
        {
            IwTArray<IwTracePnt> pTSPs = new IwTArray<IwTracePnt>(20);
            m_vStartPoints.GetAllNodes(pTSPs);
            bool bAlreadyHave = false;
            for (int ii = 0; ii < pTSPs.Size; ++ii)
            {
                IwTracePnt pTSPii = pTSPs[ii];
                if (rStartTSP.m_vUVCurvePV[0].DistanceBetweenSquared(pTSPii.m_vUVCurvePV[0]) < 1E-12d)
                {
                    if (rStartTSP.m_ePointType == IwTracePointType.IW_TP_SINGULARITY)
                    {
                        if (pTSPii.m_ePointType == IwTracePointType.IW_TP_SINGULARITY && (rStartTSP.m_v3DCurvePV[1] * pTSPii.m_v3DCurvePV[1]).LengthSquared() < 1E-24d && (rStartTSP.m_v3DCurvePV[1].Dot(pTSPii.m_v3DCurvePV[1]) > 0d))
                        {
                            bAlreadyHave = true;
                            break;
                        }
                    }
                    else
                    {
                        bAlreadyHave = true;
                        break;
                    }
                }
            }
            if (!bAlreadyHave)
                m_vStartPoints.Append(rStartTSP);
        }

        /// <summary>
        /// Sets rbDone true when the trace should end: at a tangent or singular point, on returning
        /// to m_pStartPoint, or on reaching any side of the domain.
        /// </summary>
        public virtual void TestPoint(IwTracePnt rNextPnt, out bool rbDone)
        {
            if (rNextPnt.m_ePointType == IwTracePointType.IW_TP_TANGENT_POINT)
            {
                rbDone = true;
                return;
            }
            if (rNextPnt.m_ePointType == IwTracePointType.IW_TP_SINGULARITY)
            {
                rbDone = true;
                return;
            }
            IwTracePnt pCurrTSP;
            if (m_pStartPoint != null)
            {
                pCurrTSP = m_vCurvePoints.LastNodeInList;
                // The first two points after the seed are skipped so that the seed's own
                // neighbourhood does not count as a return.
                if (pCurrTSP != m_pStartPoint)
                {
                    if (m_vCurvePoints.GetPrevNode(pCurrTSP) != m_pStartPoint)
                    {
                        double dSpan = rNextPnt.m_dCurveParameter - pCurrTSP.m_dCurveParameter;
                        IwHermiteCurve tmpHermiteCurve3D = new IwHermiteCurve(pCurrTSP.m_v3DCurvePV[0], pCurrTSP.m_v3DCurvePV[1] * dSpan, rNextPnt.m_v3DCurvePV[0], rNextPnt.m_v3DCurvePV[1] * dSpan, 3);
                        IwExtent3d rTmpHermiteExtent3D = new IwExtent3d();
                        tmpHermiteCurve3D.CalculateBoundingBox(tmpHermiteCurve3D.NaturalInterval, ref rTmpHermiteExtent3D);
                        IwExtent3d rExtent_pCurrTSP_3D = new IwExtent3d(m_pStartPoint.m_v3DCurvePV[0]);
                        rExtent_pCurrTSP_3D.ExpandAbsolute(m_d3DApproximationTol * 2d);
                        // A cheap box test against the seed, grown by 2x tolerance, runs before
                        // the closest-point solve.
                        if (!rTmpHermiteExtent3D.AreDisjoint(rExtent_pCurrTSP_3D))
                        {
                            IwExtent1d rgParam = tmpHermiteCurve3D.NaturalInterval;
                            double dGuessParam = rgParam.Evaluate(0.5);
                            IwSolution pSol = default(IwSolution);
                            bool sts;
                            tmpHermiteCurve3D.LocalPointSolve(tmpHermiteCurve3D.NaturalInterval, IwSolverOperationType.Minimize, m_pStartPoint.m_v3DCurvePV[0], null, null, null, dGuessParam, out sts, ref pSol);
                            if (sts && pSol.m_vStart.m_dSolutionValue < m_d3DApproximationTol * 3d)
                            {
                                IwVector2d pCurrTSP1 = m_pStartPoint.m_vUVCurvePV[0];
                                // Recomputes the next point at the seed's UV so the loop ends
                                // exactly where it began.
                                int sts1 = ComputePointValues(pCurrTSP1, rNextPnt, null, null);
                                m_bCurveIsClosed = true;
                                rbDone = true;
                                return;
                            }
                        }
                    }
                }
            }
            bool bOnEdge = false;
            if (IwMath.AreSame(m_vUVDomain.Min.x, rNextPnt.m_vUVCurvePV[0].x))
                bOnEdge = true;
            if (IwMath.AreSame(m_vUVDomain.Max.x, rNextPnt.m_vUVCurvePV[0].x))
                bOnEdge = true;
            if (IwMath.AreSame(m_vUVDomain.Min.y, rNextPnt.m_vUVCurvePV[0].y))
                bOnEdge = true;
            if (IwMath.AreSame(m_vUVDomain.Max.y, rNextPnt.m_vUVCurvePV[0].y))
                bOnEdge = true;
            if (!bOnEdge)
            {
                rbDone = false;
                return;
            }
            rbDone = true;
            IwTArray<IwTracePnt> pTSPs = new IwTArray<IwTracePnt>(50);
            m_vStartPoints.GetAllNodes(pTSPs);
            // Seeds at the same UV as the edge point are removed, since that curve has now been
            // traced from this end. The snapshot array keeps the removal from disturbing the loop.
            for (int jj = 0; jj < pTSPs.Size; ++jj)
            {
                IwTracePnt pTestTSP = pTSPs[jj];
                bool bOnCurve = true;
                if (pTestTSP.m_vUVCurvePV[0].DistanceBetweenSquared(rNextPnt.m_vUVCurvePV[0]) > 1E-12d)
                    bOnCurve = false;
                if (bOnCurve)
                    m_vStartPoints.Remove(pTestTSP);
            }
        }

        /// <summary>
        /// Builds the cubic B-spline from FlushCurve's Bezier control points. End knots have
        /// multiplicity 4 and interior knots 3, so n spans use 3n + 5 = (3n + 1) + 4
        /// multiplicities. Example: 2 spans give multiplicities 4, 3 and 4 for 7 control points.
        /// Fewer than two knots adds nothing.
        /// </summary>
        public static void my_flush_curve(int lDimension, IwTArray<IwVector3d> rCntrlPoly, IwTArray<double> rKnots, IwTArray<IwCurve> crCurves)
        {
            if (rKnots.Size < 2)
                return;
            IwTArray<int> rMultiplicity = new IwTArray<int>(rKnots.Size, rKnots.Size);
            rMultiplicity[0] = 4;
            for (int ii = 1; ii < (rMultiplicity.Size - 1); ++ii)
                rMultiplicity[ii] = 3;
            rMultiplicity[rMultiplicity.Size - 1] = 4;
            IwBSplineCurve pSpl;
            int iOrder = 3;
            IwBSplineCurve.CreateCanonical(lDimension, iOrder, rCntrlPoly, IwBSplineCurveForm.Unspecified, rMultiplicity, rKnots, IwKnotType.UnspecifiedKnots, null, null, out pSpl);
            crCurves.Add(pSpl);
        }
    }
}
