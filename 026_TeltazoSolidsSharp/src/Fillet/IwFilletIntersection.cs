/*
 * Traces the curve where two offset surfaces meet for a fillet, with an IwFilletSolver doing each
 * numeric step, and then turns the traced points into spline curves and a fillet surface that are
 * attached to a fillet geometry. While tracing, computeAnotherTracePoint asks the solver for a
 * step and re-evaluates the new point. It then screens the point for tangency, a sharp turn or a
 * backward move, and passes it to computeAngle, which accepts or rejects it by comparing Hermite
 * approximations with the zero-offset surfaces. computeAngle can leave the solver surfaces at zero
 * offset, so ReloadSurfaceOffsets has to follow before the next solve. CleanupUp prunes and
 * refines the points, builds Bezier control polygons, makes B-splines with my_flush_curve, creates
 * the surface and wires it into the rails and edgeuses. SetSelfIntersect has to be called before
 * CleanupUp to choose the self-intersection path, and GetTerminalPointType empties the traced
 * point list while it classifies the last point.
 */
using System;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Fillet
{
    /// <summary>
    /// Specialises the base surface tracer so that stepping, point evaluation and curve building
    /// all go through the fillet solver. In the overrides evaluateIntersectionPoint and
    /// getTangentPoint, a true result means failure and false means success.
    /// </summary>
    public class IwFilletIntersection : IwAdvSurfaceIntersection
    {
        
        /// <summary>
        /// Solver that performs each step and point evaluation. It also holds the two surfaces and
        /// their offsets, the surface generator, the list of fillet geometries and the status that
        /// CleanupUp sets on failure.
        /// </summary>
        private IwFilletSolver m_pFilletSolver;
        /// <summary>
        /// Geometry that CleanupUp fills with the new surface and curves. When it is null, the
        /// solver's LastFilletGeom is used instead.
        /// </summary>
        private IwFilletGeom m_pCurrFilletGeom;
        /// <summary>
        /// False after construction and changed only by SetSelfIntersect. CleanupUp reads it to
        /// decide whether the self-intersection handler smooths the curves or splits off blend
        /// geometries.
        /// </summary>
        private bool m_bIsSelfIntersect;
        /// <summary>
        /// Set when a step lands on a tangent or coincidence point. While it is set,
        /// computeAnotherTracePoint refuses steps below ten times the 3D tolerance. It is cleared
        /// once computeAngle accepts a later step.
        /// </summary>
        private bool m_bUsedTangentPt;


        /// <summary>
        /// The surfaces and UV domains go to the base tracer. The solver and geometry are stored
        /// because CleanupUp later writes its results into them and into the solver's geometry
        /// list.
        /// </summary>
        public IwFilletIntersection( IwSurface crSurface1, IwExtent2d crUVDomain1, IwSurface crSurface2, IwExtent2d crUVDomain2, IwFilletSolver rFilletSolver, IwFilletGeom pCurrFilletGeom ) : base( crSurface1, crUVDomain1, crSurface2, crUVDomain2 )
        {
            m_pFilletSolver = rFilletSolver;
            m_pCurrFilletGeom = pCurrFilletGeom;
            m_bIsSelfIntersect = false;
            // Turns off the base tracer's boundary-point-on-curve test for fillet traces.
            m_bDoBoundaryPointOnCurveTest = false;
            SetOperationCategory( IwOperationCategory.FilletIntersection );
        }

        /// <summary>
        /// Every path returns false, so callers read the outcome from bEnd, bTerminatedStepSolve
        /// and the contents of rNewTsectPnt rather than from the return value. Note that the out
        /// parameter angleRad is overwritten by computeAngle once a step gets that far.
        /// </summary>
        internal override bool computeAnotherTracePoint( IwTsectPnt rLastTsectPnt, double dStepSize, IwTsectPnt rNewTsectPnt, out bool bEnd, out double deviationRad, out double angleRad, out bool bIsMinRadiusExceeded, out bool bTerminatedStepSolve )
        {
            bTerminatedStepSolve = false;

            bIsMinRadiusExceeded = false;
            bEnd = false;
            deviationRad = 0;
            angleRad = 0;
            // Example: with a 3D tolerance of 0.001 the limit is 0.01, so a step of 0.005 taken
            // after a tangent point was met is refused and the trace stops here.
            if ( dStepSize < m_d3DApproximationTol * 10.0 )
            {
                if ( m_bUsedTangentPt )
                {
                    return false;
                }
            }

            // The solver can only continue from a crossing point. Tangent curves and singularities
            // return at once, and every other non-crossing type is rejected by the else branch
            // below.
            if ( rLastTsectPnt.m_ePointType == IwIntersectionPointType.IW_IP_TANGENT_CURVE || rLastTsectPnt.m_ePointType == IwIntersectionPointType.IW_IP_SINGULARITY )
            {
                return false;
            }

            bool success;
            if ( rLastTsectPnt.m_ePointType == IwIntersectionPointType.IW_IP_CROSSING )
            {
                bool isMinRadiusExceeded = false;
                bool terminationTest = false;
                // The step size is passed by reference, so the solver may shorten or lengthen it.
                // The adjusted value is what later goes into the curve parameter and the angle
                // test. Any exception from the solver counts as an unsuccessful step.
                try
                {
                    m_pFilletSolver.StepSolve(
                        rLastTsectPnt,
                        ref dStepSize,
                        m_vUVDomain[0],
                        m_vUVDomain[1],
                        out success, out isMinRadiusExceeded, out terminationTest,
                        rNewTsectPnt
                    )
                    ;
                }
                catch
                {
                    success = false;
                }

                if ( !success )
                {
                    return false;
                }

                // The minimum-radius flag and the termination flag reach the caller only after a
                // successful solve. On failure both stay false.
                bIsMinRadiusExceeded = isMinRadiusExceeded;
                bTerminatedStepSolve = terminationTest;
            }
            else
            {
                return false;
            }

            // Re-evaluates the solver's new point from its UV positions on the two surfaces. This
            // fills in the 3D position, tangent and point type that the tests below read.
            IwVector2d[] newUVPoint = new IwVector2d[2];
            newUVPoint[0] = rNewTsectPnt.m_vUVCurvePV[0, 0];
            newUVPoint[1] = rNewTsectPnt.m_vUVCurvePV[1, 0];
            // evaluateIntersectionPoint returns true on failure, so true here means the new point could not be
            // evaluated and the trace is marked as terminated.
            if ( this.evaluateIntersectionPoint( newUVPoint, rNewTsectPnt, rLastTsectPnt, dStepSize, null ) )
            {
                bTerminatedStepSolve = true;
                return false;
            }

            // Two consecutive tangent points is bad
            if ( rNewTsectPnt.m_ePointType == IwIntersectionPointType.IW_IP_TANGENT_POINT || rNewTsectPnt.m_ePointType == IwIntersectionPointType.IW_IP_COINCIDENCE )
            {
                m_bUsedTangentPt = true;
                return false;
            }

            // If trace direction has shrunk to nil, exit
            if ( rNewTsectPnt.m_v3DCurvePV[1].LengthSquared() < 1.0e-24 )
            {
                return false;
            }

            // angleRad gets the turn between the previous and the new 3D tangent here. If the
            // point is accepted, computeAngle overwrites it later.
            rLastTsectPnt.m_v3DCurvePV[1].AngleBetweenInRadians( rNewTsectPnt.m_v3DCurvePV[1], out angleRad );
            // A turn larger than the angle tolerance rejects the point, but only if the step is
            // longer than 1e-9 and the two points are farther apart than a size-scaled tolerance.
            // Example: a point whose largest coordinate is 100 gives 1e-9 * 101, about 1.0e-7. A
            // rejected singular point is relabelled as a crossing point first.
            if ( angleRad > m_dAngleTolRadians && dStepSize > 0.000000001 )
            {
                double crossLenSqTol = 1.0e-09 * ( 1.0 + rNewTsectPnt.m_v3DCurvePV[0].MaxDimension );
                if ( rLastTsectPnt.m_v3DCurvePV[0].DistanceBetween( rNewTsectPnt.m_v3DCurvePV[0] ) > crossLenSqTol )
                {
                    if ( rNewTsectPnt.m_ePointType == IwIntersectionPointType.IW_IP_SINGULARITY )
                    {
                        rNewTsectPnt.m_ePointType = IwIntersectionPointType.IW_IP_CROSSING;
                    }

                    return false;
                }
            }

            // Do not go backwards
            IwGeometryUtilities.LineClosestPoint( (IwVector3d)rLastTsectPnt.m_vUVCurvePV[0, 0], (IwVector3d)rLastTsectPnt.m_vUVCurvePV[0, 1], (IwVector3d)rNewTsectPnt.m_vUVCurvePV[0, 0], out double uParam );
            if ( uParam < 0.0 )
            {
                if ( rNewTsectPnt.m_ePointType == IwIntersectionPointType.IW_IP_SINGULARITY )
                {
                    rNewTsectPnt.m_ePointType = IwIntersectionPointType.IW_IP_CROSSING;
                }

                return false;
            }

            // computeAngle takes the step length from the difference of the curve parameters, so
            // this must be set before it runs. Example: last parameter 2.0 and step 0.25 give
            // 2.25.
            rNewTsectPnt.m_dCurveParameter = rLastTsectPnt.m_dCurveParameter + dStepSize;

            // bEnd comes back true only when the Hermite approximations over the step stay within
            // tolerance of the surfaces. That is how the caller learns the point was accepted.
            computeAngle( rLastTsectPnt, rNewTsectPnt, null, out bEnd, out deviationRad, out angleRad );
            // computeAngle switches the solver surfaces to zero offset, so the offsets must be
            // reloaded before the next StepSolve.
            m_pFilletSolver.ReloadSurfaceOffsets();
            // An accepted step after a tangent point clears the flag, so later small steps are
            // allowed again.
            if ( bEnd && m_bUsedTangentPt )
            {
                m_bUsedTangentPt = false;
            }

            return false;
        }

        /// <summary>
        /// Fills rNewTsectPnt through the solver from the two UV points, passing the trace
        /// direction and the previous point. It returns false on success and true when the solver
        /// throws. dStepSize and rTsectPnts are not read.
        /// </summary>
        internal override bool evaluateIntersectionPoint( IwVector2d[] newUVPoint, IwTsectPnt rNewTsectPnt, IwTsectPnt rLastTsectPnt, double? dStepSize, IwTArray<IwTsectPnt> rTsectPnts )
        {
            try
            {
                m_pFilletSolver.ComputePointValues( newUVPoint, m_vUVDomain[0], m_vUVDomain[1], m_dCurveTraceDirection, rNewTsectPnt, rLastTsectPnt );
                return false;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Evaluates both points on the surfaces, then gives the first point a unit 3D tangent
        /// along the chord to the second and marks it as a crossing. Its UV tangents are then
        /// derived from that direction. It returns true, meaning failure, when the two points lie
        /// within 1e-12 of each other.
        /// </summary>
        internal override bool getTangentPoint( IwVector2d[] firstUVPoint, IwVector2d[] secondUVPoint, IwTsectPnt rFirstTsectPnt, IwTsectPnt rSecondTsectPnt )
        {
            m_pFilletSolver.ComputeSurfaceValues( firstUVPoint, rFirstTsectPnt );
            m_pFilletSolver.ComputeSurfaceValues( secondUVPoint, rSecondTsectPnt );
            IwVector3d vDirection = rSecondTsectPnt.m_v3DCurvePV[0] - rFirstTsectPnt.m_v3DCurvePV[0];
            // The chord is flipped when the second point has the smaller curve parameter, so the
            // tangent always points toward increasing parameter.
            if ( rSecondTsectPnt.m_dCurveParameter < rFirstTsectPnt.m_dCurveParameter )
            {
                vDirection = -vDirection;
            }

            if ( vDirection.Length() < 1.0e-12 )
            {
                return true;
            }

            vDirection.Unitize();
            rFirstTsectPnt.m_v3DCurvePV[1] = vDirection;
            rFirstTsectPnt.m_ePointType = IwIntersectionPointType.IW_IP_CROSSING;
            m_pFilletSolver.ComputeUVVectors( rFirstTsectPnt );
            return false;
        }


        /// <summary>
        /// Returns true only when the two start points lie within tol and the two end points also
        /// lie within tol. Start is compared with start and end with end, so two matching curves
        /// that run in opposite directions give false.
        /// </summary>
        private static bool CheckEndPointsIfTheyAreClose( IwCurve curve1, IwCurve curve2, double tol )
        {
            bool bothEndsClose = false;

            curve1.EvaluatePoint( curve1.NaturalInterval.Min, out IwVector3d outMinPoint1 );
            curve1.EvaluatePoint( curve1.NaturalInterval.Max, out IwVector3d outMaxPoint1 );

            curve2.EvaluatePoint( curve2.NaturalInterval.Min, out IwVector3d outMinPoint2 );
            curve2.EvaluatePoint( curve2.NaturalInterval.Max, out IwVector3d outMaxPoint2 );

            double distance1 = outMinPoint1.DistanceBetween( outMinPoint2 );
            double distance2 = outMaxPoint1.DistanceBetween( outMaxPoint2 );

            if ( distance1 <= tol )
            {
                if ( distance2 <= tol )
                {
                    bothEndsClose = true;
                }
            }

            return bothEndsClose;
        }


        /// <summary>
        /// Removes points whose parameter gap to a neighbour is at most iwMaxPointSpacing, and
        /// always keeps the first point. Arrays of two or fewer points are left unchanged. Example:
        /// parameters 0, 0.1, 0.5 with spacing 0.2 become 0, 0.5 in both branches.
        /// </summary>
        private static void TruncateTsectPoints( IwTArray<IwTsectPnt> rCurvePoints, double iwMaxPointSpacing, bool bVectors )
        {
            if ( rCurvePoints.Size <= 2 )
            {
                return;
            }

            int numPoints = rCurvePoints.Size;
            if ( !bVectors )
            {
                // Walks backward from the end. When a gap is small, the earlier point of the pair
                // is removed, except that the second point is removed instead of the first.
                for ( int i = ( numPoints - 1 ); i > 0; i-- )
                {
                    double curPar = rCurvePoints[i].m_dCurveParameter;
                    double prevPar = rCurvePoints[i - 1].m_dCurveParameter;

                    if ( ( curPar - prevPar ) <= iwMaxPointSpacing )
                    {
                        if ( i - 1 != 0 )
                        {
                            rCurvePoints.RemoveAt( i - 1 );
                        }
                        else
                        {
                            rCurvePoints.RemoveAt( 1 );
                        }
                    }
                }
            }
            else
            {
                // With vectors, only points right after the first are removed, one at a time,
                // until the first gap is larger than the spacing.
                bool bDone = false;
                while ( !bDone )
                {
                    IwTsectPnt rPoint = rCurvePoints[0];
                    IwTsectPnt rNextPoint = rCurvePoints[1];
                    double cPar = rPoint.m_dCurveParameter;
                    if ( ( rNextPoint.m_dCurveParameter - cPar ) <= iwMaxPointSpacing )
                    {
                        rCurvePoints.RemoveAt( 1 );
                    }
                    else
                    {
                        break;
                    }
                }
            }
        }


        /// <summary>
        /// Removes near-duplicate points: whenever two neighbours are closer in parameter than a
        /// thousandth of the full parameter span, the earlier one is dropped. Example: a span from
        /// 0 to 10 gives a threshold of 0.01. The pairs are visited from the end, using the point
        /// count taken before any removal, and the method always reports success.
        /// </summary>
        private static IwStatus RemoveSpuriousTrianglePoints( IwTArray<IwTsectPnt> rCurvePoints )
        {
            int numPoints = rCurvePoints.Size;
            double dRelativeLen = ( rCurvePoints.LastElement.m_dCurveParameter - rCurvePoints.FirstElement.m_dCurveParameter ) / 1000;
            for ( int n = 0; n <= numPoints - 2; n++ )
            {
                int indx1 = numPoints - 1 - n;
                int indx2 = indx1 - 1;

                double p1 = rCurvePoints[indx1].m_dCurveParameter;
                double p2 = rCurvePoints[indx2].m_dCurveParameter;

                if ( System.Math.Abs( p1 - p2 ) < dRelativeLen )
                {
                    rCurvePoints.RemoveAt( indx2 );
                }
            }

            return IwStatus.Success;
        }


        /// <summary>
        /// Turns the traced point list into the final fillet geometry. It prunes stray end points,
        /// evens out the parameter spacing by inserting solved midpoints, builds cubic Bezier
        /// control polygons and B-splines, and creates the surface through the solver's generator.
        /// It then stores the curves on the geometry's rails, edgeuses and centre line. It appends
        /// one maximum deviation and one curve type per call, unless it returns early with fewer
        /// than two points.
        /// </summary>
        internal override void CleanupUp( IwTArray<IwCurve> rCurves, IwTArray<IwCurve> rPCurves1, IwTArray<IwCurve> rPCurves2, IwTArray<IwTsectCurveType> rCurveTypeArray, IwTArray<double> rDeviationArray )
        {
            IwTArray<IwTsectPnt> aCurvePoints = new IwTArray<IwTsectPnt>( 200 );

            // Copies the traced nodes into an array so that points can be removed and inserted by
            // index below.
            m_vCurvePoints.GetAllNodes( aCurvePoints );//Creating iwTsectPnt array

            var remSpuriousTriPnts = RemoveSpuriousTrianglePoints( aCurvePoints );

            IwTsectPnt aLastPoint = aCurvePoints.LastElement; //Get last value
            IwTsectPnt aNextToLastPoint = aCurvePoints.NextToLastElement; //Get Previous of Last

            IwVector3d vLastUVCrv0_1 = (IwVector3d)aLastPoint.m_vUVCurvePV[0, 1];
            IwVector3d vLastUVCrv1_1 = (IwVector3d)aLastPoint.m_vUVCurvePV[1, 1];
            IwVector3d vLast1UVCrv0_1 = (IwVector3d)aNextToLastPoint.m_vUVCurvePV[0, 1];
            IwVector3d vLast1UVCrv1_1 = (IwVector3d)aNextToLastPoint.m_vUVCurvePV[1, 1];

            double fLastLen0 = vLastUVCrv0_1.Length();
            double fLastLen1 = vLastUVCrv1_1.Length();
            double fLast1Len0 = vLast1UVCrv0_1.Length();
            double fLast1Len1 = vLast1UVCrv1_1.Length();
            // Drops the last point when its UV tangent on either surface is more than 100 times
            // longer than the tangent of the point before it. Example: lengths 0.5 and 0.004 give
            // 0.5 > 0.4, so the last point goes.
            double fratio = 100.0;
            if ( fLastLen0 > fratio * fLast1Len0 || fLastLen1 > fratio * fLast1Len1 )
            {
                aCurvePoints.RemoveLast();
            }

            // Holds every midpoint created during refinement, including those whose solve fails or
            // that are later skipped.
            IwTArray<IwTsectPnt> handleSelfIntersect = new IwTArray<IwTsectPnt>( 50 );
            IwTArray<double> curveKnots = new IwTArray<double>();
            // The first array is the 3D spine polygon. The two Dir arrays hold the UV polygons for
            // surfaces 0 and 1, stored as 3D vectors. The two UCurve arrays hold the 3D images of
            // those UV curves on each surface. The two-element arrays below index them by surface.
            IwTArray<IwVector3d> allPt1BezCtrlPolygon = new IwTArray<IwVector3d>( 100 );
            IwTArray<IwVector3d> pt1DirBezCtrlPolygon = new IwTArray<IwVector3d>( 100 );
            IwTArray<IwVector3d> pt1UCurveBezCtrlPolygon = new IwTArray<IwVector3d>( 100 );
            IwTArray<IwVector3d> pt2DirBezCtrlPolygon = new IwTArray<IwVector3d>( 100 );
            IwTArray<IwVector3d> pt2UCurveBezCtrlPolygon = new IwTArray<IwVector3d>( 100 );
            IwTArray<IwVector3d>[] seltPt1UVCrvCoord = new IwTArray<IwVector3d>[2];
            IwTArray<IwVector3d>[] seltPtDirCoord = new IwTArray<IwVector3d>[2];
            seltPt1UVCrvCoord[0] = pt1DirBezCtrlPolygon;
            seltPt1UVCrvCoord[1] = pt2DirBezCtrlPolygon;
            seltPtDirCoord[0] = pt1UCurveBezCtrlPolygon;
            seltPtDirCoord[1] = pt2UCurveBezCtrlPolygon;
            // Local array holding the solver's two surfaces. They are used for derivative
            // evaluation and passed to the surface generator.
            IwSurface[] m_pSurfCopy = new IwSurface[2];
            m_pSurfCopy[0] = m_pFilletSolver.m_pSurfaces[0];
            m_pSurfCopy[1] = m_pFilletSolver.m_pSurfaces[1];

            IwFilletSolverType eSolverType = m_pFilletSolver.SolverType;

            IwTsectCurveType eCurveType = IwTsectCurveType.Crossing;
            double deviationMax = 0;
            double angleMax = 0;

            // With fewer than two points no curve or surface is made, and nothing is appended to
            // the deviation or curve type arrays.
            if ( aCurvePoints.Size < 2 )
            {
                return;
            }

            // If the second-to-last gap is more than ten times the last gap, the last point takes
            // the second-to-last slot. Example: parameters 0, 1.0, 2.0, 2.05 give (2.0 - 1.0) /
            // 0.05 = 20, so the result is 0, 1.0, 2.05.
            if ( aCurvePoints.Size > 2 )
            {
                IwTsectPnt rLastPoint = aCurvePoints[aCurvePoints.Size - 1];
                IwTsectPnt rNextToLastPoint = aCurvePoints[aCurvePoints.Size - 2];
                IwTsectPnt rNextNextToLastPoint = aCurvePoints[aCurvePoints.Size - 3];

                double dLastLen = rLastPoint.m_dCurveParameter;
                double dLast1Len = rNextToLastPoint.m_dCurveParameter;
                double dLast2Len = rNextNextToLastPoint.m_dCurveParameter;
                double dateleeft = ( dLast1Len - dLast2Len ) / ( dLastLen - dLast1Len );

                if ( dateleeft > 10.0 )
                {
                    aCurvePoints[aCurvePoints.Size - 2] = rLastPoint;
                    aCurvePoints.RemoveLast();
                }
            }

            IwTArray<double> deviationArray = new IwTArray<double>();

            // Builds one knot per point from its curve parameter, and for the spine solver also
            // collects each point's first user double.
            for ( int p = 0; p < aCurvePoints.Size; p ++ )
            {
                IwTsectPnt pPnt = aCurvePoints[p];

                if ( p > 0 )
                {
                    // At the second-to-last point, the point is removed if the final gap is under
                    // a tenth of the gap before it. Example: 3.0, 4.0, 4.05 gives 0.05 < 0.1, so
                    // 4.0 is removed. p is stepped back so that the shifted last point is still
                    // processed.
                    if ( p == ( aCurvePoints.Size - 2 ) )
                    {
                        double dlast = pPnt.m_dCurveParameter - aCurvePoints[p - 1].m_dCurveParameter;
                        if ( ( ( aCurvePoints[p + 1].m_dCurveParameter - pPnt.m_dCurveParameter ) / dlast ) < 0.1 )
                        {
                            aCurvePoints.RemoveAt( p );
                            p--;
                            continue;
                        }
                    }
                }

                curveKnots.Add( pPnt.m_dCurveParameter );
                if ( eSolverType == IwFilletSolverType.VariableRadiusWithSpine )
                {
                    deviationArray.Add( pPnt.m_adUserDoubles[0] );
                }
            }

            // Repeats passes until a pass inserts nothing. Any span more than 2.8 times as long as
            // a neighbouring span is split at its midpoint by a solved point. Example: knots 0, 1,
            // 4 have spans 1 and 3, and 3 / 1 > 2.8, so 2.5 is inserted. The next pass sees spans
            // 1, 1.5, 1.5 and stops.
            bool bAllFound = false;
            double sizeexpansioncriterion = 2.8;
            int nSize = curveKnots.Size;
            while ( !bAllFound )
            {
                bAllFound = true;
                
                //The False Curve Check
                if ( curveKnots.Size > 3 * nSize )
                {
                    break;
                }
                
                //Adding Sized Filter Curve Points
                for ( int n = 0; n < curveKnots.Size - 1; n++ )
                {
                    bool bEnlarge = false;
                    double curPar = curveKnots[n + 1] - curveKnots[n];
                    if ( n > 0 )
                    {
                        double prevPar = curveKnots[n] - curveKnots[n - 1];
                        if ( ( curPar / prevPar ) > sizeexpansioncriterion )
                        {
                            bEnlarge = true;
                        }
                    }

                    if ( n < ( curveKnots.Size - 2 ) )
                    {
                        double nextPar = curveKnots[n + 2] - curveKnots[n + 1];
                        if ( ( curPar / nextPar ) > sizeexpansioncriterion )
                        {
                            bEnlarge = true;
                        }
                    }

                    if ( bEnlarge ) // we have big jump. curPar is bigger than previous
                    {
                        // Knot value for the inserted point is the midpoint of the split span.
                        double newPar = ( curveKnots[n + 1] + curveKnots[n] ) / 2.0;
                        IwTsectPnt t = new IwTsectPnt();
                        handleSelfIntersect.Add( t );

                        // Nothing wrong with interpolating position, but how do you interpolate orientation?
                        FindNewTSectPnt( aCurvePoints[n], aCurvePoints[n + 1], t );
                        IwVector3d p = t.m_v3DCurvePV[0];
                        IwVector3d v = t.m_v3DCurvePV[1];
                        v.Unitize();

                        IwVector2d uvPoint = t.m_vUVCurvePV[0, 0];
                        IwVector2d uvDir = t.m_vUVCurvePV[1, 0];
                        // Moves the averaged point onto the intersection by solving in the plane
                        // through its position, normal to its direction, with the averaged UV
                        // values as the starting guess. On success ComputePointValues refines it,
                        // using the span's first point as the previous point.
                        m_pFilletSolver.PointOnPlaneSolve( p, v, m_vUVDomain[0], m_vUVDomain[1], uvPoint, uvDir, out bool pointOnPlaneSuccess, t );

                        if ( pointOnPlaneSuccess )
                        {
                            IwVector2d[] newUVPoint = new IwVector2d[2];
                            newUVPoint[0] = t.m_vUVCurvePV[0, 0];
                            newUVPoint[1] = t.m_vUVCurvePV[1, 0];
                            IwStatus valuatePoints = m_pFilletSolver.ComputePointValues(
                                               newUVPoint,
                                               m_vUVDomain[0],
                                               m_vUVDomain[1],
                                               m_dCurveTraceDirection,
                                               t,
                                               aCurvePoints[n] );

                            // For the two variable-radius solvers, a point that does not lie
                            // between its neighbours is not inserted. In that case the chords
                            // before and after it point against each other, so their dot product
                            // is negative.
                            if ( eSolverType == IwFilletSolverType.VariableRadius || eSolverType == IwFilletSolverType.VariableRadiusSurfaceSurface )
                            {
                                IwVector3d s1 = t.m_v3DCurvePV[0] - aCurvePoints[n].m_v3DCurvePV[0];
                                IwVector3d s2 = aCurvePoints[n + 1].m_v3DCurvePV[0] - t.m_v3DCurvePV[0];
                                if ( s1.Dot( s2 ) < 0 )
                                {
                                    continue;
                                }
                            }

                            // Any insertion forces one more pass, because new spans can break the
                            // 2.8 ratio against their neighbours.
                            bAllFound = false;

                            // Inserting the new point and also parameter into array
                            curveKnots.InsertAt( n + 1, newPar );
                            aCurvePoints.InsertAt( n + 1, t );
                            if ( eSolverType == IwFilletSolverType.VariableRadiusWithSpine )
                            {
                                // For the spine solver, the deviation value of the new point is
                                // the mean of its two neighbours' values.
                                double newparam = ( deviationArray[n + 1] + deviationArray[n] ) / 2.0;
                                deviationArray.InsertAt( n + 1, newparam );
                            }

                            // Steps past the inserted point so that the new half-span is not
                            // retested until the next pass.
                            n++;
                        }
                    }
                }
            }

            // The control polygons below evaluate the base surfaces without offsets.
            // ReloadSurfaceOffsets near the end of this method restores the offsets.
            m_pFilletSolver.SetSurfacesToZeroOffset();

            //Tempcurve
            for ( int i = 1; i < aCurvePoints.Size; i ++ )
            {
                IwTsectPnt rLast = aCurvePoints[i - 1];
                IwTsectPnt rCur = aCurvePoints[i];

                angleMax = System.Math.Max( angleMax, rCur.m_dTangentPlaneAngleRad );

                // The curve is typed Tangent only when the second point is a tangent-curve point.
                // Otherwise it stays a crossing curve.
                if ( i == 1 && rCur.m_ePointType == IwIntersectionPointType.IW_IP_TANGENT_CURVE )
                {
                    eCurveType = IwTsectCurveType.Tangent;
                }

                // Keeps the largest deviation over all points. Every pair is checked, so the first
                // and last points are included.
                if ( rLast.m_dDeviation > deviationMax )
                {
                    deviationMax = rLast.m_dDeviation;
                }

                if ( rCur.m_dDeviation > deviationMax )
                {
                    deviationMax = rCur.m_dDeviation;
                }

                double stepsize = rCur.m_dCurveParameter - rLast.m_dCurveParameter;

                IwVector3d tmppt0 = new IwVector3d( rLast.m_v3DCurvePV[0] );
                IwVector3d tmppt3 = new IwVector3d( rCur.m_v3DCurvePV[0] );

                // Accepts the first control point only if it lies nearer the start than the second
                // one does. Otherwise it retries once with h equal to the chord length and accepts
                // that result. Example: p0 at the origin, p3 at (1,0,0), both tangents along x and
                // h = 3 put the points at 1 and 0, which fails. The chord gives 1/3 and 2/3.
                for ( int k = 0; k < 2; k++ )
                {
                    IwVector3d tmppt1 = new IwVector3d( rLast.m_v3DCurvePV[1] * stepsize );
                    IwVector3d tmppt2 = new IwVector3d( rCur.m_v3DCurvePV[1] * stepsize );
                    IwVector3d tmppt1Pt = tmppt0 + tmppt1 / 3.0; // (dir1*stepsize)/3 + pt1
                    IwVector3d tmppt2Pt = tmppt3 - tmppt2 / 3.0; // pt2 - (dir2*stepsize)/3
                    double tmpdist0 = tmppt0.DistanceBetween( tmppt1Pt );
                    double tmpdist1 = tmppt0.DistanceBetween( tmppt2Pt );
                    if ( ( tmpdist0 < tmpdist1 ) || ( k > 0 ) )
                    {
                        // The start point is added only for the first span, so neighbouring
                        // segments share an end point. n points give 3n - 2 control points, for
                        // example 10 for 4 points.
                        if ( i == 1 )
                        {
                            allPt1BezCtrlPolygon.Add( tmppt0 );
                        }

                        allPt1BezCtrlPolygon.Add( tmppt1Pt );
                        allPt1BezCtrlPolygon.Add( tmppt2Pt );
                        allPt1BezCtrlPolygon.Add( tmppt3 );//endPt
                        break;
                    }

                    stepsize = tmppt0.DistanceBetween( tmppt3 );
                }

                // Uses the same h, possibly the chord length from the loop above, to build a UV
                // Bezier for each surface. It also builds a 3D Bezier whose ends are the surface
                // points and whose handles are the UV handle vectors mapped through the surface's
                // u and v derivatives.
                for ( int j = 0; j <= 1; j++ )
                {
                    IwVector2d tmpuvpt0 = new IwVector2d( rLast.m_vUVCurvePV[j, 0] );
                    IwVector2d tmpuvpt3 = new IwVector2d( rCur.m_vUVCurvePV[j, 0] );
                    IwVector2d tmpuvpt1 = new IwVector2d( rLast.m_vUVCurvePV[j, 1] * stepsize );
                    IwVector2d tmpuvpt2 = new IwVector2d( rCur.m_vUVCurvePV[j, 1] * stepsize );
                    IwVector2d tmpuvpt1pt = new IwVector2d( tmpuvpt0 + tmpuvpt1 / 3.0 );
                    IwVector2d tmpuvpt2pt = new IwVector2d( tmpuvpt3 - tmpuvpt2 / 3.0 );

                    if ( i == 1 )
                    {
                        seltPt1UVCrvCoord[j].Add( new IwVector3d( tmpuvpt0 ) );
                    }

                    seltPt1UVCrvCoord[j].Add( new IwVector3d( tmpuvpt1pt ) );
                    seltPt1UVCrvCoord[j].Add( new IwVector3d( tmpuvpt2pt ) );
                    seltPt1UVCrvCoord[j].Add( new IwVector3d( tmpuvpt3 ) );

                    // Both derivatives are taken with the zero-offset surfaces, because the
                    // offsets were cleared above.
                    m_pSurfCopy[j].Evaluate1stDerivatives( rLast.m_vUVCurvePV[j, 0], true, true, out IwVector3d evalPt, out IwVector3d  uDir, out IwVector3d vDir );

                    IwVector3d tmpptdir0 = new IwVector3d( evalPt );
                    IwVector3d tmpptdir1 = new IwVector3d( uDir * tmpuvpt1.x + vDir * tmpuvpt1.y );
                    m_pSurfCopy[j].Evaluate1stDerivatives( rCur.m_vUVCurvePV[j, 0], true, true, out IwVector3d evalPtCur, out IwVector3d uDirCur, out IwVector3d vDirCur );

                    IwVector3d tmpptdir3 = new IwVector3d( evalPtCur );
                    IwVector3d tmpptdir2 = new IwVector3d( uDirCur * tmpuvpt2.x + vDirCur * tmpuvpt2.y );
                    IwVector3d tmpptdiree = new IwVector3d( tmpptdir0 + tmpptdir1 / 3.0 );
                    IwVector3d tmpptdir2it = new IwVector3d( tmpptdir3 - tmpptdir2 / 3.0 );
                    if ( i == 1 )
                    {
                        seltPtDirCoord[j].Add( new IwVector3d( tmpptdir0 ) );
                    }

                    seltPtDirCoord[j].Add( new IwVector3d( tmpptdiree ) );
                    seltPtDirCoord[j].Add( new IwVector3d( tmpptdir2it ) );
                    seltPtDirCoord[j].Add( new IwVector3d( tmpptdir3 ) );
                }
            }

            // For the spine solver, the collected user doubles replace the curve parameters as
            // knots when the counts match. The B-splines are then parametrised by those values
            // instead.
            if ( eSolverType == IwFilletSolverType.VariableRadiusWithSpine )
            {
                if ( deviationArray.Size == curveKnots.Size )
                {
                    curveKnots.ReSet();
                    int a = curveKnots.Append( deviationArray );
                }
            }

            //Creating new point arrays
            IwTArray<IwBSplineCurve> curves = new IwTArray<IwBSplineCurve>( 16 );
            IwTArray<IwBSplineCurve> curvesw = new IwTArray<IwBSplineCurve>( 16 );
            IwTArray<IwBSplineCurve> curvesw1 = new IwTArray<IwBSplineCurve>( 16 );

            my_flush_curve( 3, allPt1BezCtrlPolygon, curveKnots, curves );
            my_flush_curve( 2, pt1DirBezCtrlPolygon, curveKnots, curvesw );
            my_flush_curve( 2, pt2DirBezCtrlPolygon, curveKnots, curvesw1 );
            my_flush_curve( 3, pt1UCurveBezCtrlPolygon, curveKnots, curves );
            my_flush_curve( 3, pt2UCurveBezCtrlPolygon, curveKnots, curves );

            // One deviation and one curve type are appended per call, matching the one set of
            // curves made here.
            rDeviationArray.Add( deviationMax );
            rCurveTypeArray.Add( eCurveType );
            IwFilletGeom pFilletGeom = m_pCurrFilletGeom; // current geom

            // The current geometry is used when one was given. Otherwise the solver's last
            // geometry is used.
            if ( m_pCurrFilletGeom != null )
            {
                pFilletGeom = m_pCurrFilletGeom; // the one we want to split for the blend(s)
            }
            else
            {
                pFilletGeom = m_pFilletSolver.LastFilletGeom; // For the gap filler.
            }

            var solver = m_pFilletSolver.SelfIntersectionHandler;
            // In smoothing mode the handler works on the curve arrays before their elements are
            // taken out below. A thrown failure sets SelfIntHandlingFailure and asserts.
            if ( m_bIsSelfIntersect )
            {
                IwAssert.NotNull( solver );
                if ( solver.AlgorithmType == IwSeltIntersectionHandlingType.Smoothing )
                {
                    try
                    {
                        solver.SmoothOutIntersection( pFilletGeom, curves, curvesw, curvesw1 );
                    }
                    catch
                    {
                        m_pFilletSolver.SetStatus( IwFilStatus.SelfIntHandlingFailure );
                        IwAssert.Fails();
                    }
                }
            }

            // pt1sp is the UV curve on surface 0, pt2sp the UV curve on surface 1, cspline the 3D
            // image on surface 1, tempcspline1 the image on surface 0, and tempcspline2 the spine.
            IwBSplineCurve pt1sp = curvesw.LastElement;
            IwAssert.NotNull( pt1sp );
            curvesw.RemoveLast();

            IwBSplineCurve pt2sp = curvesw1.LastElement;
            IwAssert.NotNull( pt2sp );
            curvesw1.RemoveLast();

            IwBSplineCurve cspline = curves.LastElement;
            IwAssert.NotNull( cspline );
            curves.RemoveLast();

            IwBSplineCurve tempcspline1 = curves.LastElement;
            IwAssert.NotNull( tempcspline1 );
            curves.RemoveLast();

            IwBSplineCurve tempcspline2 = curves.LastElement;
            IwAssert.NotNull( tempcspline2 );
            curves.RemoveLast();

            IwBSplineSurface fs = null;
            // Without a surface generator fs stays null, and the geometry's surface is then set to
            // null below.
            IwFilletSurfaceGenerator fsg = m_pFilletSolver.m_pFSG;
            if ( fsg != null )
            {
                // The mid spine is used only for a constant-radius fillet with a BlendCurve
                // generator. It reaches only the circular cross-section path.
                bool bUseMidSpine = false;
                if ( eSolverType == IwFilletSolverType.ConstantRadius )
                {
                    if ( fsg.FilletSurfaceGeneratorType == IwFilletSurfaceGeneratorType.BlendCurve )
                    {
                        bUseMidSpine = true;
                    }
                }
                IwCircularCrossSectionFSG cscfsg = fsg as IwCircularCrossSectionFSG;

                // A generator other than the circular cross-section one receives the traced points
                // as well as the curves. A thrown failure sets SurfSkinningFailure and asserts.
                if ( cscfsg == null )
                {
                    try
                    {
                        m_pFilletSolver.m_pFSG.CreateSurface(
                            m_pFilletSolver,
                            tempcspline2,
                            tempcspline1,
                            cspline,
                            aCurvePoints,
                            m_pSurfCopy[0],
                            pt1sp,
                            m_pSurfCopy[1],
                            pt2sp,
                            out fs
                        );
                    }
                    catch
                    {
                        m_pFilletSolver.SetStatus( IwFilStatus.SurfSkinningFailure );
                        IwAssert.Fails();
                    }
                }
                else
                {
                    // The circular cross-section generator can return new rail curves. When it
                    // returns exactly two, and each has both ends within a thousandth of the 3D
                    // tolerance of the matching current rail, the old rails are disposed and
                    // replaced. Example: a tolerance of 0.01 gives a limit of 1e-5.
                    IwTArray<IwBSplineCurve> newRailCurves = new IwTArray<IwBSplineCurve>();
                    if ( cscfsg.CreateSurfaceFromCurvesWithNewRailCrvs(
                         tempcspline2,
                        tempcspline1,
                        cspline,
                        m_pFilletSolver.ApproximationTol,
                        bUseMidSpine,
                        m_pSurfCopy[0],
                        pt1sp,
                        m_pSurfCopy[1],
                        pt2sp,
                        out fs,
                        newRailCurves ) != IwStatus.Success
                    )
                    {
                        m_pFilletSolver.SetStatus( IwFilStatus.SurfSkinningFailure );
                        IwAssert.Fails();
                    }

                    if ( newRailCurves.Size == 2 )
                    {
                        bool bFirstSimilar = CheckEndPointsIfTheyAreClose( tempcspline1, newRailCurves.FirstElement, m_d3DApproximationTol * 0.001 );
                        bool bLastSimilar = CheckEndPointsIfTheyAreClose( cspline, newRailCurves.LastElement, m_d3DApproximationTol * 0.001 );

                        if ( bFirstSimilar && bLastSimilar )
                        {
                            tempcspline1.Dispose();
                            cspline.Dispose();
                            tempcspline1 = newRailCurves.FirstElement;
                            cspline = newRailCurves.LastElement;
                        }
                    }
                }
            }

            // A geometry that already has a surface is split before it receives the new curves.
            // Self-intersection blending adds two new geometries and returns early. The other case
            // splits off a gap filler, which then receives the curves. A geometry without a
            // surface is filled directly.
            if ( pFilletGeom.m_pFilletSurface != null )
            {
                if ( m_bIsSelfIntersect )
                {
                    IwAssert.NotNull( solver );
                    if ( solver.AlgorithmType == IwSeltIntersectionHandlingType.Blending )
                    {
                        IwFilletGeom pBlendsGeom = null;    // just for sake of clarity
                        IwFilletGeom pDefaultGeom = null;   // just for sake of clarity

                        try
                        {
                            // The blends geometry is split from the original, and the default
                            // geometry is split from the blends geometry. Both are passed to
                            // CreateBlends together with the new surface and curves.
                            pFilletGeom.TopologySplit( IwFilletGeomType.IW_FG_BLENDS, out pBlendsGeom );
                            pBlendsGeom.TopologySplit( IwFilletGeomType.IW_FG_DEFAULT, out pDefaultGeom );
                        }
                        catch
                        {
                            m_pFilletSolver.SetStatus( IwFilStatus.SelfIntHandlingFailure );
                            IwAssert.Fails();
                        }

                        try
                        {
                            solver.CreateBlends(
                                pFilletGeom,
                                pBlendsGeom, pDefaultGeom,
                                fs,
                                tempcspline2,
                                tempcspline1,
                                cspline,
                                pt1sp,
                                pt2sp
                            );
                        }
                        catch
                        {
                            m_pFilletSolver.SetStatus( IwFilStatus.SelfIntHandlingFailure );
                            IwAssert.Fails();
                        }

                        // Both new geometries join the solver's list. This path returns before the
                        // rails are assigned and before ReloadSurfaceOffsets is called.
                        m_pFilletSolver.m_vFilletGeoms.Add( pBlendsGeom );
                        m_pFilletSolver.m_vFilletGeoms.Add( pDefaultGeom );
                        return;
                    }
                }
                else
                {
                    // The gap filler geometry is split off, stripped of the blending surface,
                    // recorded on the solver and then made the target for everything below.
                    IwFilletGeom pGapFillerGeom = null;
                    pFilletGeom.TopologySplit( IwFilletGeomType.IW_FG_GAP_FILLER, out pGapFillerGeom );

                    // make sure that the gap filler geom does not have the blending surface
                    pGapFillerGeom.MakeGapFiller();

                    // book keeping
                    m_pFilletSolver.m_vFilletGeoms.Add( pGapFillerGeom );

                    pFilletGeom = pGapFillerGeom;
                }
            }

            //Connecting
            IwFilletEdge pLeftEndEdge = pFilletGeom.GetRail( 0 );
            IwFilletEdgeuse pLeftEndEdgeuse = (IwFilletEdgeuse)( (IwFilletEdgeuse)pLeftEndEdge.PrimaryEdgeuse ).Mate;
            IwFilletEdge pRightEndEdge = pFilletGeom.GetRail( 1 );
            IwFilletEdgeuse pRightEndEdgeuse = (IwFilletEdgeuse)( (IwFilletEdgeuse)pRightEndEdge.PrimaryEdgeuse ).Mate;

            if ( pFilletGeom.m_pFilletSurface != null )
            {
                // The old surface is disposed before the new one is set.
                pFilletGeom.m_pFilletSurface.Dispose();
            }

            pFilletGeom.SetFilletSurface( fs );
            // The same pattern repeats for each curve below: the old curve is disposed unless it
            // is the very object being installed, then the new one is assigned and its owner set.
            IwCurve ducck = pLeftEndEdgeuse.UVTrimCurvePointer;
            if ( ducck != null && ducck != pt1sp )
            {
                ducck.Dispose();
            }

            pLeftEndEdgeuse.CurveUV = pt1sp;
            pt1sp.SetOwner( pLeftEndEdgeuse );

            ducck = pRightEndEdgeuse.UVTrimCurvePointer;
            if ( ducck != null && ducck != pt2sp )
            {
                ducck.Dispose();
            }

            pRightEndEdgeuse.CurveUV = pt2sp;
            pt2sp.SetOwner( pRightEndEdgeuse );

            ducck = pLeftEndEdge.Curve;
            if ( ducck != null && ducck != tempcspline1 )
            {
                ducck.Dispose();
            }

            pLeftEndEdge.Curve = tempcspline1;
            tempcspline1.SetOwner( pLeftEndEdge );
            // The edge interval is taken from the curve's natural interval, so the edge spans the
            // whole new curve.
            IwExtent1d size = tempcspline1.NaturalInterval;
            pLeftEndEdge.Interval = size;

            ducck = pRightEndEdge.Curve;
            if ( ducck != null && ducck != cspline )
            {
                ducck.Dispose();
            }

            pRightEndEdge.Curve = cspline;
            cspline.SetOwner( pRightEndEdge );
            size = cspline.NaturalInterval;
            pRightEndEdge.Interval = size;


            ducck = pFilletGeom.CenterLineCurve;
            if ( ducck != null && ducck != tempcspline2 )
            {
                ducck.Dispose();
            }

            // The spine is assigned straight to the field, without the owner call used for the
            // other curves. ReloadSurfaceOffsets then undoes the zero-offset switch made before
            // the control polygons were built.
            pFilletGeom.m_pCenterLineCurve = tempcspline2;
            m_pFilletSolver.ReloadSurfaceOffsets();

            return;
        }

        /// <summary>
        /// Solves the intersection point on the plane through rPt with normal rNormal, starting
        /// from the given UV guess. It returns the point's UV position on each surface through
        /// dirUV and its first user double as rParameter. The remaining inputs and the success flag
        /// are not read.
        /// </summary>
        internal override void getDist3DTo2D( double actualRelativeTolerance, IwVector2d rUVGuess, IwVector2d rUVGuessDir, IwLawCurve pStepEstimator, bool bMakeNewTan, IwExtent1d vDomainSpaceUV, double[] step, IwVector3d rPt, IwVector3d rNormal, out double rParameter, IwVector2d[] dirUV )
        {
            IwTsectPnt t = new IwTsectPnt();
            m_pFilletSolver.PointOnPlaneSolve(
                rPt,
                rNormal,
                m_vUVDomain[0],
                m_vUVDomain[1],
                rUVGuess, rUVGuessDir,
                out bool pointOnPlaneSuccess, t )
            ;

            dirUV[0] = t.m_vUVCurvePV[0, 0];
            dirUV[1] = t.m_vUVCurvePV[1, 0];
            rParameter = t.m_adUserDoubles[0];
            return;
        }

        /// <summary>
        /// Classifies the last traced point as a surface boundary point, a G1 point near a knot
        /// line, or an interior point. It returns that point and removes every node from the traced
        /// list, so a second call finds nothing. Surface 0 is fully checked before surface 1, and a
        /// null last point is classed as interior.
        /// </summary>
        public IwTerminalPointType GetTerminalPointType( out IwTsectPnt rpLastTsectPnt )
        {
            rpLastTsectPnt = m_vCurvePoints.LastNodeInList;
            while ( m_vCurvePoints.LastNodeInList != null )
            {
                m_vCurvePoints.RemoveLast();
            }

            for ( int j = 0; j <= 1; j++ )
            {
                double dMax = Math.Max( Math.Abs( m_vUVDomain[j].Min.x ), Math.Abs( m_vUVDomain[j].Min.y ) );
                dMax = Math.Max( dMax, Math.Abs( m_vUVDomain[j].Max.x ) );
                dMax = Math.Max( dMax, Math.Abs( m_vUVDomain[j].Max.y ) );
                // Boundary tolerance scales with the largest absolute domain coordinate. Example:
                // coordinates up to 10 give 1e-12 * 11 * 100 = 1.1e-9.
                double tol = 1.0e-12 * ( 1.0 + dMax ) * 100.0;

                if ( rpLastTsectPnt != null )
                {
                    if ( m_vUVDomain[j].IsPoint2dOnBoundary( rpLastTsectPnt.m_vUVCurvePV[j, 0], tol ) )
                    {
                        return IwTerminalPointType.IW_TP_SURFACE_BOUNDAY_POINT;
                    }

                    // Here we test for G1 point.
                    IwTArray<double> pKnotArrayU = new IwTArray<double>();
                    IwTArray<double> pKnotArrayV = new IwTArray<double>();
                    // Collects the U and V knot values the surface reports for this continuity
                    // type. The point counts as a G1 point if its UV coordinate lies near any of
                    // them.
                    m_cpSurface[j].FindKnotsByMaxContinuity( IwContinuityType.GeometricContinuity1And2, false, pKnotArrayU, pKnotArrayV );

                    double multiplierG1 = 2.0;
                    IwVector2d size = m_vUVDomain[j].DiagonalVector;
                    // Knot tolerance scales with the larger side of the domain's diagonal.
                    // Example: a side of 10 gives 2 * 11 * 1e-6 = 2.2e-5.
                    double tol2 = multiplierG1 * ( size.MaxDimension + 1 ) * 0.000001;

                    for ( int i = 0; i < pKnotArrayU.Size; i ++ )
                    {
                        if ( Math.Abs( rpLastTsectPnt.m_vUVCurvePV[j, 0].x - pKnotArrayU[i] ) < tol2 )
                        {
                            return IwTerminalPointType.IW_TP_G1_POINT;
                        }
                    }

                    for ( int i = 0; i < pKnotArrayV.Size; i ++ )
                    {
                        if ( Math.Abs( rpLastTsectPnt.m_vUVCurvePV[j, 0].y - pKnotArrayV[i] ) < tol2 )
                        {
                            return IwTerminalPointType.IW_TP_G1_POINT;
                        }
                    }
                }
            }

            return IwTerminalPointType.IW_TP_INTERIOR_POINT;
        }

        /// <summary>
        /// Must be called before CleanupUp, which is the only code here that reads the flag.
        /// </summary>
        public void SetSelfIntersect( bool bIsSelfIntersect )
        {
            m_bIsSelfIntersect = bIsSelfIntersect;
        }

        /// <summary>
        /// Sets bEnd true only when the step from the last point to the new point passes the turn
        /// test and the deviation tests. maxDeviationRad then holds the largest sampled distance as
        /// a length. Every rejection after the zero-offset switch reloads the offsets, but
        /// acceptance leaves the surfaces at zero offset, so the caller must reload them.
        /// </summary>
        internal override void computeAngle( IwTsectPnt rLastTsectPnt, IwTsectPnt rNewTsectPnt, IwTsectPnt rClippedPnt, out bool bEnd, out double maxDeviationRad, out double maxAngleRad )
        {
            bEnd = false;
            maxDeviationRad = 0.0;
            maxAngleRad = 0.0;

            // The step length comes from the parameters, which the caller must already have set on
            // the new point.
            double stepsizeTotal = rNewTsectPnt.m_dCurveParameter - rLastTsectPnt.m_dCurveParameter;
            if ( rNewTsectPnt.m_v3DCurvePV[1].LengthSquared() < 1.0e-24 ) // can't be zero
            {
                IwAssert.Fails();
            }

            // If the direction change from the last step to this step is large and the
            // step is not tiny, the new point is rejected.
            rLastTsectPnt.m_v3DCurvePV[1].AngleBetweenInRadians( rNewTsectPnt.m_v3DCurvePV[1], out maxAngleRad );
            if ( maxAngleRad > m_dAngleTolRadians && stepsizeTotal > 0.0000000001 )
            {
                if ( rNewTsectPnt.m_ePointType == IwIntersectionPointType.IW_IP_SINGULARITY )
                {
                    rNewTsectPnt.m_ePointType = IwIntersectionPointType.IW_IP_CROSSING;
                }

                bEnd = false;
                return;
            }

            bool bDoTPAdjust = false;
            // When the clipped-by-through-point flag is set and either surface's UV tangent length
            // changes by more than a factor of three, the last point's tangents are rebuilt and
            // the tolerance later widened tenfold. Example: UV tangent lengths 1.0 and 3.5 trigger
            // this, because 3.0 < 3.5.
            if ( m_bClippedByThroughPoint )
            {
                for ( int ii = 0; ii < 2; ii++ )
                {
                    double dLen0 = rLastTsectPnt.m_vUVCurvePV[ii, 1].Length();
                    double dLen1 = rNewTsectPnt.m_vUVCurvePV[ii, 1].Length();

                    if ( dLen0 * 3.0 < dLen1 || dLen1 * 3.0 < dLen0 )
                    {
                        IwTsectPnt uSltPnt = new IwTsectPnt();
                        double dStep = 1.0e-8;
                        // Takes a tiny 1e-8 step from the last point. Its chord to the result
                        // gives a fresh 3D tangent. If the solver fails, the adjustment is dropped
                        // without changing anything.
                        m_pFilletSolver.StepSolve(
                            rLastTsectPnt,
                            ref dStep,
                            m_vUVDomain[0],
                            m_vUVDomain[1],
                            out bool success,
                            out bool isMinRadiusExceeded,
                            out bool terminationTest,
                            uSltPnt );

                        if ( !success )
                        {
                            break;
                        }

                        IwVector2d[] newUVPoint = new IwVector2d[2];
                        newUVPoint[0] = rNewTsectPnt.m_vUVCurvePV[0, 0];
                        newUVPoint[1] = rNewTsectPnt.m_vUVCurvePV[1, 0];
                        // If point evaluation fails (returns true), the adjustment ends with the
                        // last point unchanged.
                        if ( this.evaluateIntersectionPoint( newUVPoint, uSltPnt, null, null, null ) )
                        {
                            break;
                        }

                        IwVector3d x1 = uSltPnt.m_v3DCurvePV[0] - rLastTsectPnt.m_v3DCurvePV[0];
                        // The chord is divided by the step length the solver actually used, which
                        // it may have changed by reference, and then unitised.
                        rLastTsectPnt.m_v3DCurvePV[1] = x1 / dStep;
                        rLastTsectPnt.m_v3DCurvePV[1].Unitize();
                        for ( int jj = 0; jj <= 1; jj++ )
                        {
                            IwVector2d uuVec = new IwVector2d(); // Here we force the UV vectors to match.
                            // Expresses the new 3D tangent in terms of the two surface derivative
                            // vectors stored at [1,0] and [0,1]. The result replaces the last
                            // point's UV tangent only when it is shorter.
                            IwSurface.iwsurf_DropVector( uSltPnt.m_vSurfacePV[jj][1, 0], uSltPnt.m_vSurfacePV[jj][0, 1], rLastTsectPnt.m_v3DCurvePV[1], ref uuVec );

                            double dNewLen = rLastTsectPnt.m_vUVCurvePV[jj, 1].Length();
                            if ( uuVec.Length() < dNewLen )
                            {
                                rLastTsectPnt.m_vUVCurvePV[jj, 1] = uuVec;
                            }
                        }

                        bDoTPAdjust = true;
                        break;
                    }
                }
            }

            // UV Hermite curves between the two points. Their tangents are scaled by the step so
            // that the curves run over a unit parameter range. Example: a step of 0.4 multiplies
            // each UV tangent by 0.4.
            IwHermiteCurve curve0 = new IwHermiteCurve(
                rLastTsectPnt.m_vUVCurvePV[0, 0], rLastTsectPnt.m_vUVCurvePV[0, 1] * stepsizeTotal,
                rNewTsectPnt.m_vUVCurvePV[0, 0], rNewTsectPnt.m_vUVCurvePV[0, 1] * stepsizeTotal, 2
                );

            IwHermiteCurve curve1 = new IwHermiteCurve(
                rLastTsectPnt.m_vUVCurvePV[1, 0], rLastTsectPnt.m_vUVCurvePV[1, 1] * stepsizeTotal,
                rNewTsectPnt.m_vUVCurvePV[1, 0], rNewTsectPnt.m_vUVCurvePV[1, 1] * stepsizeTotal, 2
                );

            // From here the surfaces are evaluated at zero offset. The Hermite curves in 3D and
            // the sampled surface points therefore both lie on the base surfaces.
            m_pFilletSolver.SetSurfacesToZeroOffset();
            IwCrvOnSurf crvOnSf0 = new IwCrvOnSurf( curve0, m_cpSurface[0], m_vUVDomain[0] );

            IwCrvOnSurf crvOnSf1 = new IwCrvOnSurf( curve1, m_cpSurface[1], m_vUVDomain[1] );
            IwVector3d[] curve0Pt = new IwVector3d[2];
            IwVector3d[] curve1Pt = new IwVector3d[2];
            // Evaluating each curve-on-surface at its two ends with one derivative gives the end
            // points and derivatives for a 3D Hermite curve on each surface.
            crvOnSf0.Evaluate( crvOnSf0.NaturalInterval.Min, 1, true, curve0Pt );
            crvOnSf0.Evaluate( crvOnSf0.NaturalInterval.Max, 1, true, curve1Pt );

            IwHermiteCurve hermCurve0 = new IwHermiteCurve( curve0Pt[0], curve0Pt[1], curve1Pt[0], curve1Pt[1], 3 );

            crvOnSf1.Evaluate( crvOnSf1.NaturalInterval.Min, 1, true, curve0Pt );
            crvOnSf1.Evaluate( crvOnSf1.NaturalInterval.Max, 1, true, curve1Pt );
            IwHermiteCurve hermCurve1 = new IwHermiteCurve( curve0Pt[0], curve0Pt[1], curve1Pt[0], curve1Pt[1], 3 );

            double maxDistSq = 0.0;
            // After the two clamps the value always equals the 3D approximation tolerance, or ten
            // times that after a tangent adjustment. Example: a tolerance of 0.01 gives a squared
            // limit of 1e-4.
            double dDevationRad = Math.Min( rLastTsectPnt.m_dTangentPlaneAngleRad, rNewTsectPnt.m_dTangentPlaneAngleRad );
            double endClipVal = 2.0 * m_d3DApproximationTol * Math.Sin( dDevationRad / 2.0 );
            endClipVal = Math.Max( endClipVal, m_d3DApproximationTol / 1.0 );
            endClipVal = Math.Min( m_d3DApproximationTol, endClipVal );
            if ( bDoTPAdjust )
            {
                endClipVal *= 10.0;
            }

            double dDeviationSqTol = endClipVal * endClipVal;
            // For a clipped point, its surface points are projected onto the 3D Hermite curves,
            // starting from the middle, or simply taken at 0.5 if the solve fails. Either
            // projection farther than 100 times the tolerance rejects the step. Example: 0.01
            // gives a distance limit of 1.0.
            if ( rClippedPnt != null )
            {
                IwVector3d p0 = new IwVector3d();
                IwVector3d p1 = new IwVector3d();
                m_cpSurface[0].EvaluatePoint( rClippedPnt.m_vUVCurvePV[0, 0], out p0 );
                m_cpSurface[1].EvaluatePoint( rClippedPnt.m_vUVCurvePV[1, 0], out p1 );

                IwVector3d q0 = new IwVector3d();
                IwVector3d q1 = new IwVector3d();
                IwSolution rSol = new IwSolution();
                hermCurve0.LocalPointSolve( hermCurve0.NaturalInterval, IwSolverOperationType.Minimize, p0, null, null, null, 0.5, out bool bSuccess, ref rSol );
                if ( !bSuccess )
                {
                    rSol.m_vStart[0] = 0.5;
                }

                hermCurve0.EvaluatePoint( rSol.m_vStart[0], out q0 );
                hermCurve1.LocalPointSolve( hermCurve1.NaturalInterval, IwSolverOperationType.Minimize, p1, null, null, null, 0.5, out bSuccess, ref rSol );
                if ( !bSuccess )
                {
                    rSol.m_vStart[0] = 0.5;
                }

                hermCurve1.EvaluatePoint( rSol.m_vStart[0], out q1 );
                double distSq = 100.0 * endClipVal;
                distSq *= distSq;
                double dif0 = q0.DistanceBetweenSquared( p0 );
                double dif1 = q1.DistanceBetweenSquared( p1 );
                if ( dif0 > distSq || dif1 > distSq )
                {
                    bEnd = false;

                    m_pFilletSolver.ReloadSurfaceOffsets();
                    return;
                }
            }

            // The cast throws InvalidCastException unless both surfaces are offset surfaces.
            IwOffsetSurface offsetSurf0 = (IwOffsetSurface)m_cpSurface[0];
            IwOffsetSurface offsetSurf1 = (IwOffsetSurface)m_cpSurface[1];
            int nValues = 5;
            double[] lParameterArray = new double[nValues];
            // Five sample parameters across the step. The first sample beyond tolerance rejects
            // the step without checking the rest.
            lParameterArray[0] = 0.5;
            lParameterArray[1] = 0.170;
            lParameterArray[2] = 0.830;
            lParameterArray[3] = 0.330;
            lParameterArray[4] = 0.670;
            for ( int i = 0; i < nValues; i ++ )
            {
                double currentParameterArray = lParameterArray[i];
                IwVector3d myCurvePoint0;
                IwVector3d myCurvePoint1;
                curve0.EvaluatePoint( currentParameterArray, out myCurvePoint0 );
                curve1.EvaluatePoint( currentParameterArray, out myCurvePoint1 );
                IwVector2d uvPoint0 = new IwVector2d( myCurvePoint0.x, myCurvePoint0.y );
                IwVector2d uvPoint1 = new IwVector2d( myCurvePoint1.x, myCurvePoint1.y );
                // UV samples from the Hermite curves can overshoot the domain, so they are clamped
                // before evaluation.
                uvPoint0 = m_vUVDomain[0].ClampPoint2d( uvPoint0 );
                uvPoint1 = m_vUVDomain[1].ClampPoint2d( uvPoint1 );

                // Point from Zero Vector offset of the surfaces
                offsetSurf0.SetOffsetDistance( 0.0 );
                offsetSurf1.SetOffsetDistance( 0.0 );
                IwVector3d pointS0 = new IwVector3d();
                IwVector3d pointS1 = new IwVector3d();
                offsetSurf0.EvaluatePoint( uvPoint0, out pointS0 );
                offsetSurf1.EvaluatePoint( uvPoint1, out pointS1 );

                // Point from spine curve
                IwVector3d pointC0 = new IwVector3d();
                IwVector3d pointC1 = new IwVector3d();
                hermCurve0.EvaluatePoint( currentParameterArray, out pointC0 );
                hermCurve1.EvaluatePoint( currentParameterArray, out pointC1 );

                // Compare this deviation with dist_sq_tol
                double dist0 = pointS0.DistanceBetweenSquared( pointC0 );
                double dist1 = pointS1.DistanceBetweenSquared( pointC1 );
                double distMax = Math.Max( dist0, dist1 );
                // Rejects the step when either surface point is farther from its 3D Hermite curve
                // than the tolerance allows, unless the step is under 1e-10.
                if ( distMax > dDeviationSqTol && stepsizeTotal > 0.0000000001 )
                {
                    if ( rNewTsectPnt.m_ePointType == IwIntersectionPointType.IW_IP_SINGULARITY )
                    {
                        rNewTsectPnt.m_ePointType = IwIntersectionPointType.IW_IP_CROSSING;
                    }

                    bEnd = false;
                    m_pFilletSolver.ReloadSurfaceOffsets();
                    return;
                }

                // Compute max of |pntS[0]-pntC[0]|^2 and |pntS[1]-pntC[1]|^2
                if ( distMax > maxDistSq )
                {
                    maxDistSq = distMax;
                }

                // Point from new offset values on surfaces
                if ( m_pFilletSolver.SurfaceOffsetsCanChange() && rNewTsectPnt.m_ePointType != IwIntersectionPointType.IW_IP_CLIPPED_POINT )
                {
                    // Since we set the surface back to the actual offsets, an actual solve is in order.
                    IwTsectPnt pointOnSurface = new IwTsectPnt();

                    // Partial step length is the sample fraction of the whole step, or of the
                    // change in the first user double for the spine solver. Example: a step of 0.4
                    // at fraction 0.17 gives 0.068.
                    double actualRelativeTolerance = stepsizeTotal * currentParameterArray;
                    if ( m_pFilletSolver.SolverType == IwFilletSolverType.VariableRadiusWithSpine )
                    {
                        actualRelativeTolerance = ( rNewTsectPnt.m_adUserDoubles[0] - rLastTsectPnt.m_adUserDoubles[0] ) * currentParameterArray;
                    }

                    m_pFilletSolver.StepSolve(
                        rLastTsectPnt,
                        ref actualRelativeTolerance,
                        m_vUVDomain[0], m_vUVDomain[1],
                        out bool stepSuccess, out bool isMinRadiusExceeded, out bool terminationTest,
                        pointOnSurface
                    );

                    if ( stepSuccess )
                    {
                        IwVector2d[] newUVPoint = new IwVector2d[2];
                        newUVPoint[0] = pointOnSurface.m_vUVCurvePV[0, 0];
                        newUVPoint[1] = pointOnSurface.m_vUVCurvePV[1, 0];
                        IwVector3d surfaceOffsetPnt0 = new IwVector3d();
                        IwVector3d surfaceOffsetPnt1 = new IwVector3d();
                        m_pFilletSolver.SetSurfacesToZeroOffset();
                        m_cpSurface[0].EvaluatePoint( newUVPoint[0], out surfaceOffsetPnt0 );
                        m_cpSurface[1].EvaluatePoint( newUVPoint[1], out surfaceOffsetPnt1 );
                        bool bLocalPointSolve;
                        IwSolution rSol = new IwSolution();
                        hermCurve0.LocalPointSolve(
                            hermCurve0.NaturalInterval,
                            IwSolverOperationType.Minimize,
                            surfaceOffsetPnt0,
                            null, null, null,
                            currentParameterArray, out bLocalPointSolve, ref rSol
                        );

                        double deviation0 = 0.0;
                        if ( bLocalPointSolve )
                        {
                            // The squared solution value from the minimisation is compared with
                            // the squared tolerance. A failed projection counts as zero deviation.
                            deviation0 = rSol.m_vStart.m_dSolutionValue * rSol.m_vStart.m_dSolutionValue;
                        }

                        hermCurve1.LocalPointSolve(
                            hermCurve1.NaturalInterval,
                            IwSolverOperationType.Minimize,
                            surfaceOffsetPnt1,
                            null, null, null,
                            currentParameterArray, out bLocalPointSolve, ref rSol
                        );

                        double deviation1 = 0.0;
                        if ( bLocalPointSolve )
                        {
                            deviation1 = rSol.m_vStart.m_dSolutionValue * rSol.m_vStart.m_dSolutionValue;
                        }

                        if ( Math.Max( deviation0, deviation1 ) > dDeviationSqTol )
                        {
                            m_pFilletSolver.ReloadSurfaceOffsets();
                            bEnd = false;
                            return;
                        }
                    }
                }
            }

            // Only the first sampled distance of each sample feeds this maximum. The partial-step
            // check only accepts or rejects. The offsets are left at zero here.
            maxDeviationRad = IwMath.Sqrt( maxDistSq );
            bEnd = true;
            return;
        }

        /// <summary>
        /// Makes one B-spline of the given dimension from a control polygon of joined cubic
        /// segments and appends it to crCurves. The first and last knots get multiplicity 4 and
        /// each inner knot gets 3. Example: 4 knots with the 10 control points from 3 segments.
        /// </summary>
        public static void my_flush_curve( int lDimension, IwTArray<IwVector3d> rCntrlPoly, IwTArray<double> rKnots, IwTArray<IwBSplineCurve> crCurves )
        {
            // With no knots no curve is added. The pops in CleanupUp expect
            // every call to add one.
            if ( rKnots.Size == 0 )
            {
                return;
            }

            IwTArray<int> aMultiplicity = new IwTArray<int>( rKnots.Size, rKnots.Size );
            aMultiplicity[0] = 4;
            for ( int i = 1; i < aMultiplicity.Size - 1; i ++ )
            {
                aMultiplicity[i] = 3;
            }

            aMultiplicity[aMultiplicity.Size - 1] = 4;
            int iOrder = 3;
            IwBSplineCurve.CreateCanonical( lDimension, iOrder, rCntrlPoly, IwBSplineCurveForm.Unspecified, aMultiplicity, rKnots, IwKnotType.UnspecifiedKnots, null, null, out IwBSplineCurve pNurbs );
            crCurves.Add( pNurbs );
        }

        /// <summary>
        /// Fills newTSectPnt with the average of the two points. The 3D position, UV positions, UV
        /// tangents, parameter and deviation are simple means. The direction is the unitised sum of
        /// the two tangents scaled to their mean length. Example: (1,0,0) and (0,2,0) give about
        /// (0.671,1.342,0).
        /// </summary>
        private static void FindNewTSectPnt( IwTsectPnt pFirstTSectPnt, IwTsectPnt pSecondTSectPnt, IwTsectPnt newTSectPnt )
        {
            // All three points must be non-null.
            IwAssert.IsTrue( pFirstTSectPnt != null && pSecondTSectPnt != null && newTSectPnt != null );
            newTSectPnt.m_v3DCurvePV[0] = ( pFirstTSectPnt.m_v3DCurvePV[0] + pSecondTSectPnt.m_v3DCurvePV[0] ) / 2.0;
            newTSectPnt.m_v3DCurvePV[1] = pFirstTSectPnt.m_v3DCurvePV[1] + pSecondTSectPnt.m_v3DCurvePV[1];
            newTSectPnt.m_v3DCurvePV[1].Unitize();
            double lenAvg = ( pFirstTSectPnt.m_v3DCurvePV[1].Length() + pSecondTSectPnt.m_v3DCurvePV[1].Length() ) / 2.0;
            newTSectPnt.m_v3DCurvePV[1] = newTSectPnt.m_v3DCurvePV[1] * lenAvg;
            for ( int jj = 0; jj < 2; jj ++ )
            {
                for ( int ii = 0; ii < 2; ii ++ )
                {
                    newTSectPnt.m_vUVCurvePV[jj, ii] = ( pFirstTSectPnt.m_vUVCurvePV[jj, ii] + pSecondTSectPnt.m_vUVCurvePV[jj, ii] ) / 2.0;
                }
            }

            newTSectPnt.m_dCurveParameter = ( pFirstTSectPnt.m_dCurveParameter + pSecondTSectPnt.m_dCurveParameter ) / 2.0;
            newTSectPnt.m_dDeviation = ( pFirstTSectPnt.m_dDeviation + pSecondTSectPnt.m_dDeviation ) / 2.0;
        }
    }
}
