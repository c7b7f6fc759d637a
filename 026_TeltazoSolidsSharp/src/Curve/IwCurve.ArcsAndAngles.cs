/*
 * Builds and analyses curves for fitting and angle solving. _makeSegment turns
 * point/tangent/parameter triples into cubic Bézier control points and appends them to shared
 * point and parameter arrays. _circlePointTest then turns those arrays into one curve: a circular
 * arc if every segment end lies on a common circle, otherwise a piecewise B-spline.
 * my_solve_min_signed_angle collects candidate parameter pairs for a signed, directed angle
 * minimisation between two curves, using kink knots on each curve and projected tangency
 * solutions. The sampling helpers estimate turning angle and length, and
 * GetBreakDownPointsFromCurves uses these to spread points over a connected chain of curves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Performance;

namespace Teltazo.SolidsSharp.Curve
{
    public abstract partial class IwCurve : IwAObject
    {
        // Thread-static multiplicity buffer of the method below, made on first use.
        [ThreadStatic] private static IwTArray<int> s_multiplicityBuffer;
        #region IwCurve public member functions

        /// <summary>
        /// Makes ppR from arrays filled by _makeSegment: segment ends sit at indices 0, 3, 6, … of
        /// rPnts, with one parameter per end. It first tries an arc, which is accepted only if
        /// every end is within dTol of it at its own parameter. Otherwise it builds a B-spline from
        /// all points and empties both arrays; when the arc is accepted the arrays are left as they
        /// are. An empty rParams gives a null ppR.
        /// </summary>
        private static void _circlePointTest( double dTol,
                IwTArray<IwVector3d> rPnts, IwTArray<double> rParams,
                out IwBSplineCurve ppR, bool bRequireTol )
        {
            ppR = null;

            if ( rParams.Size==0 ) {
                return;
            }

            int lDimension = 3;
            IwExtent1d spanInterval;

            // More than five points means at least two segments (7 points), so the first and last
            // ends differ from the second end at index 3.
            if ( rPnts.Size>5 && bRequireTol==true ) {
                IwVector3d pnt0 = rPnts[0];
                IwVector3d vec01 = rPnts[1] - pnt0;

                IwVector3d pnt3 = rPnts[3];
                IwVector3d vec23 = pnt3 - rPnts[2];

                // The * operator here gives the normal of the plane spanned by the start tangent
                // and the first segment's end tangent; near-parallel tangents (squared length ≤
                // 1e-24) skip the arc attempt.
                IwVector3d vecN = vec01 * vec23;
                // Absolute tolerance for the on-circle test, scaled by coordinate size so that
                // large models are not rejected for rounding.
                double dTol3d = 1.0e-8 * (1.0 + pnt0.MaxDimension + pnt3.MaxDimension);

                // Chord-based size estimate (start to index 3, plus index 3 to the last point),
                // kept away from zero; it lets near-straight runs with huge fitted radii be
                // rejected below.
                double dRadius = Math.Max( pnt0.DistanceBetween(pnt3) +
                    pnt3.DistanceBetween(rPnts.LastElement), 1.0e-12 * (1.0 + pnt3.MaxDimension) );

                if ( vecN.LengthSquared()>1.0e-24 ) {
                    vecN.Unitize();

                    double dUOffset; 
                    double dVOffset;

                    // In-plane lines perpendicular to the tangents at pnt0 and pnt3; for a true
                    // circle both pass through the centre, so their closest point gives the
                    // centre.
                    IwVector3d vecPU = vecN * vec01;
                    IwVector3d vecPV = vecN * vec23;

                    try {
                        bool bStatus = IwGeometryUtilities.LineLineClosestPoint(
                            pnt0, vecPU, pnt3, vecPV, out dUOffset, out dVOffset );

                        IwVector3d pntCenter = pnt0 + dUOffset*vecPU;

                        double dRadius2 = pntCenter.DistanceBetween( pnt0 );

                        bool bIsCircle = true;
                        double dAnglePoly = 0.0;
                        // Checks every segment end against the radius and sums the angle each
                        // segment spans as seen from the centre. Example: ends at 0°, 90° and 180°
                        // on a unit circle give dAnglePoly = π.
                        for ( int i=3; i<rPnts.Size; i+=3 ) {
                            if ( Math.Abs(pntCenter.DistanceBetween(rPnts[i]) - dRadius2)>dTol3d ||
                                    dRadius2 > 100.0 * dRadius ) {
                                bIsCircle = false;
                                break;
                            }

                            IwVector3d vecEdge0 = rPnts[i-3] - pntCenter;
                            IwVector3d vecEdge3 = rPnts[i] - pntCenter;

                            if ( vecEdge0.LengthSquared()>1.0e-24 ) {
                                if ( vecEdge3.LengthSquared()>1.0e-24 ) {
                                    double dAngle3 = 0;

                                    vecEdge0.AngleBetweenInRadians(
                                        vecEdge3, out dAngle3 );

                                    dAnglePoly += dAngle3;
                                }
                            }
                        }

                        if ( bIsCircle==true ) {
                            IwAxis2Placement axis2P = new IwAxis2Placement(false);
                            IwVector3d vecU = rPnts[0] - pntCenter;
                            vecU.Unitize();
                            IwVector3d vecT = rPnts[3] - pntCenter;
                            // (U × T) × U lies in the plane, is perpendicular to U and points
                            // toward the second end, so the arc starts at rPnts[0] and runs toward
                            // rPnts[3].
                            IwVector3d vecV = vecU * vecT * vecU;

                            if ( vecV.LengthSquared()>1.0e-24 ) {
                                vecV.Unitize();
                                axis2P.SetCanonical( pntCenter, vecU, vecV );

                                // Caps the total at a full turn before the conversion to degrees
                                // that CreateCircleSegment expects.
                                if ( dAnglePoly > 2*Math.PI ) {
                                    dAnglePoly = 2*Math.PI;
                                }
                                dAnglePoly = IwMath.RadiansToDegrees( dAnglePoly );

                                IwBSplineCurve.CreateCircleSegment( lDimension, axis2P,
                                    dRadius2, 0.0, dAnglePoly, IwNurbCircleParam.Quadric,
                                    out ppR );

                                if ( ppR != null ) {
                                    IwExtent1d extent =
                                        new IwExtent1d(rParams[0],rParams.LastElement);
                                    // Maps the arc onto the same parameter range as the input so
                                    // the following test can compare points at the given
                                    // parameters.
                                    ppR.EditParameterization( extent );

                                    bool bIsOK = true;
                                    double dTolSq = dTol * dTol;
                                    // exact test ..
                                    for ( int i=0; i<rParams.Size; i++ ) {
                                        // Only segment ends (every third point) are tested; the
                                        // inner Bézier control points do not lie on the curve.
                                        IwVector3d pntP = rPnts[i*3];
                                        double dU = rParams[i];

                                        IwVector3d pntC;

                                        ppR.EvaluatePoint( dU, out pntC );
                                        if ( pntC.DistanceBetweenSquared(pntP)>dTolSq ) {
                                            bIsOK = false;
                                        }
                                    }

                                    if ( bIsOK ) {
                                        return;
                                    }
                                }
                            }
                        }
                    }
                    catch {
                    }
                }
            }

            // s_multiplicityBuffer is a buffer reused between calls. It is reset before each fill, so nothing from
            // an earlier call is carried over.
            if ( s_multiplicityBuffer==null ) {
                s_multiplicityBuffer = new IwTArray<int>(256);
            }
            IwTArray<int> mult_arr = s_multiplicityBuffer;
            mult_arr.ReSet();
            // End multiplicity 4 and inner multiplicity 3 give 3·lK+2 knots, which is the point
            // count 3·(lK−1)+1 plus 4. Example: lK = 3 gives multiplicities 4,3,4 (11 knots) for 7
            // points.
            mult_arr.Add( 4 );
            int lK = rParams.Size;
            for ( int i=1; i<lK-1; i++ ) {
                mult_arr.Add( 3 );
            }
            mult_arr.Add( 4 );
            int lOrder = 3;
            spanInterval = new IwExtent1d( rParams[0], rParams.LastElement);
            IwBSplineCurve.CreateCanonical(
                lDimension, lOrder, 
                rPnts, IwBSplineCurveForm.Unspecified,
                mult_arr, rParams, IwKnotType.UnspecifiedKnots, null,
                spanInterval, out ppR );

            // Clearing the inputs lets the caller start a new run of segments with _makeSegment.
            rParams.ReSet();
            rPnts.ReSet();

            return;
        }
        /// <summary>
        /// Appends one cubic Bézier segment, from a start and end point with tangents given per
        /// unit of parameter, to rPnts and rParams. Consecutive calls must chain: each segment has
        /// to start at the previous end parameter and point.
        /// </summary>
        static void
        _makeSegment(
            IwVector3d pnt0In,
            IwVector3d tan0In,
            IwVector3d pnt3In,
            IwVector3d tan3In,
            double param0,
            double param3,
            IwTArray<IwVector3d> rPnts,
            IwTArray<double> rParams
            )
        {
            double dParamScale = param3 - param0;
            IwVector3d pnt0 = pnt0In;
            IwVector3d pnt3 = pnt3In;

            // Scaling by the span turns the tangents into derivatives over a 0–1 local parameter.
            // Example: span 2 and tangent (3,0,0) give (6,0,0), so mid0 = pnt0 + (2,0,0).
            IwVector3d tan0 = tan0In * dParamScale;
            IwVector3d tan3 = tan3In * dParamScale;

            IwVector3d mid0 = pnt0 + tan0/3.0;
            IwVector3d mid3 = pnt3 - tan3/3.0;

            if ( rParams.Size>0 ) {
                // The chaining test uses relative tolerances of 1e-10 times the parameter or
                // coordinate size.
                double dMaxDimP = 100.0 * (1.0+Math.Abs(param0));
                double dMaxDim = 100.0 * (1.0 + pnt0.MaxDimension);
                if ( Math.Abs(rParams.LastElement - param0) > dMaxDimP*1.0e-12
                        ||
                        pnt0.DistanceBetween(rPnts.LastElement)
                        > dMaxDim*1.0e-12 ) {
                    IwAssert.Fails();
                }
            }

            // Only the first segment adds its start; later segments reuse the previous end, so
            // each call after it adds one parameter and three points.
            if ( rParams.Size==0 ) {
                rParams.Add( param0 );
                rPnts.Add( pnt0 );
            }

            rParams.Add( param3 );
            rPnts.Add( mid0 );
            rPnts.Add( mid3 );
            rPnts.Add( pnt3 );
        }



        /// <summary>
        /// Sets is_OK to false only when dU lies, within dDistanceTolerance in space, at the nearer
        /// end of intv and t_opt points against the direction leading into the curve from that end.
        /// With no t_opt, or when dU is not at an end, is_OK stays true.
        /// </summary>
        private static void _checkforTangentConstraint(
            IwCurve crOtherCurve,
            IwExtent1d intv,
            IwVector3d? t_opt,
            double dU,
            double dDistanceTolerance,
            out bool is_OK
            )
        {
            is_OK = true;
            if ( t_opt == null ) {
                return;
            }

            IwVector3d pnt1 = new IwVector3d();
            IwVector3d pnt0 = new IwVector3d();

            crOtherCurve.EvaluatePoint( dU, out pnt0 );
            // Picks the nearer interval end by parameter distance, then confirms by the point
            // distance below.
            if ( Math.Abs(dU-intv.Min) < Math.Abs(intv.Max-dU) ) {
                double dUE = intv.Min;

                crOtherCurve.EvaluatePoint( dUE, out pnt1 );
                if ( pnt1.DistanceBetween(pnt0)<dDistanceTolerance ) {
                    IwVector3d[] arr = IwVector3d.GetLittleVector3dArray();
                    crOtherCurve.Evaluate( dUE, 1, true, arr );

                    if ( t_opt.GetValueOrDefault().Dot( arr[1] ) < 0.0 ) {
                        is_OK = false;
                    }
                    else {
                        is_OK = true;
                        dU = dUE;
                    }
                    IwVector3d.RecycleLittleVector3dArray( arr );
                    return;
                }
            }
            else {
                double dUE = intv.Max;
                crOtherCurve.EvaluatePoint( dUE, out pnt1 );

                if ( pnt1.DistanceBetween(pnt0)<dDistanceTolerance ) {
                    IwVector3d[] arr = IwVector3d.GetLittleVector3dArray();
                    crOtherCurve.Evaluate( dUE, 1, true, arr );

                    // At the maximum end the derivative points out of the curve, so it is negated
                    // to point inward before the test.
                    arr[1] = -arr[1];

                    if ( t_opt.GetValueOrDefault().Dot( arr[1] ) < 0.0 ) {
                        is_OK = false;
                    }
                    else {
                        is_OK = true;
                        dU = dUE;
                    }
                    IwVector3d.RecycleLittleVector3dArray( arr );
                    return;
                }
            }
        }




        /// <summary>
        /// Fills rSolutions through rCCGS with candidate parameter pairs (variable 0 on crCurve,
        /// variable 1 on crOtherCurve), each sorted in by its angle value. cpOptVectors[0] and [1]
        /// are passed as the two option vectors to every analysis. Candidates come from three
        /// sources: C0-or-lower knots of crCurve, the same on crOtherCurve, and projected tangency
        /// solutions.
        /// </summary>
        public static void my_solve_min_signed_angle(
            IwCCGlobalSolverRef rCCGS,
            IwBSplineCurve crCurve,
            IwExtent1d crInterval,
            IwBSplineCurve crOtherCurve,
            IwExtent1d crOtherInterval,
            double dDistanceTolerance,
            IwVector3d[] cpOptVectors,
            IwSolutionRequestedType eSolutionRequested,
            IwSolutionArray rSolutions )
        {
            rSolutions.ReSet();

            IwCurveCacheRef curveCache = (IwCurveCacheRef)IwCacheMgr.GetOrCreateObjectCache(
                IwObjectCacheType.Curve, crCurve );
            IwAssert.NotNull( curveCache );

            IwCurveCacheRef otherCurveCache = (IwCurveCacheRef)IwCacheMgr.GetOrCreateObjectCache(
                IwObjectCacheType.Curve, crOtherCurve );
            IwAssert.NotNull( otherCurveCache );

            rCCGS.SetSolverOperation( IwSolverOperationType.SignedDirectedMinimize );
            rCCGS.SetSolutionRequested( eSolutionRequested );
            rCCGS.Set3DTolerance( dDistanceTolerance );
            // Starts the best answer at a value near the largest double, so the first candidate
            // found is better.
            rCCGS.SetBestAnswerSoFarSq( 1.7976931348623158e+307 );
            rCCGS.SetNumTrees( 0 );
            rCCGS.SetNumVariables( 2 );
            rCCGS.SetSolutions( rSolutions );

            IwTArray<double> curveKnots = new IwTArray<double>();
            crCurve.GetKnots( curveKnots );
            // The continuity array is read in step with the knot array by the same index i.
            IwTArray<IwContinuityType> curveConti = curveCache.GetContinuitiesArray();
            for ( int i=0; i<curveConti.Size; i++ ) {
                // Only knots where the curve is at most C0, that is kinks, are used; smooth knots
                // are skipped.
                if ( curveConti[i] > IwContinuityType.C0Cont ) {
                    continue;
                }
                if ( !crInterval.ContainsValue(curveKnots[i]) ) {
                    continue;
                }

                IwVector3d pnt;
                crCurve.EvaluatePoint( curveKnots[i], out pnt );
                IwVector3d[] arr = new IwVector3d[3] { pnt, cpOptVectors[0],
                    cpOptVectors[1] };

                // The array comes from a pool and goes back in the finally block, even if the
                // analysis throws.
                IwSolutionArray solArr =
                    IwSolutionArray.RecycleSolution();
                try {
                    crOtherCurve.GlobalPropertyAnalysis(
                            crOtherInterval,
                            IwCurvePropertyType.MinimizeDirectedAngle,
                            0.0, arr, dDistanceTolerance, solArr );

                    for ( int j=0; j<solArr.Size; j++ ) {
                        IwSolution sol = solArr[j];
                        IwSolution sol1 =new IwSolution();
                        sol1.m_eSolutionType = IwSolutionType.SingleValue;
                        sol1.m_lNumVariables = 2;
                        sol1.m_lNumObjects = 2;
                        sol1.m_vStart.m_dSolutionValue = sol.m_vStart.m_dSolutionValue;
                        // Analysis on crOtherCurve gives one variable; the knot on crCurve becomes
                        // variable 0 and the found parameter becomes variable 1.
                        sol1.m_vStart[0] = curveKnots[i];
                        sol1.m_vStart[1] = sol.m_vStart[0];

                        rCCGS.AddSortedSolution( sol1,
                                IwSortKeyType.ByValueWithParameter );
                    }
                }
                finally {
                    IwSolutionArray.RecycleSolution( solArr );
                }
            }

            IwTArray<double> otherCurveKnots = new IwTArray<double>();
            crOtherCurve.GetKnots( otherCurveKnots );
            IwTArray<IwContinuityType> otherConti =
                otherCurveCache.GetContinuitiesArray();
            for ( int i=0; i<otherConti.Size; i++ ) {
                if ( otherConti[i] > IwContinuityType.C0Cont ) {
                    continue;
                }
                if ( !crOtherInterval.ContainsValue(otherCurveKnots[i]) ) {
                    continue;
                }

                IwVector3d pnt;
                crOtherCurve.EvaluatePoint( otherCurveKnots[i], out pnt );
                IwVector3d[] arr = new IwVector3d[3] { pnt, cpOptVectors[0],
                    cpOptVectors[1] };

                IwSolutionArray solArr =
                    IwSolutionArray.RecycleSolution();
                try {
                    crCurve.GlobalPropertyAnalysis(
                            crInterval,
                            IwCurvePropertyType.MinimizeDirectedAngle,
                            0.0,
                            arr, dDistanceTolerance, solArr );

                    for ( int j=0; j<solArr.Size; j++ ) {
                        IwSolution sol = solArr[j];

                        IwSolution sol1 =new IwSolution();
                        sol1.m_eSolutionType = IwSolutionType.SingleValue;
                        sol1.m_lNumVariables = 2;
                        sol1.m_lNumObjects = 2;
                        sol1.m_vStart[0] = sol.m_vStart[0];
                        sol1.m_vStart[1] = otherCurveKnots[i];
                        double newSolNumber;
                        // Here the direction runs the other way, from crCurve to the knot point,
                        // so the angle is that of the reversed vector: v−π for positive v and v+π
                        // for negative v. Example: 0.5 becomes about −2.64, and 0 becomes π.
                        newSolNumber = Math.PI -
                            Math.Abs( sol.m_vStart.m_dSolutionValue );
                        if ( newSolNumber * sol.m_vStart.m_dSolutionValue > 0.0 ) {
                            newSolNumber = -newSolNumber;
                        }
                        sol1.m_vStart.m_dSolutionValue = newSolNumber;

                        rCCGS.AddSortedSolution( sol1,
                                IwSortKeyType.ByValueWithParameter );
                    }
                }
                finally {
                    IwSolutionArray.RecycleSolution( solArr );
                }
            }

            IwSolutionArray solArr1 =
                IwSolutionArray.RecycleSolution();
            try {
                crCurve.GlobalCurveSolve( crInterval, crOtherCurve,
                        crOtherInterval,
                        IwSolverOperationType.ProjectedTangency,
                        dDistanceTolerance, null, cpOptVectors,
                        eSolutionRequested, solArr1 );

                for ( int j=0; j<solArr1.Size; j++ ) {
                    IwSolution sol = solArr1[j];

                    IwSolution sol1 =new IwSolution();
                    sol1.m_eSolutionType = IwSolutionType.SingleValue;
                    sol1.m_lNumVariables = 2;
                    sol1.m_lNumObjects = 2;
                    sol1.m_vStart[0] = sol.m_vStart[0];
                    sol1.m_vStart[1] = sol.m_vStart[1];

                    IwVector3d pnt;
                    crCurve.EvaluatePoint( sol1.m_vStart[0], out pnt );
                    IwVector3d otherPnt;
                    crOtherCurve.EvaluatePoint( sol1.m_vStart[1], out otherPnt );
                    IwVector3d vecT = otherPnt - pnt;
                    // Removes the component along cpOptVectors[0], keeping the direction between
                    // the two points projected into its normal plane; a projection near zero
                    // leaves no direction and is skipped.
                    vecT = cpOptVectors[0] * vecT * cpOptVectors[0];
                    if ( vecT.LengthSquared()<=1.0e-24 ) {
                        continue;
                    }
                    vecT.Unitize();
                    double newSolNumber;
                    cpOptVectors[0].CCWAngleBetweenInRadians(
                        cpOptVectors[1], vecT, out newSolNumber );

                    // Folds the counter-clockwise angle into 0…π. Example: 3π/2 becomes π/2.
                    if ( newSolNumber>Math.PI ) {
                        newSolNumber = 2.0*Math.PI - newSolNumber;
                    }
                    sol1.m_vStart.m_dSolutionValue = newSolNumber;

                    rCCGS.AddSortedSolution( sol1,
                            IwSortKeyType.ByValueWithParameter );
                }
            }
            finally {
                IwSolutionArray.RecycleSolution( solArr1 );
            }
        }

        /// <summary>
        /// Measures the offset of crPoint from the curve point at dU perpendicular to crTan: (T ×
        /// CP) × T is that component, scaled by the squared length of crTan. Projected and directed
        /// types return its length. Other types give it the sign of its dot with crNormalOpt, with
        /// the direction flipped first when bReverse is set.
        /// </summary>
        internal static double _getAngle( IwCurve crCurve, double dU,
            IwVector3d crPoint, IwVector3d crTan, bool bReverse,
            IwVector3d crNormalOpt, IwSolverOperationType eType )
        {
            IwVector3d pntC;
            crCurve.EvaluatePoint( dU, out pntC );
            IwVector3d vecCP = crPoint - pntC;

            IwVector3d vecN = crTan * vecCP * crTan;
            double dAngle = vecN.Length();

            if ( eType==IwSolverOperationType.ProjectedMinimize ||
                 eType==IwSolverOperationType.ProjectedMaximize ) {
                return dAngle;
            }
            if ( eType==IwSolverOperationType.DirectedMinimize ||
                 eType==IwSolverOperationType.DirectedMaximize ) {

                return Math.Abs(dAngle);
            }

            if ( bReverse ) {
                vecN = -vecN;
            }
            if ( crNormalOpt.Dot(vecN) < 0.0 ) {
                dAngle = -dAngle;
            }
            return dAngle;
        }


        /// <summary>
        /// Returns the counter-clockwise angle about crNorm from caVector−cVector to
        /// bVector−cVector. It returns a value near the largest double when either vector is near
        /// zero or when the second one points against crOpt, so that minimisers pass over such
        /// cases.
        /// </summary>
        internal static double _getAngleValue( IwVector3d caVector,
            IwVector3d bVector, IwVector3d cVector, IwVector3d crNorm,
            IwVector3d crOpt )
        {
            IwVector3d I = caVector - cVector;
            if ( I.LengthSquared()<1.0e-24 ) {
                return 1.7976931348623158e+307;
            }

            IwVector3d O = bVector - cVector;
            if ( O.LengthSquared()<1.0e-24 ) {
                return 1.7976931348623158e+307;
            }

            if ( O.Dot(crOpt) < 0.0 ) {
                return 1.7976931348623158e+307;
            }

            double dAngle;
            crNorm.CCWAngleBetweenInRadians( I, O, out dAngle );
            return dAngle;
        }

        /// <summary>
        /// Replaces samplePnts with lSamplePointNumber points at evenly spaced parameters over the
        /// natural interval, both ends included. Example: interval [0,1] and 5 samples give
        /// parameters 0, 0.25, 0.5, 0.75 and 1.
        /// </summary>
        public void GetSamplePoints(int lSamplePointNumber, IwTArray<IwVector3d> samplePnts)
        {
            samplePnts.ReSet();
            double minU = this.NaturalInterval.Min;
            double deltaU = this.NaturalInterval.Length / (lSamplePointNumber - 1);
            for ( int i=0; i<lSamplePointNumber; i++ ) {
                double newU = minU + i * deltaU;
                IwVector3d newPnt;
                this.EvaluatePoint( newU, out newPnt );
                samplePnts.Add( newPnt );
            }
        }

        /// <summary>
        /// Estimates total turning in degrees by summing the angles between consecutive directions:
        /// the start derivative, each chord between samples, then the end derivative. Example: a
        /// quarter circle sampled evenly in angle at 0°, 45° and 90° gives 22.5 + 45 + 22.5 = 90.
        /// </summary>
        public double GetApproximateAngleDegree(int lSamplePointNumber)
        {
            double minU = this.NaturalInterval.Min;
            IwTArray<IwVector3d> samplePnts = new IwTArray<IwVector3d>();
            this.GetSamplePoints(lSamplePointNumber, samplePnts);

            IwTArray<IwVector3d> samplePntVecs = new IwTArray<IwVector3d>();
            IwVector3d minDerive = new IwVector3d(), minPnt;
            this.Evaluate1st( minU, true, out minPnt, out minDerive );
            IwVector3d maxDerive = new IwVector3d(), maxPnt;
            this.Evaluate1st( this.NaturalInterval.Max, true, out maxPnt, out maxDerive );
            samplePntVecs.Add( minDerive );
            for ( int i=0; i<samplePnts.Size-1; i++ ) {
                IwVector3d vec = samplePnts[i + 1] - samplePnts[i];
                samplePntVecs.Add( vec );
            }
            samplePntVecs.Add( maxDerive );
            double approxAngle = 0;
            for ( int i=0; i<samplePntVecs.Size-1; i++ ) {
                IwVector3d v1 = samplePntVecs[i];
                double v = v1.AngleBetweenInDegrees(samplePntVecs[i + 1]);
                approxAngle += v;
            }
            return approxAngle;
        }

        /// <summary>
        /// Samples a chain of curves into rPoints, with a point count per curve set by length and
        /// by turning. It returns Error, with rPoints left empty, if any curve's start is farther
        /// than distTolerance from the previous curve's end. The count is at least 2, at least
        /// round(length / (distRatio · shortest length)), and at least round(angle /
        /// angleToleranceInDegree) + 1.
        /// </summary>
        public static IwStatus GetBreakDownPointsFromCurves(
            IwTArray<IwCurve> curves, 
            double distTolerance,
            double angleToleranceInDegree, 
            double distRatio, 
            int lSampleNumber, 
            IwTArray<IwVector3d> rPoints, 
            IwTArray<int> optPntNumberOnCurves = null)
        {
            rPoints.ReSet();
            int curveNum = curves.Size;
            if (curveNum > 1)
            {
                IwVector3d curvePnt;
                curves[0].EvaluatePoint(curves[0].NaturalInterval.Max, out curvePnt);
                for (int i = 1; i < curveNum; i++)
                {
                    IwCurve curve1 = curves[i];
                    IwVector3d curvePnt1;
                    curve1.EvaluatePoint(curve1.NaturalInterval.Min, out curvePnt1);
                    if (curvePnt.DistanceBetween(curvePnt1) > distTolerance)
                        return IwStatus.Error;
                    curve1.EvaluatePoint(curve1.NaturalInterval.Max, out curvePnt);
                }
            }
            double minLen = 1.7976931348623158e+307;
            IwTArray<double> curveLens = new IwTArray<double>();
            for (int i = 0; i < curveNum; i++)
            {
                double len1 = curves[i].ApproximateLength(lSampleNumber);
                curveLens.Add(len1);
                if (len1 < minLen)
                    minLen = len1;
            }

            IwTArray<double> curveAngles = new IwTArray<double>();
            for (int i = 0; i < curveNum; i++)
            {
                double angle1 = curves[i].GetApproximateAngleDegree(lSampleNumber);
                curveAngles.Add(angle1);
            }
            IwTArray<int> optPntNumberOnCurves1 = new IwTArray<int>();
            optPntNumberOnCurves1.SetSize(curveNum);
            // Example: shortest length 10 and distRatio 0.5 give 5; a curve of length 23 gives
            // round(4.6) = 5, and 90° with a 20° tolerance gives round(4.5)+1 = 6, so that curve
            // gets 6 points.
            double longDistTolerance = distRatio * minLen;
            for (int i = 0; i < curveNum; i++)
            {
                int optNum = _checkForInt(curveLens[i] / longDistTolerance);
                if (optNum < 2)
                    optPntNumberOnCurves1[i] = 2;
                else
                    optPntNumberOnCurves1[i] = optNum;
            }
            for (int i = 0; i < curveNum; i++)
            {
                int optNum = _checkForInt(curveAngles[i] / angleToleranceInDegree) + 1;
                if (optNum > optPntNumberOnCurves1[i])
                    optPntNumberOnCurves1[i] = optNum;
            }
            if( optPntNumberOnCurves!=null)
            {
                optPntNumberOnCurves.ReSet();
                // The per-curve counts are copied out so the caller can map rPoints back to the
                // curves.
                int pt = optPntNumberOnCurves.Append(optPntNumberOnCurves1);
            }
            IwTArray<IwVector3d> samplePnts = new IwTArray<IwVector3d>();

            for ( int i=0; i<curveNum; i++ ) {
                IwCurve c2 = curves[i];
                int pntNum = optPntNumberOnCurves1[i];
                c2.GetSamplePoints( pntNum, samplePnts );
                // Each curve's last sample is left out because the next curve starts there, which
                // avoids duplicate points at the joins.
                for ( int j=0; j<samplePnts.Size-1; j++ ) {
                    rPoints.Add( samplePnts[j] );
                }
            }
            // The final end of the chain is added once, taken from the last curve sampled.
            rPoints.Add( samplePnts.LastElement );
            return IwStatus.Success;
        }

        /// <summary>
        /// Rounds half up for values of 1 or more; anything below 1 gives 0. Example: 2.5 gives 3,
        /// 2.49 gives 2 and 0.7 gives 0.
        /// </summary>
        static int _checkForInt(double len1)
        {
            int ret = 0;
            if (len1 < 1)
                return ret;
            double zS = Math.Floor(len1);
            ret = (int)zS;
            if (len1 - zS >= 0.5)
            {
                ret = ret + 1;
            }
            return ret;
        }
        #endregion
    }
}
