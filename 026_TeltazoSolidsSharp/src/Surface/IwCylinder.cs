/*
 * Models a circular cylinder as a cone whose two radii are equal, parameterized by u, the angle
 * about the placement's Z axis, and v, the height along that axis. EvaluatePoint, EvaluateNormal
 * and Evaluate share the same steps: negate u for an inside-out surface, clamp (u, v) into the
 * analytic UV domain, then combine the placement axes with cos u, sin u and the radius. The line
 * intersection, cache and bounding-box code sample the surface through these evaluators.
 * GetCacheDimensions chooses the span counts whose cache nodes CreateCache then fills with boxes.
 * CoincidenceCheck and UnionCoincidenceDomains compare two cylinders through their axes, heights
 * and angular ranges.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Performance;

namespace Teltazo.SolidsSharp.Surface
{
    /// <summary>
    /// Both radii handed to the cone base are the same value, so Radius can simply return
    /// BottomRadius.
    /// </summary>
    public class IwCylinder : IwCone
    {
        // Public constructors.

        public IwCylinder(IwVector3d crOrigin, IwVector3d crXAxis, IwVector3d crYAxis,
                     double dRadius,
                     double dStartAngle, double dEndAngle, double dHeight, bool bSwapUV,
                     bool insideOutFlag)
            : base(crOrigin, crXAxis, crYAxis, dRadius, dRadius, dStartAngle, dEndAngle, dHeight, bSwapUV, insideOutFlag)
        { }


        /// <summary>
        /// Takes its angular and height limits from a periodic UV domain instead of explicit start
        /// angle, end angle and height.
        /// </summary>
        public IwCylinder(IwVector3d crOrigin, IwVector3d crXAxis, IwVector3d crYAxis,
                     double dRadius, IwPeriodicUVDomain domain, bool bSwapUV, bool insideOutFlag)
            : base(crOrigin, crXAxis, crYAxis, dRadius, dRadius, domain, bSwapUV, insideOutFlag)
        { }

        /// <summary>
        /// Passes the radius and 0 to a shorter cone overload that takes no angles or height;
        /// CreateCanonical builds its cylinders through this form.
        /// </summary>
        public IwCylinder(IwVector3d crOrigin, IwVector3d crXAxis, IwVector3d crYAxis,
                    double dRadius, bool bSwapUV, bool insideOutFlag)
            : base(crOrigin, crXAxis, crYAxis, dRadius, 0d, bSwapUV, insideOutFlag)
        { }

        /// <summary>
        /// Copy constructor; Copy uses it to produce the duplicate it hands back as a plain
        /// IwSurface.
        /// </summary>
        public IwCylinder(IwCylinder crCylinder)
            : base(crCylinder)
        { }

        // IwObject implementation.

        public override void Copy(out IwSurface rpNewSurface)
        {
            // The copy keeps this cylinder's placement, radius, domain and flags through the base
            // copy constructor.
            var final = new IwCylinder(this);
            IwAssert.NotNull(final);
            rpNewSurface = final;
        }

        // Public methods.

        public static void CreateCanonical(IwAxis2Placement crOrigin,
                                double dRadius,
                                out IwCylinder rpNewCylinder)
        {
            // Only the origin, X axis and Y axis of the placement are passed, and the swap-UV and
            // inside-out flags both start false.
            rpNewCylinder = new IwCylinder(crOrigin.Origin, crOrigin.XAxis, crOrigin.YAxis,
                                     dRadius, false, false);
            IwAssert.NotNull(rpNewCylinder);
        }

        // IwSurface implementation.

        public override void CreateIsoParametricCurve(IwSrfParamType eSurfParam,
                                double dIsoParameter,
                                double d3DTolerance,
                                out IwCurve rpNewIsoCurve,
                                IwExtent2d? pOptDomain)
        {
            // VParam asks for a curve of fixed u (a straight ruling line along the axis); any
            // other value asks for a curve of fixed v (a circle).
            if (eSurfParam == IwSrfParamType.VParam)
            {
                // U-Iso.

                IwVector2d crParamUV1 = new IwVector2d(dIsoParameter, m_vAnalUVDomain.Max.y);
                // The line runs from the low v bound to the high v bound of the analytic domain
                // unless an optional domain overrides those v bounds.
                IwVector2d crParamUV2 = new IwVector2d(dIsoParameter, m_vAnalUVDomain.Min.y);

                // Only the y (v) bounds of the optional domain are used here; the fixed u value
                // still comes from dIsoParameter.
                if (pOptDomain.HasValue)
                {
                    IwExtent2d dom = pOptDomain.Value;
                    crParamUV1.y = dom.Max.y;
                    dom = pOptDomain.Value;
                    crParamUV2.y = dom.Min.y;
                }

                IwVector3d end_points_pt;
                // The start point is evaluated at the low v bound, so it gets the same inside-out
                // flip and domain clamping as any other surface point.
                EvaluatePoint(crParamUV2, out end_points_pt);
                // Example: a v range of 2 to 7 gives a line of length 5 that starts at height 2
                // and runs along the placement's Z axis.
                double length = crParamUV1.y - crParamUV2.y;
                rpNewIsoCurve = new IwLine(end_points_pt, Position.ZAxis,
                    new IwExtent1d(0, length),
                    1d, 3);
            }
            else
            {
                // V-Iso.

                IwExtent1d iso_interval = new IwExtent1d(m_vAnalUVDomain.Min.x, m_vAnalUVDomain.Max.x);
                // Only the x (u) bounds of the optional domain replace the default angular
                // interval; its v bounds are ignored for a circle.
                if (pOptDomain.HasValue)
                {
                    IwExtent2d dom = pOptDomain.Value;
                    var min = dom.Min.x;
                    dom = pOptDomain.Value;
                    var max = dom.Max.x;
                    iso_interval.SetMinMax(min, max);
                }

                // The circle centre is placed dIsoParameter units up the Z axis directly, without
                // EvaluatePoint, so no clamping into the UV domain happens here.
                IwVector3d position = Position.Origin + dIsoParameter * Position.ZAxis;
                IwVector3d location = position;
                // The circle reuses the cylinder's own X and Y axes, so the angle 0 on the circle
                // matches u = 0 on the surface.
                rpNewIsoCurve =
                    new IwCircle(
                        location,
                        m_vPosition.XAxis,
                        m_vPosition.YAxis,
                        new IwPeriodicExtent1d(iso_interval.Min, iso_interval.Max),
                        Radius,
                        3);
            }

        }

        /// <summary>
        /// Sets rbAreCoincident only when both surfaces are cylinders of equal radius on a shared
        /// axis whose angular ranges nest one inside the other. rdMaxDistanceBetween reports the
        /// larger of the two axis-point distances that have been measured when the method returns.
        /// </summary>
        public override void CoincidenceCheck(IwSurface crSurface,
                                double d3DTolerance,
                                out bool rbAreCoincident,
                                out double rdMaxDistanceBetween,
                                out bool rbOppositeOrientation)
        {
            // All outputs start at their "not coincident" values, so each early return below
            // reports no coincidence.
            rbAreCoincident = false;
            rdMaxDistanceBetween = 0.0;
            rbOppositeOrientation = false;
            var surface = crSurface as IwCylinder;

            // Any surface that is not an IwCylinder is reported as not coincident.
            if (surface == null)
                return;

            // The radii must match within the 3D tolerance; the heights of the two cylinders are
            // not compared.
            if (Math.Abs(BottomRadius - surface.BottomRadius) > d3DTolerance)
                return;

            var vec_normal1 = m_vPosition.ZAxis;
            var vec_normal2 = m_vPosition.XAxis;
            var ax_origin = m_vPosition.Origin;

            IwVector3d vec_normal_prime = surface.Position.ZAxis;
            IwVector3d vec_origin_prime = surface.Position.XAxis;
            IwVector3d ax_origin_prime = surface.Position.Origin;
            // Top centre of the other cylinder: its origin moved Height along its own axis.
            var post_translation_origin_prime = ax_origin_prime + surface.Height * vec_normal_prime;

            double distance;
            // Measures how far the other cylinder's bottom centre lies from this cylinder's axis
            // line.
            IwGeometryUtilities.LinePointDistance(ax_origin, vec_normal1,
                    ax_origin_prime, out distance);

            rdMaxDistanceBetween = distance;
            if (distance > d3DTolerance)
                return;

            // The top centre must also lie on this axis. Checking both points makes the two axis
            // lines the same, not just parallel and touching at one point.
            IwGeometryUtilities.LinePointDistance(ax_origin, vec_normal1,
                        post_translation_origin_prime, out distance);

            if (rdMaxDistanceBetween < distance)
                rdMaxDistanceBetween = distance;

            if (distance > d3DTolerance)
                return;
            rbOppositeOrientation = false;

            // A negative dot product means the axes point in opposite directions, which flips the
            // relative orientation.
            if (vec_normal1.Dot(vec_normal_prime) < 0.0)
                rbOppositeOrientation = true;

            // Each inside-out flag toggles the result once, so two inside-out cylinders on opposed
            // axes count as having the same orientation.
            if (m_insideOut)
            {
                vec_normal1 = -vec_normal1;
                rbOppositeOrientation = !rbOppositeOrientation;
            }
            if (surface.m_insideOut)
                rbOppositeOrientation = !rbOppositeOrientation;

            // When the X axes agree within 1e-6 the angular ranges are not compared, and the
            // cylinders are reported as coincident at once.
            if (vec_normal2.DistanceBetween(vec_origin_prime) <= 1e-06)
            {
                rbAreCoincident = true;
                return;
            }

            double arc_ange1 = StartAngleInDegrees;
            double arc_ange2 = EndAngleInDegrees;
            double arc_ange1p = surface.StartAngleInDegrees;
            double arc_ange2p = surface.EndAngleInDegrees;

            double length = arc_ange2 - arc_ange1;
            double length_prime = arc_ange2p - arc_ange1p;

            double rotation_angle;
            // Angle from this X axis to the other X axis, measured counter-clockwise about this Z
            // axis; it is used to express the other cylinder's angles in this cylinder's frame.
            vec_normal1.CCWAngleBetweenInRadians(vec_normal2, vec_origin_prime
                , out rotation_angle);
            double rotation_angle_degrees = rotation_angle * 180.0 / Math.PI;

            // Same orientation: the other cylinder's angles are shifted forward by the rotation
            // and moved by one turn if they leave [0, 360]. Example: start 30 and end 90 with a 10
            // degree rotation become 40 and 100.
            if (!rbOppositeOrientation)
            {
                arc_ange1p = arc_ange1p + rotation_angle_degrees;
                if (arc_ange1p > 360.0)
                    arc_ange1p -= 360.0;
                if (arc_ange1p < 0)
                    arc_ange1p += 360;
                arc_ange2p = arc_ange2p + rotation_angle_degrees;
                if (arc_ange2p > 360.0)
                    arc_ange2p -= 360.0;
                if (arc_ange2p < 0)
                    arc_ange2p += 360;
            }
            else
            {
                // Opposite orientation: the angles run backwards, so the rotation is subtracted
                // and start and end are swapped afterwards to keep the range increasing.
                arc_ange1p = arc_ange1p - rotation_angle_degrees;
                if (arc_ange1p > 360.0)
                    arc_ange1p -= 360.0;
                if (arc_ange1p < 0)
                    arc_ange1p = 360.0 + arc_ange1p;
                arc_ange2p = arc_ange2p - rotation_angle_degrees;
                if (arc_ange2p > 360.0)
                    arc_ange2p -= 360.0;
                if (arc_ange2p < 0)
                    arc_ange2p = 360.0 + arc_ange2p;
                // Fliping start and end angle if reoriented
                var tmp = arc_ange1p;
                arc_ange1p = arc_ange2p;
                arc_ange2p = tmp;
            }

            // Both angular ranges are built as periodic intervals with a 360 degree period, so a
            // range that crosses 0 degrees is still compared correctly.
            IwPeriodicExtent1d arc_dom = new IwPeriodicExtent1d(arc_ange1, arc_ange2, 360.0);
            IwPeriodicExtent1d arc_domp = new IwPeriodicExtent1d(arc_ange1p, arc_ange2p, 360.0);

            // Ranges with no overlap at all cannot be coincident.
            if (arc_dom.AreDisjoint(arc_domp))
                return;
            //check if the domain of this is in the domain of crSurface
            if (length >= length_prime)
            {
                // start angle is less then end angle
                if (!arc_dom.ContainsValue(arc_ange1p))
                    return;
                // The shorter range must lie entirely inside the longer one. Example: this 0..180
                // and the other rotated to 40..100 pass both containment tests.
                if (!arc_dom.ContainsValue(arc_ange2p))
                    return;

                // A contained range whose start lies past its end wraps around 0, so it does not
                // lie inside this range as a single piece.
                if (arc_ange1p > arc_ange2p)
                    return;
            }
            else
            {
                if (!arc_domp.ContainsValue(arc_ange1))
                    return;
                if (!arc_domp.ContainsValue(arc_ange2))
                    return;

                // These differences compare each end of this range with the matching end of the
                // other range.
                arc_ange1 -= arc_ange1p;
                arc_ange2 -= arc_ange2p;

                // This range begins before the other range and also ends after it, so it does not
                // nest inside the other range, and coincidence is not reported.
                if (arc_ange1 < 0 && arc_ange2 > 0)
                    return;
            }

            rbAreCoincident = true;
        }

        public void GetCanonical(ref IwAxis2Placement rOrigin, out double rdRadius)
        {
            rOrigin = m_vPosition;
            rdRadius = Radius;
        }

        /// <summary>
        /// Because both cone radii are equal, the bottom radius is the cylinder's one radius.
        /// </summary>
        public double Radius => BottomRadius;

        public override bool IsCylinder() => true;

        /// <summary>
        /// Only the VParam direction can close. It closes when the U width of the given domain
        /// reaches a full period; any other parameter direction is reported open.
        /// </summary>
        public override bool IsClosed(IwExtent2d crUVDomain, IwSrfParamType eSurfParam, double? pdOptTolerance)
        {
            if (eSurfParam == IwSrfParamType.VParam)
                return crUVDomain.DiagonalVector.x >= PeriodicUVDomain.UInterval.Period;
            return false;
        }

        public override void EvaluatePoint(IwVector2d crUV, out IwVector3d rPoint)
        {
            // Inside-out surfaces are evaluated at -u, which reverses the direction of travel in u
            // and so the normal. EvaluateNormal and Evaluate repeat this step so all evaluators
            // agree.
            if (m_insideOut)
                crUV.x = -crUV.x;    // flipping u to get correct normal
            // Points outside the analytic domain are clamped onto it, so callers always get a
            // point on the bounded surface rather than an error.
            if (!m_vAnalUVDomain.ContainsPoint2d(crUV))
                crUV = m_vAnalUVDomain.ClampPoint2d(crUV);

            // Get the orientation vectors and origin
            IwVector3d origin = m_vPosition.Origin;
            IwVector3d vec_x = m_vPosition.XAxis;
            IwVector3d vec_y = m_vPosition.YAxis;
            // The product of the X and Y axes serves as the height direction that v scales.
            IwVector3d vec_z = vec_x * vec_y;

            // Evaluate cosine and sin at the param u
            double cosu, sinu;
            IwMath.ComputeCosAndSin(crUV.x, out cosu, out sinu);

            // Calc the point using u and v
            rPoint = origin + vec_x * (cosu * m_dBotRadius) +
                    vec_y * (sinu * m_dBotRadius) +
                    vec_z * (crUV.y);
        }

        /// <summary>
        /// Intersects an infinite line, a ray, or a bounded segment with the cylinder and fills
        /// rSolutions with a range solution (line lying on the surface) or with single hit points.
        /// Each entry holds the line parameter and the (u, v) at which the hit lies on the surface.
        /// </summary>
        public override void GlobalLineIntersect(IwExtent2d crUVDomain,
                    IwVector3d crLinePoint,
                    IwVector3d crLineVector,
                    IwExtent1d? cpOptLineInterval,
                    bool bFireRay,
                    double dDistanceTolerance,
                    IwSolutionArray rSolutions)
        {
            IwAssert.NotZeroVector(crLineVector);
            // Earlier results are discarded, so the array only ever holds this call's hits.
            rSolutions.ReSet();

            if (bFireRay)
            {
                // A ray without an interval is limited to non-negative line parameters; the very
                // large upper bound leaves it open in practice.
                if (!cpOptLineInterval.HasValue)
                    cpOptLineInterval = new IwExtent1d(0, 1.7976931348623158e+307);
            }
            IwVector3d line_vec = new IwVector3d(crLineVector);
            line_vec.Unitize();
            var normal = Position.ZAxis;

            double line_dot_normal = line_vec.Dot(normal);
            // The line is treated as parallel to the axis when its unit direction is within 1e-12
            // of plus or minus Z; only such a line can lie on the surface along a whole ruling.
            if (Math.Abs(Math.Abs(line_dot_normal) - 1.0) < 1e-12)   // Skew Lines Check 
            {
                // The distance from the line to the axis is compared with R within the distance
                // tolerance.
                if (IwMath.AreSame(
                 Math.Sqrt(IwGeometryUtilities.LineClosestPoint(Position.Origin, normal, crLinePoint)
                    .DistanceBetweenSquared(crLinePoint)),
                 Radius, dDistanceTolerance))
                {
                    double u1, u2;
                    var reversed = line_dot_normal<0;
                    // u1 and u2 are the line parameters nearest the bottom and top of the given v
                    // range, each clamped into the line interval when there is one.
                    IwGeometryUtilities.LineClosestPoint(crLinePoint, crLineVector,
                        Position.Origin + crUVDomain.Min.y * Position.ZAxis, out u1);
                    if (cpOptLineInterval != null)
                        u1 = cpOptLineInterval.Value.ClampValue(u1);
                    IwGeometryUtilities.LineClosestPoint(crLinePoint, crLineVector,
                        Position.Origin + crUVDomain.Max.y * Position.ZAxis, out u2);
                    if (cpOptLineInterval != null)
                        u2 = cpOptLineInterval.Value.ClampValue(u2);
                    // If the line runs against the axis, the parameter for the bottom is larger,
                    // so the two values are swapped to keep u1 the smaller.
                    if (reversed)
                        IwMath.Swap(ref u1, ref u2);
                    IwVector3d point = crLinePoint + (u1) * crLineVector - Position.Origin;
                    // The ruling's angle about Z, measured from the X axis, is taken at the point
                    // for u1, and negative results are shifted by 360 so the angle lies in [0,
                    // 360).
                    double angle = Position.ZAxis.CCWAngleBetweenInDegrees(Position.XAxis, point);

                    // make sure the angle is between [0-360]
                    if (angle < 0)
                        angle += 360;

                    double v1, v2;
                    if (cpOptLineInterval == null)
                    {
                        v1 = crUVDomain.Min.y;
                        v2 = crUVDomain.Max.y;
                    }
                    else
                    {
                        var p1 = crLinePoint + cpOptLineInterval.Value.Min * crLineVector;
                        var p2 = crLinePoint + cpOptLineInterval.Value.Max * crLineVector;
                        // When a clamped end sits on an end of the line interval, that end of the
                        // line limits the overlap, and its height is found by projecting it onto
                        // the axis; otherwise the v bound of the domain is kept.
                        if (IwMath.AreSame(u1, cpOptLineInterval.Value.Min) || (IwMath.AreSame(u1, cpOptLineInterval.Value.Max) && reversed))
                            IwGeometryUtilities.LineClosestPoint(Position.Origin, normal, p1, out v1);
                        else
                            v1 = crUVDomain.Min.y;
                        if (IwMath.AreSame(u2, cpOptLineInterval.Value.Max) || (IwMath.AreSame(u2, cpOptLineInterval.Value.Min) && reversed))
                            IwGeometryUtilities.LineClosestPoint(Position.Origin, normal, p2, out v2);
                        else
                            v2 = crUVDomain.Max.y;

                        // This leaves v1 as the larger of the two heights.
                        if (v1 < v2)
                            IwMath.Swap(ref v1, ref v2);

                    }
                    // A range solution runs from (u1, angle, v1) to (u2, angle, v2) with the angle
                    // constant, since the overlap is a single ruling line.
                    IwSolution solution = new IwSolution
                    {
                        m_eSolutionType = IwSolutionType.RangeOfValues,
                        m_lNumVariables = 3,
                        m_lNumObjects = 0,
                    };
                    solution.m_vStart[0] = u1;
                    solution.m_vStart[1] = angle;
                    solution.m_vStart[2] = v1;
                    solution.m_vEnd[0] = u2;
                    solution.m_vEnd[1] = angle;
                    solution.m_vEnd[2] = v2;
                    rSolutions.Add(solution);
                }
                else
                    return;
            }
            else
            {
                // Lets blow away the transformation and go back to canonical cyl
                // with it's main reference frame.
                var origin_inverted = new IwAxis2Placement(false);
                // Expresses the line in the cylinder's own frame, where the axis is Z through the
                // origin, so the circle test reduces to x² + y² = R².
                Position.Invert(ref origin_inverted);

                // Transform line to new origin and direction.
                var origin = origin_inverted.TransformPoint(crLinePoint);
                var direction = origin_inverted.TransformVector(crLineVector);

                int count = 0;
                // Do it the easy way. Since it's a Canonical Cylinder, we can 
                // assume the cylinder is ORIGIN(0,0,0) of RADUIS R. 
                //
                // Now, we take the equation of a line 
                //      X(t) = X0 + tX1
                //      Y(t) = Y0 + tY1
                // And use it in the equation of a circle:
                //      X^2 + Y^2 - R^2 = 0
                // We then need to solve for the roots (where we use IwPolynomial).
                // Since this is only an quadratic function, there will be only 2 roots, 1 or 0.
                var d = new double[3];    // result d2t^2 + d1t + s = 0, from quadratic formula.
                var t = new double[2];

                // Coefficients run from constant to quadratic term. Example: with radius 2, origin
                // (-5, 0, 1) and direction (1, 0, 0), this gives 21, -10 and 1, so t² - 10t + 21 =
                // 0 has roots 3 and 7, the points x = -2 and x = 2.
                d[0] = origin.x * origin.x + origin.y * origin.y - Radius * Radius;
                d[1] = 2.0 * (direction.x * origin.x + direction.y * origin.y);
                d[2] = direction.x * direction.x + direction.y * direction.y;

                // The tolerance is passed squared, since the coefficients are in squared-length
                // units.
                IwPolynomial.SolveQuadricEqn(d, dDistanceTolerance * dDistanceTolerance, out count, t);

                // There are 0, 1 or 2 Roots, depending on quadratic eqn.
                double min_distance = 1.7976931348623158e+307;
                for (int i = 0; i < count; i++)
                {
                    // Check to see if we're within the bounds, in this case, the max height of the cylinder
                    // The canonical cylinder's z=0, thus assume all values must be positive to be valid
                    var point_on_cyl = origin + t[i] * direction;

                    // Hits below the base or above Height, with 1e-12 slack, are dropped. This
                    // uses the cylinder's own height, not the v range of crUVDomain.
                    if (point_on_cyl.z < -1e-12 ||
                 point_on_cyl.z > Height + 1e-12)
                        continue;
                    if (cpOptLineInterval != null)
                    {
                        if (!cpOptLineInterval.Value.ContainsValue(t[i]))
                            continue;
                    }

                    var degrees_interval = new IwExtent1d(-1, 1);
                    // The angle comes from acos of x/R, clamped to [-1, 1] against rounding.
                    // Points with negative y are mirrored to 360 - angle. In the example above, x
                    // = -2 gives 180 and x = 2 gives 0.
                    var angle = IwMath.RadiansToDegrees(Math.Acos(degrees_interval.ClampValue(point_on_cyl.x / Radius)));

                    // If the value is negative then its below the x-axis, thus has to be shifted
                    if (Math.Asin(degrees_interval.ClampValue(point_on_cyl.y / Radius)) < 0)
                        angle = 360 - angle;
                    var uv = new IwVector2d(angle, point_on_cyl.z);
                    // p1 is the hit on the caller's untransformed line. p2 is the same (u, v)
                    // evaluated back on the surface, so their distance measures how exact the hit
                    // is and is stored as the solution value.
                    var p1 = crLinePoint + t[i] * crLineVector;

                    IwVector3d p2;
                    EvaluatePoint(uv, out p2);

                    var distance_between = p1.DistanceBetween(p2);

                    var solution = new IwSolution();
                    solution.m_eSolutionType = IwSolutionType.SingleValue;
                    solution.m_lNumObjects = 0;
                    solution.m_lNumVariables = 3;
                    solution.m_vStart[0] = t[i];
                    solution.m_vStart[1] = uv.x;
                    solution.m_vStart[2] = uv.y;
                    solution.m_vStart.m_dSolutionValue = distance_between;

                    // In ray mode, a hit nearer than the nearest one seen so far overwrites the
                    // first entry instead of being appended.
                    if (bFireRay && distance_between < min_distance)
                    {
                        min_distance = distance_between;
                        if (rSolutions.Size > 0)
                        {
                            rSolutions[0] = solution;
                            continue;
                        }

                    }
                    rSolutions.Add(solution);
                }

            }
        }

        /// <summary>
        /// Rotates this cylinder's placement by dAngleDeg degrees about its own Z axis through its
        /// origin, builds a canonical cylinder with the same radius at the new placement, and gives
        /// it this cylinder's STEP UV domain.
        /// </summary>
        public void RotationAboutAxisZ(double dAngleDeg, IwCylinder rpNewCylinder)
        {
            var transform_matrix = new IwAxis2Placement(false);
            transform_matrix.RotateAboutAxisAtPointDegrees(dAngleDeg, m_vPosition.Origin, m_vPosition.ZAxis);

            var new_position = new IwAxis2Placement(false);
            m_vPosition.TransformAxis2Placement(transform_matrix, ref new_position);
            CreateCanonical(new_position, Radius, out rpNewCylinder);
            rpNewCylinder.AdjustSTEPUVDomain(STEPUVDomain);
        }

        /// <summary>
        /// Computes the extent of a cylinder that covers both this cylinder and a coaxial cylinder
        /// along the axis and in angle, and builds it from those values; rbSuccess is set false on
        /// every path.
        /// </summary>
        public override void UnionCoincidenceDomains(IwSurface pSurface, out bool rbSuccess)
        {
            rbSuccess = false;
            var surface = pSurface as IwCylinder;
            if (surface == null)
                return;

            // Both surfaces receive a pre-edit notification before their extents are combined.
            Notify(IwNotifyOperation.PreEditNotification, null, null);
            surface.Notify(IwNotifyOperation.PreEditNotification, null, null);

            var vec_normal1 = m_vPosition.ZAxis;
            var vec_origin1 = m_vPosition.XAxis;
            var vec_origin_inline1 = m_vPosition.YAxis;
            var ax_origin = m_vPosition.Origin;
            var post_translation_origin1 = ax_origin + Height * vec_normal1;

            IwVector3d vec_normal2 = surface.Position.ZAxis;
            IwVector3d vec_origin2 = surface.Position.XAxis;
            IwVector3d vec_origin_inline2 = surface.Position.YAxis;
            IwVector3d ax_origin2 = surface.Position.Origin;
            var post_translation_origin2 = ax_origin2 + surface.Height * vec_normal2;

            double projection_height;
            // The other cylinder's bottom and top centres are projected onto this axis, giving
            // their heights in this cylinder's frame.
            IwGeometryUtilities.LineClosestPoint(ax_origin, vec_normal1,
                            ax_origin2, out projection_height);

            double projection_height_top2;
            IwGeometryUtilities.LineClosestPoint(ax_origin, vec_normal1,
                        post_translation_origin2, out projection_height_top2);

            double lower_cut = 0.0;
            // The merged height range is the union of this range 0..Height and the other's
            // projected range. Example: this height 10 and the other at 4..15 give lower 0 and
            // upper 15.
            lower_cut = Math.Min(Math.Min(projection_height, projection_height_top2), lower_cut);
            double upper_cut = Height;
            upper_cut = Math.Max(Math.Max(projection_height, projection_height_top2), upper_cut);

            // The merged origin moves down to the lowest height, so a negative lower cut extends
            // the cylinder below this origin.
            var new_origin = ax_origin + lower_cut * vec_normal1;
            var min_angle = Math.Min(StartAngleInDegrees, surface.StartAngleInDegrees);
            var max_angle = Math.Max(EndAngleInDegrees, surface.EndAngleInDegrees);
            var swap_uv = m_bSwapUV;
            var inside_out = m_insideOut;

            // With matching X axes the union runs from the smaller start angle to the larger end
            // angle. Otherwise the longer arc's angles, frame and flags are used as they are.
            if (vec_origin1.DistanceBetween(vec_origin2) > 1e-06)
            {
                var arc_ange1 = StartAngleInDegrees;
                var arc_ange2 = EndAngleInDegrees;
                var arc_ange1p = surface.StartAngleInDegrees;
                var arc_ange2p = surface.EndAngleInDegrees;

                var length = arc_ange2 - arc_ange1;
                var length_prime = arc_ange2p - arc_ange1p;

                if (length >= length_prime)
                {
                    min_angle = StartAngleInDegrees;
                    max_angle = EndAngleInDegrees;
                }
                else
                {
                    min_angle = surface.StartAngleInDegrees;
                    max_angle = surface.EndAngleInDegrees;
                    vec_origin1 = vec_origin2;
                    vec_origin_inline1 = vec_origin_inline2;
                    swap_uv = surface.m_bSwapUV;
                    inside_out = surface.m_insideOut;
                }
            }
            // Example: cuts of 0 and 15 give a merged height of 15.
            var new_height = upper_cut - lower_cut;// no distance between does not work for parallel lines
            var new_cyl1 = new IwCylinder(new_origin,
                vec_origin1,
                vec_origin_inline1,
                BottomRadius,
                min_angle,
                max_angle,
                new_height,
                swap_uv,
                inside_out);

            var new_cyl2 = new IwCylinder(new_origin,
                vec_origin1,
                vec_origin_inline1,
                BottomRadius,
                min_angle,
                max_angle,
                new_height,
                swap_uv,
                inside_out);

            rbSuccess = false;
        }

        // Protected methods.

        internal override void GetCacheDimensions(A.TessellationTolerances terminators, out int u_spans, out int v_spans)
        {
            // Chooses the u and v span counts for the tessellation cache from the tolerance
            // limits. u spans come from the angle and chord-height limits, and the 3D side-length
            // and UV ratio limits may then increase or cap both counts.
            double mrt_deg_in_rad = IwMath.sm_dRadiansPerDegree;
            double angle_spans_from_angle = 180.0 / Math.PI;
            var chord_height = terminators.ChordHeight;
            var angle_in_radians = terminators.AngleInRadians;
            double angle_in_degrees;
            // A zero angle limit means no angle constraint; the very large angle below then never
            // wins the Min on the u span line.
            if (angle_in_radians == 0.0)
                angle_in_degrees = 1.7976931348623158e+307;
            else
                angle_in_degrees = angle_in_radians * angle_spans_from_angle;

            double predicted_chord_height = Radius;
            // A chord height above the radius cannot be reached by any arc, so the chord limit is
            // switched off by setting it to 0.
            if (chord_height > predicted_chord_height)
                // Can't meet chord height spec -- expect too bad of faceting.
                chord_height = 0;

            // Largest arc whose chord sags by chord_height: 2·acos((R - c)/R). Example: R = 2 and
            // c = 1 give 2·acos(0.5) = 120 degrees.
            var angle_subtended_by_chord =
                2.0 * Math.Acos((predicted_chord_height - chord_height) / predicted_chord_height);

            double angle_in_degrees_for_chord_spec;
            if (chord_height == 0)
                angle_in_degrees_for_chord_spec = 1.7976931348623158e+307;
            else
                angle_in_degrees_for_chord_spec = angle_subtended_by_chord * angle_spans_from_angle;

            var surface_width_in_u = NaturalUVDomain.DiagonalVector.x;
            var surface_width_in_v = NaturalUVDomain.DiagonalVector.y;

            // u spans are the U width divided by the tighter angle limit, rounded up. Example: 360
            // degrees over 120 gives 3; with both limits off this becomes 1 for any positive
            // width.
            u_spans = (int)Math.Ceiling(surface_width_in_u / Math.Min(angle_in_degrees, angle_in_degrees_for_chord_spec)); // spans
            v_spans = 1;

            double max_side_len3d = terminators.MaximumSideLength3D;
            double min_side_len3d = terminators.MinimumSideLength3D;
            double min_side_ratio_uv = terminators.MinimumSideLengthRatioUV;

            // With all three side-length and ratio limits at zero, the angle-based u count and a
            // single v span are final.
            if (max_side_len3d == 0 && min_side_len3d == 0 && min_side_ratio_uv == 0)   // Zero means no condition.
                return;

            // gather the guess number of spans from U on the surface
            var da = surface_width_in_v / v_spans;
            var local_u_span_count3 = surface_width_in_u / u_spans;
            // Arc length of one u span: its width in degrees times radians-per-degree times the
            // radius. Example: 120 degrees at radius 2 is about 4.19.
            var span_width_in_u3 = local_u_span_count3 * mrt_deg_in_rad * m_dBotRadius;

            // A zero maximum leaves only the minimum side length as a bound.
            if (max_side_len3d == 0)
                max_side_len3d = span_width_in_u3;

            // The span length is clamped into [minimum, maximum] side length.
            var xyz_v_3d = Math.Max(min_side_len3d, Math.Min(max_side_len3d, span_width_in_u3));

            // If we have uneven splits
            if (xyz_v_3d != span_width_in_u3)
            {
                // A clamped span length rescales the span width in degrees. Example: a maximum
                // side of 2 against 4.19 gives about 57.3 degrees, so ceil(360 / 57.3) = 7 u
                // spans.
                var span_scale = local_u_span_count3 * xyz_v_3d / span_width_in_u3;
                // span count
                u_spans = (int)Math.Ceiling(surface_width_in_u / span_scale); // spans
            }
            // Now that we've found the number of spans length from u, assume it's 
            // uniformally spread across the surface, so calculate correct number of 
            // spans for V.
            double da2 = da,
              xyz_u_3d = terminators.MaximumSideLength3D,
              xyz_v_3d2 = terminators.MinimumSideLength3D;

            if (xyz_u_3d == 0)
                xyz_u_3d = da2;

            // v follows the same rule with the full height as the single span. Example: height 10
            // and a maximum side of 2 give 5 v spans.
            var xyz_u_3d2 = Math.Max(xyz_v_3d2, Math.Min(xyz_u_3d, da2));
            if (xyz_u_3d2 != da2)
            {
                var dscale = surface_width_in_v * xyz_u_3d2 / da2;
                v_spans = (int)Math.Ceiling(surface_width_in_v / dscale);
            }

            // Used splits predicted to find uvs within a certain limit, typically
            // will be way too soo. Restricst the max u and max v to found amount
            if (min_side_ratio_uv != 0)
            {
                // A minimum UV ratio caps both counts at floor(1/ratio). Example: a ratio of 0.25
                // allows at most 4 spans in each direction.
                var max_ratio = (int)(1.0 / min_side_ratio_uv);
                u_spans = Math.Min(u_spans, max_ratio);
                v_spans = Math.Min(v_spans, max_ratio);
            }
        }

        /// <summary>
        /// The normal is the unit radial direction cos u·X + sin u·Y, found by subtracting the axis
        /// point at the same height and dividing by the radius.
        /// </summary>
        public override void EvaluateNormal(IwVector2d crUV, bool bUFromLeft,
                                        bool bVFromLeft,
                                        out IwVector3d surfacePoint,
                                        out IwVector3d rSurfaceNormal)
        {
            // The same u flip and clamp as EvaluatePoint are applied, so this point matches
            // EvaluatePoint at the same (u, v).
            if (m_insideOut)
                crUV.x = -crUV.x;    // flipping u to get correct normal
            if (!m_vAnalUVDomain.ContainsPoint2d(crUV))
                crUV = m_vAnalUVDomain.ClampPoint2d(crUV);

            // Get the orientation vectors and origin
            var origin = m_vPosition.Origin;
            var vec_x = m_vPosition.XAxis;
            var vec_y = m_vPosition.YAxis;

            // Ok? calculation origin, just magnitude of x and y using radius
            var vec_z = vec_x * vec_y;

            // Evaluate cosine and sin at the param u
            double cosu, sinu;
            IwMath.ComputeCosAndSin(crUV.x, out cosu, out sinu);

            // Calc the point using u and v
            surfacePoint = origin + m_dBotRadius * (vec_x * cosu + vec_y * sinu) +
                    vec_z * crUV.y;

            // Invariant:
            // Rotate the magnitude and direction of Ox and Oy to get the normal
            // Subtract the new point (which we've calc'ed), minus the z axis point, which is basically the axis point.
            // The natural result will be the normal
            var aux = origin + vec_z * crUV.y; // Add the Z to the given point
            rSurfaceNormal = (surfacePoint - aux) / m_dBotRadius;
            // Negating u alone leaves the radial vector pointing outward. This final negation
            // makes an inside-out cylinder's normal point toward the axis.
            if (m_insideOut)
                rSurfaceNormal = -rSurfaceNormal;  // flipping normal back. 

        }

        /// <summary>
        /// Fills aDerivatives[i, j] with the i-th u and j-th v partial derivatives. Position, the
        /// first v derivative and u derivatives up to lHighestUDeriv are written; mixed and higher
        /// v entries are left untouched.
        /// </summary>
        public override void Evaluate(IwVector2d crUV,
                                int lHighestUDeriv,
                                int lHighestVDeriv,
                                bool bUFromLeft,
                                bool bVFromLeft,
                                bool bOnlyUpperHalf,
                                IwVector3d[,] aDerivatives)
        {
            // The array must have room for every requested order in both dimensions, or the
            // assertion fails.
            if (aDerivatives.GetLength(0) <= lHighestUDeriv || aDerivatives.GetLength(1) <= lHighestVDeriv)
                IwAssert.Fails();

            if (m_insideOut)
                crUV.x = -crUV.x;    // flipping u to get correct normal
            if (!m_vAnalUVDomain.ContainsPoint2d(crUV))
                crUV = m_vAnalUVDomain.ClampPoint2d(crUV);

            // Get the orientation vectors and origin
            var ax_origin = m_vPosition.Origin;
            var vec_x = m_vPosition.XAxis;
            var vec_y = m_vPosition.YAxis;
            var vec_z = vec_x * vec_y;

            // Cache the values of cosine and sin at the param u
            double cosu, sinu;
            IwMath.ComputeCosAndSin(crUV.x, out cosu, out sinu);

            // Calculate the position (derivative 0) at (u, v)
            var cur_radius = m_dBotRadius;
            aDerivatives[0, 0] = ax_origin + cur_radius * (vec_x * cosu + vec_y * sinu) +
                     vec_z * crUV.y;

            // v enters only linearly through the height direction, so its first derivative is that
            // constant direction.
            if (lHighestVDeriv > 0)
                aDerivatives[0, 1] = vec_z;  // We know that the second derivative is simply the Z.

            // (u,v,op) -> little derivative, big derivative
            double ndegree_per_rad = IwMath.sm_dRadiansPerDegree;
            // The coefficients of X and Y cycle with period 4 through this table. Order 1 gives
            // -sin·X + cos·Y, order 2 gives -cos·X - sin·Y, and order 3 gives sin·X - cos·Y.
            var values = new double[] {cosu, -sinu, -cosu, sinu};
            for (var i = 1; i <= lHighestUDeriv; i++)
            {
                cur_radius = ndegree_per_rad * cur_radius;
                aDerivatives[i, 0] = cur_radius * (vec_x * values[i % 4] + vec_y * values[(i + 3) % 4]);
                // Evaluating at -u flips the sign of odd-order u derivatives through the chain
                // rule; even orders are unchanged.
                if (m_insideOut && i % 2 == 1)
                    aDerivatives[i, 0] = -aDerivatives[i, 0];    // flipping u to get correct derivative
            }
        }

        /// <summary>
        /// Cache nodes are indexed u-major as u·num_v + l. Edge points and normals are sampled once
        /// along the bottom row and reused for every v row, which works because a cylinder's
        /// cross-section is the same at every height.
        /// </summary>
        internal override void CreateCache(IwSurfaceCacheRef cache,
            bool setBBox, bool setPseudoBox, bool setPolarBox)
        {
            var num_u = cache.NumberUSpans;
            var num_v = cache.NumberVSpans;
            // We enough normals to cover twice the number of spans for u
            // plus 1 more for the last node.
            // 0 : 2i : 2n + 1
            var points = new IwVector3d[num_u * 2 + 1];
            var normals = new IwVector3d[num_u + 1];

            for (var u = 0; u < num_u; u++)
            {
                // Index to grab one of the corners for the quadrant
                var index = u * num_v;

                // Grab the node, and extract the UV domain for this node.
                var node_u = cache.Tree.GetTreeNode(index);
                var domain = cache.GetAuxUVDomain(node_u.m_pData);

                // Only evaluate if we're setting the NormalBox or Pseudobox
                if (setPseudoBox | setBBox)
                {
                    // Evaluate the 3 derivatives for the current quadrant 
                    // U, 0; U+1/N, 0; U+1, 0
                    // Start (0,0) -> Midpoint -> End (1,0).
                    EvaluatePoint(domain.Evaluate(0.0, 0.0), out points[u * 2]);
                    // The midpoint later measures how far the arc bulges away from its chord.
                    EvaluatePoint(domain.Evaluate(0.5, 0.0), out points[u * 2 + 1]);
                    if (u == num_u - 1)
                        EvaluatePoint(domain.Evaluate(1.0, 0.0), out points[u * 2 + 2]);
                }

                if (setPolarBox)
                {
                    // Normals at span starts plus the final end give num_u + 1 normals; a span's
                    // polar box uses the normals at its two ends.
                    EvaluateNormal(domain.Evaluate(0.0, 0.0), false, false, out normals[u]);
                    if (u == num_u - 1)
                        EvaluateNormal(domain.Evaluate(1.0, 0.0), false, false, out normals[u + 1]);
                }
            }

            IwVector3d p1 = new IwVector3d(),
                      p2 = new IwVector3d(),
                      p3 = new IwVector3d(),
                      p4 = new IwVector3d(),
                      v = new IwVector3d();

            // Evaluate e0-e2, e3-e5, e9-e11 (U-Axis premeter)
            v = m_vPosition.ZAxis * (Height / num_v);
            for (int l = 0; l < num_v; l++)
            {
                // Move each corners up by the "height" along the Z axis
                IwVector3d height = v * l;
                for (int u = 0; u < num_u; u++)
                {
                    var node_index = u * num_v + l;
                    var node_u = cache.Tree.GetTreeNode(node_index);
                    var domain = cache.GetAuxUVDomain(node_u.m_pData);

                    p1 = points[u * 2] + height;        // Add the height
                    var mid = points[u * 2 + 1] + height;
                    p3 = points[u * 2 + 2] + height;
                    // p1 and p3 are the bottom start and end of the node, and p2 and p4 lie one
                    // row spacing above them.
                    p4 = p3 + v;
                    p2 = p1 + v;

                    // Calculating an arbitary distance based on the way 
                    // the points actually lie along the surface
                    var h = mid - (p3 + p1) / 2;
                    if (setBBox)
                    {
                        var box = new IwExtent3d(p1);
                        box.AddPoint3d(p1 + h);
                        box.AddPoint3d(p3);
                        box.AddPoint3d(p3 + h);
                        box.AddPoint3d(p2);
                        box.AddPoint3d(p2 + h);
                        box.AddPoint3d(p4);
                        box.AddPoint3d(p4 + h);

                        cache.Tree.SetNodeBBox(node_index, box);
                    }

                    if (setPseudoBox)
                    {
                        var ppBox = new IwPseudoBox();
                        var vec_normal1 = p1 - p3;
                        var vec_normal2 = p1 - p2;

                        // A chord of nearly zero length cannot define a basis, so the pseudo box
                        // falls back to its default initialization.
                        if (vec_normal1.LengthSquared() > 1e-12)
                        {
                            IwVector3d ux, uy, uz;
                            vec_normal1.MakeUnitOrthoVectors(vec_normal2, out ux, out uy, out uz);
                            ppBox.SetBasis(ux, uy, uz);
                        }
                        else
                            ppBox.Init();
                        var zero_ext1 = new IwExtent1d();
                        zero_ext1.Init();
                        // The intervals start out empty so the eight added points alone set the
                        // box extent.
                        ppBox.SetIntervals(zero_ext1, zero_ext1, zero_ext1);

                        ppBox.AddPoint3d(p1);
                        ppBox.AddPoint3d(p1 + h);
                        ppBox.AddPoint3d(p3);
                        ppBox.AddPoint3d(p3 + h);
                        ppBox.AddPoint3d(p2);
                        ppBox.AddPoint3d(p2 + h);
                        ppBox.AddPoint3d(p4);
                        ppBox.AddPoint3d(p4 + h);

                        cache.SetNodePseudoBox(node_index, ppBox);
                    }

                    if (!setPolarBox) continue;
                    var polarBox = new IwPolarBox();
                    polarBox.AddVector3d(normals[u]);
                    polarBox.AddVector3d(normals[u + 1]);
                    cache.SetNodePolarBox(node_index, polarBox);
                }
            }
        }

        /// <summary>
        /// Bounds the part of the surface over crUVDomain. A domain close to a full turn is
        /// enclosed by a square prism around the axis; a shorter arc is enclosed by its chord
        /// corners offset by the arc bulge.
        /// </summary>
        public override void CalculateBoundingBox(IwExtent2d crUVDomain,
                                bool bDoNormalBox,
                                ref IwExtent3d pNormalBox,
                                bool bDoPseudoBox,
                                ref IwPseudoBox pPseudoBox,
                                bool bDoPolarBox,
                                ref IwPolarBox pPolarBox)
        {
            // The square-prism case is taken when the U width lies within 180 degrees of 360.
            if (Math.Abs(360.0 - crUVDomain.DiagonalVector.x) < 180.0)
            {
                if (bDoNormalBox || bDoPseudoBox)
                {
                    var corner = crUVDomain.Min.y * Position.ZAxis;
                    var corner_base_pmt = Position.Origin + corner;
                    // Spit 4 3d points to check points in the both the bottom and top of the object
                    var points = new IwVector3d[] { 
                                                corner_base_pmt + Radius * -(Position.XAxis + Position.YAxis),
                                                corner_base_pmt + Radius * (Position.XAxis - Position.YAxis),
                                                corner_base_pmt + Radius * (Position.YAxis - Position.XAxis),
                                                corner_base_pmt + Radius * (Position.XAxis + Position.YAxis)
                    };
                    // Each corner is copied up by the domain's v height to close the prism.
                    var height = crUVDomain.DiagonalVector.y*Position.ZAxis;
                    if (bDoNormalBox)
                    {

                        pNormalBox.Init();
                        for (int i = 0; i < 4; ++i)
                        {
                            pNormalBox.AddPoint3d(points[i]);
                            pNormalBox.AddPoint3d(points[i]+height);
                        }
                    }
                    if (bDoPseudoBox)
                    {
                        var vec_normal1 = points[1] - points[0];
                        var vec_normal2 = points[2] - points[0];

                        if (vec_normal1.LengthSquared() > 1e-12)
                        {
                            IwVector3d ux, uy, uz;
                            vec_normal1.MakeUnitOrthoVectors(vec_normal2, out ux, out uy, out uz);
                            pPseudoBox.SetBasis(ux, uy, uz);
                        }
                        else
                            pPseudoBox.Init();
                        for (int i = 0; i < 4; ++i)
                        {
                            pPseudoBox.AddPoint3d(points[i]);
                            pPseudoBox.AddPoint3d(points[i] + height);
                        }
                    }
                }

                // The normals are sampled at fractions 0, 0.30 and 0.99 of the U range, giving a
                // spread of directions around the cylinder.
                if (bDoPolarBox)
                {
                    pPolarBox = new IwPolarBox();
                    IwVector3d normal;
                    EvaluateNormal(crUVDomain.Evaluate(0, 0), false, false, out normal);
                    pPolarBox.AddVector3d(normal);
                    EvaluateNormal(crUVDomain.Evaluate(0.30, 0), false, false, out normal);
                    pPolarBox.AddVector3d(normal);
                    EvaluateNormal(crUVDomain.Evaluate(0.99, 0), false, false, out normal);
                    pPolarBox.AddVector3d(normal);
                }
            }
            else
            {
                /**
                   crUVDomain.Max.y
                  1------------4
                  |            |
                  |            |
                  |            |
                  |            |
                  0------------2
                    crUVDomain.Min.y
                */
                IwVector3d p_base = new IwVector3d(), p_mid = new IwVector3d(), p_end = new IwVector3d();
                IwVector3d p_topbase = new IwVector3d(), p_topend = new IwVector3d();
                var height = crUVDomain.DiagonalVector.y * Position.ZAxis;
                // If we need a normal or pbox, we start the module by 
                // evaluating p0, p1, p3 and p4 (the two endpoints and midpoint along the U axis at v=0)
                if (bDoNormalBox || bDoPseudoBox)
                {
                    // Start, midpoint and end are evaluated at the bottom of the domain; the top
                    // points are these shifted by the v height.
                    EvaluatePoint(crUVDomain.Evaluate(0, 0), out p_base);
                    p_topbase = p_base + height;

                    EvaluatePoint(crUVDomain.Evaluate(0.5, 0), out p_mid);

                    EvaluatePoint(crUVDomain.Evaluate(1, 0), out p_end);
                    p_topend = p_end + height;
                }

                // From the 5 points, 0 ... 4, we find the vector that stems from 
                // the midpoint (p_mid) to the average of the top two points (at v=0, v = vmax) 
                // this midpoint is what we use in later calculation to get an average
                // height: Note, this midpoint vector assumes linear equation. It shouldn't
                // matter since it's just an estimation.
                var p_midpoint = p_mid - (p_base + p_end) / 2;
                if (bDoNormalBox)
                {
                    pNormalBox.Init();

                    pNormalBox.AddPoint3d(p_base);
                    pNormalBox.AddPoint3d(p_base + p_midpoint);

                    pNormalBox.AddPoint3d(p_end);
                    pNormalBox.AddPoint3d(p_end + p_midpoint);

                    pNormalBox.AddPoint3d(p_topbase);
                    pNormalBox.AddPoint3d(p_topbase + p_midpoint);

                    pNormalBox.AddPoint3d(p_topend);
                    pNormalBox.AddPoint3d(p_topend + p_midpoint);
                }

                if (bDoPseudoBox)
                {
                    var vec_normal1 = p_base - p_end;
                    var vec_normal2 = p_base - p_topbase;

                    if (vec_normal1.LengthSquared() > 1e-12)
                    {
                        IwVector3d ux, uy, uz;
                        vec_normal1.MakeUnitOrthoVectors(vec_normal2, out ux, out uy, out uz);
                        pPseudoBox.SetBasis(ux, uy, uz);
                    }
                    else
                        pPseudoBox.Init();

                    var zero_ext1 = new IwExtent1d();
                    zero_ext1.Init();
                    pPseudoBox.SetIntervals(zero_ext1, zero_ext1, zero_ext1);

                    pPseudoBox.AddPoint3d(p_base);
                    pPseudoBox.AddPoint3d(p_base + p_midpoint);

                    pPseudoBox.AddPoint3d(p_end);
                    pPseudoBox.AddPoint3d(p_end + p_midpoint);

                    pPseudoBox.AddPoint3d(p_topbase);
                    pPseudoBox.AddPoint3d(p_topbase + p_midpoint);

                    pPseudoBox.AddPoint3d(p_topend);
                    pPseudoBox.AddPoint3d(p_topend + p_midpoint);
                }

                // Only the two end normals of the arc are added to the polar box in this case.
                if (bDoPolarBox)
                {
                    pPolarBox = new IwPolarBox();
                    IwVector3d normal;
                    EvaluateNormal(crUVDomain.Evaluate(0, 0), false, false, out normal);
                    pPolarBox.AddVector3d(normal);
                    EvaluateNormal(crUVDomain.Evaluate(1, 0), false, false, out normal);
                    pPolarBox.AddVector3d(normal);
                }
            }
        }

    }
}
