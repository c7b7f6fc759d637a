/*
 * Represents a straight line or segment as a point at parameter zero plus a unit direction and a
 * scale factor, so a parameter t maps to LinePoint + t * Scale * LineVector inside an analytic
 * interval. The evaluation methods share that formula, and bounding boxes, length, knots,
 * tessellation and NURBS conversion work from the points at the two interval ends. Edit methods
 * rewrite the point, vector, scale and interval together so that positions and parameters stay
 * consistent, and several of them raise a pre-edit notification before changing state.
 * Point-projection and intersection solvers fill an IwSolutionArray, and line-ellipse intersection
 * is handed to the ellipse, with the solution indices swapped afterwards.
 */
using Teltazo.SolidsSharp.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Teltazo.SolidsSharp.Curve
{
    /// <summary>
    /// Analytic curve class that represents all lines in 2D or 3D.<br>
    /// The line is represented by a point and a constant vector.         <br>  <br>
    /// It is both analytic which means that it's functions are differentiable    <br> 
    /// but also NURBS which means that it also has all of the NURBS representation<br>
    /// and computational functionality.                          <br>  <br>
    /// You may construct IwLine objects using the IwLine constructors           <br>
    /// or by constructing a line segment with a start and end point.       <br>  <br>
    /// The parameterization for a line is in length units            <br>  <br>
    /// </summary>
    [Serializable]
    public class IwLine : IwAnalyticCurve
    {
        /// <summary>
        /// Member data.
        /// </summary>
        private IwVector3d m_vLinePoint;
        /// <summary>
        /// Unit direction when built by the first constructor; the internal constructor stores
        /// whatever vector it is given.
        /// </summary>
        private IwVector3d m_vLineVector;
        /// <summary>
        /// Multiplies a parameter value to give distance along the line, so that t = 1 moves Scale
        /// units from the line point.
        /// </summary>
        private double m_dScale;

        /// <summary>
        /// Constructor for a line by its point and vector.
        /// </summary>
        public IwLine(IwVector3d crLinePoint, IwVector3d crLineVector, int lDimension)
            : base(lDimension, crLinePoint, new IwVector3d(1.0, 0.0, 0.0), new IwVector3d(0.0, 1.0, 0.0))
        {
            // The wide default bounds stand for an unbounded line; IsBounded reports false only
            // when the interval still equals exactly these two values.
            m_vAnalInterval = new IwPeriodicExtent1d(-1.234567e+06,
                              1.234567e+06);

            // IwVector3d is a value type (it is used as a nullable), so unitizing this local copy
            // leaves the caller's vector unchanged.
            IwVector3d normalized = crLineVector;
            double length = normalized.Length();
            // A zero or near-zero vector has no direction, so this construction requires a length
            // above 1e-12.
            IwAssert.IsTrue(length > 1e-12);
            normalized.Unitize();
            // Keeping the original length as the scale means that EvaluatePoint(1) = crLinePoint +
            // crLineVector; for example, the vector (0,0,2) becomes unit (0,0,1) with scale 2.
            m_dScale = length;
            m_vLinePoint = crLinePoint;
            m_vLineVector = normalized;
        }

        /// <summary>
        /// Constructor for a line segment from crStartPoint to crEndPoint, parameterized in length
        /// units over [0, distance between the points].
        /// </summary>
        public IwLine(int lDimension, IwVector3d crStartPoint, IwVector3d crEndPoint)
            : this(crStartPoint, crEndPoint - crStartPoint, lDimension)
        {
            // The chained constructor set the scale to the distance between the points; moving
            // that distance into the interval and setting the scale to 1 makes the parameter equal
            // to distance from the start. For example, (0,0,0) to (3,4,0) gives unit (0.6,0.8,0)
            // over [0,5], and t = 5 evaluates to (3,4,0).
            m_vAnalInterval = new IwPeriodicExtent1d(0.0, m_dScale);
            m_dScale = 1.0;
        }

        /// <summary>
        /// Internal constructor for a line by its point and vector and analytic interval.
        /// </summary>
        public IwLine(IwVector3d crLinePoint, IwVector3d crLineVector, IwExtent1d crInterval,
                      double dScale, int lDimension = 3)
            : base(lDimension, crLinePoint, new IwVector3d(1.0, 0.0, 0.0), new IwVector3d(0.0, 1.0, 0.0))
        {
            // Unlike the other constructors, this one neither unitizes the vector nor checks its
            // length, so the caller supplies a consistent vector and scale.
            m_vAnalInterval = new IwPeriodicExtent1d(crInterval.Min, crInterval.Max);
            m_dScale = dScale;

            m_vLinePoint = crLinePoint;
            m_vLineVector = crLineVector;
        }

        /// <summary>
        /// Used by Copy to duplicate the line together with the base-class state.
        /// </summary>
        private IwLine(IwLine a)
            : base(a)
        {
            m_vLinePoint = a.m_vLinePoint;
            m_vLineVector = a.m_vLineVector;
            m_vAnalInterval = a.m_vAnalInterval;
            m_dScale = a.m_dScale;
        }

        /// <summary>
        /// Replaces the analytic interval with the requested STEP interval unless the two already
        /// contain each other, which means they are equal, so an unchanged interval raises no
        /// notification.
        /// </summary>
        public override void AdjustSTEPInterval(IwExtent1d crNewSTEPInterval)
        {
            IwPeriodicExtent1d ClampedInterval = new IwPeriodicExtent1d(crNewSTEPInterval.Min,
                                                                        crNewSTEPInterval.Max);
            if (!(ClampedInterval.IsContainedBy(AnalyticInterval) && AnalyticInterval.IsContainedBy(ClampedInterval)))
            {
                m_vAnalInterval = ClampedInterval;
                // Changes analytic interval only since NURBS interval is nonstandard.
                Notify(IwNotifyOperation.PreEditNotification, null, null);
            }
        }

        /// <summary>
        /// A line has no curvature, so the distance between the points at the interval ends is the
        /// exact length, and the sample count plays no part.
        /// </summary>
        public override double ApproximateLength(IwExtent1d crInterval, int lNumberOfSamplePoints = 20)
        {
            IwVector3d point;
            EvaluatePoint(crInterval.Min, out point);
            IwVector3d point_1;
            EvaluatePoint(crInterval.Max, out point_1);
            return point.DistanceBetween(point_1);
        }

        /// <summary>
        /// Only the z parts of the point and the vector are cleared; the interval and the scale
        /// stay as they are.
        /// </summary>
        public override void ConvertTo2D()
        {
            if ((Dimension != 2))
            {
                Dimension = 2;
                m_vLinePoint.z = 0.0;
                m_vLineVector.z = 0.0;
            }
        }

        /// <summary>
        /// Only the dimension changes, so a line that was flattened by ConvertTo2D keeps z = 0.
        /// </summary>
        public override void ConvertTo3D()
        {
            if ((Dimension != 3))
            {
                Dimension = 3;
            }
        }

        /// <summary>
        /// Returns an independent IwLine with the same point, vector, scale and interval.
        /// </summary>
        public override void Copy(out IwCurve rpNewCurve)
        {
            IwLine curve = new IwLine(this);
            rpNewCurve = curve;
        }

        /// <summary>
        /// Produces the same geometry as the segment constructor but with a different
        /// parameterization: the interval is [0,1] and the scale is the distance between the
        /// points. For (0,0,0) to (3,4,0), the scale is 5 and t = 1 evaluates to (3,4,0). When the
        /// points lie within 1e-12 of each other, the out value is null, so the caller must check
        /// for null.
        /// </summary>
        public static void CreateLineSegment(int lDimensionOfResult, IwVector3d crStartPoint,
                                             IwVector3d crEndPoint, out IwLine rpNewLine)
        {
            IwVector3d lineDirection = (crEndPoint - crStartPoint);
            double d = lineDirection.Length();
            if ((d > 1e-12))
            {
                lineDirection.Unitize();
                IwExtent1d dInterval = new IwExtent1d(0.0, 1.0);
                rpNewLine = new IwLine(crStartPoint, lineDirection, dInterval, d, lDimensionOfResult);
            }
            else
            {
                rpNewLine = null;
            }
        }

        public static void CreateCanonical(IwVector3d crLinePoint, IwVector3d crLineVector,
                                           out IwLine rpNewLine)
        {
            // Always builds a 2D line over the unbounded default interval, with the vector's
            // length taken as the scale.
            rpNewLine = new IwLine(crLinePoint, crLineVector, 2);
        }

        /// <summary>
        /// A segment is the convex hull of its two end points, so adding just those two points
        /// gives the exact axis-aligned box.
        /// </summary>
        public override void CalculateBoundingBox(IwExtent1d crInterval, ref IwExtent3d pNormalBox)
        {
            IwVector3d startPoint;
            EvaluatePoint(crInterval.Min, out startPoint);
            IwVector3d endPoint;
            EvaluatePoint(crInterval.Max, out endPoint);
            pNormalBox.Init();
            pNormalBox.AddPoint3d(startPoint);
            pNormalBox.AddPoint3d(endPoint);
        }

        public override void CalculateBoundingBox(IwExtent1d crInterval, ref IwExtent3d pNormalBox,
                                         ref IwPseudoBox pPseudoBox)
        {
            IwVector3d startPoint;
            EvaluatePoint(crInterval.Min, out startPoint);
            IwVector3d endPoint;
            EvaluatePoint(crInterval.Max, out endPoint);
            // The pseudo box receives a basis aligned with the segment only when the segment has
            // nonzero length; a zero-length segment keeps the basis that Init leaves.
            IwVector3d segmentVector = (endPoint - startPoint);
            double lenSq = segmentVector.LengthSquared();
            pPseudoBox.Init();
            if (!IwMath.IsZero(lenSq))
            {
                IwVector3d outir;
                IwVector3d outir0;
                IwVector3d outir1;
                segmentVector.MakeUnitOrthoVectors(null, out outir, out outir0, out outir1);
                pPseudoBox.SetBasis(outir, outir0, outir1);
            }
            pNormalBox.Init();
            pNormalBox.AddPoint3d(startPoint);
            pNormalBox.AddPoint3d(endPoint);
            pPseudoBox.AddPoint3d(startPoint);
            pPseudoBox.AddPoint3d(endPoint);
        }

        /// <summary>
        /// A null interval means the whole analytic interval. SetMinMax with the start point twice
        /// starts a box of zero size at the start, and adding the end point then completes it.
        /// </summary>
        public void CalculateBoundingBoxFast(
           IwExtent1d? cpInterval,
           ref IwExtent3d rNormalBox)
        {
            IwVector3d outir, outir0;

            if (cpInterval != null)
            {
                EvaluatePoint(cpInterval.Value.Min, out outir);
                EvaluatePoint(cpInterval.Value.Max, out outir0);
            }
            else
            {
                EvaluatePoint(m_vAnalInterval.Min, out outir);
                EvaluatePoint(m_vAnalInterval.Max, out outir0);
            }
            rNormalBox.SetMinMax(outir, outir);
            rNormalBox.AddPoint3d(outir0);
        }

        /// <summary>
        /// Reports two knot entries, for the segment's two ends, and gives MathContinuity1And2 as
        /// the smallest continuity inside the curve, since a line is smooth between its ends.
        /// </summary>
        public override void CalculateContinuities(out IwContinuityType reMinContinuityInCurve, IwTArray<IwContinuityType> rContinuitiesAtKnots)
        {
            rContinuitiesAtKnots.SetSize(2);
            rContinuitiesAtKnots[0] = IwContinuityType.Discontinuous;
            rContinuitiesAtKnots[1] = IwContinuityType.Discontinuous;
            reMinContinuityInCurve = IwContinuityType.MathContinuity1And2;
        }

        /// <summary>
        /// Copies the base-class state first and then the three line fields.
        /// </summary>
        public void CopyTo(IwLine result)
        {
            base.CopyTo(result);
            result.m_vLinePoint = m_vLinePoint;
            result.m_vLineVector = m_vLineVector;
            result.m_dScale = m_dScale;
        }

        /// <summary>
        /// The result is a copy trimmed to crInterval. Trim takes its argument by reference, so a
        /// local copy is passed and the caller's interval stays unchanged.
        /// </summary>
        public override void CreateAnalyticCurve(
            IwExtent1d crInterval,
            out IwCurve rpNewAnalyticCurve)
        {
            Copy(out rpNewAnalyticCurve);
            IwExtent1d trim = crInterval;
            rpNewAnalyticCurve.Trim(ref trim);
        }

        /// <summary>
        /// Any previous solutions are cleared. The method returns true in every path, and it
        /// reports a miss by adding no solution rather than through its return value.
        /// </summary>
        public override bool DropPointFast(
            IwExtent1d crInterval,
            IwSolverOperationType eSolverOperation,
            IwVector3d crTestPoint,
            IwVector3d? cpOptInteriorPointingVector,
            double dDistanceTolerance,
            double? cpdOptTargetDistance,
            IwSolutionRequestedType eSolutionRequested,
            IwSolutionArray rSolutions)
        {
            rSolutions.ReSet();

            IwSolution solution;
            // RayFire needs cpOptInteriorPointingVector as the ray direction, because reading
            // Value on a null nullable throws.
            if (eSolverOperation == IwSolverOperationType.RayFire)
            {
                double param;
                double rayParam;
                IwVector3d vector = m_vLineVector * m_dScale;
                bool solved = IwGeometryUtilities.LineLineClosestPoint(m_vLinePoint, vector, crTestPoint, cpOptInteriorPointingVector.Value, out param, out rayParam);
                // A closest point behind the ray origin is moved onto the origin, so only the
                // forward half of the ray counts.
                if (rayParam < 0.0)
                {
                    rayParam = 0.0;
                }
                // The line parameter is clamped to the analytic interval, so the solver tests the
                // bounded segment rather than the infinite line.
                param = m_vAnalInterval.ClampValue(param);
                IwVector3d point;
                EvaluatePoint(param, out point);
                IwVector3d point2 = crTestPoint + rayParam * cpOptInteriorPointingVector.Value;
                // Squared distances are compared so no square root is needed, and a miss beyond
                // the tolerance leaves the solution array empty.
                if (point.DistanceBetweenSquared(point2) > dDistanceTolerance * dDistanceTolerance)
                {
                    return true;
                }
                solution = new IwSolution();
                solution.m_eSolutionType = IwSolutionType.SingleValue;
                solution.m_lNumObjects = 1;
                solution.m_apObjects[0] = this;
                solution.m_apNodes[0] = null;
                solution.m_lNumVariables = 1;
                // For a ray hit, the solution value is the ray parameter and the single variable
                // is the parameter on this line.
                solution.m_vStart.m_dSolutionValue = rayParam;
                solution.m_vStart[0] = param;
                rSolutions.Add(solution);
            }
            else
            {
                // Apart from RayFire, only Minimize and Normalize are supported; any other
                // operation triggers an assertion.
                if (eSolverOperation != IwSolverOperationType.Minimize && eSolverOperation != IwSolverOperationType.Normalize)
                {
                    IwAssert.Fails();
                }
                solution = new IwSolution();
                solution.m_eSolutionType = IwSolutionType.SingleValue;
                solution.m_lNumObjects = 1;
                solution.m_apObjects[0] = this;
                solution.m_apNodes[0] = null;
                solution.m_lNumVariables = 1;
                IwVector3d point3;
                EvaluatePoint(crInterval.Min, out point3);
                IwVector3d point4;
                EvaluatePoint(crInterval.Max, out point4);
                double segmentDistance;
                double segmentFraction;
                // The segment is taken between the points at crInterval's ends, and the fraction
                // returned (0 at Min, 1 at Max) is mapped back into crInterval to give the curve
                // parameter.
                IwGeometryUtilities.SegmentPointDistance(point3, point4, crTestPoint, out segmentDistance, out segmentFraction);
                if (eSolverOperation == IwSolverOperationType.Minimize)
                {
                    // With a target distance given, a nearest distance greater than target +
                    // tolerance yields no solution.
                    if (cpdOptTargetDistance.HasValue && segmentDistance > cpdOptTargetDistance.Value + dDistanceTolerance)
                    {
                        return true;
                    }
                    solution.m_vStart.m_dSolutionValue = segmentDistance;
                    solution.m_vStart[0] = crInterval.Evaluate(segmentFraction);
                    rSolutions.Add(solution);
                }
                else if (eSolverOperation == IwSolverOperationType.Normalize && segmentDistance <= dDistanceTolerance)
                {
                    solution.m_vStart.m_dSolutionValue = segmentDistance;
                    solution.m_vStart[0] = crInterval.Evaluate(segmentFraction);
                    rSolutions.Add(solution);
                }
            }
            return true;
        }

        /// <summary>
        /// GetEnds reads both ends before any field changes, so the end that is not being edited
        /// keeps its old position.
        /// </summary>
        public override void EditEndPoint(
            IwVector3d crNewEndPoint, bool bEditStartPoint, double? pdOptWeight)
        {
            IwVector3d startPoint;
            IwVector3d endPoint;
            GetEnds(out startPoint, out endPoint);
            if (bEditStartPoint)
            {
                startPoint = crNewEndPoint;
            }
            else
            {
                endPoint = crNewEndPoint;
            }
            // The analytic interval is kept, and the scale and line point are recomputed to fit
            // it. For example, with interval [1,3], a start of (0,0,0) and an end of (4,0,0), the
            // length is 4 and the scale is 4/2 = 2, and the line point is (0,0,0) - 1*(1,0,0)*2 =
            // (-2,0,0), so t = 1 gives (0,0,0) and t = 3 gives (4,0,0).
            IwExtent1d naturalInterval = new IwExtent1d(m_vAnalInterval.Min, m_vAnalInterval.Max);
            IwVector3d vector = endPoint - startPoint;
            double length = vector.Length();
            // Ends that coincide within 1e-12 would leave no direction, so this case triggers an
            // assertion and the line is left as it was.
            if (length < 1e-12)
            {
                IwAssert.Fails();
            }
            else
            {
                m_vLineVector = vector / length;
                m_dScale = length / naturalInterval.Length;
                m_vLinePoint = startPoint - (naturalInterval.Min * m_vLineVector * m_dScale);
                IwVector3d point;
                if (bEditStartPoint)
                {
                    EvaluatePoint(naturalInterval.Min, out point);
                }
                else
                {
                    EvaluatePoint(naturalInterval.Max, out point);
                }
                // Checks that the rebuilt line reproduces the requested end. The allowed error is
                // 1e-12 times the larger of 1 and 0.001 times the largest coordinate of the point
                // or of the line point, so coordinates around 1e6 allow about 1e-9.
                double deviation = point.DistanceBetween(crNewEndPoint);
                double pointMagnitude = point.MaxDimension;
                double linePointMagnitude = m_vLinePoint.MaxDimension;
                double toleranceScale = 0.001 * Math.Max(pointMagnitude, linePointMagnitude);
                if (toleranceScale < 1.0)
                {
                    toleranceScale = 1.0;
                }
                if (deviation > 1e-12 * toleranceScale)
                {
                    IwAssert.Fails();
                }
            }
        }

        /// <summary>
        /// The line point and the scaled vector describe the line with no interval, since LinePoint
        /// + t * vector gives the point at parameter t.
        /// </summary>
        public void GetCanonical(out IwVector3d rLinePoint, out IwVector3d rLineVector)
        {
            // The "line point" which corresponds to zero length.
            rLinePoint = m_vLinePoint;
            // Line vector is uniform for segment.
            rLineVector = (m_dScale * m_vLineVector);
        }

        /// <summary>
        /// A degree-1 segment has two distinct knots, each with multiplicity 2, which makes up the
        /// four knots that NumberNaturalKnots reports.
        /// </summary>
        public override void GetKnots(
           IwTArray<double> rKnots,
           IwTArray<int> pKnotMultiplicities)
        {
            rKnots.ReSet();
            rKnots.Add(m_vAnalInterval.Min);
            rKnots.Add(m_vAnalInterval.Max);
            if (pKnotMultiplicities != null)
            {
                pKnotMultiplicities.ReSet();
                pKnotMultiplicities.Add(2);
                pKnotMultiplicities.Add(2);
            }
        }

        /// <summary>
        /// Gives the same two distinct knots, at the interval ends, without their multiplicities.
        /// </summary>
        public override void GetKnots(IwTArray<double> rKnots)
        {
            rKnots.ReSet();
            rKnots.Add(m_vAnalInterval.Min);
            rKnots.Add(m_vAnalInterval.Max);
        }

        /// <summary>
        /// Both ends come from the analytic interval, not from any interval passed to other calls.
        /// </summary>
        public override void GetEnds(out IwVector3d rStartPoint, out IwVector3d rEndPoint)
        {
            EvaluatePoint(m_vAnalInterval.Min, out rStartPoint);
            EvaluatePoint(m_vAnalInterval.Max, out rEndPoint);
        }

        /// <summary>
        /// Property accessor for the line point.
        /// </summary>
        public IwVector3d LinePoint { get { return m_vLinePoint; } }

        /// <summary>
        /// Property accessor for the line vector.
        /// </summary>
        public IwVector3d LineVector { get { return m_vLineVector; } }

        /// <summary>
        /// Property accessor for the scale factor. <br/>
        /// The scale factor multiplies the natural parameterization giving line length units.
        /// </summary>
        public double Scale { get { return m_dScale; } }

        /// <summary>
        /// Property accessor for the degree of a NURBS line. <br/>
        /// This is read only and always equals 1 (one).  <br/>
        /// </summary>
        public override int Degree { get { return 1; } }

        /// <summary>
        /// Property accessor that returns the number of knots in this NURBS line.<br/>
        /// This is read only and always equals 4.  <br/>
        /// </summary>
        public override int NumberNaturalKnots { get { return 4; } }

        /// <summary>
        /// Builds a B-spline segment through the current ends and then reparameterizes it to
        /// NaturalInterval, so that equal parameters give equal points on both curves.
        /// </summary>
        public override IwBSplineCurve GetNURBS(bool bAnalytic)
        {
            IwBSplineCurve curve = null;
            IwVector3d startPoint;
            IwVector3d endPoint;
            GetEnds(out startPoint, out endPoint);
            IwBSplineCurve.CreateLineSegment(m_lDim, startPoint, endPoint, out curve);
            IwExtent1d uInterval = NaturalInterval;
            curve.EditParameterization(uInterval);
            return curve;
        }

        /// <summary>
        /// The mirror copy of the line is that of its NURBS form, over the same parameters.
        /// </summary>
        public override void CreateMirrorCurve(IwAxis2Placement crMirrorPlane, out IwCurve rpMirrorCurve)
        {
            // The mirror is built from a fresh NURBS copy, so the result is a B-spline rather than
            // an IwLine.
            GetNURBS(false).CreateMirrorCurve(crMirrorPlane, out rpMirrorCurve);
        }

        /// <summary>
        /// Supports Minimize, Maximize, Normalize and Intersect. The STEP interval is set to
        /// crInterval before any EvaluateSTEP call, so the evaluations that follow use that
        /// interval.
        /// </summary>
        public override void GlobalPointSolveSTEP(
            IwExtent1d crInterval,
            IwSolverOperationType eSolverOperation,
            IwVector3d crTestPoint,
            double dDistanceTolerance,
            double? cpdOptTargetDistance,
            IwVector3d[] cpOptVectors,
            IwSolutionRequestedType eSolutionRequested,
            IwSolutionArray rSolutions)
        {
            IwAssert.IsTrue(
                eSolverOperation == IwSolverOperationType.Minimize ||
                eSolverOperation == IwSolverOperationType.Maximize ||
                eSolverOperation == IwSolverOperationType.Normalize ||
                eSolverOperation == IwSolverOperationType.Intersect);
            AdjustSTEPInterval(crInterval);
            double dSTEPParameter;
            double dSolutionValue;
            IwSolution solution = new IwSolution();
            // On a segment, the farthest point from a test point lies at one of the ends, so only
            // the two end distances are compared. The start is the default choice, and the end
            // replaces it when its distance is at least the start's distance minus the tolerance.
            if (eSolverOperation == IwSolverOperationType.Maximize)
            {
                IwVector3d[] aStartEval = new IwVector3d[1];
                IwVector3d[] aEndEval = new IwVector3d[1];
                EvaluateSTEP(crInterval.Min, 0, true, aStartEval);
                EvaluateSTEP(crInterval.Max, 0, true, aEndEval);

                double dStartDist = crTestPoint.DistanceBetween(aStartEval[0]);
                double dEndDist = crTestPoint.DistanceBetween(aEndEval[0]);
                dSTEPParameter = crInterval.Min;
                dSolutionValue = dStartDist;

                if (dEndDist > dStartDist - dDistanceTolerance)
                {
                    // At the tolerance level, just return both solutions. 
                    if (Math.Abs(dEndDist - dStartDist) < dDistanceTolerance)
                    {
                        solution.m_lNumVariables = 1;
                        solution.m_vStart[0] = dSTEPParameter;
                        solution.m_vStart.m_dSolutionValue = dSolutionValue;
                        solution.m_eSolutionType = IwSolutionType.SingleValue;
                        rSolutions.Add(solution);
                    }
                    dSTEPParameter = crInterval.Max;
                    dSolutionValue = dEndDist;
                }
            }
            else
            {
                IwVector3d vScaledLineVect = m_dScale * m_vLineVector;
                // Projects onto the infinite line using the scaled vector, so the parameter found
                // is in this curve's own parameterization.
                IwGeometryUtilities.LineClosestPoint(m_vLinePoint, vScaledLineVect, crTestPoint, out dSTEPParameter);

                // A projection outside the interval gives no result for Normalize, while Minimize
                // and Intersect use the nearest interval end instead.
                if (!crInterval.ContainsValue(dSTEPParameter))
                {
                    if (IwSolverOperationType.Normalize == eSolverOperation)
                    {
                        return;
                    }
                    else
                    {
                        dSTEPParameter = crInterval.ClampValue(dSTEPParameter);
                    }
                }
                IwVector3d[] aEval = new IwVector3d[1];
                EvaluateSTEP(dSTEPParameter, 0, true, aEval);

                double dCalcDist = crTestPoint.DistanceBetween(aEval[0]);

                // Normalize also requires the test point to be within the tolerance of the curve.
                if (eSolverOperation == IwSolverOperationType.Normalize &&
                    dCalcDist > dDistanceTolerance)
                {
                    return;
                }
                dSolutionValue = dCalcDist;
            }
            // The chosen parameter and its distance are recorded as a single-value solution that
            // refers to this curve.
            solution.m_eSolutionType = IwSolutionType.SingleValue;
            solution.m_lNumObjects = 1;
            solution.m_apObjects[0] = this;
            solution.m_apNodes[0] = null;
            solution.m_lNumVariables = 1;
            solution.m_vStart[0] = dSTEPParameter;
            solution.m_vStart.m_dSolutionValue = dSolutionValue;
            rSolutions.Add(solution);
        }

        /// <summary>
        /// Maps the parameters affinely: a new parameter u corresponds to the old parameter (u -
        /// newMin) / newLength * oldLength + oldMin, and the new interval needs a nonzero length.
        /// </summary>
        public override void EditParameterization(IwExtent1d crNewParameterization)
        {
            Notify(IwNotifyOperation.PreEditNotification, null, null);

            // angular parameterization * m_dScale = length units.
            // so scale factor correctly converts between them...
            // this is an affine transformation and is easily handled:
            double dNewParamLength = crNewParameterization.Length;
            double dNewParamMin = crNewParameterization.Min;

            double dOldParamLength = m_vAnalInterval.GetLength();
            double dOldParamMin = m_vAnalInterval.Min;

            // This is the old parameter that corresponds to new u = 0, and the point there becomes
            // the new line point. For example, going from [0,5] with scale 1 to [0,1] evaluates
            // old t = 0 and sets the scale to 5, so u = 1 reaches the old t = 5.
            double dEvalParameter = -dNewParamMin / dNewParamLength * dOldParamLength + dOldParamMin;
            IwVector3d oldPoint;
            EvaluatePoint(dEvalParameter, out oldPoint);

            // Modify scale factor to new length size.
            m_dScale *= (dOldParamLength / dNewParamLength);

            // Set new parameterization.
            m_vLinePoint = oldPoint;
            // The interval is replaced only after the point has been evaluated, because the
            // evaluation must use the old interval and scale.
            m_vAnalInterval = new IwPeriodicExtent1d(crNewParameterization.Min, crNewParameterization.Max);

            Notify(IwNotifyOperation.PostEditNotification, null, null);
        }

        public override void Evaluate1st(
            double dParameter, bool bFromLeft, out IwVector3d point, out IwVector3d firstDerivative)
        {
            // The derivative is constant, so bFromLeft has no effect on a line.
            point = m_vLinePoint + dParameter * m_vLineVector * m_dScale;
            firstDerivative = m_vLineVector * m_dScale;
        }

        public override void Evaluate(
          double dParameter,
          int lNumDerivatives,
          bool bFromLeft,
          IwVector3d[] aPointAndDerivatives)
        {
            // Uses the distance representation of a chord.
            // Higher order derivatives are zero, but some calling
            // methods set lower order derivatives to zero when needed for
            // certain continuity considerations. We must set them, especially
            // for C-2, as we do now.
            for (int i = 2; i < lNumDerivatives + 1; i++)
            {
                // The array must hold at least lNumDerivatives + 1 entries; derivatives of order 2
                // and above are set to zero explicitly.
                aPointAndDerivatives[i].x = 0;
                aPointAndDerivatives[i].y = 0;
                aPointAndDerivatives[i].z = 0;
            }
            // First derivative of a linear length parameterization is a constant.
            aPointAndDerivatives[0] = m_vLinePoint +
                (dParameter * m_vLineVector * m_dScale);
            // When lNumDerivatives is 0, only the point is written.
            if (lNumDerivatives >= 1)
            {
                aPointAndDerivatives[1] = m_vLineVector * m_dScale;
            }
        }

        public override void EvaluatePoint(double dParameter, out IwVector3d rPoint)
        {
            // Uses the distance representation of a chord.
            rPoint = m_vLinePoint + (m_vLineVector * dParameter * m_dScale);
        }

        public override bool IsLine(
            int lNumberOfSamplePoints,
            double dTol,
            out IwVector3d rLinePoint,
            out IwVector3d rLineVector)
        {
            // The returned point is the start of the interval, and the vector spans the whole
            // interval, so point + vector is the end point. The result is true for every line.
            EvaluatePoint(m_vAnalInterval.Min, out rLinePoint);
            rLineVector = m_dScale * m_vLineVector * m_vAnalInterval.GetLength();
            return true;
        }

        public override bool IsSegmentLine(
           IwExtent1d crIntervalArg,
           int lSamplePointCountArg,
           double dToleranceArg,
           out IwVector3d rLinePointArg,
           out IwVector3d rLineVectorArg)
        {
            // Gives the same answer as IsLine, which works from the whole analytic interval.
            return IsLine(lSamplePointCountArg, dToleranceArg,
                out rLinePointArg, out rLineVectorArg);
        }

        public override bool IsAnalytic
        { get { return true; } }

        public override bool IsBounded
        {
            get
            {
                // Exact floating-point equality with the constructor's default bounds; any trimmed
                // or edited interval counts as bounded.
                if (m_vAnalInterval.Min == -1.234567e+06 &&
                    m_vAnalInterval.Max == 1.234567e+06)
                    return false;
                else
                    return true;
            }
        }

        /// <summary>
        /// A line never returns to its start, so it is reported as open for every interval and
        /// tolerance.
        /// </summary>
        public override bool IsClosed(IwExtent1d crInterval, double dTolerance)
        {
            return false;
        }

        public override bool IsDegenerate(double d3DTolerance)
        {
            // Set this to absolute precision as a lower bound.
            double dTolerance = d3DTolerance;
            // The tolerance has a floor of 1e-12, so a tolerance of zero still marks segments
            // shorter than 1e-12 as degenerate.
            if (dTolerance < 1e-12)
            {
                dTolerance = 1e-12;
            }
            // Check arc-length * scale.
            if (m_vAnalInterval.GetLength() * m_dScale < dTolerance)
            {
                return true;
            }

            return false;
        }

        public override bool IsRational
        {
            get { return false; }
        }

        public override void IntersectWithEllipse(
            IwExtent1d crInterval,
            IwEllipse crOtherCurve,
            IwExtent1d crOtherInterval,
            double dDistanceTolerance,
            out bool rbNeedsMoreIntersections,
            IwSolutionArray rSolutions)
        {
            // The ellipse solves the problem, so index 0 of each solution refers to the ellipse;
            // the loop swaps the indices so that index 0 refers to this line, as the caller
            // expects.
            rSolutions.ReSet();
            // Solve as an intersection in the other direction.
            crOtherCurve.IntersectWithLine(crOtherInterval, this,
                crInterval, dDistanceTolerance, out rbNeedsMoreIntersections, rSolutions);
            // Invert the two solutions:
            for (int i = 0; i < rSolutions.Size; i++)
            {
                IwSolution sln = rSolutions[i];
                // swap the parameters:
                Object oTemp = sln.m_apObjects[0];
                sln.m_apObjects[0] = sln.m_apObjects[1];
                sln.m_apObjects[1] = oTemp;
                // swap the parameter values:
                double dTemp = sln.m_vStart[0];
                sln.m_vStart[0] = sln.m_vStart[1];
                sln.m_vStart[1] = dTemp;
                // Range solutions also carry end values, which need the same swap.
                if (sln.m_eSolutionType == IwSolutionType.RangeOfValues)
                {
                    dTemp = sln.m_vEnd[0];
                    sln.m_vEnd[0] = sln.m_vEnd[1];
                    sln.m_vEnd[1] = dTemp;
                }
                // The swapped entry is written back into the array.
                rSolutions[i] = sln;
            }
        }

        public override void IntersectWithEllipse(
            IwExtent1d crInterval,
            IwBSEllipse crOtherCurve,
            IwExtent1d crOtherInterval,
            double dDistanceTolerance,
            out bool rbNeedsMoreIntersections,
            IwSolutionArray rSolutions)
        {
            // Same as the IwEllipse overload: the BS-ellipse solves the problem and the object and
            // parameter indices of each solution are then swapped.
            rSolutions.ReSet();
            // Solve as an intersection in the other direction.
            crOtherCurve.IntersectWithLine(crOtherInterval, this,
                crInterval, dDistanceTolerance, out rbNeedsMoreIntersections, rSolutions);
            // Invert the two solutions:
            for (int i = 0; i < rSolutions.Size; i++)
            {
                IwSolution sln = rSolutions[i];
                // swap the parameters:
                Object oTemp = sln.m_apObjects[0];
                sln.m_apObjects[0] = sln.m_apObjects[1];
                sln.m_apObjects[1] = oTemp;
                // swap the parameter values:
                double dTemp = sln.m_vStart[0];
                sln.m_vStart[0] = sln.m_vStart[1];
                sln.m_vStart[1] = dTemp;
                if (sln.m_eSolutionType == IwSolutionType.RangeOfValues)
                {
                    dTemp = sln.m_vEnd[0];
                    sln.m_vEnd[0] = sln.m_vEnd[1];
                    sln.m_vEnd[1] = dTemp;
                }
                // The swapped entry is written back into the array.
                rSolutions[i] = sln;
            }
        }

        public override void IntersectWithLine(
            IwExtent1d crInterval,
            IwLine crOtherCurve,
            IwExtent1d crOtherInterval,
            double dDistanceTolerance,
            out bool rbNeedsMoreIntersections,
            IwSolutionArray rSolutions)
        {
            rSolutions.ReSet();
            IwLine thisLine = this;
            IwLine otherLine = crOtherCurve;
            // Reference equality only: a line intersected with itself returns no solutions.
            if (thisLine == otherLine)
            {
                rbNeedsMoreIntersections = false;
                return;
            }
            IwVector3d thisStart;
            EvaluatePoint(crInterval.Min, out thisStart);
            IwVector3d thisEnd;
            EvaluatePoint(crInterval.Max, out thisEnd);
            IwVector3d thisVector = (thisEnd - thisStart);
            // This line's vector.
            IwVector3d otherStart;
            crOtherCurve.EvaluatePoint(crOtherInterval.Min, out otherStart);
            IwVector3d otherEnd;
            crOtherCurve.EvaluatePoint(crOtherInterval.Max, out otherEnd);
            IwVector3d otherVector = (otherEnd - otherStart);
            // Check far simple apart bounding boxes that are then grown by dDistanceTolerance.
            IwExtent3d thisBox = new IwExtent3d(thisStart);
            thisBox.AddPoint3d(thisEnd);
            thisBox.ExpandAbsolute(dDistanceTolerance);
            IwExtent3d otherBox = new IwExtent3d(otherStart);
            otherBox.AddPoint3d(otherEnd);
            if (thisBox.AreDisjoint(otherBox))
            {
                rbNeedsMoreIntersections = false;
                return;
            }
            // Check segment/segment intersection in 3D.
            IwTArray<IwVector3d> points = IwVector3d.Bin.RecycleArray();
            try
            {
                // A segment whose squared length is 1e-24 or less (a length of 1e-12 or less) is
                // not passed to the intersection routine, so the result is no solution.
                if ((thisVector.LengthSquared() > 1e-24) && (otherVector.LengthSquared() > 1e-24))
                {
                    IwGeometryUtilities.SegmentSegmentIntersect(thisStart, thisEnd, otherStart, otherEnd, dDistanceTolerance, points);
                }
                IwSolution newSolution = new IwSolution();
                int lNumSol = points.Size;
                if (lNumSol > 0) // There are single value or range of value solutions.
                {
                    double dThisFinalParam;
                    // Projecting onto the segment vector gives a fraction from 0 to 1 along the
                    // segment, which crInterval.Evaluate turns into a curve parameter; the same is
                    // done for the other line.
                    IwGeometryUtilities.LineClosestPoint(thisStart, thisVector, points[0], out dThisFinalParam);
                    IwVector3d thisNearestPoint = thisStart + dThisFinalParam * thisVector;
                    double dOtherFinalParam;
                    IwGeometryUtilities.LineClosestPoint(otherStart, otherVector, points[0], out dOtherFinalParam);
                    IwVector3d otherNearestPoint = otherStart + dOtherFinalParam * otherVector;
                    newSolution.m_eSolutionType = IwSolutionType.SingleValue;
                    newSolution.m_lNumVariables = 2;
                    newSolution.m_vStart[0] = crInterval.Evaluate(dThisFinalParam);
                    newSolution.m_vStart[1] = crOtherInterval.Evaluate(dOtherFinalParam);
                    // The solution value is the gap between the nearest points on the two lines,
                    // which is about zero for a true crossing and at most about the tolerance for
                    // a near miss.
                    newSolution.m_vStart.m_dSolutionValue = thisNearestPoint.DistanceBetween(otherNearestPoint);
                }
                // A second point means the segments overlap, so the first point becomes the start
                // of a range and this one becomes its end.
                if (lNumSol > 1) // There are range of value solutions
                {
                    // Calculate the range solution.
                    double dThisFinalParam1;
                    IwGeometryUtilities.LineClosestPoint(thisStart, thisVector, points[1], out dThisFinalParam1);
                    IwVector3d thisNearestPointRange = thisStart + (dThisFinalParam1 * thisVector);
                    double dOtherFinalParam1;
                    IwGeometryUtilities.LineClosestPoint(otherStart, otherVector, points[1], out dOtherFinalParam1);
                    IwVector3d otherNearestPointRange = otherStart + (dOtherFinalParam1 * otherVector);
                    newSolution.m_eSolutionType = IwSolutionType.RangeOfValues;
                    newSolution.m_vEnd[0] = crInterval.Evaluate(dThisFinalParam1);
                    newSolution.m_vEnd[1] = crOtherInterval.Evaluate(dOtherFinalParam1);
                    double dT1 = thisNearestPointRange.DistanceBetween(otherNearestPointRange);
                    newSolution.m_vEnd.m_dSolutionValue = dT1;

                    // Check if the signs are crossed.
                    if (newSolution.m_vStart[0] > newSolution.m_vEnd[0])
                    {
                        newSolution.m_vEnd[0] = newSolution.m_vStart[0];
                        newSolution.m_vEnd[1] = newSolution.m_vStart[1];
                        newSolution.m_vEnd.m_dSolutionValue = newSolution.m_vStart.m_dSolutionValue;
                        newSolution.m_vStart[0] = crInterval.Evaluate(dThisFinalParam1);
                        newSolution.m_vStart[1] = crOtherInterval.Evaluate(dOtherFinalParam1);
                        newSolution.m_vStart.m_dSolutionValue = dT1;
                    }
                }
                if (lNumSol > 0)
                {
                    rSolutions.Add(newSolution);
                }
                // Line-line intersection finds every solution in a single call, so no further
                // intersection passes are needed.
                rbNeedsMoreIntersections = false;
            }
            finally
            {
                IwVector3d.Bin.RecycleArray(points);
            }
        }

        public override void Length(
           IwExtent1d crInterval,
           double dDesiredAccuracy,
           out double rdLength)
        {
            // A parameter span shorter than 1e-12 gives a length of 0; otherwise, the distance
            // between the ends is the exact length.
            rdLength = 0.0;
            if (crInterval.Length < 1e-12)
            {
                rdLength = 0.0;
            }
            else
            {
                rdLength = ApproximateLength(crInterval, 2);
            }
        }

        public override void ReverseParameterization(
            IwExtent1d crOldInterval, ref IwExtent1d rNewInterval)
        {
            // The interval stays the same. Setting the line point to the point at Min + Max and
            // negating the vector gives new(t) = old(Min + Max - t), so over [0,5] the new t = 0
            // is the old end at 5.
            rNewInterval = crOldInterval;
            IwVector3d holdStart;
            EvaluatePoint(m_vAnalInterval.Max + m_vAnalInterval.Min, out holdStart);
            m_vLinePoint = holdStart;
            m_vLineVector = (-1.0 * m_vLineVector);
        }

        /// <summary>
        /// Returns the parameter of the closest point on the infinite line. Because the scaled
        /// vector is used, feeding the result to EvaluatePoint gives that closest point, even when
        /// it lies outside the interval.
        /// </summary>
        public override void STEPInversion(
            IwVector3d crPointOnCurve, out double rdAnalyticParameter)
        {
            IwVector3d relPoint = crPointOnCurve - m_vLinePoint;
            IwVector3d scaledLineVect = m_dScale * m_vLineVector;

            IwGeometryUtilities.LineClosestPoint(m_vLinePoint, scaledLineVect, crPointOnCurve, out rdAnalyticParameter);
        }

        /// <summary>
        /// Points are spaced evenly in parameter into lMinimumNumberOfSegments pieces, since a line
        /// needs no refinement for chord height or angle. For example, 4 segments on [0,8] give 0,
        /// 2, 4, 6, 8, and a count of 1 or less gives only the two ends.
        /// </summary>
        public override void Tessellate(IwExtent1d crInterval, double dChordHeightTolerance, double dAngleToleranceDeg,
                                        int lMinimumNumberOfSegments, IwTArray<double> pParameters,
                                        IwTArray<IwVector3d> pPoints)
        {
            if (pParameters != null)
            {
                pParameters.ReSet();
                // The ends are added straight from Min and Max, so the first and last values are
                // exact and not interpolated.
                pParameters.Add(crInterval.Min);
                for (int i = 1; i < lMinimumNumberOfSegments; i++)
                {
                    double dParam = crInterval.Evaluate(i * 1.0 / lMinimumNumberOfSegments);
                    pParameters.Add(dParam);
                }
                pParameters.Add(crInterval.Max);
            }
            // The points follow the same parameter spacing as pParameters, so the two lists match
            // entry for entry when both are requested.
            if (pPoints != null)
            {
                pPoints.ReSet();
                IwVector3d point;
                EvaluatePoint(crInterval.Min, out point);
                pPoints.Add(point);
                for (int i = 1; i < lMinimumNumberOfSegments; i++)
                {
                    double dParam = crInterval.Evaluate(i * 1.0 / lMinimumNumberOfSegments);
                    EvaluatePoint(dParam, out point);
                    pPoints.Add(point);
                }
                EvaluatePoint(crInterval.Max, out point);
                pPoints.Add(point);
            }
        }

        public override void Transform(
           IwAxis2Placement crRotateNMove,
           IwVector3d? cpOptScale)
        {
            // Only a uniform scale is allowed, because a non-uniform scale would change the
            // direction in a way that one scalar factor cannot represent; unequal components
            // trigger an assertion.
            if (cpOptScale != null)
            {
                if ((cpOptScale.Value.x != 1.0) ||
                     (cpOptScale.Value.y != 1.0) ||
                     (cpOptScale.Value.z != 1.0))
                {
                    if (!IwMath.AreSame(cpOptScale.Value.x, cpOptScale.Value.y) ||
                         !IwMath.AreSame(cpOptScale.Value.x, cpOptScale.Value.z))
                    {
                        IwAssert.Fails();
                    }
                }
            }

            Notify(IwNotifyOperation.PreEditNotification, null, null);
            double dScaleFactor = 1.0;
            if (cpOptScale != null)
            {
                // The uniform factor is taken from the x component.
                dScaleFactor = cpOptScale.Value.x;
            }
            // Scale and transform the two vectors.
            IwVector3d temp = m_vLinePoint;
            // The line point is scaled about the origin before the placement's rotation and
            // translation are applied.
            temp *= dScaleFactor;
            temp = crRotateNMove.TransformPoint(temp);
            m_vLinePoint = temp;
            // The direction is only rotated and keeps its unit length, while the scale factor
            // absorbs the size change, so new(t) = T(k * P) + t * R(v) * (k * s).
            temp = crRotateNMove.TransformVector(m_vLineVector);
            m_vLineVector = temp;
            m_dScale *= dScaleFactor;
        }

        /// <summary>
        /// Only the interval changes; the point, vector and scale are kept, so every parameter
        /// still gives the same point as before.
        /// </summary>
        public override void Trim(ref IwExtent1d crTrimInterval)
        {
            Notify(IwNotifyOperation.PreEditNotification, null, null);
            m_vAnalInterval = new IwPeriodicExtent1d(crTrimInterval.Min, crTrimInterval.Max);
        }

        /// <summary>
        /// Simple printout of line information.
        /// </summary>
        public override String ToString()
        {
            // The text shows the line point, the direction and NaturalInterval, but not the scale.
            return "line pt: " + m_vLinePoint.ToString() + ",vec: " + m_vLineVector.ToString() +
                ",parameterized on: " + NaturalInterval.ToString();
        }
    }
}
