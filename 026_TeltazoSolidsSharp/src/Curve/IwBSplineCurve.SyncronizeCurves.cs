/*
 * Adds B-spline routines that snap a parameter to an interval end, split a curve where its
 * continuity drops, and reparameterize groups of curves so matching parameters line up.
 * SyncronizeByArcLength samples every curve at equal arc-length steps. SyncronizeByClosestPoints
 * and SyncronizeByPurpendiculars sample the first curve, find a matching parameter on each later
 * curve, smooth those parameters and hand both lists to CreateSyncronizeCurve.
 * SyncronizeGridByMinimize does the same for each profile against a set of crossing curves, then
 * calls SyncronizeKnotsOfCurves on its results. Pooled vector and solution arrays are taken at the
 * start of these methods and handed back in finally blocks.
 */
using System;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Curve {
    public partial class IwBSplineCurve : IwCurve {
        #region Snapping

        /// <summary>
        /// A parameter inside the interval is returned unchanged, with bOnBoundary set when it
        /// equals Min or Max under IwMath.AreSame. Snapping to an end is decided by the distance in
        /// space between the curve points, not by the distance in parameter, so the same parameter
        /// overshoot can snap on one curve and fail on another.
        /// </summary>
        public virtual void SnapInsideInterval(IwExtent1d rInterval, double dDistanceTolerance, double dCurveParameter, out bool bSuccessfulSnap, out double rdSnappedParameter, out bool bOnBoundary) {
            bOnBoundary = false;

            // These defaults report no snap, so a parameter that misses the tested end leaves
            // bSuccessfulSnap false and the snapped parameter at zero.
            bSuccessfulSnap = false;
            rdSnappedParameter = default(double);

            if (rInterval.ContainsValue(dCurveParameter)) {
                bSuccessfulSnap = true;
                rdSnappedParameter = dCurveParameter;
                if (IwMath.AreSame(dCurveParameter, rInterval.Min) || IwMath.AreSame(dCurveParameter, rInterval.Max)) {
                    bOnBoundary = true;
                }
            }

            // Below Min only the point at Min is tested, and a successful snap returns at once.
            if (dCurveParameter < rInterval.Min) {
                IwVector3d vPoint = default(IwVector3d);
                this.EvaluatePoint(dCurveParameter, out vPoint);
                IwVector3d vMinSnapPoint = default(IwVector3d);
                this.EvaluatePoint(rInterval.Min, out vMinSnapPoint);
                if (vPoint.DistanceBetween(vMinSnapPoint) < dDistanceTolerance) {
                    bSuccessfulSnap = true;
                    bOnBoundary = true;
                    rdSnappedParameter = rInterval.Min;
                    return;
                }
            } else {
                // Parameters at or above Min are tested against the point at Max.
                IwVector3d vPoint = default(IwVector3d);
                this.EvaluatePoint(dCurveParameter, out vPoint);
                IwVector3d vMaxSnapPoint = default(IwVector3d);
                this.EvaluatePoint(rInterval.Max, out vMaxSnapPoint);
                if (vPoint.DistanceBetween(vMaxSnapPoint) < dDistanceTolerance) {
                    bSuccessfulSnap = true;
                    bOnBoundary = true;
                    rdSnappedParameter = rInterval.Max;
                }
            }
        }

        #endregion

        #region Discontinuity

        /// <summary>
        /// Splits the curve into trimmed copies at each knot whose continuity is at or below
        /// eContinuityToSplit, relying on the enum order of IwContinuityType. rResultingCurves is
        /// cleared first and receives the pieces in parameter order. Example: knots 0, 1, 2, 3
        /// where only knot 2 is weak enough give [0,2] and [2,3]. The last knot always closes a
        /// piece, so a curve with no weak knots comes back as one copy.
        /// </summary>
        public void SubdivideAtDiscontinuity(IwContinuityType eContinuityToSplit, IwTArray<IwBSplineCurve> rResultingCurves) {
            rResultingCurves.ReSet();
            IwTArray<double> raKnot = new IwTArray<double>();
            IwTArray<IwContinuityType> raContinuities = new IwTArray<IwContinuityType>();
            this.GetKnots(raKnot);
            IwContinuityType eContinuityByPolycurve;
            this.CalculateContinuities(out eContinuityByPolycurve, raContinuities);
            // Each knot needs a continuity entry at the same index, because the loop indexes both
            // arrays by i.
            if (raKnot.Size != raContinuities.Size) {
                IwAssert.Fails();
            }
            // Start of the next piece; it advances only when a piece is cut.
            double dNextMin = raKnot[0];
            for (int i = 1; i < raKnot.Size; i++) {
                double dNextMax = raKnot[i];
                if (i == raKnot.Size - 1 || raContinuities[i] <= eContinuityToSplit) {
                    // Each piece is a full copy trimmed to its span, so this curve itself is left
                    // unchanged.
                    IwBSplineCurve rBeta = new IwBSplineCurve(this);
                    rBeta.m_eKnotType = IwKnotType.UnspecifiedKnots;
                    IwExtent1d rInterval = new IwExtent1d(dNextMin, dNextMax);
                    rBeta.Trim(ref rInterval);
                    rResultingCurves.Add(rBeta);
                    dNextMin = dNextMax;
                }
            }
        }

        #endregion

        #region Syncronizing

        /// <summary>
        /// Each input, the first included, is sampled at lSubdivisions+1 points spaced equally
        /// along its own length. CreateSyncronizeCurve then pairs the first curve's sample
        /// parameters with this curve's own, so the k-th samples of all curves are tied together.
        /// Results are added in input order. crInputs must hold at least one curve, because index 0
        /// is read without a check.
        /// </summary>
        public static void SyncronizeByArcLength(IwTArray<IwBSplineCurve> crInputs,
                                                    int lSubdivisions,
                                                    IwTArray<IwBSplineCurve> rResults)
        {
            rResults.ReSet();

            IwBSplineCurve rFirstCurve = crInputs[0];

            IwExtent1d rInterval = rFirstCurve.NaturalInterval;

            // Adding 1.0 keeps the tolerance above zero for a curve of near-zero length. Example:
            // an approximate length of 99 gives 100, so dGeometricTol is 1e-12*100*100 = 1e-8.
            double dApproximateLength = 1.0 + rFirstCurve.ApproximateLength(rInterval, 10);

            double dGeometricTol = 1.0e-12 * dApproximateLength * 100.0;

            IwTArray<double> raParams = new IwTArray<double>(32);
            IwTArray<double> raDistances = new IwTArray<double>(32);

            IwSolutionArray raSolution = new IwSolutionArray(4);

            // This is the single fit tolerance for every result, scaled by the first curve's
            // parameter span; a span of 10 gives about 1e-3.
            double dSyncCurveTol = 9.999999999999999e-05 * rInterval.Length;

            // At least two subdivisions, so each curve is sampled at no fewer than three points.
            if (lSubdivisions < 2)
            {
                lSubdivisions = 2;
            }

            for (int i = 0; i < crInputs.Size; i++)
            {
                IwBSplineCurve rCurve = crInputs[i];

                IwExtent1d rSrcInterval = rCurve.NaturalInterval;

                // raDistances receives lSubdivisions+1 parameter values running from this curve's
                // Min to its Max; the points themselves are not requested.
                rCurve.EquallySpacedPoints(rSrcInterval.Min,
                                           rSrcInterval.Max,
                                           lSubdivisions + 1, 
                                           dGeometricTol * 100.0,
                                           null,
                                           raDistances);
                // The first curve's samples become the shared target list. Later curves reuse it,
                // so the first curve is mapped onto itself.
                if (i == 0)
                {
                    raParams.ReSet();
                    raParams.Append(raDistances);
                }
                IwBSplineCurve rNewCurve;
                rCurve.CreateSyncronizeCurve(raParams,
                                             raDistances,
                                             dSyncCurveTol,
                                             0,
                                             0, out rNewCurve);
                rResults.Add(rNewCurve);
            }
        }

        /// <summary>
        /// Matches each later curve to the first by nearest points. Every equally spaced sample on
        /// the first curve except its start is projected onto the slave by a global distance
        /// minimization. The projected parameters are then ordered, padded with the slave's ends,
        /// smoothed and passed to CreateSyncronizeCurve. With a single input nothing is added.
        /// Slave inputs have their knot type set to UnspecifiedKnots.
        /// </summary>
        public static void SyncronizeByClosestPoints(IwTArray<IwBSplineCurve> crInputs,
                                                     int lSubdivisions,
                                                     IwTArray<IwBSplineCurve> rResults)
        {
            rResults.ReSet();

            IwBSplineCurve rFirstCurve = crInputs[0];

            IwExtent1d rInterval = rFirstCurve.NaturalInterval;

            double dApproximateLength = 1.0 + rFirstCurve.ApproximateLength(rInterval, 10);

            double dGeometricTol = 1.0e-12 * dApproximateLength * 100.0;

            IwTArray<double> raParams = new IwTArray<double>(32);
            IwTArray<double> raDistances = new IwTArray<double>(32);
            IwTArray<IwVector3d> raPoints = new IwTArray<IwVector3d>(32);
            IwSolutionArray raSolution = IwSolutionArray.RecycleSolution();

            double dSyncCurveTol = 9.999999999999999e-05 * rInterval.Length;

            IwVector3d[] rLocalPoint1 = IwVector3d.GetLittleVector3dArray();
            IwVector3d[] rLocalPoint2 = IwVector3d.GetLittleVector3dArray();

            try
            {
                if (lSubdivisions < 2)
                {
                    lSubdivisions = 2;
                }

                // Samples on the first curve are computed once and shared by all slaves:
                // raDistances holds their parameters and raPoints the points.
                rFirstCurve.EquallySpacedPoints(rInterval.Min,
                                                rInterval.Max,
                                                lSubdivisions + 1, dGeometricTol * 1000.0,
                                                raPoints,
                                                raDistances);
                for (int i = 1; i < crInputs.Size; i++)
                {
                    IwBSplineCurve rSlaveCurve = crInputs[i];
                    rSlaveCurve.m_eKnotType = IwKnotType.UnspecifiedKnots;
                    IwExtent1d rSlaveCurveInterval = rSlaveCurve.NaturalInterval;
                    double dNextInfo = rSlaveCurveInterval.Min;

                    raParams.ReSet();

                    for (int j = 0; j < lSubdivisions; j++)
                    {
                        // Index j+1 skips the first sample, so the first curve's start is never
                        // projected; the slave's own ends are added after this loop instead.
                        double dVal = raDistances[j + 1];

                        // Requests the point and the first derivative; only the point at index 0
                        // is used here.
                        rFirstCurve.Evaluate(dVal, 1, true, rLocalPoint1);

                        rSlaveCurve.GlobalPointSolve(rSlaveCurveInterval,
                                                     IwSolverOperationType.Minimize,
                                                     rLocalPoint1[0],
                                                     dGeometricTol,
                                                     null,
                                                     null,
                                                     IwSolutionRequestedType.Single, raSolution);

                        // If the solver returns nothing, the recorded parameter is 0.0. Among
                        // several solutions the one with the smallest squared distance to the
                        // sample wins, and ties keep the earlier one.
                        double dBestSln = 0.0;
                        double dBestDist = 1.7976931348623158e+307;

                        for (int k = 0; k < raSolution.Size; k++)
                        {
                            IwSolution rSolution = raSolution[k];
                            double dSol = rSolution.m_vStart[0];

                            IwVector3d vPoint;
                            rSlaveCurve.EvaluatePoint(dSol, out vPoint);

                            double dista = vPoint.DistanceBetweenSquared(rLocalPoint1[0]);
                            if (dista < dBestDist)
                            {
                                dBestDist = dista;
                                dBestSln = dSol;
                            }
                        }
                        
                        raParams.Add(dBestSln);
                    }
                    // The slave may run opposite to the first curve, and comparing the first and
                    // last projections decides the direction. In the ascending case Min goes in
                    // front and Max at the end, and the list is sorted upward. Otherwise Max goes
                    // in front and Min at the end, and the reverse, sort, reverse steps leave the
                    // list sorted downward.
                    if (raParams[0] < raParams.LastElement)
                    {
                        raParams.InsertAt(0, rSlaveCurveInterval.Min);
                        raParams.Add(rSlaveCurveInterval.Max);

                        IwGeometryUtilities.BubbleSortDoubleArray(raParams);
                    }
                    else
                    {
                        raParams.InsertAt(0, rSlaveCurveInterval.Max);
                        raParams.Add(rSlaveCurveInterval.Min);
                        raParams.ReverseArray(0, raParams.Size);

                        IwGeometryUtilities.BubbleSortDoubleArray(raParams);
                        raParams.ReverseArray(0, raParams.Size);
                    }

                    // The first curve's own synchronized copy, mapping its samples to themselves,
                    // is created once, so it appears just before the first slave result.
                    if (i == 1)
                    {
                        IwBSplineCurve rNewCurve;
                        rFirstCurve.CreateSyncronizeCurve(raDistances,
                                                     raDistances,
                                                     dSyncCurveTol,
                                                     0,
                                                     0, out rNewCurve);
                        rResults.Add(rNewCurve);
                    }
                    // Ten smoothing passes pull each interior parameter 10% of the way toward the
                    // midpoint of its neighbours, while the two end values never move. Updates are
                    // in place, so each step sees its left neighbour's new value. Example:
                    // neighbours 0 and 1 around 0.2 give a midpoint of 0.5, a delta of 0.03 and a
                    // new value of 0.23.
                    for (int j = 0; j < 10; j++)
                    {
                        for (int k = 2; k < raParams.Size; k++)
                        {
                            double dPrev = raParams[k - 2];
                            double dCurr = raParams[k - 1];
                            double dNext = raParams[k];
                            double dMid = (dPrev + dNext) / 2.0;
                            double dDelta = dMid - dCurr;
                            dDelta *= 0.10;
                            raParams[k - 1] = dCurr + dDelta;
                        }
                    }
                    IwBSplineCurve rNewSlaveCurve;
                    // Pairs the first curve's sample parameters with the smoothed slave
                    // parameters.
                    rSlaveCurve.CreateSyncronizeCurve(raDistances,
                                                      raParams,
                                                      dSyncCurveTol,
                                                      0,
                                                      0, out rNewSlaveCurve);
                    IwAssert.NotNull(rNewSlaveCurve);
                    rResults.Add(rNewSlaveCurve);
                }
            }
            finally
            {
                // The pooled arrays go back to their pools even if a solve throws.
                IwVector3d.RecycleLittleVector3dArray(rLocalPoint1);
                IwVector3d.RecycleLittleVector3dArray(rLocalPoint2);
                IwSolutionArray.RecycleSolution(raSolution);
            }
        }

        /// <summary>
        /// Works like SyncronizeByClosestPoints, but each sample on the first curve is matched
        /// where the slave crosses the plane through that sample with the first curve's unit
        /// tangent as its direction. A local search seeded with the previous match runs first, then
        /// a global plane-crossing analysis. When the tangent is near zero or no crossing is found,
        /// the nearest point on the slave is used instead. Among the candidates, the one closest to
        /// the sample point is kept.
        /// </summary>
        public static void SyncronizeByPurpendiculars(IwTArray<IwBSplineCurve> crInputs,
                                                      int lSubdivisions,
                                                      IwTArray<IwBSplineCurve> rResults) {
            rResults.ReSet();

            IwBSplineCurve rFirstCurve = crInputs[0];

            IwExtent1d rInterval = rFirstCurve.NaturalInterval;

            double dApproximateLength = 1.0 + rFirstCurve.ApproximateLength(rInterval, 10);

            double dGeometricTol = 1.0e-12 * dApproximateLength * 100.0;

            IwTArray<double> raParams = new IwTArray<double>(32);
            IwTArray<double> raDistances = new IwTArray<double>(32);
            IwTArray<IwVector3d> raPoints = new IwTArray<IwVector3d>(32); 
            IwSolutionArray raSolution = IwSolutionArray.RecycleSolution();
           
            double dSyncCurveTol = 9.999999999999999e-05 * rInterval.Length;

            IwVector3d[] rLocalPoint1 = IwVector3d.GetLittleVector3dArray();
            IwVector3d[] rLocalPoint2 = IwVector3d.GetLittleVector3dArray();
            IwSolution rSolution = new Teltazo.SolidsSharp.Core.IwSolution();

            try
            {
                if (lSubdivisions < 2)
                {
                    lSubdivisions = 2;
                }

                rFirstCurve.EquallySpacedPoints(rInterval.Min,
                                                rInterval.Max,
                                                lSubdivisions + 1, dGeometricTol * 100.0,
                                                raPoints,
                                                raDistances);
                for (int i = 1; i < crInputs.Size; i++)
                {
                    IwBSplineCurve rSlaveCurve = crInputs[i];
                    rSlaveCurve.m_eKnotType = IwKnotType.UnspecifiedKnots;
                    IwExtent1d rSlaveCurveInterval = rSlaveCurve.NaturalInterval;
                    double dNextInfo = rSlaveCurveInterval.Min;
                    // Once set, this flag stays true for the rest of this slave's samples, so
                    // every later sample is also matched by nearest point.
                    bool bUsePoint = false;

                    raParams.ReSet();

                    for (int j = 0; j < lSubdivisions; j++)
                    {
                        double dVal = raDistances[j + 1];

                        rFirstCurve.Evaluate(dVal, 1, true, rLocalPoint1);
                        // A derivative with squared length below 1e-24, which is a length below
                        // 1e-12, gives no usable direction for the plane.
                        if (rLocalPoint1[1].LengthSquared() < 1.00e-24)
                        {
                            bUsePoint = true;
                        }
                        else
                        {
                            rLocalPoint1[1].Unitize();
                        }
                        // dOffset is the negated dot product of the sample point and the unit
                        // tangent. Example: sample (2,0,0) with tangent (1,0,0) gives -2.
                        double dOffset = -rLocalPoint1[0].Dot(rLocalPoint1[1]);

                        rLocalPoint2[0] = rLocalPoint1[1];

                        bool bResolve;
                        // The local plane-crossing search is seeded from dNextInfo, which starts
                        // at the slave's Min and afterwards follows the previous sample's match.
                        rSlaveCurve.LocalPropertyAnalysis(rSlaveCurveInterval, IwCurvePropertyType.PlaneIntersection, dNextInfo, dOffset, rLocalPoint2, out bResolve, 
                            ref rSolution);

                        double dBestSln = 0.0;
                        if (!bUsePoint)
                        {
                            IwVector3d[] rSweepDirs = new IwVector3d[] { rLocalPoint1[1] };
                            // Looks for crossings over the slave's whole interval, passing the
                            // unit tangent as the only direction.
                            rSlaveCurve.GlobalPropertyAnalysis(rSlaveCurveInterval, IwCurvePropertyType.PlaneIntersection,
                                  dOffset, rSweepDirs, dGeometricTol, raSolution);
                        }
                        double dBestDist = 1.7976931348623158e+307;
                        // Reached when the plane analysis was skipped or found nothing, in which
                        // case raSolution is refilled by a nearest-point search.
                        if ((raSolution.Size == 0) | bUsePoint)
                        {
                            rSlaveCurve.GlobalPointSolve(rSlaveCurveInterval,
                                                         IwSolverOperationType.Minimize,
                                                         rLocalPoint1[0],
                                                         dGeometricTol,
                                                         null,
                                                         null,
                                                         IwSolutionRequestedType.Single, raSolution);
                            bUsePoint = true;
                        }
                        for (int k = 0; k < raSolution.Size; k++)
                        {
                            IwSolution rSolution2 = raSolution[k];
                            double dSol = rSolution2.m_vStart[0];

                            IwVector3d vPoint;
                            rSlaveCurve.EvaluatePoint(dSol, out vPoint);

                            double dista = vPoint.DistanceBetweenSquared(rLocalPoint1[0]);
                            if (dista < dBestDist)
                            {
                                dBestDist = dista;
                                dBestSln = dSol;
                            }
                        }
                        // The chosen parameter seeds the local search for the next sample.
                        dNextInfo = dBestSln;
                        raParams.Add(dBestSln);
                    }
                    // Same ordering and padding of the ends as in SyncronizeByClosestPoints.
                    if (raParams[0] < raParams.LastElement)
                    {
                        raParams.InsertAt(0, rSlaveCurveInterval.Min);
                        raParams.Add(rSlaveCurveInterval.Max);

                        IwGeometryUtilities.BubbleSortDoubleArray(raParams);
                    }
                    else
                    {
                        raParams.InsertAt(0, rSlaveCurveInterval.Max);
                        raParams.Add(rSlaveCurveInterval.Min);
                        raParams.ReverseArray(0, raParams.Size);

                        IwGeometryUtilities.BubbleSortDoubleArray(raParams);
                        raParams.ReverseArray(0, raParams.Size);
                    }

                    if (i == 1)
                    {
                        IwBSplineCurve rNewCurve;
                        rFirstCurve.CreateSyncronizeCurve(raDistances,
                                                     raDistances,
                                                     dSyncCurveTol,
                                                     0,
                                                     0, out rNewCurve);
                        rResults.Add(rNewCurve);
                    }
                    // Same ten in-place smoothing passes that move each interior value 10% toward
                    // its neighbours' midpoint.
                    for (int j = 0; j < 10; j++)
                    {
                        for (int k = 2; k < raParams.Size; k++)
                        {
                            double dPrev = raParams[k - 2];
                            double dCurr = raParams[k - 1];
                            double dNext = raParams[k];
                            double dMid = (dPrev + dNext) / 2.0;
                            double dDelta = dMid - dCurr;
                            dDelta *= 0.10;
                            raParams[k - 1] = dCurr + dDelta;
                        }
                    }
                    IwBSplineCurve rNewSlaveCurve;
                    rSlaveCurve.CreateSyncronizeCurve(raDistances,
                                                      raParams,
                                                      dSyncCurveTol,
                                                      0,
                                                      0, out rNewSlaveCurve);
                    IwAssert.NotNull(rNewSlaveCurve);
                    rResults.Add(rNewSlaveCurve);
                }
            }
            finally
            {
                IwVector3d.RecycleLittleVector3dArray(rLocalPoint1);
                IwVector3d.RecycleLittleVector3dArray(rLocalPoint2);
                IwSolutionArray.RecycleSolution(raSolution);
            }
        }
            /// <summary>
            /// Brings the curves to shared knots with MakeCurvesCompatible. When
            /// dOptMinimumKnotSpacing is positive, it then removes knots that sit closer together
            /// than that spacing. Fewer than two curves are left untouched. Knot positions are read
            /// from the first curve only and the same removal is applied to every curve, so this
            /// relies on the compatibility step having given all curves equal knots.
            /// </summary>
            public static void SyncronizeKnotsOfCurves(IwTArray<IwBSplineCurve> rCurvesToSyncronize,
                                                    double dToleranceForIdenticalKnots,
                                                    double dOptMinimumKnotSpacing) {
            if (rCurvesToSyncronize.Size < 2) {
                return;
            }
            
            // Any exception from the compatibility step is swallowed, so the spacing pass still
            // runs on the curves as they stand.
            try {
                MakeCurvesCompatible(rCurvesToSyncronize, dToleranceForIdenticalKnots);
            } catch {
            }
            
            if (dOptMinimumKnotSpacing > 0.0) {
                IwTArray<double> raKnots = new IwTArray<double>(32);
                IwTArray<int> raMultiplicities = new IwTArray<int>(32);
                rCurvesToSyncronize[0].GetKnots(raKnots, raMultiplicities);

                for (int i = 1; i < raKnots.Size; i++) {
                    // Example: knots 0, 0.001, 0.5 with a spacing of 0.01 make the pair at i=1 too
                    // close. Knot 0.001 is removed and its slot set to 0, so the next gap is
                    // measured from 0.
                    if (raKnots[i] - raKnots[i - 1] < dOptMinimumKnotSpacing) {
                        for (int j = 0; j < rCurvesToSyncronize.Size; j++) {
                            IwBSplineCurve rCurve = rCurvesToSyncronize[j];
                            // Past the first gap the earlier knot of the pair is removed. At the
                            // first gap the later one goes instead, so the start knot is kept.
                            if (i > 1) {
                                try {
                                    int lNumRemoved;
                                    rCurve.RemoveOneKnot(raKnots[i - 1], raMultiplicities[i - 1], 
                                        1.7976931348623158e+307, out lNumRemoved);
                                }
                                catch {}
                            }
                            else {
                                try {
                                    int lNumRemoved;
                                    rCurve.RemoveOneKnot(raKnots[i], raMultiplicities[i], 
                                        1.7976931348623158e+307, out lNumRemoved);
                                    // Copying the kept knot into slot i makes the next comparison
                                    // measure from the start knot.
                                    raKnots[i] = raKnots[i - 1];
                                    raMultiplicities[i] = raMultiplicities[i - 1];
                                }
                                catch {}
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Decides whether a profile runs the right way around a rail. dir points from the
        /// profile's start to its parameter midpoint, and its cross product with the start tangent
        /// is perpendicular to both. The profile counts as correctly oriented when that vector lies
        /// within 90 degrees of the rail tangent at the rail point closest to the profile's start.
        /// </summary>
        public static bool IsParameterForPeriodicCurveInRightDirection(IwBSplineCurve profCurve, IwBSplineCurve railCurve) {
            IwVector3d profTangent, profPoint,railTangent,dir,midPoint,railPoint,crossProd,railCross;
            double dTol = 90;
            profCurve.Evaluate1st(profCurve.NaturalInterval.Min, true, out profPoint, out profTangent);
            profCurve.EvaluatePoint((profCurve.NaturalInterval.Min + profCurve.NaturalInterval.Max) / 2, out midPoint);
            dir = midPoint - profPoint;
            // The rail tangent is taken at this nearest rail parameter.
            double closeParam = railCurve.ClosestPoint(profPoint);
            railCurve.Evaluate1st(closeParam, true, out railPoint, out railTangent);
            dir.CrossProduct(profTangent, out crossProd);
            railPoint.CrossProduct(railTangent, out railCross);
            double testAngle = crossProd.AngleBetweenInDegrees(railTangent);
            double testAngle2 = crossProd.Dot(profTangent);
            // An angle of exactly 90 degrees counts as the wrong direction.
            if (crossProd.AngleBetweenInDegrees(railTangent) >= dTol) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Makes each closed profile in rPeriodics follow this rail. Profiles are turned to the
        /// orientation IsParameterForPeriodicCurveInRightDirection expects, and their seam is moved
        /// to where they come closest to the rail. Open profiles and those with no solver result
        /// are skipped. A rebuilt profile replaces its entry in the array, and every profile gets
        /// its knot type set to UnspecifiedKnots, including skipped ones.
        /// </summary>
        public void SyncronizePeriodicCurvesTo(IwTArray<IwBSplineCurve> rPeriodics) {
            IwBSplineCurve railCurve = this;
            IwExtent1d rRailInterval = railCurve.NaturalInterval;
            // The closure and solver tolerance is 1e-6 of the rail's approximate length; a rail of
            // length 200 gives 2e-4.
            double dTol =  railCurve.ApproximateLength(rRailInterval, 5) * 1.0e-06;
            IwSolutionArray raSolution = IwSolutionArray.RecycleSolution();
            IwTArray<double> raKnot = new IwTArray<double>(32);
            try {
                for (int i = 0; i < rPeriodics.Size; i++) {
                    IwBSplineCurve rProfile = rPeriodics[i];
                    rProfile.m_eKnotType = IwKnotType.UnspecifiedKnots;
                    IwExtent1d rInterval = rProfile.NaturalInterval;
                    if (!rProfile.IsClosed(rInterval, dTol)) {
                        continue;
                    }
                    if (this != null) {
                        if (!IwBSplineCurve.IsParameterForPeriodicCurveInRightDirection(rProfile, this)) {
                            rProfile.ReverseParameterization();
                        }
                    }
                    // Finds where profile and rail come closest; m_vStart[0] of the first solution
                    // is read as the profile parameter.
                    rProfile.GlobalCurveSolve(rInterval,
                                              railCurve,
                                              rRailInterval,
                                              IwSolverOperationType.Minimize,
                                              dTol,
                                              null,
                                              null,
                                              IwSolutionRequestedType.Single, raSolution);
                    if (raSolution.Size <= 0) {
                        continue;
                    }
                    IwSolution rSolution = raSolution[0];
                    double dVal = rSolution.m_vStart[0];

                    // dDelta is a twentieth of the profile's span and is passed to
                    // IsValueOnBoundary. A value it reports as on a boundary keeps the current
                    // seam; for example, on [0,1] the delta is 0.05.
                    double dDelta = rInterval.Length / 20.0;
                    if (!rInterval.IsValueOnBoundary(dVal, dDelta)) {
                        rProfile.GetKnots(raKnot);
                        IwCurve rBeta;
                        // A split point within about 1e-4 of the span from a knot is moved onto
                        // that knot. If several knots qualify, the last one in the list wins.
                        double dTolerance = 9.999999999999999e-05 * rInterval.Length;
                        for (int j = 0; j < raKnot.Size; j++) {
                            double dDistance = System.Math.Abs(raKnot[j] - dVal);
                            if (dDistance < dTolerance) {
                                dVal = raKnot[j];
                            }
                        }
                        // The closed curve rebuilt from CreateBySplitAndJoinClosed at dVal
                        // replaces the profile in the array.
                        rProfile.CreateBySplitAndJoinClosed(dVal, out rBeta);
                        rPeriodics[i] = (IwBSplineCurve)rBeta;
                        IwAssert.NotNull(rPeriodics[i]);
                    }
                }
            }
            finally {
                IwSolutionArray.RecycleSolution(raSolution);
            }
        }
        #endregion
        #region SyncronizeGridByMinimize
        /// <summary>
        /// Fills raSolutions with the closest approach between two curves, where
        /// SyncronizeGridByMinimize reads m_vStart[0] as the first curve's parameter and
        /// m_vStart[1] as the second's. When only the second curve is degenerate, its start point
        /// is projected onto the first and the solver's solutions are added directly. When only the
        /// first is degenerate, a solution is built from its interval Min and the nearest parameter
        /// on the second. Otherwise, including when both are degenerate, a curve-to-curve
        /// minimization runs.
        /// </summary>
        private static void MinimizeBetweenCurves(
            IwBSplineCurve rFirstCurve, IwBSplineCurve rSecondCurve,
            IwExtent1d rFirstInterval, IwExtent1d rSecondInterval,
            double dAbsoluteTolerance,
            IwSolutionArray raSolutions)
        {
            // A degenerate curve is treated as a single point, evaluated at its interval start.
            bool bFirstIsPoint = rFirstCurve.IsDegenerate();
            bool bSecondIsPoint = rSecondCurve.IsDegenerate();
            if (bSecondIsPoint) {
                if (!bFirstIsPoint) {
                    IwVector3d vSecondStart;
                    rSecondCurve.EvaluatePoint(rSecondInterval.Min, out vSecondStart);
                    rFirstCurve.GlobalPointSolve(rFirstInterval, IwSolverOperationType.Minimize,
                                               vSecondStart, dAbsoluteTolerance, null,
                                               null,
                                               IwSolutionRequestedType.Single, raSolutions);
                    return;
                }
            }
            if (bFirstIsPoint && !bSecondIsPoint) {
                IwSolutionArray raTemporarySolutions =
                    new IwSolutionArray(8);

                IwVector3d vFirstStart;
                rFirstCurve.EvaluatePoint(rFirstInterval.Min, out vFirstStart);

                rSecondCurve.GlobalPointSolve(rSecondInterval, IwSolverOperationType.Minimize, vFirstStart,
                                   dAbsoluteTolerance, null, null,
                                   IwSolutionRequestedType.Single, raTemporarySolutions);
                // If the point projection finds nothing, raSolutions is left as it was.
                if (raTemporarySolutions.Size > 0) {
                    IwSolution rTemporarySolution = raTemporarySolutions[0];
                    IwSolution rSolution;
                    rSolution = new IwSolution();
                    rSolution.m_vStart[0] = rFirstInterval.Min;
                    rSolution.m_vStart[1] = rTemporarySolution.m_vStart[0];
                    raSolutions.Add(rSolution);
                    return;
                }
            } else {
                rFirstCurve.GlobalCurveSolve(rFirstInterval,
                                      rSecondCurve, rSecondInterval, IwSolverOperationType.Minimize,
                                      dAbsoluteTolerance, null, null,
                                      IwSolutionRequestedType.Single, raSolutions);
            }
        }


        /// <summary>
        /// Reparameterizes each curve in crSyncCurves so the values in crCrossParams land where
        /// that curve meets the matching curve of crCrossCurves. For each profile and cross curve,
        /// the meeting parameter comes from a local intersection seeded by the previous profile's
        /// results, or failing that from a global minimization. A profile whose parameters fall in
        /// decreasing order is reversed and processed again. Results follow crSyncCurves order and
        /// end with knot compatibility across all of them. Input profiles have their knot type set
        /// to UnspecifiedKnots.
        /// </summary>
        public static void SyncronizeGridByMinimize(
                                                    IwTArray<IwBSplineCurve> crSyncCurves, IwTArray<IwBSplineCurve> crCrossCurves,
                                                    IwExtent1d rCrossIvl, IwTArray<double> crCrossParams, bool bClampEnds,
                                                    int lNumReapproxControlPoints, int lDerivativePreservation,
                                                    IwTArray<IwBSplineCurve> rResults)
        {
            rResults.ReSet();

            IwSolutionArray raSolutions = IwSolutionArray.RecycleSolution();



            try
            {
                IwTArray<double> raDirectionParameters = new IwTArray<double>(32);
                IwTArray<double> raReindexed = new IwTArray<double>(32);
                // raReindexed is the target parameter list: a copy of crCrossParams with one entry
                // per cross curve, possibly padded at the ends below.
                int lInputMatchingParameter = raReindexed.Append(crCrossParams);

                if (!bClampEnds)
                {
                    if (crSyncCurves[0].IsDegenerate() == false)
                    {
                    IwExtent1d rProfIvl = crSyncCurves[0].NaturalInterval;
                    double dLen = rProfIvl.Length;
                    // Without clamping, the first profile's ends are added as targets when the
                    // outer cross parameters sit more than 1% of its span from them. Example: span
                    // [0,10] with cross parameters 2 to 8 becomes 0, 2 to 8, 10, while a first
                    // value of 0.05 adds nothing at the start.
                    if (System.Math.Abs(raReindexed[0] - rProfIvl.Min) > dLen / 100.0)
                    {
                        raReindexed.InsertAt(0, rProfIvl.Min, 1);
                    }
                    if (System.Math.Abs(raReindexed.LastElement - rProfIvl.Max) > dLen / 100.0)
                    {
                        raReindexed.Add(rProfIvl.Max);
                    }
                    }
                }
                // Records whether the first profile's first crossing was at its Min (1) or its Max
                // (0); it starts at 1.
                int lFirstProfileForward = 1;
                bool bForwardProfile;
                IwTArray<double> raParameters = new IwTArray<double>(32);
                IwTArray<double> raCurParameters = new IwTArray<double>(32);
                IwTArray<double> raPreParameters = new IwTArray<double>(32);
                for (int i = 0; i < crSyncCurves.Size; i++)
                {
                    IwBSplineCurve rProfile = crSyncCurves[i];
                    rProfile.m_eKnotType = IwKnotType.UnspecifiedKnots;
                    IwExtent1d rProfIvl = rProfile.NaturalInterval;
                    // Per-profile tolerance of 1e-6 of its approximate length, used both for the
                    // intersections and for snapping to the ends.
                    double dTolerance = rProfile.ApproximateLength(rProfIvl, 5) * 1.0e-06;

                    // From the second profile on, the previous profile's matches become seeds:
                    // raCurParameters for this profile and raPreParameters for each cross curve.
                    // They are copied before the pass loop resets the live arrays.
                    if (i > 0)
                    {
                        raCurParameters.ReSet();
                        int lNumSol = raCurParameters.Append(raParameters);
                        raPreParameters.ReSet();
                        int lNumSol2 = raPreParameters.Append(raDirectionParameters);
                    }

                    bForwardProfile = true;

                    // At most two passes are made. The first may reverse the profile and ask for a
                    // second, and whichever pass ends with bForwardProfile false emits the result
                    // and breaks.
                    for (int j = 0; j < 2; j++)
                    {
                        bForwardProfile = false;
                        raParameters.ReSet();
                        raDirectionParameters.ReSet();
                        IwExtent1d rBaseCurvIvl = rProfile.NaturalInterval;
                        for (int k = 0; k < crCrossCurves.Size; k++)
                        {
                            IwBSplineCurve rDirection = crCrossCurves[k];
                            IwExtent1d rIvl = rDirection.NaturalInterval;
                            raSolutions.ReSet();
                            if (i > 0)
                            {
                                double dParam1,dParam2,d;
                                // A found local intersection is wrapped as a single solution, so
                                // the code below treats it like a solver result.
                                rProfile.LocalCurveIntersect(rProfIvl, rDirection, rIvl, dTolerance, raCurParameters[k], raPreParameters[k], 
                                    out bool def, out dParam1, out dParam2, out d);
                                if (def)
                                {
                                    IwSolution rForInstance;
                                    rForInstance = new IwSolution();
                                    rForInstance.m_vStart[0] = dParam1;
                                    rForInstance.m_vStart[1] = dParam2;
                                    rForInstance.m_vStart.m_dSolutionValue = d;
                                    rForInstance.m_eSolutionType = IwSolutionType.SingleValue;
                                    raSolutions.Add(rForInstance);
                                }
                            }
                            if (raSolutions.Size == 0)
                            {
                                // The fallback minimization retries with tolerance factors 1, 4, 7
                                // and so on up to 28 until a solution appears.
                                for (int m = 0; m < 10; m++)
                                {
                                    double dFactor = 1.0 + m * 3.0;
                                    MinimizeBetweenCurves(rProfile,
                                         rDirection, rProfIvl, rIvl,
                                         dTolerance * dFactor, raSolutions);
                                    if (raSolutions.Size > 0)
                                    {
                                        break;
                                    }
                                }
                            }

                            if (raSolutions.Size > 0)
                            {
                                IwSolution rSolution = raSolutions[0];
                                double dProfileParam = rSolution.m_vStart[0];
                                double dDirectionParam = rSolution.m_vStart[1];
                                raDirectionParameters.Add(dDirectionParam);

                                if (k == 0 && bClampEnds)
                                {
                                    // Need to clamp the first and last parameters of the crossing curves.
                                    if (dProfileParam > rBaseCurvIvl.Evaluate(0.5) && (!rProfile.IsClosed(rBaseCurvIvl)))
                                    {
                                        // When the first crossing lies past the middle of an open
                                        // profile, the profile is reversed so that crossing falls
                                        // near its start; the mirrored parameter is then replaced
                                        // by Min.
                                        double dNormalized;
                                        rBaseCurvIvl.Inversion(dProfileParam, out dNormalized);
                                        rProfile.ReverseParameterization(rProfIvl, ref rBaseCurvIvl);
                                        dProfileParam = rProfIvl.Evaluate(1.0 - dNormalized);
                                    }
                                    // With clamping, the first cross curve is pinned to the
                                    // profile's Min and the last to its Max, whatever the solver
                                    // found.
                                    dProfileParam = rProfIvl.Min;
                                }
                                else if (k == crCrossCurves.Size - 1 && bClampEnds)
                                {
                                    dProfileParam = rBaseCurvIvl.Max;
                                }
                                // Parameters within tolerance of an end are snapped onto it. On
                                // the first profile's first crossing this also records the
                                // direction in lFirstProfileForward.
                                if (System.Math.Abs(dProfileParam - rBaseCurvIvl.Min) < dTolerance)
                                {
                                    if ((i == 0) && (k == 0))
                                    {
                                        lFirstProfileForward = 1;
                                    }
                                    dProfileParam = rBaseCurvIvl.Min;
                                }
                                if (System.Math.Abs(dProfileParam - rBaseCurvIvl.Max) < dTolerance)
                                {
                                    if ((i == 0) && (k == 0))
                                    {
                                        lFirstProfileForward = 0;
                                    }
                                    dProfileParam = rBaseCurvIvl.Max;
                                    // A single cross curve that lands at Max, when the first
                                    // profile's first crossing was at Min, marks the profile for
                                    // reversal.
                                    if (lFirstProfileForward == 1)
                                    {
                                        if (crCrossCurves.Size == 1)
                                        {
                                            bForwardProfile = true;
                                        }
                                    }
                                }
                                raParameters.Add(dProfileParam);
                            }
                            else
                            {
                                // With no solution the assertion fires, and this cross curve adds
                                // no parameter.
                                IwAssert.Fails();
                            }
                        }
                        // The parameters are sorted only on the second pass, so the reversal check
                        // below sees them in cross-curve order on the first pass.
                        if (j > 0)
                        {
                            IwGeometryUtilities.BubbleSortDoubleArray(raParameters);
                        }

                        // The copy reflects the profile before any reversal made later in this
                        // pass, so such a reversal affects only the next pass.
                        IwBSplineCurve rSyncCurve = new IwBSplineCurve(rProfile);
                        IwExtent1d rSyncCurveInterval = rSyncCurve.NaturalInterval;
                        if (bClampEnds)
                        {
                            if (raParameters.Size > 1)
                            {
                                // Clamped ends are forced onto the copy's interval Min and Max.
                                raParameters[0] = rSyncCurveInterval.Min;
                                raParameters[raParameters.Size - 1] = rSyncCurveInterval.Max;
                            }
                        }

                        if (j == 0)
                        {
                            // With a single cross curve at Max, the profile is reversed here,
                            // because the order check below cannot trigger with only one
                            // parameter.
                            if (bForwardProfile)
                            {
                                if (crCrossCurves.Size == 1)
                                {
                                    rProfile.ReverseParameterization(rProfIvl, ref rProfIvl);
                                }
                            }

                            //  Check for reverse parameters.
                            for (int k = 1; k < raParameters.Size; k++)
                            {
                                // Any decrease means the profile runs against the cross curves.
                                // Reversing it and setting bForwardProfile sends control to the
                                // second pass, which sorts the parameters.
                                if (raParameters[k] < raParameters[k - 1])
                                {
                                    bForwardProfile = true;
                                    rProfile.ReverseParameterization(rProfIvl, ref rProfIvl);
                                    break;
                                }
                            }
                        }

                        // A result is emitted only when no reversal is pending.
                        if (bForwardProfile == false)
                        {
                            if (!bClampEnds)
                            {
                                // Make sure the end non-clamped parameters don't stray into the clamped region.
                                double dDistance = rSyncCurveInterval.Length;
                                // Min is added, at the low end in the list's order, only when
                                // neither end parameter already lies within 1% of the span from
                                // it, and Max is handled the same way. Example: span 10 with
                                // parameters 3 to 9.95 gains Min but not Max.
                                if (System.Math.Abs(raParameters[0] - rSyncCurveInterval.Min) >
                                                       dDistance / 100.0)
                                {
                                    if (System.Math.Abs(raParameters.LastElement - rSyncCurveInterval.Min) >
                                                           dDistance / 100.0)
                                    {
                                        if (raParameters[0] <= raParameters.LastElement)
                                        {
                                            raParameters.InsertAt(0, rSyncCurveInterval.Min);
                                        }
                                        else
                                        {
                                            raParameters.Add(rSyncCurveInterval.Min);
                                        }
                                    }
                                }

                                if (System.Math.Abs(raParameters.LastElement - rSyncCurveInterval.Max) >
                                                       dDistance / 100.0)
                                {
                                    if (System.Math.Abs(raParameters[0] - rSyncCurveInterval.Max) >
                                                           dDistance / 100.0)
                                    {
                                        if (raParameters[0] <= raParameters.LastElement)
                                        {
                                            raParameters.Add(rSyncCurveInterval.Max);
                                        }
                                        else
                                        {
                                            raParameters.InsertAt(0, rSyncCurveInterval.Max);
                                        }
                                    }
                                }
                            }
                            double dSyncCurveTol = 9.999999999999999e-05 * rSyncCurveInterval.Length;
                            IwBSplineCurve rNewCurve;
                            // With one target parameter there is nothing to map, so the copy is
                            // kept, reversed when that target lies past the middle of the
                            // interval.
                            if (raReindexed.Size == 1)
                            {
                                IwCurve rCopy;
                                rSyncCurve.Copy(out rCopy);
                                rNewCurve = rCopy as IwBSplineCurve;
                                IwAssert.NotNull(rNewCurve);
                                if (raReindexed[0] > rSyncCurveInterval.Evaluate(0.5))
                                {
                                    rNewCurve.ReverseParameterization(rSyncCurveInterval, ref rSyncCurveInterval);
                                }
                            }
                            else
                            {
                                // Maps the target raReindexed values to the found raParameters,
                                // passing on the requested control-point count and derivative
                                // preservation.
                                rSyncCurve.CreateSyncronizeCurve(raReindexed,
                                                                 raParameters, dSyncCurveTol, lNumReapproxControlPoints, lDerivativePreservation, out rNewCurve);
                            }
                            rResults.Add(rNewCurve);
                            break;
                        }
                    }
                }
                // Makes all results knot-compatible; a spacing of 0.0 skips the knot removal step.
                SyncronizeKnotsOfCurves(rResults, 1.0e-06, 0.0);
            }
            finally
            {
                // The pooled solution array goes back to its pool even if a step throws.
                IwSolutionArray.RecycleSolution(raSolutions);
            }
        }
        #endregion Region
    }
}
