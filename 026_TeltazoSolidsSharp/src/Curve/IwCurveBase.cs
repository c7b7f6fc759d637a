using System;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Performance;

using ParameterArray = Teltazo.SolidsSharp.Core.IwTArray<double>;
using KnotArray = Teltazo.SolidsSharp.Core.IwTArray<double>;

namespace Teltazo.SolidsSharp.Curve
{
    /// <summary>
    /// IwCurve is the base class for all curve types.
    /// </summary>
    [Serializable]
    public abstract partial class IwCurve : IwAObject, ITreeObject, IDisposable
    {
        // -------------------------------------------------------------------------
        // Private statics (per thread temporary variables)
        //
        [ThreadStatic]
        private static IwTArrayRecycleBin<IwCurve> s_bin = null;
        [ThreadStatic]
        private static IwVector3d[] s_tempVectors1 = null;
        [ThreadStatic]
        private static IwVector3d[] s_tempVectors2 = null;
        [ThreadStatic]
        private static IwVector3d[] s_tempVectors3 = null;
        [ThreadStatic]
        private static IwVector3d[] s_tempVectors4 = null;
        [ThreadStatic]
        private static IwTArray<int> s_tempIndices1 = null;
        [ThreadStatic]
        private static IwVector3d[] s_tempVectors5 = null;
        [ThreadStatic]
        private static IwVector3d[] s_tempVectors6 = null;
        [ThreadStatic]
        private static IwLocalSolve1d s_localSolver = null;
        [ThreadStatic]
        private static IwHermiteCurve s_hermiteCurve = null;
        [ThreadStatic]
        private static IwTArray<double> s_tempDoubles1 = null;
        [ThreadStatic]
        private static IwTArray<double> s_tempDoubles2 = null;
        [ThreadStatic]
        private static IwTArray<double> s_tempDoubles3 = null;
        [ThreadStatic]
        private static IwTArray<IwVector3d> s_tempPoints1 = null;
        [ThreadStatic]
        private static IwTArray<IwVector3d> s_tempPoints2 = null;
        [ThreadStatic]
        private static IwTArray<int> s_tempIndices2 = null;
        //
        // ------------------------------ End Private statics



        // -------------------------------------------------------------------------
        // Protected member variables
        //
        [PersistedField(1)]
        protected int m_lDim = 3;
        //
        // ------------------------------------------- End Protected member variables

        [PersistedIgnore]
        private object m_pOwner;



        // -------------------------------------------------------------------------
        // Constructor and Destructor(s)
        //

        /// <summary>
        /// constructs a new curve of the specified dimension
        /// </summary>
        /// <param name="lDim">2 or 3 for the underlying IwCurve</param>
        public IwCurve(int lDim)
        {
            // Dimensions above 3 raise an assertion but are still stored below, so the curve keeps
            // the requested value. Values under 2 are not checked here.
            if (lDim > 3)
            {
                // What Dimension of Curve do you want!?!?
                IwAssert.Fails();
            }
            m_lDim = lDim;
        }

        /// <summary>
        /// constrcutor to be used when copying
        /// </summary>
        /// <param name="crSourceCurve">the existing curve to copy from</param>
        public IwCurve(IwCurve crSourceCurve)
        {
            // A copy takes only the dimension. It does not take the owner or the base-class state,
            // so subclasses must copy their own geometry.
            m_lDim = crSourceCurve.m_lDim;
        }

        // ---(end constructor and destructor)-------------------------------------



        /// <summary>
        /// The recycle bin to search first before allocating a new object of type IwCurve.
        /// Static(shared) for the thread from which it is called.
        /// </summary>
        public static IwTArrayRecycleBin<IwCurve> Bin
        {
            get
            {
                // The field is [ThreadStatic], so each thread builds its own bin on first use.
                // Objects recycled on one thread are never seen by another.
                if (s_bin == null)
                {
                    s_bin = new IwTArrayRecycleBin<IwCurve>();
                }
                return s_bin;
            }
        }



        /// <summary>
        /// Returns the dimension of the curve: 2 or 3.
        /// </summary>
        public virtual int Dimension {
            get { return m_lDim; }

            // The setter changes the stored dimension only; no geometry is converted. ConvertTo2D
            // and ConvertTo3D are the members that reshape a curve.
            set { m_lDim = value; }
        }
        





        /// <summary>
        /// Perform action specific to class, in this case delete m_pOwner and 
        /// render isdisposed = true so this can't be called multiple times.
        /// </summary>
        /// <param name="disposing">
        /// flag denoting whether we are disposing this object directly as a 
        /// client of this class (true), or if we are disposing our bass in 
        /// object's finalize method.
        /// </param>
        protected override void Dispose(bool disposing)
        {
            // The IsDisposed guard makes repeated Dispose calls do nothing, so dependants are
            // notified at most once.
            if (!base.IsDisposed)
            {
                // The destruction notice and the dropping of the owner happen only on an explicit
                // dispose. From a finalizer other managed objects may already be collected.
                if (disposing)
                {
                    // Notifies all dependencies that the object is about to be deleted
                    this.Notify(IwNotifyOperation.DestructionNotification, null, null);
                    m_pOwner = null;
                }
                // The base dispose runs after the notification, so dependants can still query this
                // curve while they react to it.
                base.Dispose(disposing);

                // set the dispose flag so we don't do this multiple times
                base.IsDisposed = true;
            }
        }



        /// <summary>
        /// Returns the STEP interval of the curve. The base implementation returns
        /// the natural interval.
        /// </summary>
        public virtual IwExtent1d STEPInterval {

            get { return this.NaturalInterval; }
        }


        /// <summary>
        /// Adjusts the STEP parameterization of the curve. The base implementation
        /// trims the curve to the given interval.
        /// </summary>
        /// <param name="crNewSTEPInterval">The new STEP interval for the curve.</param>
        public virtual void AdjustSTEPInterval(IwExtent1d crNewSTEPInterval)
        {
            // Trimming to the requested interval is the base way of adjusting the STEP interval.
            // Subclasses with a separate STEP parameterization override this.
            Trim(ref crNewSTEPInterval);
        }

        /// <summary>
        /// Performs a curve-curve intersection of two analytic curves that lie in some common plane.
        /// </summary>
        /// <param name="crInterval">
        /// Parameter range on the first curve over which to analytically intersect with the second curve.
        /// </param>
        /// <param name="crOtherCurve">The second curve involved in the intersection.</param>
        /// <param name="crOtherInterval">
        /// The parameter range on the second curve over which to analytically intersect with the first curve.
        /// </param>
        /// <param name="dDistanceTolerance">The distance tolerance with which parameter values must be reported.</param>
        /// <param name="rbNeedsMoreIntersections">Returns false if this analytic intersection is sufficed.</param>
        /// <param name="rSolutions">Empty the array and populate it with the set of parameter pairs generated	by the intersection operation.</param>
        public void AnalyticCurveIntersect(IwExtent1d crInterval, IwCurve crOtherCurve, IwExtent1d crOtherInterval, double dDistanceTolerance, out bool rbNeedsMoreIntersections, IwSolutionArray rSolutions)
        {
            // The solutions are cleared and more intersections are assumed up front. A pairing
            // that matches no branch below returns with an empty array and the flag still true, so
            // callers fall back to a general intersector.
            rSolutions.ReSet();
            rbNeedsMoreIntersections = true;

            // Easier to test for line/line, line/ellipse and ellipse/ellipse
            // intersectors one level above IwCurveBase. Pass to subclass.
            // Jump from first to specific class as quickly as possible.
            if (this is IwLine matchA)
            {
                if (crOtherCurve is IwLine lineB)
                {
                    matchA.IntersectWithLine(crInterval, lineB,
                                             crOtherInterval, dDistanceTolerance,
                                             out rbNeedsMoreIntersections, rSolutions);
                    return;
                }
                if (crOtherCurve is IwBSEllipse ellsB)
                {
                    matchA.IntersectWithEllipse(crInterval, ellsB,
                                                crOtherInterval, dDistanceTolerance,
                                                out rbNeedsMoreIntersections, rSolutions);
                    return;
                }
                if (crOtherCurve is IwEllipse ellipB)
                {
                    matchA.IntersectWithEllipse(crInterval, ellipB,
                                                crOtherInterval, dDistanceTolerance,
                                                out rbNeedsMoreIntersections, rSolutions);
                    return;
                }
            }
            else if (this is IwBSEllipse ellsA)
            {
                if (crOtherCurve is IwLine lineB)
                {
                    ellsA.IntersectWithLine(crInterval, lineB,
                                                crOtherInterval, dDistanceTolerance,
                                                out rbNeedsMoreIntersections, rSolutions);
                    return;
                }
                if (crOtherCurve is IwBSEllipse ellsB)
                {
                    ellsA.IntersectWithEllipse(crInterval, ellsB,
                                                crOtherInterval, dDistanceTolerance,
                                                out rbNeedsMoreIntersections, rSolutions);
                    return;
                }
            }
            else if (this is IwEllipse ellipA)
            {
                if (crOtherCurve is IwLine lineB)
                {
                    ellipA.IntersectWithLine(crInterval, lineB,
                                                crOtherInterval, dDistanceTolerance,
                                                out rbNeedsMoreIntersections, rSolutions);
                    return;
                }
                if (crOtherCurve is IwEllipse ellipB)
                {
                    ellipA.IntersectWithEllipse(crInterval, ellipB,
                                                crOtherInterval, dDistanceTolerance,
                                                out rbNeedsMoreIntersections, rSolutions);
                    return;
                }
            }
        }

        /// <summary>
        /// Approximates the curve generically.
        /// </summary>
        /// <param name="eApproxAlogrithm">'- IW_AP_DEFAULT</param>
        /// <param name="crBreakParameters">
        /// The set of parameters to which the curve must be continuous. At least 2
        /// breaks are needed.
        /// </param>
        /// <param name="d3DApproximationTolerance">
        /// The tolerance within which to approximate, measured spatially.
        /// </param>
        /// <param name="rdAchievedTolerance">
        /// The tolerance within which the curve was approximated, measured spatially.
        /// </param>
        /// <param name="rpNewBSplineCurve">The newly-created B-spline.</param>
        /// <param name="bOptCreateAnalytics">
        /// True to have analytics returned where possible instead of a B-Spline. This is the default.
        /// </param>
        public virtual void ApproximateCurve(IwApproxAlgorithmType eApproxAlogrithm, ParameterArray crBreakParameters,
            double d3DApproximationTolerance, out double rdAchievedTolerance, out IwBSplineCurve rpNewBSplineCurve, bool bOptCreateAnalytics = true)
        {
            rdAchievedTolerance = 0.0;
            rpNewBSplineCurve = null;
            // Fewer than two breaks only raises an assertion. Without at least one span the loop
            // below adds no points, and the assembly receives empty arrays.
            if (crBreakParameters.Size < 2)
            {
                IwAssert.Fails();
            }
            double dRequiredToleranceSquared;
            IwVector3d[] avEndpointInfo;
            IwVector3d[] avTempEndpointInfo;
            IwTArray<double> peStack;
            IwTArray<IwVector3d> pFirstPts;
            IwTArray<double> pFirstParams;
            double dMaxSquaredError, dTrialParam;
            IwBSplineCurve rpbsOut;
            IwExtent1d oParmInt;
            IwVector3d oPoint;

            // a curve that is degenerate within the tolerance becomes a degenerate B-spline
            if (d3DApproximationTolerance < 1.7976931348623158e+307)
            {
                // Degeneracy is judged at one hundredth of the tolerance, so only curves far
                // smaller than the tolerance collapse to a point.
                if (this.IsDegenerate(d3DApproximationTolerance / 100.0))
                {
                    oPoint = new IwVector3d();
                    this.EvaluatePoint(crBreakParameters[0], out oPoint);
                    IwBSplineCurve.CreateDegenerateCurve(this.Dimension, oPoint, out rpNewBSplineCurve);
                    oParmInt = new IwExtent1d(crBreakParameters[0], crBreakParameters.LastElement);
                    // The degenerate result is reparameterized to span the first through last
                    // break, so callers see the same parameter range as a normal approximation.
                    rpNewBSplineCurve.EditParameterization(oParmInt);
                    return;
                }
            }

            // The error tests compare squared distances, which avoids a square root per test. The
            // real value is recovered once, at the end.
            dRequiredToleranceSquared = d3DApproximationTolerance * d3DApproximationTolerance;
            avEndpointInfo = new IwVector3d[2];
            avTempEndpointInfo = new IwVector3d[2];
            // The stack holds pending span end parameters together with their points and tangents.
            // It is drained for each break interval before the next one starts.
            peStack = new IwTArray<double>(2048);
            pFirstPts = new IwTArray<IwVector3d>(256);
            pFirstParams = new IwTArray<double>(256);
            dMaxSquaredError = 0.0;
            for (int i = 1; i < crBreakParameters.Size; i++)
            {
                double dTMin = crBreakParameters[i - 1], dTMax = crBreakParameters[i];
                // The start of each break interval is evaluated from the right (true) and the end
                // from the left (false). Each span therefore takes its one-sided derivatives at a
                // break, where the curve may be discontinuous.
                Evaluate(dTMin, 1, true, avTempEndpointInfo);

                // make really sure that we really have a tangent
                double dParamShift = 0.0001;
                // A zero tangent at the start is replaced by one sampled slightly inward. The
                // shift starts at 0.0001 of the span and doubles up to 0.5; the position is
                // restored afterwards so the span still begins exactly at dTMin.
                while (avTempEndpointInfo[1].LengthSquared() < 1.0e-19)
                {
                    IwVector3d oHoldIt = avTempEndpointInfo[0];
                    Evaluate(dTMin + dParamShift * (dTMax - dTMin), 1, true, avTempEndpointInfo);
                    avTempEndpointInfo[0] = oHoldIt;
                    dParamShift *= 2.0;
                    // After 0.0001 * 2^13 ≈ 0.82 the loop stops even if the tangent is still zero,
                    // so a fully degenerate span cannot loop forever.
                    if (dParamShift > 0.5) break;
                }


                Evaluate(dTMax, 1, false, avEndpointInfo);
                dParamShift = 0.0001;
                while (avEndpointInfo[1].LengthSquared() < 1.0e-19)
                {
                    IwVector3d oHoldIt = avEndpointInfo[0];
                    // This inward sample is taken from the right side, unlike the left-sided end
                    // evaluation above. Only its tangent is kept.
                    Evaluate(dTMax - dParamShift * (dTMax - dTMin), 1, true, avEndpointInfo);
                    avEndpointInfo[0] = oHoldIt;
                    dParamShift *= 2.0;
                    if (dParamShift > 0.5) break;
                }

                InternalApproximateCurveAddSpan(dTMax, avEndpointInfo[0], avEndpointInfo[1],
                    peStack);

                // The loop bisects depth-first. The top span is tested, accepted spans are emitted
                // in parameter order, and rejected ones are split by pushing their midpoint.
                while (peStack.Size != 0)
                {
                    InternalApproximateCurveGetTopSpan(out dTMax,
                        ref avEndpointInfo[0], ref avEndpointInfo[1], peStack);
                    bool bError;
                    double dErrorSquared;
                    InternalApproximateCurveSpanTest(this, dTMin, avTempEndpointInfo,
                        dTMax, avEndpointInfo, dRequiredToleranceSquared, out bError, out dErrorSquared);
                    // A span is accepted when it passes the test or has shrunk below 1e-12. The
                    // size limit guarantees termination where the tolerance cannot be met, and the
                    // error of such a span still feeds the reported maximum.
                    if ((System.Math.Abs(dTMin - dTMax) < 1.0e-12) || bError)
                    {
                        dMaxSquaredError = System.Math.Max(dMaxSquaredError, dErrorSquared);
                        // The accepted span's end data becomes the start of the next span, so
                        // adjacent spans share points and tangents exactly.
                        InternalApproximateCurveAddSpan(avTempEndpointInfo[0], avTempEndpointInfo[1],
                            avEndpointInfo[0], avEndpointInfo[1], dTMin, dTMax, pFirstPts, pFirstParams);
                        for (int j = 0; j < 2; j++)
                        {
                            avTempEndpointInfo[j] = avEndpointInfo[j];
                        }
                        dTMin = dTMax;

                        InternalApproximateCurvePopTopSpan(out dTMax,
                              ref avEndpointInfo[0], ref avEndpointInfo[1], peStack);
                    }
                    else
                    {
                        // Bisection happens at the parameter midpoint, not the arc-length
                        // midpoint. The end point stays on the stack beneath the new midpoint
                        // entry.
                        dTrialParam = (dTMin + dTMax) / 2.0;
                        Evaluate(dTrialParam, 1, true, avEndpointInfo);
                        InternalApproximateCurveAddSpan(dTrialParam, avEndpointInfo[0], avEndpointInfo[1],
                            peStack);
                    }
                }
            }

            InternalApproximateCurveAssembleBSpline(
                d3DApproximationTolerance,
                pFirstPts, pFirstParams, out rpbsOut,
                bOptCreateAnalytics);
            rpNewBSplineCurve = rpbsOut;
            // The reported tolerance is the square root of the worst squared error among accepted
            // spans. For example, a worst squared error of 1e-6 reports 1e-3.
            rdAchievedTolerance = IwMath.Sqrt(dMaxSquaredError);
        }

        // The span stack of ApproximateCurve: each entry is 7 doubles, the span end parameter, its
        // point and its tangent, with the top entry last.
        private static void InternalApproximateCurveAddSpan(double dT, IwVector3d crPoint, IwVector3d crTangent, IwTArray<double> rStack)
        {
            rStack.Add(dT);
            rStack.Add(crPoint.x); rStack.Add(crPoint.y); rStack.Add(crPoint.z);
            rStack.Add(crTangent.x); rStack.Add(crTangent.y); rStack.Add(crTangent.z);
        }

        private static void InternalApproximateCurveGetTopSpan(out double rdT, ref IwVector3d rPoint, ref IwVector3d rTangent, IwTArray<double> crStack)
        {
            int i = crStack.Size - 7;
            rdT = crStack[i];
            rPoint = new IwVector3d(crStack[i + 1], crStack[i + 2], crStack[i + 3]);
            rTangent = new IwVector3d(crStack[i + 4], crStack[i + 5], crStack[i + 6]);
        }

        // Removes the top entry and reads the one below it, if any.
        private static void InternalApproximateCurvePopTopSpan(out double rdT, ref IwVector3d rPoint, ref IwVector3d rTangent, IwTArray<double> rStack)
        {
            rStack.SetSize(rStack.Size - 7);
            rdT = 0.0;
            if (rStack.Size != 0)
                InternalApproximateCurveGetTopSpan(out rdT, ref rPoint, ref rTangent, rStack);
        }

        // Checks the cubic Hermite span through the end points and tangents against the curve at
        // five interior parameters. rbWithinTolerance tells whether the largest squared deviation,
        // rdErrorSquared, is within dToleranceSquared.
        private static void InternalApproximateCurveSpanTest(IwCurve crCurve, double dT0, IwVector3d[] crStart, double dT1, IwVector3d[] crEnd,
            double dToleranceSquared, out bool rbWithinTolerance, out double rdErrorSquared)
        {
            double dH = dT1 - dT0;
            rdErrorSquared = 0.0;
            for (int i = 1; i <= 5; i++)
            {
                double s = i / 6.0, s2 = s * s, s3 = s2 * s;
                IwVector3d vHermite = (2 * s3 - 3 * s2 + 1) * crStart[0] + (s3 - 2 * s2 + s) * dH * crStart[1]
                    + (-2 * s3 + 3 * s2) * crEnd[0] + (s3 - s2) * dH * crEnd[1];
                IwVector3d vCurve;
                crCurve.EvaluatePoint(dT0 + s * dH, out vCurve);
                rdErrorSquared = System.Math.Max(rdErrorSquared, vCurve.DistanceBetweenSquared(vHermite));
            }
            rbWithinTolerance = rdErrorSquared <= dToleranceSquared;
        }

        // Appends an accepted span as a cubic Bezier segment: its start point and parameter (for
        // the first span only), its two inner control points, its end point and end parameter.
        private static void InternalApproximateCurveAddSpan(IwVector3d crP0, IwVector3d crD0, IwVector3d crP1, IwVector3d crD1, double dT0, double dT1,
            IwTArray<IwVector3d> rPoints, IwTArray<double> rParams)
        {
            double dThird = (dT1 - dT0) / 3.0;
            if (rPoints.Size == 0)
            {
                rPoints.Add(crP0);
                rParams.Add(dT0);
            }
            rPoints.Add(crP0 + dThird * crD0);
            rPoints.Add(crP1 - dThird * crD1);
            rPoints.Add(crP1);
            rParams.Add(dT1);
        }

        // Builds the cubic B-spline of the Bezier segments (interior knots of multiplicity 3), of
        // this curve's dimension.
        // With bCreateAnalytics, segments that all lie on the chord within the tolerance give a
        // line.
        private void InternalApproximateCurveAssembleBSpline(double dTolerance, IwTArray<IwVector3d> crPoints, IwTArray<double> crParams,
            out IwBSplineCurve rpCurve, bool bCreateAnalytics)
        {
            IwExtent1d oInterval = new IwExtent1d(crParams[0], crParams.LastElement);
            if (bCreateAnalytics)
            {
                bool bLine = crPoints[0].DistanceBetween(crPoints.LastElement) > dTolerance;
                for (int i = 1; bLine && i < crPoints.Size - 1; i++)
                {
                    IwGeometryUtilities.SegmentPointDistance(crPoints[0], crPoints.LastElement, crPoints[i], out double dDistance, out double _);
                    bLine = dDistance <= dTolerance;
                }
                if (bLine)
                {
                    IwCurve pLine;
                    CreateLineSegment(Dimension, true, crPoints[0], crPoints.LastElement, out pLine);
                    rpCurve = pLine as IwBSplineCurve;
                    if (rpCurve != null)
                    {
                        rpCurve.EditParameterization(oInterval);
                        return;
                    }
                }
            }
            int lSpans = crParams.Size - 1;
            double[] aKnots = new double[3 * lSpans + 5];
            int k = 0;
            for (int i = 0; i <= lSpans; i++)
            {
                int lMult = (i == 0 || i == lSpans) ? 4 : 3;
                for (int j = 0; j < lMult; j++)
                    aKnots[k++] = crParams[i];
            }
            rpCurve = new IwBSplineCurve(Dimension, new IwNurbsCurve(3, aKnots, crPoints.CreateArrayCopy()));
        }




        /// <summary>
        /// Approximates the curve with an interpolating cubic B-Spline through points and
        /// tangents sampled on the curve, refining the samples until the tolerance is met
        /// or the maximum number of points is exceeded.
        /// </summary>
        /// <param name="dApproximationTol">Approximation tolerance.</param>
        /// <param name="lDegree">Degree of resulting blend (not used).</param>
        /// <param name="eParameterization">How parameterization should be constructed (not used).</param>
        /// <param name="minPoints">The number of initial sample points.</param>
        /// <param name="maxPoints">
        /// The maximum number of points the approximation can have before it stops.
        /// </param>
        /// <param name="rpNewCurve">The new curve.</param>
        /// <param name="achievedTolerance">The achieved tolerance.</param>
        public void ApproximateCurveG2(
        double dApproximationTol,
        int lDegree,
        IwCurveParameterizationType eParameterization,
        int minPoints,
        int maxPoints,
        out IwBSplineCurve rpNewCurve,
        out double achievedTolerance)
        {
            achievedTolerance = 0.0;
            rpNewCurve = null;
            bool tryAgain = false;

            IwExtent1d oThisInterval = this.NaturalInterval;

            // keep track of the array of points and tangents
            IwTArray<IwVector3d> meshPoints = new IwTArray<IwVector3d>();
            IwTArray<double> knotParams = new IwTArray<double>();
            IwTArray<IwVector3d> tangents = new IwTArray<IwVector3d>();

            // we don't care about the second derivative
            IwVector3d pnt, tan;
            this.Evaluate1st(oThisInterval.Min, true, out pnt, out tan);
            meshPoints.Add(pnt);
            knotParams.Add(oThisInterval.Min);
            tangents.Add(tan);

            // minPoints must be at least 2. With 1 the step is infinite, and with 0 it is
            // negative. For example, minPoints 5 gives a step of 0.25, so samples fall at 0, .25,
            // .5, .75 and 1 of the interval.
            double stepSize = 1.0 / (minPoints - 1);
            for (int i = 1; i < minPoints - 1; i++)
            {
                double userParamScalar = i * stepSize;
                this.Evaluate1st(oThisInterval.Evaluate(userParamScalar), true, out pnt, out tan);
                meshPoints.Add(pnt);
                // The sample parameters are mapped through the natural interval, so the knots are
                // real curve parameters, not normalized values.
                knotParams.Add(oThisInterval.Evaluate(userParamScalar));
                tangents.Add(tan);
            }
            this.Evaluate1st(oThisInterval.Max, true, out pnt, out tan);
            meshPoints.Add(pnt);
            knotParams.Add(oThisInterval.Max);
            tangents.Add(tan);

            // The loop runs while tryAgain is false. It is left only through the return below,
            // which happens once no span grows or the point limit has been exceeded.
            while (!tryAgain)
            {
                tryAgain = false;

                IwBSplineCurve oNewCurve;
                // The interpolant is always cubic and uniform, whatever lDegree and
                // eParameterization were passed.
                IwBSplineCurve.CreateInterpolatingCurve(
                    IwCurveParameterizationType.Uniform, 3, 3,
                    meshPoints, knotParams, tangents, null, false, out oNewCurve);

                // The size is checked before refinement, so the returned curve may have been built
                // from more than maxPoints points.
                if (meshPoints.Size > maxPoints)
                {
                    tryAgain = true;
                }

                IwTArray<IwVector3d> testPoints = new IwTArray<IwVector3d>();
            IwTArray<double> testParams = new IwTArray<double>();
            IwTArray<IwVector3d> testTangents = new IwTArray<IwVector3d>();

            testPoints.Add(meshPoints[0]);
            testParams.Add(knotParams[0]);
            testTangents.Add(tangents[0]);

            bool grow = false;
            double maxError = 0.0;
            for (int i = 1; i < knotParams.Size; i++)
            {
                // Each span is checked only at its parameter midpoint. Errors elsewhere in the
                // span are not measured, so the achieved tolerance is a lower bound on the true
                // deviation.
                double test_param = (knotParams[i - 1] + knotParams[i]) / 2.0;
                this.Evaluate1st(test_param, true, out pnt, out tan);
                IwVector3d oEvaluatedPoint;
                    oNewCurve.EvaluatePoint(test_param, out oEvaluatedPoint);
                    double distBetween = oEvaluatedPoint.DistanceBetween(pnt);
                    maxError = Math.Max(maxError, distBetween);
                    if (distBetween > dApproximationTol)
                    {
                        grow = true;
                        testPoints.Add(pnt);
                        testParams.Add(test_param);
                        testTangents.Add(tan);
                    }

                    // Every original sample is kept, and a midpoint is inserted only where that
                    // span fails. Refinement concentrates where the error is large.
                    if (i < knotParams.Size - 1)
                    {
                        testPoints.Add(meshPoints[i]);
                        testParams.Add(knotParams[i]);
                        testTangents.Add(tangents[i]);
                    }
                }
                // The loop above copies only the interior samples, so the final point is
                // appended here once.
                testPoints.Add(meshPoints.LastElement);
                testParams.Add(knotParams.LastElement);
                testTangents.Add(tangents.LastElement);

                meshPoints.ReSet();
                int meshResults = meshPoints.Append(testPoints);
                knotParams.ReSet();
                int knotResults = knotParams.Append(testParams);
                tangents.ReSet();
                int tanResults = tangents.Append(testTangents);

                // The curve returned is the one built before this refinement pass. Its midpoint
                // error is what is reported, even though the arrays have just been extended.
                if (!grow || tryAgain)
                {
                    rpNewCurve = oNewCurve;
                    achievedTolerance = maxError;
                    return;
                }
            }
        }

        /// <summary>
        /// Returns an approximate length of the curve.
        /// </summary>
        /// <param name="crInterval">The dimensionality is the curve Dimension.</param>
        /// <param name="lNumberOfSamplePoints">The density. Pass a larger parameter for a denser sampling; 20 when not given.</param>
        /// <returns>the approximate length</returns>
        public virtual double ApproximateLength(IwExtent1d crInterval, int lNumberOfSamplePoints = 20)
        {
            IwVector3d vOldEval;
            vOldEval =  new IwVector3d();
            EvaluatePoint(crInterval.Min, out vOldEval);

            double dApproxLengthSoFar = 0;
            // Each step adds the chord length between samples, so the result never exceeds the
            // true length. With 1 sample it is just the end-to-end distance, and with 0 it returns
            // 0.
            for (int i = 1; i <= lNumberOfSamplePoints; i++)
            {
                double dParam = crInterval.Evaluate((double)i / (double)lNumberOfSamplePoints);
                IwVector3d vEval;
                vEval = new IwVector3d();
                if (i == lNumberOfSamplePoints)
                {
                    // The last sample is pinned to the interval maximum, so rounding in i/n cannot
                    // leave the final chord short.
                    dParam = crInterval.Max;
                }
                EvaluatePoint(dParam, out vEval);
                dApproxLengthSoFar += (vEval.DistanceBetween(vOldEval));
                vOldEval = vEval;
            }

            return dApproxLengthSoFar;
        }

        /// <summary>
        /// Returns an approximate length of the curve over its natural interval.
        /// </summary>
        /// <param name="lNumberOfSamplePoints">The density. Pass a larger parameter for a denser sampling.</param>
        /// <returns>the approximate length</returns>
        public virtual double ApproximateLength(int lNumberOfSamplePoints)
        {
            IwExtent1d oThisInterval = NaturalInterval;
            return ApproximateLength(oThisInterval, lNumberOfSamplePoints);
        }


        /// <summary>
        /// Calculates the bounding box of the curve using the CalculateBoundingBox 
        /// with the natural interval.
        /// </summary>
        /// <param name="pNormalBox">The normal bounding box. Each dimension is valid from 
        /// min to max along the dimensional axis only.</param>
        public virtual void CalculateBoundingBox(ref IwExtent3d pNormalBox)
        {
            IwPseudoBox pPseudoBox;
            pPseudoBox = new IwPseudoBox();
            CalculateBoundingBox(NaturalInterval, ref pNormalBox, ref pPseudoBox);
        }

        /// <summary>
        /// Calculates the bounding box of the curve using the CalculateBoundingBox 
        /// with the default interval.
        /// </summary>
        /// <param name="crInterval">The interval for which to calculate the bounding box.</param>
        /// <param name="pNormalBox">The normal bounding box. Each dimension is valid from 
        /// min to max along the dimensional axis only.</param>
        public virtual void CalculateBoundingBox(IwExtent1d crInterval, ref IwExtent3d pNormalBox)
        {
            IwPseudoBox pPseudoBox;
            pPseudoBox = new IwPseudoBox();
            CalculateBoundingBox(crInterval, ref pNormalBox, ref pPseudoBox);
        }

        /// <summary>
        /// Calculates the bounding box of the curve using the CalculateBoundingBox 
        /// with the default bounding box.
        /// </summary>
        /// <param name="crInterval">The interval for which to calculate the bounding box.</param>
        /// <param name="pPseudoBox">A wider pseudo box. In diagonally opposite dimensions, 
        /// this box is valid in the non-min/max regions.</param>
        public virtual void CalculateBoundingBox(IwExtent1d crInterval, ref IwPseudoBox pPseudoBox)
        {
            IwExtent3d pNormalBox;
            pNormalBox = new IwExtent3d();
            CalculateBoundingBox(crInterval, ref pNormalBox, ref pPseudoBox);
        }

        /// <summary>
        /// Calculates the bounding boxes of the leaf nodes of the curve cache tree from
        /// the end points and tangents of each analytic span.
        /// </summary>
        /// <param name="pCC">The curve caching object.</param>
        public virtual void CalculateCacheLeavesBoundingBoxes(IwCurveCacheRef pCC)
        {
            // The array holds two rows per span, start and end, each with a point and a tangent.
            int lSpans = pCC.GetSpanCount() * 2;
            IwVector3d[,] aavPt = new IwVector3d[lSpans, 2];

            int iNodeID = pCC.Tree.GetFirstLeafNode();
            for (int i = 0; i < pCC.GetSpanCount(); i++)
            {
                IwExtent1d oAnInterval = pCC.GetAnalyticSpan(i).Interval;
                IwVector3d[] avThisPoint = new IwVector3d[2];
                // This call does not pass a side flag, so the evaluation side at span ends is
                // whatever that overload uses by default.
                this.Evaluate(oAnInterval.Min, 1, avThisPoint);
                aavPt[i * 2, 0] = avThisPoint[0];
                aavPt[i * 2, 1] = avThisPoint[1];
                this.Evaluate(oAnInterval.Max, 1, avThisPoint);
                aavPt[i * 2 + 1, 0] = avThisPoint[0];
                aavPt[i * 2 + 1, 1] = avThisPoint[1];
            }

            IwExtent3d box = new IwExtent3d();
            for (int i = 0; i < lSpans; i += 2)
            {
                double dT1, dT2;
                // The tangent lines at a span's two ends are intersected, and their meeting point
                // is added as a third box corner. The returned found flag is not consulted, so
                // nearly parallel tangents still use dT1.
                bool bFound = IwGeometryUtilities.LineLineClosestPoint(
                    aavPt[i, 0], aavPt[i, 1], aavPt[i + 1, 0], aavPt[i + 1, 1], out dT1, out dT2);
                IwVector3d vInsertPoint = aavPt[i, 0] + aavPt[i, 1] * dT1;

                box.Init();
                box.AddPoint3d(aavPt[i, 0]);
                box.AddPoint3d(aavPt[i + 1, 0]);
                box.AddPoint3d(vInsertPoint);

                // Span k is written to node k. This assumes leaf nodes are numbered from 0 in span
                // order; the first leaf id fetched above is not used.
                pCC.Tree.SetNodeBBox(i / 2, box);
            }
        }


        /// <summary>
        /// Returns the parameter of the point on the curve closest to a given test point.
        /// </summary>
        /// <param name="testPoint">
        /// Test point to find nearest to.
        /// </param>
        /// <returns>the parameter of the closest point</returns>
        public virtual double ClosestPoint(IwVector3d testPoint)
        {
            IwSolutionArray oSolutions = IwSolutionArray.RecycleSolution();
            IwVector3d oStartPoint = new IwVector3d(0.0, 0, 0);
            // The solve is global over the whole natural interval at a 1e-6 tolerance with a
            // single requested answer. The zero start point only fills the argument.
            this.GlobalPointSolve(this.NaturalInterval,
                                    IwSolverOperationType.Minimize,
                                    testPoint,
                                    1.0e-6,
                                    null,
                                    oStartPoint,
                                    IwSolutionRequestedType.Single,
                                    oSolutions);

            // An empty result only asserts. Indexing element 0 afterwards would then fail at run
            // time.
            IwAssert.IsTrue(oSolutions.Size > 0);
            IwSolution pSoln = oSolutions[0];
            // The parameter of the minimum is read from the first component of the solution's
            // start vector.
            return pSoln.m_vStart[0];
        }

        /// <summary>
        /// Returns the parameter of the point closest to a given test point within a range.
        /// </summary>
        /// <param name="testPoint">the point to find the closest point</param>
        /// <param name="intervalOnCurve">
        /// The intervalOnCurve on the curve over which to find the point closest to the
        /// test point.
        /// </param>
        /// <returns> the parameter of the closest point</returns>
        public virtual double ClosestPointWithInterval(IwVector3d testPoint, IwExtent1d intervalOnCurve)
        {
            IwSolutionArray oSolutions = IwSolutionArray.RecycleSolution();
            IwVector3d oStartPoint = new IwVector3d(0.0, 0.0, 0.0);
            this.GlobalPointSolve(intervalOnCurve,
                                 IwSolverOperationType.Minimize,
                                 testPoint,
                                 1.0e-6,
                                 null,
                                 oStartPoint,
                                 IwSolutionRequestedType.Single,
                                 oSolutions);

            IwAssert.IsTrue(oSolutions.Size > 0);

            IwSolution pSoln = oSolutions[0];
            return pSoln.m_vStart[0];
        }





        /// <summary>
        /// Calculates a normal bounding box and a pseudo box of the curve over the given
        /// interval by sampling points on the curve and expanding the resulting boxes.
        /// </summary>
        /// <param name="crInterval">
        /// The parameter interval for which to calculate the bounding box.
        /// </param>
        /// <param name="pNormalBox">
        /// The normal bounding box. Each dimension is valid from minimum to
        /// maximum along the dimensional axis only.
        /// </param>
        /// <param name="pPseudoBox">
        /// A wider pseudo box. In diagonally opposite dimensions, this
        /// box is valid in the non-min/max regions.
        /// </param>
        public virtual void CalculateBoundingBox(IwExtent1d crInterval, ref IwExtent3d pNormalBox,
            ref IwPseudoBox pPseudoBox)
        {
            // This sampled box is a fallback; the message asks subclasses to supply an exact box.
            IwAssert.Message("IwCurveBase::CalculateBoundingBox// Please Implement");

            pNormalBox.Init();
            pPseudoBox.Init();

            IwVector3d pvPoint;
            pvPoint = new IwVector3d();
            int dDiv;
            double dAdjust;
            {
                dDiv = 25;
                // 26 evenly spaced parameter samples, 0 through 25 over 25, include both ends.
                // Extrema between samples can be missed, which is what the expansion below allows
                // for.
                for (int i = 0; i <= dDiv; i++)
                {
                    EvaluatePoint(crInterval.Evaluate((double)i * 1.0 / (double)dDiv), out pvPoint);
                    pNormalBox.AddPoint3d(pvPoint);
                    pPseudoBox.AddPoint3d(pvPoint);
                }
            }

            // The diagonal is measured before expansion, so the pseudo-box margin comes from the
            // raw sampled size. For example, a diagonal of 8 widens it by 2.
            dAdjust = pNormalBox.DiagonalVector.Length();
            // The normal box grows by 25% relative to its own size to cover bulges between
            // samples.
            pNormalBox.ExpandRelative(0.25);
            pPseudoBox.ExpandAbsolute(dAdjust / 4.0);
        }



        /// <summary>
        /// Returns the minimum continuity in the curve and the individual continuities
        /// at the knots. The base implementation reports the curve as discontinuous.
        /// </summary>
        /// <param name="reMinContinuityInCurve">
        /// The minimum continuity in the curve.
        /// </param>
        /// <param name="rContinuitiesAtKnots">
        /// If this parameter is not null, an array that will hold
        /// the continuity at each internal break.
        /// </param>
        public virtual void CalculateContinuities(out IwContinuityType reMinContinuityInCurve,
            IwTArray<IwContinuityType> rContinuitiesAtKnots)
        {
            // rContinuities is left untouched here. Subclasses that know their knots fill it in.
            reMinContinuityInCurve = IwContinuityType.Discontinuous;
        }
        
        /// <summary>
        /// <para>Computes the blend between two curves.</para>
        /// </summary>
        /// <param name="dNormalizedParameter">
        ///     The normalized parameter over which to evaluate the blend between two
        ///     curves. It should take values in the range of 0.0 .. 1.0.
        /// </param>
        /// <param name="lBlendDegree">The applied blend degree.</param>
        /// <param name="dStartBias">
        ///     The shape of the blend curve near the start interval. Valid values range
        ///     between -1.0 (concave) to 1.0 (convex).
        /// </param>
        /// <param name="dEndBias">
        ///     The shape of the blend curve near the end interval. Valid values range
        ///     between -1.0 (concave) and 1.0 (convex).
        /// </param>
        /// <returns>the blend value</returns>
        public static double ComputeBlend(double dNormalizedParameter, int lBlendDegree, double dStartBias, double dEndBias)
        {
            double dBlend = 1 - dNormalizedParameter;
            // A degree of 1 or less, or zero bias at both ends, gives the linear blend 1 - t. For
            // example, t = 0.25 gives 0.75.
            if (lBlendDegree <= 1 || (dStartBias == 0.0 && dEndBias == 0.0))
            {
                return dBlend;
            }

            if (lBlendDegree == 2)
            {
                // For degree 2 the bias values are ignored and a cosine ease is used: 1 at t=0,
                // 0.5 at t=0.5, 0 at t=1.
                return ((System.Math.Cos(dNormalizedParameter * System.Math.PI) + 1.0) / 2.0);
            }

            IwVector3d vNot, vBabyA, vBabyB;
            // Each bias scales a horizontal end tangent by 1.5, and the Hermite runs from (0,1) to
            // (1,0). A bias of 1 gives tangent length 1.5.
            double vBabyAV = dStartBias * 1.5 * 1.0;
            double vBabyBV = dEndBias * 1.5 * 1.0;
            vBabyA = new IwVector3d(vBabyAV, 0.0, 0.0);
            vBabyB = new IwVector3d(vBabyBV, 0.0, 0.0);
            vNot = new IwVector3d(0.0, 1.0, 0.0);

            IwHermiteCurve hermCurve = new IwHermiteCurve(
                    vNot, vBabyA,
                    new IwVector3d(1.0, 0.0, 0.0), vBabyB,
                    3); // dimension

            // intersect the blend curve with the plane x = dNormalizedParameter
            IwSolution pFirstSoln = new IwSolution();
            IwVector3d evalNormal = new IwVector3d(1.0, 0.0, 0.0);
            // The plane x = t is written as normal·p + b = 0, with b = -t.
            double evalB = -(evalNormal.Dot(new IwVector3d(dNormalizedParameter, 0, 0)));
            bool rbFound_l;
            IwVector3d[] avNormal_l = new IwVector3d[2];
            avNormal_l[0] = evalNormal;
            hermCurve.LocalPropertyAnalysis(hermCurve.NaturalInterval, IwCurvePropertyType.PlaneIntersection,
                dNormalizedParameter, evalB, avNormal_l, out rbFound_l, ref pFirstSoln);

            IwVector3d vPoint;
            vPoint = new IwVector3d();
            if (rbFound_l)
            {
                double dParam;
                dParam = pFirstSoln.m_vStart[0];
                hermCurve.EvaluatePoint(dParam, out vPoint);
                // The blend value is the y of the Hermite point whose x equals t. If no crossing
                // is found, the linear blend is returned instead.
                dBlend = vPoint.y;
            }else
            {
                return dBlend;
            }


            return dBlend;
        }

        /// <summary>
        /// Classifies the join at a parameter by comparing left- and right-sided evaluations of
        /// position and first and second derivatives. It returns the strongest continuity whose
        /// test passes.
        /// </summary>
        public void ContinuityAtParameter(double dParameter, out IwContinuityType reContinuity)
        {
            reContinuity = IwContinuityType.MathContinuity0;

            double evalParam = dParameter;

            IwVector3d[] avEvalLeft = 
                IwVector3d.GetLittleVector3dArray();
            IwVector3d[] avEvalRight = 
                IwVector3d.GetLittleVector3dArray();
            // The try/finally returns both borrowed arrays to the pool on every return path below.
            try
            {

                Evaluate(evalParam, 2, true, avEvalLeft);
                Evaluate(evalParam, 2, false, avEvalRight);

                IwVector3d vDot = avEvalLeft[0] - avEvalRight[0];
                double rms = 1.0 + avEvalLeft[0].MaxDimension;
                // The position tolerance grows with coordinate size through 1 + the largest
                // coordinate, so large models are not judged discontinuous from rounding alone.
                if (vDot.LengthSquared() > 1.0e-12 * rms)
                {
                    // positions differ, discontinuity
                    reContinuity = IwContinuityType.Discontinuous;
                    return;
                }

                vDot = avEvalLeft[1] - avEvalRight[1];
                // A relative tolerance of 1e-6 on the squared first-derivative difference; failing
                // it rules out C1 but not G1.
                double fudge = (1.0 + avEvalLeft[1].LengthSquared()) * 1.0e-6;
                if (vDot.LengthSquared() > fudge)
                {
                    // possibilities still include G1 and G2
                    IwVector3d vd1 = avEvalLeft[1];
                    double mag_first_left = vd1.Length();

                    IwVector3d vd2 = avEvalRight[1];
                    double mag_first_right = vd2.Length();

                    // A zero-length tangent on either side cannot be normalized. Only position
                    // continuity can then be reported, and the distance check repeats the earlier
                    // one.
                    if (mag_first_left < 1.0e-12 || mag_first_right < 1.0e-12)
                    {
                        double tangentLength = avEvalLeft[0].DistanceBetween(avEvalRight[0]);
                        double minVal = 1.0e-12 * (1.0 + avEvalLeft[0].MaxDimension);
                        if (tangentLength > minVal)
                        {
                            IwAssert.Fails();
                            reContinuity = IwContinuityType.Discontinuous;
                            return;
                        }
                        else
                        {
                            reContinuity = IwContinuityType.MathContinuity0;
                            return;
                        }
                    }

                    vd1 /= mag_first_left;
                    vd2 /= mag_first_right;

                    vDot = vd1 - vd2;
                    // tangents within one degree are treated as matching
                    if (vDot.LengthSquared() > 1.0e-24)
                    {
                        double ang;
                        vd1.AngleBetweenInRadians(vd2, out ang);
                        // Unit tangents less than one degree apart are forced to count as
                        // matching.
                        if (ang * 180.0 / Math.PI < 1.0)
                        {
                            vDot.Set(0.0, 0.0, 0.0);
                        }
                    }

                    if (vDot.LengthSquared() < 1.0e-24)
                    {
                        // match in tangents; of course, check curvature
                        reContinuity = IwContinuityType.GeometricContinuity1;

                        // The second derivative, projected and scaled by the squared speed, gives
                        // a curvature-like term on each side. The two sides are compared with an
                        // absolute 1e-6 tolerance.
                        IwVector3d nk0 = vd1 * avEvalLeft[2] * vd1 / avEvalLeft[1].LengthSquared();
                        IwVector3d nk1 = vd2 * avEvalRight[2] * vd2 / avEvalRight[1].LengthSquared();
                        vDot = nk0 - nk1;
                        if (vDot.LengthSquared() < 1.0e-6)
                        {
                            reContinuity = IwContinuityType.GeometricContinuity1And2;

                        }
                    }
                    else
                    {
                        reContinuity = IwContinuityType.MathContinuity0;
                        return;
                    }
                }
                else
                {
                    reContinuity = IwContinuityType.MathContinuity1;

                    // it is C1, is it C2
                    vDot = avEvalLeft[2] - avEvalRight[2];
                    // The second derivatives must agree within a relative 1e-7 for C2.
                    fudge = (1.0 + avEvalLeft[2].LengthSquared()) * 1.0e-7;
                    if (vDot.LengthSquared() < fudge)
                    {
                        reContinuity = IwContinuityType.MathContinuity1And2;
                        return;
                    }
                    else
                    {
                        // check normal curvature
                        if (avEvalLeft[1].LengthSquared() > 1.0e-12)
                        {
                            if (avEvalRight[1].LengthSquared() > 1.0e-12)
                            {
                                IwVector3d uk0 = avEvalLeft[1];
                                uk0.Unitize();
                                IwVector3d uk1 = avEvalRight[1];
                                uk1.Unitize();
                                IwVector3d nk0 = uk0 * avEvalLeft[2] * uk0 / avEvalLeft[1].LengthSquared();
                                IwVector3d nk1 = uk1 * avEvalRight[2] * uk1 / avEvalRight[1].LengthSquared();
                                // This tolerance is relative to the curvature term's size, so zero
                                // curvature on the left demands an exact match.
                                fudge = nk0.LengthSquared() * 1.0e-7;
                                if ((nk0 - nk1).LengthSquared() < fudge)
                                {
                                    reContinuity = IwContinuityType.MathContinuity1AndGeometricContinuity2;
                                }
                            }
                            // else, one tangent is zero vector
                        }
                        // otherwise, one tangent is zero vector

                    }
                } // else -- it is not G0

            } // try
            finally
            {
                IwVector3d.RecycleLittleVector3dArray(avEvalLeft);
                IwVector3d.RecycleLittleVector3dArray(avEvalRight);
            }
        }

        public void ContinuitiesAtParameters(IwTArray<double> crParameters, IwTArray<IwContinuityType> rContinuities)
        {
            rContinuities.ReSet();
            KnotArray knots = new KnotArray();

            try
            {
                GetKnots(knots);
                for (int i = 0; i < crParameters.Size; i++)
                {
                    double evalParam = crParameters[i];
                    // The ends of the natural interval are always reported as discontinuous, with
                    // no evaluation.
                    if ((NaturalInterval.IsValueOnBoundary(evalParam)))
                    {
                        rContinuities.Add(IwContinuityType.Discontinuous);
                    }
                    
                    else
                    {
                        bool foundKnot = false;
                        IwContinuityType eKnotContinuity;
                        for (int j = 0; j < knots.Size; j++)
                        {
                            // A parameter within 1e-6 of a knot is snapped to that knot. When
                            // several knots qualify, the last one wins. Parameters away from all
                            // knots are reported as infinitely smooth without evaluation.
                            if (System.Math.Abs(knots[j] - evalParam) < 1.0e-6)
                            {
                                evalParam = knots[j];
                                foundKnot = true;
                            }
                        }

                        if (!foundKnot)
                        {
                            rContinuities.Add(IwContinuityType.MathContinuityInfinity);
                        }
                        else
                        {
                            ContinuityAtParameter(evalParam, out eKnotContinuity);
                            rContinuities.Add(eKnotContinuity);
                        }
                    }
                }
            }
            finally
            {
                knots.Dispose();
            }
        }



        /// <summary>
        /// <para>Converts a parameter value on a curve from the NURBS parameter space to the
        /// STEP parameter space.</para>
        /// </summary>
        /// <param name="dNURBSParam">The parameter value to be converted.</param>
        /// <param name="rdSTEPParam">
        ///     The converted parameter; this implementation of the function returns the
        ///     same value it was given.
        /// </param>
        public virtual void ConvertTFromNURBSToSTEP(double dNURBSParam, out double rdSTEPParam)
        {
            rdSTEPParam = dNURBSParam;
        }


        /// <summary>
        /// <para>Converts a parameter value on a curve from the STEP parameter space to the
        /// NURBS parameter space.</para>
        /// </summary>
        public virtual void ConvertTFromSTEPToNURBS(double dSTEPParam, out double rdNURBSParam)
        {
            rdNURBSParam = dSTEPParam;
        }

        /// <summary>
        /// <para>Converts the curve to 2D. The base implementation asserts.</para>
        /// </summary>
        public virtual void ConvertTo2D()
        {
            IwAssert.Fails();
        }

        /// <summary>
        /// <para>Converts the curve to 3D. The base implementation does nothing.</para>
        /// </summary>
        public virtual void ConvertTo3D()
        {
        }

        /// <summary>
        /// <para>Copies the curve to a new instance. The base implementation asserts
        /// and returns null.</para>
        /// </summary>
        /// <param name="rpNewCurve">The newly-created curve.</param>
        public virtual void Copy(out IwCurve rpNewCurve)
        {
            rpNewCurve = null;
            IwAssert.Fails();
        }




        /// <summary>
        /// <para>Creates an analytic equivalent of this curve over the selected interval.
        /// The base implementation returns null.</para>
        /// </summary>
        /// <param name="crInterval">The interval the new curve shall reside on.</param>
        /// <param name="rpNewCurve">The newly created curve.</param>
        public virtual void CreateAnalyticCurve(IwExtent1d crInterval, out IwCurve rpNewCurve)
        {
            rpNewCurve = null;
        }


        /// <summary>
        /// <para>Creates an extension of this curve at a selected parameter with a given
        /// continuity, using the NURBS representation of the curve.</para>
        /// </summary>
        /// <param name="dParameter">The parameter on the curve to which to extend.</param>
        /// <param name="eExtensionContinuity">The requested resulting continuity type.</param>
        /// <param name="rpExtended">The newly extended curve.</param>
        /// <param name="bPreciseExtension">
        ///     Whether the extension should be exact.
        /// </param>
        public virtual void CreateExtendedCurve(
            double dParameter,
            IwContinuityType eExtensionContinuity,
            out IwBSplineCurve rpExtended,
            bool bPreciseExtension)
        {
            // Extension goes through the NURBS form, so the result is always a B-spline even for
            // analytic curves.
            GetNURBS(true).CreateExtendedCurve(dParameter, eExtensionContinuity,
                out rpExtended, bPreciseExtension);
        }
    }
}
