/*
 * Builds, reshapes and evaluates B-spline curves by delegating the geometry to a wrapped NURBS
 * curve object. Static creators build new curves by chaining each other: a point curve is a line
 * segment raised to degree 3, refined with knots, and then collapsed onto one point; interpolation
 * goes through a variational solver; offsets and re-timed curves go through trimming,
 * approximation and joining. Instance edits change the wrapped NURBS curve between a pre-edit and
 * a post-edit notification so listeners see each change as one step. Evaluation calls forward to
 * the wrapped curve, and two of them reuse lazily allocated buffers kept on the instance.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Construction;
using System;
using System.Drawing;
using System.Linq;

namespace Teltazo.SolidsSharp.Curve
{
    public partial class IwBSplineCurve : IwCurve
    {
        // Evaluation buffers kept on the instance and reused across calls.
        private IwVector3d[] m_derivativeBuffer;
        /// <summary>
        /// Both buffers are allocated on first use, two vectors in Evaluate1st and seven rows of 32
        /// doubles in EvaluateDeBoor, so every call on the same curve instance writes into the same
        /// arrays.
        /// </summary>
        private double[][] m_basisDerivativeBuffer;

        #region IwBSplineCurve Public Instance Methods

        #region Public Instance Methods

        /// <include file="Documentation\ExtractedXML\IwBSplineCurve.xml" path="Ignore documentation for this file[@path='CreateInterpolatingCurveWithDerivatives']/*" />
        public static void CreateInterpolatingCurveWithDerivatives(IwCurveParameterizationType eParameterization,
                                                                   IwTArray<IwVector3d> crPointsToInterpolate,
                                                                   IwTArray<Double> parametersOfPoints,
                                                                   IwTArray<IwVector3d> startDerivatives,
                                                                   IwTArray<IwVector3d> endDerivatives,
                                                                   out IwBSplineCurve rpNewBSplineCurve)
        {
            // The out value is cleared first so the caller gets null if the method leaves early
            // through a failing assertion in a called routine.
            rpNewBSplineCurve = null;

            // startDerivatives and endDerivatives are read here without a null test, so callers
            // must pass arrays, empty ones when there are no derivative constraints.
            if ((crPointsToInterpolate.Size == 2) && (endDerivatives.Size == 0) && (startDerivatives.Size == 0))
            {
                IwCurve lspLineSegment;
                // Two points with no derivative constraints need no solver: a straight segment
                // already passes through both points.
                IwCurve.CreateLineSegment(3, false, crPointsToInterpolate[0], crPointsToInterpolate[1], out lspLineSegment);
                rpNewBSplineCurve = lspLineSegment as IwBSplineCurve;
                // Raising the segment to degree 3 gives the same cubic degree as the variational
                // path below.
                rpNewBSplineCurve.DegreeElevate(3);
                return;
            }

            // form parameterization of points
            IwTArray<double> lParameters = parametersOfPoints;
            // Parameters are computed only when the caller supplies none; supplied parameters are
            // used as given and must have one value per point.
            if (parametersOfPoints == null)
            {
                lParameters = new IwTArray<double>();
                // ldStep spaces the points evenly over [0, 1]; for 5 points it is 0.25, giving 0,
                // 0.25, 0.5, 0.75, 1.
                double ldStep = 1.0 / (crPointsToInterpolate.Size - 1);
                IwExtent1d lCrvExt = new IwExtent1d(0.0, 1.0);

                if (eParameterization == IwCurveParameterizationType.Uniform)
                {
                    for (int li = 0; li < crPointsToInterpolate.Size; li++)
                    {
                        var tmp = li * ldStep;
                        lParameters.Add(tmp);
                    }
                }
                // Chord length gives each point a parameter proportional to the distance walked so
                // far. For points (0,0,0), (3,0,0), (3,4,0) the chords are 3 and 4, the total 7,
                // and the parameters 0, 3/7, 1.
                if (eParameterization == IwCurveParameterizationType.ChordLength)
                {
                    lParameters.Add(0.0);
                    double ldTotalChord = 0.0;
                    // The first pass sums all chords so the second pass can normalise each chord
                    // into a fraction of [0, 1].
                    for (int li = 1; li < crPointsToInterpolate.Size; li++)
                    {
                        ldTotalChord += crPointsToInterpolate[li - 1].DistanceBetween(crPointsToInterpolate[li]);
                    }
                    for (int li = 1; li < crPointsToInterpolate.Size; li++)
                    {
                        double ldParameterValue = 
                            crPointsToInterpolate[li-1].DistanceBetween(crPointsToInterpolate[li]) / ldTotalChord;
                        // Each parameter is the previous one plus this chord's fraction, so the
                        // list stays non-decreasing.
                        lParameters.Add(lParameters.LastElement + ldParameterValue);
                    }
                }
                // Centripetal uses the square root of each chord, which evens out long and short
                // spans. For chords 3 and 4 the roots are about 1.732 and 2, the total about
                // 3.732, and the middle parameter about 0.464.
                if (eParameterization == IwCurveParameterizationType.Centripetal)
                {
                    lParameters.Add(0.0);
                    double ldTotalChord = 0.0;
                    for (int li = 1; li < crPointsToInterpolate.Size; li++)
                    {
                        ldTotalChord += Math.Sqrt(crPointsToInterpolate[li - 1].DistanceBetween(crPointsToInterpolate[li]));
                    }
                    for (int li = 1; li < crPointsToInterpolate.Size; li++)
                    {
                        double ldParameterValue = 
                            Math.Sqrt(crPointsToInterpolate[li - 1].DistanceBetween(crPointsToInterpolate[li])) / ldTotalChord;
                        lParameters.Add(lParameters.LastElement + ldParameterValue);
                    }
                }

                // Summed fractions can land a rounding error away from 1, so the last value is
                // swapped for an exact 1.0.
                if (lParameters.Size > 0)
                    lParameters.RemoveLast(); // Remove the last parameter.
                
                // After this the list runs from 0.0 to exactly 1.0, which the solver domain below
                // is built from.
                lParameters.Add(1.0); // Make sure that its length is 1.0.
            }

            // Every derivative entry is counted here, though only the first two at each end become
            // constraints.
            int mFirstLastConstraintsCount = startDerivatives.Size + endDerivatives.Size;
            // The solver's size grows with the constraint count; 4 points with one start and one
            // end derivative give 3 + 8 + 2 = 13. Its domain runs from the first to the last
            // parameter, and the using block disposes it once the curve is built.
            using (IwVariationalCurve vc = new IwVariationalCurve(3 + 2 * crPointsToInterpolate.Size + mFirstLastConstraintsCount,
                                                                  new IwExtent1d(lParameters[0], lParameters.LastElement),
                                                                  false))
            {
                // The K matrix is computed before any constraint is added.
                vc.CalculateKMatrix();
                for (int i = 0; i < crPointsToInterpolate.Size; i++)
                {
                    vc.AddPointConstraint(lParameters[i], crPointsToInterpolate[i], 1.0);
                }
                // Derivative arrays are read by position: entry 0 becomes a tangent constraint and
                // entry 1 a curvature constraint at the same end; later entries are not used.
                if (startDerivatives.Size > 0)
                {
                    vc.AddTangentConstraint(lParameters[0], startDerivatives[0], 1.0);
                    if (startDerivatives.Size > 1)
                    {
                        vc.AddCurvatureConstraint(lParameters[0], startDerivatives[1], 1.0);
                    }
                }
                if (endDerivatives.Size > 0)
                {
                    // End constraints sit at the last parameter, which is 1.0 when the parameters
                    // were computed above.
                    vc.AddTangentConstraint(lParameters.LastElement, endDerivatives[0], 1.0);
                    if (endDerivatives.Size > 1)
                    {
                        vc.AddCurvatureConstraint(lParameters.LastElement, endDerivatives[1], 1.0);
                    }
                }

                // The curve is created only after every point, tangent and curvature constraint
                // has been added.
                rpNewBSplineCurve = vc.CreateVariationalCurve();
            }

            // Clean up if we have snapped points.
            rpNewBSplineCurve.SetControlPoint(IwControlPointFormType.NonRational,
                                              0,
                                              crPointsToInterpolate[0],
                                              1.0);
            // Setting the first and last control points to the first and last input points, with
            // weight 1, pins the curve's end control points to the exact inputs rather than the
            // solver's values.
            rpNewBSplineCurve.SetControlPoint(IwControlPointFormType.NonRational,
                                              rpNewBSplineCurve.NumberControlPoints - 1,
                                              crPointsToInterpolate.LastElement,
                                              1.0);
        }
        
        /// <include file="Documentation\ExtractedXML\IwBSplineCurve.xml" path="Ignore documentation for this file[@path='CreateLineSegment']/*" />
        public static void CreateLineSegment(Int32 lDimensionOfResult,
                                             IwVector3d crStartPoint,
                                             IwVector3d crEndPoint,
                                             out IwBSplineCurve rpNewCurve)
        {
            rpNewCurve = null;
            // Only results of dimension 2 or 3 are accepted.
            IwAssert.RangeCheck(2, lDimensionOfResult, 3);

            // Comparing squared distance against 1e-24 treats endpoints closer than 1e-12 as the
            // same point and returns a point curve instead of a zero-length line.
            if (crStartPoint.DistanceBetweenSquared(crEndPoint) < 1e-24)
            {
                // CreatePointCurve calls back into this method with points a unit length apart, so
                // it takes the line branch and does not recurse again.
                IwBSplineCurve.CreatePointCurve(crStartPoint, 1, out rpNewCurve);
                return;
            }

            IwNurbsCurve lspPolylineNurbsCurve;
            IwTArray<Double> laPolylineKnots = new IwTArray<Double>();
            // The NURBS line is built first and then wrapped in a B-spline curve of the requested
            // dimension.
            IwNurbsCurve.CreateLine(crStartPoint, crEndPoint, out lspPolylineNurbsCurve, laPolylineKnots);
            rpNewCurve = new IwBSplineCurve(lspPolylineNurbsCurve, lDimensionOfResult, false);
            // The form flag records that this curve is a polyline.
            rpNewCurve.m_eBSplineCurveForm = IwBSplineCurveForm.PolylineForm;
        }
        
        /// <include file="Documentation\ExtractedXML\IwBSplineCurve.xml" path="Ignore documentation for this file[@path='CreateMirrorCurve']/*" />
        public override void CreateMirrorCurve(IwAxis2Placement crMirrorPlane, out IwCurve rpMirrorCurve)
        {
            IwNurbsCurve lspMirrorNurbsCurve;
            // The mirror is done on the wrapped NURBS curve, and the result is wrapped as a new
            // 3-dimensional B-spline curve.
            NurbsCurve.Mirror(crMirrorPlane, out lspMirrorNurbsCurve);
            rpMirrorCurve = new IwBSplineCurve(/* dimension */ 3, lspMirrorNurbsCurve);
            // The mirrored curve is given this curve's natural interval, so both curves share the
            // same parameter range.
            rpMirrorCurve.EditParameterization(NaturalInterval);
        }
        
        /// <include file="Documentation\ExtractedXML\IwBSplineCurve.xml" path="Ignore documentation for this file[@path='CreatePlaneProjection']/*" />
        public override void CreatePlaneProjection(IwProjectionType eProjectionType,
                                                   IwVector3d rProjectionPlanePoint,
                                                   IwVector3d rProjectionPlaneNormal,
                                                   IwVector3d rProjDirOrCenterOfProj,
                                                   out IwCurve rpProjectedCurve)
        {
            rpProjectedCurve = null;
            // The normal is checked twice, by assertion and by testing its squared length, before
            // it is used to define the plane.
            IwAssert.NotZeroVector(rProjectionPlaneNormal);

            if (IwMath.IsZero(rProjectionPlaneNormal.LengthSquared()))
            {
                IwAssert.Fails();
            }
            // A parallel projection fails when its direction is perpendicular to the normal, since
            // such a direction lies in the plane and never meets it.
            if (eProjectionType == IwProjectionType.Parallel)
            {
                if (IwMath.IsZero(rProjectionPlaneNormal.Dot(rProjDirOrCenterOfProj)))
                {
                    IwAssert.Fails();
                }
            }
            else if (eProjectionType == IwProjectionType.Perspective)
            {
                // A perspective projection fails when the centre lies on the plane: the distance
                // from the centre to its own projection onto the plane is then zero.
                if (IwMath.IsZero(rProjDirOrCenterOfProj.ProjectPointToPlane(rProjectionPlanePoint, rProjectionPlaneNormal).DistanceBetween(rProjDirOrCenterOfProj)))
                {
                    IwAssert.Fails();
                }
            }
            else
            {
                // Any projection type other than parallel or perspective fails.
                IwAssert.Fails();
            }
            IwNurbsCurve lspProjectedNurbsCurve;
            // The last argument is read as a direction for parallel projection and as a centre
            // point for perspective projection.
            NurbsCurve.Project(eProjectionType, rProjectionPlanePoint, rProjectionPlaneNormal, rProjDirOrCenterOfProj, out lspProjectedNurbsCurve);
            rpProjectedCurve = new IwBSplineCurve(/* dimension */ 3, lspProjectedNurbsCurve);
        }

        /// <include file="Documentation\ExtractedXML\IwBSplineCurve.xml" path="Ignore documentation for this file[@path='CreatePointCurve']/*" />
        public static void CreatePointCurve(IwVector3d rPnt, int lTotalCtrlPoints, out IwBSplineCurve rpCurve)
        {
            rpCurve = null;
            IwBSplineCurve lspCurve;
            // A unit segment along Z gives a valid non-degenerate curve to work from; its shape is
            // discarded when every control point is moved onto rPnt below.
            CreateLineSegment(/* dimension */ 3, rPnt, rPnt + new IwVector3d(0, 0, 1), out lspCurve);
            // Degree 3 gives the point curve the same cubic structure as the interpolated curves
            // built above.
            lspCurve.DegreeElevate(3);
            IwTArray<Double> laKnots = new IwTArray<double>();

            // Get the knot spacing approximately right. Doesn't need to be exact.
            if (lTotalCtrlPoints > 4)
            {
                // k interior knots are added on top of the elevated segment's own control points.
                // For lTotalCtrlPoints = 7, k = 3 and the knots are 1/7, 2/7 and 3/7; for 4 or
                // fewer no knot is added.
                int k = lTotalCtrlPoints - 4;

                for (int loop = 0; loop < k; loop++)
                {
                    double dNewKnot = (loop + 1.0) / lTotalCtrlPoints;
                    laKnots.Add(dNewKnot);
                }
            }
            // InsertKnots receives an empty list when lTotalCtrlPoints is 4 or less.
            lspCurve.InsertKnots(laKnots);

            IwTArray<IwVector3d> laPoints = new IwTArray<IwVector3d>();
            // The control polygon is read only to count the control points after knot insertion.
            lspCurve.GetControlPolygon(laPoints);

            // Now operate on each control point to make them all the same as the first one.
            for (int j = 0; j < laPoints.Size; j++)
            {
                // Each control point is set to rPnt with weight 1, so the curve evaluates to rPnt
                // at every parameter while keeping its knot structure.
                lspCurve.SetControlPoint(IwControlPointFormType.NonRational, j, rPnt, 1.0);
            }
            rpCurve = lspCurve;
        }
        
        /// <include file="Documentation\ExtractedXML\IwBSplineCurve.xml" path="Ignore documentation for this file[@path='CreateSimpleOffset']/*" />
        public void CreateSimpleOffset(Double d3DApproximationTol, IwVector3d crOffsetPlaneNormal, Double dOffsetDistance, out IwCurve rpCurve)
        {
            // A zero offset returns a copy of this curve, with no test of the normal or the
            // continuity.
            if (IwMath.IsZero(dOffsetDistance))
            {
                IwCurve lNewCurve;
                Copy(out lNewCurve);
                rpCurve = (IwBSplineCurve)lNewCurve;
                return;
            }

            rpCurve = null;

            // The normal fixes the side of the offset for the arc and line cases and for the
            // general offset curve.
            IwAssert.NotZeroVector(crOffsetPlaneNormal);

            IwTArray<IwContinuityType> laContinuityLevels = new IwTArray<IwContinuityType>();
            IwContinuityType lCourseOfContinuities;
            // Only the overall continuity is used; the per-knot levels filled into
            // laContinuityLevels are not examined here.
            CalculateContinuities(out lCourseOfContinuities, laContinuityLevels);

            // Curves at or below C2Position continuity fail the assertion before any offset is
            // attempted.
            if (lCourseOfContinuities <= IwContinuityType.C2Position)
            {
                // We can't be smart and just check the control points. Things are not well behaved.
                IwAssert.Fails();
            }

            // Circles and Arcs
            IwAxis2Placement lArcPlacement = new IwAxis2Placement(false);
            // The arc test is run at a hundredth of the approximation tolerance, so only curves
            // that match an arc closely take the exact circle path.
            if (IsArc(11, d3DApproximationTol/100, ref lArcPlacement, out double ldRadius, out double ldStartAngle_rad, out double ldSweepAngle_rad))
            {
                IwVector3d lArcAxisNormal = lArcPlacement.ZAxis;
                lArcAxisNormal.AngleBetweenInRadians(crOffsetPlaneNormal, out double ldOtherNormal);
                // The exact arc path is taken only when the arc axis is parallel or antiparallel
                // to the offset normal within 1e-6 radians; a tilted arc falls through to the line
                // test and the general approximation.
                if ((ldOtherNormal < 1e-6) || (ldOtherNormal > (Math.PI - 1e-6)))
                {
                    // Adjust the radius of the circle based on the offset direction.
                    if (lArcAxisNormal.Dot(crOffsetPlaneNormal) > 0.0)
                    {
                        // The radius grows when the arc axis and the offset normal point the same
                        // way and shrinks when they are opposite. Radius 5 and offset 2 give 7 in
                        // the first case and 3 in the second.
                        ldRadius += dOffsetDistance;
                    }
                    else
                    {
                        ldRadius -= dOffsetDistance;
                    }

                    // An offset larger than the radius leaves it negative; with radius 5, offset 7
                    // and opposite normals it is -2, so it becomes 2 and the arc is moved to the
                    // other side of its centre.
                    if (ldRadius < 0.0)
                    {
                        // The distance input was larger than the radius. 
                        ldRadius *= -1.0;

                        IwVector3d o, x, y;
                        o = new IwVector3d();
                        x = new IwVector3d();
                        y = new IwVector3d();

                        // Negating both the X and Y axes keeps their cross product, the Z axis,
                        // unchanged and turns the frame 180 degrees about it, so the same start
                        // and sweep angles now trace the far side, matching the negative radius.
                        lArcPlacement.GetCanonical(out o, out x, out y);
                        x = -x;
                        y = -y;
                        lArcPlacement.SetCanonical(o, x, y);
                    }

                    // An offset radius below the tolerance collapses the arc to a degenerate curve
                    // at the arc centre.
                    if (ldRadius < d3DApproximationTol)
                    {
                        // A circle of radius zero is just a point.
                        IwBSplineCurve lCircle;
                        CreateDegenerateCurve(3, lArcPlacement.Origin, out lCircle);
                        rpCurve = lCircle;
                        IwAssert.NotNull(rpCurve);
                        return;
                    }

                    //Create a new circle center at the old center.
                    IwBSplineCurve lOffsetCircle;
                    // The offset arc keeps the centre, the start angle and the sweep angle and
                    // uses only the new radius.
                    CreateCircleSegment(/* dimension */ 3,
                                        lArcPlacement,
                                        ldRadius,
                                        ldStartAngle_rad,
                                        ldSweepAngle_rad,
                                        IwNurbCircleParam.Quadric,
                                        out lOffsetCircle,
                                        null);
                    rpCurve = lOffsetCircle;
                    IwAssert.NotNull(rpCurve);

                    // The new arc is given this curve's parameter range so parameters carry over
                    // between the curve and its offset.
                    IwExtent1d lCurvatureInterval = NaturalInterval;
                    rpCurve.EditParameterization(lCurvatureInterval);
                    return;
                }
            }

            // Linear Case
            if (IsLine(11, d3DApproximationTol / 100, out IwVector3d lStart, out IwVector3d lEnd))
            {
                // All Nurbs curves are stored forward. If we did not do this,
                // there would be a clear problem with offsetting a line to see
                // which direction to offset in.
                IwExtent1d domain = NaturalInterval;
                // The exact offset curve is used only to find the two offset endpoints; the result
                // is a new straight segment between them.
                IwOffsetCurve loffsetCurve = new IwOffsetCurve(
                            /* dimension */ 3, this, domain, crOffsetPlaneNormal, dOffsetDistance);
                IwVector3d lStartPoint, lEndPoint;
                lStartPoint = new IwVector3d();
                lEndPoint = new IwVector3d();
                // Evaluating at the domain minimum and maximum gives the offset start and end
                // points.
                loffsetCurve.EvaluatePoint(domain.Min, out lStartPoint);
                loffsetCurve.EvaluatePoint(domain.Max, out lEndPoint);
                // A B-spline representation is requested for the line, and it is then given this
                // curve's natural interval.
                IwCurve.CreateLineSegment(
                                /* dimension */ 3,
                                /* bTryBSplineRep */ true,
                                lStartPoint,
                                lEndPoint,
                                out rpCurve);
                IwAssert.NotNull(rpCurve);
                IwExtent1d lCurvatureInterval = NaturalInterval;
                rpCurve.EditParameterization(lCurvatureInterval);
                return;
            }
            
            IwExtent1d lExtent1d;

            // Curve cannot be made smooth
            lExtent1d = NaturalInterval;
            // A curve that is neither an arc nor a line is replaced by a Hermite approximation of
            // the exact offset curve over the full natural interval.
            IwOffsetCurve lOffsetCurve = new IwOffsetCurve(
                        /* dimension */ 3, this, lExtent1d, crOffsetPlaneNormal, dOffsetDistance);

            IwBSplineCurve lspReturnCurve;
            IwTArray<double> laInterestingParameters = new IwTArray<double>();
            // Only the two domain ends are passed as interesting parameters.
            laInterestingParameters.Add(lExtent1d.Min);
            laInterestingParameters.Add(lExtent1d.Max);
            // The achieved tolerance is returned in ldResultantTol but is not checked here.
            lOffsetCurve.ApproximateCurve(IwApproxAlgorithmType.Hermite,
                                    laInterestingParameters,
                                    d3DApproximationTol,
                                    out var ldResultantTol,
                                    out lspReturnCurve,
                                    false);
            rpCurve = lspReturnCurve;
        }

        /// <summary>
        /// A curve counts as exactly degenerate only when IsDegenerate is true and it has more than
        /// two control points; a degenerate two-point curve does not qualify.
        /// </summary>
        private static bool IsExactDegenerateCurve(IwBSplineCurve curve)
        {
            bool bExactDegenerate = false;
            bool bDegenerate = curve.IsDegenerate();
            int lNumCtrlPts = curve.NurbsCurve.NumberControlPoints;
            if (bDegenerate && (lNumCtrlPts > 2))
            {
                bExactDegenerate = true;
            }
            return bExactDegenerate;
        }
        
        /// <include file="Documentation\ExtractedXML\IwBSplineCurve.xml" path="Ignore documentation for this file[@path='CreateSyncronizeCurve']/*" />
        public void CreateSyncronizeCurve(IwTArray<Double> crNewIntervals,
                                  IwTArray<Double> crOldIntervals,
                                  Double dKnotSnapTolerance,
                                  Int32 lNumReapproxControlPoints,
                                  Int32 lDerivativePreservation,
                                  out IwBSplineCurve rpSyncronizedCurve)
        {
            rpSyncronizedCurve = null;

            // Check to see if this is a degenerate curve. An exact degenerate curve can not be trimmed.
            if (IsExactDegenerateCurve(this))
            {
                // An exactly degenerate curve is returned as a plain copy because it cannot be
                // trimmed.
                rpSyncronizedCurve = new IwBSplineCurve(this);
                return;
            }

            // The old and new interval lists must have the same length, since value i of one is
            // mapped to value i of the other.
            if (crNewIntervals.Size != crOldIntervals.Size)
            {
                IwAssert.Fails();
            }
            IwTArray<IwBSplineCurve> pipieceCurves = new IwTArray<IwBSplineCurve>(16);
            IwTArray<Double> knots = new IwTArray<Double>(32);
            // knots is a working copy of the old interval boundaries, so snapping below does not
            // change the caller's array.
            int oldKnotsAppended = knots.Append(crOldIntervals);
            IwTArray<Double> zipUpKnots = new IwTArray<Double>(32);
            // This curve's own knots are the snap targets.
            this.GetKnots(zipUpKnots);

            // Snap points.
            for (int parametersLoop = 0; parametersLoop < knots.Size; parametersLoop++)
            {
                // Each boundary snaps to the first curve knot found within dKnotSnapTolerance, in
                // knot order, and then stops searching, so small gaps between a boundary and a
                // real knot are closed before trimming.
                for (int snapLoop = 0; snapLoop < zipUpKnots.Size; snapLoop++)
                {
                    // A tolerance of zero or less matches nothing, and the boundaries keep their
                    // values.
                    if (Math.Abs(zipUpKnots[snapLoop] - knots[parametersLoop]) < dKnotSnapTolerance)
                    {
                        knots[parametersLoop] = zipUpKnots[snapLoop];
                        break;
                    }
                }
            }

            // Make the curve fit into the first interval with the number of points.
            for (int intervalLoop = 1; intervalLoop < crNewIntervals.Size; intervalLoop++)
            {
                // The extent starts at the previous boundary and AddValue widens it to the current
                // one, so it is ordered whether the boundaries rise or fall.
                IwExtent1d lExt = new IwExtent1d(knots[intervalLoop - 1], knots[intervalLoop - 1]);
                lExt.AddValue(knots[intervalLoop]);

                bool reverseParam = false;
                // A falling boundary pair means this piece must run backwards after trimming.
                if (knots[intervalLoop] < knots[intervalLoop - 1])
                {
                    reverseParam = true;
                }
                // Intervals shorter than 1e-12 produce no piece, so repeated boundaries are
                // dropped from the joined result.
                if (lExt.Length >= 1e-12)
                {
                    // Each piece is trimmed from its own copy, leaving this curve unchanged.
                    IwBSplineCurve tempCurve = new IwBSplineCurve(this);

                    tempCurve.Trim(ref lExt);

                    if (reverseParam)
                    {
                        // Reversing over the trimmed extent flips the direction while keeping the
                        // same parameter range.
                        tempCurve.ReverseParameterization(lExt, ref lExt);
                    }
                    // Re-approximation runs only when more than three control points are
                    // requested; with 3 or fewer the trimmed piece is kept as is.
                    if (lNumReapproxControlPoints > 3)
                    {
                        int li;
                        // This is the number of points used in the reconstruction
                        if (lNumReapproxControlPoints < 20)
                        {
                            // More sample points are taken per control point for small counts: 10
                            // control points give 1000 points, 50 give 1000, 200 give 2000.
                            li = lNumReapproxControlPoints * 100;
                        }
                        else if (lNumReapproxControlPoints < 100)
                        {
                            li = lNumReapproxControlPoints * 20;
                        }
                        else
                        {
                            li = lNumReapproxControlPoints * 10;
                        }
                        // The piece is rebuilt as a non-periodic degree 3 curve with the requested
                        // control point count, fitted to li uniformly parameterised points and
                        // keeping lDerivativePreservation derivatives.
                        tempCurve.CurveReconstruction(IwCurveReconstructionType.ApproximatePoints,
                                                      lDerivativePreservation,
                                                      /* bIsPeriodic */ false,
                                                      li,
                                                      0.0,
                                                      0.0,
                                                      0.0,
                                                      3,
                                                      lNumReapproxControlPoints,
                                                      IwCurveParameterizationType.Uniform,
                                                      out var pApprox);
                        // If reconstruction yields no curve, the trimmed piece is kept.
                        if (pApprox != null)
                        {
                            tempCurve = pApprox;
                        }
                    }
                    // Each piece is re-parameterised onto its new interval, so consecutive pieces
                    // meet in parameter where the new boundaries meet.
                    IwExtent1d minMaxEnd = new IwExtent1d(crNewIntervals[intervalLoop - 1],
                                                          crNewIntervals[intervalLoop]);
                    tempCurve.EditParameterization(minMaxEnd);
                    pipieceCurves.Add(tempCurve);
                }
            }
            // The pieces are joined in interval order into one curve.
            CreateByJoining(pipieceCurves, null, out rpSyncronizedCurve);

            // The joined curve must pass every validity check, otherwise the assertion fails.
            if (!rpSyncronizedCurve.PassesValidityCheck(IwValidityCheckType.CheckAll, out IwValidityCheckType eResult))
            {
                IwAssert.Fails();
            }
        }
        
        /// <include file="Documentation\ExtractedXML\IwBSplineCurve.xml" path="Ignore documentation for this file[@path='CreateRefinedHermiteOffsetCurve']/*" />
        public static void CreateRefinedHermiteOffsetCurve(IwBSplineCurve baseCurve,
                                                   IwBSplineCurve offsetGuide,
                                                   Double offsetDistance,
                                                   Double distanceTol,
                                                   Double angleTolDeg,
                                                   out IwBSplineCurve offset)
        {
            offset = null;

            // The guided offset curve covers the base curve's whole natural interval at the given
            // offset distance.
            IwOffsetCurveWithGuide giveBirthToACurve = new IwOffsetCurveWithGuide(
                        3, baseCurve, baseCurve.NaturalInterval, offsetGuide, offsetDistance);
            IwTArray<Double> parameters = new IwTArray<Double>();
            // The base curve's knots become the interesting parameters, so the Hermite
            // approximation samples at each knot of the base curve.
            baseCurve.GetKnots(parameters);
            // The achieved tolerance is returned in onBirth and not checked here.
            giveBirthToACurve.ApproximateCurve(IwApproxAlgorithmType.Hermite, parameters, distanceTol, out double onBirth, out offset, false);
        }
        
        /// <include file="Documentation\ExtractedXML\IwBSplineCurve.xml" path="Ignore documentation for this file[@path='DampenKnotSpacing']/*" />
        public void DampenKnotSpacing(double dMaximumDeltaFactor, int lMultiplicityOfNewKnots)
        {
            // Inserting knots invalidates any cached knot classification, so it is reset to
            // unspecified first.
            m_eKnotType = IwKnotType.UnspecifiedKnots;
            IwTArray<Double> newKnots = new IwTArray<Double>();

            IwTArray<Double> lKnots = new IwTArray<Double>();
            this.GetKnots(lKnots);

            // The utility reads the current knots and returns only the knots to add, inserted with
            // the given multiplicity.
            IwGeometryUtilities.DampenKnots(dMaximumDeltaFactor, lMultiplicityOfNewKnots, lKnots, newKnots);
            // When the spacing already meets the factor, no knots are returned and the curve is
            // left unchanged.
            if (newKnots.Size > 0)
            {
                InsertKnots(newKnots);
            }
        }

        /// <include file="Documentation\ExtractedXML\IwBSplineCurve.xml" path="Ignore documentation for this file[@path='DegreeElevate']/*" />
        public void DegreeElevate(Int32 lNewDegree)
        {
            // Lowering the degree is not supported here and fails the assertion; DegreeReduction
            // does that.
            if (lNewDegree < this.Degree)
            {
                IwAssert.Fails();
            }
            // An unchanged degree returns before the notifications and before the knot type is
            // reset.
            if (lNewDegree == this.Degree)
            {
                return;
            }
            m_eKnotType = IwKnotType.UnspecifiedKnots;

            Notify(IwNotifyOperation.PreEditNotification, null, null);
            // The NURBS curve is raised by the difference, so going from degree 1 to 3 raises it
            // by 2.
            NurbsCurve.RaiseCurveDegree(lNewDegree - Degree);
            Notify(IwNotifyOperation.PostEditNotification, null, null);
        }
        
        /// <include file="Documentation\ExtractedXML\IwBSplineCurve.xml" path="Ignore documentation for this file[@path='DegreeReduction']/*" />
        public void DegreeReduction(Double maximumMovementAllowed = 1e+20)
        {
            Notify(IwNotifyOperation.PreEditNotification, null, null);
            // A single reduction is run on the wrapped curve, limited by maximumMovementAllowed;
            // the default 1e+20 leaves the movement practically unbounded.
            int k = NurbsCurve.ReduceCurveDegree(maximumMovementAllowed);
            Notify(IwNotifyOperation.PostEditNotification, null, null);
        }
        
        /// <summary>
        /// Sums point-to-point distances between two curves sampled at matching fractions of their
        /// own natural intervals, so curves with different parameter ranges can be compared.
        /// </summary>
        private static double SumSampledDistances(IwNurbsCurve crv1, IwNurbsCurve crv2, int numSamples)
        {
            double distance = 0.0;

            IwExtent1d ext1 = crv1.NaturalInterval;
            IwExtent1d ext2 = crv2.NaturalInterval;
            double start1 = ext1.Min;
            double start2 = ext2.Min;
            // Each curve's step is its own interval length divided by numSamples, so sample i lies
            // at fraction i / numSamples on both curves.
            double deltaT1 = ext1.Length / numSamples;
            double deltaT2 = ext2.Length / numSamples;
            // The loop includes both ends, so 20 samples give 21 evaluated pairs.
            for (int i = 0; i <= numSamples; i++)
            {
                double t1 = start1 + (deltaT1 * i);
                double t2 = start2 + (deltaT2 * i);
                IwVector3d pnt1, pnt2;
                crv1.EvaluateEuclideanPoint(t1, out pnt1);
                crv2.EvaluateEuclideanPoint(t2, out pnt2);
                double dist = pnt1.DistanceBetween(pnt2);
                distance += dist;
            }
            return distance;
        }
        
        /// <include file="Documentation\ExtractedXML\IwBSplineCurve.xml" path="Ignore documentation for this file[@path='DegreeReduction(2)']/*" />
        public void DegreeReduction(Double dTolerance, Boolean bMaxReduce)
        {
            // nrb is the current curve, kept as the reference every reduced candidate is measured
            // against.
            IwNurbsCurve nrb = NurbsCurve;
            // savePtr is reduced repeatedly, and returnPtr holds the last candidate accepted.
            IwNurbsCurve savePtr   = new IwNurbsCurve(nrb);
            IwNurbsCurve returnPtr = new IwNurbsCurve(savePtr);

            Boolean bDone = false;
            Int32 reductions = 0;
            // The loop ends through the break, at the first reduction whose sampled deviation from
            // the original is too large.
            while (!bDone)
            {
                // The deviation test compares the sum of 21 distances, not the largest one, with
                // dTolerance, which makes the bound stricter than a per-point test.
                Int32 deg = savePtr.ReduceCurveDegree(dTolerance);

                // Check again to see if we pathologically reduced the curve below tolerance
                if (SumSampledDistances(nrb, savePtr, 20) > dTolerance)
                {
                    break;
                }

                // A reduction is accepted only after the check; returnPtr is replaced with a copy
                // of it and the previous accepted copy is disposed.
                ++reductions;
                returnPtr.Dispose();
                returnPtr = new IwNurbsCurve(savePtr);
            }
            // The working copy always ends one rejected reduction past the accepted state and is
            // discarded.
            savePtr.Dispose();

            // With no accepted reduction, the curve keeps its original NURBS curve and no
            // notification is sent.
            if (reductions == 0)
            {
                returnPtr.Dispose();
                return;
            }

            // Don't get smart and try to free the curve without going through IwCurve. These are EXTREMELY bad again.
            IwNurbsCurve ptr = returnPtr;
            // The old NURBS curve is captured before the accepted copy is installed so it can be
            // disposed after the swap.
            returnPtr = NurbsCurve;
            // The accepted reduced curve becomes this curve's NURBS curve through
            // SetNurbCurvePointer.
            SetNurbCurvePointer(ptr, false);

            // Tell everyone that this curve has been modified.
            Notify(IwNotifyOperation.PostEditNotification, null, null);

            // Finally, just to keep everything in order, delete the returnPtr.
            returnPtr.Dispose();
        }
        
        /// <include file="Documentation\ExtractedXML\IwBSplineCurve.xml" path="Ignore documentation for this file[@path='EditEndPoint(3)']/*" />
        public override void EditEndPoint(IwVector3d crNewEndPoint, Boolean bEditStartPoint, double? pdOptWeight)
        {
            // The end point is changed between pre-edit and post-edit notifications so listeners
            // see one edit.
            Notify(IwNotifyOperation.PreEditNotification, null, null);

            // Without a supplied weight the end control point gets weight 1.0.
            if (pdOptWeight.HasValue)
            {
                NurbsCurve.SetEndControlPoint(crNewEndPoint, bEditStartPoint, pdOptWeight.Value);
            }
            else
            {
                NurbsCurve.SetEndControlPoint(crNewEndPoint, bEditStartPoint, 1.0);
            }
            Notify(IwNotifyOperation.PostEditNotification, null, null);
        }

        /// <include file="Documentation\ExtractedXML\IwBSplineCurve.xml" path="Ignore documentation for this file[@path='EditEndPoint(2)']/*" />
        public override void EditEndPoint(IwVector3d crNewEndPoint,
                                          Boolean bEditStartPoint)
        {
            // Passing null selects the default weight of 1.0 in the three-argument overload.
            this.EditEndPoint(crNewEndPoint, bEditStartPoint, null);
        }

        /// <include file="Documentation\ExtractedXML\IwBSplineCurve.xml" path="Ignore documentation for this file[@path='EditParameterization']/*" />
        public override void EditParameterization(IwExtent1d crNewParameterization)
        {
            // The current interval is read before any change so it can be compared with the
            // requested one.
            IwExtent1d curve = NaturalInterval;

            // Performance enhancement for large bspline data sets. 
            // If the requested interval is the same as the current one, don't do anything.
            if (IwMath.AreSame(curve.Min, crNewParameterization.Min))
            {
                // When both ends already match, the method returns without notifications or
                // changes.
                if (IwMath.AreSame(curve.Max, crNewParameterization.Max))
                {
                    return;
                }
            }
            Notify(IwNotifyOperation.PreEditNotification, null, null);

            // Scaling the domain maps the old parameter range onto the new one without moving the
            // shape.
            NurbsCurve.ScaleCurveDomain(crNewParameterization);

            Notify(IwNotifyOperation.PostEditNotification, null, null);
        }

        /// <include file="Documentation\ExtractedXML\IwBSplineCurve.xml" path="Ignore documentation for this file[@path='Evaluate1st']/*" />
        public override void Evaluate1st(
            Double dParameter,
            Boolean bFromLeft,
            out IwVector3d point,
            out IwVector3d firstDerivative)
        {
            // The buffer holds the point at index 0 and the first derivative at index 1, matching
            // a request for one derivative.
            if (m_derivativeBuffer == null) m_derivativeBuffer = new IwVector3d[2];
            // bFromLeft selects the side of the parameter used for evaluation.
            m_nurbsCurve.EvaluateDerivatives(dParameter, 1, bFromLeft, m_derivativeBuffer);
            point = m_derivativeBuffer[0];
            firstDerivative = m_derivativeBuffer[1];
        }

        /// <include file="Documentation\ExtractedXML\IwBSplineCurve.xml" path="Ignore documentation for this file[@path='EvaluateDeBoor']/*" />
        public void EvaluateDeBoor(
              Double parameter,
              int numDerivatives, 
              Boolean bFromLeft,
              out int startPoint, 
              out int count,
              IwTArray<Double> deBoorDeriv0,
              IwTArray<Double> deBoorDeriv1,
              IwTArray<Double> deBoorDeriv2
)
        {
           // Start fresh with the arrays in case of previous contents.
           deBoorDeriv0.ReSet();
           deBoorDeriv1.ReSet();
           deBoorDeriv2.ReSet();
     
            // The basis rows are allocated once per instance as 7 rows of 32 values and reused on
            // later calls.
            if (m_basisDerivativeBuffer == null)
            {
                m_basisDerivativeBuffer = new double[7][];
                for (int i = 0; i < 7; i++) m_basisDerivativeBuffer[i] = new double[32];
            }
            double[][] derivArrays = m_basisDerivativeBuffer;
            int offset;
           // The call fills the basis values and their derivatives into derivArrays and returns
           // offset, from which the index of the first control point is derived below.
           m_nurbsCurve.EvaluateBasisDerivatives(parameter, bFromLeft, numDerivatives, derivArrays, out offset);

           int lDegree = m_nurbsCurve.Degree;
           // The first affected control point is offset minus the degree; it can come out
           // negative, which the clipping below handles.
           startPoint = offset - lDegree;


           // A degree-p curve has p + 1 non-zero basis functions at a parameter.
           count = lDegree + 1;

           int startPointer = 0;

           // Adjust count and startPoint to be the real returned values.
           if (startPoint < 0)
           {
              // A negative start is clipped to 0, and the basis entries before it become zero
              // padding. Degree 3 with offset 2 gives startPoint -1, so startPointer is 1, count
              // is 3 and startPoint is 0.
              startPointer = - startPoint;
              count += startPoint;
              startPoint = 0;
           }
           // The count is also clipped at the end; with 6 control points, degree 3 and startPoint
           // 4, count becomes 2.
           if (startPoint + count > m_nurbsCurve.NumberControlPoints)
           {
              count = m_nurbsCurve.NumberControlPoints - startPoint;
           }

           // Copy over the deriv arrays from the NurbsCurve that were on the control points of the curve.

           for (int i = 0; i <= lDegree; i++)
           {
              // The first startPointer positions receive zeros in all three arrays, whatever
              // numDerivatives is.
              if (i < startPointer)
              {
                 deBoorDeriv0.Add(0);
                 deBoorDeriv1.Add(0);
                 deBoorDeriv2.Add(0);
              }
              else if (i < count)
              {
                 // Entries are copied while i is below count. In the degree-3 example, i = 0 is
                 // padded, i = 1 and 2 are copied, and i = 3 adds nothing, giving 3 entries.
                 deBoorDeriv0.Add(derivArrays[0][i]);
                 if (numDerivatives >= 1) deBoorDeriv1.Add(derivArrays[1][i]);
                 if (numDerivatives >= 2) deBoorDeriv2.Add(derivArrays[2][i]);
              }
           }
     }

       public void Evaluate_New(
            Double dParameter,
            int lNumDerivatives,
            Boolean bFromLeft,
            IwVector3d[] aPointAndDerivatives)
       {
            // With no wrapped curve this version returns silently and leaves the array unchanged.
            if (m_nurbsCurve != null)
            {
                m_nurbsCurve.EvaluateDerivatives(dParameter, lNumDerivatives, bFromLeft, aPointAndDerivatives);
            }
        }

        /// <include file="Documentation\ExtractedXML\IwBSplineCurve.xml" path="Ignore documentation for this file[@path='Evaluate']/*" />
        public override void Evaluate(
            Double dParameter,
            Int32 lNumDerivatives,
            Boolean bFromLeft,
            IwVector3d[] aPointAndDerivatives)
        {
            // The array holds the point followed by each derivative, so it needs at least
            // lNumDerivatives + 1 entries.
            m_nurbsCurve.EvaluateDerivatives(dParameter, lNumDerivatives, bFromLeft, aPointAndDerivatives);
        }
        
        /// <include file="Documentation\ExtractedXML\IwBSplineCurve.xml" path="Ignore documentation for this file[@path='EvaluatePoint']/*" />
        public override void EvaluatePoint(Double dParameter, out IwVector3d rPoint)
        {
            if (m_nurbsCurve != null)
            {
                // Without weights the curve is polynomial and is evaluated directly.
                if (m_nurbsCurve.Weights is null)
                {
                    m_nurbsCurve.EvaluatePoint(dParameter, out rPoint);
                }
                else
                {
                    // Weighted curves use the Euclidean evaluation, which divides the homogeneous
                    // point by its weight.
                    m_nurbsCurve.EvaluateEuclideanPoint(dParameter, out rPoint);
                }
            }
            else
            {
                // A curve with no NURBS data yields a zero vector after the assertion fails.
                rPoint = new IwVector3d();
                IwAssert.Fails();
            }
        }
        
        /// <include file="Documentation\ExtractedXML\IwBSplineCurve.xml" path="Ignore documentation for this file[@path='FixUVPeriodicJumps']/*" />
        public void FixUVPeriodicJumps(
            IwExtent2d crSurfaceUVDomain,
            IwSrfParamType ePeriodicDirection,
            out bool rbFixesMade)
        {
            rbFixesMade = false;
            double a, b;
            // The period is the surface domain's width in the chosen direction; any value other
            // than U takes the V range.
            if (ePeriodicDirection == IwSrfParamType.UDirection)
            {
                a = crSurfaceUVDomain.Min.x;
                b = crSurfaceUVDomain.Max.x;
            }
            else
            {
                a = crSurfaceUVDomain.Min.y;
                b = crSurfaceUVDomain.Max.y;
            }
            // The period is the full span of the parameter domain in that direction.
            double ldPeriodicLength = b - a;

            int lNumCtrlPts = NumberControlPoints;
            // Curves with fewer than three control points are left unchanged.
            if (lNumCtrlPts < 3)
                return;

            // The offset accumulates whole periods across the loop, so each later control point is
            // moved along with the earlier fixes.
            IwVector3d xOffset = new IwVector3d(0.0, 0.0, 0.0);
            for (int i = 1; i < lNumCtrlPts; i++)
            {
                IwVector3d lFirsttControlPoint = new IwVector3d();
                double ldFirstWeight;
                IwControlPointFormType eFormType = IwControlPointFormType.NonRational;
                if (IsRational)
                {
                    eFormType = IwControlPointFormType.EuclidianRational;
                }

                // The first point of each pair is read from the curve after the previous step may
                // have rewritten it, so it already carries any earlier shift.
                GetControlPoint(eFormType, i - 1, ref lFirsttControlPoint, out ldFirstWeight);
                IwVector3d lSecondControlPoint = new IwVector3d();
                GetControlPoint(eFormType, i, ref lSecondControlPoint, out double ldSecondWeight);

                // Adding the accumulated offset before measuring keeps the second point in the
                // same period as the first.
                lSecondControlPoint += xOffset;
                if (ePeriodicDirection == IwSrfParamType.UDirection)
                {
                    double ldDeltaX = lSecondControlPoint.x - lFirsttControlPoint.x;
                    // A step larger than 0.85 of the period is taken as a wrap across the seam.
                    // With period 1, a first x of 0.05 and a second x of 0.95, the delta 0.9
                    // shifts the second point by -1 to -0.05.
                    while (ldDeltaX > 0.85 * ldPeriodicLength)
                    {
                        rbFixesMade = true;
                        xOffset.x -= ldPeriodicLength;
                        lSecondControlPoint.x -= ldPeriodicLength;
                        ldDeltaX = lSecondControlPoint.x - lFirsttControlPoint.x;
                    }
                    // The reverse wrap: a first x of 0.95 and a second x of 0.05 give delta -0.9,
                    // so the second point moves to 1.05 and the offset becomes +1.
                    while (ldDeltaX < -0.85 * ldPeriodicLength)
                    {
                        rbFixesMade = true;
                        xOffset.x += ldPeriodicLength;
                        lSecondControlPoint.x += ldPeriodicLength;
                        ldDeltaX = lSecondControlPoint.x - lFirsttControlPoint.x;
                    }
                }
                // The V direction applies the same rule to the y coordinate.
                if (ePeriodicDirection == IwSrfParamType.VDirection)
                {
                    double ldDeltaY = lSecondControlPoint.y - lFirsttControlPoint.y;
                    while (ldDeltaY > 0.85 * ldPeriodicLength)
                    {
                        rbFixesMade = true;
                        xOffset.y -= ldPeriodicLength;
                        lSecondControlPoint.y -= ldPeriodicLength;
                        ldDeltaY = lSecondControlPoint.y - lFirsttControlPoint.y;
                    }
                    while (ldDeltaY < -0.85 * ldPeriodicLength)
                    {
                        rbFixesMade = true;
                        xOffset.y += ldPeriodicLength;
                        lSecondControlPoint.y += ldPeriodicLength;
                        ldDeltaY = lSecondControlPoint.y - lFirsttControlPoint.y;
                    }
                }
                // Once any fix has been made, every following control point is rewritten with the
                // accumulated offset, keeping its weight.
                if (rbFixesMade)
                {
                    // Update the second control point.
                    SetControlPoint(eFormType, i, lSecondControlPoint, ldSecondWeight);
                }
            }
        }
        
        /// <include file="Documentation\ExtractedXML\IwBSplineCurve.xml" path="Ignore documentation for this file[@path='FixupKnotVector(1)']/*" />
        public void FixupKnotVector(Double dTolerance)
        {
            // Merging knots changes the knot vector, so the cached knot classification is reset.
            m_eKnotType = IwKnotType.UnspecifiedKnots;
            // Knots closer than dTolerance are merged by the wrapped NURBS curve.
            NurbsCurve.MergeCloseKnots(dTolerance);
        }

        /// <include file="Documentation\ExtractedXML\IwBSplineCurve.xml" path="Ignore documentation for this file[@path='Evaluate1stApprox']/*" />
        public override void Evaluate1stApprox(double dParameter, bool bFromLeft, out IwVector3d point, out IwVector3d firstDerivative)
        {
            // The approximate form returns the exact first derivative from Evaluate1st.
            Evaluate1st(dParameter, bFromLeft, out point, out firstDerivative);
        }
        #endregion
        #endregion
    }
}
